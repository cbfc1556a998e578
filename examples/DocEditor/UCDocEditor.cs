using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using DMF.Document;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.TextControl;

namespace DocEditor
{
	/// <summary>
	/// The editor on one document: the template gives its fields and layout, the document file their values.
	/// The controller shows its zoom bar only inside a control whose class name contains "UCDoc".
	/// </summary>
	public class UCDocEditor : UserControl
	{
		private readonly string _DocumentPath;
		private readonly XmlDocument _DocumentXml = new XmlDocument();
		private readonly RTFDocument _Document;
		private readonly TXTextDesktopControlAdapter _Editor;

		public UCDocEditor(string templatePath, string documentPath)
		{
			_DocumentPath = documentPath;
			_Document = RTFDocument.FromBinaryRTFString(File.ReadAllText(templatePath, Encoding.GetEncoding(1251)));
			_DocumentXml.Load(documentPath);
			_Document.ReadXml(_DocumentXml.DocumentElement);

			var bar = new Panel { Dock = DockStyle.Top, Height = 26 };
			var save = new Button { Text = "Save", Location = new Point(3, 1) };
			save.Click += (s, e) => Save();
			bar.Controls.Add(save);
			var ctx = new EditorCtx(1, 1, zoom => { zoom.Dock = DockStyle.Right; bar.Controls.Add(zoom); });
			// An empty field shows as blanks as wide as its name, so it can still be clicked.
			var tmpl = new ZRTFTemplateImplData { CharCode = _Document.Report.CharCode, DocName = _Document.Name, AllNullFormatedValue = "", TmplDS = new RTFTmplDS() };
			_Editor = new TXTextDesktopControlAdapter(ctx, new ZDocumentImplData(_Document) { FTmpl = tmpl });
			Controls.Add(_Editor);
			Controls.Add(bar);
			_Editor.Controller.BuildReport();
			// The input goes to the first field, as a host does when a document opens for editing.
			_Editor.Controller.SetInputFocus();
			_Editor.Visible = true;
		}

		/// <summary>Takes the value of the field being edited into the document and writes the document file.</summary>
		private void Save()
		{
			_Editor.Controller.StoreData();
			_DocumentXml.DocumentElement.IsEmpty = true;
			_Document.WriteXml(_DocumentXml.DocumentElement);
			_DocumentXml.Save(_DocumentPath);
		}
	}
}
