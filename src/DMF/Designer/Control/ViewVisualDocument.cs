/*
 * Renders a visual document to PDF bytes for the report view and caches them. Build picks an RTF
 * layout (the document's own, or one made from its report rows), fills it through a value provider
 * and a Renderer, and can stamp page numbers. Setting VisualDocument clears the cache, and
 * RenderPdf builds when first asked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using DMF.DocEngine;
using DMF.Document;
using DMF.Document.MetaInfo;
using DMF.Report;
using DMF.Report.Control;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DMF.Designer.Control
{
	/// <summary>
	/// Shows a visual document as printed pages: an RTF document through its RTF layout, any
	/// other through the rows of its report layout.
	/// </summary>
	public class ViewVisualDocument : ReportView
	{
		private VisualDocument _VisualDocument;
		/// <summary>
		/// Cached PDF of the current document; null means it must be built.
		/// </summary>
		private byte[] _Pdf;

		public VisualDocument VisualDocument
		{
			get { return _VisualDocument; }
			set
			{
				_VisualDocument = value;
				_Pdf = null;
				// A null document gets an empty schema, so Report stays usable.
				Report.Shema = value == null ? new ReportShema() : value.Report;
			}
		}

		public PrintedReport Report { get; } = new PrintedReport();
		public int UmDigit { get; set; } = 2;
		public string NullFormatedValue { get; set; } = " -";
		public string AllNullFormatedValue { get; set; }
		public bool UserShortCurrencyFormat { get; set; }
		public bool AllowNegativeValue { get; set; } = true;
		public bool PrintDocRek { get; set; }

		public void ViewReport(bool rebuild)
		{
			// Rebuilds only when asked to or when nothing is cached yet.
			if (rebuild || _Pdf == null)
			{
				RebuildReport();
			}
		}

		public void RebuildReport()
		{
			_Pdf = Build();
		}

		protected override byte[] RenderPdf()
		{
			return _Pdf ?? (_Pdf = Build());
		}

		private byte[] Build()
		{
			if (_VisualDocument == null)
			{
				throw new InvalidOperationException("No document to show");
			}
			RTFDocument rtf = _VisualDocument as RTFDocument;
			// RTF documents carry their own layout; any other document gets one made from its
			// report rows.
			string layout = rtf != null ? rtf.RTFReport.RTFShema : LayoutOfRows(_VisualDocument.Report);
			// The status stamp is passed as a callback, so it is read when the provider asks for
			// it, not now.
			var provider = new FormattedValuesProviderSimple(_VisualDocument, _VisualDocument.Report.CharCode, null, new Formatter(this), () => Report.StatusStamp)
			{
				PrintStatusStamps = Report.PrintImageStamp,
				PrintSignImages = Report.PrintSignImages,
				SignerImages = SignerItems(),
				SignsDescription = _VisualDocument.Report.SignersText
			};
			if (_VisualDocument.Report.QrSignerInfoImage != null)
			{
				provider.SignQRImageList = new List<Image> { _VisualDocument.Report.QrSignerInfoImage };
			}
			// Must follow the initializer, because it reads SignerImages and SignsDescription to
			// fill the signature slots.
			provider.FillTempStorage();
			byte[] pdf;
			using (var r = new Renderer { GoalIsPDF = true, ForPrint = true, ReadOnly = true })
			{
				// A missing layout becomes an empty template.
				r.LoadTemplate(provider, new StringReader(layout ?? string.Empty), -1);
				r.Render();
				r.Draw(0);
				pdf = r.PDFFile;
			}
			return Report.PageNumbersOnPrint ? NumberPages(pdf) : pdf;
		}

		private List<ReportSignerItem> SignerItems()
		{
			var list = new List<ReportSignerItem>();
			if (Report.SignerImages == null)
			{
				return list;
			}
			foreach (KeyValuePair<StampKind, List<Image>> pair in Report.SignerImages)
			{
				foreach (Image img in pair.Value)
				{
					using (var ms = new MemoryStream())
					{
						// Each signer image becomes PNG bytes, and only images listed under
						// StampKind.F are flagged as stamps.
						img.Save(ms, ImageFormat.Png);
						list.Add(new ReportSignerItem { ImageData = ms.ToArray(), IsStamp = pair.Key == StampKind.F });
					}
				}
			}
			return list;
		}

		/// <summary>An RTF layout of the report rows: text cells as text, field cells as fields.</summary>
		private static string LayoutOfRows(ReportShema shema)
		{
			var rtf = new StringBuilder(@"{\rtf1\ansi ");
			foreach (ReportRow row in shema.RowList)
			{
				foreach (ReportCell cell in row.Cells)
				{
					ReportTextCell text = cell as ReportTextCell;
					ReportDBCell db = cell as ReportDBCell;
					if (text != null && !string.IsNullOrEmpty(text.Text))
					{
						foreach (char c in text.Text)
						{
							rtf.Append(c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? @"\u" + (int)c + "?" : c.ToString());
						}
						rtf.Append(@"\tab ");
					}
					else if (db != null && !db.isPrinted)
					{
						// Field cells that are not already printed become TXFIELD fields named by
						// FieldName; empty text cells and other cells add nothing, not even a tab.
						rtf.Append(@"{\field{\*\fldinst TXFIELD ").Append(db.FieldName).Append(@"}{\fldrslt }}\tab ");
					}
				}
				rtf.Append(@"\par ");
			}
			return rtf.Append('}').ToString();
		}

		private byte[] NumberPages(byte[] pdf)
		{
			using (PdfDocument doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify))
			{
				var font = new XFont("Sans", 8);
				// Numbering starts at the second page unless PrintFirstPageNumber is set; page
				// index i shows i + 1, drawn from mid-width, 20 points above the bottom edge.
				for (int i = Report.PrintFirstPageNumber ? 0 : 1; i < doc.PageCount; i++)
				{
					using (XGraphics g = XGraphics.FromPdfPage(doc.Pages[i]))
					{
						g.DrawString((i + 1).ToString(CultureInfo.InvariantCulture), font, XBrushes.Black, new XPoint(doc.Pages[i].Width.Point / 2, doc.Pages[i].Height.Point - 20));
					}
				}
				using (var ms = new MemoryStream())
				{
					doc.Save(ms, false);
					return ms.ToArray();
				}
			}
		}

		/// <summary>Prints numbers with the view's digits, and empty values as NullFormatedValue.</summary>
		private class Formatter : IDocValueFormatter
		{
			private readonly ViewVisualDocument _View;

			public Formatter(ViewVisualDocument view)
			{
				_View = view;
			}

			public string GetFormattedValue(PropertyXInfo pInfo, string value)
			{
				if (string.IsNullOrEmpty(value))
				{
					return _View.NullFormatedValue;
				}
				// Dictionary properties are formatted by the type of their values.
				TypeProperty type = pInfo.Type == TypeProperty.Dictionary ? pInfo.DicType : pInfo.Type;
				double d;
				if (type == TypeProperty.Double && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				{
					if (!_View.AllowNegativeValue && d < 0)
					{
						d = -d;
					}
					// The property's own Digits win over the view's UmDigit; for example, -1234.5
					// with no Digits, UmDigit 2 and negatives disallowed is printed as 1234.5 with
					// N2 in the current culture.
					return d.ToString("N" + (pInfo.Digits ?? _View.UmDigit).ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
				}
				if (type == TypeProperty.Bool || pInfo.IsCheckBoxType == true)
				{
					// Checkbox and bool values print ChkPrint only for "1", and nothing otherwise.
					return value == "1" ? pInfo.ChkPrint : string.Empty;
				}
				// Other values, and doubles that fail to parse, are returned unchanged.
				return value;
			}
		}
	}
}
