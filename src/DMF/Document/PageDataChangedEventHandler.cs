/*
 * Delegate for notices that a document field changed, naming its table, row and field.
 */
namespace DMF.Document
{
	public delegate void PageDataChangedEventHandler(string table, int row, string fieldName);
}
