// Stand-in for DevExpress.Drawing.Printing.DXPaperKind: the paper sizes the code picks.
namespace DevExpress.Drawing.Printing
{
	public enum DXPaperKind { Letter, A4 }
}
