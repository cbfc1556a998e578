/*
 * Builds an in-memory template with one barcode field and renders it through the desktop
 * text-control adapter. It then pulls the embedded PNG out of the saved RTF and decodes it with
 * ZXing, checking that the format and text survive rendering.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Document;
using TXTextControl;
using Xunit;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.TextControl;
using ZXing;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The editor places a document's barcode field as an image (RTFDocSignImageClient).
	/// </summary>
	public class BarcodeTests
	{
		[Theory]
		[InlineData("CODE128", BarcodeFormat.CODE_128, "abcdefghijk")]
		[InlineData("QR-CODE", BarcodeFormat.QR_CODE, "4820000000017")]
		public void BarcodeFieldIsPlacedAsReadableImage(string type, BarcodeFormat format, string value)
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			// EXT gives the barcode type and size, and the TXFIELD in the RTF body shows the field
			// where the image is placed.
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"Act\"><CLASS><PROP NAME=\"BARCODE\" TYPE=\"String\" " +
				"EXT=\"barcode;barcodeType=" + type + ";barcodeWidth=61;barcodeHeight=15\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 Code {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [BARCODE]}}\\par}]]></RTF></RTFDOCUMENT>");
			doc.SetValue("BARCODE", value);
			var tmpl = new ZRTFTemplateImplData { CharCode = "1060", TmplDS = new RTFTmplDS() };
			using (var adapter = new TXTextDesktopControlAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = tmpl }))
			{
				adapter.Controller.BuildReport();
				adapter.Save(out string rtf, StringStreamType.RichTextFormat);

				// Takes the hex run of the first \pngblip picture, from the space after the
				// keyword up to the next closing brace.
				int start = rtf.IndexOf(' ', rtf.IndexOf("\\pngblip")) + 1;
				string hex = rtf.Substring(start, rtf.IndexOf('}', start) - start);
				// Each pair of hex digits becomes one byte, so "0A1F" gives 10 and 31.
				byte[] png = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
				Result read = new BarcodeReader().Decode(new Bitmap(new MemoryStream(png)));
				Assert.Equal(format, read.BarcodeFormat);
				Assert.Equal(value, read.Text);
			}
		}
	}
}
