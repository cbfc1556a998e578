using System;
using ZvitData;
using ZvitInterface.UniCrypt;

namespace ZvitInterface
{
    /// <summary>
    /// A certificate together with its private key: a key file body (Sk) or a key token, and the
    /// key password. Keys are ordered by serial and purpose, so a sorted list can be searched.
    /// </summary>
    [Serializable]
    public class CertSk : CertInfo, IComparable<CertSk>
    {
        /// <summary>A certificate of the register without a key.</summary>
        public CertSk(CertDS.CERTIFRow cert) : base(cert)
        {
            IsSmartID = !cert.IsISSMARTIDNull() && cert.ISSMARTID != 0;
            IsKeyOnDevice = !cert.IsISKEYINDEVICENull() && cert.ISKEYINDEVICE != 0;
        }

        /// <summary>A certificate of the register whose key is on a token.</summary>
        public CertSk(CertDS.CERTIFRow cert, UADongleId token, string pwd) : this(cert)
        {
            Token = token;
            Pwd = pwd;
        }

        /// <summary>A certificate of the register with its key file body.</summary>
        public CertSk(CertDS.CERTIFRow cert, byte[] sk, string pwd) : this(cert)
        {
            Sk = sk;
            Pwd = pwd;
        }

        /// <summary>A key handed over without its certificate body (e.g. by an automatic-processing client).</summary>
        public CertSk(string serial, CertAppointment appointment, byte[] sk, UADongleId token, string pwd)
        {
            Serial = serial;
            CertAppointment = appointment;
            Sk = sk;
            Token = token;
            Pwd = pwd;
        }

        private CertSk()
        {
        }

        /// <summary>
        /// A key made only for encrypting / decrypting one exchange; such keys never go into the keys cache.
        /// </summary>
        public static CertSk CreateAsCryptKey(byte[] cert, byte[] sk, UADongleId token, string pwd)
        {
            var key = new CertSk { Cert = cert, Sk = sk, Token = token, Pwd = pwd, CertAppointment = CertAppointment.Encryption, CreatedAsCryptKey = true };
            key.Serial = key.CertInfo.Serial;
            return key;
        }

        public byte[] Sk { get; set; }
        public UADongleId Token { get; set; }
        public string Pwd { get; set; }
        /// <summary>The key was given for this session only and leaves the cache with the temporary keys.</summary>
        public bool Sessional { get; set; }
        public bool CreatedAsCryptKey { get; private set; }
        public bool IsSmartID { get; private set; }
        public bool IsKeyOnDevice { get; private set; }

        /// <summary>The parsed certificate; empty when there is no certificate body or it cannot be read.</summary>
        public UACertInfo CertInfo
        {
            get { return ParsedCert; }
        }

        public int CompareTo(CertSk other)
        {
            if (other == null)
                return 1;
            int res = string.CompareOrdinal(Serial, other.Serial);
            return res != 0 ? res : CertAppointment.CompareTo(other.CertAppointment);
        }
    }
}
