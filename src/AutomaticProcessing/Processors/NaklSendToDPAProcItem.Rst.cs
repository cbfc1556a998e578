using System;
using System.Collections.Generic;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitShared.AutomaticProcessing.Processors
{
    public partial class NaklSendToDPAProcItem
    {
        /// <summary>
        /// Selection of outgoing bookkeeping documents of the given kinds to register with the tax
        /// service, within the period of the settings (the end bound exclusive), oldest first.
        /// </summary>
        protected RTFDocRstParams CreateRstNaklParamsForRegistInDPA(List<SDoc> sDocTypes)
        {
            var prs = new RTFDocRstParams
            {
                UserID = _Ctx.IdUser,
                IDOrg = _Ctx.FirmCode,
                IncludeSignedOrRegisteredAdd2 = true,
                LogEnumName = LogEnumName,
                Route = RTFDocRoute.Outcoming,
                PartCode = RTFDocPart.Bookkeeping,
                DocTypeFilterList = sDocTypes,
                OrderByDate = true,
                OnlyWithDates = true
            };
            prs.DateBeg = _Sett.UseDateBeg && _Sett.RstStartDate > DateTime.MinValue ? _Sett.RstStartDate.Date : DateTime.MinValue.AddDays(1.0);
            if (_Sett.UseDateEnd)
                prs.DateEnd = _Sett.RstEndDate < DateTime.MaxValue.AddDays(-1.0) ? _Sett.RstEndDate.Date.AddDays(1.0) : DateTime.Today.AddDays(1.0);
            else
                prs.DateEnd = DateTime.MaxValue.AddDays(-1.0);
            return prs;
        }
    }
}
