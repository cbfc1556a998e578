namespace ZvitInterface
{
    /// <summary>
    /// State of sending a document as PDF by mail.
    /// </summary>
    public enum PdfSendStt
    {
        PdfMailSent = 0,
        PdfMailWaitForSend = 1
    }
}
