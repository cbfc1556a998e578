namespace ZvitInterface
{
    /// <summary>
    /// Flags of a report card (the FLAGS of the card); combinable.
    /// </summary>
    [System.Flags]
    public enum RepDocFlags
    {
        COPY = 1 << 0,
        REF_SIGNED_STATE = 1 << 1
    }
}
