namespace ZvitInterface
{
    /// <summary>
    /// Subsystem a message is addressed to.
    /// </summary>
    public enum MessageTargetSubsystem
    {
        Dm = 0,
        NAKL = 1,
        Script = 2,
        TaxSrv = 3,
        Zvit = 4,
        mtsDocXchg = 5,
        Сlearance = 6
    }
}
