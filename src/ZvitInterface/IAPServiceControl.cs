namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// Control of the automatic-processing service. A client configures the organisations (Configure), learns
	/// the keys their items need (PreStart), hands the keys over (AddSKeys), starts (Start; when it returns
	/// false GetLastStartProtocol says why), watches (GetStateComplex) and stops (Stop).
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
	}
}
