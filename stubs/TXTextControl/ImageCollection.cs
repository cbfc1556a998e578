// Stand-in for TXTextControl.ImageCollection: the pictures of a document.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TXTextControl
{
	public class ImageCollection : IEnumerable
	{
		private readonly TxDocument _Doc;
		internal readonly List<Image> Items = new List<Image>();

		internal ImageCollection(TxDocument doc)
		{
			_Doc = doc;
		}

		/// <summary>Places the image at <paramref name="location"/> (twips) on the page.</summary>
		public bool Add(Image image, Point location, ImageInsertionMode insertionMode)
		{
			image.FixedLocation = location;
			image.InsertionMode = insertionMode;
			return Attach(image);
		}

		/// <summary>Anchors the image at the zero-based <paramref name="textPosition"/>, so it moves with the text.</summary>
		public bool Add(Image image, HorizontalAlignment alignment, int textPosition, ImageInsertionMode insertionMode)
		{
			image.Alignment = alignment;
			image.InsertionMode = insertionMode;
			image.Anchor = _Doc.Track(System.Math.Max(0, System.Math.Min(textPosition, _Doc.Text.Length)), 0, false);
			return Attach(image);
		}

		public bool Remove(Image image)
		{
			if (image.Anchor != null)
				_Doc.Untrack(image.Anchor);
			_Doc.Owner?.Invalidate();
			return Items.Remove(image);
		}

		private bool Attach(Image image)
		{
			if (Items.Contains(image))
				return false;
			Items.Add(image);
			_Doc.Owner?.Invalidate();
			return true;
		}

		public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
	}
}
