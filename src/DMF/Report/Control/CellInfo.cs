namespace DMF.Report.Control
{
	/// <summary>
	/// The field a dictionary fills, and its key type ("LONG" for integer keys).
	/// </summary>
	public class CellInfo
	{
		public string FieldName { get; set; }
		public string DicType { get; set; }
	}
}
