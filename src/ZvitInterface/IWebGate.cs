namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// Web gateways: the direct exchange of messages between organisations' mailboxes.
	/// </summary>
	public interface IWebGate
	{
		void DeleteMessages(long idUser, string gateUrl, byte[] signedIds);
		bool DownloadMessages(long idUser, RcvMethod method, string gateUrl, string edrpou, string dept, byte[] uid, ref List<WebGateMessage> messages);
		List<string> GetMessages(long idUser, string gateUrl, byte[] edrpou, string email);
		void Send(long idUser, string gateUrl, string fileName, string senderEMail, byte[] data);
	}
}
