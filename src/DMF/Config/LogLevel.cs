namespace DMF.Config
{
	/// <summary>
	/// Logger threshold; a line is written when its level is at or above Logger.LogLevel.
	/// </summary>
	public enum LogLevel
	{
		Trace = 0,
		Debug = 1,
		Info = 2,
		Warning = 3,
		Error = 4
	}
}
