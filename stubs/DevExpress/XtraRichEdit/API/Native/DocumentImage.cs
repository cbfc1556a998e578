// Stand-in for DevExpress.XtraRichEdit.API.Native.DocumentImage: a picture of a document, sized in points.
using System.Drawing;
using System.IO;

namespace DevExpress.XtraRichEdit.API.Native
{
	public class DocumentImage
	{
		internal DocumentImage(byte[] data)
		{
			Data = data;
			using (var image = Image.FromStream(new MemoryStream(data)))
				OriginalSize = new SizeF(image.Width * 72f / image.HorizontalResolution, image.Height * 72f / image.VerticalResolution);
		}

		internal byte[] Data { get; }
		public SizeF OriginalSize { get; }
		public float ScaleX { get; set; } = 1;
		public float ScaleY { get; set; } = 1;
	}
}
