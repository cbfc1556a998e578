namespace ZvitInterface
{
	/// <summary>Journal operations of a card (CARDJOURNALOPER.OPERTYPE).</summary>
	public enum ZOperations : long
	{
		ZOperations_REPORT_RETURN = (long)DocSendStt.Returned
	}
}
