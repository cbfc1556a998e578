// Stand-in for TXTextControl.TextFieldCollection: the text fields of a document, in text order.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TXTextControl
{
	public class TextFieldCollection : IEnumerable
	{
		private readonly TxDocument _Doc;
		internal readonly List<TextField> Items = new List<TextField>();

		internal TextFieldCollection(TxDocument doc)
		{
			_Doc = doc;
		}

		public int Count => Items.Count;

		/// <summary>The field at the input position, or null.</summary>
		public TextField GetItem()
		{
			int pos = _Doc.SelStart;
			return Items.FirstOrDefault(f => f.Range.Start < pos && pos < f.Range.End)
				?? Items.FirstOrDefault(f => f.Range.Start == pos)
				?? Items.FirstOrDefault(f => f.Range.End == pos);
		}

		public TextField GetItem(int id) => Items.FirstOrDefault(f => f.ID == id);

		/// <summary>Inserts the field with its text at the input position.</summary>
		public bool Add(TextField textField)
		{
			if (textField.Range != null)
				return false;
			string text = textField.Text;
			int pos = _Doc.SelStart;
			textField.Doc = _Doc;
			textField.Range = _Doc.Track(pos, 0, false);
			Attach(textField);
			_Doc.Insert(pos, text, textField.Range);
			return true;
		}

		public bool Remove(TextField textField) => Remove(textField, false);

		public bool Remove(TextField textField, bool keepText)
		{
			if (!Items.Contains(textField))
				return false;
			if (!keepText)
				_Doc.Remove(textField.Range.Start, textField.Range.Length);
			Detach(textField);
			return true;
		}

		internal void Attach(TextField textField)
		{
			Items.Add(textField);
			Items.Sort((a, b) => a.Range.Start.CompareTo(b.Range.Start));
		}

		internal void Detach(TextField textField)
		{
			Items.Remove(textField);
			_Doc.Untrack(textField.Range);
			// A removed field keeps its text off the document, so it can be set and added again.
			string text = textField.Text;
			textField.Range = null;
			textField.Text = text;
		}

		public IEnumerator GetEnumerator() => Items.OrderBy(f => f.Range.Start).ToList().GetEnumerator();
	}
}
