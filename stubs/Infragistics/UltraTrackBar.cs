// Stand-in for Infragistics.Win.UltraWinEditors.UltraTrackBar: a Windows Forms TrackBar under the vendor's member names.
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
	public class UltraTrackBar : TrackBar
	{
		public UltraTrackBar()
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
		}

		public int MinValue { get => Minimum; set => Minimum = value; }
		public int MaxValue { get => Maximum; set => Maximum = value; }
		public object ValueObject { get => Value; set => Value = System.Convert.ToInt32(value); }
		public Color BackColorInternal { get => BackColor; set => BackColor = value; }
		/// <summary>
		/// These settings are only stored, and a plain TrackBar is drawn, whereas Infragistics
		/// applies them.
		/// </summary>
		public new Size Padding { get; set; }
		public Appearance TrackAppearance { get; set; }
		public TrackBarButtonSettings ButtonSettings { get; } = new TrackBarButtonSettings();
		public TrackBarMidpointSettings MidpointSettings { get; } = new TrackBarMidpointSettings();
		public TrackBarTickmarkSettings TickmarkSettingsMajor { get; } = new TrackBarTickmarkSettings();
	}
}
