namespace ZvitInterface
{
    /// <summary>
    /// Kind of a document journal operation.
    /// </summary>
    public enum DocJournalOperTypes
    {
        FormDocument = 0,
        IncomingDocument = 1
    }
}
