namespace ZvitInterface
{
    /// <summary>
    /// How a document is exported to PDF (the PDFEXPPRM of its card).
    /// </summary>
    public enum PdfExportState
    {
        Begin = 0,
        ExportMultyCopy = 1,
        ExportWithKvt = 2
    }
}
