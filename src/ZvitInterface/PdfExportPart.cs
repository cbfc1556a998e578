namespace ZvitInterface
{
    /// <summary>
    /// Part of a document to export to PDF (the DOCPART of an export row).
    /// </summary>
    public enum PdfExportPart
    {
        None = 0,
        DocAndAppendix = 1,
        EUInvoice = 2,
        InvoiceForm = 3,
        MessageCreate = 4,
        PrimaryDocument = 5,
        Supplement = 6,
        WorkDocument = 7
    }
}
