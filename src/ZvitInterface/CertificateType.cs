namespace ZvitInterface
{
    /// <summary>
    /// Kinds of certificates as the certificate structure's Type gives them.
    /// </summary>
    public static class CertificateType
    {
        public const int Certificate = 1;
        public const int PaymentSystem = 2;
    }
}
