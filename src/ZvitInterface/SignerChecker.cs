namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using DMF.Document;
	using ZvitData;

	/// <summary>
	/// Checks that a document is signed by the person it names as responsible: among the organisation's
	/// certificates for the document's set of signatures there must be one whose owner has that name.
	/// Results are kept per card, sign sets per subsystem.
	/// </summary>
	public class SignerChecker
	{
		readonly long _FirmCode;
		readonly string _FirmEDRPOU;
		readonly Dictionary<ZFormPartSubSys, List<CertInfo>> _CertsBySubSys = new Dictionary<ZFormPartSubSys, List<CertInfo>>();
		readonly Dictionary<long, List<CertInfo>> _Acceptable = new Dictionary<long, List<CertInfo>>();
		readonly HashSet<long> _Failed = new HashSet<long>();
		readonly HashSet<long> _EmptyCmplForms = new HashSet<long>();
		readonly HashSet<long> _CheckedForms = new HashSet<long>();

		public SignerChecker(long firmCode, string firmEDRPOU)
		{
			_FirmCode = firmCode;
			_FirmEDRPOU = firmEDRPOU;
		}

		/// <summary>Whether the signers of partners' documents are checked too.</summary>
		public bool CheckSignerForPartner { get; set; } = true;

		/// <summary>Every form checked so far has no set of signatures configured.</summary>
		public bool IsAllCmplEmpty => _CheckedForms.Count > 0 && _CheckedForms.All(_EmptyCmplForms.Contains);

		public bool IsSignCmplEmpty(long formCode) => _EmptyCmplForms.Contains(formCode);

		public bool IsFailed(long cardCode) => _Failed.Contains(cardCode);

		public List<CertInfo> GetAcceptable(long cardCode)
		{
			return _Acceptable.TryGetValue(cardCode, out List<CertInfo> certs) ? certs : new List<CertInfo>();
		}

		/// <summary>Checks the document and remembers the result; false when no certificate fits.</summary>
		public bool AddItem(SignerInfo info)
		{
			_CheckedForms.Add(info.FormCode);
			List<CertInfo> certs = GetCerts(SignSettHelper.GetFormPartByFormCode(info.FormCode));
			if (certs == null)
			{
				_EmptyCmplForms.Add(info.FormCode);
				_Failed.Add(info.CardCode);
				return false;
			}
			List<CertInfo> acceptable = string.IsNullOrWhiteSpace(info.ResponsiblePerson)
				? certs
				: certs.Where(c => SameName(c.SignerName, info.ResponsiblePerson)).ToList();
			_Acceptable[info.CardCode] = acceptable;
			if (acceptable.Count == 0)
			{
				_Failed.Add(info.CardCode);
				return false;
			}
			_Failed.Remove(info.CardCode);
			return true;
		}

		/// <summary>
		/// Checks a free-form document by its head (FIRM_RUK or RUK field); on failure an error is added to
		/// the document's errors. Documents of partners pass when their signers are not checked.
		/// </summary>
		public static bool CheckRTFSignerName(SignerChecker checker, ZDocumentImplData docData, long idUser)
		{
			if (checker == null || docData == null)
				return true;
			VisualDocument doc = docData.GetDocumentInstance();
			string edrpou = Convert.ToString(doc.FieldExists("FIRM_EDRPOU") ? doc.GetValue("FIRM_EDRPOU") : null)?.Trim();
			if (!checker.CheckSignerForPartner && !string.IsNullOrEmpty(edrpou) && edrpou != checker._FirmEDRPOU)
				return true;
			string field = doc.FieldExists("FIRM_RUK") ? "FIRM_RUK" : doc.FieldExists("RUK") ? "RUK" : null;
			string name = field == null ? null : Convert.ToString(doc.GetValue(field));
			if (checker.AddItem(new SignerInfo(docData.FCardCode, docData.FormCode, name)))
				return true;
			if (docData.ErrorInfo == null)
				docData.ErrorInfo = new DocErrorInfoList();
			docData.ErrorInfo.Insert(0, new ErorrInfoImpl(ErrorInfoKind.Error, field,
				string.IsNullOrWhiteSpace(name) ? "Для документа не знайдено сертифікатів підписантів" : "Немає сертифіката підписанта " + name, null));
			return false;
		}

		List<CertInfo> GetCerts(ZFormPartSubSys subSys)
		{
			if (_CertsBySubSys.TryGetValue(subSys, out List<CertInfo> cached))
				return cached;
			SignInfo[] queue = ObjHelper.SignSettings.GetSignInfoList(_FirmCode, subSys);
			List<CertInfo> certs = null;
			if (queue != null && queue.Length > 0)
			{
				certs = new List<CertInfo>();
				ICert certIntf = ObjHelper.GetCert;
				foreach (SignInfo si in queue.Where(s => s.SignState != DocSignState.Stamp && s.SignState != DocSignState.FirmStamp))
				{
					CertDS.CERTIFDataTable table = certIntf.GetCertReestr(null, _FirmEDRPOU, (int)si.SignState, true, CertAppointment.EDS);
					if (table != null)
						foreach (CertDS.CERTIFRow row in table)
							certs.Add(new CertInfo(row));
				}
			}
			_CertsBySubSys[subSys] = certs;
			return certs;
		}

		/// <summary>Names are equal ignoring case and spacing, or one is the surname with initials of the other.</summary>
		static bool SameName(string certName, string docName)
		{
			string a = Normalize(certName), b = Normalize(docName);
			if (a.Length == 0 || b.Length == 0)
				return false;
			return a == b || Short(a) == Short(b);
		}

		static string Normalize(string s) => string.Join(" ", (s ?? string.Empty).ToUpperInvariant().Replace('.', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

		static string Short(string name)
		{
			string[] parts = name.Split(' ');
			return parts.Length == 0 ? name : parts[0] + string.Concat(parts.Skip(1).Select(p => p.Substring(0, 1)));
		}
	}
}
