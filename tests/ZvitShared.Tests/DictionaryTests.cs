using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DMF.Document;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.DocumentEngine;
using ZvitShared.Helpers;
using ZvitShared.TextControl;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A field bound to a reference book (the editor example's DEPT, book 1) offers the book's records through the
	/// program's dictionary, and the record the user picks is the field's value.
	/// </summary>
	public class DictionaryTests : DatabaseTest
	{
		private readonly int _Dict = 1;
		private readonly string _Stores = "Stores " + System.Guid.NewGuid();

		public DictionaryTests()
		{
			// The departments of organisation 1, the one the example edits for, and one of organisation 2.
			Db.Execute("INSERT INTO HBDICT (CODE, TABLENAME, CAPTION) VALUES (@p0, 'HBDEPART', 'Departments') ON CONFLICT DO NOTHING", _Dict);
			Db.Execute("INSERT INTO HBDEPART (IDORG, NUM, NAME) VALUES (1, '1', 'Sales'), (1, @p0, @p1), (2, @p0, @p2)", _Stores.Substring(7), _Stores, "Other " + _Stores);
		}

		/// <summary>
		/// Once the dictionary's window shows, notes the names it lists and picks the row named (else the one it shows chosen) as a user
		/// would, by OK or by the key given (Enter); or presses Escape on it, noting whether that closed it.
		/// </summary>
		private static void PickWhenShown(string name, List<string> listed = null, Keys key = Keys.None)
		{
			var timer = new Timer { Interval = 100 };
			timer.Tick += (s, e) =>
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
				if (form == null)
					return;
				timer.Dispose();
				DataGridView grid = form.Controls.OfType<DataGridView>().Single();
				listed?.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["NAME"].Value as string));
				if (key == Keys.Escape)
				{
					DocEditorTests.Send(grid, "ProcessDialogKey", Keys.Escape);
					listed?.Add(form.DialogResult.ToString());
					form.DialogResult = DialogResult.Cancel;
					return;
				}
				if (name != null)
					grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => name.Equals(r.Cells["NAME"].Value)).Cells["NAME"];
				if (key == Keys.None)
					((Button)form.AcceptButton).PerformClick();
				else
				{
					// Enter reaches the list as a key down (the list takes it as an input key); a window it leaves open is closed.
					DocEditorTests.Send(grid, "OnKeyDown", new KeyEventArgs(key));
					if (form.DialogResult == DialogResult.None)
						form.DialogResult = DialogResult.Cancel;
				}
			};
			timer.Start();
		}

		[Fact]
		public void ExampleEditorFieldTakesThePickedRecord()
		{
			string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
			File.Copy(Path.Combine(sample, "Template.xml"), Path.Combine(Dir, "Template.xml"));
			File.Copy(Path.Combine(sample, "Document.xml"), Path.Combine(Dir, "Document.xml"));
			var listed = new List<string>();
			string shown = "Department (F3, reference book 1): " + _Stores + "\n";
			using (var editor = new DocEditor.UCDocEditor(Path.Combine(Dir, "Template.xml"), Path.Combine(Dir, "Document.xml")))
			{
				TXTextDesktopControlAdapter adapter = editor.Controls.OfType<TXTextDesktopControlAdapter>().Single();
				Assert.True(adapter.Controller.SetTxTextFocus("MAIN", "DEPT", 0));

				PickWhenShown(_Stores, listed);
				var msg = new Message();
				adapter.Controller.ProcessCmdKey(ref msg, Keys.F3);
				editor.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
				Assert.Contains(shown, adapter.Text);
			}

			// Only the organisation's departments are listed; the record's name shows in the reopened document and its PDF.
			Assert.DoesNotContain("Other " + _Stores, listed);
			string xml = File.ReadAllText(Path.Combine(Dir, "Document.xml"));
			Assert.Contains("dictionary-value name=\"" + _Stores + "\" value=\"" + _Stores.Substring(7) + "\"", xml);
			using (var editor = new DocEditor.UCDocEditor(Path.Combine(Dir, "Template.xml"), Path.Combine(Dir, "Document.xml")))
				Assert.Contains(shown, editor.Controls.OfType<TXTextDesktopControlAdapter>().Single().Text);
			RTFDocument tmpl = RTFDocument.FromBinaryRTFString(File.ReadAllText(Path.Combine(Dir, "Template.xml"), System.Text.Encoding.GetEncoding(1251)));
			Assert.Contains("1\\): " + _Stores + ")", ConverterTests.PdfText(new DMF.DocEngine.SimpleVisualDocument(xml, "SAMPLE_ACT", "", tmpl.RTFReport.RTFShema, tmpl)));
		}

		[Fact]
		public void PrimaryDocumentGivesThePickedRecord()
		{
			Ctx ctx = AddOrg("Seller");
			AddTemplate("ACT", "SUM");
			using (ZDocumentImplData docData = ObjHelper.GetReps.OpenDocument(Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.In, "1")))
			{
				var provider = new FormattedValuesProviderVDoc(false, docData, docData.GetDocumentInstance() as RTFDocument);
				DataTable rows = ObjHelper.GetRefBook.GetDictionaryRows(_Dict, 1);

				PickWhenShown(null);
				Dictionary<string, object> record = provider.GetRecord(rows, _Stores.Substring(7), "Departments");

				Assert.Equal(_Stores, record["NAME"]);
			}
		}

		/// <summary>The example's field entered again shows the held record's name and keeps it; F3 opens on that record, Escape closes the picker.</summary>
		[Fact]
		public void ExampleFieldKeepsItsRecordWhenEnteredAgain()
		{
			string shown = null;
			var escaped = new List<string>();
			var msg = new Message();
			System.Xml.XmlDocument saved = DocEditorTests.EditExample(Dir, (editor, type) =>
			{
				Assert.True(editor.Controller.SetTxTextFocus("MAIN", "DEPT", 0));
				PickWhenShown(_Stores);
				editor.Controller.ProcessCmdKey(ref msg, Keys.F3);
				DocEditorTests.Click(editor, editor.Text.IndexOf("Firm: ") + 8);
				DocEditorTests.Click(editor, editor.Text.IndexOf("1): ") + 5);
				shown = editor.Text;
				PickWhenShown(null);
				editor.Controller.ProcessCmdKey(ref msg, Keys.F3);
				PickWhenShown(null, escaped, Keys.Escape);
				editor.Controller.ProcessCmdKey(ref msg, Keys.F3);
			});
			Assert.Contains("1): " + _Stores + "\n", shown);
			Assert.Equal("Cancel", escaped.Last());
			Assert.Contains("dictionary-value name=\"" + _Stores + "\" value=\"" + _Stores.Substring(7) + "\"", saved.OuterXml);
		}

		/// <summary>Enter in the picker picks the current record, as a double click does.</summary>
		[Fact]
		public void ExamplePickerTakesTheRecordOnEnter()
		{
			var msg = new Message();
			System.Xml.XmlDocument saved = DocEditorTests.EditExample(Dir, (editor, type) =>
			{
				Assert.True(editor.Controller.SetTxTextFocus("MAIN", "DEPT", 0));
				PickWhenShown(_Stores, key: Keys.Enter);
				editor.Controller.ProcessCmdKey(ref msg, Keys.F3);
			});
			Assert.Contains("dictionary-value name=\"" + _Stores + "\" value=\"" + _Stores.Substring(7) + "\"", saved.OuterXml);
		}

		/// <summary>The partner field's dicfilter lists only the partners whose DEPT holds the department typed or picked (its NUM);
		/// DOCNUM, which the partners have no column for, does not narrow them; the partner picked, who has no NUM, is held by its CODE.</summary>
		[Fact]
		public void ExamplePickerListsTheRecordsOfTheDocumentsFilter()
		{
			string typed = System.Guid.NewGuid().ToString();
			Db.Execute("INSERT INTO HBDICT (CODE, TABLENAME, CAPTION) VALUES (2, 'HBPARTNER', 'Partners') ON CONFLICT DO NOTHING");
			Db.Execute("INSERT INTO HBPARTNER (NAME, DEPT) VALUES ('Typed A', @p0), ('Picked A', @p1), ('Picked B', @p1), ('Other', 'x')", typed, _Stores.Substring(7));
			File.WriteAllText(Path.Combine(Dir, "Template.xml"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample", "Template.xml"))
				.Replace("DESCR=\"Department\" />", "DESCR=\"Department\" /><PROP NAME=\"PARTNER\" TYPE=\"String\" INDEX=\"8\" DIC=\"2\" DICFIELD=\"NAME\" EXT=\"dicfilter=DEPT;DOCNUM\" />")
				.Replace("[DEPT]}}\\par", "[DEPT]}}\\par Partner: {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [PARTNER]}}\\par"));
			var listed = new List<string>();
			var msg = new Message();
			System.Xml.XmlDocument saved = DocEditorTests.EditExample(Dir, (editor, type) =>
			{
				Assert.True(editor.Controller.SetTxTextFocus("MAIN", "DEPT", 0));
				type(typed);
				DocEditorTests.Click(editor, editor.Text.IndexOf("Partner: ") + 10);
				PickWhenShown(null, listed, Keys.Escape);
				editor.Controller.ProcessCmdKey(ref msg, Keys.F3);
				Assert.True(editor.Controller.SetTxTextFocus("MAIN", "DEPT", 0));
				PickWhenShown(_Stores);
				editor.Controller.ProcessCmdKey(ref msg, Keys.F3);
				DocEditorTests.Click(editor, editor.Text.IndexOf("Partner: ") + 10);
				PickWhenShown("Picked B", listed);
				editor.Controller.ProcessCmdKey(ref msg, Keys.F3);
			});
			Assert.Equal(new[] { "Typed A", "Cancel", "Picked A", "Picked B" }, listed);
			// a partner without a NUM is held by its CODE
			Assert.Contains("dictionary-value name=\"Picked B\" value=\"" + Db.Scalar<long>("SELECT CODE FROM HBPARTNER WHERE NAME = 'Picked B'") + "\"", saved.OuterXml);
		}
	}
}
