// Stand-in for Infragistics.Win.Appearance: the colours a control part is drawn with.
using System.Drawing;

namespace Infragistics.Win
{
	public class Appearance
	{
		public Color BackColor { get; set; }
		public Color BackColor2 { get; set; }
	}
}
