namespace ZvitInterface
{
	using System;

	/// <summary>
	/// Forms of requests to the certificate authority.
	/// </summary>
	public static class CertReqFunction
	{
		/// <summary>Char code prefix of the request to revoke (cancel) a certificate.</summary>
		const string CancelFormPrefix = "CRQCANCEL";

		public static bool IsCertCancelForm(long formCode)
		{
			if (formCode <= 0)
				return false;
			string charCode = ObjHelper.GetReps.GetCHARCODEByFormCode(formCode) ?? string.Empty;
			return charCode.Trim().StartsWith(CancelFormPrefix, StringComparison.OrdinalIgnoreCase);
		}
	}
}
