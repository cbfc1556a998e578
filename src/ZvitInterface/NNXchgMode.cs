namespace ZvitInterface
{
    /// <summary>
    /// How a tax invoice continues its exchange.
    /// </summary>
    public enum NNXchgMode
    {
        Default = 0,
        NNContinuationFD = 1,
        NNContinuationKM = 2,
        xfmByUser = 3
    }
}
