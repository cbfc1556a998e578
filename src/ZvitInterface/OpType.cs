namespace ZvitInterface
{
    /// <summary>
    /// Kind of an operation of a receiving party.
    /// </summary>
    public enum OpType
    {
        RcvSender = 0,
        RsvTubox = 1
    }
}
