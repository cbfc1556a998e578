namespace ZvitInterface
{
    /// <summary>
    /// Direction of a document.
    /// </summary>
    public enum DocDirection
    {
        Incoming = 0
    }
}
