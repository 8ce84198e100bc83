using System;

namespace WUL.Ctrls {
	public class PageHiddenEventArgs : EventArgs
	{
	}
}
