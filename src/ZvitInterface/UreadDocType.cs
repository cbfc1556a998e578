namespace ZvitInterface
{
    /// <summary>
    /// Kind of an unread document.
    /// </summary>
    public enum UreadDocType
    {
        Book = 0,
        CustomMailFilter = 1,
        Doc = 2,
        Document = 3,
        FromMail = 4,
        In = 5,
        ToComment = 6,
        utDBF = 7
    }
}
