using System;
using System.Collections.Generic;
using System.Data;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Parameters of the document flow (DFPARAMS), its exchange codes (DFXCHG) and reference lists.
	/// </summary>
	public class DFDocParams : IDFDocParams
	{
		/// <summary>A reference list of the organisation, code to name: DEPTS are its departments (HBDEPART).</summary>
		public Dictionary<long, string> GetSprValues(string sprName, int firmCode)
		{
			if (sprName != "DEPTS")
				throw new ArgumentException("Unknown reference list " + sprName, nameof(sprName));
			var result = new Dictionary<long, string>();
			foreach (DataRow row in StartupConnect.Db.Select("SELECT CODE, NAME FROM HBDEPART WHERE IDORG = @p0 ORDER BY CODE", (long)firmCode).Rows)
				result[Convert.ToInt64(row["CODE"])] = row["NAME"] as string;
			return result;
		}

		/// <summary>The organisation's parameters of the tax invoices (the common ones, IDORG 0, unless it has its own).</summary>
		public DocFlowFormParamList GetNaklParams(long firmCode)
		{
			var result = new DocFlowFormParamList();
			foreach (DataRow row in StartupConnect.Db.Select("SELECT DISTINCT ON (GRP, CODE) GRP, CODE, FROMITEM FROM DFPARAMS WHERE SDOCTYPE = @p0 AND IDORG IN (0, @p1) " +
				"ORDER BY GRP, CODE, IDORG DESC", SDoc.NaklD, firmCode).Rows)
				result.Add(new DocFlowFormParam { Grp = row["GRP"] as string, Code = row["CODE"] as string, FromItem = row["FROMITEM"] as string });
			return result;
		}

		/// <summary>
		/// The first exchange code (by POS) and its mode set for the organisation's documents of the kind on the
		/// route; the values stay as they are when none is set.
		/// </summary>
		public void GetFirstXchgCode(long firmCode, SDoc sDoc, RTFDocRoute route, ref DFXchgCode xchgCode, ref NNXchgMode mode)
		{
			DataTable t = StartupConnect.Db.Select("SELECT XCHGCODE, XCHGMODE FROM DFXCHG WHERE IDORG = @p0 AND SDOCTYPE = @p1 AND ROUTE = @p2 ORDER BY POS LIMIT 1", firmCode, sDoc, route);
			if (t.Rows.Count == 0)
				return;
			xchgCode = (DFXchgCode)Convert.ToInt32(t.Rows[0]["XCHGCODE"]);
			if (!t.Rows[0].IsNull("XCHGMODE"))
				mode = (NNXchgMode)Convert.ToInt32(t.Rows[0]["XCHGMODE"]);
		}

		/// <summary>The state of the card (CARD.SENDSTT) as the receiving side's status.</summary>
		public RIStatus GetDocRiStatus(long cardCode)
		{
			switch ((DocSendStt)StartupConnect.Db.Scalar<int>("SELECT COALESCE(SENDSTT, 0) FROM CARD WHERE CODE = @p0", cardCode))
			{
				case DocSendStt.Unsigned: return RIStatus.NotSignedByAccount;
				case DocSendStt.Confirmation: return RIStatus.NotSignedByDirector;
				case DocSendStt.SnSign: return RIStatus.NotSignedByEmployee;
				case DocSendStt.SignStart: return RIStatus.NotSignedByStamp;
				case DocSendStt.NotSigned: return RIStatus.NotSignedBySignature;
				case DocSendStt.SignedForSend: case DocSendStt.SignedForSend2: return RIStatus.NSPP_NotSigned;
				case DocSendStt.Sent: case DocSendStt.WaitingForKvt: return RIStatus.InProcess;
				case DocSendStt.Delivered: case DocSendStt.NakldDelivered: case DocSendStt.PartnerDelivered: return RIStatus.Delivered;
				case DocSendStt.NotSent: case DocSendStt.SignedNotDelivered: return RIStatus.NotDelivered;
				case DocSendStt.Returned: case DocSendStt.PartnerReturn: case DocSendStt.ReturnAbob: return RIStatus.Returned;
				case DocSendStt.ReturnNePriynyato: case DocSendStt.NotAcceptedByGov: return RIStatus.NotAcceptedDPA;
				case DocSendStt.NeedAccept: return RIStatus.PreAccept;
				case DocSendStt.Rejected: case DocSendStt.Declined: return RIStatus.DFDenied;
				default: return RIStatus.Unknown;
			}
		}
	}
}
