/*
 * Handler for a field name, a table and a row; used by FieldChanged.
 */
namespace DMF.DocEngine
{
	public delegate void DataFieldChanged(string fieldName, int tab, int row);
}
