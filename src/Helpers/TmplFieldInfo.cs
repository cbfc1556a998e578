/*
 * Describes one template field: its name, whether it holds a string, and optionally a table name
 * and row index. The short constructor leaves the table null and the row at 0.
 */
namespace ZvitShared.Helpers
{
    public class TmplFieldInfo
    {
        public string FieldName { get; set; }
        public bool IsString { get; set; }
        public string TableName { get; set;}
        public int TableRowIndex { get; set; }

        public TmplFieldInfo() { }

        public TmplFieldInfo(string fldName, bool isString, string tabName = null, int rowIndex = 0)
        {
            FieldName = fldName;
            IsString = isString;
            TableName = tabName;
            TableRowIndex = rowIndex;
        }
    }
}
