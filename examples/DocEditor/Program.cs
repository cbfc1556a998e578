using System;
using System.IO;
using System.Windows.Forms;
using DMF.Config;

namespace DocEditor
{
	static class Program
	{
		/// <summary>
		/// Opens the sample document in the editor, with real message boxes and the services of the interfaces configuration.
		/// </summary>
		[STAThread]
		static void Main()
		{
			ZvitShared.MakeZvitMsgBox.Install();
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
			var form = new Form { Text = "DocEditor", Width = 900, Height = 700 };
			form.Controls.Add(new UCDocEditor(Path.Combine(sample, "Template.xml"), Path.Combine(sample, "Document.xml")) { Dock = DockStyle.Fill });
			Application.Run(form);
		}
	}
}
