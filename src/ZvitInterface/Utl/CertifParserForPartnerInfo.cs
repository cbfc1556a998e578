using System;
using System.Collections.Generic;
using ZvitData;
using ZvitInterface.UniCrypt;

namespace ZvitInterface.Utl
{
	/// <summary>
	/// Takes a partner's name and address from its certificate, as a partner address row.
	/// </summary>
	public class CertifParserForPartnerInfo : IDisposable
	{
		private readonly UAExtCertInfo _CertInfo;
		private PartnerDS.HBPARTNERADRDataTable _Table;

		public CertifParserForPartnerInfo(UAExtCertInfo certInfo)
		{
			_CertInfo = certInfo;
			bool isPerson = string.IsNullOrEmpty(certInfo.EDRPOU) || certInfo.EDRPOU == certInfo.DRFO;
			Name = (isPerson || string.IsNullOrEmpty(certInfo.OrganizationName) ? certInfo.Name : certInfo.OrganizationName)?.Trim();
			_Table = new PartnerDS.HBPARTNERADRDataTable();
			AddrRow = _Table.NewHBPARTNERADRRow();
			_Table.AddHBPARTNERADRRow(AddrRow);
		}

		/// <summary>The partner's name from the certificate (organisation, else owner).</summary>
		public string Name { get; }

		public PartnerDS.HBPARTNERADRRow AddrRow { get; private set; }

		/// <summary>
		/// Fills the row's address from the certificate: postal code, region, district and the
		/// rest of the address, comma-separated, empty parts left out.
		/// </summary>
		public void GetFullAddress()
		{
			var parts = new List<string>();
			foreach (string part in new[] { _CertInfo.PostalCode, _CertInfo.Obl, _CertInfo.Rayon, _CertInfo.Adres })
			{
				if (!string.IsNullOrWhiteSpace(part))
					parts.Add(part.Trim());
			}
			AddrRow.ADDADDRESS = string.Join(", ", parts);
		}

		public void Dispose()
		{
			_Table?.Dispose();
			_Table = null;
		}
	}
}
