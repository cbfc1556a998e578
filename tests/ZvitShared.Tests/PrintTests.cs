/*
 * Checks that stored documents come out as PDF pages that carry their field values. Each test adds
 * an organisation and a document card to the test database, then either exports the card to a
 * folder or prints it into a PdfDocExportResult. The result is read back through PdfText, and the
 * values are matched as the drawn text operands in parentheses. The export tests switch export on
 * with per-organisation SETTINGS rows and then look only in the folder named there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Stored documents exported and printed to PDF.
	/// </summary>
	public class PrintTests : DatabaseTest
	{
		/// <summary>
		/// Opens the bytes in import mode and merges the first page's content into one stream. It
		/// takes the decompressed bytes and decodes them one byte per character (code page 28591),
		/// so text operands such as "(Sum 1.00)" can be found by plain string search. Only page 0
		/// is read.
		/// </summary>
		static string PdfText(byte[] pdf)
		{
			using (PdfDocument read = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
				return Encoding.GetEncoding(28591).GetString(read.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
		}

		[Fact]
		public void ReceivedDocumentIsExportedToPdfWithItsValues()
		{
			Ctx ctx = AddOrg("Seller");
			long card = Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Incoming, "1234.50");
			string folder = Path.Combine(Dir, "pdf");
			// Both rows belong to the organisation: one turns automatic export on, the other gives
			// the folder where the assertion below looks for the file.
			Db.Execute("INSERT INTO SETTINGS (IDORG, NAME, VAL) VALUES (@p0, 'AutoExportPdf', '1'), (@p0, 'PdfExportPath', @p1)", ctx.FirmCode, folder);

			PDFExport.ExportDocumentFromMailFilter(ctx, card);

			// Single() throws on zero files or on more than one, so this also checks that one
			// export gives exactly one PDF.
			Assert.Contains("(Sum 1234.50)", PdfText(File.ReadAllBytes(Directory.GetFiles(folder, "*.pdf").Single())));
		}

		[Fact]
		public void TwoDocumentsExportedInOneMinuteGiveTwoFiles()
		{
			Ctx ctx = AddOrg("Seller");
			string folder = Path.Combine(Dir, "pdf");
			Db.Execute("INSERT INTO SETTINGS (IDORG, NAME, VAL) VALUES (@p0, 'AutoExportPdf', '1'), (@p0, 'PdfExportPath', @p1)", ctx.FirmCode, folder);

			PDFExport.ExportDocumentFromMailFilter(ctx, Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Incoming, "1.00"));
			// The second export runs straight after the first, well inside the same minute. The
			// count of 2 below shows that it did not replace the first file.
			PDFExport.ExportDocumentFromMailFilter(ctx, Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.Incoming, "2.00"));

			List<string> texts = Directory.GetFiles(folder, "*.pdf").Select(f => PdfText(File.ReadAllBytes(f))).ToList();
			Assert.Equal(2, texts.Count);
			Assert.Contains(texts, t => t.Contains("(Sum 1.00)"));
			Assert.Contains(texts, t => t.Contains("(Sum 2.00)"));
		}

		[Fact]
		public void InvoiceIsPrintedToPdfWithItsValues()
		{
			Ctx ctx = AddOrg("Seller");
			// Takes the card code of the first imported item of the first import result, which is
			// invoice number 7.
			long card = ImportInvoices(ctx, ctx.FirmEDRPOU, "7")[0].ImpItems[0].pImpFilesCardCode;
			var result = new PdfDocExportResult(ctx.FirmEDRPOU, ctx.FirmCode, PdfExportPart.InvoiceForm, ctx.IdUser);

			// Behind the licence check: the code's own call for documents that skip it.
			Assert.True(PrintingBase.Create(ctx).PrintDocumentsToPdf(new List<ZDocumentImplData> { ObjHelper.GetReps.OpenDocument(card, false) }, SubSystems.RD, null, result, PdfKvtPrintType.NotPrint, false, false));
			// Single() also checks that one document gave exactly one result file.
			string text = PdfText(result.Single().FileData);
			Assert.Contains("(HNUM: 7)", text);
			Assert.Contains("(HNAMEBUY: Buyer)", text);
		}

		[Fact]
		public void TaxServiceReceiptOfInvoiceIsPrintedWithItsText()
		{
			Ctx ctx = AddOrg("Seller");
			long card = ImportInvoices(ctx, ctx.FirmEDRPOU, "7")[0].ImpItems[0].pImpFilesCardCode;
			var header = new MailHeader();
			header.SetValue(MailHeader.HeaderKeys.SUBJECT, "Receipt");
			byte[] kvt = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><DECLAR><DECLARBODY><HRESULT>0</HRESULT><T1RXXXXG1S>Wrong sum</T1RXXXXG1S></DECLARBODY></DECLAR>");
			// The receipt is journaled as a mail header block followed by the receipt XML, typed
			// as a status receipt from a government recipient. PrintDocumentsKvtToPdf prints from
			// this entry.
			ObjHelper.GetReps.AddCardJournalOper(card, "kvt.xml", OperFileType.KvtStatus, DocSendStt.ReturnNePriynyato, null, header.GetBlock().Concat(kvt).ToArray(), operType: (int)RecepientType.Gov);
			var result = new PdfDocExportResult(ctx.FirmEDRPOU, ctx.FirmCode, PdfExportPart.InvoiceForm, ctx.IdUser);

			Assert.True(PrintingBase.Create(ctx).PrintDocumentsKvtToPdf(new List<ZDocumentImplData> { ObjHelper.GetReps.OpenDocument(card, false) }, SubSystems.RD, null, result));
			// The expected operand keeps the four spaces that the printout puts in front of the
			// receipt text.
			Assert.Contains("(    Wrong sum)", PdfText(result[0].FileData));
		}
	}
}
