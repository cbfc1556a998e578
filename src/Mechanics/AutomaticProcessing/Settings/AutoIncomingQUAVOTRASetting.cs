namespace ZvitShared.Mechanics.AutomaticProcessing.Settings
{
    /// <summary>
    /// Keys for the settings of the QUAVOTRA incoming job.
    /// </summary>
    internal enum AutoIncomingQUAVOTRASetting
    {
        DateStart,
        DateEnd,
        Rules,
        PartnerGroups
    }
}
