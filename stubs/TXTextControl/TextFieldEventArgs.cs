// Stand-in for TXTextControl.TextFieldEventArgs: the field whose text the user changed.
using System;

namespace TXTextControl
{
	public class TextFieldEventArgs : EventArgs
	{
		public TextFieldEventArgs(TextField textField)
		{
			TextField = textField;
		}

		public TextField TextField { get; }
	}
}
