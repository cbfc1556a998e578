using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using DMF.Config;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Server-side temporary files (by id, in the folder TMP under the data folder) and the progress
	/// of long operations.
	/// </summary>
	public class Progress : IProgress
	{
		private static long _LastParamId;
		private readonly ConcurrentDictionary<long, ProgressParam> _Params = new ConcurrentDictionary<long, ProgressParam>();

		private static string Folder
		{
			get
			{
				string dir = Path.Combine(DataFolders.AppData, "TMP");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		/// <summary>A named file lies alone in the folder of its id.</summary>
		public string GetTempFileName(Guid id)
		{
			string dir = Path.Combine(Folder, id.ToString("N"));
			return Directory.Exists(dir) ? Directory.GetFiles(dir)[0] : dir + ".tmp";
		}

		public Guid CreateTempFile(string fileName)
		{
			Guid id = Guid.NewGuid();
			File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, id.ToString("N"))).FullName, fileName), new byte[0]);
			return id;
		}

		public void CreateTempFile(Guid id)
		{
			File.WriteAllBytes(GetTempFileName(id), new byte[0]);
		}

		public Guid CreateEmptyServerFileStream()
		{
			Guid id = Guid.NewGuid();
			CreateTempFile(id);
			return id;
		}

		public Guid GetTmpFileId()
		{
			return CreateEmptyServerFileStream();
		}

		public FileStream GetTmpFileStream()
		{
			return new FileStream(GetTempFileName(Guid.NewGuid()), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
		}

		public void WriteBufferToTempFile(Guid id, byte[] buffer, int count)
		{
			using (var fs = new FileStream(GetTempFileName(id), FileMode.Append, FileAccess.Write))
				fs.Write(buffer, 0, count);
		}

		public byte[] ReadTempFileStream(Guid id)
		{
			return File.ReadAllBytes(GetTempFileName(id));
		}

		/// <summary>The files are written by appending and read whole, so there is no position to move.</summary>
		public void SeekToBegin(Guid id)
		{
			if (!File.Exists(GetTempFileName(id)))
				throw new FileNotFoundException(null, GetTempFileName(id));
		}

		public void DeleteTempFile(Guid id)
		{
			string dir = Path.Combine(Folder, id.ToString("N"));
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			else
				File.Delete(dir + ".tmp");
		}

		public IProgressParam GetProgressParam()
		{
			var param = new ProgressParam(Interlocked.Increment(ref _LastParamId));
			_Params[param.Id] = param;
			return param;
		}

		/// <summary>The progress given out under the id (null once deleted), for the server-side operation that reports to it.</summary>
		internal ProgressParam Find(long id)
		{
			ProgressParam param;
			return _Params.TryGetValue(id, out param) ? param : null;
		}

		public void DelProgressParam(long id)
		{
			ProgressParam removed;
			_Params.TryRemove(id, out removed);
		}
	}
}
