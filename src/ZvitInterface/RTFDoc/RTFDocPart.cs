namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// Parts and steps of creating an RTF document; combinable.
    /// </summary>
    [System.Flags]
    public enum RTFDocPart
    {
        BankStatement = 1 << 0,
        Bookkeeping = 1 << 1,
        CHECKFILLED = 1 << 2,
        CREATERCVER = 1 << 3,
        Part01 = 1 << 4,
        SETVALUES = 1 << 5,
        SheetsByAppendixes_Appendix = 1 << 6
    }
}
