namespace ZvitInterface
{
    /// <summary>
    /// Why updating a partner from the reference book failed.
    /// </summary>
    public enum RefBookUpdateError
    {
        None = 0,
        CantLoadCertif = 1,
        CantResolveId = 2,
        DocFlowCheckFailed = 3,
        DocFlowDenied = 4,
        NoPartnerData = 5,
        NoRelation = 6,
        RefBookPartnerProblem = 7,
        RefBookRegionProblem = 8
    }
}
