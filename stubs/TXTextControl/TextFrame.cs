// Stand-in for TXTextControl.TextFrame: a frame with its own text, fields, tables and images, anchored in the main text.
namespace TXTextControl
{
	public class TextFrame
	{
		internal readonly TxDocument Doc;
		private readonly TextFrameCollection _Frames;

		internal TextFrame(TextFrameCollection frames, TextControl owner, int textPosition)
		{
			_Frames = frames;
			Doc = new TxDocument(owner);
			TextPosition = textPosition;
		}

		public int ID { get; set; }
		public bool Moveable { get; set; } = true;
		public bool Sizeable { get; set; } = true;
		public int TextPosition { get; }
		public TextFieldCollection TextFields => Doc.TextFields;
		public TableCollection Tables => Doc.Tables;
		public ImageCollection Images => Doc.Images;

		public Selection Selection
		{
			get => Doc.Selection;
			set => Doc.Select(value.Start, value.Length);
		}

		/// <summary>Makes this frame the one that takes input.</summary>
		public bool Activate()
		{
			_Frames.Active = this;
			return true;
		}
	}
}
