// Stand-in for Infragistics.Win.UltraWinEditors.TrackBarTickmarkSettings: the tick marks of an UltraTrackBar.
namespace Infragistics.Win.UltraWinEditors
{
	public class TrackBarTickmarkSettings
	{
		public int TrackOffset { get; set; }
	}
}
