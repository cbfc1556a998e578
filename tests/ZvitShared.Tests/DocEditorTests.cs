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
		}

		[Fact]
		public void TypedFieldValueIsStoredInProperty()
		{
			// The editor asks the services of the example's configuration about the document's card (none here: a document from a file).
			CurrentConfig.LoadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocEditor.ifaces.config"));
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"FIRM_NAME\" TYPE=\"String\" INDEX=\"1\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 {\\field{\\*\\fldinst TXFIELD }{\\fldrslt \\'abFIRM_NAME\\'bb}}\\par}]]></RTF></RTFDOCUMENT>");
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			ITXController controller = adapter.Controller;
			controller.BuildReport();

			Assert.True(controller.SetTxTextFocus("MAIN", "FIRM_NAME", 0));
			adapter.Type("Typed");

			Assert.True(controller.StoreData());
			Assert.Equal("Typed", doc.GetField("FIRM_NAME", false));
		}
	}
}
