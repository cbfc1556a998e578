namespace ZvitInterface.Adm
{
    /// <summary>
    /// Kind of a user setting of a subsystem.
    /// </summary>
    public enum SettingsType
    {
        EditExchInput = 0,
        EditMain = 1,
        EditMessRecepTmpl = 2,
        IncomeAddNote = 3,
        PreArchDoc = 4,
        SaveCrypt = 5,
        SendOut = 6,
        SetMarks = 7,
        ViewIn = 8,
        ViewOut = 9
    }
}
