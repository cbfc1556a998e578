namespace ZvitInterface
{
	/// <summary>
	/// Progress of a long server-side operation, shared with the client that watches it.
	/// </summary>
	public interface IProgressParam
	{
		long Id { get; }
		int ProgressMax { get; }
		int ProgressCur { get; }
		int ProgressCur2 { get; }
		bool StopProcess { get; set; }
	}
}
