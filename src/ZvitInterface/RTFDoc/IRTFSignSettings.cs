namespace ZvitInterface.RTFDoc
{
	/// <summary>
	/// The sets of signatures configured for free-form documents.
	/// </summary>
	public interface IRTFSignSettings
	{
		SignInfo[] GetDocSignSettingsForAutoProc(long firmCode, ZFormPartSubSys subSystem, RTFDocRoute route);
	}
}
