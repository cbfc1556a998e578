namespace ZvitInterface
{
	using System;
	using System.IO;

	/// <summary>
	/// Server-side temporary file streams and progress parameters of long operations.
	/// </summary>
	public interface IProgress
	{
		Guid CreateEmptyServerFileStream();
		void CreateTempFile(Guid id);
		/// <summary>An empty temporary file that keeps the given name, the one GetTempFileName gives; its id.</summary>
		Guid CreateTempFile(string fileName);
		void DeleteTempFile(Guid id);
		void DelProgressParam(long id);
		IProgressParam GetProgressParam();
		string GetTempFileName(Guid id);
		Guid GetTmpFileId();
		FileStream GetTmpFileStream();
		byte[] ReadTempFileStream(Guid id);
		void SeekToBegin(Guid id);
		void WriteBufferToTempFile(Guid id, byte[] buffer, int count);
	}
}
