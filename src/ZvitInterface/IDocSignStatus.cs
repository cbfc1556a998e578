namespace ZvitInterface
{
	/// <summary>
	/// Parameters of the signature checks.
	/// </summary>
	public interface IDocSignStatus
	{
		void LoadChkParams(int firmCode, ref SignCheckParams checkParams);
	}
}
