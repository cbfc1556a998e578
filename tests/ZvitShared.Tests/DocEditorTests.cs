/*
 * Drives the document editor control directly and checks what reaches the document. Each test
 * builds the control either from an RTF document XML string held in memory or from the example's
 * template and document files, after loading a configuration with CurrentConfig.LoadConfig. It
 * then feeds keys, clicks and commands to the control and reads the document's fields or the saved
 * XML. TypedAdapter, Send and Click reach the control's protected input handlers. EditExample
 * opens the example's files in the example editor, runs the caller's steps, presses Save and
 * reloads the written file; its internal members are also used by other test classes.
 */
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
		/// <summary>
		/// Derives from the adapter only so the tests can call its protected OnKeyPress and
		/// OnInputPositionChanged.
		/// </summary>
		private class TypedAdapter : TXTextDesktopControlAdapter
		{
			public TypedAdapter(Ctx context, ZDocumentImplData docData) : base(context, docData) { }

			/// <summary>
			/// Raises one key press per character, in order, as typing would; no key down is
			/// raised, so keys such as Back are not sent this way.
			/// </summary>
			public void Type(string text) => text.ToList().ForEach(c => OnKeyPress(new KeyPressEventArgs(c)));

			/// <summary>
			/// Puts the caret just after the first occurrence of the text, which must be present in
			/// the control's Text.
			/// </summary>
			public void ClickAfter(string text)
			{
				Select(Text.IndexOf(text) + text.Length, 0);
				// Selecting alone does not raise the position event, so it is raised here for the
				// adapter's own handler to run as after a real click.
				OnInputPositionChanged(System.EventArgs.Empty);
			}
		}

		[Fact]
		public void TypedFieldValueIsStoredInProperty()
		{
			// The editor asks the services of the example's configuration about the document's card (none here: a document from a file).
			CurrentConfig.LoadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocEditor.ifaces.config"));
			// A minimal document: one String property FIRM_NAME, and RTF whose TXFIELD shows the
			// [FIRM_NAME] placeholder.
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"FIRM_NAME\" TYPE=\"String\" INDEX=\"1\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [FIRM_NAME]}}\\par}]]></RTF></RTFDOCUMENT>");
			// The template data is built in memory with an empty RTFTmplDS rather than loaded, so
			// the test needs only the document above.
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			ITXController controller = adapter.Controller;
			// The build fills the control's text from the RTF and the document; focusing a field
			// and typing come after it.
			controller.BuildReport();

			// The field is addressed by section "MAIN", property name and index 0.
			Assert.True(controller.SetTxTextFocus("MAIN", "FIRM_NAME", 0));
			adapter.Type("Typed");

			// The typed text reaches doc only through StoreData, which must report success before
			// the field is read back.
			Assert.True(controller.StoreData());
			Assert.Equal("Typed", doc.GetField("FIRM_NAME", false));
		}

		[Fact]
		public void TableIsFilledFromTheDocumentAndATypedCellIsStored()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			// TAB1 is a table property with one String column WORK, and the RTF holds a single
			// one-cell row that the build repeats for each document row.
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\" INDEX=\"1\" EXT=\"tableid=11\">" +
				"<PROP NAME=\"WORK\" TYPE=\"String\" INDEX=\"1\"/></PROP></CLASS><RTF><![CDATA[{\\rtf1 \\trowd\\cellx3000 [WORK]\\cell\\row\\pard\\par}]]></RTF></RTFDOCUMENT>");
			// Two rows are set, so the built text must show both values.
			doc.SetTableField("TAB1", 0, "WORK", "Design");
			doc.SetTableField("TAB1", 1, "WORK", "Assembly");
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			adapter.Controller.BuildReport();
			Assert.Contains("Design", adapter.Text);
			Assert.Contains("Assembly", adapter.Text);

			// The caret lands at the end of row 1's WORK cell, so the typed "2" is appended,
			// giving "Assembly2".
			adapter.ClickAfter("Assembly");
			adapter.Type("2");

			Assert.True(adapter.Controller.StoreData());
			Assert.Equal("Assembly2", doc.GetTableField("TAB1", 1, "WORK"));
		}

		[Fact]
		public void DeletingTheOnlyTableRowClearsIt()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\" INDEX=\"1\" EXT=\"tableid=11\">" +
				"<PROP NAME=\"WORK\" TYPE=\"String\" INDEX=\"1\"/></PROP></CLASS><RTF><![CDATA[{\\rtf1 \\trowd\\cellx3000 [WORK]\\cell\\row\\pard\\par}]]></RTF></RTFDOCUMENT>");
			doc.SetTableField("TAB1", 0, "WORK", "Design");
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			adapter.Controller.BuildReport();

			adapter.ClickAfter("Design");
			// Deletes the row the caret stands in, which here is the table's only row.
			adapter.Controller.DeleteDocTableRow();

			Assert.True(adapter.Controller.StoreData());
			Assert.DoesNotContain("Design", adapter.Text);
			// After deletion the cell reads back as null or empty, and either is accepted.
			Assert.True(string.IsNullOrEmpty(doc.GetTableField("TAB1", 0, "WORK")));
		}

		/// <summary>An export build after a normal build of the same editor fills the document's table instead of failing on the table it already knows.</summary>
		[Fact]
		public void ExportBuildAfterANormalBuildFillsTheTable()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\" INDEX=\"1\" EXT=\"tableid=11\">" +
				"<PROP NAME=\"WORK\" TYPE=\"String\" INDEX=\"1\"/></PROP></CLASS><RTF><![CDATA[{\\rtf1 \\trowd\\cellx3000 [WORK]\\cell\\row\\pard\\par}]]></RTF></RTFDOCUMENT>");
			doc.SetTableField("TAB1", 0, "WORK", "Design");
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			adapter.Controller.BuildReport();

			// Row 1 is added only after the first build, so the export build must pick up a row
			// the earlier build never showed.
			doc.SetTableField("TAB1", 1, "WORK", "Assembly");
			adapter.Controller.Export = true;
			adapter.Controller.BuildReport();
			Assert.Contains("Design", adapter.Text);
			Assert.Contains("Assembly", adapter.Text);
		}

		/// <summary>A document table whose cell names its column with spaces inside the brackets holds no field to fill, and the document still builds.</summary>
		[Fact]
		public void TableWithoutFieldsToFillStillBuilds()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			// The column name inside the brackets has spaces around it, so it is expected to stay
			// as literal text rather than become a field.
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\" INDEX=\"1\" EXT=\"tableid=11\">" +
				"<PROP NAME=\"WORK\" TYPE=\"String\" INDEX=\"1\"/></PROP></CLASS><RTF><![CDATA[{\\rtf1 \\trowd\\cellx3000 [ WORK ]\\cell\\row\\pard After\\par}]]></RTF></RTFDOCUMENT>");
			doc.SetTableField("TAB1", 0, "WORK", "Design");
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			adapter.Controller.BuildReport();
			Assert.Contains("[ WORK ]", adapter.Text);
			Assert.Contains("After", adapter.Text);
		}

		/// <summary>In an exported cell of three fields whose middle one is empty, the bold the document sets for the last field starts at that field's text.</summary>
		[Fact]
		public void CellFormatAfterAnEmptyFieldCoversItsValue()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			// Two cells: NUM alone in the first; CODE, SUM and WORK in the second. SUM is never
			// set, so it is the empty middle field.
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"T\"><CLASS><PROP NAME=\"TAB1\" TYPE=\"DocumentTableType\" INDEX=\"1\" EXT=\"tableid=11\">" +
				"<PROP NAME=\"NUM\" TYPE=\"String\" INDEX=\"1\"/><PROP NAME=\"CODE\" TYPE=\"String\" INDEX=\"2\"/><PROP NAME=\"SUM\" TYPE=\"Double\" INDEX=\"3\"/>" +
				"<PROP NAME=\"WORK\" TYPE=\"String\" INDEX=\"4\"/></PROP></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 \\trowd\\cellx1000\\cellx6000 [NUM]\\cell [CODE] [SUM] [WORK]\\cell\\row\\pard\\par}]]></RTF></RTFDOCUMENT>");
			doc.SetTableField("TAB1", 0, "NUM", "1");
			doc.SetTableField("TAB1", 0, "CODE", "A1");
			doc.SetTableField("TAB1", 0, "WORK", "Design");
			((DMF.Document.Data.AbstractDocumentRow)doc.GetTable("TAB1").GetRow(0)).SetFormat("WORK", new DMF.Document.Data.DocumnetRowCellFormat { FontBold = true });
			// NullFormatedValue "" makes the unset SUM show nothing at all, so the text before
			// "Design" is only CODE's value and spacing.
			var adapter = new TypedAdapter(new CtxDetached(), new ZDocumentImplData(doc) { FTmpl = new ZRTFTemplateImplData { CharCode = "T", AllNullFormatedValue = "", NullFormatedValue = "", TmplDS = new RTFTmplDS() } });
			// an export build, whose cells are not coloured for editing afterwards
			adapter.Controller.Export = true;
			adapter.Controller.BuildReport();

			// Selects each character in turn and reads its Bold flag. First throws if nothing is
			// bold, so the assert also needs some bold text to exist.
			int firstBold = Enumerable.Range(0, adapter.Text.Length).First(p =>
			{
				adapter.Select(p, 1);
				return adapter.Selection.Bold;
			});
			Assert.Equal(adapter.Text.IndexOf("Design"), firstBold);
		}

		/// <summary>
		/// Invokes a non-public instance method declared on Control by name with one argument. The
		/// name must identify a single method, or GetMethod throws.
		/// </summary>
		internal static object Send(Control control, string method, object e) =>
			typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(control, new object[] { e });

		/// <summary>A click on the character at the position, as the mouse gives it.</summary>
		internal static void Click(TXTextDesktopControlAdapter editor, int pos)
		{
			editor.Select(pos, 0);
			// The caret's location, read right after the caret is placed at pos, gives the point
			// the mouse-down is computed from.
			System.Drawing.Point at = editor.InputPosition.Location;
			// The offset from the scroll position is scaled by ZoomFactor / 1500, and Y gets one
			// more pixel below the point so it falls on the line.
			Send(editor, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (at.X - editor.ScrollLocation.X) * editor.ZoomFactor / 1500, (at.Y - editor.ScrollLocation.Y) * editor.ZoomFactor / 1500 + 1, 0));
		}

		/// <summary>Opens a copy of the example's document in the example's editor, runs the user's steps (given the editor and typing), saves it and gives the saved document.</summary>
		internal static System.Xml.XmlDocument EditExample(string dir, Action<TXTextDesktopControlAdapter, Action<string>> steps)
		{
			// Copies the example's files only where the directory lacks them, so a caller may
			// first write its own template or document there.
			foreach (string file in new[] { "Template.xml", "Document.xml" })
				if (!File.Exists(Path.Combine(dir, file)))
					File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample", file), Path.Combine(dir, file));
			using (var form = new DocEditor.UCDocEditor(Path.Combine(dir, "Template.xml"), Path.Combine(dir, "Document.xml")))
			{
				TXTextDesktopControlAdapter editor = form.Controls.OfType<TXTextDesktopControlAdapter>().Single();
				// The typing step the caller receives sends each character as a key press through
				// Send.
				steps(editor, text => text.ToList().ForEach(c => Send(editor, "OnKeyPress", new KeyPressEventArgs(c))));
				// Save is the only button of that name in the form's single Panel; it writes
				// Document.xml, which is reloaded below.
				form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
			}
			var saved = new System.Xml.XmlDocument();
			saved.Load(Path.Combine(dir, "Document.xml"));
			return saved;
		}

		/// <summary>
		/// Each call loads the example's configuration and uses a fresh temporary directory,
		/// deleted afterwards even when a step fails.
		/// </summary>
		private static System.Xml.XmlDocument EditExample(Action<TXTextDesktopControlAdapter, Action<string>> steps)
		{
			CurrentConfig.LoadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocEditor.ifaces.config"));
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			try
			{
				return EditExample(dir, steps);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		/// <summary>Typing into cells of two rows of the example's document and clicking between them keeps every value.</summary>
		[Fact]
		public void ExampleCellsKeepTheirValuesWhenClickedBetween()
		{
			System.Xml.XmlDocument saved = EditExample((editor, type) =>
			{
				// Adding 8, the length of "Assembly", puts the click at the end of that word, so "
				// line" is appended to it.
				Click(editor, editor.Text.IndexOf("Assembly") + 8);
				type(" line");
				// Clicks two characters past the tab that follows the edited text, inside the next
				// cell, where four Back key downs delete characters before "7" is typed.
				Click(editor, editor.Text.IndexOf('\t', editor.Text.IndexOf("Assembly line")) + 2);
				Enumerable.Range(0, 4).ToList().ForEach(i => Send(editor, "OnKeyDown", new KeyEventArgs(Keys.Back)));
				type("7");
				Click(editor, editor.Text.IndexOf("Design") + 6);
				type("X");
			});
			// The values of table 1's ROW nodes, in document order, must show all three edits plus
			// the untouched "2".
			Assert.Equal(new[] { "DesignX", "2", "Assembly line", "7" }, saved.SelectNodes("//ROW[@TAB='1']/VALUE").Cast<System.Xml.XmlNode>().Select(n => n.InnerText));
		}

		/// <summary>The date field clicked first takes its mask, and a text cell clicked, or reached by an arrow key, after a number cell takes every
		/// typed character.</summary>
		[Fact]
		public void ExampleFieldsTypeUnderTheirOwnMasks()
		{
			System.Xml.XmlDocument saved = EditExample((editor, type) =>
			{
				Click(editor, editor.Text.IndexOf("Date: ") + 8);
				// Eight digits typed under the date mask are saved as "15.01.2027".
				type("15012027");
				// A number cell is entered before the text cell, so the text cell must not keep
				// the number cell's mask.
				Click(editor, editor.Text.IndexOf("5,00") + 2);
				Click(editor, editor.Text.IndexOf("Assembly") + 8);
				type(" line77");
				// the arrow key from a number cell to the text cell at its left
				Click(editor, editor.Text.IndexOf("2,00") + 2);
				// The caret goes to the start of "2,00", and the Left arrow, given both as a
				// command key and as a key down, moves it into the text cell at its left.
				Click(editor, editor.Text.IndexOf("2,00"));
				var msg = new Message();
				editor.Controller.ProcessCmdKey(ref msg, Keys.Left);
				Send(editor, "OnKeyDown", new KeyEventArgs(Keys.Left));
				type(" x1");
			});
			Assert.Equal("15.01.2027", saved.SelectSingleNode("//ROW[@NAME='DOCDATE']/VALUE").InnerText);
			Assert.Equal(new[] { "Design x1", "Assembly line77" }, saved.SelectNodes("//ROW[@TAB='1'][@NAME='WORK']/VALUE").Cast<System.Xml.XmlNode>().Select(n => n.InnerText));
		}

		/// <summary>A date-time field and a time field typed into keep their stored date and time.</summary>
		[Fact]
		public void ExampleDateTimeAndTimeFieldsKeepTheirValues()
		{
			CurrentConfig.LoadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocEditor.ifaces.config"));
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			try
			{
				// A template of its own, with a DateTime field STAMP and a Time field HOUR, each
				// shown after a label.
				File.WriteAllText(Path.Combine(dir, "Template.xml"), "<RTFDOCUMENT NAME=\"T\" CHARCODE=\"T\"><CLASS><PROP NAME=\"STAMP\" TYPE=\"DateTime\" INDEX=\"1\"/>" +
					"<PROP NAME=\"HOUR\" TYPE=\"Time\" INDEX=\"2\"/></CLASS><RTF><![CDATA[{\\rtf1 Stamp: {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [STAMP]}}\\par " +
					"Hour: {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [HOUR]}}\\par}]]></RTF></RTFDOCUMENT>");
				File.WriteAllText(Path.Combine(dir, "Document.xml"), "<DOCUMENT><ROW LINE=\"0\" TAB=\"0\" NAME=\"STAMP\"><VALUE>15.01.2027 12:30:00</VALUE></ROW>" +
					"<ROW LINE=\"0\" TAB=\"0\" NAME=\"HOUR\"><VALUE>08:45:00</VALUE></ROW></DOCUMENT>");
				System.Xml.XmlDocument saved = EditExample(dir, (editor, type) =>
				{
					Click(editor, editor.Text.IndexOf("Stamp: ") + 8);
					// One digit is typed into each field, and the asserts below require both
					// stored values to stay exactly as they were written.
					type("5");
					Click(editor, editor.Text.IndexOf("Hour: ") + 7);
					type("8");
				});
				Assert.Equal("15.01.2027 12:30:00", saved.SelectSingleNode("//ROW[@NAME='STAMP']/VALUE").InnerText);
				Assert.Equal("08:45:00", saved.SelectSingleNode("//ROW[@NAME='HOUR']/VALUE").InnerText);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
