namespace ZvitInterface
{
    /// <summary>
    /// Result of loading a certificate.
    /// </summary>
    public enum LoadCertResult
    {
        Ok = 0,
        InvalidParams = 1,
        NoAccess = 2,
        NotRecived = 3,
        cOk = 4
    }
}
