// Stand-in for DevExpress.XtraRichEdit.RichEditDocumentServer: keeps a document as plain text and pictures and exports it to PDF through PDFsharp.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.XtraRichEdit
{
	public class RichEditDocumentServer : IDisposable
	{
		public Document Document { get; private set; } = new Document();
		public string Text { get; set; } = string.Empty;

		public void CreateNewDocument(bool raiseInvalidOperation)
		{
			Document = new Document();
			Text = string.Empty;
		}

		/// <summary>
		/// Takes the text of an RTF, DOCX or plain-text file; other binary formats give the printable characters only.
		/// </summary>
		public void LoadDocument(byte[] data)
		{
			CreateNewDocument(false);
			string start = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 5));
			if (start.StartsWith("{\\rtf"))
				Text = RtfToText(Encoding.GetEncoding(1251).GetString(data));
			else if (start.StartsWith("PK"))
				Text = DocxToText(data);
			else if (data.Take(512).Any(b => b == 0))
				Text = Regex.Replace(Encoding.GetEncoding(1251).GetString(data), @"[^\P{C}\r\n\t]+", " ");
			else
				Text = Encoding.UTF8.GetString(data);
		}

		public void ExportToPdf(Stream stream, PdfExportOptions options)
		{
			Section section = Document.Sections[0];
			// Only the first section's page size and its left margin (used for all four margins)
			// count, each picture takes the smaller of its two scale factors, and options is not
			// read; DevExpress lays out each section with its own page setup, scales pictures on
			// each axis and applies the options.
			PdfText.WriteDocument(stream, Text, Document.Images.Select(i => (i.Data, (double)Math.Min(i.ScaleX, i.ScaleY))),
				section.Page.Width, section.Page.Height, section.Margins.Left);
		}

		private static string RtfToText(string rtf)
		{
			var text = new StringBuilder();
			var skip = new System.Collections.Generic.Stack<bool>();
			bool skipping = false;
			for (int i = 0; i < rtf.Length; i++)
			{
				char c = rtf[i];
				if (c == '{')
				{
					skip.Push(skipping);
					if (rtf.IndexOf("{\\*", i, Math.Min(3, rtf.Length - i), StringComparison.Ordinal) == i
						|| Regex.IsMatch(rtf.Substring(i, Math.Min(12, rtf.Length - i)), @"^\{\\(fonttbl|colortbl|stylesheet|info|pict)"))
						skipping = true;
				}
				else if (c == '}')
					skipping = skip.Count > 0 && skip.Pop();
				else if (c == '\\')
				{
					Match m = Regex.Match(rtf.Substring(i + 1, Math.Min(40, rtf.Length - i - 1)), @"^([a-z]+)(-?\d+)? ?|^'([0-9a-fA-F]{2})|^(.)");
					i += m.Length;
					if (skipping)
						continue;
					if (m.Groups[3].Success)
						text.Append(Encoding.GetEncoding(1251).GetString(new[] { Convert.ToByte(m.Groups[3].Value, 16) }));
					else if (m.Groups[1].Value == "par" || m.Groups[1].Value == "line")
						text.Append('\n');
					else if (m.Groups[1].Value == "tab" || m.Groups[1].Value == "cell")
						text.Append('\t');
					else if (m.Groups[1].Value == "u" && m.Groups[2].Success)
					{
						text.Append((char)(short)int.Parse(m.Groups[2].Value));
						if (i + 1 < rtf.Length && rtf[i + 1] == '?')
							i++;
					}
					else if (m.Groups[4].Success && "\\{}".Contains(m.Groups[4].Value))
						text.Append(m.Groups[4].Value);
				}
				else if (!skipping && c != '\r' && c != '\n')
					text.Append(c);
			}
			return text.ToString();
		}

		private static string DocxToText(byte[] data)
		{
			using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
			{
				ZipArchiveEntry body = zip.GetEntry("word/document.xml");
				if (body == null)
					return string.Empty;
				XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
				XDocument xml = XDocument.Load(body.Open());
				return string.Join("\n", xml.Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
			}
		}

		public void Dispose()
		{
		}
	}
}
