/*
 * Draws status stamps on demand. Each property renders its word in its colour inside a frame
 * through Stamp and returns a newly created bitmap, so each caller gets its own image to dispose.
 */
using System.Drawing;

namespace DMF.DocEngine.Resources
{
	/// <summary>
	/// Status stamps printed over a document: a framed status word.
	/// </summary>
	public static class Images
	{
		public static Bitmap imgDocImported
		{
			get { return Stamp("ACCEPTED", Color.DarkGreen); }
		}

		public static Bitmap imgDocReturned
		{
			get { return Stamp("RETURNED", Color.DarkRed); }
		}

		public static Bitmap imgDocDelivered
		{
			get { return Stamp("DELIVERED", Color.DarkBlue); }
		}

		public static Bitmap blocked
		{
			get { return Stamp("BLOCKED", Color.DarkRed); }
		}

		public static Bitmap imgDocCanceled
		{
			get { return Stamp("CANCELED", Color.DarkRed); }
		}

		public static Bitmap docRejected
		{
			get { return Stamp("REJECTED", Color.DarkRed); }
		}

		private static Bitmap Stamp(string text, Color color)
		{
			// The stamp is a fixed 240×60-pixel canvas.
			var bmp = new Bitmap(240, 60);
			using (Graphics g = Graphics.FromImage(bmp))
			using (var pen = new Pen(color, 4))
			using (var brush = new SolidBrush(color))
			using (var font = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold, GraphicsUnit.Pixel))
			{
				// A transparent fill means only the frame and the word cover what lies under the
				// stamp.
				g.Clear(Color.Transparent);
				// The frame starts at 2 and spans width and height minus 5, so the 4-pixel pen,
				// centred on the line, reaches at most pixel 239 and stays inside.
				g.DrawRectangle(pen, 2, 2, bmp.Width - 5, bmp.Height - 5);
				var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
				// The word is centred both ways across the whole bitmap in a 20-pixel bold font.
				g.DrawString(text, font, brush, new RectangleF(0, 0, bmp.Width, bmp.Height), format);
			}
			return bmp;
		}
	}
}
