using System;
using System.Collections.Generic;
using ZvitInterface.UniCrypt;

namespace ZvitInterface
{
    /// <summary>
    /// A tax invoice as it came in a packet: the signed document, its appendices and images, the
    /// receipts, the registration data and the fields the packet provided.
    /// </summary>
    [Serializable]
    public class NaklPacketData
    {
        public string GovFileName { get; set; }
        public byte[] DocSignData { get; set; }
        public string DocOutId { get; set; }
        public string GrpId { get; set; }
        public DocFlags Flags { get; set; }
        public DocSendStt Status { get; set; }
        public bool FromDPA { get; set; }
        public List<UAExtCertInfo> SignCertList { get; set; }
        public List<byte[]> Dod1Data { get; set; } = new List<byte[]>();
        public List<SignImageInfo> Images { get; set; } = new List<SignImageInfo>();
        public List<NaklKvtData> KvtData { get; set; } = new List<NaklKvtData>();
        public List<NaklField> ProvidedFields { get; set; } = new List<NaklField>();
        /// <summary>Fields of the document that the tax service's copy lacks, by name.</summary>
        public Dictionary<string, string> NotPresentedInGNAUFields { get; set; } = new Dictionary<string, string>();

        public string DocRegNum { get; set; }
        public DateTime? DocRegDate { get; set; }
        public bool HasRegBreakMessage { get; set; }
        public bool HasRegCancelMessage { get; set; }

        public bool? AutoSwitch { get; set; }
        public int AutoSwitchInterval { get; set; }
        public int AutoSwitchMsgType { get; set; }

        public byte[] XBRL { get; set; }
        public string XBRLfilename { get; set; }
        public List<byte[]> XBRLP7S { get; set; } = new List<byte[]>();
        public List<string> XBRLP7SCertInfo { get; set; } = new List<string>();
    }
}
