namespace ZvitInterface
{
    /// <summary>
    /// Actions on a document that a licence may allow.
    /// </summary>
    public enum DocActions
    {
        Sign = 0
    }
}
