namespace ZvitInterface
{
    /// <summary>
    /// Kind of a document error entry.
    /// </summary>
    public enum ErrorInfoKind
    {
        Error = 0,
        DialectionError = 1,
        IDD = 2
    }
}
