/*
 * Lists the kinds of document movement; two names are aliases that share the value of another
 * member.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Direction / kind of a document movement.
    /// </summary>
    public enum DocMoveType
    {
        None = 0,
        Input = 1,
        Output = 2,
        Download = 3,
        ExchangeFile = 4,
        FormPacket = 5,
        InOutgoing = 6,
        Income = 7,
        Incoming = 8,
        Main = 10,
        /// <summary>
        /// MoveInner equals Main (10), so ToString on that value may give either name.
        /// </summary>
        MoveInner = Main,
        /// <summary>
        /// MoveOut equals FormPacket (5).
        /// </summary>
        MoveOut = FormPacket,
        Notify = 13,
        Outcome = 14,
        Outgoing = 15,
        RTFVer2 = 17,
        TrueDoc = 18,
        Upload = 19,
        Undefined = 20,
        Create = 21
    }
}
