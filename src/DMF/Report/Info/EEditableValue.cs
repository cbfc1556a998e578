namespace DMF.Report.Info
{
	/// <summary>
	/// Whether the user may edit a field.
	/// </summary>
	public enum EEditableValue
	{
		Yes,
		No,
		NotEditableAndBlocking
	}
}
