// Stand-in for TXTextControl.HypertextLinkEventArgs and HypertextLinkEventHandler: a clicked link.
using System;

namespace TXTextControl
{
	public class HypertextLinkEventArgs : EventArgs
	{
		public HypertextLinkEventArgs(HypertextLink hypertextLink)
		{
			HypertextLink = hypertextLink;
		}

		public HypertextLink HypertextLink { get; }
	}

	public delegate void HypertextLinkEventHandler(object sender, HypertextLinkEventArgs e);
}
