using System.Collections.Generic;
using System;
using ZvitData;
using ZvitInterface.MessageParsingData;
using ZvitInterface;

namespace ZvitServer
{
	public partial class ZMail
	{
		// Not written yet: each throws until it is.
		public void ClearIncomingFolders(RcvMethod method) => throw new NotSupportedException();
		public void DeleteMailMessage(ZMailFile file, string edrpou, string dept) => throw new NotSupportedException();
		public byte[] GetMailMessage(ZMailFile file, string edrpou, string dept, ref string fileName) => throw new NotSupportedException();
		public List<ZMailFile> GetMailMessages(string edrpou, string dept) => throw new NotSupportedException();
		public List<ZMailFile> GetMailMessages(RcvMethod method, string edrpou, string dept, MessageTargetSubsystem subsystem = default, MessageCategory category = default) => throw new NotSupportedException();
		public List<ZMailFile> GetNotDecrypted(RcvMethod method, string edrpou, string dept) => throw new NotSupportedException();
		public bool GetReceiveProgress(string sessionId, bool stop, ref int received, ref int total) => throw new NotSupportedException();
		public List<string> GetWebGates() => throw new NotSupportedException();
		public string InitReceiveSession() => throw new NotSupportedException();
		public bool IsMailMessageExists(ZMailFile file, string edrpou, string dept) => throw new NotSupportedException();
		public bool IsReceivedByMail(ZMailFile file, string edrpou, string dept) => throw new NotSupportedException();
		public Guid? LockRcvThreadsAndRetId(RcvMethod method, long firmCode, long idUser, Guid blockUserId) => throw new NotSupportedException();
		public void ParseOpBlock(byte[] data, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners) => throw new NotSupportedException();
		public void ParseOpBlock(long journalCode, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners) => throw new NotSupportedException();
		public List<ZMailFile> ReceiveEMail(long firmCode, string edrpou, RcvMethod method, long idUser) => throw new NotSupportedException();
		public void SaveNotDecrypted(ZMailFile file, string edrpou, string dept) => throw new NotSupportedException();
		public void SaveNotParssedFile(ZMailFile file, string edrpou, string dept) => throw new NotSupportedException();
		public void SendEmail(EmailSendOptions options) => throw new NotSupportedException();
		public void TermReceiveSession(string sessionId) => throw new NotSupportedException();
		public void UnlockRcvThreads(RcvMethod method, long firmCode, Guid blockUserId) => throw new NotSupportedException();
	}
}
