using System;

namespace ZvitInterface
{
    /// <summary>
    /// Recipient and id of a document sent through the tax service's postamt.
    /// </summary>
    [Serializable]
    public class DocPostamtRcvInfo
    {
        public string DocId { get; set; }
        public string Edrpou { get; set; }
        public string Dept { get; set; }
    }
}
