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
        /// <summary>The receive of government messages (Mailer.Receive), which RcvThProc reads as the mail's Popi3.</summary>
        FromGovernment = Popi3,
        /// <summary>The receive of partners' messages (Mailer.Receive), which RcvThProc reads as Postamt.</summary>
        FromPartners = Postamt,
        GOV = 1 << 8,
        /// <summary>ReceiveByMethod's receive of all but Pop3: the partners' way (Postamt).</summary>
        IMap = Postamt,
        Mail = 1 << 10,
        NotDecrypted = 1 << 11,
        Other = 1 << 12,
        PTN = 1 << 13,
        /// <summary>ReceiveByMethod's mail receive, which RcvThProc reads as Popi3.</summary>
        Pop3 = Popi3,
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
