namespace DMF.Report
{
	/// <summary>
	/// Place of a signature image on the print: accountant, director, firm stamp, recipient.
	/// </summary>
	public enum StampKind
	{
		NotFill,
		C,
		D,
		F,
		R
	}
}
