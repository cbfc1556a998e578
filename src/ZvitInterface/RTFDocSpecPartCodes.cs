namespace ZvitInterface
{
    /// <summary>
    /// Codes of special parts of RTF documents.
    /// </summary>
    public enum RTFDocSpecPartCodes
    {
        PCT = 0
    }
}
