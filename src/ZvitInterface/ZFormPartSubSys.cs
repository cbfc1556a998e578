/*
 * Lists the subsystems a form part can belong to, each with a fixed explicit number.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Subsystem a form part belongs to.
    /// </summary>
    public enum ZFormPartSubSys
    {
        None = 0,
        /// <summary>
        /// Undefined is -1, apart from None at 0, and no member takes 1, so casting 1 gives an
        /// unnamed value.
        /// </summary>
        Undefined = -1,
        Agreements = 2,
        Akcept = 3,
        /// <summary>
        /// All is an ordinary value of 4, not a combination, since the enum has no Flags attribute.
        /// </summary>
        All = 4,
        AutoFzGvu = 5,
        DOD2 = 6,
        Dm = 7,
        DocFlow = 8,
        ESR = 9,
        ETTN = 10,
        EXCISEINVOICEUPDATE = 11,
        EXCISEINVOICEWAYBILL = 12,
        FS_Fin = 13,
        InvNaklUpdExcise = 14,
        InvNaklUpdForm = 15,
        Invoice_IN = 16,
        MV = 17,
        NAKL = 18,
        NaklGovQry = 19,
        OperationalOutput = 20,
        PDI = 21,
        PN = 22,
        ParentRestrForms = 23,
        Payment = 24,
        RTFDocuments = 25,
        RTF_CorespondenceControl = 26,
        RTF_Payment = 27,
        RTF_PaymentRequest = 28,
        Refer = 29,
        SS_DOCFLOW_BUSNAKL = 30,
        SS_DOCFLOW_NG = 31,
        SS_DOCFLOW_RST = 32,
        SS_DOCFLOW_RST_QUERY = 33,
        SS_DOCSEND_KVT = 34,
        SS_DOCSEND_WASTE = 35,
        SubSystemDPA_SigTextAndImage = 36,
        ctxNAKL = 37,
        dpa = 38
    }
}
