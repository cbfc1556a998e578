namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// Kind of a primary document for export.
    /// </summary>
    public enum PrimaryDocKind
    {
        None = 0,
        ETN = 1,
        OtherWithSign = 2,
        PN = 3,
        RK = 4,
        SprUve = 5,
        SvodUve = 6,
        TTN = 7
    }
}
