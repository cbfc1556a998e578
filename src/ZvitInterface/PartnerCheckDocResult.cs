/*
 * Lists the outcomes a check of a document's partner data can report, from agreement
 * (CheckAndEqual, Ok) through mismatches to blocked sending (AbortDocSending, SendRestricted).
 */
namespace ZvitInterface
{
    /// <summary>
    /// Result of checking partner data in a document.
    /// </summary>
    public enum PartnerCheckDocResult
    {
        /// <summary>
        /// Unknown is 0, the value of an unset field; Unkwnon (21) is a separate value, so the two
        /// never compare equal.
        /// </summary>
        Unknown = 0,
        AbortDocSending = 1,
        CheckAndEqual = 2,
        ContractorDataMismatch = 3,
        CorrectedInDocument = 4,
        DifferenceFound = 5,
        Different = 6,
        MarkAsMissCatRefBook = 7,
        MissMatchCompleted = 8,
        MissingCentralRefBookInfo = 9,
        NAShowing = 10,
        NoCheck = 11,
        NoRecord = 12,
        NotEquals = 13,
        Ok = 14,
        ResultFail = 15,
        ResultSucceed = 16,
        ResultWarning = 17,
        SendRestricted = 18,
        Successful = 19,
        SyncOK = 20,
        Unkwnon = 21,
        UpdateCompleted = 22,
        UpdateNotRequired = 23
    }
}
