namespace ZvitInterface
{
    /// <summary>
    /// Kind of an appendix of an RTF document; 0: an ordinary file.
    /// </summary>
    public enum AppendixType
    {
        None = 0
    }
}
