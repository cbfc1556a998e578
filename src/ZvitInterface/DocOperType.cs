namespace ZvitInterface
{
    /// <summary>
    /// Kind of an operation with a document.
    /// </summary>
    public enum DocOperType
    {
        RecieveDoc = 0
    }
}
