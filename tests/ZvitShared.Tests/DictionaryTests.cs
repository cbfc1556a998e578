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
	/// J40, J41: a field bound to a reference book (the editor example's DEPT, book 1) offers the book's records through the
	/// program's dictionary, and the record the user picks is the field's value.
	/// </summary>
	public class DictionaryTests : DatabaseTest
	{
		private readonly int _Dict = 1;
		private readonly string _Stores = "Stores " + System.Guid.NewGuid();

		public DictionaryTests()
		{
			Db.Execute("INSERT INTO HBDICT (CODE, TABLENAME, CAPTION) VALUES (@p0, 'HBDEPART', 'Departments') ON CONFLICT DO NOTHING", _Dict);
			Db.Execute("INSERT INTO HBDEPART (IDORG, NUM, NAME) VALUES (@p0, '1', 'Sales'), (@p0, @p1, @p2)", AddOrg("Org").FirmCode, _Stores.Substring(7), _Stores);
		}

		/// <summary>Once the dictionary's window shows, picks the row named (else the one it shows chosen) as a user would.</summary>
		private static void PickWhenShown(string name)
		{
			var timer = new Timer { Interval = 100 };
			timer.Tick += (s, e) =>
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
				if (form == null)
					return;
				timer.Dispose();
				DataGridView grid = form.Controls.OfType<DataGridView>().Single();
				if (name != null)
					grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => name.Equals(r.Cells["NAME"].Value)).Cells["NAME"];
				((Button)form.AcceptButton).PerformClick();
			};
			timer.Start();
		}

		[Fact]
		public void ExampleEditorFieldTakesThePickedRecord()
		{
			string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
			File.Copy(Path.Combine(sample, "Template.xml"), Path.Combine(Dir, "Template.xml"));
			File.Copy(Path.Combine(sample, "Document.xml"), Path.Combine(Dir, "Document.xml"));
			using (var editor = new DocEditor.UCDocEditor(Path.Combine(Dir, "Template.xml"), Path.Combine(Dir, "Document.xml")))
			{
				ITXController controller = editor.Controls.OfType<TXTextDesktopControlAdapter>().Single().Controller;
				Assert.True(controller.SetTxTextFocus("MAIN", "DEPT", 0));

				PickWhenShown(_Stores);
				var msg = new Message();
				controller.ProcessCmdKey(ref msg, Keys.F3);
				editor.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
			}

			Assert.Contains("dictionary-value name=\"" + _Stores + "\" value=\"" + _Stores.Substring(7) + "\"", File.ReadAllText(Path.Combine(Dir, "Document.xml")));
		}

		[Fact]
		public void PrimaryDocumentGivesThePickedRecord()
		{
			Ctx ctx = AddOrg("Seller");
			AddTemplate("ACT", "SUM");
			using (ZDocumentImplData docData = ObjHelper.GetReps.OpenDocument(Card(Db, ctx.FirmCode, "ACT", RTFDocRoute.In, "1")))
			{
				var provider = new FormattedValuesProviderVDoc(false, docData, docData.GetDocumentInstance() as RTFDocument);
				DataTable rows = ObjHelper.GetRefBook.GetDictionaryRows(_Dict);

				PickWhenShown(null);
				Dictionary<string, object> record = provider.GetRecord(rows, _Stores.Substring(7), "Departments");

				Assert.Equal(_Stores, record["NAME"]);
			}
		}
	}
}
