// Stand-in for the TX Text Control enumerations that the editor code names.
using System;

namespace TXTextControl
{
	/// <summary>
	/// These enums hold only some library values; the real StreamType also has RichTextFormat.
	/// </summary>
	public enum StringStreamType { RichTextFormat, PlainText }

	public enum StreamType { AdobePDF, MSWord }

	public enum EditMode { Edit, ReadAndSelect, ReadOnly }

	public enum ViewMode { NormalOufOfMargins }

	[Flags]
	public enum ImageInsertionMode { DisplaceCompleteLines = 1, DisplaceText = 2, FixedOnPage = 4, MoveWithText = 8 }

	public enum TextFieldPosition { InField, Behind, OutsideTextField }

	public enum HorizontalAlignment { Left, Right, Center, Justify }

	public enum VerticalAlignment { Top }

	public enum HighlightMode { Never, Activated }

	public enum FontUnderlineStyle { None, Single }

	public enum ImageSaveMode { SaveAsData }

	public enum TableAddPosition { Before }
}
