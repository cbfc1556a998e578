namespace ZvitInterface
{
    /// <summary>
    /// Purpose of a message of the central executive bodies' exchange system.
    /// </summary>
    public enum SEVOVV_PurpType
    {
        Unknown = 0,
        Documentation = 1
    }
}
