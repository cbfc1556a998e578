/*
 * Sends documents to counterparties as a background automatic-processing job. Run builds a list of
 * send methods from the configured document types and calls each one in turn. The tax-invoice path
 * (ПН/РК/АН/РК(АН)) and the other-primary path follow the same steps: select documents, check
 * partners and locks, split them round-robin across worker threads, and let every thread filter
 * its share. The threads then wait on a shared handle until the coordinator has logged the total,
 * send, and finally the method calls itself again to pick up newly eligible documents. Counters,
 * the re-run guard fields and the licence dictionary are shared by all threads of one pass.
 * ProcessSendResponses always runs last and sends pending answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Text;
using System.Windows;
using ZvitData;
using ZvitInterface;
using RTFDoc = ZvitInterface.RTFDoc;
using ZvitInterface.DocFlow;
using ZvitInterface.RTFDoc;
using ZvitShared.Resource;
using ZvitShared.Mechanics;
using ZvitShared.MailFiltering;
using static ZvitShared.Mechanics.Mailer;
using ZvitShared.Mechanics.AutomaticProcessing.Services;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitDocFlowInterface.Rst;
using DMF.Config;

namespace ZvitShared.AutomaticProcessing.Processors
{
  /// <summary>Обробник фонового процесу - Автовідправка контрагенту</summary>
  public partial class PrimarySendToContProcItem : IAutoProcItem
  {
    /// <summary>
    /// Suffix added to the success message in ProcessSendNaklToContractorThr when the partner check
    /// result on the first data row is ContractorDataMismatch.
    /// </summary>
    public const string DOC_SENT_EDK_MISMATCH = "; дані контрагента у документі відрізняються від відповідних даних Єдиного довідника контрагентів";

    /// <summary>
    /// Opening of every per-document journal message: {0} is the document code plus name and {1} is
    /// the period name from PeriodInfo.GetPeriodAnsiName. Callers append the outcome text directly
    /// after the trailing space.
    /// </summary>
    private static readonly string _BaseTextTemplate = "Документ {0} з періоду {1} ";
    private static readonly string NAKL_SEND_START = "Розпочато процедуру по відправці ПН/РК/АН/РК(АН) контрагенту";
    private static readonly string RTF_SEND_START  = "Розпочато процедуру по відправці первинних документів контрагенту";
    private static readonly string NAKLS_ALL        = "Загальна кількість ПН/РК/АН/РК(АН), які підлягають відправці контрагенту - {0}";
    private static readonly string NAKLS_SENT_ALL   = "Загальна кількість ПН/РК/АН/РК(АН), які відправлено контрагенту - {0}";
    private static readonly string RTF_ALL          = "Загальна кількість первинних документів, які підлягають відправці контрагенту - {0}";
    private static readonly string RTF_SENT_ALL     = "Загальна кількість первинних документів, які відправлено контрагенту - {0}";

    /// <summary>
    /// Trace categories passed to Logger.LogTrace, one for each of the two primary-send methods and
    /// one for the tax-invoice worker thread, so their trace lines can be told apart.
    /// </summary>
    private const string AutoSendPrimaryCo = "Авто відправка первинних: ProcessSendPrimaryToContractor";
    private const string AutoSendPrimaryTh = "Авто відправка первинних: ProcessSendPrimaryToContractorThr";
    private const string AutoSendPrimaryPN = "Авто відправка ПН контрагенту: ProcessSendNaklToContractorThr";

    /// <summary>
    /// Journal category passed as an int to every AddRejectedDoc call. It is also handed to
    /// PartnerChecker through the LogEnumName property, so assigning that property changes both.
    /// </summary>
    private LogEnum _LogEnumName = LogEnum.AutoSndContractor;
    private AutoSendToContSett _Sett;
    private Type _MonitorType;
    private Ctx _Ctx;
    /// <summary>
    /// Status-group navigator that PreStartAndGatherSignNeeds walks to decide whether only the
    /// stamp key can be used.
    /// </summary>
    private NaklStatusNav SttNav = new NaklStatusNav(false);
    //Перелік дат до яких контрагенти з перелікої мають діючі ліцензії
    private Dictionary<string, DateTime> _PartnLicDates = new Dictionary<string, DateTime>();

    /// <summary>
    /// Shared run counters. Run zeroes them before each send method. Worker threads change
    /// _Processed and _SentDocCnt only through Interlocked.Increment. _AllDocCnt is the progress
    /// maximum and is raised whenever _AllDocsSelected, which accumulates over recursive passes,
    /// grows past it.
    /// </summary>
    private int _AllDocCnt;
    private int _AllDocsSelected;
    private int _SentDocCnt;
    private int _Processed;

    //Ознаки для ручного повторного запуску, щоб повторно не запускати відправку, якщо це не потрібно
    private long _FirstCardCodeNakl;
    /// <summary>
    /// With the matching First* fields, these hold the size and the first and last card codes of
    /// the batch last handed to threads. A recursive pass that selects the same count with the same
    /// first and last codes stops instead of resending. The Nakl and Primary sets are kept separate
    /// because the two send methods recurse independently.
    /// </summary>
    private long _LastCardCodeNakl;
    private long _DocsCountNakl;
    private long _FirstCardCodePrimary;
    private long _LastCardCodePrimary;
    private long _DocsCountPrimary;

    /// <summary>
    /// Field list for GetRDCardFieldsData, used to read each primary document's side-sign value.
    /// Because SIDESIGN is a const, it already has its value here even though it is declared on the
    /// next line.
    /// </summary>
    private string[] ArrSideSign = new string[] { SIDESIGN };
    private const string SIDESIGN = "SIDESIGN";

    #region Події

    /// <summary>
    /// Signature shared by all send methods in SendMethods. topCall is true for the call from Run
    /// and false for the recursive re-runs, which skip the start and total journal entries and
    /// apply the unchanged-batch guard.
    /// </summary>
    private delegate void ProcessSendEventHandler(ProcStopImmediatelyEventHandler stopImmediately, bool topCall);

    private void OnStatusEventInternal(object sender, AutoProcessLoggerEventArgs args)
    {
    }

    /// <summary>Log Event Handler</summary>
    public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;

    /// <summary>Status Event Handler</summary>
    public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;

    public event EventHandler<ProgressEventArgs> ProgressEvent;

    /// <summary>
    /// Interface overload that ignores the raising item and forwards the args, so log entries from
    /// helpers such as PartnerChecker are raised with this instance as sender.
    /// </summary>
    public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
      this.OnSaveLogEvent(args);
    }

    /// <summary>Save Log Event Invoker</summary>
    /// <param name="args">Log event data</param>
    public void OnSaveLogEvent(AutoProcessLoggerEventArgs args)
    {
      // Null args are dropped silently. Subscribers are invoked synchronously, so with several
      // worker threads running, handlers may be called from several threads at once.
      if (args == null) return;
      if (LoggerEvent != null)
      {
        this.LoggerEvent(this, args);
      }
    }

    /// <summary>Status Event Invoker</summary>
    /// <param name="procItem">Raiser of event</param>
    /// <param name="args">Status event data</param>
    public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
      // Both the raiser and the args must be present. Unlike the log event, the status event
      // passes procItem rather than this as sender.
      if ((procItem == null) || (args == null)) return;
      if (StatusEvent != null)
      {
        this.StatusEvent(procItem, args);
      }
    }

    #endregion //Події

    #region IAutoProcItem

    /// <summary>
    /// Must run before Run or PreStart, which read _Ctx and _Sett. A settings object of any other
    /// type than AutoSendToContSett makes the cast throw InvalidCastException.
    /// </summary>
    public void InitAfterCreate(
      Type monitorType,
      AutoProcItemSettBase sett,
      Ctx context)
    {
      _MonitorType = monitorType;
      _Sett = (AutoSendToContSett)sett;
      _Ctx = context;
    }

    private event EventHandler<AutoProcessLoggerEventArgs> _StatusEventInt;

    /// <summary>
    /// Key copies passed to the remote send services. They are built in Run only when services are
    /// not embedded, and a service receives them only when the keys are not already uploaded for
    /// the firm.
    /// </summary>
    private List<SendingKey> _Keys;
    /// <summary>
    /// True when sending runs in-process. The precedence is IsEmbeddedFB, or OnlyLocal together
    /// with IsClient, or IsLocalAutoProc, and it decides between constructing service classes
    /// directly and getting them from the service pool.
    /// </summary>
    private bool _EmbedServices;

    /// <summary>Виконання процедури автоматичної обробки</summary>
    public void Run(
      ProcStopImmediatelyEventHandler stopImmediately,
      ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
    {
      // && binds tighter than ||, so OnlyLocal without IsClient does not enable embedding unless
      // one of the other two flags is set.
      _EmbedServices = ObjHelper.GetGlobalConfig.IsEmbeddedFB || DMFEnvironment.CurrEnvironment.Provider.OnlyLocal && DMFEnvironment.IsClient || Ctx.IsLocalAutoProc;
      if (_EmbedServices)
      {
        // In embedded mode the services run inside this process, so the detached context for the
        // firm and user gets this context's key cache instead of a _Keys list being built.
        var curCtdAcc = ZvitShared.Helpers.CtxDetached.GetInstance(_Ctx.FirmCode, _Ctx.IdUser, _Ctx.UseOCSP_TSP, _Ctx.UseGovTSP, _Ctx.PrintDocRek, _Ctx);
        curCtdAcc.KeysCache.Put(_Ctx.KeysCache.ToList());
      }
      else
      {
        // Copies appointment, serial, key body, token, password and certificate code from every
        // cached certificate. Remote services receive this list when they have no uploaded keys.
        _Keys = new List<SendingKey>();
        foreach (CertSk sk in _Ctx.KeysCache)
        {
          _Keys.Add(new SendingKey()
          {
            Appointment = sk.CertAppointment,
            Serial = sk.Serial,
            SkBody = sk.Sk,
            Token = sk.Token,
            SkPwd = sk.Pwd,
            Code = sk.CertCode,
          });
        }
      }

      _StatusEventInt = new EventHandler<AutoProcessLoggerEventArgs>(OnStatusEventInternal);

      // Raises a progress event with default arguments before any send method runs.
      if (ProgressEvent != null)
      {
        ProgressEvent(null, new ProgressEventArgs());
      }

      // Methods run in list order. The stop callback is checked only between methods, and inside
      // each method at its own checkpoints.
      foreach (ProcessSendEventHandler sendMethod in SendMethods)
      {
        if (stopImmediately(this)) return;

        // Counters are zeroed per method, so the totals and progress logged by each method cover
        // only its own documents.
        _AllDocCnt = 0;
        _AllDocsSelected = 0;
        _SentDocCnt = 0;
        _Processed = 0;

        // The top-level call; the method itself recurses with topCall false until nothing new is
        // selected.
        sendMethod(stopImmediately, true);

      }
    }

    /// <summary>
    /// Builds the ordered list of send methods. Each method is added once, at the position where
    /// the first matching document type appears. For example, settings [Add2, some non-tax type]
    /// give sendNakl then sendPrimary.
    /// </summary>
    protected virtual ArrayList SendMethods
    {
      get
      {
        ArrayList retVal = new ArrayList();
        List<SDoc> typeList = _Sett.DocTypesList;
        // An empty setting falls back to the document types from DefaultDocTypes.
        if (typeList.Count == 0)
        {
          typeList = DefaultDocTypes;
        }
        ProcessSendEventHandler sendNakl = this.ProcessSendNaklToContractor;
        ProcessSendEventHandler sendPrimary = this.ProcessSendPrimaryToContractor;

        // Reached only when the default list is empty too, in which case both document paths are
        // scheduled.
        if (typeList.Count == 0)
        {
          retVal.Add(sendNakl);
          retVal.Add(sendPrimary);
        }
        else
        {
          // The ten SDoc values tested here are the tax-invoice family that
          // ProcessSendNaklToContractor handles. ProcessSendPrimaryToContractor excludes exactly
          // the same ten.
          foreach (SDoc item in typeList)
          {
            if ((item == SDoc.Nalog_Nakl || item == SDoc.Nalog_NaklKVT || item == SDoc.Add2 || item == SDoc.Add2KVT ||
              item == SDoc.Add2Exc || item == SDoc.Add2ExcKVT || item == SDoc.KVTAdd2Exc || item == SDoc.KVTAdd2ExcKVT ||
              item == SDoc.NaklCap || item == SDoc.NaklCapKVT) && !retVal.Contains(sendNakl))
            {
              retVal.Add(sendNakl);
            }
            else
            {
              if (!retVal.Contains(sendPrimary))
              {
                retVal.Add(sendPrimary);
              }
            }
          }
        }

        // Завжди використовується
        retVal.Add(new ProcessSendEventHandler(this.ProcessSendResponses));

        return retVal;
      }

    }

    /// <summary>
    /// For each document with an unfinished answer in the configured period, sends the reply
    /// through the tax-invoice mail filter or through RtfRpl, chosen by the NAKL column. Each
    /// outcome is journalled, and the stop callback is checked after every row.
    /// </summary>
    private void ProcessSendResponses(
  ProcStopImmediatelyEventHandler stopImmediately, bool topCall)
    {
      RTFDoc.IRTFs rtfDocInst = ObjHelper.GetRTFs;
      // When the configured start and end dates are equal, the end is moved one day later so the
      // query gets a one-day range instead of a zero-length one.
      DataTable tbl = rtfDocInst.GetDocumentsWithUncompletedAnswers(_Ctx.FirmCode, _Sett.RstStartDate, _Sett.RstEndDate == _Sett.RstStartDate ? _Sett.RstEndDate.AddDays(1) : _Sett.RstEndDate);
      foreach (DataRow cr in tbl.Rows)
      {
        // The NAKL, CARDCODE and IMPORTED columns arrive as numbers. A flag counts as set only
        // when it equals 1.
        bool isNakl = Convert.ToInt16(cr["NAKL"]) == 1; 
        long cardCode = Convert.ToInt64(cr["CARDCODE"]);
        bool isImported = Convert.ToInt16(cr["IMPORTED"]) == 1;
        //Визначити, який тип документу відправляється
        //Розділення не по NaklRK,Rk,Nakl, так як потрібно мати можливість використати зворотну відповідь 
        bool sended = false;
        RTFDoc.SendProto sendLog = new RTFDoc.SendProto();
        // Tax-invoice replies go through NaklMailFilter.SendRPL for a single card code. The
        // imported flag and sendLog are passed through, so failure messages can be read from
        // sendLog afterwards.
        if (isNakl)
        {
          sended = MailFiltering.Filters.NaklMailFilter.SendRPL(_Ctx, null, new List<long> { cardCode },
          isImported, " ", null,
          true, sendLog,
          true, null, true,
          false, null, false, null, null, false, null, false);
        }
        else
        {
          // Other documents use RtfRpl. The imported flag picks the send state, Imported or
          // Imported_Wait; the per-document results are not used here.
          RtfRpl rtfRpl = new RtfRpl(_Ctx);
          Dictionary<long, Mailer.SendResult> results;
          sended = rtfRpl.SendRTFRpl(new List<long> { cardCode }, isImported ? DocSendStt.Imported : DocSendStt.Imported_Wait, " ", true, sendLog, out results, true, true, false, true);
        }
        // On success, a cancellation document gets its initial status restored from the
        // cancellation, using the same imported or waiting state, before the journal entry is
        // written.
        if (sended)
        {
          IRTFs rtf = ObjHelper.GetRtfDoc;
          if (rtf.GetSDocType(cardCode) == SDoc.DocCancelation)
          {
            rtf.SetInitialDocStatusFromCancelationDoc(cardCode, isImported ? DocSendStt.Imported : DocSendStt.Imported_Wait, _Ctx.FirmCode, _Ctx.UserLogin, null, null);
          }

          //Журналируем сообщение
          var args = new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, string.Format("Відправлено відповідь за документом «{0}»", ObjHelper.GetRTFs.GetDocName(cardCode)));
          OnSaveLogEvent(args);
        }
        else
        {
          // A failed send is journalled only when sendLog has an entry, and only the first entry's
          // message is reported. A failure without entries leaves no journal record.
          if (sendLog.Count > 0)
          {
            //Журналируем сообщение об ошибке
            var args = new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, string.Format("Відповідь за документом «{0}» не було відправлено. Причина: {1}", ObjHelper.GetRTFs.GetDocName(cardCode), sendLog[0].Message));
            OnSaveLogEvent(args);
          }
        }
        // Checked after each row, so a stop request ends the loop without touching the remaining
        // rows.
        if (stopImmediately(this)) return;
      }
    }

    /// <summary>Відправка ПН/РК/АН/РК(АН) контрагенту </summary>
    protected virtual void ProcessSendNaklToContractor(ProcStopImmediatelyEventHandler stopImmediately, bool topCall)
    {
      // Sends tax invoices and their corrections. It selects documents, optionally creates second
      // excise copies, drops documents whose partner check fails and documents already locked,
      // then lets threads filter and send. After all threads finish it releases the locks and
      // recurses with topCall false. Totals and the final progress are reported only by the
      // top-level call.
      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Початок відправки");
      RTFDoc.PrimaryDocInfoList autoProcDocs = null, metroAdd2Docs = null, metroProcDocs = null;
      RTFDocRstParams autoProcParams = CreateRstNaklParamsForContractor();

      // Keeps only the configured or default types that belong to the tax-invoice family. If none
      // remain, nothing is queried and the method exits through the empty-result branch.
      List<SDoc> exciseDocTypes = new List<SDoc>();
      foreach (var docType in _Sett.DocTypesList.Count > 0 ? _Sett.DocTypesList : DefaultDocTypes)
      {
        if (docType == SDoc.Nalog_Nakl || docType == SDoc.Nalog_NaklKVT || docType == SDoc.Add2 || docType == SDoc.Add2KVT
          || docType == SDoc.Add2Exc || docType == SDoc.Add2ExcKVT || docType == SDoc.KVTAdd2Exc || docType == SDoc.KVTAdd2ExcKVT
          || docType == SDoc.NaklCap || docType == SDoc.NaklCapKVT)
        {
          exciseDocTypes.Add(docType);
        }
      }

      int nonExciseCnt = 0;

      if (exciseDocTypes.Count > 0)
      {
        autoProcParams.DocTypeFilterList = exciseDocTypes;
        // Second copies are made only when CreateExciseSecondCopy is set and one of the four
        // listed types is selected. Each copy is saved, closed and queued for processing before
        // the send query runs.
        if (_Sett.CreateExciseSecondCopy)
        {
          if (exciseDocTypes.Contains(SDoc.KVTAdd2Exc) || exciseDocTypes.Contains(SDoc.KVTAdd2ExcKVT) ||
              exciseDocTypes.Contains(SDoc.NaklCap) || exciseDocTypes.Contains(SDoc.NaklCapKVT))
          {
            Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Початок копіювання акцизних документів");
            RTFDoc.PrimaryDocInfoList exciseDocs = ObjHelper.GetRTFs.GetExciseDocsForAutoCopy(autoProcParams);
            foreach (RTFDoc.PrimaryDocInfo doc in exciseDocs)
            {
              ZDocumentImplData docData = new ZDocumentImplData();
              docData.FCardCode = doc.Code;
              // The copy's period is the first day of the original's document month; a document
              // dated the 17th is copied into the period starting on the 1st of that month.
              var date = new DateTime(doc.DocDate.Value.Year, doc.DocDate.Value.Month, 1);
              var copiedDoc = ObjHelper.GetReps.CopyAllDocuments(docData, null, date, EPeriodType.None, (int)_Ctx.IdUser);
              var copiedDocInstance = copiedDoc.GetDocumentInstance();
              // COP and CCOP are set to 2 on the copy, and RNUM is taken from the original card's
              // DPA registration number for its type.
              copiedDocInstance.SetValue("COP", 2);
              copiedDocInstance.SetValue("CCOP", 2);
              copiedDocInstance.SetValue("RNUM", ObjHelper.GetNakl.GetExciseDpaRnByCardCode(doc.Code, (SDoc)doc.SDoc));
              ObjHelper.GetReps.Save(copiedDoc, true);
              ObjHelper.GetReps.CloseDocument(copiedDoc.FCardCode);
              // Adds the new copy directly to the in-process list for the organisation in
              // autoProcParams.
              DMFEnvironment.GetObject<IDFDocs>().DirectAddToInProc(new [] { copiedDoc.FCardCode }, autoProcParams.IDOrg, 2, 0);
            }
            Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", $"Завершено копіювання акцизних документів, створено копій {exciseDocs.Count}");
          }
        }

        // Metro rules apply only when GetAdd2ByMetroRules is set and Add2 is among the selected
        // types. Three queries are made with different flag pairs: one result becomes
        // metroAdd2Docs, and the other two are joined into metroProcDocs.
        if (_Sett.GetAdd2ByMetroRules && exciseDocTypes.Contains(SDoc.Add2))
        {
          metroAdd2Docs = ObjHelper.GetRtfDoc.GetAdd2DocsByMetroRules(autoProcParams, _Sett.Add2CorrReason, false, true);
          metroProcDocs = ObjHelper.GetRtfDoc.GetAdd2DocsByMetroRules(autoProcParams, _Sett.Add2CorrReason, true, false);
          metroProcDocs.AddRange(ObjHelper.GetRtfDoc.GetAdd2DocsByMetroRules(autoProcParams, _Sett.Add2CorrReason, false, false));
        }

        // The regular selection for all tax-invoice types. Its count is logged null-safely, but it
        // is dereferenced unconditionally further on.
        var allDocs = ObjHelper.GetRtfDoc.GetDocsForAutoProc(autoProcParams);
        Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", $"З БД відібрано {allDocs?.Count} документів");

        // With metro results, the working list becomes metroProcDocs plus every regular document
        // whose code is not in metroAdd2Docs, compared by card code.
        if (_Sett.GetAdd2ByMetroRules && metroAdd2Docs != null && metroAdd2Docs.Count > 0)
        {
          if (allDocs != null && allDocs.Count > 0)
          {
            metroProcDocs.AddRange(allDocs.Where(p2 => metroAdd2Docs.All(p1 => p1.Code != p2.Code)));
          }
          autoProcDocs = metroProcDocs;
        }

        // Without metro results the regular selection is used as-is. Otherwise the regular
        // documents not yet in the list are appended, again comparing by card code.
        if (autoProcDocs == null)
        {
          autoProcDocs = allDocs;
        }
        else
        {
          autoProcDocs.AddRange(allDocs.Where(p2 => autoProcDocs.All(p1 => p1.Code != p2.Code)));
        }

        nonExciseCnt = allDocs.Count;

        // At the top level the same query is repeated with ReturnCount set to get the total count
        // for progress, and the flag is reset so later queries return rows again.
        if (topCall && nonExciseCnt > 0)
        {
          autoProcParams.ReturnCount = true;
          var dt = ObjHelper.GetRTFs.GetDocsForAutoProc(autoProcParams);
          _AllDocCnt = dt.AllDocsCount;
          autoProcParams.ReturnCount = false;
        }
      }

      // With nothing to send, the top-level call still writes the start entry and a zero total so
      // the journal shows the run. Recursive calls return silently.
      if (autoProcDocs == null || autoProcDocs.Count == 0)
      {
        if (topCall)
        {
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" + NAKL_SEND_START));
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(NAKLS_ALL, 0)));
        }
        return;
      }

      // Stops recursion when a repeat pass selects the same batch. For example, if the previous
      // pass had 5 documents from code 10 to code 50 and this one matches, no threads are started.
      // Only the count and the two end codes are compared.
      if (!topCall && _DocsCountNakl == autoProcDocs.Count && _FirstCardCodeNakl == autoProcDocs[0].Code && _LastCardCodeNakl == autoProcDocs[autoProcDocs.Count - 1].Code)
      { 
        Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Обробка не буде виконана, з БД отриманий той самий набір документів, що і попередньго разу");
        return; 
      }

      // Accumulates across recursive passes; for example, 40 then 15 selected documents raise the
      // progress maximum to 55 if the count query reported less.
      _AllDocsSelected += autoProcDocs.Count;
      if (_AllDocsSelected > _AllDocCnt) _AllDocCnt = _AllDocsSelected;

      // The guard values are stored before partner and lock filtering, so the next pass is
      // compared against the raw selection.
      _DocsCountNakl = autoProcDocs.Count;
      _FirstCardCodeNakl = autoProcDocs[0].Code;
      _LastCardCodeNakl = autoProcDocs[autoProcDocs.Count - 1].Code;

      // Partner checks run on their own threads and return only the documents that passed. This
      // instance is passed in so the checker can write to the journal.
      var checker = new PartnerChecker(_Ctx, null, LogEnumName, _Sett);
      autoProcDocs = checker.StartPartnerCheckThreads(autoProcDocs, stopImmediately, true, this, GetAllowedThreadCount(autoProcDocs));

      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Розпочато перевірку блокування документів");
      // Documents already locked elsewhere are removed here. The ids of the locks this call
      // created are returned so they can be released once the threads finish.
      autoProcDocs = CreateBlockings(autoProcDocs, out var createdIds);
      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", $"Перевірку блокування документів завершено, до обробки {autoProcDocs?.Count} документів");

      // Everything may have been filtered out by the partner check or by locks; the same empty-run
      // journal entries are then written at the top level.
      if (autoProcDocs.Count == 0)
      {
        if (topCall)
        {
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" + NAKL_SEND_START));
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(NAKLS_ALL, 0)));
        }
        return;
      }

      // The count is computed again for the filtered list and may exceed the number of documents.
      // Threads that get an empty list signal at once and exit.
      int threadsCount = GetAllowedThreadCount(autoProcDocs);

      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", $"Використовується {threadsCount} потоків");

      Dictionary<Thread, ProcSendThrParamBase> threadsDict = new Dictionary<Thread, ProcSendThrParamBase>();
      // Shared start gate. Every worker waits on it after filtering, and it is opened once after
      // all workers have signalled their own begin handle.
      ManualResetEvent waitHandle = new ManualResetEvent(false);

      RTFDoc.PrimaryDocInfoList[] lists = new RTFDoc.PrimaryDocInfoList[threadsCount];

      for (int o = 0; o < threadsCount; ++o)
      {
        lists[o] = new RTFDoc.PrimaryDocInfoList();
      }

      // Round-robin split: with 7 documents and 3 threads, the lists get indices 0,3,6, then 1,4,
      // then 2,5.
      for (int o = 0; o < autoProcDocs.Count; ++o)
      {
        lists[o % threadsCount].Add(autoProcDocs[o]);
      }

      for (int o = 0; o < threadsCount; ++o)
      {
        // Each worker gets its own AutoResetEvent to report that filtering is done, the shared
        // gate, the stop callback and its document list.
        threadsDict.Add(new Thread(ProcessSendNaklToContractorThr), new ProcSendContractorThrParam()
        {
          BeginSendWaitHandle = new AutoResetEvent(false),
          SendWaitHandle = waitHandle,
          StopImmediatelyEventHandler = stopImmediately,
          Docs = lists[o]
        });
      }

      if (topCall)
      {
        OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" + NAKL_SEND_START));
      }

      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Запуск потоків");
      //Запустити потоки
      foreach (var entry in threadsDict)
      {
        entry.Key.Start(entry.Value);
      }

      // Blocks until every worker has finished filtering. A worker that ends without setting its
      // begin handle would leave this wait hanging.
      foreach (KeyValuePair<Thread, ProcSendThrParamBase> threadsEntry in threadsDict)
      {
        threadsEntry.Value.BeginSendWaitHandle.WaitOne();
      }

      // The total is logged and progress is reset only while all workers are paused at the gate,
      // so these entries come before any send results.
      if (topCall)
      {
        OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(NAKLS_ALL, _AllDocCnt)));
        if (ProgressEvent != null)
        {
          ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt });
        }
      }
      // Releases all paused workers at once; a ManualResetEvent stays set, so workers that reach
      // the gate later pass straight through.
      waitHandle.Set();

      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Очікується завершення потоків");
      // Join waits for every worker, so the code below runs only after all sends of this pass are
      // done.
      foreach (KeyValuePair<Thread, ProcSendThrParamBase> threadsEntry in threadsDict)
      {
        threadsEntry.Key.Join();
      }

      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Потоки завершено");

      // Each worker collects into its own list, and the lists are merged here on the calling
      // thread after the joins, so ModifiedDocs is not written concurrently.
      foreach (var item in threadsDict)
      {
        ModifiedDocs.AddRange(item.Value.ModifiedDocs);
      }

      // Releases the locks that CreateBlockings registered, before the recursive pass, so that
      // pass can lock the documents again.
      foreach (var x in createdIds)
        Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(x);
      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Розблоковано перелік документів");

      // Repeats until a stop is requested, nothing is selected, or the guard sees the same batch.
      // Documents that became eligible during this pass are picked up by the next one.
      if (!stopImmediately(this))
      {
        Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Повторний запуск обробки");
        this.ProcessSendNaklToContractor(stopImmediately, false);
        Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Завершено повторну обробку");
      }

      // The sent total and the final progress cover every recursive pass, because the counters are
      // shared and reset only in Run.
      if (topCall && _AllDocCnt > 0)
      {
        OnSaveLogEvent(
          new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, string.Format(NAKLS_SENT_ALL, _SentDocCnt), null, _SentDocCnt)
        );

        if (ProgressEvent != null)
        {
          ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt, Cur = _Processed });
        }
      }
      Logger.LogTrace("Авто відправка ПН контрагенту: ProcessSendNaklToContractor", "Завершення відправки");
    }

    /// <summary>Початок обробки відомих списків документів для відправки ПН контрагенту</summary> 
    protected virtual void ProcessSendNaklToContractorThr(object param)
    {
      // Worker for tax invoices. First it filters its list by state, settings, evidence amounts
      // and partner licence, rejecting what fails. Then it signals the coordinator and waits at
      // the shared gate. Finally it sends the remaining documents one by one through the
      // partner-send service and journals each outcome.
      var castParam = (ProcSendContractorThrParam)param;
      Logger.LogTrace(AutoSendPrimaryPN, $"Початок відправки, до обробки {castParam.Docs?.Count} документів");
      var rtf = DMFEnvironment.GetObject<IRTFs>();
      int sendingCount = 0;

      // Stays null in this method, so the EDRPOU and IPN list check below is skipped and only the
      // licence check can filter by partner.
      Dictionary<string, string> contragents = null;

      // Pairs each selected document with its main-table rows, so the send phase does not have to
      // query them again.
      PairList<RTFDoc.PrimaryDocInfo, List<NaklMainTableItem>> docsToSend = new PairList<PrimaryDocInfo, List<NaklMainTableItem>>();

      // Entries collected by CanProcessAccordingToFilter during filtering. They are written to the
      // journal only after the gate opens, or at once if nothing is sent.
      var addLog = new List<LogDocItem>();

      Logger.LogTrace(AutoSendPrimaryPN, "Початок відбору документів згідно налаштувань");
      // Each document is handled in its own try, so an error rejects only that document and
      // filtering goes on.
      foreach (var item in castParam.Docs)
      {
        if (castParam.StopImmediatelyEventHandler(this))
        {
          Logger.LogTrace(AutoSendPrimaryPN, "Обробку перевано коричтувачем");
          break;
        }

        Logger.LogTrace(AutoSendPrimaryPN, $"Початок обробки документа {item.Code} {item.CharCode} {item.DocNum} {item.DocDate?.ToString("dd.MM.yyyy")} {item.Edrpou}");
        List<NaklMainTableItem> data = null;
        long cardCode = item.Code;

        try
        {
          // The state check comes first; documents failing it are rejected with code 2 without
          // loading their data.
          if (CanProcessSendContractor(item, false))
          {
            // The result does not reject the document directly. It decides whether documents with
            // evidence amounts or Дод2 forms are held back further down.
            var reqAttachedd = CanProcessAccordingToFilter(item, false, addLog);
            // An empty result means the card no longer exists, and the document is skipped without
            // being rejected.
            data = ObjHelper.GetNakl.GetMainTableDataList(new List<long> { cardCode });

            if (data.Count <= 0)
            {
              Logger.LogTrace(AutoSendPrimaryPN, $"Скасовано, не знайдено документ з кодом {cardCode}");
              continue;
            }

            // If only the stamp key can be used, the ERPN flag cannot be set during sending, so a
            // document that needs the flag and lacks it is rejected before the send phase.
            if (_Sett.UseOnlyStampKey && _Sett.NaklRstToERPN && data[0].ErpnFlg == 0 && NaklFunction.CheckNeedSetERNNFlag(item.FormCode))
            {
              Logger.LogTrace(AutoSendPrimaryPN, "Скасовано. Неможливо встановити ознаку «Включено до ЄРПН»");
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
              OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, data[0].CardCode, "Документ не було відправлено. Неможливо встановити ознаку «Включено до ЄРПН»"));
              continue;
            }

            //визначення доказів на підставі яких дозволено автовідправку
            bool isEvidentiery = false;
            // The amount fields checked depend on NAKL_N2_12: value 7 uses A7_8 and A6_8, any
            // other value uses A7_7 and A6_7. Absolute values above 0.0001 count as nonzero, so
            // rounding noise does not hold a document back.
            if (data[0].NAKL_N2_12 == 7)
            {
              if (!reqAttachedd && ((Math.Abs(data[0].A7_8) > 0.0001) || (Math.Abs(data[0].A6_8) > 0.0001)))
              {
                Logger.LogTrace(AutoSendPrimaryPN, "Скасовано згідно налаштувань та умови N2_12 == 7 та A7_8 > 0 або A6_8 > 0");
                isEvidentiery = true;
              }
            }
            else
            {
              if (!reqAttachedd && ((Math.Abs(data[0].A7_7) > 0.0001) || (Math.Abs(data[0].A6_7) > 0.0001)))
              {
                Logger.LogTrace(AutoSendPrimaryPN, "Скасовано згідно налаштувань та умови A7_7 > 0 або A6_7 > 0");
                isEvidentiery = true;
              }
            }

            // A Дод2 form is held back whenever the filter returned false, whatever its amounts
            // are.
            if (!reqAttachedd && NaklFunction.IsD2Form(item.FormCode))
            {
              // Обработку прерываем, если не задано отправлять обоснования и документ - Дод2
              Logger.LogTrace(AutoSendPrimaryPN, "Скасовано згідно налаштувань та документ Дод2");
              isEvidentiery = true;
            }

            // Held-back documents still advance progress so that Cur can reach Max.
            if (isEvidentiery)
            {
              Interlocked.Increment(ref _Processed);
              if (ProgressEvent != null)
              {
                ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt, Cur = _Processed });
              }
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
              continue;
            }

            // With PartWithActualLicOnly set, a partner whose stored licence date is still in the
            // first year after DateTime.MinValue is filtered out. Partners missing from the
            // dictionary pass.
            if ((_Sett.PartWithActualLicOnly))
            {
              if (_PartnLicDates.ContainsKey(data[0].PartnerEdrpou))
              {
                // The dictionary is filled in PreStart. If PreStart has not run, it is the empty
                // dictionary from the field initializer and no document is filtered here.
                if (_PartnLicDates[data[0].PartnerEdrpou] < DateTime.MinValue.AddYears(1))
                {
                  Logger.LogTrace(AutoSendPrimaryPN, "Скасовано згідно ліцензії контрагента");
                  isEvidentiery = true;
                }
              }
            }
            else if (contragents != null && contragents.Count > 0)
            {
              if (!string.IsNullOrEmpty(data[0].PartnerEdrpou))
              {
                if (!contragents.ContainsValue(data[0].PartnerEdrpou))
                {
                  Logger.LogTrace(AutoSendPrimaryPN, "Скасовано згідно переліку ЄДРПОУ контрагента");
                  isEvidentiery = true;
                }
              }
              else if (!contragents.ContainsKey("[IPN]" + data[0].PartnerIpn))
              {
                Logger.LogTrace(AutoSendPrimaryPN, "Скасовано згідно переліку ІПН контрагента");
                isEvidentiery = true;
              }
            }

            // Partner-filtered documents are rejected and counted as processed, like the evidence
            // case, but they get no journal entry of their own.
            if (isEvidentiery)
            {
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
              Interlocked.Increment(ref _Processed);
              if (ProgressEvent != null)
              {
                ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt, Cur = _Processed });
              }
              continue;
            }

            // sendingCount decides below whether this worker takes part in the gate handshake or
            // just signals and exits.
            sendingCount++;
            docsToSend.AddPair(item, data);
          }
          else 
          {
            // Rejected with code 2 and only a trace line, no journal entry.
            Logger.LogTrace(AutoSendPrimaryPN, "Скасовано згідно стану документа");
            rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
          }
        }
        catch (Exception err)
        {
          Logger.LogTrace(AutoSendPrimaryPN, "Помилка " + err.ToString());
          //Журналируем сообщение
          if (data != null)
          {
            // data is null when the error occurred before the main-table rows were loaded. In that
            // case only the rejection below is recorded.
            string errorText = string.Format(_BaseTextTemplate, data[0].CHARCODE + " " + data[0].DocName, PeriodInfo.GetPeriodAnsiName(data[0].PERDATE, data[0].PERTYPE, true)) +
              "не відправлено контрагенту.\r\n" +
              "  Під час відкриття виникла помилка: " + err.GetBaseException().Message;
            // If the card still has a CODE field, the message is tied to the card. Otherwise it is
            // logged without a card code.
            System.Collections.Generic.Dictionary<string, object> result = ObjHelper.GetReps.GetCardFieldsData(data[0].CardCode, new string[] { "CODE" });
            if (result != null && result.ContainsKey("CODE"))
            {
              OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, data[0].CardCode, errorText));
            }
            else
            {
              OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, errorText));
            }
          }

          // Every failed document is rejected with code 2, whether or not a message was logged.
          rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
        }
      }

      Logger.LogTrace(AutoSendPrimaryPN, $"Після відбору згідно налаштувань до відправки {docsToSend?.Count} документів");

      NaklManagerShared rtfnm = new NaklManagerShared(_Ctx);

      // Workers with something to send pause at the gate after signalling. Others signal in the
      // else branch and exit, so the coordinator's wait completes in both cases.
      if (sendingCount > 0)
      {
        // Sets this worker's begin handle and waits on the shared gate as one call, so there is no
        // gap between the two.
        WaitHandle.SignalAndWait(castParam.BeginSendWaitHandle, castParam.SendWaitHandle);

        Logger.LogTrace(AutoSendPrimaryPN, "Початок відправки документів");

        // The filter log is written only after the gate opens, so it appears after the
        // coordinator's total entry.
        foreach (var previewLog in addLog)
        {
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(previewLog.CardCode, _Ctx.FirmCode, _Ctx.IdUser, previewLog.Message, previewLog.ErrText));
        }

        // On stop the loop breaks, and any remaining documents are neither sent nor rejected.
        foreach (ZPair<RTFDoc.PrimaryDocInfo, List<NaklMainTableItem>> itemSend in docsToSend)
        {
          if (castParam.StopImmediatelyEventHandler(this))
          {
            Logger.LogTrace(AutoSendPrimaryPN, "відправку перевано користувачем");
            break;
          }

          Logger.LogTrace(AutoSendPrimaryPN, $"Початок відправки документа {itemSend.PE1.Code} {itemSend.PE1.CharCode} {itemSend.PE1.DocNum} {itemSend.PE1.DocDate?.ToString("dd.MM.yyyy")} {itemSend.PE1.Edrpou}");
          List<NaklMainTableItem> data = itemSend.PE2;
          long cardCode = data[0].CardCode;

          // A missing partner EDRPOU on the main row is filled from the selected document before
          // sending.
          if (string.IsNullOrEmpty(data[0].PartnerEdrpou)) { data[0].PartnerEdrpou = itemSend.PE1.Edrpou; }

          try
          {
            // A document moved to the trash since selection is rejected with code 4.
            if (ObjHelper.GetReps.GetInTrashStatus(cardCode))
            {
              Logger.LogTrace(AutoSendPrimaryPN, "Скасовано, документ у корзині");
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
              continue;
            }

            RTFDoc.SendProto sendLog;
            // The ERPN flag is set here only when the full key set is available, the document has
            // not been sent to the person or the DPA, and its form needs the flag. Otherwise the
            // case was already rejected during filtering.
            if (_Sett.NaklRstToERPN && !_Sett.UseOnlyStampKey && data[0].ErpnFlg == 0)
            {
              if (!data[0].SEND_PERSON.HasValue && !data[0].SEND_DPA.HasValue && NaklFunction.CheckNeedSetERNNFlag(data[0].FormCode))
              {
                Logger.LogTrace(AutoSendPrimaryPN, "Документу встановлюеться ознака «Включено до ЄРПН»");
                INakl nakl = ObjHelper.GetNakl;
                // A document that has a send state other than No or Locked is removed from the
                // signing registry before its flag changes.
                if (data[0].SendStt != DocSendStt.No && data[0].SendStt != DocSendStt.Locked)
                {
                  ObjHelper.GetReps.DeleteFromDocSigningReestr(data[0].CardCode, OperFileType.None);
                }
                //Устанавливаем флаг erpn_flg - Повідомлення відправлено у звязку з встановленням ознаки ЕРПН
                if (NaklFunction.IsPNForm(data[0].CHARCODE))
                {
                  nakl.SetInERPNFlagNakl(data[0].CardCode);
                }
                else if (NaklFunction.IsD2Form(data[0].CHARCODE))
                {
                  nakl.SetInERPNFlagD2(data[0].CardCode);
                }
              }
            }

            bool isUnifiedEdkSrv;
            // The provider comes from the global pool and is disposed by the using block after one
            // send. Each document gets a fresh provider.
            using (ZvitShared.Mechanics.AutomaticProcessing.Services.Provider prov = ZvitShared.Mechanics.AutomaticProcessing.Services.ZServicePool.GlobalInstance.GetProvider())
            {
              ISrvSendNaklToPartner srv;
              // The in-process service always counts as having the keys, so no key list is passed
              // to it.
              if (_EmbedServices)
              {
                srv = new SrvSendNaklToPartner();
                isUnifiedEdkSrv = true;
              }
              else
              {
                // A remote service gets _Keys only when AreKeysUploaded returns false for the
                // firm.
                isUnifiedEdkSrv = prov.GetService<IConfigurable>().AreKeysUploaded(_Ctx.FirmCode);
                srv = prov.GetService<ZvitShared.Mechanics.AutomaticProcessing.Services.ISrvSendNaklToPartner>();
              }
              Logger.LogTrace(AutoSendPrimaryPN, "Виклик сервісу відправки");
              // The service returns a SendProto. Its first entry's Message and WarnMessage feed
              // the journal, and StopSign ends the loop.
              sendLog = srv.Send(data, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.UseOCSP_TSP, _Ctx.UseGovTSP, _Ctx.PrintDocRek, _Ctx.IsLocal, _Ctx.IsUnifiedAutoProc, Ctx.IsLocalAutoProc, isUnifiedEdkSrv ? null : _Keys);
              Logger.LogTrace(AutoSendPrimaryPN, "Виклик сервісу відправки завершено");
            }

            // A StopSign result stops this worker's remaining sends. Those documents are left
            // without a rejection, and other workers go on.
            if (sendLog.StopSign)
            {
              Logger.LogTrace(AutoSendPrimaryPN, "Відправку документа та залишившихся зупинено - помилка підписання");
              break;
            }

            //обновляем инфу о контрагенте checkedPartner[0] изменений по поиску в базе ЗВіту
            NaklManagerShared.UpdatePartnerInfo(data);

            // curRow keeps the data as it was before sending; curRow2 is reloaded afterwards and
            // carries the post-send state.
            NaklMainTableItem curRow = data[0];

            data = ObjHelper.GetNakl.GetMainTableDataList(new List<long> { data[0].CardCode });
            NaklMainTableItem curRow2 = data[0];
            //Журнализация
            string contPartnerName;
            // The name comes from the pre-send row and falls back to the reloaded one.
            if (string.IsNullOrEmpty(curRow.PartnerName))
            {
              contPartnerName = curRow2.PartnerName;
            }
            else
            {
              contPartnerName = curRow.PartnerName;
            }

            // The identifier starts as the reloaded IPN, or its EDRPOU when that IPN is empty. It
            // is then overridden by the pre-send IPN or EDRPOU whenever either of those is
            // present.
            string contEdrpouIpn;
            if (string.IsNullOrEmpty(curRow2.PartnerIpn))
            {
              contEdrpouIpn = curRow2.PartnerEdrpou;
            }
            else
            {
              contEdrpouIpn = curRow2.PartnerIpn;
            }

            if (!string.IsNullOrEmpty(curRow.PartnerIpn) || !string.IsNullOrEmpty(curRow.PartnerEdrpou))
            {
              contEdrpouIpn = string.IsNullOrEmpty(curRow.PartnerIpn) ? curRow.PartnerEdrpou : curRow.PartnerIpn;
            }

            // The outcome is decided by the stored send state, not by sendLog, so a send whose
            // state became Sent counts as success even if the log has entries.
            int attStat = ObjHelper.GetNakl.GetNaklSendStt(curRow2.CardCode);
            StringBuilder sbOut = new StringBuilder();
            string sender = null;
            // Only the Sent state increments _SentDocCnt and marks the document as modified for
            // the monitor.
            if (attStat == (int)DocSendStt.Sent)
            {
              Logger.LogTrace(AutoSendPrimaryPN, "Відправлено успішно");
              Interlocked.Increment(ref _SentDocCnt);
              // A warning from the first log entry is appended on its own line.
              string message = string.Format(_BaseTextTemplate, curRow2.CHARCODE + " " + curRow2.DocName, PeriodInfo.GetPeriodAnsiName(curRow2.PERDATE, curRow2.PERTYPE, true)) +
              string.Format("відправлено контрагенту - {0} {1}", contEdrpouIpn, contPartnerName) + (curRow.PartnerCheckDocResultCur == PartnerCheckDocResult.ContractorDataMismatch ? DOC_SENT_EDK_MISMATCH : string.Empty);
              if (sendLog.Count > 0 && !string.IsNullOrEmpty(sendLog[0].WarnMessage))
              {
                Logger.LogTrace(AutoSendPrimaryPN, "Попередження: " + sendLog[0].WarnMessage);
                message += Environment.NewLine + "Попередження: " + sendLog[0].WarnMessage;
              }
              sbOut.AppendLine(message);
              castParam.ModifiedDocs.Add(new MailRcvModifiedItem(curRow2.CardCode));
            }
            else if (curRow2.SendStt == DocSendStt.FailedSend)
            {
              // FailedSend is reported with the first log message, or a generic text when the log
              // is empty, and is rejected with code 4.
              sender = sendLog.Count > 0 ? sendLog[0].Message : "Під час відправки виникла помилка";
              Logger.LogTrace(AutoSendPrimaryPN, "Не відправлено, стан документа - помилка відправки: " + sender);
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, true);
              string message = string.Format(_BaseTextTemplate, curRow2.CHARCODE + " " + curRow2.DocName, PeriodInfo.GetPeriodAnsiName(curRow2.PERDATE, curRow2.PERTYPE, true)) +
                 string.Format("не відправлено контрагенту  - {0} {1}.\r\n {2}", contEdrpouIpn, contPartnerName, sender);
              sbOut.AppendLine(message);
            }
            else if (sendLog.Count > 0)
            {
              Logger.LogTrace(AutoSendPrimaryPN, "Помилка: " + sendLog[0].Message);
              // When the partner is resolved but the reference-book region or partner update
              // failed, the rejection carries the resolved EDRPOU and passes false instead of
              // true.
              if (curRow.ResolvedPartnerEdrpou != null && (curRow.Error == RefBookUpdateError.RefBookRegionProblem || curRow.Error == RefBookUpdateError.RefBookPartnerProblem))
              {
                rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, false, curRow.ResolvedPartnerEdrpou);
              }
              else
              {
                rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, true);
              }
              sender = sendLog[0].Message;
              string message = string.Format(_BaseTextTemplate, curRow2.CHARCODE + " " + curRow2.DocName, PeriodInfo.GetPeriodAnsiName(curRow2.PERDATE, curRow2.PERTYPE, true)) +
                 string.Format(" не відправлено контрагенту - {0} {1}.\r\n  Причина:" + sendLog[0].Message, contEdrpouIpn, contPartnerName);
              sbOut.AppendLine(message);
            }
            else if (curRow2.SendStt < DocSendStt.SignedForSend)
            {
              // A state below SignedForSend with an empty log is rejected without a journal
              // message; only a trace line is written.
              Logger.LogTrace(AutoSendPrimaryPN, $"Не відправлено, стан документа: {curRow2.SendStt}");
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, true);
            }

            // Nothing is journalled when none of the message branches ran.
            if (sbOut.Length > 0)
            {
              OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, curRow2.CardCode, sbOut.ToString(), sender));
            }
          }
          catch (Exception err)
          {
            Logger.LogTrace(AutoSendPrimaryPN, "Загальна помилка: " + err.ToString());
            //Журналируем сообщение
            string contPartnerName = data[0].PartnerName;
            string contEdrpouIpn = string.IsNullOrEmpty(data[0].PartnerIpn) ? data[0].PartnerEdrpou : data[0].PartnerIpn;
            string message = string.Format(_BaseTextTemplate, data[0].CHARCODE + " " + data[0].DocName, PeriodInfo.GetPeriodAnsiName(data[0].PERDATE, data[0].PERTYPE, true)) +
                 string.Format("не відправлено контрагенту  - {0} {1}.\r\n  Під час відправки виникла помилка: {2}", contEdrpouIpn, contPartnerName, err.GetBaseException().Message);

            // As in filtering, the rejection and the card-linked message depend on the card still
            // having a CODE field. For a missing card only the unlinked message is written.
            System.Collections.Generic.Dictionary<string, object> result = ObjHelper.GetReps.GetCardFieldsData(data[0].CardCode, new string[] { "CODE" });
            if (result != null && result.ContainsKey("CODE"))
            {
              rtf.AddRejectedDoc(data[0].CardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, true);
              OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, data[0].CardCode, message));
            }
            else
            {
              OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, message));
            }
            Logger.LogException("PrimarySendToContProcItem.ProcessSendNaklToContractorThr", err);
          }
          // Progress is throttled to about 1% steps. With 1000 documents, allDocProgress is 10 and
          // every tenth processed document reports. Below 300 documents the value is under 3 and
          // every document reports, which also keeps the modulo from dividing by zero.
          int allDocProgress = _AllDocCnt / 100;
          Interlocked.Increment(ref _Processed);
          if (ProgressEvent != null)
          {
            if (allDocProgress < 3 || _Processed % allDocProgress == 0)
            {
              ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt, Cur = _Processed });
            }
          }
        }
      }
      else
      {
        // With nothing to send, the worker only signals the coordinator and writes the filter log.
        // It never waits on the gate.
        castParam.BeginSendWaitHandle.Set();
        foreach (LogDocItem previewLog in addLog)
        {
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, previewLog.CardCode, previewLog.Message, previewLog.ErrText));
        }
      }

      Logger.LogTrace(AutoSendPrimaryPN, "Завершення відправки");
    }

    /// <summary>Перевірка документів на блокування</summary>

    private RTFDoc.PrimaryDocInfoList CreateBlockings(RTFDoc.PrimaryDocInfoList autoProcDocs, out List<Guid> createdIds)
    {
      // Documents without a date use today's date for the lock resource.
      var toBlock = new List<BlockedResource.BlockDocResource>();
      foreach (var info in autoProcDocs)
      {
        toBlock.Add(new BlockedResource.BlockDocResource(info.Code, info.DocName, info.DocDate.HasValue ? info.DocDate.Value : DateTime.Today, EPeriodType.None));
      }
      // Creates locks for all documents in one call. It returns the resources that were already
      // locked and the ids of the locks it created.
      ObjHelper.GetBlockedResource.CreateResourcesForManyDocs(toBlock, out var blockedResources, out createdIds);

      var blockedDict = new Dictionary<long, RTFDoc.PrimaryDocInfo>();

      if (blockedResources.Count > 0)
      {
        foreach (var blocked in blockedResources) { blockedDict[blocked.CardCode] = null;  }

        // Walks backwards so RemoveAt does not shift the indices still to be visited. Each locked
        // document is moved from the working list into the dictionary for the journal message.
        for (int io = autoProcDocs.Count - 1; io >= 0; io--)
        {
          if (blockedDict.ContainsKey(autoProcDocs[io].Code))
          {
            blockedDict[autoProcDocs[io].Code] = autoProcDocs[io];
            autoProcDocs.RemoveAt(io);
          }
        }
      }

      // All locked documents are reported in one journal entry: a header line, then one full name
      // per line.
      if (blockedDict.Count > 0)
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(ZvitSharedResource.DocsBlocked);
        foreach (var docInfo in blockedDict.Values)
        {
          sb.AppendLine(docInfo.FullName);
        }
        OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, sb.ToString()));
      }

      // The created locks are registered as client-lifetime resources. The caller releases them
      // after its threads finish.
      Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddManyClientLifeTimeResources(createdIds);

      return autoProcDocs;
    }

    /// <summary>Відправка НЕ ПН/РК/АН/РК(АН) документів контрагенту</summary>
    protected virtual void ProcessSendPrimaryToContractor(
      ProcStopImmediatelyEventHandler stopImmediately, bool topCall)
    {
      // Sends primary documents outside the tax-invoice family. Each type is queried separately,
      // documents in signing or import states are dropped, then partners and locks are checked.
      // The threaded filter, gate and send sequence is the same as for tax invoices, followed by
      // the same recursion.
      Logger.LogTrace(AutoSendPrimaryCo, "Початок відправки");
      var rtf = DMFEnvironment.GetObject<IRTFs>();
      var autoProcDocs = (RTFDoc.PrimaryDocInfoList)null;
      var autoProcParams = CreatePrimaryRstParamsForContractor();

      // Excludes exactly the ten tax-invoice types handled by ProcessSendNaklToContractor.
      foreach (var docType in _Sett.DocTypesList.Count > 0 ? _Sett.DocTypesList : DefaultDocTypes)
      {
        if (docType != SDoc.Nalog_Nakl && docType != SDoc.Nalog_NaklKVT && docType != SDoc.Add2 && docType != SDoc.Add2KVT
          && docType != SDoc.Add2Exc && docType != SDoc.Add2ExcKVT && docType != SDoc.KVTAdd2Exc && docType != SDoc.KVTAdd2ExcKVT
          && docType != SDoc.NaklCap && docType != SDoc.NaklCapKVT)
        {
          // One query per type, with the filter list replaced each time.
          autoProcParams.DocTypeFilterList = new List<SDoc>() { docType };
          var docInfos = ObjHelper.GetRtfDoc.GetDocsForAutoProc(autoProcParams);
          for (int i = 0; i < docInfos.Count; i++)
          {
            // Reads SIDESIGN from each document card. A value that cannot be converted to int is
            // ignored, leaving SideSign unchanged.
            Dictionary<string, object> restData = ObjHelper.GetRtfDoc.GetRDCardFieldsData(docInfos[i].Code, ArrSideSign);
            object k;
            if (restData != null && restData.TryGetValue(SIDESIGN, out k))
            {
              try
              {
                int d = Convert.ToInt32(k);
                docInfos[i].SideSign = d;
              }
              catch { }
            }
          }

          // The first type's result list becomes the working list and later types are appended to
          // it.
          if (autoProcDocs == null) { autoProcDocs = docInfos; }
          else { autoProcDocs.AddRange(docInfos); }

          // At the top level, every type with documents overwrites _AllDocCnt with that type's
          // count. After the partner check the top-level call replaces it with the checked list's
          // size.
          if (topCall && autoProcDocs.Count > 0)
          {
            autoProcParams.ReturnCount = true;
            var dt2 = ObjHelper.GetRTFs.GetDocsForAutoProc(autoProcParams);
            _AllDocCnt = dt2.AllDocsCount;
            autoProcParams.ReturnCount = false;
          }
        }
      }
      Logger.LogTrace(AutoSendPrimaryCo, $"З БД відібрано {autoProcDocs?.Count} документів");

      if (autoProcDocs != null && autoProcDocs.Count != 0)
      {
        // Walks backwards for safe RemoveAt. Documents in the NoSign, FailedSign, SignedForSend,
        // Imported or Imported_Wait state are rejected with code 2, have their next send state
        // saved, and are dropped.
        for (int k = autoProcDocs.Count - 1; k >= 0; k--)
        {
          switch (autoProcDocs[k].SendStt)
          {
            case DocSendStt.NoSign:
            case DocSendStt.FailedSign:
            case DocSendStt.SignedForSend:
            case DocSendStt.Imported:
            case DocSendStt.Imported_Wait:
              rtf.AddRejectedDoc(autoProcDocs[k].Code, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
              rtf.SaveNextSendStt(autoProcDocs[k].Code);
              autoProcDocs.RemoveAt(k);
              continue;
            default:
              continue;
          }
        }
      }

      Logger.LogTrace(AutoSendPrimaryCo, $"До обробки підготовлено {autoProcDocs?.Count} документів");

      if (autoProcDocs == null || autoProcDocs.Count == 0)
      {
        if (topCall)
        {
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" + RTF_SEND_START));
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(RTF_ALL, 0)));
        }
        return;
      }

      // The same unchanged-batch guard as in the tax-invoice path. It runs here on the raw list
      // and again after the partner check.
      if (!topCall && _DocsCountPrimary == autoProcDocs.Count && _FirstCardCodePrimary == autoProcDocs[0].Code && _LastCardCodePrimary == autoProcDocs[autoProcDocs.Count - 1].Code)
      {
        Logger.LogTrace(AutoSendPrimaryCo, "Обробка не буде виконана, з БД отриманий той самий набір документів, що і попередньго разу");
        return;
      }

      Logger.LogTrace(AutoSendPrimaryCo, "Розпочато перевірку контрагентів");
      PartnerChecker checker = new PartnerChecker(_Ctx, null, LogEnumName, _Sett);
      // false tells the checker that these are primary documents rather than tax invoices.
      autoProcDocs = checker.StartPartnerCheckThreads(autoProcDocs, stopImmediately, false, this, GetAllowedThreadCount(autoProcDocs));
      Logger.LogTrace(AutoSendPrimaryCo, $"Перевірку контрагентів завершено, до обробки {autoProcDocs?.Count} документів");

      // The second guard compares the checked list, which can differ from the raw one. At the top
      // level the progress maximum is set to the checked count instead.
      if (!topCall)
      {
        if(_DocsCountPrimary == autoProcDocs.Count && _FirstCardCodePrimary == autoProcDocs[0].Code && _LastCardCodePrimary == autoProcDocs[autoProcDocs.Count - 1].Code)
        {
          Logger.LogTrace(AutoSendPrimaryCo, "Обробка не буде виконана, з БД отриманий той самий набір документів, що і попередньго разу");
          return;
        }
      }
      else
      {
        _AllDocCnt = autoProcDocs?.Count ?? 0;
      }

      Logger.LogTrace(AutoSendPrimaryCo, "Розпочато перевірку блокування документів");
      autoProcDocs = CreateBlockings(autoProcDocs, out var createdIds);
      Logger.LogTrace(AutoSendPrimaryCo, $"Перевірку блокування документів завершено, до обробки {autoProcDocs?.Count} документів");

      // Here documents are added to the selected total before the empty check, unlike the
      // tax-invoice path.
      _AllDocsSelected += autoProcDocs.Count;
      if (_AllDocsSelected > _AllDocCnt) _AllDocCnt = _AllDocsSelected;

      if (autoProcDocs.Count == 0)
      {
        if (topCall)
        {
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" + RTF_SEND_START));
          OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(RTF_ALL, 0)));
        }
        return;
      }
      // Guard values for the next pass are stored after partner and lock filtering.
      _DocsCountPrimary = autoProcDocs.Count;
      _FirstCardCodePrimary = autoProcDocs[0].Code;
      _LastCardCodePrimary = autoProcDocs[autoProcDocs.Count - 1].Code;

      int threadsCount = GetAllowedThreadCount(autoProcDocs);
      Logger.LogTrace(AutoSendPrimaryCo, $"Використовується {threadsCount} потоків");
      Dictionary<Thread, ProcSendThrParamBase> threadsDict = new Dictionary<Thread, ProcSendThrParamBase>();
      ManualResetEvent waitHandle = new ManualResetEvent(false);

      RTFDoc.PrimaryDocInfoList[] lists = new RTFDoc.PrimaryDocInfoList[threadsCount];

      for (int o = 0; o < threadsCount; ++o)
      {
        lists[o] = new RTFDoc.PrimaryDocInfoList();
      }

      // Same round-robin split as the tax-invoice path: document index o goes to list o %
      // threadsCount.
      for (int o = 0; o < autoProcDocs.Count; ++o)
      {
        lists[o % threadsCount].Add(autoProcDocs[o]);
      }

      for (int o = 0; o < threadsCount; ++o)
      {
        threadsDict.Add(new Thread(ProcessSendPrimaryToContractorThr), new ProcSendContractorThrParam()
        {
          BeginSendWaitHandle = new AutoResetEvent(false),
          SendWaitHandle = waitHandle,
          StopImmediatelyEventHandler = stopImmediately,
          Docs = lists[o]
        });
      }

      if (topCall && autoProcDocs.Count > 0)
      {
        OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" + RTF_SEND_START));
      }

      Logger.LogTrace(AutoSendPrimaryCo, "Запуск потоків");
      //Запустити потоки
      foreach (var entry in threadsDict)
      {
        entry.Key.Start(entry.Value);
      }

      // Waits for every worker to finish filtering. The worker's outer catch sets its begin
      // handle, so an error there does not block this wait.
      foreach (KeyValuePair<Thread, ProcSendThrParamBase> threadsEntry in threadsDict)
      {
        threadsEntry.Value.BeginSendWaitHandle.WaitOne();
      }

      if (topCall)
      {
        OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(RTF_ALL, _AllDocCnt)));
        if (ProgressEvent != null)
        {
          ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt });
        }
      }
      // Opening the gate after the total entry means the send results follow it in the journal.
      waitHandle.Set();

      Logger.LogTrace(AutoSendPrimaryCo, "Очікується завершення потоків");
      foreach (var threadsEntry in threadsDict)
      {
        threadsEntry.Key.Join();
      }
      Logger.LogTrace(AutoSendPrimaryCo, "Потоки завершено");

      foreach (var item in threadsDict)
      {
        ModifiedDocs.AddRange(item.Value.ModifiedDocs);
      }

      foreach (var unblocked in createdIds)
        Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(unblocked);
      Logger.LogTrace(AutoSendPrimaryCo, "Розблоковано перелік документів");

      // Recurses until a stop is requested, nothing is selected, or the guards see the same batch.
      if (!stopImmediately(this))
      {
        Logger.LogTrace(AutoSendPrimaryCo, "Повторний запуск обробки");
        this.ProcessSendPrimaryToContractor(stopImmediately, false);
        Logger.LogTrace(AutoSendPrimaryCo, "Завершено повторну обробку");
      }

      if (topCall && _AllDocCnt > 0)
      {
        OnSaveLogEvent(
          new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, string.Format(RTF_SENT_ALL, _SentDocCnt), null, _SentDocCnt)
        );

        if (ProgressEvent != null)
        {
          ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt, Cur = _Processed });
        }
      }
      Logger.LogTrace(AutoSendPrimaryCo, "Завершення відправки");
    }

    /// <summary>Початок обробки відомих списків доументів для відправки первчинних документів контрагенту</summary> 
    protected virtual void ProcessSendPrimaryToContractorThr(object param)
    {
      // Everything runs inside one try. On any escaping error the catch still sets the begin
      // handle so the coordinator's WaitOne can return.
      try
      {
        var castParam = (ProcSendContractorThrParam)param;
        Logger.LogTrace(AutoSendPrimaryTh, $"Початок відправки, до обробки {castParam.Docs?.Count} документів");
        var rtf = DMFEnvironment.GetObject<IRTFs>();
        // The partner list and its inverse flag come from settings. Without licence-only mode, the
        // list either excludes or restricts partners by EDRPOU.
        Dictionary<string, string> contragents = _Sett.ContagentsSet;
        bool selectInverse = _Sett.SelContInv;
        int sendingCount = 0;
        Logger.LogTrace(AutoSendPrimaryTh, "Початок відбору документів згідно налаштувань");
        List<RTFDoc.PrimaryDocInfo> autoProcDocs = new List<RTFDoc.PrimaryDocInfo>();
        foreach (var item in castParam.Docs)
        {

          if (castParam.StopImmediatelyEventHandler(this))
          {
            Logger.LogTrace(AutoSendPrimaryTh, "Обробку перевано коричтувачем");
            break;
          }

          Logger.LogTrace(AutoSendPrimaryTh, $"Початок обробки документа {item.Code} {item.CharCode} {item.DocNum} {item.DocDate?.ToString("dd.MM.yyyy")} {item.Edrpou},  на 1-шу п.: {item.SideSign == 2}");
          long cardCode = item.Code;

          bool docFilteredOff = false;

          // Primary documents with DocDate equal to DateTime.MinValue fail this check and are
          // rejected with code 2.
          if (CanProcessSendContractor(item, true))
          {
            // For primary documents the filter has no conditions in the code shown, so this
            // rejection is not reached through it.
            if (!CanProcessAccordingToFilter(item, true))
            {
              Logger.LogTrace(AutoSendPrimaryTh, "Скасовано згідно налаштувань");
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
              continue;
            }

            // The licence check needs a non-empty EDRPOU present in the dictionary, with a date
            // still in the first year after DateTime.MinValue.
            if ((_Sett.PartWithActualLicOnly))
            {
              if (!string.IsNullOrEmpty(item.Edrpou) && _PartnLicDates.ContainsKey(item.Edrpou))
              {
                if (_PartnLicDates[item.Edrpou] < DateTime.MinValue.AddYears(1))
                {
                  Logger.LogTrace(AutoSendPrimaryTh, "Скасовано згідно ліцензії контрагента");
                  docFilteredOff = true;
                }
              }
            }
            else if (contragents != null && contragents.Count > 0)
            {
              // Inverse mode rejects partners that are in the list; normal mode rejects those that
              // are not. A document with an empty EDRPOU passes in both modes.
              if (selectInverse)
              {
                if (!string.IsNullOrEmpty(item.Edrpou) && contragents.ContainsValue(item.Edrpou))
                {
                  Logger.LogTrace(AutoSendPrimaryTh, "Скасовано згідно переліку контрагента");
                  docFilteredOff = true;
                }
              }
              else
              {
                if (!string.IsNullOrEmpty(item.Edrpou) && !contragents.ContainsValue(item.Edrpou))
                {
                  Logger.LogTrace(AutoSendPrimaryTh, "Скасовано згідно переліку контрагента");
                  docFilteredOff = true;
                }
              }
            }

            // Filtered documents are rejected with code 2 but, unlike in the tax-invoice worker,
            // they do not advance progress.
            if (docFilteredOff)
            {
              rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
              continue;
            }
            sendingCount++;
            autoProcDocs.Add(item);
          }
          else 
          {
            Logger.LogTrace(AutoSendPrimaryTh, "Скасовано згідно стану документа");
            rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
            continue;
          }

        }

        Logger.LogTrace(AutoSendPrimaryTh, $"Після відбору згідно налаштувань до відправки {autoProcDocs?.Count} документів");
        // The same handshake as the tax-invoice worker: signal, then wait at the gate, or just
        // signal when nothing is left.
        if (sendingCount > 0)
        {
          WaitHandle.SignalAndWait(castParam.BeginSendWaitHandle, castParam.SendWaitHandle);
          Logger.LogTrace(AutoSendPrimaryTh, "Початок відправки документів");
          foreach (var item in autoProcDocs)
          {
            // A stop request returns at once, skipping the final trace.
            if (castParam.StopImmediatelyEventHandler(this))
            {
              Logger.LogTrace(AutoSendPrimaryTh, "відправку перевано користувачем");
              return;
            }

            Logger.LogTrace(AutoSendPrimaryTh, $"Початок відправки документа {item.Code} {item.CharCode} {item.DocNum} {item.DocDate?.ToString("dd.MM.yyyy")} {item.Edrpou}");
            long cardCode = item.Code;

            try
            {
              // The period is the first of the document's month: for a date on the 17th, AddDays(1
              // - 17) moves it back 16 days. Without a date, the first of the current month is
              // used.
              DateTime docPeriod = item.DocDate != null ? item.DocDate.Value.AddDays(1 - item.DocDate.Value.Day) : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

              string docPtnEdrpou = item.Edrpou;
              string docPtnName = item.DocPtnName;

              bool isUnifiedEdkSrv;
              ISrvSendPrimaryDocument srv;
              RTFDoc.SendProto sendLog;
              using (Provider prov = ZServicePool.GlobalInstance.GetProvider())
              {
                // Starts as true, so the embedded service never gets key copies. For a remote
                // service it becomes the answer of AreKeysUploaded.
                isUnifiedEdkSrv = true;
                if (_EmbedServices)
                {
                  srv = new SrvSendPrimaryDocument();
                }
                else
                {
                  srv = prov.GetService<ISrvSendPrimaryDocument>();
                  isUnifiedEdkSrv =
                    prov.GetService<IConfigurable>().AreKeysUploaded(_Ctx.FirmCode);
                }
                Logger.LogTrace(AutoSendPrimaryTh, "Виклик сервісу відправки");
                sendLog = srv.Send(item, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.UseOCSP_TSP, _Ctx.UseGovTSP, _Ctx.PrintDocRek, _Ctx.IsLocal, _Ctx.IsUnifiedAutoProc, Ctx.IsLocalAutoProc, isUnifiedEdkSrv ? null : _Keys);
                Logger.LogTrace(AutoSendPrimaryTh, "Виклик сервісу відправки завершено");
              }

              // The stored send state is read after sending.
              DocSendStt sendStt = (DocSendStt)ObjHelper.GetReps.GetDocSendStt(item.Code);
              StringBuilder sb = new StringBuilder();
              string sender = null;
              bool sendFailed;
              // The SignedForSend, Imported_Sent and ToCancel states count as success even when
              // log entries report failures. Any other state fails only if some log entry has
              // Failed set.
              switch (sendStt)
              {
                case DocSendStt.SignedForSend:
                case DocSendStt.Imported_Sent:
                case DocSendStt.ToCancel:
                  sendFailed = false;
                  break;
                default:
                  sendFailed = sendLog.Any(x => x.Failed);
                  break;
              }

              if (!sendFailed)
              {
                Logger.LogTrace(AutoSendPrimaryTh, "Відправлено успішно");
                Interlocked.Increment(ref _SentDocCnt);

                // The send-style text is filled only for link-only documents and is otherwise
                // empty.
                string message = string.Format(_BaseTextTemplate, item.CharCode + " " + item.FullName, PeriodInfo.GetPeriodAnsiName(docPeriod, EPeriodType.None, true)) +
                  string.Format("відправлено {0} контрагенту - {1} {2}", item.OnlyHref ? "у вигляді посилання" : "", docPtnEdrpou, docPtnName);
                if (sendLog.Count > 0 && !string.IsNullOrEmpty(sendLog[0].WarnMessage))
                {
                  message += Environment.NewLine + "Попередження: " + sendLog[0].WarnMessage;
                }
                sb.AppendLine(message);
                castParam.ModifiedDocs.Add(new MailRcvModifiedItem(item.Code));
              }
              else
              {
                Logger.LogTrace(AutoSendPrimaryTh, "Помилка відправки " + sendLog?.FirstOrDefault()?.Message);
                // A failure without log entries produces no journal message and no rejection.
                if (sendLog.Count > 0)
                {
                  sender = sendLog[0].Message;
                  sb.AppendLine(string.Format(_BaseTextTemplate, item.CharCode + " " + item.FullName, PeriodInfo.GetPeriodAnsiName(docPeriod, EPeriodType.None, true)) +
                     string.Format(" не відправлено контрагенту - {0} {1}.\r\n  Причина:" + sendLog[0].Message, docPtnEdrpou, docPtnName));
                }
              }

              if (sb.Length > 0)
              {
                OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, item.Code, sb.ToString(), sender));
              }
            }
            catch (Exception err)
            {
              // If a stop was requested, the error is not journalled or rejected at all.
              Logger.LogTrace(AutoSendPrimaryTh, "Помилка " + err.ToString());
              //Журналируем сообщение
              if (castParam.StopImmediatelyEventHandler(this))
              {
                return;
              }

              DateTime docPeriod = item.DocDate != null ? item.DocDate.Value.AddDays(1 - item.DocDate.Value.Day) : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
              string docPtnEdrpou = item.Edrpou;
              string docPtnName = item.DocPtnName;
              string errorText = string.Format(_BaseTextTemplate, item.CharCode + " " + item.FullName, PeriodInfo.GetPeriodAnsiName(docPeriod, EPeriodType.None, true)) +
                 string.Format("не відправлено контрагенту  - {0} {1}.\r\n  Під час відправки виникла помилка: {2}", docPtnEdrpou, docPtnName, err.GetBaseException().Message);

              // Removes the generic mail-send error line from the message, leaving the rest of the
              // text.
              errorText = errorText.Replace("Під час відправки виникла помилка: SpecOp error: Помилка відправки пошти\r\n", "");

              // The card-linked message and the code 4 rejection are written only while the card
              // still has a CODE field.
              System.Collections.Generic.Dictionary<string, object> result = ObjHelper.GetReps.GetCardFieldsData(item.Code, new string[] { "CODE" });
              if (result != null && result.ContainsKey("CODE"))
              {
                rtf.AddRejectedDoc(cardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, true);
                OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, item.Code, errorText));
              }
              else
              {
                OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, errorText));
              }
              Logger.LogException("PrimarySendToContProcItem.ProcessSendPrimaryToContractorThr", err);
            }
            // Reports progress in roughly 1% steps. Below 100 documents allDocProgress is 0 and
            // every document reports; with 250 documents it is 2 and every second one does.
            int allDocProgress = _AllDocCnt / 100;
            Interlocked.Increment(ref _Processed);
            if (ProgressEvent != null)
            {
              if (allDocProgress == 0 || _Processed % allDocProgress == 0)
              {
                ProgressEvent(null, new ProgressEventArgs() { Max = _AllDocCnt, Cur = _Processed });
              }
            }
          }
        }
        else
        {
          // No documents survived filtering, so the worker only signals the coordinator and never
          // waits on the gate.
          castParam.BeginSendWaitHandle.Set();
        }
        Logger.LogTrace(AutoSendPrimaryTh, "Завершення відправки");
      }
      catch (Exception ex)
      {
        // Still sets the begin handle so the coordinator's wait completes. If the worker was
        // already paused at the gate, this set has no further effect.
        Logger.LogException(ex);
        (param as ProcSendThrParamBase)?.BeginSendWaitHandle.Set();
      }
    }

    /// <summary>Проверка, что документ типа, который можно отправлять контрагенту</summary>
    /// <param name="docInfo">Информация о документе</param>
    /// <returns>Признак, что документ можно отправлять зависимо от его состояния</returns>
    protected virtual bool CanProcessSendContractor(RTFDoc.PrimaryDocInfo docInfo, bool isPrimary)
    {
      // For tax invoices, a person status of Refused, CancelReceived, Cancel or CorrReceived
      // blocks the send. An exchange code other than None or Single also blocks it. For Single,
      // the last branch can set the result back to true. For primary documents only DocDate is
      // checked.
      bool retVal = true;
      DMFEnvironment.GetObject<IDFDocs>();

      if (!isPrimary)
      {
        if (docInfo.SendPersonStatus.HasValue)
        {
          if (docInfo.SendPersonStatus.Value == NaklStatus.Refused || docInfo.SendPersonStatus.Value == NaklStatus.CancelReceived
            || docInfo.SendPersonStatus.Value == NaklStatus.Cancel || docInfo.SendPersonStatus.Value == NaklStatus.CorrReceived)
          {

            retVal = false;
          }
        }
        if (docInfo.XChgCode != null)
        {
          // Single exchange with a person status present and with a CancelReceived or CorrReceived
          // status, or a ToAnswer, Sent or Wait send state, returns true even if the status test
          // above blocked the document.
          if (docInfo.XChgCode != DFXchgCode.None && docInfo.XChgCode != DFXchgCode.Single)
          {
            retVal = false;
          }
          else if (docInfo.XChgCode == DFXchgCode.Single && docInfo.SendPersonStatus != null && (docInfo.SendPersonStatus == NaklStatus.CancelReceived
            || docInfo.SendPersonStatus == NaklStatus.CorrReceived || docInfo.SendStt == DocSendStt.ToAnswer || docInfo.SendStt == DocSendStt.Sent
            || docInfo.SendStt == DocSendStt.Wait))
          {
            retVal = true;
          }
        }
      }

      //4. проверить дату документа на соответсвие фильтрам (неотправлять, пока дата не верная).
      if (isPrimary && docInfo.DocDate == DateTime.MinValue)
      {
        // A null DocDate is not equal to DateTime.MinValue, so undated primary documents pass this
        // check.
        retVal = false;
      }
      return retVal;
    }

    /// <summary>Проверка, что документ подлежит отправке по фильтру</summary>
    /// <param name="docInfo">Информация о документе</param>
    /// <returns>Признак, что документ подлежит отправке</returns>
    protected virtual bool CanProcessAccordingToFilter(RTFDoc.PrimaryDocInfo docInfo, bool isPrimary)
    {
      // The two-argument form passes no log list.
      return CanProcessAccordingToFilter(docInfo, isPrimary, null);
    }

    /// <summary>
    /// Only tax invoices can be filtered out here. With RstSendOnlyRegRK set, an unexchanged Дод2
    /// form is refused when its processing speciality is SENDER, or when it lacks the RegistredDPA
    /// status. The log list is not written in this body.
    /// </summary>
    protected virtual bool CanProcessAccordingToFilter(RTFDoc.PrimaryDocInfo docInfo, bool isPrimary, List<LogDocItem> log)
    {
      ObjHelper.GetReps.GetCardFieldsData(docInfo.Code, new string[] { "CRTUSER", "MODUSER" });
      if (!isPrimary)
      {
        if (_Sett.RstSendOnlyRegRK && docInfo.XChgCode == DFXchgCode.None && NaklFunction.IsD2Form(docInfo.FormCode))
        {
          if (docInfo.ProcSpec == NaklProcSpeciality.SENDER)
          {
            return false;
          }
          else if (!docInfo.SendDPAStatus.HasValue || docInfo.SendDPAStatus.Value != NaklStatus.RegistredDPA)
          {
            return false;
          }
        }
      }

      return true;
    }

    /// <summary>Проверка документа на наличие блокировки</summary>
    /// <param name="docInfo">Информация о документе</param>
    /// <param name="actionName">Имя действия с документом</param>
    /// <param name="blockedList">Список с сообщениями о заблокированных документах</param>
    /// <returns>Признак, что документ заблокирован</returns>
    protected virtual bool CheckForBlocking(
      RTFDoc.PrimaryDocInfo docInfo,
      string actionName,
      ref List<string> blockedList)
    {
      // A document counts as locked when a resource id is registered for its card.
      bool retVal = ObjHelper.GetBlockedResource.GetDocResourceID(docInfo.Code) != Guid.Empty;

      if (retVal)
      {
        // The Print, Open, Copy and CheckMail actions are not blocked by a lock, so the result is
        // forced back to false for them.
        if (actionName == "Print" || actionName == "Open" || actionName == "Copy" || actionName == "CheckMail")
        {
          retVal = false;
        }
      }

      string docInfoString = string.Format("[{0}] - {1}", docInfo.DocNum, docInfo.DocName);
      // The list is created even when the document is not locked, so callers always get a non-null
      // list back. Only locked documents add their "[number] - name" line.
      if (blockedList == null)
      {
        blockedList = new List<string>();
      }
      if (retVal)
      {
        blockedList.Add(docInfoString);
      }
      return retVal;
    }

    /// <summary>Повернути кількість дозволених потоків для множинної обробки</summary>
    /// <param name="docs">Список документів</param>
    protected virtual int GetAllowedThreadCount(RTFDoc.PrimaryDocInfoList docs)
    {
      int retVal;
      // The configured thread count per processor times Environment.ProcessorCount; for example 2
      // and 8 processors give 16 threads.
      retVal = ObjHelper.GetRTFs.GetAutoprocThrdCnt() * Environment.ProcessorCount;

      Logger.LogDebug("PrimarySendToContProcItem.GetAllowedThreadCount", "Contr: threads = " + retVal.ToString());
      return retVal;
    }

    /// <summary>Типи первинних документів, які слід відбирати і обробляти,якщо в параметрах задачі список типів вважається пустим</summary>
    protected List<SDoc> DefaultDocTypes
    { get { var docTypes = AutoProcHelper.GetHBSDOCType(false); var retVal = new List<SDoc>(); foreach (RTFTmplDS.HBSDOCRow docRow in docTypes) { retVal.Add((SDoc)docRow.CODE); } return retVal; } }

    public LogEnum LogEnumName { get => _LogEnumName; set => _LogEnumName = value; }

    public AutoProcItemSettBase Settings => _Sett;

    public Type MonitorType => _MonitorType;

    public bool NeedRefreshMonitor => true;

    /// <summary>
    /// Loads partner licence dates for the firm. Both worker threads read them without locking, so
    /// this must finish before Run starts the threads.
    /// </summary>
    public bool PreStart()
    {
      _PartnLicDates = ObjHelper.GetPartner.GetPartnerLicStates(this._Ctx.FirmCode);

      return true;
    }

    public PreStartResult PreStartAndGatherSignNeeds()
    {
      // Stamp-only signing stays allowed only when a status-group list is configured and none of
      // its groups in SttNav lacks CanUseForSplittedSigning. For example, included groups 1 and 3,
      // where group 3 does not allow it, turn it off.
      List<int> sttIDs = _Sett.IncludedDocStatusGroups;
      bool useOnlyStamp = true;
      if (sttIDs == null)
      {
        useOnlyStamp = false;
      }
      else
      {
        foreach (NaklSndStatusGroup stt in this.SttNav)
        {
          if (sttIDs.Contains(stt.Num) && !stt.CanUseForSplittedSigning)
          {
            useOnlyStamp = false;
            break;
          }
        }
      }
      // Stored in settings and read by the tax-invoice worker, both in filtering and when deciding
      // whether to set the ERPN flag.
      _Sett.UseOnlyStampKey = useOnlyStamp;
      //Отримуємо вид підпису згідно виду первинного документу
      string[] arr = _Sett.GetPropValue("DocTypes").ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
      // The DocTypes property is a comma-separated list of numeric SDoc codes. Each code is mapped
      // to the form part whose signature it needs. An empty list leaves formParts null.
      List<ZFormPartSubSys> formParts = null;
      if (arr.Length > 0)
      {
        formParts = new List<ZFormPartSubSys>();
        foreach (string s in arr)
        {
          ZFormPartSubSys formPart = SignSettHelper.GetFormPartForSDocType((SDoc)Convert.ToInt16(s));
          formParts.Add(formPart);
        }
      }

      // The caller gets the signature subsystems needed and whether the stamp key alone is enough.
      return new PreStartResult() { SignSubSys = formParts, CanUseStampOnly = useOnlyStamp };
    }


    /// <summary>
    /// Receives documents from every worker's own list after the joins. Only the Sent or successful
    /// results are added.
    /// </summary>
    private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();
    public List<IMailRcvModifiedItem> ModifiedDocs { get => _ModifiedDocs; set => _ModifiedDocs = value; }
    #endregion //IAutoProcItem
  }
}
