namespace ZvitInterface
{
    /// <summary>
    /// Reason code a certificate was revoked with (the OCSP/CRL revocation reason).
    /// </summary>
    public enum ReasonFlags
    {
        Unspecified = 0,
        KeyCompromise = 1,
        CACompromise = 2,
        AffiliationChanged = 3,
        Superseded = 4,
        CessationOfOperation = 5,
        CertificateHold = 6,
        RemoveFromCRL = 8,
        PrivilegeWithdrawn = 9
    }
}
