using System;
using System.Collections.Generic;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;

namespace ZvitInterface.MessageParsingData
{
    /// <summary>
    /// What parsing a signed / encrypted document block found: the text, the decrypted and signed
    /// buffers, the transport header, and per signer the signer, the time stamp and the OCSP answer.
    /// </summary>
    [Serializable]
    public class OpInfo
    {
        public string Text { get; set; }
        public byte[] DecryptedBuffer { get; set; }
        public byte[] SignedBlock { get; set; }
        public MailHeader TransHeader { get; set; }
        public DateTime ContentTimeStamp { get; set; }
        public List<OpSigner> Signers { get; set; } = new List<OpSigner>();
        public List<DateTime> TimeStamps { get; set; } = new List<DateTime>();
        public List<UAOCSPCertInfo> OCSP { get; set; } = new List<UAOCSPCertInfo>();
    }
}
