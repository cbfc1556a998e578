namespace DMF.Report.Control
{
	/// <summary>
	/// A document value handed to a dictionary: "MAIN" or a table name, its line and field.
	/// </summary>
	public class DocDicData
	{
		public string Table { get; set; }
		public int Line { get; set; }
		public string FieldName { get; set; }
		public string Value { get; set; }
	}
}
