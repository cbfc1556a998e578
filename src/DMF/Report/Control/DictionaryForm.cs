using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DMF.Report.Control
{
	/// <summary>
	/// A reference book's records in a list, its visible columns only (a column marked "invisible" is hidden); Enter,
	/// a double click or OK picks the current record.
	/// </summary>
	internal class DictionaryForm : Form
	{
		private readonly DataGridView _Grid;

		/// <summary>The picked record.</summary>
		public DataRow Picked { get; private set; }

		public DictionaryForm(DataTable table, string num, string caption)
		{
			Text = caption;
			Size = new Size(600, 400);
			StartPosition = FormStartPosition.CenterParent;
			_Grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				MultiSelect = false, AutoGenerateColumns = true, DataSource = table };
			_Grid.CellDoubleClick += (s, e) => Pick();
			var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
			ok.Click += (s, e) => Pick();
			var cancel = new Button { DialogResult = DialogResult.Cancel, Visible = false };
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
				DataGridViewRow current = _Grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => table.Columns.Contains("NUM") && ((DataRowView)r.DataBoundItem)["NUM"].ToString() == num);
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
