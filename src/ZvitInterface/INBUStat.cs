namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// Statistical reporting to the national bank.
	/// </summary>
	public interface INBUStat
	{
		List<string> ReceiveKVT(long firmCode, long idUser, out int received);
	}
}
