using System;
using System.Collections.Generic;

namespace ZvitInterface.RTFDoc
{
	/// <summary>The documents of one PDF export of an organization, with what saving them needs.</summary>
	[Serializable]
	public class PdfDocExportResult : List<PdfDocExportItem>
	{
		public PdfDocExportResult(string orgEDRPOU, long orgCode, PdfExportPart part, long idUser)
		{
			OrgEDRPOU = orgEDRPOU;
			OrgCode = orgCode;
			Part = part;
			IdUser = idUser;
		}

		public string OrgEDRPOU { get; }
		public long OrgCode { get; }
		public PdfExportPart Part { get; }
		public long IdUser { get; }
		public PdfExportParams[] Params { get; set; }
		/// <summary>All exported PDFs merged into one file.</summary>
		public byte[] MergedDocs { get; set; }
	}
}
