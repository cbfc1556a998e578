// Stand-in for TXTextControl.ParagraphFormat: alignment and indent of the selected text.
namespace TXTextControl
{
	public class ParagraphFormat
	{
		private readonly Selection _Selection;

		internal ParagraphFormat(Selection selection)
		{
			_Selection = selection;
		}

		public HorizontalAlignment Alignment { get => _Selection.Format.Alignment; set => _Selection.NewFormat().Alignment = value; }
		public int LeftIndent { get => _Selection.Format.LeftIndent; set => _Selection.NewFormat().LeftIndent = value; }
	}
}
