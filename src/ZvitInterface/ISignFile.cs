namespace ZvitInterface
{
	using System;

	/// <summary>
	/// The registry of files signed outside documents (messages, their files and operations).
	/// </summary>
	public interface ISignFile
	{
		int AddFile_D(int messageId, string fileName, byte[] data, int state);
		int AddFile_M(long firmCode, string name, DateTime date, int state);
		void AddOper(int messageId, string guid, int operType, string notes);
		void AddP7S(int fileId, byte[] sign);
		int GetID_M(string guid);
		int GetOPER_id(string guid, int operType);
		void UpdateField_M(string guid, string field, string value);
		void UpdateState(int fileId, int state);
		void UpdateStatusGUID(string guid, int state);
	}
}
