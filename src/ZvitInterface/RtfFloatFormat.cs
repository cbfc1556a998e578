namespace ZvitInterface
{
    /// <summary>
    /// Format of a number in an RTF document.
    /// </summary>
    public enum RtfFloatFormat
    {
        KOPACK = 0,
        UAN = 1
    }
}
