namespace ZvitInterface
{
	using ZvitData;

	/// <summary>
	/// The journal of correspondence processed automatically.
	/// </summary>
	public interface ICorrespodenceJournal
	{
		RepDS.AutoProcRstDataTable GetAutoProcRst(AutoProcRepParams param);
	}
}
