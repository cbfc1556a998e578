// Stand-in for the native crypto library's unmanaged buffer structure (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>A block of unmanaged memory.</summary>
	public struct UABuffer
	{
		public IntPtr data;
		public int datalen;
	}
}
