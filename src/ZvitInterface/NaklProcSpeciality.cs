namespace ZvitInterface
{
    /// <summary>
    /// Special processing of a tax invoice.
    /// </summary>
    public enum NaklProcSpeciality
    {
        None = 0,
        Attached = 1,
        Customs = 2,
        DFOperFlow = 3,
        Dimension = 4,
        InstrumentalPS = 5,
        NoPartnerPS = 6,
        OnlyAdd2 = 7,
        OnlyPrintedPS = 8,
        SENDER = 9,
        SendingWithDimension = 10,
        TaxNot = 11
    }
}
