namespace ZvitInterface
{
    /// <summary>
    /// Kind of a document register selection.
    /// </summary>
    public enum DocRstTypes
    {
        DocPrimaryWithFiles = 0
    }
}
