/*
 * Tests the XFixErrImports item's export of an organisation's cards to PDF. A template whose RTF
 * holds a BARCODE field is added, a card is created from it, and the item is run with an export
 * configuration enabling form ACT and a prefix. The test then checks the log count, the single
 * PDF, the prefixed barcode text on its first page, and the card's export date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The organisation's documents of the configured forms are exported to a folder as PDF with their barcode.
	/// </summary>
	public class PdfExportTests : DatabaseTest
	{
		[Fact]
		public void ExportItemWritesPdfWithBarcode()
		{
			Ctx ctx = AddOrg("Seller");
			// The RTF puts the text Code before a field showing the BARCODE property, so the
			// rendered page reads Code followed by the barcode.
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, 'ACT', 'Act', @p1)", Db.NextId("RDTEMPLATE"), Encoding.UTF8.GetBytes(
				"<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"ACT\"><CLASS><PROP NAME=\"BARCODE\" TYPE=\"String\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 Code {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [BARCODE]}}\\par}]]></RTF></RTFDOCUMENT>"));
			long card = ObjHelper.GetRTFs.CreateRTFDocument(new RTFDocCrtParam { IDOrg = ctx.FirmCode, CrtUserId = ctx.IdUser, CharCode = "ACT" }, false);

			// In the export config, is-prefiks gives BC, which is prepended to the barcode, and
			// name1 enables form ACT.
			List<string> log = RunItem(ctx, LogEnum.XFixErrImports, new Dictionary<string, object> { ["DateStart"] = DateTime.Today, ["DateEnd"] = DateTime.Today, ["ExportDir"] = Dir,
				["ExportConfig"] = new Dictionary<string, string> { ["is-activate"] = "true", ["is-prefiks"] = "BC", ["name1"] = "ACT@@Act@@true" } });

			Assert.Contains("Оброблено файлів: 1", log);
			string[] files = Directory.GetFiles(Dir, "*.pdf");
			Assert.Single(files);
			// The page's content stream is read as ISO-8859-1 bytes; text in a PDF content stream
			// is written in parentheses, hence the leading "(".
			using (PdfDocument pdf = PdfReader.Open(files[0], PdfDocumentOpenMode.Import))
				Assert.Contains("(Code BC" + ObjHelper.GetRTFTmpl.GetBarcodeByCardcode(card), Encoding.GetEncoding(28591).GetString(pdf.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue));
			Assert.NotNull(Db.Scalar<DateTime?>("SELECT EXPORTDATE FROM CARD WHERE CODE = @p0", card));
		}
	}
}
