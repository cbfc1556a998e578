// Stand-in for BarcodeStandard.Barcode: encodes through ZXing.Net and draws the bars into a SkiaSharp image.
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace BarcodeStandard
{
	public class Barcode
	{
		/// <summary>
		/// Draws <paramref name="data"/> as a barcode of the given size; throws when the data does not fit the symbology.
		/// </summary>
		public SKImage Encode(Type type, string data, SKColor foreColor, SKColor backColor, int width, int height)
		{
			BarcodeFormat format = BarcodeFormat.CODE_128;
			if (type == Type.Ean13)
			{
				format = BarcodeFormat.EAN_13;
				data = WithCheckDigit(data);
			}
			var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 0 } };
			BitMatrix matrix = new MultiFormatWriter().encode(data, format, 0, 1, hints);
			// Each module is a whole number of pixels wide; the bars stand in the middle, the rest is blank.
			int module = Math.Max(1, width / matrix.Width);
			using (var bitmap = new SKBitmap(Math.Max(width, matrix.Width), Math.Max(height, 1)))
			{
				bitmap.Erase(backColor);
				int left = (bitmap.Width - matrix.Width * module) / 2;
				for (int x = 0; x < matrix.Width * module; x++)
				{
					if (!matrix[x / module, 0])
						continue;
					for (int y = 0; y < bitmap.Height; y++)
						bitmap.SetPixel(left + x, y, foreColor);
				}
				return SKImage.FromBitmap(bitmap);
			}
		}

		/// <summary>The first twelve of 12 or 13 digits followed by their EAN check digit.</summary>
		private static string WithCheckDigit(string data)
		{
			if (data == null || (data.Length != 12 && data.Length != 13) || !data.All(char.IsDigit))
				throw new ArgumentException("EAN-13 takes 12 or 13 digits.", nameof(data));
			int sum = data.Take(12).Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
			return data.Substring(0, 12) + (10 - sum % 10) % 10;
		}
	}
}
