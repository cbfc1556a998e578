namespace ZvitInterface
{
    /// <summary>
    /// Access to a published template.
    /// </summary>
    public enum RTFAccessType
    {
        ReadWriteUpdate = 0,
        ReadWriteUpdatePub = 1
    }
}
