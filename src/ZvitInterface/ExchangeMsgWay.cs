/*
 * Lists the ways a message can be exchanged, with values running without gaps from 0 to 21.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Way a message was exchanged.
    /// </summary>
    public enum ExchangeMsgWay
    {
        /// <summary>
        /// None (0) is what an unset field holds; NULL is a separate member with the value 1.
        /// </summary>
        None = 0,
        NULL = 1,
        Backgroung = 2,
        DisketteDir = 3,
        EDI = 4,
        Email = 5,
        FTP = 6,
        Mail = 7,
        MailPTN = 8,
        Popi3 = 9,
        Postamt = 10,
        Postamt_Error = 11,
        SDO = 12,
        TRANSPORT_EXCH = 13,
        Unspecified = 14,
        UsualMessage = 15,
        WayDirect = 16,
        WayMoveFolderMail = 17,
        WayPostamt = 18,
        WayThroughNetwork = 19,
        WebGate = 20,
        emwAnyFolder = 21
    }
}
