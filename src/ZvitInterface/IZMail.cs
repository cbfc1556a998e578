/*
 * Declares the mail operations on top of IMailBook. Messages are received by RcvMethod into
 * incoming folders. The received ZMailFile entries of an edrpou and dept can be read, checked,
 * saved aside and deleted, and mail can be sent. Receive threads are locked and unlocked per
 * method and firm code with a blockUserId. InitReceiveSession returns a string, and
 * GetReceiveProgress and TermReceiveSession take a sessionId string.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using ZvitInterface.MessageParsingData;

	/// <summary>
	/// The mail: its transport (send, receive, the incoming message folders) and its book (IMailBook).
	/// </summary>
	public interface IZMail : IMailBook
	{
		DateTime LastMailRecieveDate { get; set; }
		void ClearIncomingFolders(RcvMethod method);
		void DeleteMailMessage(ZMailFile file, string edrpou, string dept);
		byte[] GetMailMessage(ZMailFile file, string edrpou, string dept, ref string fileName);
		List<ZMailFile> GetMailMessages(string edrpou, string dept);
		/// <summary>
		/// When these arguments are omitted, subsystem and category take their enum's zero value.
		/// </summary>
		List<ZMailFile> GetMailMessages(RcvMethod method, string edrpou, string dept, MessageTargetSubsystem subsystem = default, MessageCategory category = default);
		List<ZMailFile> GetNotDecrypted(RcvMethod method, string edrpou, string dept);
		bool GetReceiveProgress(string sessionId, bool stop, ref int received, ref int total);
		List<string> GetWebGates();
		string InitReceiveSession();
		bool IsMailMessageExists(ZMailFile file, string edrpou, string dept);
		bool IsReceivedByMail(ZMailFile file, string edrpou, string dept);
		/// <summary>
		/// The result is a nullable Guid, so callers must allow for getting no id back.
		/// </summary>
		Guid? LockRcvThreadsAndRetId(RcvMethod method, long firmCode, long idUser, Guid blockUserId);
		List<ZMailFile> ReceiveEMail(long firmCode, string edrpou, RcvMethod method, long idUser);
		void SaveNotDecrypted(ZMailFile file, string edrpou, string dept);
		void SaveNotParssedFile(ZMailFile file, string edrpou, string dept);
		void SendEmail(EmailSendOptions options);
		void TermReceiveSession(string sessionId);
		void UnlockRcvThreads(RcvMethod method, long firmCode, Guid blockUserId);
	}
}
