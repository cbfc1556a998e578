using System;

namespace ZvitInterface
{
    /// <summary>
    /// A receipt (kvitantsiya) for a tax invoice, as it came with the invoice's packet.
    /// </summary>
    [Serializable]
    public class NaklKvtData
    {
        public string FileName { get; set; }
        public byte[] Body { get; set; }
        public DocSendStt OperType { get; set; }
        public NaklStatus NaklStatus { get; set; }
        public ExchangeMsgWay ExchangeMsgWay { get; set; }
        public bool IsReturned { get; set; }
        public bool IsFinKvt { get; set; }
        public string Reason { get; set; }
    }
}
