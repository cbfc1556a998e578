// Stand-in for Infragistics.Win.UltraWinEditors.TrackBarMidpointSettings: the midpoint mark of an UltraTrackBar.
namespace Infragistics.Win.UltraWinEditors
{
	public class TrackBarMidpointSettings
	{
		public Appearance Appearance { get; set; }
		public int Value { get; set; }
	}
}
