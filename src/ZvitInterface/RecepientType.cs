namespace ZvitInterface
{
    /// <summary>
    /// Kind of a recipient of a document.
    /// </summary>
    public enum RecepientType
    {
        Gov = 0,
        Partner = 1
    }
}
