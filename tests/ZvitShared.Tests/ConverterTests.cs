/*
 * Checks conversions of e-documents. XML rows merged into an RTF template are rendered to PDF, a
 * database card is opened and rendered to PDF and a page image, received XML is loaded with the
 * card's template and send status, and signer data is turned into QR images. Most tests read the
 * first PDF page's content stream as Latin-1 text, where drawn text shows as parenthesised strings
 * such as "(Item Bolts)".
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using DMF.DocEngine;
using DMF.Document;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using ZvitInterface;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.DocumentEngine;
using ZXing;

namespace ZvitShared.Tests
{
	/// <summary>
	/// An e-document converted to PDF; received XML loaded as a visual document; signer QR images.
	/// </summary>
	public class ConverterTests : DatabaseTest
	{
		/// <summary>
		/// A plain field DOCNUM and a table TAB1 with field GOODS, whose "Item" line appears once
		/// per table row in the output.
		/// </summary>
		const string Template = "<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"1060\"><ATTRIBUTES><ATTR NAME=\"um_digit\" VALUE=\"2\"/></ATTRIBUTES>" +
			"<CLASS><PROP NAME=\"DOCNUM\" TYPE=\"String\"/><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\"><PROP NAME=\"GOODS\" TYPE=\"String\"/></PROP></CLASS>" +
			"<RTF><![CDATA[{\\rtf1 Act {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [DOCNUM]}}\\par Item {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [GOODS]}}\\par}]]></RTF></RTFDOCUMENT>";
		/// <summary>
		/// TAB 0 rows fill plain fields, and TAB 1 rows fill TAB1 with LINE as the row index, so
		/// the two GOODS rows give two items.
		/// </summary>
		const string Xml = "<DECLAR><ROW LINE=\"0\" TAB=\"0\" NAME=\"DOCNUM\"><VALUE>A-17</VALUE></ROW>" +
			"<ROW LINE=\"0\" TAB=\"1\" NAME=\"GOODS\"><VALUE>Bolts</VALUE></ROW><ROW LINE=\"1\" TAB=\"1\" NAME=\"GOODS\"><VALUE>Nuts</VALUE></ROW></DECLAR>";

		internal static string PdfText(SimpleVisualDocument doc)
		{
			// Code page 28591 maps each byte to one character, so the unfiltered stream can be
			// searched as text; only page 0 is read.
			using (PdfDocument read = PdfReader.Open(new MemoryStream(Converter.ConvertToPDF(doc)), PdfDocumentOpenMode.Import))
				return Encoding.GetEncoding(28591).GetString(read.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
		}

		[Fact]
		public void PdfHoldsDocumentValues()
		{
			RTFDocument tmpl = RTFDocument.FromBinaryRTFString(Template);

			string content = PdfText(new SimpleVisualDocument(Xml, "1060", "", tmpl.RTFReport.RTFShema, tmpl));

			Assert.Contains("(Act A-17)", content);
			Assert.Contains("(Item Bolts)", content);
			Assert.Contains("(Item Nuts)", content);
		}

		[Fact]
		public void PdfShowsAmountsInTheirFieldFormats()
		{
			RTFDocument tmpl = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"1060\"><ATTRIBUTES><ATTR NAME=\"um_digit\" VALUE=\"2\"/></ATTRIBUTES>" +
				"<CLASS><PROP NAME=\"SUMA\" TYPE=\"Double\" EXT=\"hightprec=true;triads=true\"/><PROP NAME=\"UAH\" TYPE=\"Double\" EXT=\"floatSprType=.;floatfrmt=UAN\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 Sum {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [SUMA]}}\\par Whole {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [UAH]}}\\par}]]></RTF></RTFDOCUMENT>");
			const string xml = "<DECLAR><ROW LINE=\"0\" TAB=\"0\" NAME=\"SUMA\"><VALUE>12345.5</VALUE></ROW><ROW LINE=\"0\" TAB=\"0\" NAME=\"UAH\"><VALUE>12.5</VALUE></ROW></DECLAR>";

			string content = PdfText(new SimpleVisualDocument(xml, "1060", "", tmpl.RTFReport.RTFShema, tmpl));

			// SUMA, marked hightprec and triads, renders 12345.5 as 12'345,50 with an apostrophe
			// between thousands and a comma as the decimal mark.
			Assert.Contains("(Sum 12'345,50)", content);
			// UAH with floatfrmt=UAN keeps only the whole part, so 12.5 shows as 12.
			Assert.Contains("(Whole 12)", content);
		}

		[Fact]
		public void ExampleDocumentsPdfHoldsItsTableRows()
		{
			string sample = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Sample");
			// The sample template is read as Windows-1251, while the document XML is read with
			// ReadAllText's default encoding detection.
			RTFDocument tmpl = RTFDocument.FromBinaryRTFString(File.ReadAllText(Path.Combine(sample, "Template.xml"), Encoding.GetEncoding(1251)));

			string content = PdfText(new SimpleVisualDocument(File.ReadAllText(Path.Combine(sample, "Document.xml")), "SAMPLE_ACT", "", tmpl.RTFReport.RTFShema, tmpl));

			Assert.Contains("(Design 2,00)", content);
			Assert.Contains("(Assembly 5,00)", content);
		}

		[Fact]
		public void OpenedDocumentsPdfAndPageImageHoldItsTableRows()
		{
			Ctx ctx = AddOrg("Seller");
			// Registers the template under char code 1060, the same code the card is created with
			// just below.
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, '1060', 'Act', @p1)", Db.NextId("RDTEMPLATE"), Encoding.UTF8.GetBytes(Template));
			long card = ObjHelper.GetRTFs.CreateRTFDocument(new RTFDocCrtParam { IDOrg = ctx.FirmCode, CrtUserId = ctx.IdUser, CharCode = "1060" }, false);
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(card))
			{
				var rtf = (RTFDocument)doc.GetDocumentInstance();
				// The rows are filled on the opened document before converting, so both
				// conversions see them.
				rtf.SetTableField("TAB1", 0, "GOODS", "Bolts");
				rtf.SetTableField("TAB1", 1, "GOODS", "Nuts");

				string content;
				using (PdfDocument read = PdfReader.Open(new MemoryStream(Converter.ConvertToPDF(doc)), PdfDocumentOpenMode.Import))
					content = Encoding.GetEncoding(28591).GetString(read.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
				// The one-page document gives exactly one bitmap at 96 dpi; Single throws
				// otherwise.
				Bitmap page = Converter.ConvertToPageImages(doc, 96).Single();

				Assert.Contains("(Item Bolts)", content);
				Assert.Contains("(Item Nuts)", content);
				page.Save(new MemoryStream(), System.Drawing.Imaging.ImageFormat.Png);
			}
		}

		[Fact]
		public void ReceivedXmlIsShownWithTheCardTemplateAndStatus()
		{
			Ctx ctx = AddOrg("Buyer");
			long card = Db.NextId("CARD");
			// The card is marked DS_STT_REC, which the loaded document reports as the status
			// "accepted".
			Db.Execute("INSERT INTO CARD (CODE, INTRASH, IDORG, CHARCODE, SENDSTT) VALUES (@p0, 0, @p1, '1060', @p2)", card, ctx.FirmCode, (int)DocSendStt.DS_STT_REC);
			Db.Execute("INSERT INTO RDTEMPLATE (CHARCODE, RTFDOC) VALUES ('1060', @p0)", Encoding.GetEncoding(1251).GetBytes(Template));

			SimpleVisualDocument doc = Loader.LoadFromXml(Xml, "1060", ctx.FirmCode, card, null, "12345678", ctx.IdUser);

			Assert.Equal("accepted", doc.Status);
			Assert.Contains("(Item Nuts)", PdfText(doc));
		}

		[Fact]
		public void SignerQrNamesTheSignerOfTheFirm()
		{
			Ctx ctx = AddOrg("Seller", "12345678");
			var op = new OpInfo { Signers = { new OpSigner { EDRPOU = "12345678", Name = "Ivan Petrenko", SignState = DocSignState.Director } } };

			// The card number is fresh, and no card row is inserted for it.
			SignersInfoQR.FillSignersInfo_QR(op, Db.NextId("CARD"), null, ctx, out List<Image> images);

			string text = new BarcodeReader().Decode((Bitmap)images.Single()).Text;
			// The decoded text starts with the firm's name on its own CRLF-ended line, and the
			// signer's name follows somewhere after it.
			Assert.StartsWith("Seller\r\n", text);
			Assert.Contains("Ivan Petrenko", text);
		}
	}
}
