namespace ZvitInterface
{
	/// <summary>
	/// Values of tax invoices.
	/// </summary>
	public static class NaklConstant
	{
		/// <summary>Tax numbers written for the seller when the invoice is drawn up for a non-resident.</summary>
		public static readonly string[] ThisOrgNonResident = { "300000000000" };
		/// <summary>Tax numbers written for a buyer that is not a VAT payer or is a non-resident.</summary>
		public static readonly string[] OtherOrgNonResident = { "100000000000", "400000000000", "500000000000", "600000000000" };
	}
}
