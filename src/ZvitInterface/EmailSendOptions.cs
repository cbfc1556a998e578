using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// An e-mail to send through the organisation's mail settings.
    /// </summary>
    [Serializable]
    public class EmailSendOptions
    {
        public long IdOrg { get; set; }
        public long UserId { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public bool IsHtml { get; set; }
        /// <summary>Attachments by file name and data.</summary>
        public List<(string, byte[])> Attachments { get; set; }
        public List<ZMailAttachFile> AttachFiles { get; set; }
    }
}
