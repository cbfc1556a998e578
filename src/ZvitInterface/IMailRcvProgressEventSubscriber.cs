namespace ZvitInterface
{
	/// <summary>
	/// Receives the progress of a mail receive run.
	/// </summary>
	public interface IMailRcvProgressEventSubscriber
	{
		bool InProgressRcvMail { get; set; }
		void Update(string text, int cur, int max);
	}
}
