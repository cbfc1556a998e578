using System;
using System.Collections.Generic;
using System.Globalization;
using ZvitInterface;
using ZvitInterface.UniCrypt;

namespace ZvitShared
{
	/// <summary>
	/// Helpers for certificates: signer role by title, type texts, picking an exchange certificate.
	/// </summary>
	public static class CertUtils
	{
		/// <summary>A certificate date equal to this one is not set.</summary>
		public static readonly DateTime START_UNIX_DATE = new DateTime(1970, 1, 1);

		private static readonly KeyValuePair<string, DocSignState>[] TitleRules =
		{
			new KeyValuePair<string, DocSignState>("печатк", DocSignState.Stamp),
			new KeyValuePair<string, DocSignState>("печать", DocSignState.Stamp),
			new KeyValuePair<string, DocSignState>("заступник", DocSignState.Deputy),
			new KeyValuePair<string, DocSignState>("бухгалтер", DocSignState.BookKeeper),
			new KeyValuePair<string, DocSignState>("директор", DocSignState.Director),
			new KeyValuePair<string, DocSignState>("керівник", DocSignState.Director),
			new KeyValuePair<string, DocSignState>("голова", DocSignState.Director)
		};

		/// <summary>
		/// The signer role of a certificate whose issuer does not mark the role (the tax service's
		/// certificates), worked out from the certificate's title (position). Rules passed in are
		/// tried first; a title that matches no rule is an employee's, an empty one is unknown.
		/// </summary>
		public static DocSignState GetIDDCertType(string title, IDictionary<string, DocSignState> extraRules = null)
		{
			if (string.IsNullOrWhiteSpace(title))
				return DocSignState.Unknown;
			string lower = title.ToLowerInvariant();
			if (extraRules != null)
			{
				foreach (var rule in extraRules)
				{
					if (!string.IsNullOrEmpty(rule.Key) && lower.Contains(rule.Key.ToLowerInvariant()))
						return rule.Value;
				}
			}
			foreach (var rule in TitleRules)
			{
				if (lower.Contains(rule.Key))
					return rule.Value;
			}
			return DocSignState.Employee;
		}

		/// <summary>
		/// The text of a certificate type (the signer role it stands for), or unknownText.
		/// </summary>
		public static string TypeToStr(IConvertible type, string unknownText)
		{
			switch ((DocSignState)type.ToInt32(CultureInfo.InvariantCulture))
			{
				case DocSignState.Director:
					return "Директор";
				case DocSignState.BookKeeper:
					return "Головний бухгалтер";
				case DocSignState.Stamp:
					return "Печатка";
				case DocSignState.Employee:
					return "Співробітник";
				case DocSignState.Deputy:
					return "Заступник";
				case DocSignState.Person:
					return "Фізична особа";
				default:
					return unknownText;
			}
		}

		/// <summary>
		/// Picks among the certificates the one of the given organisation that is valid now and
		/// may encrypt; the latest expiring wins. Returns false when none fits.
		/// </summary>
		public static bool GetCertForExchange(List<byte[]> certs, string edrpou, out string issuerCN, out string serialNum, out byte[] validCert)
		{
			issuerCN = null;
			serialNum = null;
			validCert = null;
			if (certs == null)
				return false;
			DateTime now = DateTime.Now;
			DateTime bestEnd = DateTime.MinValue;
			foreach (byte[] cert in certs)
			{
				if (cert == null)
					continue;
				UAExtCertInfo info = default;
				if (UniCryptWrapper.UCL_Cert_GetExtStructB(cert, ref info) != 0)
					continue;
				if (!string.Equals(info.EDRPOU?.TrimStart('0'), edrpou?.TrimStart('0'), StringComparison.Ordinal))
					continue;
				if (info.GetDateBeg > now || info.GetDateEnd < now)
					continue;
				if ((info.KeyUsage & (KeyUsage.DataEncipherment | KeyUsage.KeyEncipherment | KeyUsage.KeyAgreement)) == 0)
					continue;
				if (info.GetDateEnd <= bestEnd)
					continue;
				bestEnd = info.GetDateEnd;
				validCert = cert;
				serialNum = info.serialNumber;
				issuerCN = GetCN(info.issuer);
			}
			return validCert != null;
		}

		private static string GetCN(string dn)
		{
			if (string.IsNullOrEmpty(dn))
				return dn;
			foreach (string part in dn.Split(','))
			{
				string p = part.Trim();
				if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
					return p.Substring(3);
			}
			return dn;
		}
	}
}
