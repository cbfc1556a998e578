// Stand-in for TXTextControl.TextField: a named span of document text that the editor binds to a document property.
using System.Drawing;

namespace TXTextControl
{
	public class TextField
	{
		private string _Text = string.Empty;

		internal TxDocument Doc;
		internal TxRange Range;

		public int ID { get; set; }
		public string Name { get; set; } = string.Empty;
		public bool Editable { get; set; } = true;
		public bool DoubledInputPosition { get; set; }
		public Color HighlightColor { get; set; }
		public HighlightMode HighlightMode { get; set; }

		/// <summary>One-based position of the first character.</summary>
		public int Start => Range == null ? 0 : Range.Start + 1;
		public int Length => Range == null ? _Text.Length : Range.Length;

		public string Text
		{
			get => Range == null ? _Text : Doc.GetText(Range);
			set
			{
				if (Range == null)
					_Text = value ?? string.Empty;
				else
					Doc.Replace(Range, value ?? string.Empty);
			}
		}

		/// <summary>Where the field's text is laid out, in twips.</summary>
		public Rectangle Bounds => Range == null ? Rectangle.Empty : Doc.Bounds(Range.Start, Range.Length);
		public Rectangle FormattingBounds => Bounds;

		internal TextField CopyTo(TxDocument doc, int start) => new TextField
		{
			Doc = doc,
			Range = doc.Track(start, Length, false),
			ID = ID,
			Name = Name,
			Editable = Editable,
			DoubledInputPosition = DoubledInputPosition,
			HighlightColor = HighlightColor,
			HighlightMode = HighlightMode
		};
	}
}
