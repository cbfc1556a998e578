namespace ZvitInterface
{
    /// <summary>
    /// State of a print query of a document (the document's print status).
    /// </summary>
    public enum PrnQryStt
    {
        None = 0,
        NONE = 1,
        NotDefined = 2,
        Delivered = 3,
        InProcess = 4,
        PrnQryStt_Delivered = 5,
        PrnQryStt_Inproc = 6,
        PrnQryStt_WaitForDoc = 7,
        Sent = 8,
        WaitingForDoc = 9
    }
}
