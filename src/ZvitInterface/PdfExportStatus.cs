namespace ZvitInterface
{
    /// <summary>
    /// State of the background PDF export of a context.
    /// </summary>
    public enum PdfExportStatus
    {
        NoRun = 0,
        Complete = 1,
        Errors = 2,
        Exporting = 3
    }
}
