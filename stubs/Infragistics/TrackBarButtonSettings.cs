// Stand-in for Infragistics.Win.UltraWinEditors.TrackBarButtonSettings: the increment buttons of an UltraTrackBar.
using System.Drawing;

namespace Infragistics.Win.UltraWinEditors
{
	public class TrackBarButtonSettings
	{
		public Size ButtonSize { get; set; }
		public DefaultableBoolean ShowIncrementButtons { get; set; }
	}
}
