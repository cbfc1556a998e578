namespace ZvitInterface
{
    /// <summary>
    /// Kind of a document exchanged with the tax service.
    /// </summary>
    public enum DocumentType
    {
        Kvtns = 0
    }
}
