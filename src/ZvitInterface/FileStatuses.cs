namespace ZvitInterface
{
    /// <summary>
    /// State of a file or card.
    /// </summary>
    public enum FileStatuses
    {
        None = 0,
        Unknown = 1,
        Active = 2,
        BlockedLicense = 3,
        Error = 4,
        Good = 5,
        NotSigned = 6,
        Trash = 7
    }
}
