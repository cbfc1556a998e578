namespace ZvitInterface
{
    /// <summary>
    /// Page of the organisation parameters dialog.
    /// </summary>
    public enum FirmParamsPage
    {
        FirmParamsSDO = 0,
        SignSettings = 1,
        fpSigns = 2
    }
}
