/*
 * Drives the import of files from a folder into document cards. The inputs are a universal XML
 * card, DBF files exported from existing cards, attachment files whose names carry the document's
 * data, and SCH_ packages of tax forms. The tests check the cards, document fields and journal
 * lines that RunItem returns. ExportDbf turns cards into an unzipped DBF folder and deletes the
 * cards, so the folder import can create them again. The invoice tests set the organisation's
 * INDTAXNUM before importing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DMF.Config;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Resource;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Files imported from a folder become primary documents on their form's template.
	/// </summary>
	public class ImportTests : DatabaseTest
	{
		[Fact]
		public void UniversalXmlCardBecomesDocumentOnItsTemplate()
		{
			Ctx ctx = AddOrg("Seller");
			string edrpou = ctx.FirmEDRPOU;
			// The template has one property, NUM, and its CHARCODE UNI_ACT is the one the XML card
			// names.
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'UNI_ACT', 'Act', @p1)", Db.NextId("RDTEMPLATE"), System.Text.Encoding.UTF8.GetBytes(
				"<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"UNI_ACT\"><CLASS><PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/></CLASS></RTFDOCUMENT>"));
			string file = Path.Combine(Dir, "act.xml");
			File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><ZVIT><ORG><FIELDS><EDRPOU>" + edrpou + "</EDRPOU></FIELDS><CARD><FIELDS><CHARCODE>UNI_ACT</CHARCODE>" +
				"</FIELDS><DOCUMENT><ROW LINE=\"0\" TAB=\"0\" NAME=\"NUM\"><VALUE>42</VALUE></ROW></DOCUMENT></CARD></ORG></ZVIT>");
			// DoImport gives one result per file, each with its imported items; here it is the
			// first item of the single file.
			ZDocImpItem item = new Import(new BackgroundImpParams(ctx)).DoImport(new[] { file }.ToList())[0].ImpItems[0];

			// A card code above zero means the card was created; otherwise the item's errors
			// become the failure text.
			Assert.True(item.pImpFilesCardCode > 0, string.Join("; ", item.ErrorList));
			Assert.Equal("UNI_ACT", ObjHelper.GetRTFs.GetCharcodeByCardcode(item.pImpFilesCardCode));
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(item.pImpFilesCardCode))
				Assert.Equal("42", doc.GetDocumentInstance().GetStringValue("NUM"));
		}

		[Fact]
		public void InvoicesOfExportedDbfBecomeCards()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			// Invoice 31 is imported, exported to DBF and then deleted, so the folder import below
			// has to create it again.
			long card = ImportInvoices(ctx, ctx.FirmEDRPOU, "31")[0].ImpItems[0].pImpFilesCardCode;
			string dir = ExportDbf(ctx, card);
			// The export gives a table file and its memo file.
			Assert.Equal(new[] { ".DBF", ".DBT" }, Directory.GetFiles(dir).Select(f => Path.GetExtension(f)).OrderBy(e => e));

			List<string> log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = dir });

			// The recreated card carries the invoice form J1201010 and the buyer's name.
			Assert.Equal("J1201010 Buyer", Db.Select("SELECT CHARCODE, PNAME FROM CARD WHERE IDORG = @p0 AND DOCNUM = '31'", ctx.FirmCode).Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1]).Single());
			// Files that were imported are removed from the folder.
			Assert.Empty(Directory.GetFiles(dir));
			Assert.Contains(log, l => l.StartsWith("Імпортовано документ:"));
		}

		/// <summary>A DBF whose memo file another program holds open is not imported; both files stay in the folder for a later run.</summary>
		[Fact]
		public void DbfWithLockedMemoFileStaysInTheFolder()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			string dir = ExportDbf(ctx, ImportInvoices(ctx, ctx.FirmEDRPOU, "35")[0].ImpItems[0].pImpFilesCardCode);

			List<string> log;
			// FileShare.None holds the DBT locked for the whole run, so the import cannot open the
			// memo file.
			using (new FileStream(Directory.GetFiles(dir, "*.DBT").Single(), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = dir });

			Assert.Equal(new[] { ".DBF", ".DBT" }, Directory.GetFiles(dir).Select(f => Path.GetExtension(f)).OrderBy(e => e));
			Assert.Contains(log, l => l.EndsWith("зайнятий іншим процесом."));
		}

		/// <summary>The summary counts the DBF's invoice as imported, not its refused other document.</summary>
		[Fact]
		public void RefusedRecordOfDbfIsNotCountedImported()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			// The DBF holds two records: invoice 32 and an outgoing ACT card made by Card. The ACT
			// record is refused on import.
			string dir = ExportDbf(ctx, ImportInvoices(ctx, ctx.FirmEDRPOU, "32")[0].ImpItems[0].pImpFilesCardCode, Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Outgoing, "1"));
			var progress = (ZvitServer.Progress)DMFEnvironment.GetObject<IProgress>();
			// The id before the run bounds the check at the end to progress slots the import
			// created. A slot that Find no longer returns gives null, which is not above zero and
			// so passes.
			long first = progress.GetProgressParam().Id;

			List<string> log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = dir });

			// Both figures of the summary are 1, though the DBF held two records.
			Assert.Contains(string.Format(ZvitSharedResource.ImportResMessage, 1, 1), log);
			// the DBF's progress slot (the only ones counting files done) ends with its import
			for (long id = first, last = progress.GetProgressParam().Id; id < last; id++)
				Assert.False(progress.Find(id)?.ProgressCur2 > 0);
		}

		/// <summary>Refused documents are journaled with their reasons: a DBF's invoice imported already, a file of another firm.</summary>
		[Fact]
		public void RefusalsAreJournaledWithTheirReasons()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			// Invoice 33 is exported and deleted, then imported again from files, so the DBF's
			// copy is now a duplicate.
			string dir = ExportDbf(ctx, ImportInvoices(ctx, ctx.FirmEDRPOU, "33")[0].ImpItems[0].pImpFilesCardCode);
			ImportInvoices(ctx, ctx.FirmEDRPOU, "33");
			// An invoice of firm 11111111 is moved into the folder as other.xml, to be refused as
			// another firm's.
			string other = InvoiceFiles(ctx, "11111111", "34")[0];
			File.Move(other, Path.Combine(dir, "other.xml"));

			string log = string.Join("\n", RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = dir }));

			Assert.Contains(string.Format(DocRst.ImportErrDuplicate, ""), log);
			// The file's line and its wrong-firm reason must be journaled together, one after the
			// other on a new line.
			Assert.Contains(string.Format(DocRst.ImportMess7, "other.xml") + Environment.NewLine + string.Format(DocRst.ImportErrWrongFirm, "11111111"), log);
		}

		/// <summary>The cards exported to a portable DBF (then deleted), unzipped into a folder; the folder.</summary>
		private string ExportDbf(Ctx ctx, params long[] cards)
		{
			// The first returned id names a temp file holding the zip, which is read back through
			// IProgress.
			Guid zip = ObjHelper.GetReps.ExportPortableDBF(cards.ToList(), ctx.FirmCode, ctx.IdUser, true)[0];
			foreach (long card in cards)
				ObjHelper.GetReps.DeleteDocument(card);
			// All of one test's DBF exports go into the folder dbf under Dir.
			string dir = Directory.CreateDirectory(Path.Combine(Dir, "dbf")).FullName;
			// Each zip entry is copied into the folder under its own name.
			using (var z = new ZipFile(new MemoryStream(DMFEnvironment.GetObject<IProgress>().ReadTempFileStream(zip))))
				foreach (ZipEntry e in z)
					using (Stream to = File.Create(Path.Combine(dir, e.Name)))
						z.GetInputStream(e).CopyTo(to);
			return dir;
		}

		[Fact]
		public void SecondInvoiceOfOneNumberInFolderIsRefused()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			string dir = Directory.CreateDirectory(Path.Combine(Dir, "pair")).FullName;
			// the import threads race: each round puts a pair of one number into the folder
			for (int round = 0; round < 5; round++)
			{
				// InvoiceFiles gives two files with the same number, 40 in round 0 up to 44 in
				// round 4, both moved into the pair folder.
				foreach (string file in InvoiceFiles(ctx, ctx.FirmEDRPOU, "4" + round, "4" + round))
					File.Move(file, Path.Combine(dir, Path.GetFileName(file)));
				var log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = dir });
				// Exactly one card of that number must exist after each round, with the run's log
				// as the failure text.
				Assert.True(1 == Db.Scalar<int>("SELECT COUNT(*) FROM CARD WHERE IDORG = @p0 AND DOCNUM = @p1", ctx.FirmCode, "4" + round), string.Join("\n", log));
			}
			// After five rounds only one J1201010 row is in FORMS, so the concurrent imports did
			// not register the form twice.
			Assert.Equal(1, Db.Scalar<int>("SELECT COUNT(*) FROM FORMS WHERE CHARCODE = 'J1201010'"));
		}

		[Fact]
		public void AttachmentFileBecomesDocumentNamedByItsFileName()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			// The ACT template names NUM, DOCDATE and SIDE_EDRPOU_K, the properties the
			// attachment's file name fills.
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'ACT', 'Act', @p1)", Db.NextId("RDTEMPLATE"), System.Text.Encoding.UTF8.GetBytes("<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"ACT\"><CLASS>" +
				"<PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/><PROP NAME=\"DOCDATE\" TYPE=\"Date\" INDEX=\"2\"/><PROP NAME=\"SIDE_EDRPOU_K\" TYPE=\"String\" INDEX=\"3\"/></CLASS></RTFDOCUMENT>"));
			// The parts of the name give the values asserted below: 15032024 as the date
			// 2024-03-15, 7 as NUM and 12345678 as SIDE_EDRPOU_K.
			File.WriteAllText(Path.Combine(Dir, "ACT_15032024_7_12345678.pdf"), "%PDF-1.4 act");
			// ImportAtt switches the attachment import on, ImportAttDirName gives its folder, and
			// TempCharcode gives the template the card is made on.
			List<string> log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportAtt"] = "True", ["ImportAttDirName"] = Dir, ["TempCharcode"] = "ACT" });

			// The card is found through the appendix row that keeps the file under its own name.
			long card = Db.Scalar<long>("SELECT CARDCODE FROM RDAPPENDIX WHERE FILENAME = 'ACT_15032024_7_12345678.pdf'");
			Assert.True(card > 0, string.Join("\n", log));
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(card))
			{
				Assert.Equal("7", doc.GetDocumentInstance().GetStringValue("NUM"));
				Assert.Equal("12345678", doc.GetDocumentInstance().GetStringValue("SIDE_EDRPOU_K"));
			}
			// the card's columns show the document's number, date and partner
			Assert.Equal("7 2024-03-15 12345678", string.Join(" ", Db.Select("SELECT DOCNUM, DOCDATE, PEDRPOU FROM CARD WHERE CODE = @p0", card).Rows[0].ItemArray.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd") : v)));
			// RDCARD holds the same number, date and partner in its own columns.
			Assert.Equal("7 2024-03-15 12345678", string.Join(" ", Db.Select("SELECT NUM, DOCDATE, PEDRPOU FROM RDCARD WHERE CARDCODE = @p0", card).Rows[0].ItemArray.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd") : v)));
		}

		/// <summary>An SCH_ package of tax forms gives a card and a journal entry naming it for each form.</summary>
		[Fact]
		public void PackageOfTaxFormsJournalsEachDocument()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			// Declar builds a form with the organisation's own TIN, subtype 001 and version 15.
			// C_DOC J01 followed by 001 and 15 gives J0100115, and J02 likewise gives J0200115,
			// the forms checked below.
			string Declar(string cDoc) => "<DECLAR><DECLARHEAD><TIN>" + ctx.FirmEDRPOU + "</TIN><C_DOC>" + cDoc + "</C_DOC><C_DOC_SUB>001</C_DOC_SUB><C_DOC_VER>15</C_DOC_VER>" +
				"<PERIOD_MONTH>3</PERIOD_MONTH><PERIOD_TYPE>1</PERIOD_TYPE><PERIOD_YEAR>2024</PERIOD_YEAR></DECLARHEAD><DECLARBODY/></DECLAR>";
			File.WriteAllText(Path.Combine(Dir, "SCH_PACK2.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><PAKAGE><PAKAGE_SUBS>" + Declar("J01") + Declar("J02") + "</PAKAGE_SUBS></PAKAGE>");
			List<string> log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = Dir });

			// one journal entry a document, naming it
			foreach (string form in new[] { "J0100115", "J0200115" })
				Assert.Contains(log, l => l.StartsWith(string.Format(DocRst.ImportMess1, "SCH_PACK2.xml")) && l.Contains(string.Format(DocRst.ImportMess2_2, form)));
		}

		/// <summary>A form of another firm in an SCH_ package becomes no card; its journal entry gives the refusal once. A package without forms is refused with its reason.</summary>
		[Fact]
		public void PackagedFormOfAnotherFirmIsJournaledRefused()
		{
			Ctx ctx = AddOrg("Seller");
			Db.Execute("UPDATE ORG SET INDTAXNUM = '1234567890' WHERE CODE = @p0", ctx.FirmCode);
			// The only form carries TIN 11111111, not the organisation's EDRPOU, so it is refused
			// as another firm's.
			File.WriteAllText(Path.Combine(Dir, "SCH_PACK3.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><PAKAGE><PAKAGE_SUBS><DECLAR><DECLARHEAD><TIN>11111111</TIN><C_DOC>J01</C_DOC>" +
				"<C_DOC_SUB>001</C_DOC_SUB><C_DOC_VER>15</C_DOC_VER></DECLARHEAD><DECLARBODY/></DECLAR></PAKAGE_SUBS></PAKAGE>");
			List<string> log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = Dir });

			Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM CARD WHERE IDORG = @p0", ctx.FirmCode));
			string reason = string.Format(DocRst.ImportErrWrongFirm, "11111111");
			// Matching first and last positions of the reason prove that the reason appears
			// exactly once in the file's journal line.
			Assert.Contains(log, l => l.StartsWith(string.Format(DocRst.ImportMess1, "SCH_PACK3.xml")) && l.Contains(reason) && l.IndexOf(reason) == l.LastIndexOf(reason));
			Assert.Contains(string.Format(ZvitSharedResource.ImportResMessage, 1, 0), log);

			// An empty PAKAGE_SUBS has no DECLAR elements, so the error line names the file and
			// ends with the missing path.
			File.WriteAllText(Path.Combine(Dir, "SCH_PACK4.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><PAKAGE><PAKAGE_SUBS/></PAKAGE>");
			log = RunItem(ctx, LogEnum.IMPORT_FROM_DIR, new Dictionary<string, object> { ["ImportDirName"] = Dir });
			Assert.Contains(log, l => l.StartsWith(string.Format(ZvitSharedResource.ERROR_MESSAGE, "SCH_PACK4.xml", "")) && l.EndsWith(string.Format(DocRst.ImportErrNoElements, "PAKAGE_SUBS/DECLAR")));
		}
	}
}
