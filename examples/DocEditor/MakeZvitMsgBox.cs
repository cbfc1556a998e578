/*
 * Shows the library's messages as WinForms MessageBox dialogs. Each prShow overload opens the
 * dialog first and then hands the text, the buttons and the user's answer to WriteMessage before
 * returning that answer. Install puts an instance in place, and DocEditor's Main calls it before
 * anything else.
 */
using System.Windows.Forms;
using ZvitShared.GUIDispatchers;

namespace ZvitShared
{
	/// <summary>
	/// Shows the library's messages as real dialogs and logs them with the user's answer.
	/// </summary>
	public class MakeZvitMsgBox : MsgBox
	{
		/// <summary>
		/// Each call stores a new instance in _Instance, so a second call replaces the first.
		/// </summary>
		public static void Install()
		{
			_Instance = new MakeZvitMsgBox();
		}

		/// <summary>
		/// The entry is written only after the dialog closes, because MessageBox.Show runs as an
		/// argument before Answered is entered.
		/// </summary>
		private DialogResult Answered(string text, MessageBoxButtons buttons, DialogResult res)
		{
			WriteMessage(text, buttons, res);
			return res;
		}

		protected override DialogResult prShow(string text) => Answered(text, MessageBoxButtons.OK, MessageBox.Show(text));
		protected override DialogResult prShow(string text, string caption) => Answered(text, MessageBoxButtons.OK, MessageBox.Show(text, caption));
		protected override DialogResult prShow(string text, string caption, MessageBoxButtons buttons) => Answered(text, buttons, MessageBox.Show(text, caption, buttons));
		/// <summary>
		/// Overloads with no caption pass string.Empty. Overloads with no buttons log OK, which is
		/// the button MessageBox.Show uses by default.
		/// </summary>
		protected override DialogResult prShow(string text, MessageBoxButtons buttons) => Answered(text, buttons, MessageBox.Show(text, string.Empty, buttons));
		protected override DialogResult prShow(string text, MessageBoxIcon icon) => Answered(text, MessageBoxButtons.OK, MessageBox.Show(text, string.Empty, MessageBoxButtons.OK, icon));
		protected override DialogResult prShow(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => Answered(text, buttons, MessageBox.Show(text, caption, buttons, icon));
		protected override DialogResult prShow(string text, MessageBoxButtons buttons, MessageBoxIcon icon) => Answered(text, buttons, MessageBox.Show(text, string.Empty, buttons, icon));
		protected override DialogResult prShow(string text, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defButton) => Answered(text, buttons, MessageBox.Show(text, string.Empty, buttons, icon, defButton));
		protected override DialogResult prShow(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defButton) => Answered(text, buttons, MessageBox.Show(text, caption, buttons, icon, defButton));
	}
}
