using System;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// The little an export needs of a primary document: card, form, kind and who sent it.
    /// </summary>
    [Serializable]
    public class PrimaryDocInfoMin
    {
        public long CardCode { get; set; }
        public long FormCode { get; set; }
        public PrimaryDocKind ExpKind { get; set; }
        public MailAddrType DocSender { get; set; }
    }
}
