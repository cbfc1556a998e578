/*
 * Holds the font, colours and alignment of one printed value; ApplyFormat changes only the parts a
 * cell format sets.
 */
using System.Drawing;

namespace DMF.DocEngine
{
	/// <summary>
	/// Text style of a printed value.
	/// </summary>
	public class Style
	{
		/// <summary>
		/// Stays null unless a cell format gives a size.
		/// </summary>
		public int? FontSize { get; set; }
		public bool Bold { get; set; }
		public bool Italic { get; set; }
		public bool Underline { get; set; }
		/// <summary>
		/// Black text on a transparent background by default; a format with no colours keeps them.
		/// </summary>
		public Color ForeColor { get; set; } = Color.Black;
		public Color BackColor { get; set; } = Color.Transparent;
		/// <summary>
		/// Defaults to Near, which ApplyFormat also uses for any alignment other than Center or
		/// Right.
		/// </summary>
		public StringAlignment Alignment { get; set; }
	}
}
