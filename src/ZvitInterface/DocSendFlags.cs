namespace ZvitInterface
{
    /// <summary>
    /// Sending flags of a card (in its FLAGS); combinable.
    /// </summary>
    [System.Flags]
    public enum DocSendFlags
    {
        SendAutomatically = 1 << 0
    }
}
