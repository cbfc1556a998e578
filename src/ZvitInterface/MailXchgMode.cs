namespace ZvitInterface
{
    /// <summary>
    /// Mail exchange mode of an organisation.
    /// </summary>
    public enum MailXchgMode
    {
        ByFolder = 0,
        ByFolders = 1,
        ByKonekt = 2,
        Direkt = 3,
        DisketteDir = FILE, // one kind: ReceiveCorrespondence sets FILE for folder exchange, ProcessReceivedByAutoProc and ReceiveCorProc read the folder on DisketteDir
        DocSink = FILE, // one kind: ProcRcvXchgFolder hands FOLDERIN's files on as DocSink, ProcessMessagesList reads them from the folder on FILE
        ExchByFolder = 6,
        ExchByMail = 7,
        ExchgFolder = FILE, // one kind: ProcessMessage hands its FILE mode to MailAnswTransport, which writes replies to FOLDEROUT on ExchgFolder
        FILE = 9,
        FolderBased = FILE, // one kind: ProcessMessage, handed FILE by ProcessMessagesList and ReceiveCorProc, takes messages off FOLDERIN on FolderBased
        MailByFolder = ExchByFolder, // one kind: SendContext sets ExchByFolder from USEFOLDERS, SendBlock writes to FOLDEROUT on MailByFolder
        WEB = 12,
        mxSendMail = 13,
        mxWriterFolder = 14
    }
}
