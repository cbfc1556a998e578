using System;

namespace DMF.DocEngine
{
	/// <summary>
	/// A signature or stamp image placed on the print, with its signer.
	/// </summary>
	[Serializable]
	public class ReportSignerItem
	{
		public byte[] ImageData { get; set; }
		public bool IsStamp { get; set; }
		public bool IsOutgoing { get; set; }
		public string SignerName { get; set; }
		public string PosName { get; set; }
		/// <summary>Exchange side of the signer; -1 when unknown.</summary>
		public int Side { get; set; } = -1;
	}
}
