namespace ZvitInterface
{
	/// <summary>
	/// Data of the organisation's units.
	/// </summary>
	public interface IUnitData
	{
		bool CheckFriendOrFoe(long firmCode, string edrpou, string dept, long idUser, string ipn, ref string message);
	}
}
