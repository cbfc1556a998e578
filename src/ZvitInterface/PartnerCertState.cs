namespace ZvitInterface
{
    /// <summary>
    /// State of a partner certificate.
    /// </summary>
    public enum PartnerCertState
    {
        NotActive = 0,
        NotExists = 1,
        NotExits = 2,
        NotSupported = 3,
        NotUpdated = 4,
        OK = 5,
        cCertNotFound = 6,
        cUpdReceived = 7
    }
}
