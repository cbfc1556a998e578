// Stand-in for TXTextControl.TableEventArgs: the table whose format changed.
using System;

namespace TXTextControl
{
	public class TableEventArgs : EventArgs
	{
		public TableEventArgs(Table table)
		{
			Table = table;
		}

		public Table Table { get; }
	}
}
