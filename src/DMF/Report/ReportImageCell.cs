using System;

namespace DMF.Report
{
	/// <summary>
	/// An image cell; signature and stamp places are named by their file names.
	/// </summary>
	[Serializable]
	public class ReportImageCell : ReportCell
	{
		public string FileName { get; set; }
		public byte[] FileBuff { get; set; }
		public int OffsetX { get; set; }
		public bool CanDraw { get; set; } = true;
		public bool IsSign { get; set; }
	}
}
