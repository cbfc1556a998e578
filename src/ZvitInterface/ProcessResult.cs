namespace ZvitInterface
{
    /// <summary>
    /// Result of processing a received message.
    /// </summary>
    public enum ProcessResult
    {
        Ok = 0,
        ConnectionError = 1,
        Duplicate = 2,
        NoOriginalDocOnDps = 3,
        SendOK = 4,
        Sent = 5
    }
}
