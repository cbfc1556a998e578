using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// Automatic export of the documents to PDF into the organisation's folder. Settings of the organisation: AutoExportPdf
	/// (0 off, 1 PDF, 2 portable XML only, 3 both), PdfExportPath (the folder), AutoExportPdfParts (the parts exported, as
	/// numbers; none: all), AutoExportPdfForms (the form groups whose EU invoices are exported; none: all), PdfExportAddPartnerId,
	/// PdfExportAddSellerINN. A card planned for export has CARD.PDFEXPPRM set; PDFEXPORTLOCK holds the folder for one user at a time.
	/// </summary>
	public partial class Reps
	{
		public int GetAutoExportPdfValue(long firmCode) => Settings.Get("AutoExportPdf", 0, firmCode);

		public bool CheckAutoExportPDFEnabled(long firmCode, PdfExportPart exportPart)
		{
			string parts = Settings.Get("AutoExportPdfParts", firmCode);
			return GetAutoExportPdfValue(firmCode) > 0 && (string.IsNullOrEmpty(parts) || parts.Split(',').Any(p => p.Trim() == ((int)exportPart).ToString()));
		}

		public bool GetAllowAutoExport(long formCode, long firmCode)
		{
			string forms = Settings.Get("AutoExportPdfForms", firmCode), charCode = GetCHARCODEByFormCode(formCode) ?? "";
			return string.IsNullOrEmpty(forms) || forms.Split(',').Any(g => g.Trim().Length > 0 && charCode.StartsWith(g.Trim(), StringComparison.OrdinalIgnoreCase));
		}

		private static string PdfExportPath(long firmCode) => Settings.Get("PdfExportPath", firmCode);

		/// <summary>Whether exported files can be written now: the export is set up, its folder can be made and its disk has room.</summary>
		public PdfExportChkResult CanSaveExportedDocuments(long firmCode)
		{
			string path = PdfExportPath(firmCode);
			if (GetAutoExportPdfValue(firmCode) == 0 || string.IsNullOrEmpty(path))
				return PdfExportChkResult.NoData;
			try
			{
				Directory.CreateDirectory(path);
				return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace > 0 ? PdfExportChkResult.OK : PdfExportChkResult.LimitExceeded;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
			{
				return PdfExportChkResult.ErrorPath;
			}
		}

		/// <summary>Takes the export folder for the user; false when another user holds it or no card is planned for export.</summary>
		public bool CreatePdfExportResource(long firmCode, long idUser)
		{
			Db.Execute("INSERT INTO PDFEXPORTLOCK (IDORG, IDUSER, LOCKDATE) VALUES (@p0, @p1, @p2) ON CONFLICT (IDORG) DO NOTHING", firmCode, idUser, DateTime.Now);
			if (Db.Scalar<long>("SELECT IDUSER FROM PDFEXPORTLOCK WHERE IDORG = @p0", firmCode) != idUser)
				return false;
			return Db.Scalar<long>("SELECT COUNT(*) FROM CARD WHERE IDORG = @p0 AND PDFEXPPRM IS NOT NULL AND COALESCE(INTRASH, 0) = 0", firmCode) > 0;
		}

		public void ReleasePdfExportResource(long firmCode, long idUser) => Db.Execute("DELETE FROM PDFEXPORTLOCK WHERE IDORG = @p0 AND IDUSER = @p1", firmCode, idUser);

		/// <summary>Plans the card for export, the way given.</summary>
		public void SetPrmAutoExportPDFFlag(long cardCode, PdfExportState state) => SetCard(cardCode, "PDFEXPPRM", (int)state);

		public PdfExportParams[] GetPdfExportParams(long firmCode, List<PdfExportPart> parts)
		{
			return parts.Select(p => new PdfExportParams
			{
				AddPartnerId = Settings.Get("PdfExportAddPartnerId", false, firmCode),
				AddSellerINN = Settings.Get("PdfExportAddSellerINN", false, firmCode)
			}).ToArray();
		}

		/// <summary>
		/// What the export needs of each card (of the organisation): the cards given, or without them those planned for export.
		/// DOCPART is the invoice form for tax invoices, the primary document for RTF documents, else the document with its appendix.
		/// </summary>
		public DataTable GetExportDocRstMin(List<long> cardCodes, long firmCode)
		{
			DataTable t = Db.Select("SELECT C.CODE AS CARDCODE, COALESCE(C.FORM, 0) AS FCODE, C.CHARCODE, F.NAME AS FNAME, COALESCE(C.FORMNAME, F.NAME) AS SDOCNAME, C.PEDRPOU, NULL::VARCHAR AS PIPN, " +
				"O.INDTAXNUM AS SELLERINN, C.PERTYPE, C.PERDATE, COALESCE(F.PACKETTYPE, 0) AS PACKETTYPE, CASE WHEN R.CODE IS NULL THEN 0 ELSE 1 END AS RTF, C.PDFEXPPRM, COALESCE(R.ROUTE, 0) AS ROUTE, " +
				"C.SNDLASTADRTYPE AS LASTRCVTYPE, N.SENDPERSON AS SEND_PARTNER, N.SENDSTT AS SEND_DPA, C.SENDSTT, C.FLAGS, C.IDPARENT FROM CARD C LEFT JOIN FORMS F ON F.CODE = C.FORM " +
				"LEFT JOIN ORG O ON O.CODE = C.IDORG LEFT JOIN RDCARD R ON R.CODE = (SELECT MIN(CODE) FROM RDCARD WHERE CARDCODE = C.CODE) LEFT JOIN NAKL N ON N.CARDCODE = C.CODE " +
				"WHERE C.IDORG = @p0 AND (CASE WHEN @p1::BIGINT[] IS NULL THEN C.PDFEXPPRM IS NOT NULL AND COALESCE(C.INTRASH, 0) = 0 ELSE C.CODE = ANY(@p1) END) ORDER BY C.CODE",
				firmCode, cardCodes?.ToArray());
			t.Columns.Add("DOCPART", typeof(short));
			foreach (DataRow r in t.Rows)
				r["DOCPART"] = (short)(Convert.ToInt32(r["RTF"]) == 1 ? PdfExportPart.PrimaryDocument : (r["CHARCODE"] as string).IsNaklForm() ? PdfExportPart.InvoiceForm : PdfExportPart.DocAndAppendix);
			return t;
		}

		/// <summary>The other cards of the card's packet: the cards of the same parent, and the card's own children.</summary>
		public List<long> GetCardcodesPacketFormWithoutCurrent(long cardCode)
		{
			return Codes("SELECT CODE FROM CARD WHERE CODE <> @p0 AND (IDPARENT = @p0 OR IDPARENT = (SELECT IDPARENT FROM CARD WHERE CODE = @p0 AND IDPARENT > 0)) ORDER BY CODE", cardCode);
		}

		/// <summary>The cards linked to the card (RDCARDLINKS), either way: a supplement's packet.</summary>
		public List<long> GetUnusualPacketDocsWithoutCurrent(long cardCode)
		{
			return Codes("SELECT DISTINCT CASE WHEN CARDCODE = @p0 THEN LINKCARDCODE ELSE CARDCODE END FROM RDCARDLINKS WHERE (CARDCODE = @p0 OR LINKCARDCODE = @p0) AND LINKCARDCODE IS NOT NULL", cardCode);
		}

		private static List<long> Codes(string sql, params object[] args) => Db.Select(sql, args).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToList();

		public bool CheckIsDPAPacketForm(long formCode, PacketFormType packetType)
		{
			return Db.Scalar<long>("SELECT COUNT(*) FROM FORMS WHERE CODE = @p0 AND PACKETTYPE = @p1", formCode, (int)packetType) > 0;
		}

		/// <summary>
		/// Writes the exported files into the organisation's folder (PDF, and the portable XML when made) and takes their cards off
		/// the plan; on failure <paramref name="count"/> is the PdfExportErrorKind of the fault.
		/// </summary>
		public bool SaveExportedDocument(PdfDocExportResult result, out int count)
		{
			count = 0;
			string path = PdfExportPath(result.OrgCode);
			try
			{
				Directory.CreateDirectory(path);
				foreach (PdfDocExportItem item in result)
				{
					string name = Path.Combine(path, string.Join("_", (item.BaseFilename ?? item.CardCode.ToString()).Split(Path.GetInvalidFileNameChars())));
					// The base name tells the kind and minute only: a document exported in the same minute gets a number after it.
					string free = name;
					for (int n = 2; File.Exists(free + ".pdf") || File.Exists(free + ".xml"); n++)
						free = name + " (" + n + ")";
					name = free;
					if (item.FileData != null)
						File.WriteAllBytes(name + ".pdf", item.FileData);
					if (item.XmlData != null)
						File.WriteAllBytes(name + ".xml", item.XmlData);
					Db.Execute("UPDATE CARD SET PDFEXPPRM = NULL, PDFEXPSTT = @p1, EXPORTDATE = @p2 WHERE CODE = @p0", item.CardCode, 1, DateTime.Now);
				}
				return true;
			}
			catch (PathTooLongException)
			{
				count = (int)ZvitShared.Helpers.PdfExportErrorKind.LongPath;
			}
			catch (IOException ex) when ((ex.HResult & 0xFFFF) == 112)
			{
				count = (int)ZvitShared.Helpers.PdfExportErrorKind.NoRequiredSpace;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
			{
				count = (int)ZvitShared.Helpers.PdfExportErrorKind.AccessError;
			}
			return false;
		}
	}
}
