namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using ZvitInterface.UniCrypt;

	/// <summary>
	/// Control of the automatic-processing service. A client configures the organisations (Configure), learns
	/// the keys their items need (PreStart), hands the keys over (AddSKeys), starts (Start; when it returns
	/// false GetLastStartProtocol says why), watches (GetStateComplex) and stops (Stop, or StopCurrent for one
	/// organisation); a client uploads a file into the server's import folder (CreateServerPath, WriteBufferToTempFile, FileClose).
	/// </summary>
	public interface IAPServiceControl
	{
		AutoProcState State { get; }
		bool CheckServerPathExists(LocalPathType pathType);
		bool CheckServerPathWriteAccess(LocalPathType pathType);
		Dictionary<LocalPathType, string> GetPaths(List<LocalPathType> pathTypes);
		void PrepareToRestart();
		void Configure(AutoProcStartParamsList processorParams);
		Dictionary<BasicOrgInfo, ProposedCertList> PreStart();
		void AddSKeys(List<SendingKey> keys, bool saveLocal, List<string> allowedSerials);
		bool Start(OperationInitiator userInfo);
		string GetLastStartProtocol();
		AutoProcStateComplex GetStateComplex(long idOrg, int idUser, int initiatorActiveInterval);
		void Stop(OperationInitiator userInfo);
		void StopCurrent(long idOrg, OperationInitiator userInfo);
		List<long> GetConfiguredOrgs();
		List<(long idOrg, bool isStarted)> GetConfiguredOrgsWithState();
		LogEnum? GetCurrentRunningProcessor(long idOrg);
		bool ExtendImportBlocking(long idOrg);
		void ReleaseImportBloking(long idOrg);
		Guid CreateServerPath(string fileName, string EDRPOU, string Dept);
		Guid AddFileStreamServer(FileStream fs);
		void WriteBufferToTempFile(Guid id, byte[] buffer, int len);
		void FileClose(Guid id);
		UADonglesTokenInfo? FindToken(byte[] certData);
		int CheckSKMatchCert(byte[] SKBuf, byte[] CertBuf, string Pwd);
		int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd);
		int GetTokenInfo(UADongleId token, out UADonglesTokenInfo tokenInfo);
		void OnUserExit(int runId);
	}
}
