namespace ZvitInterface
{
	/// <summary>
	/// The sets of signatures configured for each subsystem.
	/// </summary>
	public interface ISignSettings
	{
		SignInfo[] GetSignInfoList(long firmCode, ZFormPartSubSys subSystem);
	}
}
