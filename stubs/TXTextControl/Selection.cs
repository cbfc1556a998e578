// Stand-in for TXTextControl.Selection: the selected span of a document, its format, and RTF or plain text in and out of it.
using System.Drawing;

namespace TXTextControl
{
	public class Selection
	{
		private readonly TxDocument _Doc;
		private readonly int _Start, _Length;

		public Selection(int start, int length)
		{
			_Start = start;
			_Length = length;
		}

		internal Selection(TxDocument doc)
		{
			_Doc = doc;
		}

		/// <summary>Zero-based position of the first selected character.</summary>
		public int Start
		{
			get => _Doc?.SelStart ?? _Start;
			set => _Doc.Select(value, 0);
		}

		public int Length
		{
			get => _Doc?.SelLength ?? _Length;
			set => _Doc.Select(_Doc.SelStart, value);
		}

		public string Text => _Doc.GetText(Start, Length);

		public bool Bold { get => Format.Bold; set => NewFormat().Bold = value; }
		public bool Italic { get => Format.Italic; set => NewFormat().Italic = value; }
		public int FontSize { get => Format.FontSize; set => NewFormat().FontSize = value; }
		public Color ForeColor { get => Format.ForeColor; set => NewFormat().ForeColor = value; }
		public Color TextBackColor { get => Format.TextBackColor; set => NewFormat().TextBackColor = value; }
		public FontUnderlineStyle Underline { get => Format.Underline; set => NewFormat().Underline = value; }
		public ParagraphFormat ParagraphFormat => new ParagraphFormat(this);

		internal TxFormat Format => _Doc.FormatAt(Start, 0, false);

		internal TxFormat NewFormat() => _Doc.FormatAt(Start, Length, true);

		public void Save(out string data, StringStreamType stringStreamType)
		{
			data = stringStreamType == StringStreamType.RichTextFormat ? TxRtf.Write(_Doc, Start, Length) : Text;
		}

		/// <summary>Replaces the selection with the loaded text; the input position then follows it.</summary>
		public void Load(string data, StringStreamType stringStreamType)
		{
			_Doc.Remove(Start, Length);
			_Doc.InsertDocument(Start, TxRtf.Read(data ?? string.Empty, stringStreamType, _Doc.Owner));
			_Doc.Select(_Doc.SelStart, 0);
		}
	}
}
