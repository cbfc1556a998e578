using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DMF.Document;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;

namespace ZvitServer
{
	/// <summary>
	/// Primary documents: the sides of a document's route, the replies waiting to be sent, the images of the
	/// sides' signatures, cancellation documents and the print-query status.
	/// </summary>
	public partial class RTFs
	{
		/// <summary>Replaces the document's route with the given sides.</summary>
		public void AddDocRoute(long cardCode, List<DocRoute> routes)
		{
			Db.Execute("DELETE FROM RDROUTE WHERE CARDCODE = @p0", cardCode);
			foreach (DocRoute r in routes ?? new List<DocRoute>())
				Db.Execute("INSERT INTO RDROUTE (CARDCODE, POSITION, EDRPOU, DEPT, NAME, INN) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", cardCode, r.Position, r.Edrpou, r.Dept, r.Name, r.Inn);
		}

		public List<DocRoute> GetDocRoutes(long cardCode)
		{
			return Db.Select("SELECT * FROM RDROUTE WHERE CARDCODE = @p0 ORDER BY POSITION, CODE", cardCode).Rows.Cast<DataRow>().Select(r => new DocRoute
			{
				Position = r.IsNull("POSITION") ? 0 : (int)r["POSITION"],
				Edrpou = r["EDRPOU"] as string,
				Dept = r["DEPT"] as string,
				Name = r["NAME"] as string,
				Inn = r["INN"] as string
			}).ToList();
		}

		/// <summary>The sides of the document's route table; the stored route when the document has no such table.</summary>
		public List<DocRouteSide> GetSidesFromDocument(long cardCode)
		{
			RTFDocument doc = CardDocument(cardCode);
			List<DocRouteSide> sides = DocRouteSide.FormListFromVisualDocument(doc);
			if (sides.Count == 0)
				sides = GetDocRoutes(cardCode).Select(r => new DocRouteSide { Index = r.Position, SideEDRPOU = r.Edrpou, SideDept = r.Dept ?? string.Empty, SideName = r.Name }).ToList();
			return sides;
		}

		/// <summary>The document stored in the card; null when it holds none (or not a primary document).</summary>
		private static RTFDocument CardDocument(long cardCode)
		{
			byte[] data = Db.Scalar("SELECT DOCDATA FROM CARD WHERE CODE = @p0", cardCode) as byte[];
			if (data == null)
				return null;
			try
			{
				return RTFDocument.FromBinaryRTFString(Encoding.UTF8.GetString(data));
			}
			catch (System.Xml.XmlException)
			{
				return null;
			}
		}

		public void AddUncompletedReply(UncompletedReply reply)
		{
			Db.Execute("INSERT INTO RDREPLY (CARDCODE, FILETYPE, FILENAME, BODY, SENDSTT, SIGNNUM, MODDATE) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6) " +
				"ON CONFLICT (CARDCODE, FILETYPE) DO UPDATE SET FILENAME = EXCLUDED.FILENAME, BODY = EXCLUDED.BODY, SENDSTT = EXCLUDED.SENDSTT, SIGNNUM = EXCLUDED.SIGNNUM, MODDATE = EXCLUDED.MODDATE",
				reply.CardCode, (int)reply.FileType, reply.FileName, reply.Body, (int)reply.SendStt, reply.SignNum, DateTime.Now);
		}

		public UncompletedReply GetUncompletedReply(long cardCode, OperFileType fileType)
		{
			DataTable t = Db.Select("SELECT * FROM RDREPLY WHERE CARDCODE = @p0 AND FILETYPE = @p1", cardCode, (int)fileType);
			if (t.Rows.Count == 0)
				return null;
			DataRow r = t.Rows[0];
			return new UncompletedReply
			{
				CardCode = cardCode,
				FileType = fileType,
				FileName = r["FILENAME"] as string,
				Body = r["BODY"] as byte[],
				SendStt = (DocSendStt)(r.IsNull("SENDSTT") ? 0 : (int)r["SENDSTT"]),
				SignNum = r.IsNull("SIGNNUM") ? 0 : (int)r["SIGNNUM"]
			};
		}

		public void ClearUncompletedReplies(long cardCode) => Db.Execute("DELETE FROM RDREPLY WHERE CARDCODE = @p0", cardCode);

		/// <summary>
		/// Stores the signature images of a side of a multi-sided document (the side at
		/// <paramref name="signNum"/> unless an image names its own); with <paramref name="replace"/> the side's
		/// earlier images go. False when the document has no route sides, so that the caller stores them as usual.
		/// </summary>
		public bool SaveMultisidedImages(long firmCode, long cardCode, List<RepSignImage> images, List<UAExtCertInfo> certs, int signNum, RTFDocRoute route, bool replace)
		{
			if (images == null || GetSidesFromDocument(cardCode).Count == 0)
				return false;
			if (replace)
				Db.Execute("DELETE FROM RDIMAGE WHERE CARDCODE = @p0 AND SIDE = ANY(@p1)", (int)cardCode, images.Select(i => (short)(i.Side >= 0 ? i.Side : signNum)).Distinct().ToArray());
			foreach (RepSignImage i in images)
				Db.Execute("INSERT INTO RDIMAGE (CARDCODE, SIGNSTATE, DRFO, ROUTE, SIDE, IMGDATA, SIGNERNAME, SIGNERPOSNAME) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
					(int)cardCode, (short)i.SignState, i.SignerDrfo, (short)route, (short)(i.Side >= 0 ? i.Side : signNum), i.Data, i.SignerName, i.SignerPosName);
			return true;
		}

		/// <summary>
		/// The document a cancellation document cancels: the one linked to it, else the organisation's document
		/// whose GUID or id is one of the cancellation document's values.
		/// </summary>
		public bool CheckExisistsInitialDocForCancelationDoc(long cardCode, long firmCode, ref long initialCardCode)
		{
			long found = InitialDoc(cardCode, firmCode);
			if (found > 0)
				initialCardCode = found;
			return found > 0;
		}

		private static long InitialDoc(long cardCode, long firmCode)
		{
			long linked = Db.Scalar<long>("SELECT MAX(LINKCARDCODE) FROM RDCARDLINKS WHERE CARDCODE = @p0 AND LINKCARDCODE <> @p0", cardCode);
			if (linked > 0)
				return linked;
			RTFDocument doc = CardDocument(cardCode);
			if (doc == null)
				return 0;
			string[] values = doc.Properties.Select(p => doc.GetStringValue(p.Name)).Where(v => !string.IsNullOrWhiteSpace(v) && v.Trim().Length >= 32).Select(v => v.Trim().ToUpperInvariant()).ToArray();
			return values.Length == 0 ? 0 : Db.Scalar<long>("SELECT MAX(C.CODE) FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND C.CODE <> @p1 " +
				"AND (UPPER(R.GUID) = ANY(@p2) OR UPPER(C.DOCID) = ANY(@p2) OR UPPER(R.OUTID) = ANY(@p2))", firmCode, cardCode, values);
		}

		/// <summary>Gives the cancelled document the status that the cancellation document reached, with a journal entry.</summary>
		public void SetInitialDocStatusFromCancelationDoc(long cardCode, DocSendStt sendStt, long docOwnerFirmCode, string docOwnerUserIP, string senderEdrpou = null, string senderDept = null)
		{
			long initial = InitialDoc(cardCode, docOwnerFirmCode);
			if (initial <= 0)
				return;
			ObjHelper.GetReps.AddCardJournalOperWithSendStt(initial, null, OperFileType.Rtf, sendStt, GetDocName(cardCode), null, dispName: senderDept, docNum: senderEdrpou, operator_name: docOwnerUserIP);
		}

		public void SetInitialDocStatusFromCancelationDoc(ZDocumentImplData docData, DocSendStt sendStt, long docOwnerFirmCode, string docOwnerUserIP)
		{
			SetInitialDocStatusFromCancelationDoc(docData.FCardCode, sendStt, docOwnerFirmCode, docOwnerUserIP);
		}

		public PrnQryStt GetDocPrnStt(long cardCode) => (PrnQryStt)Db.Scalar<int>("SELECT PRNQRYSTT FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode);

		public DateTime? GetPQStatusChangeTime(long cardCode) => Db.Scalar<DateTime?>("SELECT PRNSTTDATE FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode);

		/// <summary>
		/// The documents to ask the print status of: the given cards (tax invoices among them as such), or with
		/// <paramref name="pending"/> the organisation's documents whose query is not answered finally yet.
		/// </summary>
		public List<RTFDocInfoMin> GetMinDocsInfo(List<long> cardCodes, List<long> naklCardCodes, long firmCode, bool pending)
		{
			long[] codes = (cardCodes ?? new List<long>()).Concat(naklCardCodes ?? new List<long>()).Distinct().ToArray();
			DataTable t = Db.Select("SELECT C.CODE, COALESCE(R.CHARCODE, C.CHARCODE) AS CHARCODE, C.FORMNAME, COALESCE(R.NUM, C.DOCNUM) AS DOCNUM, COALESCE(R.DOCDATE, C.DOCDATE) AS DOCDATE, " +
				"C.DOCID, R.PRNQRYSTT, R.PRNSTTDATE, O.EDRPOU, O.NAME FROM CARD C LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE LEFT JOIN ORG O ON O.CODE = C.IDORG WHERE C.IDORG = @p0 " +
				"AND (C.CODE = ANY(@p1) OR (@p2 AND R.PRNQRYSTT = ANY(@p3))) ORDER BY C.CODE",
				firmCode, codes, pending, new[] { (int)PrnQryStt.InProcess, (int)PrnQryStt.Sent, (int)PrnQryStt.WaitingForDoc });
			return t.Rows.Cast<DataRow>().Select(r => new RTFDocInfoMin
			{
				CharCode = r["CHARCODE"] as string,
				DocName = r["FORMNAME"] as string,
				DocNum = r["DOCNUM"] as string,
				DocDate = r.IsNull("DOCDATE") ? (DateTime?)null : (DateTime)r["DOCDATE"],
				DocOutId = r["DOCID"] as string,
				GrpCode = r["CHARCODE"] as string,
				FirmEdrpou = r["EDRPOU"] as string,
				FirmName = r["NAME"] as string,
				IsNaklDoc = naklCardCodes != null && naklCardCodes.Contains(Convert.ToInt64(r["CODE"])) || ((r["CHARCODE"] as string) ?? "").IsNaklForm(),
				PrnQryStt = (PrnQryStt)(r.IsNull("PRNQRYSTT") ? 0 : (int)r["PRNQRYSTT"]),
				SttTim = r.IsNull("PRNSTTDATE") ? (DateTime?)null : (DateTime)r["PRNSTTDATE"]
			}).ToList();
		}

		/// <summary>
		/// Stores the print statuses the answer gave (documents found by their id), keeping the earlier status in
		/// <see cref="RTFDocInfoMin.PrevQryStt"/>; with <paramref name="getDocInfo"/> the name, number and date are
		/// filled in from the card. A status equal to the stored one is rewritten only with <paramref name="override"/>.
		/// </summary>
		public List<RTFDocInfoMin> UpdateDocsPrnQryInfo(List<RTFDocInfoMin> docs, long firmCode, bool getDocInfo, bool @override)
		{
			foreach (RTFDocInfoMin d in docs)
			{
				DataTable t = Db.Select("SELECT C.CODE, C.FORMNAME, COALESCE(R.NUM, C.DOCNUM) AS DOCNUM, COALESCE(R.DOCDATE, C.DOCDATE) AS DOCDATE, R.PRNQRYSTT FROM CARD C " +
					"LEFT JOIN RDCARD R ON R.CARDCODE = C.CODE WHERE C.IDORG = @p0 AND (UPPER(C.DOCID) = UPPER(@p1) OR UPPER(R.GUID) = UPPER(@p1)) ORDER BY C.CODE DESC LIMIT 1", firmCode, d.DocOutId);
				if (t.Rows.Count == 0)
				{
					d.Rejected = true;
					continue;
				}
				DataRow r = t.Rows[0];
				d.PrevQryStt = (PrnQryStt)(r.IsNull("PRNQRYSTT") ? 0 : (int)r["PRNQRYSTT"]);
				if (getDocInfo)
				{
					d.DocName = r["FORMNAME"] as string;
					d.DocNum = d.DocNum ?? r["DOCNUM"] as string;
					d.DocDate = d.DocDate ?? (r.IsNull("DOCDATE") ? (DateTime?)null : (DateTime)r["DOCDATE"]);
				}
				if (d.PrevQryStt != d.PrnQryStt || @override)
				{
					long card = Convert.ToInt64(r["CODE"]);
					UpdateRDCARDField(card, "PRNQRYSTT", (int)d.PrnQryStt);
					UpdateRDCARDField(card, "PRNSTTDATE", d.SttTim ?? DateTime.Now);
				}
			}
			return docs;
		}
	}
}
