// Stand-in for DevExpress.XtraRichEdit.API.Native.DocumentImageCollection: the pictures of a document, in order.
using System.Collections.Generic;

namespace DevExpress.XtraRichEdit.API.Native
{
	public class DocumentImageCollection : List<DocumentImage>
	{
		public DocumentImage Append(DocumentImageSource source)
		{
			var image = new DocumentImage(source.Data);
			Add(image);
			return image;
		}
	}
}
