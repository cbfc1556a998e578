namespace ZvitInterface
{
    /// <summary>
    /// Result of checking a PDF export before it runs.
    /// </summary>
    public enum PdfExportChkResult
    {
        OK = 0,
        ErrorPath = 1,
        LimitExceeded = 2,
        NoData = 3
    }
}
