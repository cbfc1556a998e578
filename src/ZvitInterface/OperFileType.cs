namespace ZvitInterface
{
    /// <summary>
    /// Kind of an operation file. The journal's own kinds keep the numbers its readers select by: the document
    /// signed (0), a reply refusing it (2), a reply accepting it (3).
    /// </summary>
    public enum OperFileType
    {
        None = 0,
        Undefined = 1,
        Unknown = 19,
        CommentApprove = 20,
        DOC = 0,
        Document = 0,
        ExportToKazna = 6,
        Import = 7,
        KvtDelivered = 8,
        KvtStatus = 9,
        Mail = 10,
        MailFile = 11,
        NakDocVypysn = 12,
        Nakl = 13,
        OTHER = 14,
        OperFileNormal = 15,
        PDocRTF = 16,
        Packet = 17,
        QProc = 18,
        RTFRefuse = 2,
        RTFReply = 3,
        Receive = 21,
        Reply = 22,
        ReportOrAttachment = 23,
        ReservFile = 24,
        Rtf = 25,
        StdMsg = 26,
        TO_SERVER_FROM_FILE = 27,
        Xml = 28
    }
}
