using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using DMF.Config;
using ZvitDocFlowInterface.Rst;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.Model;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Primary documents: the selections of the automatic processing and of the export, their rejections,
	/// next send statuses and export results.
	/// </summary>
	public partial class RTFs
	{
		private const string InfoSelect = "SELECT C.CODE, C.FORM, COALESCE(R.CHARCODE, C.CHARCODE) AS CHARCODE, R.GUID, C.FORMNAME, COALESCE(R.NUM, C.DOCNUM) AS DOCNUM, " +
			"COALESCE(R.DOCDATE, C.DOCDATE) AS DOCDATE, C.DOCID, COALESCE(R.OUTID, C.DOC_OUTID) AS OUTID, R.SDOCTYPE, R.CARDCODE AS RDCARD, O.EDRPOU AS OWNEREDRPOU, R.ROUTE, " +
			"COALESCE(R.PEDRPOU, C.PEDRPOU) AS PEDRPOU, COALESCE(R.PDEPT, C.PDEPT) AS PDEPT, COALESCE(R.PNAME, C.PNAME) AS PNAME, C.SENDSTT, R.ROUTEPOSITION, COALESCE(R.CHECKFLAG, N.CHECKFLAG) AS CHECKFLAG, " +
			"C.PORTALCODE, (SELECT COUNT(*) FROM RDROUTE D WHERE D.CARDCODE = C.CODE) AS SIDES, C.IDORG, " + Nakl.ReceivedOper + " AS RECEIVED, NULLIF(N.SENDSTT, 0) AS SENDDPA, " +
			"NULLIF(N.SENDPERSON, 0) AS SENDPERSON, N.PROCTYPE FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE LEFT JOIN ORG O ON O.CODE = C.IDORG LEFT JOIN NAKL N ON N.CARDCODE = C.CODE";

		/// <summary>Send states of an outgoing document that has not gone out yet (the manual signing states among them).</summary>
		private static readonly int[] Unsent = new[] { DocSendStt.None, DocSendStt.Edition, DocSendStt.Signed, DocSendStt.Unsigned, DocSendStt.SignStart, DocSendStt.SignedForSend,
			DocSendStt.NotSent, DocSendStt.NotSended, DocSendStt.NotSigned, DocSendStt.SignedForSend2, DocSendStt.Created, DocSendStt.Imported, DocSendStt.ImportedForSign,
			DocSendStt.AgreementManual, DocSendStt.SAgreementManual, DocSendStt.DMSignManual, DocSendStt.BuhSignManual, DocSendStt.StampSignManual }.Select(s => (int)s).ToArray();

		private static readonly SDoc[] Add2Types = { SDoc.Add2, SDoc.Add2KVT, SDoc.Add2Exc, SDoc.Add2ExcKVT, SDoc.KVTAdd2Exc, SDoc.KVTAdd2ExcKVT, SDoc.RK };

		/// <summary>The route and the values the code also spells it with (outgoing: Outgoing, Out, Outcome, Outcoming).</summary>
		internal static int[] Routes(RTFDocRoute route)
		{
			RTFDocRoute[][] groups =
			{
				new[] { RTFDocRoute.Outgoing, RTFDocRoute.Out, RTFDocRoute.Outcome, RTFDocRoute.Outcoming },
				new[] { RTFDocRoute.Incoming, RTFDocRoute.In, RTFDocRoute.Income }
			};
			return (groups.FirstOrDefault(g => g.Contains(route)) ?? new[] { route }).Select(r => (int)r).ToArray();
		}

		/// <summary>The day after the date, the end bound of a range that includes it.</summary>
		private static DateTime NextDay(DateTime date) => date.Date < DateTime.MaxValue.Date ? date.Date.AddDays(1) : date;

		private static PrimaryDocInfo Info(DataRow r)
		{
			T V<T>(string c) => r.IsNull(c) ? default(T) : (T)Convert.ChangeType(r[c], typeof(T));
			long code = V<long>("CODE"), firmCode = V<long>("IDORG");
			// the card's kind: its RDCARD row's; a tax invoice's (it has none) its form's
			SDoc kind = r.IsNull("RDCARD") ? V<long>("FORM").GetSDocTypeByFormCode() : (SDoc)V<int>("SDOCTYPE");
			// a tax invoice has no RDCARD row: it goes out unless received
			var route = r.IsNull("ROUTE") ? V<bool>("RECEIVED") ? RTFDocRoute.Incoming : RTFDocRoute.Outgoing : (RTFDocRoute)V<int>("ROUTE");
			// the card's current exchange; else the first the organisation's flow sets for its kind on its route; else none
			DFXchgCode? xchg = DMFEnvironment.GetObject<IDFDocs>().GetCurXchgCode(firmCode, code, kind, route);
			DFXchgCode first = DFXchgCode.None;
			NNXchgMode mode = NNXchgMode.Default;
			if (!xchg.HasValue)
				DMFEnvironment.GetObject<IDFDocParams>().GetFirstXchgCode(firmCode, kind, route, ref first, ref mode);
			return new PrimaryDocInfo
			{
				Code = code,
				FormCode = V<long>("FORM"),
				CharCode = V<string>("CHARCODE"),
				GUID = V<string>("GUID"),
				DocName = V<string>("FORMNAME"),
				FullName = ObjHelper.GetRTFs.GetDocName(code),
				DocNum = V<string>("DOCNUM"),
				DocDate = r.IsNull("DOCDATE") ? (DateTime?)null : (DateTime)r["DOCDATE"],
				DocId = V<string>("DOCID"),
				OutId = V<string>("OUTID"),
				SDoc = (short)kind,
				OWNEREDRPOU = V<string>("OWNEREDRPOU"),
				RtfRoute = route,
				Edrpou = V<string>("PEDRPOU"),
				Dept = V<string>("PDEPT"),
				DocPtnName = V<string>("PNAME"),
				SendStt = (DocSendStt)V<int>("SENDSTT"),
				SendDPAStatus = r.IsNull("SENDDPA") ? (NaklStatus?)null : (NaklStatus)V<int>("SENDDPA"),
				SendPersonStatus = r.IsNull("SENDPERSON") ? (NaklStatus?)null : (NaklStatus)V<int>("SENDPERSON"),
				ProcSpec = (NaklProcSpeciality)V<int>("PROCTYPE"),
				XChgCode = xchg ?? first,
				CurrentPosition = r.IsNull("ROUTEPOSITION") ? -1 : V<int>("ROUTEPOSITION"),
				CheckPartnerResult = (PartnerCheckDocResult)V<int>("CHECKFLAG"),
				PortalCode = V<string>("PORTALCODE"),
				Multisided = V<long>("SIDES") > 0
			};
		}

		private static PrimaryDocInfoList Infos(string where, params object[] args)
		{
			var list = new PrimaryDocInfoList();
			list.AddRange(Db.Select(InfoSelect + " WHERE " + where, args).Rows.Cast<DataRow>().Select(Info));
			return list;
		}

		/// <summary>
		/// The organisation's forms of tax invoices (stored without an RDCARD row) of the document types; of any invoice type when none are given.
		/// The automatic send asks for the tax invoices as NaklReceipt and for their adjustments as RK.
		/// </summary>
		private static long[] NaklForms(long firmCode, IEnumerable<SDoc> types)
		{
			bool Requested(SDoc t) => t != SDoc.None && (types == null || !types.Any() || types.Contains(t)
				|| t == SDoc.Nalog_Nakl && types.Contains(SDoc.NaklReceipt) || t == SDoc.Add2 && types.Contains(SDoc.RK));
			return Db.Select("SELECT DISTINCT FORM FROM CARD C WHERE IDORG = @p0 AND FORM IS NOT NULL AND NOT EXISTS (SELECT 1 FROM RDCARD R WHERE R.CARDCODE = C.CODE)", firmCode)
				.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).Where(f => Requested(f.GetSDocTypeByFormCode())).ToArray();
		}

		/// <summary>The condition that a tax invoice goes the route: outgoing unless received.</summary>
		private static string NaklRoute(int[] routes)
		{
			return routes.Contains((int)RTFDocRoute.Outgoing) ? "NOT " + Nakl.ReceivedOper : routes.Contains((int)RTFDocRoute.Incoming) ? Nakl.ReceivedOper : "FALSE";
		}

		/// <summary>
		/// The organisation's documents (not in the trash) of the route, part, types and date range of the
		/// parameters; with <paramref name="unsent"/> only those not sent yet and not given up by the automatic
		/// processing. With <see cref="RTFDocRstParams.ReturnCount"/> the list is empty and only carries the count.
		/// </summary>
		private static PrimaryDocInfoList Select(RTFDocRstParams p, bool unsent, IEnumerable<SDoc> types, string extra)
		{
			var args = new List<object> { p.IDOrg, p.DateBeg, p.DateEnd };
			var where = new List<string> { "C.IDORG = @p0", "COALESCE(C.INTRASH, 0) = 0" };
			const string date = "COALESCE(R.DOCDATE, C.DOCDATE)";
			where.Add((p.OnlyWithDates ? "" : date + " IS NULL OR ") + "(" + date + " >= @p1 AND " + date + " < @p2)");
			// a tax invoice (no RDCARD row) is a bookkeeping document of its form's type
			string nakl = "(R.CARDCODE IS NULL AND C.FORM = ANY(@p" + args.Count + "))";
			args.Add(types == null ? new long[0] : NaklForms(p.IDOrg, types));
			if (p.Route.HasValue)
			{
				int[] routes = Routes(p.Route.Value);
				where.Add("R.ROUTE = ANY(@p" + args.Count + ") OR " + nakl + " AND " + NaklRoute(routes));
				args.Add(routes);
			}
			if (p.PartCode.HasValue)
			{
				where.Add("(COALESCE(R.PARTCODE, 0) & @p" + args.Count + ") <> 0 OR " + nakl + " AND (@p" + args.Count + " & @p" + (args.Count + 1) + ") <> 0");
				args.Add((int)p.PartCode.Value);
				args.Add((int)RTFDocPart.Bookkeeping);
			}
			if (types != null)
			{
				where.Add("R.SDOCTYPE = ANY(@p" + args.Count + ") OR " + nakl);
				args.Add(types.Select(t => (int)t).ToArray());
			}
			if (unsent)
			{
				// a job's tax invoice is unsent while its status of the job's destination is empty: the partner's for the send to the counterparties, else the tax service's
				string own = p.LogEnumName == LogEnum.AutoSndContractor ? "SENDPERSON" : "SENDSTT";
				where.Add(p.LogEnumName == null ? "(C.SENDSTT = ANY(@p" + args.Count + ") OR EXISTS (SELECT 1 FROM NAKL N WHERE N.CARDCODE = C.CODE AND N.SENDDPADATE IS NULL AND N.DPAREGDATE IS NULL))"
					: "R.CARDCODE IS NOT NULL AND C.SENDSTT = ANY(@p" + args.Count + ") OR R.CARDCODE IS NULL AND NOT EXISTS (SELECT 1 FROM NAKL N WHERE N.CARDCODE = C.CODE AND COALESCE(N." + own + ", 0) <> 0)");
				args.Add(Unsent);
				// a job is kept from the documents it rejected (RDREJECT.REASON its LogEnum) and from those the invoice send to its destination rejected
				// (NaklManagerShared: SignedForSend1 the partner's, SignedForSend2 the tax service's); a selection of no job from all rejected ones
				where.Add("NOT EXISTS (SELECT 1 FROM RDREJECT J WHERE J.CARDCODE = C.CODE AND (@p" + args.Count + "::INTEGER IS NULL OR J.REASON IN (@p" + args.Count + ", @p" + (args.Count + 1) + ")))");
				args.Add((int?)p.LogEnumName);
				args.Add((int)(p.LogEnumName == LogEnum.AutoSndContractor ? DocSendStt.SignedForSend1 : DocSendStt.SignedForSend2));
			}
			if (extra != null)
				where.Add(extra);
			string cond = string.Join(" AND ", where.Select(w => "(" + w + ")"));
			if (p.ReturnCount)
				return new PrimaryDocInfoList { AllDocsCount = Db.Scalar<int>("SELECT COUNT(*) FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE " + cond, args.ToArray()) };
			return Infos(cond + " ORDER BY " + (p.OrderByDate ? date + ", " : "") + "C.CODE" + (p.MaxRowsToReturn > 0 && p.MaxRowsToReturn < int.MaxValue ? " LIMIT " + p.MaxRowsToReturn : ""), args.ToArray());
		}

		public PrimaryDocInfoList GetDocsForAutoProc(RTFDocRstParams param) => Select(param, true, param.DocTypeFilterList, null);

		/// <summary>Capital-investment and excise documents registered by the tax service that have no second copy yet.</summary>
		public PrimaryDocInfoList GetExciseDocsForAutoCopy(RTFDocRstParams param)
		{
			var types = new[] { SDoc.KVTAdd2Exc, SDoc.KVTAdd2ExcKVT, SDoc.NaklCap, SDoc.NaklCapKVT }.Where(t => param.DocTypeFilterList == null || param.DocTypeFilterList.Contains(t));
			return Select(param, false, types, "EXISTS (SELECT 1 FROM NAKL N WHERE N.CARDCODE = C.CODE AND N.DPAREGDATE IS NOT NULL) AND " +
				"NOT EXISTS (SELECT 1 FROM CARD K WHERE K.IDORG = C.IDORG AND K.CODE <> C.CODE AND (K.IDPARENT = C.CODE OR (K.FORM = C.FORM AND K.DOCNUM = C.DOCNUM AND K.DOCDATE = C.DOCDATE)))");
		}

		/// <summary>Documents of the selection not sent to the tax service yet.</summary>
		public List<PrimaryDocInfo> GetExciseDocsForReg(RTFDocRstParams param)
		{
			return Select(param, false, param.DocTypeFilterList, "NOT EXISTS (SELECT 1 FROM NAKL N WHERE N.CARDCODE = C.CODE AND N.SENDDPADATE IS NOT NULL)");
		}

		/// <summary>
		/// Adjustments of the selection whose correction reason (the document's REASON value) is
		/// <paramref name="corrReason"/>: with <paramref name="onlyUnsent"/> those still to send; else all of
		/// them, the counterparty's (incoming) or the organisation's own.
		/// </summary>
		public PrimaryDocInfoList GetAdd2DocsByMetroRules(RTFDocRstParams param, string corrReason, bool incoming, bool onlyUnsent)
		{
			var p = new RTFDocRstParams
			{
				IDOrg = param.IDOrg, DateBeg = param.DateBeg, DateEnd = param.DateEnd, PartCode = param.PartCode, OnlyWithDates = param.OnlyWithDates, OrderByDate = param.OrderByDate, LogEnumName = param.LogEnumName,
				Route = onlyUnsent ? param.Route : incoming ? RTFDocRoute.Incoming : RTFDocRoute.Outgoing
			};
			var result = new PrimaryDocInfoList();
			if (string.IsNullOrEmpty(corrReason))
				return result;
			foreach (PrimaryDocInfo d in Select(p, onlyUnsent, Add2Types.Where(t => param.DocTypeFilterList == null || param.DocTypeFilterList.Contains(t)), null))
				if (string.Equals(DocValue(d.Code, "REASON"), corrReason.Trim(), StringComparison.OrdinalIgnoreCase))
					result.Add(d);
			return result;
		}

		/// <summary>The value of the document's field (an element of that name, or one whose NAME attribute is it).</summary>
		private static string DocValue(long cardCode, string field)
		{
			byte[] data = Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", cardCode) as byte[];
			if (data == null)
				return null;
			var xml = new XmlDocument();
			try
			{
				using (var ms = new MemoryStream(data))
					xml.Load(ms);
			}
			catch (XmlException)
			{
				return null;
			}
			XmlElement el = xml.SelectNodes("//*").Cast<XmlElement>().FirstOrDefault(e => string.Equals(e.LocalName, field, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(e.GetAttribute("NAME"), field, StringComparison.OrdinalIgnoreCase));
			return el == null ? null : (el.HasAttribute("VALUE") ? el.GetAttribute("VALUE") : el.InnerText).Trim();
		}

		/// <summary>
		/// Incoming documents of the partner (any partner when no EDRPOU is given) on the templates, dated in the
		/// range, received at least <paramref name="delayDays"/> days ago and not answered yet.
		/// </summary>
		public List<long> GetCardCodeListFromDocumentPartner(long firmCode, string edrpou, string dept, List<Template> templates, DateTime dateBeg, DateTime dateEnd, int delayDays)
		{
			string[] charCodes = templates?.Select(t => t.CharCode).Where(c => !string.IsNullOrEmpty(c)).ToArray() ?? new string[0];
			DataTable t = Db.Select("SELECT C.CODE FROM CARD C JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND COALESCE(C.INTRASH, 0) = 0 AND R.ROUTE = ANY(@p1) " +
				"AND (@p2::VARCHAR IS NULL OR COALESCE(R.PEDRPOU, C.PEDRPOU) = @p2) AND (@p3::VARCHAR IS NULL OR COALESCE(R.PDEPT, C.PDEPT, '') = @p3) " +
				"AND (CARDINALITY(@p4::VARCHAR[]) = 0 OR COALESCE(R.CHARCODE, C.CHARCODE) = ANY(@p4)) AND COALESCE(R.DOCDATE, C.DOCDATE, C.CREATEDATE) >= @p5 " +
				"AND COALESCE(R.DOCDATE, C.DOCDATE, C.CREATEDATE) < @p6 AND COALESCE(C.CREATEDATE, C.MODDATE) <= @p7 " +
				"AND NOT EXISTS (SELECT 1 FROM CARDJOURNALOPER J WHERE J.CARDCODE = C.CODE AND J.FILETYPE IN (@p8, @p9)) ORDER BY C.CODE",
				firmCode, Routes(RTFDocRoute.Incoming), string.IsNullOrEmpty(edrpou) ? null : edrpou, string.IsNullOrEmpty(edrpou) ? null : dept ?? "", charCodes,
				dateBeg.Date, NextDay(dateEnd), DateTime.Now.AddDays(-Math.Max(0, delayDays)), (int)OperFileType.RTFReply, (int)OperFileType.RTFRefuse);
			return t.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToList();
		}

		/// <summary>Documents of the organisation with a reply waiting in the period: CARDCODE, NAKL (1 for a tax invoice), IMPORTED (1 for an import reply).</summary>
		public DataTable GetDocumentsWithUncompletedAnswers(long firmCode, DateTime dateBeg, DateTime dateEnd)
		{
			return Db.Select("SELECT A.CARDCODE, CASE WHEN EXISTS (SELECT 1 FROM NAKL N WHERE N.CARDCODE = A.CARDCODE) THEN 1 ELSE 0 END AS NAKL, " +
				"CASE WHEN A.SENDSTT = @p3 THEN 1 ELSE 0 END AS IMPORTED FROM RDREPLY A JOIN CARD C ON C.CODE = A.CARDCODE WHERE C.IDORG = @p0 AND A.MODDATE >= @p1 AND A.MODDATE < @p2 ORDER BY A.MODDATE",
				firmCode, dateBeg.Date, NextDay(dateEnd), (int)DocSendStt.Imported);
		}

		/// <summary>
		/// Records that the automatic processing gave the document up (<paramref name="signNum"/>: why,
		/// <paramref name="reason"/>: the job that did, its LogEnum, or the invoice send's destination as NaklManagerShared writes it, SignedForSend1
		/// the partner, SignedForSend2 the tax service), so that the job, or the one sending to that destination, does not select it again.
		/// </summary>
		public void AddRejectedDoc(long cardCode, long firmCode, int signNum, int reason, bool internalRoute, string notes = null)
		{
			Db.Execute("INSERT INTO RDREJECT (CARDCODE, IDORG, SIGNNUM, REASON, INTERNAL, NOTES, REJDATE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
				cardCode, firmCode, signNum, reason, internalRoute ? 1 : 0, notes, DateTime.Now);
		}

		/// <summary>The status the document goes to with its next signing step; null clears it.</summary>
		public void SaveNextSendStt(long cardCode, DocSendStt? sendStt = null) => UpdateRDCARDField(cardCode, "NEXTSENDSTT", sendStt.HasValue ? (object)(int)sendStt.Value : null);

		public SignInfo[] GetSignQueueList(long cardCode, long firmCode, RTFDocumentSignersSide side, out bool fromTemplate)
		{
			return ObjHelper.GetReps.GetDocSignInfoQueue(cardCode, firmCode, false, side, out fromTemplate);
		}

		/// <summary>
		/// Documents to export: sent to the tax service (<see cref="MailAddrType.Myself"/>) or exchanged with the
		/// counterparties, created in the range, of the route, types and forms given; with
		/// <paramref name="onlyNew"/> only those not exported for that addressee yet.
		/// </summary>
		public List<PrimaryDocInfoMin> GetExportingDocs(long firmCode, MailAddrType addrType, DateTime dateBeg, DateTime? dateEnd, RTFDocRoute route, List<SDoc> sDocs, string[] charCodes, bool onlyNew)
		{
			bool gov = addrType == MailAddrType.Myself;
			DataTable t = Db.Select("SELECT C.CODE, C.FORM, C.CHARCODE FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND COALESCE(C.INTRASH, 0) = 0 " +
				"AND COALESCE(R.DOCDATE, C.DOCDATE, C.CREATEDATE) >= @p1 AND (@p2::TIMESTAMP IS NULL OR COALESCE(R.DOCDATE, C.DOCDATE, C.CREATEDATE) < @p2) " +
				"AND (@p3 = 0 OR R.ROUTE = ANY(@p4) OR R.CARDCODE IS NULL AND C.FORM = ANY(@p10) AND " + NaklRoute(Routes(route)) + ") " +
				"AND (CARDINALITY(@p5::INTEGER[]) = 0 OR R.SDOCTYPE = ANY(@p5) OR R.CARDCODE IS NULL AND C.FORM = ANY(@p10)) AND (CARDINALITY(@p6::VARCHAR[]) = 0 OR COALESCE(R.CHARCODE, C.CHARCODE) = ANY(@p6)) " +
				(gov ? "AND EXISTS (SELECT 1 FROM NAKL N WHERE N.CARDCODE = C.CODE AND N.SENDDPADATE IS NOT NULL) " : "AND (R.CODE IS NOT NULL OR C.PEDRPOU IS NOT NULL) AND C.SENDSTT <> ALL(@p9) ") +
				"AND (NOT @p7 OR NOT EXISTS (SELECT 1 FROM RDEXPORT E WHERE E.CARDCODE = C.CODE AND E.ADDRTYPE = @p8)) ORDER BY C.CODE",
				firmCode, dateBeg, dateEnd, (int)route, Routes(route), (sDocs ?? new List<SDoc>()).Select(s => (int)s).ToArray(), charCodes ?? new string[0], onlyNew, (int)addrType,
				new[] { (int)DocSendStt.None, (int)DocSendStt.Edition, (int)DocSendStt.Created }, NaklForms(firmCode, sDocs));
			return t.Rows.Cast<DataRow>().Select(r => new PrimaryDocInfoMin
			{
				CardCode = Convert.ToInt64(r["CODE"]),
				FormCode = r.IsNull("FORM") ? 0 : Convert.ToInt64(r["FORM"]),
				ExpKind = ExpKind(r["CHARCODE"] as string),
				DocSender = addrType
			}).ToList();
		}

		private static PrimaryDocKind ExpKind(string charCode)
		{
			if (charCode == null)
				return PrimaryDocKind.OtherWithSign;
			if (charCode.IsPNForm())
				return PrimaryDocKind.PN;
			return charCode.IsD2Form() ? PrimaryDocKind.RK : PrimaryDocKind.OtherWithSign;
		}

		/// <summary>Documents sent to the tax service in the range; with <paramref name="onlyRegistered"/> only those it registered.</summary>
		public List<PrimaryDocInfoMin> GetGNAUExportingDocs(long firmCode, DateTime dateBeg, DateTime? dateEnd, bool onlyRegistered)
		{
			DataTable t = Db.Select("SELECT C.CODE, C.FORM, C.CHARCODE FROM CARD C JOIN NAKL N ON N.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND COALESCE(C.INTRASH, 0) = 0 " +
				"AND N.SENDDPADATE >= @p1 AND (@p2::TIMESTAMP IS NULL OR N.SENDDPADATE < @p2) AND (NOT @p3 OR N.DPAREGDATE IS NOT NULL) ORDER BY C.CODE",
				firmCode, dateBeg.Date, dateEnd.HasValue ? NextDay(dateEnd.Value) : (DateTime?)null, onlyRegistered);
			return t.Rows.Cast<DataRow>().Select(r => new PrimaryDocInfoMin
			{
				CardCode = Convert.ToInt64(r["CODE"]),
				FormCode = r.IsNull("FORM") ? 0 : Convert.ToInt64(r["FORM"]),
				ExpKind = ExpKind(r["CHARCODE"] as string),
				DocSender = MailAddrType.Myself
			}).ToList();
		}

		/// <summary>Remembers that the document was exported for the addressee, with its send status then.</summary>
		public void AddExportResult(long cardCode, MailAddrType addrType, int result)
		{
			Db.Execute("INSERT INTO RDEXPORT (CARDCODE, ADDRTYPE, RESULT, EXPDATE) VALUES (@p0, @p1, @p2, @p3) ON CONFLICT (CARDCODE, ADDRTYPE) DO UPDATE SET RESULT = EXCLUDED.RESULT, EXPDATE = EXCLUDED.EXPDATE",
				cardCode, (int)addrType, result, DateTime.Now);
		}

		/// <summary>The result of checking the document's partner against the central reference book.</summary>
		public PartnerCheckDocResult GetCentralRefBookCheckFlag(long cardCode, long formCode) => (PartnerCheckDocResult)Db.Scalar<int>(
			"SELECT COALESCE((SELECT CHECKFLAG FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1), (SELECT CHECKFLAG FROM NAKL WHERE CARDCODE = @p0))", cardCode);

		/// <summary>Stores the check result: a primary document's in its RDCARD row, a tax invoice's (which has none) in its NAKL row.</summary>
		public void UpdateCentralRefBookCheckFlag(long cardCode, long formCode, PartnerCheckDocResult result)
		{
			if (Db.Execute("UPDATE RDCARD SET CHECKFLAG = @p1 WHERE CARDCODE = @p0", cardCode, (int)result) == 0)
				Db.Execute("INSERT INTO NAKL (CARDCODE, CHECKFLAG) VALUES (@p0, @p1) ON CONFLICT (CARDCODE) DO UPDATE SET CHECKFLAG = EXCLUDED.CHECKFLAG", cardCode, (int)result);
		}
	}
}
