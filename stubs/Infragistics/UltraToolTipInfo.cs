// Stand-in for Infragistics.Win.UltraWinToolTip.UltraToolTipInfo: the text and look of one control's tool tip.
namespace Infragistics.Win.UltraWinToolTip
{
	public class UltraToolTipInfo
	{
		public UltraToolTipInfo()
		{
		}

		public UltraToolTipInfo(string toolTipText, ToolTipImage toolTipImage, string toolTipTitle, DefaultableBoolean enabled)
		{
			ToolTipText = toolTipText;
			ToolTipImage = toolTipImage;
			ToolTipTitle = toolTipTitle;
			Enabled = enabled;
		}

		public string ToolTipText { get; set; }
		public ToolTipImage ToolTipImage { get; set; }
		public string ToolTipTitle { get; set; }
		public DefaultableBoolean Enabled { get; set; }
	}
}
