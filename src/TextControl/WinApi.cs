/*
 * Exposes the user32 SendMessage import for sending window messages straight to a handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ZvitShared.TextControl
{
	internal static class WinApi
	{
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
	}
}
