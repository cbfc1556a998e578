/*
 * Logs message-box requests instead of displaying them, and returns a fixed answer so calling code
 * can go on without a user. Static Show calls forward to one shared instance held in _Instance,
 * and each virtual prShow overload sends its text to WriteMessage and picks a result. A subclass
 * can replace this behaviour by overriding prShow and setting _Instance before Instance is first
 * read. WriteLogMessageHandler is static, so every instance shares it.
 */
using System.Windows.Forms;

namespace ZvitShared.GUIDispatchers
{
	/// <summary>
	/// 	Для того, щоб розвантажити клас <see cref="MsgBox"/>, який знаходиться у загальній 
	/// 	бібліотеці <see cref="ZvitShared"/>, всі пов'язані з ним методи, такі як виведення
	/// 	вікна з різними формами повідомлень, повинно бути реалізовано в різноманітних 
	/// 	Make... глобальних файлах проєкту і класі <see cref="ZvitShared.MakeZvitMsgBox"/>.
	/// 	<para/>
	/// 	оскільки довільний об'єкт, що базується на класі <see cref="MsgBox"/>
	/// 	повинен підмінятись об'єктом класу <see cref="ZvitShared.MakeZvitMsgBox"/>
	/// 	під час компіляції довільного проєкту
	/// </summary>
	public class MsgBox
	{
		/// <summary>
		/// Protected so that a subclass can assign its own object here. Once it is set, every
		/// static Show call reaches that subclass's prShow overrides.
		/// </summary>
		protected static MsgBox _Instance;
		public static MsgBox Instance
		{
			// The first read with a null field creates a plain MsgBox; later reads return that
			// same object until the field is reassigned.
			get
			{
				if (_Instance==null)
				{
					_Instance = new MsgBox();
				}
				return (_Instance);
			}
		}

		public delegate void WriteLogMessageDelegate(string text);
		/// <summary>
		/// When this is null, messages go only to the debug log.
		/// </summary>
		public static WriteLogMessageDelegate WriteLogMessageHandler { get; set; }
		/// <summary>
		/// Writes the text, buttons and result to the debug log under the "MsgBox.WriteMessage"
		/// tag, then hands only the text to the handler. Callers here always pass Cancel as the
		/// result.
		/// </summary>
		protected virtual void WriteMessage(string message, MessageBoxButtons buttons, DialogResult res)
		{
			DMF.Config.Logger.LogDebug("MsgBox.WriteMessage", $"{message} {buttons} {res}");
			if (WriteLogMessageHandler!=null)
			{
				WriteLogMessageHandler(message);
			}
		}

		/// <summary>
		/// None of the base prShow overloads shows a window. Each one logs the text and returns a
		/// fixed result, ignoring caption, icon and default button.
		/// </summary>
		protected virtual System.Windows.Forms.DialogResult prShow(string text)
		{
			WriteMessage(text, MessageBoxButtons.OK, DialogResult.Cancel);
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, string caption)
		{
			WriteMessage(text, MessageBoxButtons.OK, DialogResult.Cancel);
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, string caption, MessageBoxButtons buttons)
		{
			WriteMessage(text, buttons, DialogResult.Cancel);
			// For example, Show("Delete?", "Q", MessageBoxButtons.YesNo) returns No, so a caller's
			// "== DialogResult.Yes" branch is skipped.
			if (buttons==MessageBoxButtons.YesNo)
				return DialogResult.No;
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, MessageBoxButtons buttons)
		{
			WriteMessage(text, buttons, DialogResult.Cancel);
			// Same YesNo rule as the caption overload: No for YesNo, Cancel for anything else.
			if (buttons==MessageBoxButtons.YesNo)
				return DialogResult.No;
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, MessageBoxIcon icon)
		{
			WriteMessage(text, MessageBoxButtons.OK, DialogResult.Cancel);
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			// This overload returns Cancel for every button set, including YesNo.
			WriteMessage(text, buttons, DialogResult.Cancel);
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			WriteMessage(text, buttons, DialogResult.Cancel);
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defButton)
		{
			WriteMessage(text, buttons, DialogResult.Cancel);
			return DialogResult.Cancel;
		}
		protected virtual System.Windows.Forms.DialogResult prShow(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defButton)
		{
			WriteMessage(text, buttons, DialogResult.Cancel);
			// Of the overloads, only this one and the two that take buttons without an icon map
			// YesNo to No.
			if (buttons==MessageBoxButtons.YesNo)
				return DialogResult.No;
			return DialogResult.Cancel;
		}
		/// <summary>
		/// The static Show overloads keep the MessageBox.Show signatures and forward to Instance,
		/// so a substituted subclass receives every call.
		/// </summary>
		public static System.Windows.Forms.DialogResult Show(string text)
		{
			return ( Instance.prShow(text) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, string caption)
		{
			return ( Instance.prShow(text, caption) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, string caption, MessageBoxButtons buttons)
		{
			return ( Instance.prShow(text, caption, buttons) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, MessageBoxButtons buttons)
		{
			return ( Instance.prShow(text, buttons) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, MessageBoxIcon icon)
		{
			return ( Instance.prShow(text, icon) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return ( Instance.prShow(text, caption, buttons, icon) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return ( Instance.prShow(text, buttons, icon) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defButton)
		{
			return ( Instance.prShow(text, buttons, icon, defButton) );
		}
		public static System.Windows.Forms.DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defButton)
		{
			return ( Instance.prShow(text, caption, buttons, icon, defButton) );
		}
	}
}
