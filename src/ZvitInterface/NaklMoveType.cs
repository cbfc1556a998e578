namespace ZvitInterface
{
    /// <summary>
    /// Direction of a tax invoice.
    /// </summary>
    public enum NaklMoveType
    {
        emtNone = 0,
        Export = 1,
        FirmDept = 2,
        FirmEdrpou = 3,
        Import = 4,
        Incoming = 5,
        Outcoming = 6
    }
}
