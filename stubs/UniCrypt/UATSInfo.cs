// Stand-in for the native crypto library's time-stamp structure (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>A time stamp; status -1 means there is none.</summary>
	[Serializable]
	public struct UATSInfo
	{
		public int status;
		public DateTime GetGenTime;
	}
}
