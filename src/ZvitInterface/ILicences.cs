namespace ZvitInterface
{
	using ZvitInterface.ExeCryptor;

	/// <summary>
	/// The licences of organisations.
	/// </summary>
	public interface ILicences
	{
		LicList GetLicList(long idUser, string edrpou, string dept, bool dynamicMode, bool withExpired, string prgCode);
	}
}
