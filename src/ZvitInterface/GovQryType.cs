namespace ZvitInterface
{
    /// <summary>
    /// Kind of a query to a government register.
    /// </summary>
    public enum GovQryType
    {
        Request = 0,
        eReestrPublicAccess = 1
    }
}
