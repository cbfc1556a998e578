/*
 * Lists the statuses a primary document can have on the recipient side, each with an explicit
 * integer code from 0 through 25 without gaps.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Recipient-side status of a primary document.
    /// </summary>
    public enum RIStatus
    {
        /// <summary>
        /// Zero, so an unset or default RIStatus reads as Unknown; the explicit values keep every
        /// code fixed even if members are reordered.
        /// </summary>
        Unknown = 0,
        DFDenied = 1,
        Delivered = 2,
        InProcess = 3,
        LicenseAbsentSender = 4,
        LicenseOutdatedSender = 5,
        NSPP_NotSigned = 6,
        NonAcceptApplyUS = 7,
        NotAcceptedDPA = 8,
        NotDelivered = 9,
        NotSignedByAccount = 10,
        NotSignedByDirector = 11,
        NotSignedByEmployee = 12,
        NotSignedByResponsible = 13,
        NotSignedBySignature = 14,
        NotSignedByStamp = 15,
        NotSignedStampOrOther = 16,
        NotValidSert1 = 17,
        NotValidSert2 = 18,
        PreAccept = 19,
        ReceivedForFirstSign = 20,
        RecipientNotReady = 21,
        Returned = 22,
        SentForFirstSign = 23,
        SignedByCounterparty = 24,
        WaitingCounterpartySign = 25
    }
}
