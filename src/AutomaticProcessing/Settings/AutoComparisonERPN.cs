/*
 * Exposes the settings of an automatic comparison item as typed properties over the base class's
 * value store, each keyed by a member of AutoComparERPNSett. Every getter falls back to a fixed
 * default when nothing is stored, and every setter writes through SetPropValue. Two values are
 * derived rather than stored directly. SendAgainIsSet combines the resend flag with its interval.
 * RstEndDate reads an unset date, or one in year 1, as DateTime.MaxValue, so an empty end date
 * leaves the range open.
 */
using System;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Settings
{
    public class AutoComparisonERPN : AutoProcItemSettBase
    {
        /// <summary>
        /// Passing typeof(AutoComparERPNSett) gives the base the enum type whose members key every
        /// property below.
        /// </summary>
        public AutoComparisonERPN(Ctx context) : base(typeof(AutoComparERPNSett), context) { }

        /// <summary>
        /// Reads as -1 when no address book id is stored.
        /// </summary>
        public Int64 GovAddrBookId { get { return GetLongValue(AutoComparERPNSett.GovAddrBookId) ?? -1; } set { SetPropValue(AutoComparERPNSett.GovAddrBookId, value); } }


        /// <summary>
        /// Request flags default to true, and counts default to 1, when unset.
        /// </summary>
        public bool SendReqForDate { get { return GetBoolValue(AutoComparERPNSett.SendReqForDate) ?? true; } set { SetPropValue(AutoComparERPNSett.SendReqForDate, value); } }

        /// <summary>
        /// The property name differs from its key: CntSendForDate is stored under
        /// AutoComparERPNSett.CntForDate.
        /// </summary>
        public int CntSendForDate { get { return GetIntValue(AutoComparERPNSett.CntForDate) ?? 1; } set { SetPropValue(AutoComparERPNSett.CntForDate, value); } }

        public bool SendReqForList { get { return GetBoolValue(AutoComparERPNSett.SendReqForList) ?? true; } set { SetPropValue(AutoComparERPNSett.SendReqForList, value); } }

        public int CntSendForList { get { return GetIntValue(AutoComparERPNSett.CntForList) ?? 1; } set { SetPropValue(AutoComparERPNSett.CntForList, value); } }


        public Boolean SendReqByAnsw { get { return GetBoolValue(AutoComparERPNSett.SendReqByAnsw) ?? true; } set { SetPropValue(AutoComparERPNSett.SendReqByAnsw, value); } }

        public Boolean SendReqSMKOR { get { return GetBoolValue(AutoComparERPNSett.SendReqSMKOR) ?? true; } set { SetPropValue(AutoComparERPNSett.SendReqSMKOR, value); } }



        /// <summary>
        /// Повторне відсилання з інтервалом
        /// </summary>
        public bool SendAgainReq { get { return GetBoolValue(AutoComparERPNSett.SendAgain) ?? false; } set { SetPropValue(AutoComparERPNSett.SendAgain, value); } }
        /// <summary>
        /// The resend interval defaults to 2 when unset. This file does not fix its unit.
        /// </summary>
        public int SendAgainTimeInterval { get { return GetIntValue(AutoComparERPNSett.TimeInterval) ?? 2; } set { SetPropValue(AutoComparERPNSett.TimeInterval, value); } }

        /// <summary>
        /// True only when resending is on and the interval is positive. For example, SendAgainReq
        /// true with an interval of 0 gives false.
        /// </summary>
        public bool SendAgainIsSet { get { return (SendAgainReq && SendAgainTimeInterval > 0) ? true : false; } }
        
        /// <summary>
        /// З дати
        /// </summary>
        public DateTime RstStartDate { get { return (GetDateTimeValue(AutoComparERPNSett.RstStartDate) ?? DateTime.MinValue); } set { SetPropValue(AutoComparERPNSett.RstStartDate, value); } }
        /// <summary>
        /// По дату
        /// </summary>
        public DateTime RstEndDate { get { DateTime? rv = GetDateTimeValue(AutoComparERPNSett.RstEndDate); return (rv != null ? (rv.Value.Year == 1) ? DateTime.MaxValue : rv.Value : DateTime.MaxValue); } set { SetPropValue(AutoComparERPNSett.RstEndDate, value); } }

        /// <summary>
        /// Like RstStartDate, an unset value reads as DateTime.MinValue, leaving the range open at
        /// the start. Unlike RstEndDate, there is no year-1 check.
        /// </summary>
        public DateTime RstStartDateSMKOR { get { return (GetDateTimeValue(AutoComparERPNSett.RstStartDateSMKOR) ?? DateTime.MinValue); } set { SetPropValue(AutoComparERPNSett.RstStartDateSMKOR, value); } }

        /// <summary>
        /// The start-date filter defaults to on, while UseDateEnd below defaults to off.
        /// </summary>
        public Boolean UseDateBeg { get { return GetBoolValue(AutoComparERPNSett.UseDateBeg) ?? true; } set { SetPropValue(AutoComparERPNSett.UseDateBeg, value); } }

        public Boolean UseDateEnd { get { return GetBoolValue(AutoComparERPNSett.UseDateEnd) ?? false; } set { SetPropValue(AutoComparERPNSett.UseDateEnd, value); } }
    }
}
