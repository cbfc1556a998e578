namespace ZvitInterface
{
    /// <summary>
    /// Certificate authority that issued a certificate.
    /// </summary>
    public enum ACSKType
    {
        Any = 0,
        AcskCpb = 1,
        AcskUss = 2,
        ZVIT = 3
    }
}
