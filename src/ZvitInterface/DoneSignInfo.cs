using System;
using ZvitInterface.UniCrypt;

namespace ZvitInterface
{
    /// <summary>
    /// A signature just made (or a signing step just done): who signed, in which role, with which key,
    /// and the status the step leaves.
    /// </summary>
    [Serializable]
    public class DoneSignInfo
    {
        /// <summary>A signature by the owner of a parsed certificate.</summary>
        public DoneSignInfo(ref UAExtCertInfo certInfo, DocSignState signState)
        {
            SignState = signState;
            SignerName = certInfo.Name;
            PosName = certInfo.Title;
            Drfo = certInfo.DRFO;
            EDRPOU = certInfo.EDRPOU;
        }

        /// <summary>A signature by a key of the keys cache.</summary>
        public DoneSignInfo(CertSk certSk, DocSignState signState)
        {
            SignState = signState;
            CertSk = certSk;
            CertCode = certSk.CertCode;
            SignerName = certSk.SignerName;
            PosName = certSk.PosName;
            Drfo = certSk.CertDRFO;
            EDRPOU = certSk.CertEDRPOU;
        }

        /// <summary>A step done without a key (e.g. a response), leaving <paramref name="resultState"/>.</summary>
        public DoneSignInfo(DocSignState signState, DocSendStt resultState, CertSk certSk, string signerName, string comment)
        {
            SignState = signState;
            ResultState = resultState;
            CertSk = certSk;
            CertCode = certSk?.CertCode ?? 0;
            SignerName = signerName;
            Comment = comment;
        }

        public DocSignState SignState { get; }
        public DocSendStt ResultState { get; }
        public CertSk CertSk { get; }
        public long CertCode { get; }
        public string SignerName { get; }
        public string PosName { get; }
        public string Drfo { get; }
        public string EDRPOU { get; }
        public string Comment { get; }
        /// <summary>The last earlier signature that has a signer, for steps that have none of their own.</summary>
        public DoneSignInfo LastSignInfo { get; set; }

        public string GetSignerName()
        {
            return !string.IsNullOrEmpty(SignerName) ? SignerName : LastSignInfo?.GetSignerName();
        }

        /// <summary>The text the journal keeps for the signature: signer, tax number and comment.</summary>
        public override string ToString()
        {
            string text = GetSignerName() ?? string.Empty;
            if (!string.IsNullOrEmpty(Drfo))
                text += (text.Length > 0 ? " " : string.Empty) + "(" + Drfo + ")";
            if (!string.IsNullOrEmpty(Comment))
                text += (text.Length > 0 ? ": " : string.Empty) + Comment;
            return text;
        }
    }
}
