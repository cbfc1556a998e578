namespace ZvitInterface
{
    /// <summary>
    /// Errors of the signing server.
    /// </summary>
    public enum DocSignServerErrors
    {
        DataExtractError = 0
    }
}
