using System;

namespace ZvitInterface
{
    /// <summary>
    /// An OCSP answer about a certificate.
    /// </summary>
    [Serializable]
    public struct OcspCertInfo
    {
        public OcspCertStatus Status { get; set; }
        public DateTime? RevokationDate { get; set; }
    }
}
