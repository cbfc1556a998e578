namespace ZvitInterface
{
    /// <summary>
    /// How a template is reused in a session.
    /// </summary>
    public enum TmplReUsingSession
    {
        None = 0
    }
}
