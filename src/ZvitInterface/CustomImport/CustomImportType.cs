namespace ZvitInterface.CustomImport
{
    /// <summary>
    /// Kind of a file of an outside accounting system to import.
    /// </summary>
    public enum CustomImportType
    {
        PelvitixSwkdImport = 0,
        Quavilor2_Bill = 1,
        Quavilor3_InvoiceNote = 2,
        Quavilor4_PriceUp_Protocol = 3,
        Quavilor5_PriceDown_Protocol = 4,
        QuavilorInvoice = 6,
        QuavilorMaterial = 7,
        QuavilorPartner = 8,
        QuavilorProcotol = 9,
        WintastyItems = 11,
        WintastyPrice = 12,
        WintastySupply = 13
    }
}
