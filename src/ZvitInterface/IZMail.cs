namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using ZvitData;
	using ZvitInterface.MessageParsingData;

	/// <summary>
	/// The mail: address book, mail servers and the incoming message folders.
	/// </summary>
	public interface IZMail
	{
		DateTime LastMailRecieveDate { get; set; }
		void ClearIncomingFolders(RcvMethod method);
		void DeleteMailMessage(ZMailFile file, string edrpou, string dept);
		MailAddrBookDS.ADDRBOOKDataTable GetAddrByCode(long addrCode);
		MailAddrBookDS.ADDRBOOKDataTable GetAddrListByType(MailAddrType addrType, long firmCode, string edrpou, bool withDeleted = false, string dept = null);
		byte[] GetGateCertByGovType(int govType, string edrpou);
		byte[] GetMailMessage(ZMailFile file, string edrpou, string dept, ref string fileName);
		List<ZMailFile> GetMailMessages(string edrpou, string dept);
		List<ZMailFile> GetMailMessages(RcvMethod method, string edrpou, string dept, MessageTargetSubsystem subsystem = default, MessageCategory category = default);
		MailAddrBookDS.MAILSERVERSDataTable GetMailSettings(long firmCode);
		List<ZMailFile> GetNotDecrypted(RcvMethod method, string edrpou, string dept);
		long GetPartnerRecCode(long firmCode, string edrpou, bool create, string dept, bool updateName);
		bool GetReceiveProgress(string sessionId, bool stop, ref int received, ref int total);
		List<string> GetWebGates();
		string InitReceiveSession();
		bool IsMailMessageExists(ZMailFile file, string edrpou, string dept);
		bool IsReceivedByMail(ZMailFile file, string edrpou, string dept);
		Guid? LockRcvThreadsAndRetId(RcvMethod method, long firmCode, long idUser, Guid blockUserId);
		void ParseOpBlock(byte[] data, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners);
		void ParseOpBlock(long journalCode, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners);
		List<ZMailFile> ReceiveEMail(long firmCode, string edrpou, RcvMethod method, long idUser);
		MailAddrBookDS.ADDRBOOKDataTable SaveAddrList(MailAddrBookDS.ADDRBOOKDataTable addrList, MailAddrType addrType, long firmCode, string edrpou = null, int part = 0, bool replace = false);
		void SaveNotDecrypted(ZMailFile file, string edrpou, string dept);
		void SaveNotParssedFile(ZMailFile file, string edrpou, string dept);
		void SendEmail(EmailSendOptions options);
		void TermReceiveSession(string sessionId);
		void UnlockRcvThreads(RcvMethod method, long firmCode, Guid blockUserId);
		void UpdateCertSerial(long addrCode, string serial);
	}
}
