namespace ZvitInterface
{
    /// <summary>
    /// State of a print query of a document (the document's print status).
    /// </summary>
    public enum PrnQryStt
    {
        None = 0,
        Delivered = 3,
        InProcess = 4,
        Sent = 8,
        WaitingForDoc = 9
    }
}
