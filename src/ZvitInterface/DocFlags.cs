namespace ZvitInterface
{
    /// <summary>
    /// Flags of a document card (the FLAGS of the card); combinable.
    /// </summary>
    [System.Flags]
    public enum DocFlags
    {
        Correct = 1 << 0,
        DocFromEmail = 1 << 1,
        NewNullRpt = 1 << 2
    }
}
