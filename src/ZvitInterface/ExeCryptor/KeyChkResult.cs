namespace ZvitInterface.ExeCryptor
{
    /// <summary>
    /// Result of checking a licence key.
    /// </summary>
    public enum KeyChkResult
    {
        Good = 0,
        BadFirmCode = 1,
        DeniedEdo = 2,
        InvalidCompl = 3,
        KeyInvalid = 4,
        OK = 5,
        Ok = 6,
        Success = 7,
        NoError = 8,
        PRGOFF = 9,
        COMPLINV = 10
    }
}
