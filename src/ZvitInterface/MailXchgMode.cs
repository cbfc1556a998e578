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
        DisketteDir = 4,
        DocSink = 5,
        ExchByFolder = 6,
        ExchByMail = 7,
        ExchgFolder = 8,
        FILE = 9,
        FolderBased = 10,
        MailByFolder = 11,
        WEB = 12,
        mxSendMail = 13,
        mxWriterFolder = 14
    }
}
