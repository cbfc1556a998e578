// Stand-in for DevExpress.XtraRichEdit.API.Native.DocumentImageSource: picture data to insert into a document.
using System.IO;

namespace DevExpress.XtraRichEdit.API.Native
{
	public class DocumentImageSource
	{
		private DocumentImageSource(byte[] data)
		{
			Data = data;
		}

		internal byte[] Data { get; }

		public static DocumentImageSource FromStream(Stream stream)
		{
			var copy = new MemoryStream();
			stream.CopyTo(copy);
			return new DocumentImageSource(copy.ToArray());
		}
	}
}
