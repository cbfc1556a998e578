/*
 * Holds a copy of a context's data as plain auto-properties so that a serialized instance can
 * cross application domains. Each abstract member of CtxBase is overridden with its own stored
 * value and no logic. The non-abstract members of CtxBase, such as IsLocal and NewSdoXchg, are
 * inherited and travel with the copy as well. Values are copied in, not linked, so later changes
 * to the source context do not show up in the copy.
 */
using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// A plain copy of a context's data that can cross application domains (see Ctx.GetBaseEdition).
    /// </summary>
    [Serializable]
    public class CrossDomainCtx : CtxBase
    {
        /// <summary>
        /// The list starts empty rather than null, so a freshly made copy can be enumerated at
        /// once. A setter can still put null in.
        /// </summary>
        public override List<long> ChildOrgCodes { get; set; } = new List<long>();
        public override string FirmEDRPOU { get; set; }
        public override string FirmDept { get; set; }
        public override string FirmName { get; set; }
        public override long FirmCode { get; set; }
        /// <summary>
        /// This is a separate list from ChildOrgCodes and has its own empty default.
        /// </summary>
        public override List<long> BundledOrgCodes { get; set; } = new List<long>();
        public override long MainOrg { get; set; }
        public override bool CanAlterEDK { get; set; }
        public override bool IsFirmJur { get; set; }
        public override bool IsNet { get; set; }
        public override string UserLogin { get; set; }
        public override long IdUser { get; set; }
        public override bool RcvRepsFromChild { get; set; }
        public override bool SendRepsToMain { get; set; }
        public override bool SendKvtToMain { get; set; }
        public override string CurDeptPdr { get; set; }
        public override string CurDeptPdrName { get; set; }
        public override string MainOrgXchgCert { get; set; }
        /// <summary>
        /// This is a reference to an object, so the object set here is serialized along with the
        /// copy and must itself be serializable for the copy to cross domains.
        /// </summary>
        public override SignCheckParams SignCheckParams { get; set; }
        public override bool DemoMode { get; set; }
        public override string DirINN { get; set; }
        public override string BuhINN { get; set; }
        /// <summary>
        /// Guid.Empty is what this holds until it is set.
        /// </summary>
        public override Guid BlockUserID { get; set; }
        public override bool InZvit { get; set; }
        public override bool UseOCSP_TSP { get; set; }
        public override bool UseGovTSP { get; set; }
        public override bool DelayedRefreshing { get; set; }
        /// <summary>
        /// These mail receiving flags are a snapshot taken at copy time. Setting NeedStopRcvMail
        /// here does not reach a receive running in the source context.
        /// </summary>
        public override bool InRcvMail { get; set; }
        public override bool InAutoRcvMail { get; set; }
        public override bool NeedStopRcvMail { get; set; }
        public override bool NeedStopAutoRcvMail { get; set; }
        public override PdfExportStatus PdfExportState { get; set; }
        public override bool EDKChecksEnabled { get; set; }
        public override bool OrgHistoryDataReceived { get; set; }
        public override bool StartRcvMail { get; set; }
        public override bool PrintDocRek { get; set; }
        public override bool UseShortCurrency { get; set; }
        public override bool PrintSignImages { get; set; }
        public override bool PrintStampImages { get; set; }
        public override bool ProcPtaxMessages { get; set; }
    }
}
