using System;
using System.Collections.Generic;
using ZvitInterface.RTFDoc;

namespace ZvitInterface
{
    /// <summary>
    /// A reply to a document that still has to be signed and sent: the reply file, its status and
    /// signing position, and the sides of the document's route.
    /// </summary>
    [Serializable]
    public class UncompletedReply
    {
        public long CardCode { get; set; }
        public string FileName { get; set; }
        public byte[] Body { get; set; }
        public OperFileType FileType { get; set; }
        public DocSendStt SendStt { get; set; }
        public int SignNum { get; set; }
        public List<DocRouteSide> Sides { get; set; }
        public bool HasReplyError { get; set; }
        public string ErrorText { get; set; }
    }
}
