// Stand-in for the native crypto library's extended certificate structure (see UniCryptWrapper.cs).
using System;

namespace ZvitInterface.UniCrypt
{
	/// <summary>Certificate fields as UCL_Cert_GetExtStructB reads them.</summary>
	[Serializable]
	public struct UAExtCertInfo
	{
		public string serialNumber;
		public string issuer;
		public string Name;
		public string Surname;
		public string GivenName;
		public string Title;
		public string OrganizationName;
		public string OrganizationalUnitName;
		public string EDRPOU;
		public string DRFO;
		public string Email;
		public string PostalCode;
		public string Obl;
		public string Rayon;
		public string Adres;
		public string subjectKeyIdentifier;
		public string authorityKeyIdentifier;
		public int Type;
		public int isQualified;
		public int isKeyInDevice;
		public bool IsKeyOnSmartId;
		/// <summary>Serial number of the issuing authority's certificate.</summary>
		public int iUserSerialNumber;
		public KeyUsage KeyUsage;
		public DateTime GetDateBeg;
		public DateTime GetDateEnd;
	}
}
