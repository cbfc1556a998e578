using System;

namespace ZvitInterface
{
    /// <summary>
    /// A document of the registration-limit reporting: its card, form, account and sending state.
    /// </summary>
    [Serializable]
    public class RegLimDocItem
    {
        public long CardCode { get; set; }
        public long FormCode { get; set; }
        /// <summary>Account number the document is about.</summary>
        public string Accnum { get; set; }
        /// <summary>The document is about the registration limit itself.</summary>
        public bool RegLim { get; set; }
        /// <summary>The document has to be created.</summary>
        public bool ForCreate { get; set; }
        public DocSendStt SendStt { get; set; }
        public DateTime? SndDate { get; set; }
        public bool Answered { get; set; }
    }
}
