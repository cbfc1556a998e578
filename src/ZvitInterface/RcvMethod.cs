namespace ZvitInterface
{
    /// <summary>
    /// Ways of receiving messages; combinable.
    /// </summary>
    [System.Flags]
    public enum RcvMethod
    {
        None = 0,
        Unknown = 1 << 0,
        BANK = 1 << 1,
        FOLDER = 1 << 3,
        FTP = 1 << 4,
        File = 1 << 5,
        FromGovernment = 1 << 6,
        FromPartners = 1 << 7,
        GOV = 1 << 8,
        IMap = 1 << 9,
        Mail = 1 << 10,
        NotDecrypted = 1 << 11,
        Other = 1 << 12,
        PTN = 1 << 13,
        Pop3 = 1 << 14,
        Popi3 = 1 << 15,
        Postamt = 1 << 16,
        /// <summary>The common receive: mail (Popi3) and the tax service's postamt.</summary>
        COMMON = Popi3 | Postamt,
        PrivateSpecialOpeningExpLike = 1 << 17,
        SmailAcrossSwined = 1 << 18,
        SpecOp = 1 << 19,
        UsedSpecialOpeningPortal = 1 << 20,
        WebGateProposal = 1 << 21
    }
}
