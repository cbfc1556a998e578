namespace ZvitInterface.Adm
{
    /// <summary>
    /// Keys of a filter of subsystem settings.
    /// </summary>
    public enum SubSystemSettingsProperty
    {
        FirmCode = 0,
        SettingsType = 1,
        SettingsValue = 2,
        SubSystemId = 3,
        UserId = 4
    }
}
