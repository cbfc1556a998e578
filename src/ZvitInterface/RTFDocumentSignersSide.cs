namespace ZvitInterface
{
    /// <summary>
    /// Side of the signers of an RTF document.
    /// </summary>
    public enum RTFDocumentSignersSide
    {
        NORMAL = 0,
        Derived = 1,
        ZVIT = 2,
        IN_SIDE = 3,
        Internal = 4,
        Lhs = 5,
        Main = 6,
        Management = 7,
        MySide = 8,
        OUT_SIDE = 9,
        Recipient = 10,
        Rhs = 11,
        Sender = 12,
        cLeft = 14,
        cRight = 15,
        External = 16
    }
}
