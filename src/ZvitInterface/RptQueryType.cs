namespace ZvitInterface
{
    /// <summary>
    /// Kind of a query to the tax service's register of invoices (the values are the query types the code passes:
    /// 1 for the unlocked details, 8 for the state of the invoices by a list).
    /// </summary>
    public enum RptQueryType
    {
        ReceiveUnlocked = 1,
        SMKORByList = 8
    }
}
