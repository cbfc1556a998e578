/*
 * Lists the purposes a certificate or key can have. CertSk sorts keys that share a serial by the
 * number of this value, so the order of these numbers decides where a key lands in a sorted list.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Purpose of a certificate or key.
    /// </summary>
    public enum CertAppointment
    {
        /// <summary>
        /// The CertInfo constructor from a register row never sets this value, so such certificates
        /// keep Undefined.
        /// </summary>
        Undefined = 0,
        Any = 2,
        Assymetric_For_Crypt = 3,
        Asymetric = 4,
        Authentifikatsiya = 5,
        CREATE_REESTR = 6,
        CRYPT_CERTIFICATE = 7,
        CryptOnly = 8,
        CryptOrSign = 9,
        Director = 10,
        Document = 11,
        EDS = 12,
        Encryption = 14,
        ForSertif = 15,
        OrganizationalAccessControl = 16,
        OrganizationalKeyForSealAndSignature = 17,
        Sign = 19,
        SignCrypt = 20,
        SignProcessCoord = 21,
        Stamp = 24,
        Transport = 25,
        both = 26,
        cCertMain = 27,
        cataForwarding = 28,
        eMail = 29,
        esr = 31
    }
}
