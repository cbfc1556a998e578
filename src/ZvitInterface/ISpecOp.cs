/*
 * Declares the client of the SDO exchange server. Every network call takes the server address, and
 * most also take the user id. Sends and transfers return an int result, and document versions are
 * kept per card code.
 */
namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// The special operator's (SDO) exchange server.
	/// </summary>
	public interface ISpecOp
	{
		void CheckDbId(long idUser, string sdoAddr);
		long? GetDbId();
		long GetDocLastVer(long cardCode);
		/// <summary>
		/// Turns an int result code, such as those returned by the send calls, into a message.
		/// </summary>
		string GetRegErrMessage(int result);
		byte[] MakeUserId(string edrpou, string dept);
		bool Ping(long idUser, string sdoAddr);
		/// <summary>
		/// Returns one batch of messages; hasMore and lastId come back through out parameters
		/// alongside it.
		/// </summary>
		List<SpecOpMessage> ReceiveAll(string sdoAddr, string edrpou, string dept, long idUser, byte[] userId, RcvMethod method, byte[] sign, out bool hasMore, out long lastId);
		void Release();
		/// <summary>
		/// kind is a single char, and method is the RcvMethod the data arrived by.
		/// </summary>
		void SaveIncoming(string fileName, char kind, RcvMethod method, string edrpou, string dept, byte[] data);
		int SendAllTickets(string sdoAddr, byte[] sign, List<SpecOpMessage> tickets, long idUser);
		int SendBlock(long idUser, string sdoAddr, byte[] userId, byte[] data, out string message);
		/// <summary>
		/// Works like SendBlock but also returns the document version as an out value;
		/// SetDocLastVer and GetDocLastVer keep such a version per card code.
		/// </summary>
		int SendBlockVer(long idUser, string sdoAddr, byte[] userId, byte[] data, out string message, out long docVer);
		int SendUrl(long idUser, string sdoAddr, byte[] signId, byte[] data, IEnumerable<SpecOpWebDocContact> contacts, out string message, out long docVer, out string docUrl);
		int SendWebDoc(long idUser, string sdoAddr, List<SpecOpWebDocContact> contacts, out string message);
		void SetDocLastVer(long cardCode, long docVer);
		/// <summary>
		/// The server's reply comes back as bytes through the out parameter, alongside the int
		/// result.
		/// </summary>
		int TransBlock(long idUser, string sdoAddr, byte[] userId, byte[] data, out byte[] answer);
	}
}
