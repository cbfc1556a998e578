namespace ZvitInterface
{
    /// <summary>
    /// Whether a document ignores its route.
    /// </summary>
    public enum IgnoreRouteType
    {
        None = 0,
        Ignore = 1,
        KMtoFD = 2
    }
}
