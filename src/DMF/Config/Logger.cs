/*
 * Appends log lines to a file per day: Start settles the folder and enables writing, and every Log
 * method funnels into Write, which filters by level and writes to the file under one lock.
 */
using System;
using System.IO;
using System.Threading;

namespace DMF.Config
{
	/// <summary>
	/// Writes dated lines to a daily file LogDir/LogPrefix_yyyyMMdd.log once Start has been called.
	/// </summary>
	public static class Logger
	{
		private static readonly object _Lock = new object();
		private static bool _Started;

		public static string LogDir { get; set; }

		public static string LogPrefix { get; set; } = "app";

		public static LogLevel LogLevel { get; set; } = LogLevel.Info;

		public static void Start()
		{
			lock (_Lock)
			{
				// Without a configured folder, logs go to LOG under the program's data folder.
				if (string.IsNullOrEmpty(LogDir))
					LogDir = Path.Combine(DataFolders.AppData, "LOG");
				Directory.CreateDirectory(LogDir);
				_Started = true;
			}
		}

		private static string CurrentFile
		{
			// The date is read on each write, so lines after midnight go to the next day's file.
			get { return Path.Combine(LogDir ?? "", LogPrefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
		}

		public static void LogTrace(string source, string message) { Write(LogLevel.Trace, source, message); }
		public static void LogDebug(string source, string message) { Write(LogLevel.Debug, source, message); }
		public static void LogInfo(string source, string message) { Write(LogLevel.Info, source, message); }
		public static void LogWarning(string source, string message) { Write(LogLevel.Warning, source, message); }
		public static void LogError(string message) { Write(LogLevel.Error, null, message); }
		public static void LogError(string source, string message) { Write(LogLevel.Error, source, message); }
		public static void LogError(string source, Exception exception) { LogException(source, exception, null); }

		public static void LogException(Exception exception)
		{
			LogException(null, exception, null);
		}

		public static void LogException(string source, Exception exception)
		{
			LogException(source, exception, null);
		}

		public static void LogException(string source, Exception exception, string message)
		{
			// When a message is given, it comes first and the exception text follows on the next
			// line.
			Write(LogLevel.Error, source, string.IsNullOrEmpty(message) ? Convert.ToString(exception) : message + Environment.NewLine + exception);
		}

		private static void Write(LogLevel level, string source, string message)
		{
			// Nothing is written before Start, and a level below the threshold is dropped; with
			// LogLevel Info, LogDebug writes nothing because Debug (1) is below Info (2).
			if (!_Started || level < LogLevel)
				return;
			// A line reads: timestamp, [ERROR], [thread id], then "source: message"; the colon is
			// left out when there is no source.
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}{5}", DateTime.Now, level.ToString().ToUpperInvariant(),
				Thread.CurrentThread.ManagedThreadId, source, string.IsNullOrEmpty(source) ? "" : ": ", message);
			lock (_Lock)
			{
				try
				{
					File.AppendAllText(CurrentFile, line + Environment.NewLine);
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}
	}
}
