namespace ZvitInterface
{
    /// <summary>
    /// What is done with a document when its editing ends.
    /// </summary>
    public enum EndDocAction
    {
        Nothing = 0,
        Burn = 1,
        Cancel = 2,
        Done = 3,
        Reject = 4
    }
}
