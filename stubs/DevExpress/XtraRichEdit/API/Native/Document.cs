// Stand-in for DevExpress.XtraRichEdit.API.Native.Document: the sections and pictures of a rich-edit document.
using System.Collections.Generic;

namespace DevExpress.XtraRichEdit.API.Native
{
	public class Document
	{
		public List<Section> Sections { get; } = new List<Section> { new Section() };
		public DocumentImageCollection Images { get; } = new DocumentImageCollection();
	}
}
