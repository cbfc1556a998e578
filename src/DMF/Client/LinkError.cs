namespace DMF.Client
{
	/// <summary>
	/// Error codes of the link to the special operator; compared with the low byte of a send result.
	/// </summary>
	public enum LinkError
	{
		NotInterestedOperation = 1
	}
}
