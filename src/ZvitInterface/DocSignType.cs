namespace ZvitInterface
{
    /// <summary>
    /// Kind of a signing action.
    /// </summary>
    public enum DocSignType
    {
        Sign = 0
    }
}
