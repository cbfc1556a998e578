using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DMF.Report.Control
{
	/// <summary>
	/// A reference book's records in a list, its visible columns only (a column marked "invisible" is hidden); Enter,
	/// a double click or OK picks the current record, Escape or Cancel closes it.
	/// </summary>
	internal class DictionaryForm : Form
	{
		private readonly DataGridView _Grid;

		/// <summary>The picked record.</summary>
		public DataRow Picked { get; private set; }

		/// <param name="num">The record shown chosen: its NUM, or the NAME a field shows for it.</param>
		public DictionaryForm(DataTable table, string num, string caption)
		{
			Text = caption;
			Size = new Size(600, 400);
			StartPosition = FormStartPosition.CenterParent;
			_Grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				MultiSelect = false, AutoGenerateColumns = true, DataSource = table };
			_Grid.CellDoubleClick += (s, e) => Pick();
			// The grid takes Enter itself (it moves to the next row), so the form's AcceptButton never sees it.
			_Grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Pick(); };
			var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
			ok.Click += (s, e) => Pick();
			var cancel = new Button { Text = "Скасувати", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
			Controls.Add(_Grid);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
			Load += (s, e) =>
			{
				foreach (DataGridViewColumn column in _Grid.Columns)
				{
					DataColumn source = table.Columns[column.DataPropertyName];
					column.Visible = !source.ExtendedProperties.ContainsKey("invisible");
					column.HeaderText = source.Caption;
				}
				DataGridViewRow current = _Grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => new[] { "NUM", "NAME" }.Any(c => table.Columns.Contains(c) && ((DataRowView)r.DataBoundItem)[c].ToString() == num));
				if (current != null)
					_Grid.CurrentCell = current.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
			};
		}

		private void Pick()
		{
			if (_Grid.CurrentRow == null)
				return;
			Picked = ((DataRowView)_Grid.CurrentRow.DataBoundItem).Row;
			DialogResult = DialogResult.OK;
		}
	}
}
