namespace ZvitInterface
{
    /// <summary>
    /// Kind of a query of reports from the exchange server.
    /// </summary>
    public enum RptQueryType
    {
        ReceiveUnlocked = 0,
        SMKORByList = 1
    }
}
