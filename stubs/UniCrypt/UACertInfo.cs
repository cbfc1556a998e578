// Stand-in for the native crypto library's certificate summary structure (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>Certificate owner and issuer as UCL_Cert_GetStructB reads them.</summary>
	[Serializable]
	public struct UACertInfo
	{
		public string Serial;
		public string SN;
		public string SerialUSC;
		public string Name;
		public string Title;
		public string EDRPOU;
		public string DRFO;
		public string Email;
		public string PostalCode;
		public string Obl;
		public string Rayon;
		public string Adres;
		public string Issuer;
		public string IssuerSN;
		public int Type;
		public bool IsQualified;
		public bool isKeyInDevice;
		public DateTime GetDateBeg;
		public DateTime GetDateEnd;
	}
}
