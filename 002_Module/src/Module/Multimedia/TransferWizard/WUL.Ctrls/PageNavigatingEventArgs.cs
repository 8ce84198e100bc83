using System;

namespace WUL.Ctrls {
	public class PageNavigatingEventArgs : EventArgs
	{
	}
}
