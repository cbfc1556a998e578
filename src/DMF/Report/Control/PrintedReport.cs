using System.Collections.Generic;
using System.Drawing;

namespace DMF.Report.Control
{
	/// <summary>
	/// Print settings of a shown report and what is drawn over it (stamps, signature images).
	/// </summary>
	public class PrintedReport
	{
		public ReportShema Shema { get; set; } = new ReportShema();
		public bool PageNumbersOnPrint { get; set; }
		public bool PrintFirstPageNumber { get; set; }
		public bool PrintSignImages { get; set; }
		public bool PrintImageStamp { get; set; }
		public Bitmap StatusStamp { get; set; }
		public Bitmap StatusStampPerson { get; set; }
		public Bitmap StatusTrash { get; set; }
		public Dictionary<StampKind, List<Image>> SignerImages { get; set; }
	}
}
