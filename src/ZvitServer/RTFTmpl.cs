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
	/// The templates of primary documents (RDTEMPLATE): the organisation's and the global ones (published
	/// with their group), the reference book of special documents and the barcodes of exported PDFs.
	/// </summary>
	public partial class RTFTmpl : IRTFTmpl
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		/// <summary>Template texts are kept in code page 1251, as their readers decode them.</summary>
		private static readonly Encoding TmplEncoding = Encoding.GetEncoding(1251);

		/// <summary>
		/// The global templates are published into the same database as the organisation's (RDTEMPLATE), so
		/// the list read by the other members is always the current one: there is no copy to refresh.
		/// </summary>
		public void RefreshGlobalTemplateList(long idUser, bool force)
		{
		}

		public bool CheckIfTemplateExistsByGUID(string guid) => Db.Scalar<long>("SELECT COUNT(*) FROM RDTEMPLATE WHERE UPPER(GUID) = UPPER(@p0)", guid ?? "") > 0;

		/// <summary>When the template was published in the global list; null when it was not.</summary>
		public DateTime? CheckIfTemplatePublished(string guid) => Db.Scalar<DateTime?>("SELECT MAX(PUBLISHED) FROM RDTEMPLATE WHERE UPPER(GUID) = UPPER(@p0)", guid ?? "");

		/// <summary>The organisation's templates of the GUID or, otherwise, of the code; those of the GUID first.</summary>
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(long firmCode, string charCode, string guid)
		{
			return Db.Fill(new RTFTmplDS.RDTEMPLATEDataTable(), "SELECT * FROM RDTEMPLATE WHERE ((@p1::VARCHAR IS NOT NULL AND UPPER(GUID) = UPPER(@p1)) OR UPPER(CHARCODE) = UPPER(@p0)) " +
				"AND (IDORG IS NULL OR IDORG = @p2) ORDER BY CASE WHEN UPPER(GUID) = UPPER(@p1) THEN 0 ELSE 1 END, CASE WHEN IDORG = @p2 THEN 0 ELSE 1 END, CODE DESC",
				charCode ?? "", string.IsNullOrEmpty(guid) ? null : guid, firmCode);
		}

		/// <summary>A new template of the part (subdivision) for the organisation, not saved yet.</summary>
		public ZRTFTemplateImplData CreateRTFTemplate(int ptCode, long firmCode, int idUser, int ver)
		{
			var ds = new RTFTmplDS();
			ds.RDTEMPLATE.Columns.Add("IDORG", typeof(long));
			ds.RDTEMPLATE.Columns.Add("VER", typeof(int));
			ds.RDTEMPLATE.Columns.Add("MODDATE", typeof(DateTime));
			var row = (RTFTmplDS.RDTEMPLATERow)ds.RDTEMPLATE.NewRow();
			row.CODE = -1;
			row.PARTCODE = ptCode;
			row.GB_ACCESS = 0;
			row["IDORG"] = firmCode;
			row["VER"] = ver;
			row["MODDATE"] = DateTime.Now;
			ds.RDTEMPLATE.Rows.Add(row);
			return new ZRTFTemplateImplData { TmplDS = ds, FTmplData = row, FormPart = ptCode };
		}

		/// <summary>Writes the template (its row, with the document's text and GUID) to RDTEMPLATE.</summary>
		public void SaveRTFTemplate(ZRTFTemplateImplData template)
		{
			RTFTmplDS.RDTEMPLATEDataTable table = template.TmplDS.RDTEMPLATE;
			if (template.RtfDocTmpl != null)
				table[0].RTFDOC = TmplEncoding.GetBytes(template.RtfDocTmpl.ToBinaryString());
			if (!string.IsNullOrEmpty(template.GUID))
			{
				if (!table.Columns.Contains("GUID"))
					table.Columns.Add("GUID", typeof(string));
				table[0]["GUID"] = template.GUID;
			}
			Db.Save(table, "RDTEMPLATE");
			template.CharCode = table[0].CHARCODE;
			template.DocName = table[0].IsNAMENull() ? null : table[0].NAME;
		}

		/// <summary>Enters (or replaces) a template of the global list with its group and files, as the special operator delivered it.</summary>
		public void UpdateGlobalRTFTemplate(GlobalTemplateItem item, string grpCode)
		{
			long code = Db.Scalar<long>("SELECT MAX(CODE) FROM RDTEMPLATE WHERE UPPER(GUID) = UPPER(@p0)", item.Guid);
			if (code == 0)
			{
				code = Db.NextId("RDTEMPLATE");
				Db.Execute("INSERT INTO RDTEMPLATE (CODE, GUID) VALUES (@p0, @p1)", code, item.Guid);
			}
			Db.Execute("UPDATE RDTEMPLATE SET CHARCODE = @p1, NAME = @p2, GB_ACCESS = @p3, SDOCTYPE = @p4, OWNEREDRPOU = @p5, RTFDOC = COALESCE(@p6, RTFDOC), " +
				"XSD = COALESCE(@p7, XSD), PDF = COALESCE(@p8, PDF), MODDATE = @p9, PUBLISHED = @p10, ARCHIVED = @p11, GRPNAME = @p12 WHERE CODE = @p0",
				code, item.Charcode, item.Name, item.Access, item.Doctype, item.EDRPOU, item.RtfBlob, item.XsdBlob, item.PdfBlob, item.ModDate,
				item.Published != 0 ? (object)DateTime.Now : null, item.Archived ? 1 : 0, grpCode);
		}

		/// <summary>
		/// Publishes the organisation's template in the global list under its group: the template text must come
		/// signed ("TEMPLATE") by its owner, and a template already published is published again only when forced.
		/// </summary>
		public void PublishGlobalTemplate(long idUser, string grpCode, GlobalTemplateOperations operation, GlobalTemplateItem item, Dictionary<string, byte[]> signs, bool force, ref string error)
		{
			if (!force && CheckIfTemplatePublished(item.Guid) != null)
			{
				error = "Шаблон " + item.Guid + " вже опубліковано";
				return;
			}
			byte[] sign, data, cert;
			var info = new UACertInfo();
			if (signs == null || !signs.TryGetValue("TEMPLATE", out sign) || UniCryptWrapper.SignCheckValid(sign, out data, out cert, out _) != 0
				|| data == null || item.RtfBlob == null || !data.SequenceEqual(item.RtfBlob)
				|| UniCryptWrapper.UCL_Cert_GetStructB(cert, ref info) != (int)CryptErrors.OK || info.EDRPOU != item.EDRPOU)
			{
				error = "Підпис шаблону " + item.Guid + " не перевірено";
				return;
			}
			UpdateGlobalRTFTemplate(item, grpCode);
		}

		/// <summary>The group under which the organisation's templates are published; null when it published none.</summary>
		public string GetGroupName(string grpCode)
		{
			return Db.Scalar<string>("SELECT GRPNAME FROM RDTEMPLATE WHERE OWNEREDRPOU = @p0 AND GRPNAME IS NOT NULL ORDER BY MODDATE DESC NULLS LAST LIMIT 1", grpCode ?? "");
		}

		public string GetGUIDByCardCode(long cardCode) => Db.Scalar<string>("SELECT GUID FROM RDCARD WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode);

		public RTFTmplDS.HBSDOCDataTable GetHBSDOCSpr() => Db.Fill(new RTFTmplDS.HBSDOCDataTable(), "SELECT * FROM HBSDOC ORDER BY CODE");

		public byte[] SelectRTFBlob(string guid) => Db.Scalar("SELECT RTFDOC FROM RDTEMPLATE WHERE UPPER(GUID) = UPPER(@p0) AND RTFDOC IS NOT NULL ORDER BY CODE DESC LIMIT 1", guid ?? "") as byte[];

		/// <summary>The published template of the GUID; null when there is none.</summary>
		public RTFTemplate GetPublishedRTFTemplate(string guid, long idUser)
		{
			byte[] text = SelectRTFBlob(guid);
			return text == null ? null : Describe(RTFDocument.FromBinaryRTFString(TmplEncoding.GetString(text)), guid);
		}

		/// <summary>The template a document's card carries (its packed text).</summary>
		public RTFTemplate GetLocalRTFTemplate(byte[] data, string guid)
		{
			byte[] text = ZipPacker.UnpackRawLZMA(data);
			return text == null ? null : Describe(RTFDocument.FromBinaryRTFString(TmplEncoding.GetString(text)), guid);
		}

		/// <summary>
		/// What the program needs of a template: its code, whether it has more than two sides, a script, and
		/// whether its documents may not be edited (the template is marked read-only).
		/// </summary>
		private static RTFTemplate Describe(RTFDocument doc, string guid)
		{
			var script = doc.Script as DMF.Document.Script.VBDocumentScript;
			return new RTFTemplate
			{
				Charcode = doc.Report.CharCode,
				HasMultiSides = doc.ExchangeSidesEDRPOU.Count > 2,
				HasCheckScript = !string.IsNullOrWhiteSpace(script?.VBScript),
				HasForbidEdition = !string.IsNullOrEmpty(guid) && Db.Scalar<int>("SELECT MAX(COALESCE(READONLY, 0)) FROM RDTEMPLATE WHERE UPPER(GUID) = UPPER(@p0)", guid) != 0
			};
		}

		/// <summary>The barcode given to the document's PDF; empty when it has none yet.</summary>
		public string GetBarcodeByCardcode(long cardCode)
		{
			return Db.Scalar<string>("SELECT BARCODE FROM DOCEXPPDF WHERE CARDCODE = @p0 ORDER BY CODE LIMIT 1", cardCode) ?? string.Empty;
		}

		/// <summary>Gives the document's PDF export its barcode: the export's number, twelve digits.</summary>
		public void InsertDocExpPdf(long cardCode, long firmCode)
		{
			long code = Db.NextId("DOCEXPPDF");
			Db.Execute("INSERT INTO DOCEXPPDF (CODE, CARDCODE, IDORG, BARCODE, EXPDATE) VALUES (@p0, @p1, @p2, @p3, @p4)", code, cardCode, firmCode, code.ToString("D12"), DateTime.Now);
		}
	}
}
