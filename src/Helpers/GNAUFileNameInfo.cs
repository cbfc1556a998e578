namespace ZvitShared.Helpers
{
	/// <summary>
	/// The parts of a tax-service form file name that the code reads.
	/// </summary>
	public class GNAUFileNameInfo
	{
		/// <summary>Payer code as written in the name (zero-padded to ten characters).</summary>
		public string EDRPOU { get; set; }
		/// <summary>Form code: document, subtype and version (eight characters).</summary>
		public string CharCode { get; set; }
	}
}
