// Part of the TX Text Control stand-in: the character and paragraph format of a run of text.
using System.Drawing;

namespace TXTextControl
{
	internal class TxFormat
	{
		public bool Bold, Italic;
		public int FontSize = 10;
		public Color ForeColor = Color.Black, TextBackColor = Color.Empty;
		public FontUnderlineStyle Underline;
		public HorizontalAlignment Alignment;
		public int LeftIndent;

		public TxFormat Clone() => (TxFormat)MemberwiseClone();
	}
}
