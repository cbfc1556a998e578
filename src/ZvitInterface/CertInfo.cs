using System;
using ZvitData;
using ZvitInterface.UniCrypt;

namespace ZvitInterface
{
    /// <summary>
    /// A certificate of the organisation or a signer as the program keeps it: the certificate body
    /// with the register data (code, serial, owner codes, signer role, purpose, issuer).
    /// </summary>
    [Serializable]
    public class CertInfo
    {
        [NonSerialized]
        private UACertInfo? _Parsed;

        public CertInfo()
        {
        }

        /// <summary>A certificate of the register.</summary>
        public CertInfo(CertDS.CERTIFRow cert)
        {
            Cert = cert.IsCERTDATANull() ? null : cert.CERTDATA;
            Serial = cert.IsSERIALNull() ? null : cert.SERIAL;
            CertCode = cert.CODE;
            CertEDRPOU = cert.IsEDRPOUNull() ? null : cert.EDRPOU;
            CertDRFO = cert.IsDRFONull() ? null : cert.DRFO;
            SignState = cert.IsSIGNLEVELNull() ? DocSignState.Undefined : (DocSignState)cert.SIGNLEVEL;
        }

        public byte[] Cert { get; set; }
        public string Serial { get; set; }
        /// <summary>CODE of the certificate in the register; 0 when it is not there.</summary>
        public long CertCode { get; set; }
        public string CertEDRPOU { get; set; }
        public string CertDRFO { get; set; }
        public DocSignState SignState { get; set; }
        public CertAppointment CertAppointment { get; set; }
        public ACSKType CertIssuer { get; set; }

        /// <summary>Owner's name from the certificate.</summary>
        public string SignerName
        {
            get { return ParsedCert.Name; }
        }

        /// <summary>Owner's position from the certificate.</summary>
        public string PosName
        {
            get { return ParsedCert.Title; }
        }

        /// <summary>The parsed certificate; empty when there is no certificate body or it cannot be read.</summary>
        protected UACertInfo ParsedCert
        {
            get
            {
                if (_Parsed == null)
                {
                    UACertInfo info = new UACertInfo();
                    if (Cert == null || UniCryptWrapper.UCL_Cert_GetStructB(Cert, ref info) != (int)CryptErrors.OK)
                        info = new UACertInfo();
                    _Parsed = info;
                }
                return _Parsed.Value;
            }
        }
    }
}
