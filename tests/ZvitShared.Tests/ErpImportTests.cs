/*
 * Imports ERP files, either through HelperImport.ImportXmlFromWinner or through
 * automatic-processing items run by RunItem, each against a template stored for the file's
 * document type. Each test then checks the card made for the organisation: its name, charcode,
 * tab, or a field value. The Winner and Pelvitix imports move a successful file into SuccessFiles.
 * The Quavilor item takes partners, materials, deliveries, bills and protocols from the folders
 * named in its settings, all of which are Dir here.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Resource;

namespace ZvitShared.Tests
{
	/// <summary>
	/// ERP files become primary documents of the organisation on their templates.
	/// </summary>
	public class ErpImportTests : DatabaseTest
	{
		[Fact]
		public void WinnerFileBecomesDocumentOnItsTemplate()
		{
			Ctx ctx = AddOrg("Buyer");
			// The template's RTFDOC is stored as 1251-encoded bytes; its single NUM property
			// supplies the number in the document name "Waybill № 42".
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'WIN_NAKL', 'Waybill', @p1)", Db.NextId("RDTEMPLATE"), Encoding.GetEncoding(1251).GetBytes(
				"<RTFDOCUMENT NAME=\"Waybill\" CHARCODE=\"WIN_NAKL\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));
			string file = Path.Combine(Dir, "w.xml");
			File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><WIN_NAKL><NUM>42</NUM></WIN_NAKL>");
			// a file of that name from an earlier import is already in SuccessFiles
			Directory.CreateDirectory(Path.Combine(Dir, "SuccessFiles"));
			File.WriteAllText(Path.Combine(Dir, "SuccessFiles", "w.xml"), "earlier");
			Assert.True(HelperImport.ImportXmlFromWinner(ctx, file, out string message), message);
			// MAX(CODE) picks the organisation's newest card, which is the one this import made.
			long card = Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0", ctx.FirmCode);
			Assert.Equal("Waybill № 42", ObjHelper.GetRTFs.GetDocName(card));
			Assert.Equal("WIN_NAKL", ObjHelper.GetRTFs.GetCharcodeByCardcode(card));
			Assert.Contains(DocResource.TitleImported, Tab(ctx, card, true));
			Assert.True(File.Exists(Path.Combine(Dir, "SuccessFiles", "w.xml")));
			// The earlier file is replaced rather than kept: the file of that name now holds the
			// imported content with NUM 42.
			Assert.Contains("<NUM>42</NUM>", File.ReadAllText(Path.Combine(Dir, "SuccessFiles", "w.xml")));
			// The source file has been moved out of its folder.
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void PelvitixItemImportsFolderFiles()
		{
			Ctx ctx = AddOrg("Buyer");
			AddTemplate("PelvitixSwkdImport", "NUM");
			File.WriteAllText(Path.Combine(Dir, "p.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><DOC><NUM>17</NUM></DOC>");
			// ImpDirName points the item at Dir, where p.xml was written.
			List<string> log = RunItem(ctx, LogEnum.AutomaticImport_Pelvitix, new Dictionary<string, object> { ["ImpDirName"] = Dir });
			long card = Db.Scalar<long>("SELECT MAX(CODE) FROM CARD WHERE IDORG = @p0", ctx.FirmCode);
			Assert.Equal("PelvitixSwkdImport № 17", ObjHelper.GetRTFs.GetDocName(card));
			// stored without a part, it is not a contract
			Assert.Contains(DocResource.TitleImported, Tab(ctx, card, true));
			// The item's log serves as the failure message, so a missing file shows what the item
			// reported.
			Assert.True(File.Exists(Path.Combine(Dir, "SuccessFiles", "p.xml")), string.Join("\n", log));
		}

		[Fact]
		public void QuavilorItemImportsPartnersAndMaterials()
		{
			Ctx ctx = AddOrg("Buyer");
			AddTemplate("QuavilorPartner", "NAME");
			AddTemplate("QuavilorMaterial", "NAME");
			File.WriteAllText(Path.Combine(Dir, "1_DEBMAS_1.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><DEBMAS><NAME>Shop</NAME></DEBMAS>");
			File.WriteAllText(Path.Combine(Dir, "1_MATMAS_1.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><MATMAS><NAME>Milk</NAME></MATMAS>");
			List<string> log = RunItem(ctx, LogEnum.AutomaticImportQuavilor, new Dictionary<string, object> { ["ImportDirParnters"] = Dir, ["ImportDirMaterials"] = Dir,
				["ImportDirInvoices"] = Dir, ["ImportDirBills"] = Dir, ["ImportDirProtocols"] = Dir });
			// Two files are processed and both are imported, one card per template; the charcodes
			// come back upper-cased and sorted.
			Assert.Contains("Оброблено файлів: 2, імпортовано файлів: 2", log);
			Assert.Equal(new[] { "QUAVILORMATERIAL", "QUAVILORPARTNER" }, Db.Select("SELECT CHARCODE FROM CARD WHERE IDORG = @p0 ORDER BY 1", ctx.FirmCode).Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
		}

		/// <summary>A price protocol's card takes the protocol's own number, not that of the bill it refers to.</summary>
		[Fact]
		public void QuavilorPriceProtocolKeepsItsOwnNumber()
		{
			Ctx ctx = AddOrg("Buyer");
			AddTemplate("SM_PR", "BELNR");
			// The same creation header goes into the delivery, the bill and the invoice.
			const string dc = "<EDI_DC40><CREDAT>20240315</CREDAT><CRETIM>100000</CRETIM></EDI_DC40>";
			// protocols are taken in with a delivery's file
			File.WriteAllText(Path.Combine(Dir, "1_DESADV_1.xml"), "<DESADV01><IDOC>" + dc + "<E1EDK01><BELNR>D-1</BELNR></E1EDK01></IDOC></DESADV01>");
			File.WriteAllText(Path.Combine(Dir, "1_ORDRSP_1.xml"), "<ORDERS05><IDOC>" + dc + "<E1EDK01><BELNR>B-200</BELNR></E1EDK01><E1EDP01><POSEX>1</POSEX></E1EDP01></IDOC></ORDERS05>");
			File.WriteAllText(Path.Combine(Dir, "1_INVOIC_1.xml"), "<INVOIC02><IDOC>" + dc + "<E1EDK01><BELNR>P-1</BELNR></E1EDK01>" +
				"<E1EDP01><POSEX>10</POSEX><E1EDP02><BELNR>B-200</BELNR><ZEILE>1</ZEILE></E1EDP02></E1EDP01></IDOC></INVOIC02>");
			List<string> log = RunItem(ctx, LogEnum.AutomaticImportQuavilor, new Dictionary<string, object> { ["ImportDirParnters"] = Dir, ["ImportDirMaterials"] = Dir,
				["ImportDirInvoices"] = Dir, ["ImportDirBills"] = Dir, ["ImportDirProtocols"] = Dir });

			long card = Db.Scalar<long>("SELECT CODE FROM CARD WHERE IDORG = @p0 AND CHARCODE = 'SM_PR'", ctx.FirmCode);
			// A protocol card must exist; if not, the item's log explains why.
			Assert.True(card > 0, string.Join("\n", log));
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(card))
				Assert.Equal("P-1", doc.GetDocumentInstance().GetStringValue("BELNR"));
		}
	}
}
