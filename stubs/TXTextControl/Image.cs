// Stand-in for TXTextControl.Image: a picture placed in the document, at a text position or a fixed point of the page.
using System.Drawing;

namespace TXTextControl
{
	public class Image
	{
		public Image(System.Drawing.Image image)
		{
			Picture = image;
		}

		internal readonly System.Drawing.Image Picture;
		internal TxRange Anchor;
		internal Point FixedLocation;
		internal HorizontalAlignment Alignment;
		internal ImageInsertionMode InsertionMode;

		public string ExportFileName { get; set; }
		public ImageSaveMode SaveMode { get; set; }
		public bool Moveable { get; set; } = true;
		public bool Sizeable { get; set; } = true;
	}
}
