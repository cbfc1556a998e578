// Stand-in for TXTextControl.HeaderFooter: a page header or footer with its own text fields.
namespace TXTextControl
{
	public class HeaderFooter
	{
		private readonly TxDocument _Doc;

		internal HeaderFooter(TextControl owner)
		{
			_Doc = new TxDocument(owner);
		}

		public TextFieldCollection TextFields => _Doc.TextFields;
	}
}
