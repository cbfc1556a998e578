namespace DMF.Document.MetaInfo
{
	/// <summary>
	/// Value type of a document property, as stored in the template XML (by name).
	/// </summary>
	public enum TypeProperty
	{
		String,
		Integer,
		Double,
		Bool,
		Date,
		Time,
		DateTime,
		Timestamp,
		Dictionary,
		FirmType,
		DocumentTableType,
		Объектная,
		Pasport
	}
}
