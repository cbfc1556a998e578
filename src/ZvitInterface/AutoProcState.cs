namespace ZvitInterface
{
	/// <summary>
	/// State of the automatic-processing service. Stopped is the default of a new service.
	/// </summary>
	public enum AutoProcState
	{
		Stopped = 0,
		Work = 1,
		NeedRestart = 2
	}
}
