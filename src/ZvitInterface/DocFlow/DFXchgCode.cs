namespace ZvitInterface.DocFlow
{
    /// <summary>
    /// Exchange code of a document in the document flow.
    /// </summary>
    public enum DFXchgCode
    {
        None = 0,
        NotDefined = 1,
        AbsenceLicExtendedBySupplement = 2,
        DFSignedByDate = 3,
        ERPN = 4,
        KDP = 5,
        Mail = 6,
        Map_EXCHJR = 7,
        NoXchg = 8,
        Null = 9,
        Recv = 10,
        Send = 11,
        SendAndRet = 12,
        Single = 13,
        TIC = 14,
        Unique = 15,
        VDDpaDocFlow = 16,
        dfDPA = 17,
        dfNAKL = 18,
        dfNNDoc = 19
    }
}
