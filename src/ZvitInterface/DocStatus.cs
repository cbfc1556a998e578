/*
 * Lists the check statuses of a document, with values running without gaps from 0 to 13.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Check status of a document.
    /// </summary>
    public enum DocStatus
    {
        /// <summary>
        /// NotSet (0) is what an unset field holds.
        /// </summary>
        NotSet = 0,
        Unknown = 1,
        Blocked = 2,
        Checked = 3,
        Checking_Failed = 4,
        Error = 5,
        Exported = 6,
        Imported = 7,
        IncorrectData = 8,
        New = 9,
        Normal = 10,
        Right = 11,
        Signed = 12,
        Valid = 13
    }
}
