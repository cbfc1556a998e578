namespace ZvitInterface
{
    /// <summary>
    /// Reasons a certificate was revoked; combinable.
    /// </summary>
    [System.Flags]
    public enum ReasonFlags
    {
        AffiliationChanged = 1 << 0,
        CACompromise = 1 << 1,
        CertificateHold = 1 << 2,
        CessationOfOperation = 1 << 3,
        KeyCompromise = 1 << 4,
        PrivilegeWithdrawn = 1 << 5,
        RemoveFromCRL = 1 << 6,
        Superseded = 1 << 7,
        Unspecified = 1 << 8
    }
}
