// Stand-in for DevExpress.Spreadsheet.Workbook: reads an XLS/XLSX through NPOI and prints its cells as tab-separated lines into a PDF.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.XtraPrinting;
using NPOI.SS.UserModel;

namespace DevExpress.Spreadsheet
{
	public class Workbook
	{
		public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

		public void LoadDocument(byte[] data)
		{
			Worksheets.Clear();
			using (IWorkbook book = WorkbookFactory.Create(new MemoryStream(data)))
				for (int i = 0; i < book.NumberOfSheets; i++)
					Worksheets.Add(new Worksheet(book.GetSheetAt(i)));
		}

		public void ExportToPdf(Stream stream, PdfExportOptions options)
		{
			// The options argument is never read here, while DevExpress applies it to the exported
			// PDF.
			IEnumerable<string> lines = Worksheets.SelectMany(sheet => sheet.GetExistingCells()
				.GroupBy(c => c.Row)
				.OrderBy(r => r.Key)
				.Select(r => string.Join("\t", r.OrderBy(c => c.Column).Select(c => c.Value.Text))));
			PdfText.WriteDocument(stream, string.Join("\n", lines), Enumerable.Empty<(byte[], double)>());
		}
	}
}
