/*
 * Appends timestamped messages under one lock, so concurrent callers write whole lines. After
 * CloseStream, the next message reopens the file in append mode.
 */
using System;
using System.IO;
using System.Text;

namespace ZvitShared.Helpers
{
	/// <summary>
	/// Writes messages to a text file; the file is created on the first message.
	/// </summary>
	public class ClientFileLogger
	{
		private readonly string _FileName;
		private StreamWriter _Writer;
		private readonly object _Lock = new object();

		public ClientFileLogger(string fileName)
		{
			_FileName = fileName;
		}

		public void AddMessage(string message)
		{
			lock (_Lock)
			{
				if (_Writer == null)
				{
					string dir = Path.GetDirectoryName(_FileName);
					if (!string.IsNullOrEmpty(dir))
						Directory.CreateDirectory(dir);
					_Writer = new StreamWriter(_FileName, true, Encoding.UTF8);
				}
				_Writer.WriteLine("{0:dd.MM.yyyy HH:mm:ss} {1}", DateTime.Now, message);
				// Flushing after each line keeps the file current without closing the writer.
				_Writer.Flush();
			}
		}

		public void CloseStream()
		{
			lock (_Lock)
			{
				_Writer?.Dispose();
				_Writer = null;
			}
		}
	}
}
