using System;

namespace ZvitInterface
{
	/// <summary>What to load with the appendices of one document.</summary>
	[Serializable]
	public class GetAppendixParam
	{
		public GetAppendixParam(long cardCode)
		{
			CardCode = cardCode;
		}

		public long CardCode { get; }
		/// <summary>Load the file contents.</summary>
		public bool WithData { get; set; }
		/// <summary>Load the signatures of the files.</summary>
		public bool WithSignData { get; set; }
		/// <summary>Also load signature data that is not yet signed.</summary>
		public bool WithUnsignedSignData { get; set; }
	}
}
