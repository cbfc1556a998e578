namespace ZvitInterface
{
	/// <summary>
	/// Exchange with the electronic interaction system of executive bodies.
	/// </summary>
	public interface ISevOvv
	{
		SEVOVV_PurpType GetPurpTypeByCardCode(long cardCode);
		ReceiveAnswer Receive(long idUser, long firmCode, string edrpou);
	}
}
