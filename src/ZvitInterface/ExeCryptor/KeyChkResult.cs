namespace ZvitInterface.ExeCryptor
{
    /// <summary>
    /// Result of checking a licence key.
    /// </summary>
    public enum KeyChkResult
    {
        BadFirmCode = 1,
        DeniedEdo = 2,
        InvalidCompl = 3,
        KeyInvalid = 4,
        NoError = 8,
        PRGOFF = 9
    }
}
