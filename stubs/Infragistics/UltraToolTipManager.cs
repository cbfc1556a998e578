// Stand-in for Infragistics.Win.UltraWinToolTip.UltraToolTipManager: keeps a tool tip per control and shows it through a Windows Forms ToolTip.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolTip
{
	/// <summary>
	/// Tips appear only through ShowToolTip, as text and title. Infragistics shows a control's tip
	/// on hover, but this stub hooks no mouse events and ignores ToolTipImage and DisplayStyle.
	/// </summary>
	public class UltraToolTipManager : Component
	{
		private readonly ToolTip _Tip = new ToolTip();
		private readonly Dictionary<Control, UltraToolTipInfo> _Infos = new Dictionary<Control, UltraToolTipInfo>();
		private Control _Shown;

		public UltraToolTipManager(IContainer container)
		{
			container?.Add(this);
		}

		public Control ContainingControl { get; set; }
		public ToolTipDisplayStyle DisplayStyle { get; set; }
		public ToolTipTextStyle ToolTipTextStyle { get; set; }
		public bool Enabled { get; set; } = true;

		public UltraToolTipInfo GetUltraToolTip(Control control)
		{
			if (!_Infos.TryGetValue(control, out UltraToolTipInfo info))
				_Infos[control] = info = new UltraToolTipInfo();
			return info;
		}

		public void SetUltraToolTip(Control control, UltraToolTipInfo info)
		{
			_Infos[control] = info;
		}

		public void ShowToolTip(Control control)
		{
			ShowToolTip(control, control.PointToScreen(new Point(0, control.Height)));
		}

		public void ShowToolTip(Control control, Point screenLocation)
		{
			Enabled = true;
			UltraToolTipInfo info = GetUltraToolTip(control);
			if (info.Enabled == DefaultableBoolean.False || string.IsNullOrEmpty(info.ToolTipText))
				return;
			_Tip.ToolTipTitle = info.ToolTipTitle ?? string.Empty;
			_Tip.Show(info.ToolTipText, control, control.PointToClient(screenLocation));
			_Shown = control;
		}

		public void HideToolTip()
		{
			if (_Shown != null)
				_Tip.Hide(_Shown);
			_Shown = null;
		}

		public bool IsToolTipVisible()
		{
			return _Shown != null;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_Tip.Dispose();
			base.Dispose(disposing);
		}
	}
}
