using System;

namespace ZvitInterface.RTFDoc
{
	/// <summary>One exported document: its PDF (and portable XML) and what the export's file name and register need.</summary>
	[Serializable]
	public class PdfDocExportItem
	{
		public PdfDocExportItem(long cardCode, byte[] fileData)
		{
			CardCode = cardCode;
			FileData = fileData;
		}

		public long CardCode { get; }
		public byte[] FileData { get; set; }
		public byte[] XmlData { get; set; }
		public PdfExpItemKind Kind { get; set; }
		public PdfExportPart Part { get; set; }
		public string BaseFilename { get; set; }
		public string DocTypeName { get; set; }
		public string ZvitType { get; set; }
		public string DocStatus { get; set; }
		public string PartnerEdrpou { get; set; }
		public string PartnerIPN { get; set; }
		public DateTime PerDate { get; set; }
		public DocFlags Flags { get; set; }
		public MailAddrType RcvType { get; set; }
		public RTFDocRoute Route { get; set; }
		public bool IsRTFDoc { get; set; }

		/// <summary>Takes the descriptive fields of another copy of the same document.</summary>
		public void UpdateBy(PdfDocExportItem other)
		{
			Kind = other.Kind;
			Part = other.Part;
			BaseFilename = other.BaseFilename;
			DocTypeName = other.DocTypeName;
			ZvitType = other.ZvitType;
			PartnerEdrpou = other.PartnerEdrpou;
			PartnerIPN = other.PartnerIPN;
			PerDate = other.PerDate;
			Flags = other.Flags;
			Route = other.Route;
			IsRTFDoc = other.IsRTFDoc;
		}
	}
}
