using System;

namespace WUL.Ctrls {
	public class PageNavigatedEventArgs : EventArgs
	{
	}
}
