namespace ZvitInterface
{
    /// <summary>
    /// Kind of a processing message of a tax invoice.
    /// </summary>
    public enum NaklProcMsgType
    {
        NotProcessed = 0,
        ReceivedFromGov = 1
    }
}
