using System;
using ZvitInterface.UniCrypt;

namespace ZvitInterface.MessageParsingData
{
    /// <summary>
    /// A signer of a document block, as read from its certificate, with the check result.
    /// </summary>
    [Serializable]
    public class OpSigner
    {
        public byte[] Cert { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string DRFO { get; set; }
        public string EDRPOU { get; set; }
        public string Issuer { get; set; }
        public string Serial { get; set; }
        public string SN { get; set; }
        public DateTime DateBeg { get; set; }
        public DateTime DateEnd { get; set; }
        /// <summary>Text of the certificate's qualification, as shown to the user.</summary>
        public string IsQualified { get; set; }
        /// <summary>Text saying whether the key is kept on a device, as shown to the user.</summary>
        public string IsKeyInDevice { get; set; }
        public string DongleType { get; set; }
        /// <summary>Role of the signer; negative while not determined.</summary>
        public DocSignState SignState { get; set; } = (DocSignState)(-1);
        public VerificationOfSignatures Verif { get; set; }
    }
}
