namespace ZvitInterface
{
    /// <summary>
    /// Program edition of the global configuration.
    /// </summary>
    public enum GlobalCfgPrgSubType
    {
        Excise = 0,
        Gateway = 1,
        Hybrid = 2,
        NET_BACK_OFFICE = 3,
        OldREGGate = 4,
        Optima = 5,
        Portal = 6,
        Rest = 7,
        cCladr = 8
    }
}
