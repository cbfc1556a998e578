using System.Drawing;
using System.IO;
using SkiaSharp;

namespace ZvitShared.Helpers
{
	public static class SkiaSharpUtils
	{
		/// <summary>
		/// Converts a SkiaSharp image to a GDI+ bitmap (through PNG, so transparency is kept).
		/// </summary>
		public static Bitmap ToBitmap(SKImage image)
		{
			if (image == null)
				return null;
			using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
			using (var ms = new MemoryStream(data.ToArray()))
			using (var loaded = new Bitmap(ms))
				return new Bitmap(loaded);
		}
	}
}
