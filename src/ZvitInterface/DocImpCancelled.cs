/*
 * Enumerates the outcomes a document import can report, with values running without gaps from 0 to
 * 20.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Result of a document import.
    /// </summary>
    public enum DocImpCancelled
    {
        /// <summary>
        /// None (0) is also the value an unset field of this type holds, distinct from Ok (1).
        /// </summary>
        None = 0,
        Ok = 1,
        AnotherError = 2,
        Cancelled = 3,
        CannotDecipher = 4,
        CannotVerifySign = 5,
        DeletedMessage = 6,
        DocLockedForEdit = 7,
        Dublicate = 8,
        ErrorProcessingImage = 9,
        ErrorProcessingNestedItem = 10,
        FILE_IMPORT_OK = 11,
        FILE_WRONG_FIRM_CODE = 12,
        InvalidMail = 13,
        InvalidSDoc = 14,
        MaxCounterValuePassed = 15,
        NaklDE = 16,
        NoPaymentInvoice = 17,
        ProtocolAvail = 18,
        Replaced = 19,
        UnregisteredTemplate = 20
    }
}
