/*
 * Runs one automatic pass over a firm's incoming documents through a fixed sequence of optional
 * stages chosen by ProcIncomingSettings: file export, a separate GNAU XML export, auto-approval of
 * partner documents, sending excise documents for registration, and building, signing and mailing
 * registration queries. Run reads the settings and context that InitAfterCreate stores, so that
 * call must come first. PreStartAndGatherSignNeeds reads the same flags to report which signing
 * sub-systems and sign states a run will need. Progress and log messages leave through the three
 * public events, sometimes from worker threads started for the query stage. Query preparation and
 * the resending of existing queries share SendGovQry, which reports whether any file was sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DMF.Config;
using DMF.Document;
using ZvitData;
using ZvitDocFlowInterface.Rst;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.Model;
using ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Mechanics.AutomaticProcessing;
using ZvitShared.Mechanics.AutomaticProcessing.Services;
using ZvitShared.MailFiltering;
using DocSignDataTable = ZvitData.RepDS.DOCSIGNDataTable;

namespace ZvitShared.AutomaticProcessing.Processors;

/// <summary>
/// Holds no state besides what InitAfterCreate stores and what Run sets at its start, so Run and
/// PreStartAndGatherSignNeeds must follow InitAfterCreate.
/// </summary>
public class ProcessIncomingDocuments : IAutoProcItem
{
    /// <summary>
    /// Message prefix naming a document: {0} takes the document name and {1} the period text from
    /// PeriodInfo.GetPeriodAnsiName, and callers append the outcome phrase.
    /// </summary>
    private static readonly string _BaseTextTemplate =
        "Документ {0} з періоду {1} ";

    private Type _MonitorType;
    /// <summary>
    /// Null when the settings given to InitAfterCreate are not a ProcIncomingSettings, because of
    /// the as cast there.
    /// </summary>
    private ProcIncomingSettings _Settings;
    private Ctx _Ctx;
    /// <summary>
    /// Signing keys copied from the context's key cache. Run fills this list only when services are
    /// not embedded, and the excise sender receives it only when the service reports that the
    /// firm's keys are not uploaded.
    /// </summary>
    private List<SendingKey> _Keys;
    /// <summary>
    /// Set at the start of each Run. True means the services run in-process, with keys placed in a
    /// detached context instead of being passed with each send.
    /// </summary>
    private bool _EmbedServices;

    public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;

    public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;

    public event EventHandler<ProgressEventArgs> ProgressEvent;

    /// <summary>
    /// Forwards a log entry to LoggerEvent with procItem as sender; a null item or null args drops
    /// the entry silently. Query-stage workers also call this, so handlers can run on those
    /// threads.
    /// </summary>
    public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
        if (procItem == null || args == null)
            return;
        if (LoggerEvent != null)
            LoggerEvent((object)procItem, args);
    }

    /// <summary>
    /// Uses the same null guard as OnSaveLogEvent but forwards to StatusEvent.
    /// </summary>
    public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
        if (procItem == null || args == null)
            return;
        if (StatusEvent != null)
            StatusEvent((object)procItem, args);
    }

    /// <summary>
    /// Raises ProgressEvent with this instance as sender; both AutoExport runs receive it as their
    /// progress callback.
    /// </summary>
    public void OnProgress(int cur, int max)
    {
        if (ProgressEvent == null)
            return;
        ProgressEvent((object)this, new ProgressEventArgs()
        {
            Cur = cur,
            Max = max
        });
    }

    /// <summary>
    /// Stores the monitor type, the settings and the context that every later call reads; nothing
    /// is validated here.
    /// </summary>
    public void InitAfterCreate(
        Type monitorType,
        AutoProcItemSettBase sett,
        Ctx context)
    {
        _MonitorType = monitorType;
        _Settings = (object)sett as ProcIncomingSettings;
        _Ctx = context;
    }

    /// <summary>
    /// Runs the enabled stages one after another on the calling thread. The query stage may start
    /// worker threads, but it waits for all of them before returning. stopImmediately is polled in
    /// the excise stage and handed to both exports.
    /// </summary>
    public void Run(
        ProcStopImmediatelyEventHandler stopImmediately,
        ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
    {
        // Services are embedded when the global config says so, when the environment is a client
        // with a local-only provider, or when the context is a local auto-processing run.
        _EmbedServices = ObjHelper.GetGlobalConfig.IsEmbeddedFB ||
                           (DMFEnvironment.CurrEnvironment.Provider.OnlyLocal && DMFEnvironment.IsClient) ||
                           Ctx.IsLocalAutoProc;
        if (_EmbedServices)
        {
            // The detached context receives the cached keys as a list, so in-process services can
            // sign without keys being passed per call.
            CtxDetached instance = CtxDetached.GetInstance(_Ctx.FirmCode, _Ctx.IdUser, _Ctx.UseOCSP_TSP,
                _Ctx.UseGovTSP, _Ctx.PrintDocRek, _Ctx);
            instance.KeysCache.Put(_Ctx.KeysCache.ToList());
        }
        else
        {
            // Each cached certificate becomes a SendingKey carrying its key body, password, token,
            // serial, code and appointment, ready to hand to a remote sending service.
            _Keys = new List<SendingKey>();
            foreach (CertSk certSk in _Ctx.KeysCache)
                _Keys.Add(new SendingKey()
                {
                    Appointment = certSk.CertAppointment,
                    Serial = certSk.Serial,
                    SkBody = certSk.Sk,
                    Token = certSk.Token,
                    SkPwd = certSk.Pwd,
                    Code = certSk.CertCode
                });
        }

        // This export runs only when it is enabled, document types are set and the export folder
        // already exists. A missing folder skips the stage without a log entry.
        if (_Settings is { Export: true, DocTypes: not null } &&
            Directory.Exists(_Settings.ExportPath))
        {
            // The export kind and the WithFinKvt flag follow the two checkboxes. Both on gives
            // Both with fin-kvit true, and both off gives Both with fin-kvit false. Only ERPN
            // gives Gov and only Partner gives Ptn, each with fin-kvit true.
            AutoExpKind expKind = default(AutoExpKind);
            bool finKvitKind = true;
            if (_Settings.ExportERPN == _Settings.ExportPartner)
            {
                expKind = AutoExpKind.Both;
                finKvitKind = _Settings.ExportERPN;
            }
            else if (_Settings.ExportERPN)
                expKind = AutoExpKind.Gov;
            else if (_Settings.ExportPartner)
                expKind = AutoExpKind.Ptn;
            else
                finKvitKind = false;
            // When the matching Use flag is off, the start date falls back to DateTime.MinValue
            // and the end date to null, so the export has no bound on that side.
            new AutoExport(_Ctx, expKind,
                    !_Settings.UseDateBeg || !_Settings.DateBeg.HasValue
                        ? DateTime.MinValue
                        : _Settings.DateBeg.Value,
                    !_Settings.UseDateEnd ? new DateTime?() : _Settings.DateEnd, _Settings.ExportPath,
                    _Settings.ExportType, _Settings.ExportAddPartnerID, _Settings.ExportSplitDocsIntoFolders,
                    _Settings.ExportAddDocProt, _Settings.ExportAddDocAttach, this, RTFDocRoute.Incoming,
                    _Settings.DocTypes, _Settings.UseNewDBFExportFormat, false, stopImmediately,
                    new ProgressEventHandler(OnProgress))
                { CharCodes = _Settings.CharCodes, WithFinKvt = finKvitKind, MergePDFIntoSingleFile = _Settings.MergePDFIntoSingleFile }
                .Run();
        }

        // Runs independently of the Export flag and the folder check above. It uses fixed values:
        // kind Both, GNAU XML format, no document-type filter and the default route, plus the
        // registered-only flag from settings.
        if (_Settings.ExportGNAUEnabled && !string.IsNullOrEmpty(_Settings.ExportGNAUPath))
        {
            new AutoExport(_Ctx, AutoExpKind.Both,
                    !_Settings.UseDateBeg || !_Settings.DateBeg.HasValue
                        ? DateTime.MinValue
                        : _Settings.DateBeg.Value,
                    !_Settings.UseDateEnd ? new DateTime?() : _Settings.DateEnd, _Settings.ExportGNAUPath,
                    AutoExportFormatType.GNAUXml, false, false,
                    _Settings.ExportAddDocProt, _Settings.ExportAddDocAttach, this, default(RTFDocRoute),
                    null,
                    _Settings.UseNewDBFExportFormat, _Settings.ExportGNAURegisteredOnly,
                    stopImmediately, new ProgressEventHandler(OnProgress))
                .Run();
        }

        // For each partner in the stored model, finds the card codes of matching documents in a
        // date window and hands them to sendPartner, which approves or forwards them.
        if (_Settings.AutoAccept)
        {
            List<Partner> partnerLists = new List<Partner>();
            partnerLists.AddRange(AutoAcceptModel.getModelFromString(_Settings.AutoAcceptModel).Partners);
            DateTime date1 = DateTime.MinValue;
            DateTime date2 = DateTime.MinValue;
            if (_Settings.UseDateBeg && _Settings.DateBeg.HasValue)
                date1 = _Settings.DateBeg.Value;
            // The window ends at DateEnd when that is used and set, otherwise today. With no
            // usable start date it starts 15 days before the end, so an end of today gives a
            // window from today minus 15 days through today.
            date2 = _Settings.UseDateEnd && _Settings.DateEnd.HasValue
                ? _Settings.DateEnd.Value
                : DateTime.Today;
            if (date1.Equals(DateTime.MinValue))
                date1 = date2.AddDays(-15.0);
            List<long> cardCodeList = new List<long>();
            // An empty partner model is replaced by one blank Partner, so the lookup still runs
            // once with empty partner fields.
            if (!partnerLists.Any<Partner>())
                partnerLists.Add(new Partner());
            foreach (var partner in partnerLists)
            {
                // Duplicate card codes are removed. The delay in days is passed only when
                // AutoAcceptDelay is on; otherwise zero is passed.
                cardCodeList = ObjHelper.GetRTFs.GetCardCodeListFromDocumentPartner(_Ctx.FirmCode,
                    partner.Edrpo, partner.Dept, partner.TemplatesList, date1, date2,
                    _Settings.AutoAcceptDelay ? _Settings.AutoAcceptDelayDays : 0).Distinct<long>().ToList<long>();
                // The start message is logged only when documents were found, and sendPartner
                // returns at once on an empty list. The closing message below is logged in every
                // case.
                if (cardCodeList.Count > 0)
                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
                        "Розпочато автоматичне погодження первинних документів" +
                        (string.IsNullOrEmpty(partner.Edrpo)
                            ? string.Empty
                            : " для контрагента " + partner.Edrpo +
                              (string.IsNullOrEmpty(partner.Dept) ? "" : "-" + partner.Dept)) + ". " +
                        string.Format("Для погодження призначено {0} документів", cardCodeList.Count)));
                sendPartner(cardCodeList);
            }

            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
                "Автоматичне погодження первинних документів завершено."));
        }

        // Finds outgoing bookkeeping documents of the four listed excise kinds in the date range,
        // loads their invoice rows, then sends each one to the registration service.
        if (_Settings.SendExciseSecondCopy)
        {
            RTFDocRstParams rstNaklParamsForRegistInDpa =
                CreateRstNaklParamsForRegistInDPA(new List<SDoc>()
                {
                    SDoc.sdocTypeGsbdCnvlMlkExctKvtOutDoc,
                    SDoc.sdocTypeGsbdCnvlMlkExctKvtInDoc,
                    SDoc.sdocTypeGsbdFrztJuicExctKvtOutDoc,
                    SDoc.sdocTypeGsbdFrztJuicExctKvtInDoc
                });
            // The first pass loads main-table rows per document. Documents with no rows are left
            // out of the second pass, and load failures are logged and skipped.
            List<PrimaryDocInfo> exciseDocsForReg = ObjHelper.GetRtfDoc.GetExciseDocsForReg(rstNaklParamsForRegistInDpa);
            PairList<PrimaryDocInfo, List<NaklMainTableItem>> pairList = new PairList<PrimaryDocInfo, List<NaklMainTableItem>>();
            if (exciseDocsForReg != null && exciseDocsForReg.Count != 0)
            {
                foreach (PrimaryDocInfo docInfo in exciseDocsForReg)
                {
                    // stopImmediately is asked before each document, and a true answer ends the
                    // loop. The sending loop below asks again before each send.
                    if (!stopImmediately(this))
                    {
                        try
                        {
                            List<NaklMainTableItem> itemMainTableDataList2 =
                                ObjHelper.GetNakl.GetMainTableDataList(new List<long>()
                                {
                                    docInfo.Code
                                });
                            if (itemMainTableDataList2.Count > 0)
                            {
                                pairList.AddPair(docInfo, itemMainTableDataList2);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The message joins the document name and date with the base
                            // exception's message.
                            string saveMessage = string.Format("Документ {0} з періоду {1} ", (object)
                                docInfo.DocName, (object)docInfo.DocDate) +
                                "не відправлено на реєстрацію в ДПС.\r\n Під час відкриття виникла помилка: " + ex.GetBaseException().Message;
                            Dictionary<string, object> cardFieldsData = ObjHelper.GetReps.GetCardFieldsData(
                                docInfo.Code, new string[1]
                                {
                                    "CODE"
                                });
                            // The entry is linked to the document's card only when the card still
                            // yields a CODE field; otherwise it is logged against the firm alone.
                            if (cardFieldsData != null && cardFieldsData.ContainsKey("CODE"))
                                OnSaveLogEvent(this,
                                new AutoProcessLoggerEventArgs(new long?(_Ctx.FirmCode),
                                    _Ctx.IdUser, new long?(docInfo.Code), saveMessage));
                            else
                                OnSaveLogEvent((IAutoProcItem)this,
                                    new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, saveMessage));
                        }
                    }
                    else
                        break;
                }

                // The second pass sends each collected document, and every call tells the service
                // the total number of collected documents.
                foreach (ZPair<PrimaryDocInfo, List<NaklMainTableItem>> zpair in pairList)
                {
                    if (!stopImmediately(this))
                    {
                        List<NaklMainTableItem> naklMainTableItemList1 = zpair.PE2;
                        try
                        {
                            // A provider is taken from the global pool for each document and
                            // disposed after its send, including when the loop breaks.
                            using (Provider provider = ZServicePool.GlobalInstance.GetProvider())
                            {
                                bool flag = true;
                                ISrvSendNaklToDPA srvSendNaklToDpa;
                                // In embedded mode the sending service is created locally and flag
                                // stays true, so no keys are passed. Otherwise the pooled service
                                // is used, and keys go with the send only when the server reports
                                // that this firm's keys are not uploaded.
                                if (_EmbedServices)
                                {
                                    srvSendNaklToDpa = new SrvSendNaklToDPA();
                                }
                                else
                                {
                                    srvSendNaklToDpa = provider.GetService<ISrvSendNaklToDPA>();
                                    flag = provider.GetService<IConfigurable>().AreKeysUploaded(_Ctx.FirmCode);
                                }

                                FolderExportCounters folderCounters = new FolderExportCounters();
                                // Send returns the send protocol and the updated folder counters,
                                // which start fresh for each document. AddrBookId must have a
                                // value, because .Value is read here.
                                var sendResult = srvSendNaklToDpa.Send(naklMainTableItemList1,
                                    _Settings.AddrBookId.Value, pairList.Count, null, ref folderCounters,
                                    _Ctx.FirmCode,
                                    _Ctx.IdUser, _Ctx.UseOCSP_TSP, _Ctx.UseGovTSP, _Ctx.PrintDocRek,
                                    _Ctx.IsLocal,
                                    _Ctx.IsUnifiedAutoProc, Ctx.IsLocalAutoProc,
                                    flag ? (List<SendingKey>)null : _Keys);
                                var rtfSendProto = sendResult.Item1;
                                folderCounters = sendResult.Item2;
                                // A stop sign in the protocol ends the whole sending loop, not
                                // just this document.
                                if (rtfSendProto.StopSign)
                                    break;
                                // The partner check result is read from the rows before the reload
                                // below, which replaces the list with fresh rows.
                                PartnerCheckDocResult checkStatus = naklMainTableItemList1[0]
                                    .PartnerCheckDocResultCur;
                                // The rows are reloaded by card code, so the status checks below
                                // see the state the send wrote.
                                naklMainTableItemList1 =
                                    ObjHelper.GetNakl.GetMainTableDataList(new List<long>()
                                    {
                                        naklMainTableItemList1[0].CardCode
                                    });
                                NaklMainTableItem naklMainTableItem = naklMainTableItemList1[0];
                                NaklStatus naklSendDpaStatus =
                                    ObjHelper.GetNakl.GetNaklSendDPAStatus(naklMainTableItem.CardCode);
                                StringBuilder stringBuilder = new StringBuilder();
                                string str = (string)null;
                                // The outcomes are checked in order. Status SENDED logs success,
                                // plus a note when partner data differ from the register. A Failed
                                // send status logs a generic error. Otherwise the failed protocol
                                // items are joined as the reason. If none of these applies,
                                // nothing is logged.
                                if (naklSendDpaStatus == NaklStatus.SENDED)
                                    stringBuilder.AppendLine(string.Format(ProcessIncomingDocuments._BaseTextTemplate,
                                        naklMainTableItem.DocName,
                                        PeriodInfo.GetPeriodAnsiName(naklMainTableItem.PERDATE,
                                            naklMainTableItem.PERTYPE)) + "відправлено на реєстрацію в ДПС" + (
                                        checkStatus == PartnerCheckDocResult.NotEquals
                                            ? "; дані контрагента у документі відрізняються від відповідних даних Єдиного довідника контрагентів"
                                            : string.Empty));
                                else if (naklMainTableItem.SendStt == DocSendStt.Failed)
                                {
                                    // str carries the short failure text, which the log call below
                                    // also passes as a separate detail.
                                    str = "Під час відправки виникла помилка";
                                    stringBuilder.AppendLine(string.Format(ProcessIncomingDocuments._BaseTextTemplate,
                                            naklMainTableItem.DocName,
                                            PeriodInfo.GetPeriodAnsiName(naklMainTableItem.PERDATE,
                                                naklMainTableItem.PERTYPE)) +
                                        "не відправлено на реєстрацію в ДПС.\r\n" + str);
                                }
                                else if (rtfSendProto != null && rtfSendProto.Count > 0)
                                {
                                    // Only protocol items marked Failed contribute; with none, the
                                    // reason is empty but the entry is still logged.
                                    List<string> source = new List<string>();
                                    foreach (SendMessageProtoItem sendMessageProtoItem in rtfSendProto)
                                    {
                                        if (sendMessageProtoItem.Failed)
                                            source.Add(sendMessageProtoItem.Message);
                                    }

                                    str = string.Join(Environment.NewLine, source.ToArray());
                                    stringBuilder.AppendLine(string.Format(
                                        ProcessIncomingDocuments._BaseTextTemplate, naklMainTableItem.DocName,
                                        PeriodInfo.GetPeriodAnsiName(naklMainTableItem.PERDATE,
                                            naklMainTableItem.PERTYPE)) +
                                        "не відправлено на реєстрацію в ДПС.\r\n  Причина:" + str);
                                }

                                // str goes to the log as a second detail argument, so the failure
                                // reason is kept apart from the full message. It stays null on
                                // success.
                                if (stringBuilder.Length > 0)
                                {
                                    this.OnSaveLogEvent((IAutoProcItem)this,
                                    new AutoProcessLoggerEventArgs(new long?(_Ctx.FirmCode),
                                        _Ctx.IdUser, new long?(naklMainTableItemList1[0].CardCode),
                                        stringBuilder.ToString(), str));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The message uses the first row of whichever list the variable holds
                            // at that moment: the original rows, or the reloaded ones if the
                            // exception came later.
                            string saveMessage = string.Format(ProcessIncomingDocuments._BaseTextTemplate,
                                    naklMainTableItemList1[0].DocName,
                                    PeriodInfo.GetPeriodAnsiName(naklMainTableItemList1[0].PERDATE,
                                        naklMainTableItemList1[0].PERTYPE)) +
                                "не відправлено на реєстрацію в ДПС.\r\n  Під час відправки виникла помилка: " +
                                ex.GetBaseException().Message;
                            // This is the same card check as in the first pass: the entry is
                            // linked to the card only when CODE can be read for it.
                            Dictionary<string, object> cardFieldsData = ObjHelper.GetReps.GetCardFieldsData(
                                naklMainTableItemList1[0].CardCode, new string[1]
                                {
                                    "CODE"
                                });
                            if (cardFieldsData != null && cardFieldsData.ContainsKey("CODE"))
                                OnSaveLogEvent((IAutoProcItem)this,
                                new AutoProcessLoggerEventArgs(new long?(_Ctx.FirmCode),
                                    _Ctx.IdUser, new long?(naklMainTableItemList1[0].CardCode),
                                    saveMessage));
                            else
                                OnSaveLogEvent((IAutoProcItem)this,
                                    new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, saveMessage));
                        }
                    }
                    else
                        break;
                }
            }
        }

        // In this stage, invoices that already have a registration query only have that query
        // resent. Invoices without one get new queries built, signed and mailed.
        if (!_Settings.SendGovQuery)
            return;
        INakl nakl = ObjHelper.GetNakl;
        IReps reps = ObjHelper.GetReps;
        IGovQry govQry = ObjHelper.GetGovQry;
        // Sends empty progress args with a null sender before the stage starts, unlike OnProgress,
        // which passes this instance.
        if (ProgressEvent != null)
            ProgressEvent.Invoke((object)null, new ProgressEventArgs());
        OnSaveLogEvent((IAutoProcItem)this,
            new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" +
                                                                       ZvitShared.Resource.ZvitSharedResource
                                                                           .APIncomingProcessingStart));
        // Each date bound is null when its Use flag is off, and IgnoreWithKvt is passed straight
        // to the lookup.
        List<NaklQueryItem> naklQueries = nakl.GetNaklQueries((List<long>)null,
            !_Settings.UseDateBeg ? new DateTime?() : _Settings.DateBeg,
            !_Settings.UseDateEnd ? new DateTime?() : _Settings.DateEnd,
            _Settings.IgnoreWithKvt,
            _Ctx.FirmCode);
        Dictionary<long, int> dictionary = new Dictionary<long, int>();
        List<long> longList = new List<long>();
        List<NaklQueryItem> naklQueryItemList1 = new List<NaklQueryItem>();
        // An item with a positive GovQryCode already has a query, so the dictionary counts
        // invoices per query code. Every other item goes into two lists kept in the same order:
        // longList holds the codes and naklQueryItemList1 the items. For example, query A with two
        // invoices and query B with one give {A:2, B:1}.
        foreach (var naklQueryItem in naklQueries)
        {
            if (naklQueryItem.GovQryCode > 0L)
            {
                if (!dictionary.TryGetValue(naklQueryItem.GovQryCode, out int num))
                    dictionary.Add(naklQueryItem.GovQryCode, 1);
                else
                    dictionary[naklQueryItem.GovQryCode] = num + 1;
            }
            else
            {
                longList.Add(naklQueryItem.NaklCode);
                naklQueryItemList1.Add(naklQueryItem);
            }
        }

        // The current form code for the query type, chosen with the firm's IsFirmJur flag. It is
        // used for new queries and for AfterSendQry.
        long key = govQry.GetCurrentFormCodeForType(1, new bool?(_Ctx.IsFirmJur));
        // num1 counts invoices and num2 counts queries for the closing summary message.
        int num1 = 0;
        int num2 = 0;
        if (dictionary.Count > 0)
        {
            Mailer.SendBlockRecipientList recipients = new Mailer.SendBlockRecipientList();
            Dictionary<string, GovQrySignedBlockItem> govQryFilenames =
                new Dictionary<string, GovQrySignedBlockItem>();
            // Each existing query's signed file from the signing registry becomes a recipient and
            // is mapped by file name for SendGovQry. A query with no signing rows is still
            // counted, so {A:2, B:1} gives num2 = 2 and num1 = 3.
            foreach (long key1 in dictionary.Keys)
            {
                DocSignDataTable signingDataTable =
                    reps.GetDocumentSigningData(new long?(key1));
                if (signingDataTable.Count > 0)
                {
                    string filename = signingDataTable[0].FILENAME;
                    byte[] signfile = signingDataTable[0].SIGNFILE;
                    Mailer.SendBlockRecipient recipient = new Mailer.SendBlockRecipient(filename, signfile,
                        _Settings.AddrBookId.Value);
                    recipients.Add(recipient);
                    GovQrySignedBlockItem signedBlockItem = new GovQrySignedBlockItem()
                    {
                        CardCode = key1,
                        Body = signingDataTable[0].SIGNFILE
                    };
                    govQryFilenames.Add(signingDataTable[0].FILENAME, signedBlockItem);
                }

                ++num2;
                num1 += dictionary[key1];
            }

            // When the mailer accepts none of the files, both counters drop to zero and the
            // summary reports only new queries.
            if (!this.SendGovQry(govQryFilenames, recipients, key, reps, govQry))
            {
                num1 = 0;
                num2 = 0;
            }
        }

        // With no invoices needing new queries, the summary is logged now. Otherwise it is logged
        // only when sending new queries succeeds.
        if (!longList.Any<long>())
        {
            this.OnSaveLogEvent((IAutoProcItem)this,
                new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(
                    ZvitShared.Resource.ZvitSharedResource.APIncomingProcessingEnd, num2, num1)));
        }
        else
        {
            // Merging into one document, or a count of one thread, runs the work on this thread.
            // Otherwise the invoices are dealt round-robin to worker threads.
            int threadsCount = GetThreadsCount(longList.Count);
            bool flag1 = false;
            if (_Settings.MergeIntoSingleDocument || threadsCount == 1)
            {
                flag1 = PrepareAndSendGovQry(longList, key, naklQueryItemList1,
                    _Settings.MergeIntoSingleDocument, reps, nakl, govQry);
            }
            else
            {
                GovQryThParms[] threadParams = new GovQryThParms[threadsCount];
                for (int index = 0; index < threadsCount; ++index)
                    threadParams[index] = new GovQryThParms()
                    {
                        NaklCodes = new List<long>(),
                        Items = new List<NaklQueryItem>(),
                        FormCode = key,
                        RepsIf = reps,
                        GovQryIf = govQry,
                        NaklIf = nakl
                    };
                int num3 = 0;
                // Dealing round-robin keeps codes and items paired. With five invoices and two
                // threads, thread 0 gets indices 0, 2 and 4 and thread 1 gets 1 and 3, each in the
                // same order in both of its lists.
                for (int index = 0; index < longList.Count; ++index)
                {
                    threadParams[num3].NaklCodes.Add(longList[index]);
                    threadParams[num3].Items.Add(naklQueryItemList1[index]);
                    ++num3;
                    if (num3 == threadsCount)
                        num3 = 0;
                }

                List<Thread> threadList = new List<Thread>();
                foreach (GovQryThParms parameter in threadParams)
                {
                    Thread th = new Thread(new ParameterizedThreadStart(ThSendGovQry));
                    threadList.Add(th);
                    th.Start((object)parameter);
                }

                // Waits for every worker, and each thread's Result is read only after its Join.
                foreach (Thread thread in threadList)
                    thread.Join();
                // The stage counts as successful when any thread sent at least one query.
                for (int index = 0; index < threadsCount; ++index)
                    flag1 = threadParams[index].Result | flag1;
            }

            if (flag1)
            {
                // On success all new invoices are added to num1. num2 grows by one for a merged
                // query or by one per invoice otherwise, even when some threads failed. When no
                // thread succeeded, no summary is logged.
                num1 += longList.Count;
                num2 += _Settings.MergeIntoSingleDocument ? 1 : longList.Count;
                this.OnSaveLogEvent((IAutoProcItem)this,
                    new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(
                        ZvitShared.Resource.ZvitSharedResource.APIncomingProcessingEnd, num2, num1)));
            }
        }
    }

    /// <summary>
    /// The thread count starts at twice the processor count. Fewer than four documents per
    /// processor gives one thread, and Ctx.MaxAllowedTheadCountPerTaskProcessor caps the count
    /// otherwise. With four processors, 15 documents give 1 thread and 16 or more give 8 unless the
    /// cap is lower.
    /// </summary>
    private int GetThreadsCount(int docsCount)
    {
        int val2 = Environment.ProcessorCount * 2;
        if (docsCount < val2 * 2)
            val2 = 1;
        else if (val2 > Ctx.MaxAllowedTheadCountPerTaskProcessor)
            val2 = Ctx.MaxAllowedTheadCountPerTaskProcessor;
        return val2;
    }

    /// <summary>
    /// Worker body: runs PrepareAndSendGovQry on one slice and stores the outcome in that slice's
    /// Result.
    /// </summary>
    private void ThSendGovQry(object @params)
    {
        GovQryThParms govQryThParms = (GovQryThParms)@params;
        try
        {
            govQryThParms.Result = this.PrepareAndSendGovQry(govQryThParms.NaklCodes, govQryThParms.FormCode, govQryThParms.Items, this._Settings.MergeIntoSingleDocument, govQryThParms.RepsIf, govQryThParms.NaklIf, govQryThParms.GovQryIf);
        }
        catch (Exception ex)
        {
            // An exception escaping a thread created with new Thread would end the process, so it
            // is caught here, recorded as false and logged.
            govQryThParms.Result = false;
            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// Builds, registers, signs and collects queries for the given invoices, then mails all of them
    /// with a single SendGovQry call. Without merge there is one query per invoice. With merge the
    /// loop runs once with all codes and yields one query. naklCodes and qryItems must have the
    /// same length and order.
    /// </summary>
    private bool PrepareAndSendGovQry(
        List<long> naklCodes,
        long formCode,
        List<NaklQueryItem> qryItems,
        bool merge,
        IReps repsIface,
        INakl naklIface,
        IGovQry govQryIface)
    {
        string filename = null;
        long NaklCode = -1;
        Mailer.SendBlockRecipientList ret = new Mailer.SendBlockRecipientList();
        Dictionary<string, GovQrySignedBlockItem> govQryFilenames = new Dictionary<string, GovQrySignedBlockItem>();
        IGlobalConfig globalConfig = ObjHelper.GetGlobalConfig;
        for (int index = 0; index < naklCodes.Count; ++index)
        {

            // With merge, the whole list is passed and the loop breaks after its first pass.
            List<long> naklCodes1 = !merge
                ? new List<long>() { naklCodes[index] }
                : naklCodes;
            // filename and NaklCode are reset on each pass so a previous invoice's values cannot
            // carry over. The returned tuple then replaces them.
            filename = null;
            NaklCode = -1L;

            var tuple = repsIface.GetRequestNaklRegInDPAByDoc(naklCodes1, _Ctx.FirmCode, _Ctx.IsFirmJur,
                _Ctx.IdUser, globalConfig.InteropMode == PrgInteropMode.DPAControl, false, ref filename, ref NaklCode);
            byte[] numArray = tuple.Item1;
            filename = tuple.Item2;
            NaklCode = tuple.Item3;
            // A null body or a non-positive card code means no query was produced on this pass,
            // and the invoice is skipped without a log entry.
            if (numArray != null && NaklCode > 0L)
            {
                // Records the new query under the parent form part, with the current time as both
                // dates and the query card code.
                govQryIface.InsertQry((int)_Ctx.FirmCode, ZFormPart.GOVQRY_PARENT, new DateTime?(DateTime.Now),
                    new DateTime?(DateTime.Now),
                    new DateTime?(), null, new long?(NaklCode), null,
                    formCode);
                // Links the invoices to the query card code; the second argument is true for
                // invoices that are not additions.
                if (merge)
                {
                    foreach (NaklQueryItem qryItem in qryItems)
                        naklIface.SetNaklGovQuery(qryItem.NaklCode, !qryItem.IsAddition, NaklCode);
                }
                else
                {
                    // Uses the same index as naklCodes, which is why the two lists must stay
                    // paired.
                    NaklQueryItem qryItem = qryItems[index];
                    naklIface.SetNaklGovQuery(qryItem.NaklCode, !qryItem.IsAddition, NaklCode);
                }

                // Puts the body into the signing registry. When the returned row has no sign file,
                // the unsigned body is placed there and the change is accepted locally.
                DocSignDataTable signingDataTable =
                    repsIface.SetDocumentToSigningReestr(NaklCode, numArray, filename);
                if (signingDataTable[0].IsSIGNFILENull())
                {
                    signingDataTable[0].SIGNFILE = numArray;
                    signingDataTable.AcceptChanges();
                }

                // A signing failure returns false at once, so queries built in earlier passes of
                // this call are not mailed.
                Signer signer = new Signer(_Ctx, ZFormPartSubSys.SS_DOCFLOW_RST_QUERY);
                if (!signer.MakeAllSigns((IEnumerable)signingDataTable, (SubSystems)462848, RTFDocumentSignersSide.IN_SIDE))
                    return false;
                // The registry row's signed body is kept, mapped by file name; Dictionary.Add
                // throws if two queries share a file name.
                GovQrySignedBlockItem signedBlockItem = new GovQrySignedBlockItem()
                {
                    CardCode = NaklCode,
                    Body = signingDataTable[0].SIGNFILE
                };
                govQryFilenames.Add(filename, signedBlockItem);
                // The signing table is disposed once its signed body has been copied out.
                signingDataTable.Dispose();
                signingDataTable = null;
                Mailer.SendBlockRecipient recipient =
                    new Mailer.SendBlockRecipient(filename, signedBlockItem.Body, _Settings.AddrBookId.Value);
                ret.Add(recipient);
            }

            if (merge)
                break;
        }

        // Called even when nothing was collected.
        return SendGovQry(govQryFilenames, ret, formCode, repsIface, govQryIface);
    }

    /// <summary>
    /// Mails the recipients to the government address type as one block with message boxes hidden.
    /// For each file the mailer reports as SendOk, it writes a journal entry and calls
    /// AfterSendQry. Returns true when at least one file was sent.
    /// </summary>
    private bool SendGovQry(
        Dictionary<string, GovQrySignedBlockItem> govQryFilenames,
        Mailer.SendBlockRecipientList rcps,
        long formCode,
        IReps repsIface,
        IGovQry govQryIface)
    {
        Mailer mailer = new Mailer(_Ctx);
        Mailer.SendBlockResultList resultList = mailer.SendBlock(new SendParams(rcps, MailAddrType.Gov)
        {
            RcvId = 0.ToString(),
            HideMsgBoxes = true,
            HideResultSendMsgBox = true
        });
        bool flag = false;
        foreach (KeyValuePair<string, Mailer.SendResult> keyValuePair in resultList)
        {
            if (keyValuePair.Value == Mailer.SendResult.SendOk)
            {
                flag = true;
                // Each result key is looked up among the file names given, so every SendOk key
                // must be one of them or an exception is thrown.
                GovQrySignedBlockItem signedBlockItem = govQryFilenames[keyValuePair.Key];
                // The journal entry stores the signed body, the in-process send status, the
                // receiver certificate serial from settings and the user login.
                repsIface.AddCardJournalOperWithSendStt(new long?(signedBlockItem.CardCode), keyValuePair.Key, OperFileType.DOC, DocSendStt.VoidStatusUpdateTryOrSentInProc, 
                    null, signedBlockItem.Body, new int?(), new int?(1), _Settings.RcvCertSerial, null, _Ctx.UserLogin);
                govQryIface.AfterSendQry(_Ctx.FirmCode, signedBlockItem.CardCode, formCode, keyValuePair.Key);
            }
        }

        return flag;
    }

    /// <summary>
    /// Approves or forwards each document found by auto-approval. The next signer comes from the
    /// in-side sign queue at the position given by SIGNNUM. The document is approved directly when
    /// there is no such signer, or the signer does not send e-mail or disables auto-processing.
    /// Otherwise a link is sent to that signer.
    /// </summary>
    private void sendPartner(List<long> cardCodeList)
    {
        if (cardCodeList.Count == 0)
            return;
        RtfRpl rtfRpl = new RtfRpl(_Ctx);
        IReps reps = ObjHelper.GetReps;
        // Each document is opened, handled inside a try so one failure only logs a generic error,
        // and closed in finally.
        foreach (long key in cardCodeList)
        {
            ZDocumentImplData document = reps.OpenDocument(key, false);
            try
            {
                List<SignInfo> signInfoList = new List<SignInfo>(ObjHelper.GetRTFs.GetSignQueueList(key, _Ctx.FirmCode, RTFDocumentSignersSide.IN_SIDE, out bool _));
                DocSignDataTable signDataTable = (DocSignDataTable)document.FDocSignData?.Table;
                int num = 0;
                SendProto rtfSendProto = new SendProto();
                SignInfo signInfo = null;
                if (signDataTable != null && signDataTable.Count > 0)
                {
                    // SIGNNUM stays 0 when there are no sign rows or the value is null, so the
                    // first queued signer is used. SIGNNUM 2 with a queue of two signers gives no
                    // next signer, and the document is approved directly.
                    if (!signDataTable[0].IsSIGNNUMNull())
                        num = signDataTable[0].SIGNNUM;
                }
                signInfo = signInfoList.Count > num ? signInfoList[num] : null;
                if (signInfo == null || !signInfo.SendEmail || signInfo.DisableAutoProc)
                {
                    Dictionary<long, Mailer.SendResult> sendResults;
                    // Sends the document with status Approved. On success, a recall agreement
                    // document also has its initial status restored through the cancellation path.
                    if (rtfRpl.SendRTFRpl(new List<long>() { key }, DocSendStt.Approved, string.Empty, false, rtfSendProto, out sendResults, true, false, false, true, new Guid?(), false, null))
                    {
                        IRTFs rtfDoc = ObjHelper.GetRtfDoc;
                        if (rtfDoc.GetSDocType(key) == SDoc.sdocTypeRecallAgrDoc)
                            rtfDoc.SetInitialDocStatusFromCancelationDoc(key, DocSendStt.Approved, _Ctx.FirmCode, _Ctx.UserLogin);
                        OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(
                            new long?(_Ctx.FirmCode),
                            _Ctx.IdUser,
                            new long?(key),
                            "Документ затверджений"));
                    }
                    else
                    {
                        // When approval fails, every protocol message is logged against the
                        // document.
                        foreach (SendMessageProtoItem sendMessageProtoItem in rtfSendProto)
                            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(
                                new long?(_Ctx.FirmCode),
                                _Ctx.IdUser,
                                new long?(key),
                                sendMessageProtoItem.Message));
                    }
                    // After a NeedSendHref result the sign number is read again, and a link is
                    // sent only if the signer at the new position sends e-mail.
                    if (sendResults.ContainsKey(key) && sendResults[key] == Mailer.SendResult.NeedSendHref)
                    {
                        reps.GetDocSendSttAndSignNum(key, out int _, out num);
                        SignInfo signInfo1 = signInfoList.Count > num ? signInfoList[num] : null;
                        if (signInfo1 != null && signInfo1.SendEmail)
                        {
                            DocSignDataTable documentSigningData = reps.GetDocumentSigningData(new long?(key));
                            rtfSendProto = ZvitShared.Mechanics.AutomaticProcessing.AutoProcRtfSender.TrySendHref(documentSigningData, signInfo1, _Ctx, key, DocSendStt.DPSError);
                            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(
                                new long?(_Ctx.FirmCode),
                                _Ctx.IdUser,
                                new long?(key),
                                rtfSendProto != null ? rtfSendProto.FirstOrDefault<SendMessageProtoItem>().Message : null));
                        }
                    }
                }
                else
                {
                    // The next signer sends e-mail and allows auto-processing, so a link is sent
                    // instead of approving, with DPSError as the status passed. Only the first
                    // protocol message is logged.
                    rtfSendProto = ZvitShared.Mechanics.AutomaticProcessing.AutoProcRtfSender.TrySendHref(signDataTable, signInfo, _Ctx, key, DocSendStt.DPSError);
                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(
                        new long?(_Ctx.FirmCode),
                        _Ctx.IdUser,
                        new long?(key),
                        rtfSendProto != null ? rtfSendProto.FirstOrDefault<SendMessageProtoItem>().Message : null));
                }
            }
            catch
            {
                OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(new long?(_Ctx.FirmCode), _Ctx.IdUser, new long?(key), "Помилка погодження"));
            }
            finally
            {
                // Closing in finally pairs with OpenDocument even after an exception.
                reps.CloseDocument(key);
            }
        }
    }

    /// <summary>
    /// Fixed log category; assignments are ignored.
    /// </summary>
    public LogEnum LogEnumName
    {
        get => LogEnum.AP_INCOMING;
        set
        {
        }
    }

    /// <summary>
    /// Returns the settings as InitAfterCreate stored them, which can be null.
    /// </summary>
    public AutoProcItemSettBase Settings => _Settings;

    public Type MonitorType => _MonitorType;

    public bool NeedRefreshMonitor => true;

    /// <summary>
    /// Reports before a run which signing sub-systems and sign states the enabled stages need,
    /// without sending anything.
    /// </summary>
    public PreStartResult PreStartAndGatherSignNeeds()
    {
        PreStartResult preStartResult = new PreStartResult();
        preStartResult.SignSubSys = new List<ZFormPartSubSys>();
        List<DocSignState> docSignStateList = new List<DocSignState>();
        if (_Settings.AutoAccept && !string.IsNullOrEmpty(_Settings.AutoAcceptModel))
        {
            List<Partner> partners = AutoAcceptModel.getModelFromString(_Settings.AutoAcceptModel).Partners;
            // With no partners, or with any template lacking a char code, the three general
            // document-flow sub-systems are added.
            if (!partners.Any<Partner>() || partners.Any<Partner>(x => x.TemplatesList.Any<Template>(y => string.IsNullOrEmpty(y.CharCode))))
            {
                preStartResult.SignSubSys.Add(ZFormPartSubSys.SS_DOCFLOW_BUSNAKL);
                preStartResult.SignSubSys.Add(ZFormPartSubSys.SS_DOCFLOW_RST);
                preStartResult.SignSubSys.Add(ZFormPartSubSys.SS_DOCFLOW_NG);
            }
            foreach (Partner partner in partners)
            {
                if (partner.TemplatesList.Count != 0)
                {
                    foreach (Template template in partner.TemplatesList)
                    {
                        // For each template, the stored RTF is decoded with code page 1251 and
                        // parsed. Its document type adds one form-part sub-system, at most once,
                        // and its out-side sign queue adds each distinct sign state. A template
                        // that is not found or has empty text adds nothing.
                        RTFTmplDS.RDTEMPLATEDataTable templateWithBlobCheckingByCharcode = ObjHelper.GetRTFs.GetRTFTemplateWithBlobCheckingByCharcode(template.CharCode, _Ctx.IdUser, _Ctx.FirmEDRPOU, _Ctx.FirmCode);
                        if (templateWithBlobCheckingByCharcode.Rows.Count != 0)
                        {
                            string str = Encoding.GetEncoding(1251).GetString(templateWithBlobCheckingByCharcode[0].RTFDOC);
                            if (!string.IsNullOrEmpty(str))
                            {
                                RTFDocument rtfDocument = RTFDocument.FromBinaryRTFString(str);
                                ZFormPartSubSys formPartForSdocType = SignSettHelper.GetFormPartForSDocType((SDoc)templateWithBlobCheckingByCharcode[0].SDOCTYPE);
                                if (!preStartResult.SignSubSys.Contains(formPartForSdocType))
                                    preStartResult.SignSubSys.Add(formPartForSdocType);
                                SignInfo[] documentSignQueue = SignSettHelper.GetRTFDocSignQueue(rtfDocument, RTFDocumentSignersSide.OUT_SIDE);
                                if (documentSignQueue != null)
                                {
                                    foreach (SignInfo signInfo in documentSignQueue)
                                    {
                                        if (!docSignStateList.Contains(signInfo.SignState))
                                            docSignStateList.Add(signInfo.SignState);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // SignsList is set only when auto-approval is on with a non-empty model.
            preStartResult.SignsList = docSignStateList;
        }
        // Sending excise documents adds the kvit and waste send sub-systems.
        if (_Settings.SendExciseSecondCopy)
            preStartResult.SignSubSys.AddRange(new List<ZFormPartSubSys>()
      {
        ZFormPartSubSys.SS_DOCSEND_KVT,
        ZFormPartSubSys.SS_DOCSEND_WASTE
      });
        // The query stage needs the query signing sub-system used by the Signer in
        // PrepareAndSendGovQry.
        if (_Settings.SendGovQuery)
            preStartResult.SignSubSys.Add(ZFormPartSubSys.SS_DOCFLOW_RST_QUERY);
        // Stamp-only signing is not allowed for this item.
        preStartResult.CanUseStampOnly = false;
        return preStartResult;
    }

    /// <summary>
    /// Needs no preparation and returns true.
    /// </summary>
    public bool PreStart()
    {
        return true;
    }

    /// <summary>
    /// Reports no modified documents; assignments are ignored.
    /// </summary>
    public List<IMailRcvModifiedItem> ModifiedDocs
    {
        get => null;
        set
        {
        }
    }

    /// <summary>
    /// Builds search parameters for the excise documents to register: outgoing bookkeeping
    /// documents of the given types for this user and firm, ordered by date and limited to those
    /// with dates.
    /// </summary>
    protected RTFDocRstParams CreateRstNaklParamsForRegistInDPA(
        List<SDoc> sDocTypes)
    {
        RTFDocRstParams rstNaklParamsForRegistInDpa = new RTFDocRstParams
        {
            UserID = _Ctx.IdUser,
            IDOrg = _Ctx.FirmCode,
            IncludeSignedOrRegisteredAdd2 = true
        };
        // Setting UseDateBeg without a DateBeg value falls back to the minimum start date.
        if (_Settings.UseDateBeg && _Settings.DateBeg.HasValue)
            rstNaklParamsForRegistInDpa.DateBeg = _Settings.DateBeg.Value.Date;
        else
            rstNaklParamsForRegistInDpa.DateBeg = DateTime.MinValue.AddDays(1.0);
        // A used end date moves to midnight at the start of the next day, so day D at 15:00
        // becomes midnight of day D+1. The check against MaxValue minus a day keeps AddDays from
        // throwing. A used but empty end date gives tomorrow, and an unused one gives MaxValue
        // minus a day.
        if (_Settings.UseDateEnd)
        {
            DateTime? dateEnd = _Settings.DateEnd;
            if (dateEnd.HasValue && dateEnd.Value < DateTime.MaxValue.AddDays(-1.0))
                rstNaklParamsForRegistInDpa.DateEnd = dateEnd.Value.Date.AddDays(1.0);
            else
                rstNaklParamsForRegistInDpa.DateEnd = DateTime.Today.AddDays(1.0);
        }
        else
            rstNaklParamsForRegistInDpa.DateEnd = DateTime.MaxValue.AddDays(-1.0);
        rstNaklParamsForRegistInDpa.Route = new RTFDocRoute?(RTFDocRoute.Outcoming);
        rstNaklParamsForRegistInDpa.PartCode = RTFDocPart.Bookkeeping;
        rstNaklParamsForRegistInDpa.DocTypeFilterList = sDocTypes;
        rstNaklParamsForRegistInDpa.OrderByDate = true;
        rstNaklParamsForRegistInDpa.OnlyWithDates = true;
        return rstNaklParamsForRegistInDpa;
    }

    /// <summary>
    /// Returns true only when the exchange code is set and equals VDDpaDocFlow, the DPA status is
    /// neither DSInit nor DSTOSend, and the person status is not DSTransported. A missing exchange
    /// code gives false whatever the other values are.
    /// </summary>
    protected virtual bool CanProcessSendToDPAOperation(
        PrimaryDocInfo docInfo,
        List<LogDocItem> log)
    {
        bool flag = true;
        IDFDocs instance = DMFEnvironment.GetObject<IDFDocs>();
        NaklStatus? sendDpaStatus = docInfo.SendDPAStatus;
        if (sendDpaStatus.HasValue)
        {
            if (sendDpaStatus.Value == NaklStatus.DSInit || sendDpaStatus.Value == NaklStatus.DSTOSend)
                flag = false;
        }

        // A null person status is compared as the enum's default value.
        if (flag)
            flag = docInfo.SendPersonStatus.GetValueOrDefault() != NaklStatus.DSTransported;

        if (flag && docInfo.XChgCode.HasValue && docInfo.XChgCode.Value != DFXchgCode.VDDpaDocFlow)
            flag = false;

        if (!docInfo.XChgCode.HasValue)
            flag = false;

        return flag;
    }

    public ProcessIncomingDocuments()
    {
    }

    /// <summary>
    /// Pairs a query card code with its signed body; SendGovQry finds it by the file name the
    /// mailer reports.
    /// </summary>
    private class GovQrySignedBlockItem
    {
        public long CardCode;
        public byte[] Body;
    }

    /// <summary>
    /// One worker's slice of the query stage: codes and items in matching order, the shared form
    /// code and service interfaces, and a Result the worker writes and Run reads after Join.
    /// </summary>
    private class GovQryThParms
    {
        public List<long> NaklCodes;
        public List<NaklQueryItem> Items;
        public long FormCode;
        public IReps RepsIf;
        public INakl NaklIf;
        public IGovQry GovQryIf;
        public bool Result;
    }
}
