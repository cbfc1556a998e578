namespace ZvitInterface.Utl
{
	using System;
	using System.Collections.Generic;
	using DMF.Config;

	/// <summary>
	/// Collects the messages of a receive from the special operator, so that they are logged together
	/// when the receive ends.
	/// </summary>
	public static class RcvSOPrmsMgr
	{
		static readonly List<string> _Messages = new List<string>();

		public static void AddLogMessage(string message)
		{
			lock (_Messages)
				_Messages.Add(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
		}

		/// <summary>Writes the collected messages to the log and forgets them.</summary>
		public static void Flush()
		{
			string[] messages;
			lock (_Messages)
			{
				messages = _Messages.ToArray();
				_Messages.Clear();
			}
			if (messages.Length > 0)
				Logger.LogInfo(nameof(RcvSOPrmsMgr), string.Join(Environment.NewLine, messages));
		}
	}
}
