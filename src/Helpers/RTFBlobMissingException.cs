using System;

namespace ZvitShared.Helpers
{
	/// <summary>The RTF template of a primary document is found neither by GUID nor on its card.</summary>
	public class RTFBlobMissingException : Exception
	{
		public RTFBlobMissingException(string message) : base(message)
		{
		}
	}
}
