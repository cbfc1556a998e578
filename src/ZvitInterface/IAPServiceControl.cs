namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// Control of the automatic-processing service.
	/// </summary>
	public interface IAPServiceControl
	{
		AutoProcState State { get; }
		bool CheckServerPathExists(LocalPathType pathType);
		bool CheckServerPathWriteAccess(LocalPathType pathType);
		Dictionary<LocalPathType, string> GetPaths(List<LocalPathType> pathTypes);
		void PrepareToRestart();
	}
}
