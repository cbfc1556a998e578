namespace ZvitInterface
{
    /// <summary>
    /// Kind of a tax invoice receipt.
    /// </summary>
    public enum NaklKVTType
    {
        Banned = 0,
        NotBaned = 1
    }
}
