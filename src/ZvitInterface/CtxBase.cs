using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// What every context of an organisation and user offers: the organisation's and user's data, the
    /// organisation's exchange settings and the state of mail receiving and export.
    /// </summary>
    [Serializable]
    public abstract class CtxBase
    {
        public abstract List<long> ChildOrgCodes { get; set; }
        public abstract string FirmEDRPOU { get; set; }
        public abstract string FirmDept { get; set; }
        public abstract string FirmName { get; set; }
        public abstract long FirmCode { get; set; }
        public abstract List<long> BundledOrgCodes { get; set; }
        public abstract long MainOrg { get; set; }
        public abstract bool CanAlterEDK { get; set; }
        public abstract bool IsFirmJur { get; set; }
        public abstract bool IsNet { get; set; }
        public abstract string UserLogin { get; set; }
        public abstract long IdUser { get; set; }
        public abstract bool RcvRepsFromChild { get; set; }
        public abstract bool SendRepsToMain { get; set; }
        public abstract bool SendKvtToMain { get; set; }
        public abstract string CurDeptPdr { get; set; }
        public abstract string CurDeptPdrName { get; set; }
        public abstract string MainOrgXchgCert { get; set; }
        public abstract SignCheckParams SignCheckParams { get; set; }
        public abstract bool DemoMode { get; set; }
        public abstract string DirINN { get; set; }
        public abstract string BuhINN { get; set; }
        public abstract Guid BlockUserID { get; set; }
        public abstract bool InZvit { get; set; }
        public abstract bool UseOCSP_TSP { get; set; }
        public abstract bool UseGovTSP { get; set; }
        public abstract bool DelayedRefreshing { get; set; }
        public abstract bool InRcvMail { get; set; }
        public abstract bool InAutoRcvMail { get; set; }
        public abstract bool NeedStopRcvMail { get; set; }
        public abstract bool NeedStopAutoRcvMail { get; set; }
        public abstract PdfExportStatus PdfExportState { get; set; }
        public abstract bool EDKChecksEnabled { get; set; }
        public abstract bool OrgHistoryDataReceived { get; set; }
        public abstract bool StartRcvMail { get; set; }
        public abstract bool PrintDocRek { get; set; }
        public abstract bool UseShortCurrency { get; set; }
        public abstract bool PrintSignImages { get; set; }
        public abstract bool PrintStampImages { get; set; }
        public abstract bool ProcPtaxMessages { get; set; }

        public virtual bool FillSignerInfo { get; set; }
        public virtual bool ShowSignersInQR { get; set; }
        public virtual bool PrintNamePartner { get; set; }

        /// <summary>The services run in this process (no application server).</summary>
        public bool IsLocal { get; set; }

        /// <summary>The organisation exchanges with the special operator by the new protocol (document versions).</summary>
        public bool NewSdoXchg { get; set; }

        /// <summary>Signing by a link to the document is allowed.</summary>
        public bool SignHRefEnabled { get; set; }

        /// <summary>Mail is being received by automatic processing.</summary>
        public bool AutoProcMailReceiving { get; set; }

        /// <summary>When the friend-or-foe check of the route is due next (as the unit data service keeps it).</summary>
        public string UnitData_NextCheckTime { get; set; }
    }
}
