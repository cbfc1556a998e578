namespace ZvitInterface
{
    /// <summary>
    /// Kind of a reporting period (the PERTYPE of a card). None: the document has a date, not a period.
    /// </summary>
    public enum EPeriodType
    {
        None = -1,
        Month = 0,
        Quarter = 1,
        HalfYear = 2,
        NineMonths = 3,
        Year = 4
    }
}
