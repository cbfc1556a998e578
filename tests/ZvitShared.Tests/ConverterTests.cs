using System.IO;
using System.Text;
using DMF.DocEngine;
using DMF.Document;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using ZvitShared.DocumentEngine;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J41: an e-document converted to PDF.
	/// </summary>
	public class ConverterTests
	{
		[Fact]
		public void PdfHoldsDocumentValues()
		{
			RTFDocument tmpl = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"1060\"><ATTRIBUTES><ATTR NAME=\"um_digit\" VALUE=\"2\"/></ATTRIBUTES>" +
				"<CLASS><PROP NAME=\"DOCNUM\" TYPE=\"String\"/><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\"><PROP NAME=\"GOODS\" TYPE=\"String\"/></PROP></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 Act {\\field{\\*\\fldinst TXFIELD }{\\fldrslt \\'abDOCNUM\\'bb}}\\par Item {\\field{\\*\\fldinst TXFIELD }{\\fldrslt \\'abGOODS\\'bb}}\\par}]]></RTF></RTFDOCUMENT>");
			var doc = new SimpleVisualDocument("<DECLAR><ROW LINE=\"0\" TAB=\"0\" NAME=\"DOCNUM\"><VALUE>A-17</VALUE></ROW>" +
				"<ROW LINE=\"0\" TAB=\"1\" NAME=\"GOODS\"><VALUE>Bolts</VALUE></ROW><ROW LINE=\"1\" TAB=\"1\" NAME=\"GOODS\"><VALUE>Nuts</VALUE></ROW></DECLAR>",
				"1060", "", tmpl.RTFReport.RTFShema, tmpl);

			byte[] pdf = Converter.ConvertToPDF(doc);

			using (PdfDocument read = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
			{
				string content = Encoding.GetEncoding(28591).GetString(read.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
				Assert.Contains("(Act A-17)", content);
				Assert.Contains("(Item Bolts)", content);
				Assert.Contains("(Item Nuts)", content);
			}
		}
	}
}
