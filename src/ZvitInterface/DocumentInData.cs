using System;

namespace ZvitInterface
{
    /// <summary>
    /// A document handed to the tax service's postamt: the block, its id and the sender.
    /// </summary>
    [Serializable]
    public class DocumentInData
    {
        public string EDRPOU { get; set; }
        public int dept { get; set; }
        public string docId { get; set; }
        public string originalDocId { get; set; }
        public byte[] document { get; set; }
    }
}
