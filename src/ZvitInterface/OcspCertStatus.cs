namespace ZvitInterface
{
    /// <summary>
    /// Certificate status an OCSP answer gives.
    /// </summary>
    public enum OcspCertStatus
    {
        CertStatusGood = 0,
        CertStatusRevoked = 1,
        CertStatusUnknown = 2
    }
}
