namespace WUL.Ctrls {
	/// <summary>
	/// The delegate of page navigating event
	/// </summary>
	public delegate void PageNavigatingEventHandler(object sender, PageNavigatingEventArgs e);

	/// <summary>
	/// The delegate of page navigated event
	/// </summary>
	public delegate void PageNavigatedEventHandler(object sender, PageNavigatedEventArgs e);

	/// <summary>
	/// The delegate of page hidden event
	/// </summary>
	public delegate void PageHiddenEventHandler(object sender, PageHiddenEventArgs e);

	public enum PageNavigateOrientation
	{
		/// <summary>
		/// None is 0, so an unset field of this type reads as None.
		/// </summary>
		None = 0,
		Home,
		Backward,
		Forward,
		Goto,
		Exit,
	}

	public enum PageRetentionPolicy
	{
		/// <summary>
		/// Active is 0 and so the default for an unset field.
		/// </summary>
		Active = 0,
		ActiveAndLast,
		All,
	}
}
