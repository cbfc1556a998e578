namespace ZvitInterface
{
    /// <summary>
    /// Status of an RTF document.
    /// </summary>
    public enum RtfDocStatus
    {
        Archived = 0,
        CheckError = 1,
        CheckErrorOrExported = 2,
        CheckOk = 3,
        CheckRplError = 4,
        Completed = 5,
        New = 6,
        Revoked = 7,
        Signed = 8,
        Terminated = 9
    }
}
