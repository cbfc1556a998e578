using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DMF.Config;
using DMF.Document;
using Xunit;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.TextControl;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The document editor control: a value typed into a field reaches the document.
	/// </summary>
	public class DocEditorTests
	{
		private class TypedAdapter : TXTextDesktopControlAdapter
		{
			public TypedAdapter(Ctx context, ZDocumentImplData docData) : base(context, docData) { }

			public void Type(string text) => text.ToList().ForEach(c => OnKeyPress(new KeyPressEventArgs(c)));

			public void ClickAfter(string text)
			{
				Select(Text.IndexOf(text) + text.Length, 0);
				OnInputPositionChanged(System.EventArgs.Empty);
			}
		}

		[Fact]
		public void TypedFieldValueIsStoredInProperty()
		{
			// The editor asks the services of the example's configuration about the document's card (none here: a document from a file).
			CurrentConfig.LoadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocEditor.ifaces.config"));
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"FIRM_NAME\" TYPE=\"String\" INDEX=\"1\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [FIRM_NAME]}}\\par}]]></RTF></RTFDOCUMENT>");
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			ITXController controller = adapter.Controller;
			controller.BuildReport();

			Assert.True(controller.SetTxTextFocus("MAIN", "FIRM_NAME", 0));
			adapter.Type("Typed");

			Assert.True(controller.StoreData());
			Assert.Equal("Typed", doc.GetField("FIRM_NAME", false));
		}

		[Fact]
		public void TableIsFilledFromTheDocumentAndATypedCellIsStored()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\" INDEX=\"1\" EXT=\"tableid=11\">" +
				"<PROP NAME=\"WORK\" TYPE=\"String\" INDEX=\"1\"/></PROP></CLASS><RTF><![CDATA[{\\rtf1 \\trowd\\cellx3000 [WORK]\\cell\\row\\pard\\par}]]></RTF></RTFDOCUMENT>");
			doc.SetTableField("TAB1", 0, "WORK", "Design");
			doc.SetTableField("TAB1", 1, "WORK", "Assembly");
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			adapter.Controller.BuildReport();
			Assert.Contains("Design", adapter.Text);
			Assert.Contains("Assembly", adapter.Text);

			adapter.ClickAfter("Assembly");
			adapter.Type("2");

			Assert.True(adapter.Controller.StoreData());
			Assert.Equal("Assembly2", doc.GetTableField("TAB1", 1, "WORK"));
		}
	}
}
