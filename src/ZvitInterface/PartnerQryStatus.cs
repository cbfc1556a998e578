namespace ZvitInterface
{
    /// <summary>
    /// State of the query of a partner in the register.
    /// </summary>
    public enum PartnerQryStatus
    {
        Ok = 0,
        NotFoundInRegistry = 1,
        UnsufficientData = 2
    }
}
