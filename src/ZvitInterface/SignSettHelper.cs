namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using DMF.Document;

	/// <summary>
	/// Which set of signatures (subsystem of sign settings) a form or a document type is signed with.
	/// </summary>
	public static class SignSettHelper
	{
		public static SDoc GetSDocTypeByFormCode(this long formCode)
		{
			if (NaklFunction.IsExciseInvoice(formCode))
				return SDoc.ExciseNakl;
			if (NaklFunction.IsExciseUpdate(formCode))
				return SDoc.Add2Exc;
			if (NaklFunction.IsWaybill(formCode))
				return SDoc.Ttn;
			if (NaklFunction.IsD2Form(formCode))
				return SDoc.Add2;
			if (NaklFunction.IsPNForm(formCode))
				return SDoc.Nalog_Nakl;
			return SDoc.None;
		}

		public static ZFormPartSubSys GetFormPartForSDocType(this SDoc sDoc)
		{
			switch (sDoc)
			{
				case SDoc.Nalog_Nakl:
				case SDoc.NaklD:
				case SDoc.NaklDPA:
				case SDoc.NaklCap:
				case SDoc.Nakl83NR:
				case SDoc.JsonNakladna:
				case SDoc.NakladanaXml:
					return ZFormPartSubSys.PN;
				case SDoc.Add2:
				case SDoc.NakladnaD2:
				case SDoc.RK:
					return ZFormPartSubSys.DOD2;
				case SDoc.ExciseNakl:
					return ZFormPartSubSys.EXCISEINVOICEWAYBILL;
				case SDoc.Add2Exc:
					return ZFormPartSubSys.EXCISEINVOICEUPDATE;
				case SDoc.Ttn:
				case SDoc.NaklOtrimTTN:
				case SDoc.NaklZapTtn:
				case SDoc.DocAutoPereTtn:
				case SDoc.DocAutoPereCarrier:
				case SDoc.DocAutoPereUsr:
					return ZFormPartSubSys.ETTN;
				case SDoc.PaymentDocument:
					return ZFormPartSubSys.RTF_Payment;
				case SDoc.None:
				case SDoc.undefined:
					return ZFormPartSubSys.Akcept;
				default:
					return ZFormPartSubSys.RTFDocuments;
			}
		}

		public static ZFormPartSubSys GetFormPartByFormCode(this long formCode)
		{
			SDoc sDoc = formCode.GetSDocTypeByFormCode();
			if (sDoc != SDoc.None)
				return sDoc.GetFormPartForSDocType();
			return NaklFunction.IsAnswerGovQryMainTypes(formCode, null) || NaklFunction.isRequestGovQryMainTypes(formCode, null)
				? ZFormPartSubSys.NaklGovQry
				: ZFormPartSubSys.Akcept;
		}

		/// <summary>Subsystems whose sets of signatures sign free-form (RTF) documents.</summary>
		public static bool IsRTFSubSys(this ZFormPartSubSys subSys)
		{
			return subSys == ZFormPartSubSys.RTFDocuments || subSys == ZFormPartSubSys.RTF_CorespondenceControl
				|| subSys == ZFormPartSubSys.RTF_Payment || subSys == ZFormPartSubSys.RTF_PaymentRequest || subSys == ZFormPartSubSys.Agreements;
		}

		/// <summary>
		/// The signatures a free-form document asks for: for the receiving side (Recipient, Rhs, IN_SIDE,
		/// External) the template's receiver queue, otherwise its own queue (attribute doc_signqueue);
		/// each entry is a DocSignState number. Null when the template sets none.
		/// </summary>
		public static SignInfo[] GetRTFDocSignQueue(RTFDocument document, RTFDocumentSignersSide side)
		{
			IEnumerable<int> states;
			if (side == RTFDocumentSignersSide.Recipient || side == RTFDocumentSignersSide.Rhs
				|| side == RTFDocumentSignersSide.IN_SIDE || side == RTFDocumentSignersSide.External)
			{
				states = document.SignQueueListReciever;
			}
			else
			{
				List<int> own = new List<int>();
				foreach (string s in (document.GetAttribute("doc_signqueue") ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
					if (int.TryParse(s.Trim(), out int v))
						own.Add(v);
				states = own;
			}
			List<SignInfo> queue = new List<SignInfo>();
			foreach (int state in states)
				queue.Add(new SignInfo((DocSignState)state));
			return queue.Count > 0 ? queue.ToArray() : null;
		}
	}
}
