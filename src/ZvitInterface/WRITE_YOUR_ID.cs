namespace ZvitInterface
{
    /// <summary>
    /// What an XML export writes.
    /// </summary>
    public enum WRITE_YOUR_ID
    {
        All = 0,
        XML_BUFFER = 1,
        YOURSELF = 2
    }
}
