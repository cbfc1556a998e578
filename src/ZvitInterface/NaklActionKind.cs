namespace ZvitInterface
{
    /// <summary>
    /// Kind of an action on a tax invoice.
    /// </summary>
    public enum NaklActionKind
    {
        CORRECTED = 0
    }
}
