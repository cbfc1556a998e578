namespace ZvitInterface
{
    /// <summary>
    /// Operations allowed on a document.
    /// </summary>
    public enum EnableOperations
    {
        None = 0
    }
}
