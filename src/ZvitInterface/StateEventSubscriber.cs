using System;

namespace ZvitInterface
{
	/// <summary>
	/// Collects what an organisation's automatic processing is doing: the running item, its status and
	/// progress, the mail receive progress and the latest journal lines. A client gets a copy of it.
	/// </summary>
	[Serializable]
	public class StateEventSubscriber : IMailRcvProgressEventSubscriber
	{
		private const int MaxMessages = 200;

		private string[] _Messages = new string[0];

		public bool InProgressRcvMail { get; set; }
		public LogEnum? CurrentProcessor { get; private set; }
		public string StatusText { get; private set; }
		public string ProgressText { get; private set; }
		public int ProgressCur { get; private set; }
		public int ProgressMax { get; private set; }
		public DateTime LastUpdate { get; private set; }

		/// <summary>
		/// The latest journal lines, oldest first. The array is replaced, never changed, so a copy taken
		/// while the processing goes on stays whole.
		/// </summary>
		public string[] Messages
		{
			get { return _Messages; }
		}

		public void Update(string text, int cur, int max)
		{
			ProgressText = text;
			ProgressCur = cur;
			ProgressMax = max;
			LastUpdate = DateTime.Now;
		}

		public void UpdateStatus(string text)
		{
			StatusText = text;
			LastUpdate = DateTime.Now;
		}

		/// <summary>
		/// A new item (or none) starts: its status and progress begin empty.
		/// </summary>
		public void SetProcessor(LogEnum? processor)
		{
			CurrentProcessor = processor;
			StatusText = null;
			Update(null, 0, 0);
		}

		public void AddMessage(string text)
		{
			lock (this)
			{
				int keep = Math.Min(_Messages.Length, MaxMessages - 1);
				string[] messages = new string[keep + 1];
				Array.Copy(_Messages, _Messages.Length - keep, messages, 0, keep);
				messages[keep] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + text;
				_Messages = messages;
			}
			LastUpdate = DateTime.Now;
		}
	}
}
