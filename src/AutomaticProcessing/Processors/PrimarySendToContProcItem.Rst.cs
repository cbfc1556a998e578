using System;
using ZvitInterface.RTFDoc;

namespace ZvitShared.AutomaticProcessing.Processors
{
  public partial class PrimarySendToContProcItem
  {
    /// <summary>
    /// Selection of outgoing tax invoices and adjustments to send to the counterparties, within
    /// the period of the settings (the end bound exclusive), oldest first. The caller sets the
    /// document kinds.
    /// </summary>
    protected RTFDocRstParams CreateRstNaklParamsForContractor()
    {
      RTFDocRstParams prs = CreatePrimaryRstParamsForContractor();
      prs.PartCode = RTFDocPart.Bookkeeping;
      prs.IncludeSignedOrRegisteredAdd2 = true;
      return prs;
    }

    /// <summary>
    /// Selection of outgoing primary documents of any part to send to the counterparties, within
    /// the period of the settings (the end bound exclusive), oldest first.
    /// </summary>
    protected RTFDocRstParams CreatePrimaryRstParamsForContractor()
    {
      var prs = new RTFDocRstParams
      {
        UserID = _Ctx.IdUser,
        IDOrg = _Ctx.FirmCode,
        LogEnumName = LogEnumName,
        Route = RTFDocRoute.Outcoming,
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
