// Stand-in for the Infragistics.Win enumerations that the tool tip and track bar settings use.
namespace Infragistics.Win
{
	public enum DefaultableBoolean { Default, True, False }

	public enum ToolTipImage { None, Info }

	public enum ToolTipDisplayStyle { Standard, Office2007 }

	public enum ToolTipTextStyle { Raw, UseControlStyle }
}
