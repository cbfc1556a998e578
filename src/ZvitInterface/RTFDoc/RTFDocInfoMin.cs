using System;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// A document of a print query: its identifiers, sender and the query's state.
    /// </summary>
    [Serializable]
    public class RTFDocInfoMin
    {
        public string CharCode { get; set; }
        public string DocName { get; set; }
        public string DocNum { get; set; }
        public DateTime? DocDate { get; set; }
        public string DocOutId { get; set; }
        public string GrpCode { get; set; }
        public string FirmEdrpou { get; set; }
        public string FirmName { get; set; }
        public bool IsNaklDoc { get; set; }
        public PrnQryStt PrnQryStt { get; set; }
        /// <summary>The state before this answer.</summary>
        public PrnQryStt PrevQryStt { get; set; }
        /// <summary>Time of the state, as the answer gives it.</summary>
        public DateTime? SttTim { get; set; }
        public bool Rejected { get; set; }
    }
}
