namespace ZvitInterface
{
    /// <summary>
    /// How tax invoices are checked for duplicates.
    /// </summary>
    public enum NaklCheckDuplicateOptions
    {
        None = 0,
        CheckStrict = 1,
        ForAll = 2,
        NoCheck = 3
    }
}
