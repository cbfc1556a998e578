namespace ZvitInterface
{
	/// <summary>
	/// Data of the exchange's units: which parties use the exchange.
	/// </summary>
	public interface IUnitData
	{
		bool CheckFriendOrFoe(long idUser, string edrpou, string dept, long cardCode, string nextCheckTime, ref string newNextCheckTime);
	}
}
