namespace ZvitInterface
{
    /// <summary>
    /// State of sending a document as PDF by mail (a document never marked has 0, neither of them).
    /// </summary>
    public enum PdfSendStt
    {
        PdfMailWaitForSend = 1,
        PdfMailSent = 2
    }
}
