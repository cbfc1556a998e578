/*
 * Selects tax invoices and related documents that are due for registration with the tax service,
 * sends each one through a send service, and reports counts and progress through events.
 * InitAfterCreate supplies settings and context. PreStartAndGatherSignNeeds then fixes the
 * document types and whether only a stamp key is needed. Run copies the keys, counts the
 * candidates, and calls ProcessSendToDPA, first for NaklReceipt alone and then for the other
 * types. ProcessSendToDPA queries and partner-checks the documents and splits them round-robin
 * across worker threads, repeating until a query returns nothing, returns the same set as the
 * previous pass, or the stop handler fires. Each worker filters its share, waits until every
 * worker has finished filtering, then sends documents one at a time. The workers share _Processed,
 * _SentDocCnt and _ExportCounters.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZvitInterface.RTFDoc;
using ZvitInterface;
using ZvitDocFlowInterface.Rst;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Mechanics;
using ZvitShared.Mechanics.AutomaticProcessing.Services;
using ZvitShared.MailFiltering;
using ZvitShared.Resource;
using ZvitShared.Helpers;
using static ZvitData.MailAddrBookDS;
using ZvitData;
using System.Data;

namespace ZvitShared.AutomaticProcessing.Processors
{
    public partial class NaklSendToDPAProcItem: IAutoProcItem
    {
        #region Поля ===========================================================
        /// <summary>
        /// Log category, exposed through LogEnumName and passed as an int to every AddRejectedDoc
        /// call in the worker threads.
        /// </summary>
        private LogEnum _LogEnumName = LogEnum.AutomaticProcessing;
        /// <summary>
        /// Error file for folder mode. Run creates it only when UseFolders is set and closes it in
        /// its finally block; workers write failure protocols to it.
        /// </summary>
        private ClientFileLogger _Logger;
        /// <summary>
        /// Shared folder-export totals: file count, size, sum and folder range. Run creates it only
        /// when UseFolders is set, and its finally block writes a report from it.
        /// </summary>
        private FolderExportCounters _ExportCounters;

        /// <summary>
        /// Filled by InitAfterCreate through a cast, so settings of any other type make that cast
        /// throw.
        /// </summary>
        private AutoSendToDPASett _Sett;
        /// <summary>
        /// Placeholder {0} takes char code plus document name and {1} the period name. The trailing
        /// space lets the outcome text be appended directly.
        /// </summary>
        private static readonly string _BaseTextTemplate = "Документ {0} з періоду {1} ";
        private static readonly string DPA_SEND_START = "Розпочато процедуру по відправці ПН/РК/АН/РК(АН) на реєстрацію в ДПС";
        private static readonly string NAKLS_ALL = "Загальна кількість документів, які підлягають відправці - {0}";
        /// <summary>
        /// Filled with _SentDocCnt after sending, or with 0 when no pass found any document.
        /// </summary>
        private static readonly string NAKLS_SENT = "Загальна кількість ПН/РК/АН/РК(АН), які відправлено на реєстрацію в ДПС - {0}";

        /// <summary>
        /// Set by PreStartAndGatherSignNeeds. Run reads it with Contains and copies it, so that
        /// method must run first.
        /// </summary>
        List<SDoc> _DocTypes;
        /// <summary>
        /// Enumerated as NaklSndStatusGroup items both when deciding on stamp-only signing and when
        /// transforming the status groups.
        /// </summary>
        private NaklStatusNav DpaSttNav = new NaklStatusNav(true);

        private Type _MonitorType;
        private Ctx _Ctx;
        /// <summary>
        /// _AllDocCnt is the progress maximum and can grow during recursive passes.
        /// _AllDocsSelected sums every pass's selection. _SentDocCnt and _Processed are raised by
        /// the worker threads. _DocsCountNakl, together with the two card codes below, fingerprints
        /// the previous pass's selection.
        /// </summary>
        private int _AllDocCnt,  _AllDocsSelected, _SentDocCnt, _Processed,
                    _DocsCountNakl /*ознака повторення обробки B3*/;
        /// <summary>
        /// First and last Code of the previous selection. ProcessSendToDPA compares them on
        /// recursive calls to detect an unchanged result.
        /// </summary>
        private Int64 _FirstCardCodeNakl, _LastCardCodeNakl;
        /// <summary>
        /// True when the module list contains the excise module id. It decides whether the default
        /// document types include the three MD types.
        /// </summary>
        private bool _CanSendExciseDoc;
        /// <summary>
        /// Keys copied from the context cache only when services are not embedded. They are passed
        /// to the send service only when the service reports that keys are not uploaded.
        /// </summary>
        private List<SendingKey> _Keys;
        /// <summary>
        /// Receives each worker's modified-document list after all workers have joined, so the
        /// workers never add to this list concurrently.
        /// </summary>
        private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();
        #endregion

        #region Члени IAutoProcItem ============================================
        public LogEnum LogEnumName { get => _LogEnumName; set => _LogEnumName = value; }
        public AutoProcItemSettBase Settings => _Sett;
        public Type MonitorType => _MonitorType;
        /// <summary>
        /// Завжди обновлюємо монітор, бо кожный раз знімок буде відрізнятися
        /// </summary>
        public bool NeedRefreshMonitor => true;

        /// <summary>
        /// Accumulates across every pass of ProcessSendToDPA within a run.
        /// </summary>
        public List<IMailRcvModifiedItem> ModifiedDocs { get => _ModifiedDocs; set => _ModifiedDocs = value; }

        /// <summary>
        /// Performs no checks and lets processing start unconditionally.
        /// </summary>
        public bool PreStart()
        {
            return true;
        }


        /// <summary>
        /// Works out which document types will be sent and whether a stamp key alone is enough. It
        /// returns one signing subsystem per type so the caller knows which keys to gather. It
        /// writes UseOnlyStampKey back into the settings, where the worker threads later read it.
        /// </summary>
        public PreStartResult PreStartAndGatherSignNeeds()
        {
            // A null module list is treated as empty, which leaves every module check below false.
            List<int> modules = DMFEnvironment.GetObject<ZvitInterface.ExeCryptor.IProtect>().GetEnabledModules(_Ctx.FirmCode);
            if (modules != null)
                modules.Sort();
            else
                modules = new List<int>();
            _CanSendExciseDoc = modules.BinarySearch(466945 /*IDFORM (МД_еталон)*/) >= 0;
            // All three module ids must be present. If any one is missing, NaklReceipt and RK are
            // removed from the types below.
            bool canSendNakl = (modules.BinarySearch(12288) >= 0 &&
                             modules.BinarySearch(12296) >= 0 /*IDFORM (ПН)*/ &&
                             modules.BinarySearch(12295) >= 0 /*IDFORM (РК)*/);
            //Тип документів для відправки
            _DocTypes = _Sett.DocTypes;
            // Null or empty type settings fall back to NaklReceipt and RK, plus the three MD types
            // when the excise module is enabled.
            if (_DocTypes == null || _DocTypes.Count == 0)
            {
                _DocTypes = new List<SDoc>
                {
                    SDoc.NaklReceipt,
                    SDoc.RK,
                };
                if (_CanSendExciseDoc)
                {
                    _DocTypes.Add(SDoc.MD_ExtraReceipt);
                    _DocTypes.Add(SDoc.MD_ExtraRK);
                    _DocTypes.Add(SDoc.MD_AtPaymentVAT);
                }
            }
            // Keeps every type except NaklReceipt and RK, which survive only when canSendNakl is
            // true. Example: settings [NaklReceipt, MD_ExtraRK] without module 12295 give
            // [MD_ExtraRK]. The filter applies to configured types as well as defaults.
            _DocTypes = _DocTypes?.Where(docType => (docType != SDoc.NaklReceipt && docType != SDoc.RK) || canSendNakl == true)
                                  .ToList() ?? new List<SDoc>();

            //Будемо ми працювати зі сховищами чи ні
            List<int> incl = _Sett.IncludedDocStatusGroups;
            // Starts true and is cleared when no groups are configured or when a configured group
            // cannot use split signing. An empty but non-null list therefore leaves it true.
            bool useOnlyStamp = true;
            if (incl is null)
            {
                useOnlyStamp = false;
            }
            else
            {
                // Stops at the first included group whose CanUseForSplittedSigning is false. One
                // such group is enough to require full keys.
                foreach (NaklSndStatusGroup item in DpaSttNav)
                {
                    //якщо в групі є документи зі сховищами, то для підписання потрібні ключі
                    if (incl.Contains(item.Num) && !item.CanUseForSplittedSigning)
                    {
                        useOnlyStamp = false;
                        break;
                    }
                }
            }
            // Workers read this flag. Combined with NaklRstToERPN, it rejects documents whose ERPN
            // flag would still need to be set.
            _Sett.UseOnlyStampKey = useOnlyStamp;

            // Builds the list in _DocTypes order, one entry per type. A type listed twice in
            // settings yields two entries.
            List<ZFormPartSubSys> signSubSys = new List<ZFormPartSubSys>();
            foreach (SDoc sDoc in _DocTypes)
            {
                signSubSys.Add(SignSettHelper.GetFormPartForSDocType(sDoc));
            }

            return new PreStartResult { SignSubSys = signSubSys, CanUseStampOnly = useOnlyStamp };
        }

        /// <summary>
        /// Зміна групи не розділяючи по підписанню
        /// </summary>
        private List<int> TransformStatusGroups()
        {
            // A null or empty list, or a first element of -1, means every group is considered.
            // Otherwise only listed group numbers are kept.
            List<int> groupList = _Sett.IncludedDocStatusGroups;
            List<int> res = new List<int>();
            foreach (NaklSndStatusGroup group in DpaSttNav)
            {
                if (groupList != null && groupList.Count > 0 && groupList[0] != -1)
                {
                    if (!groupList.Contains(group.Num))
                        continue;
                }
                bool needAdd = true;
                // Drops a group if any of its send statuses has an int value below 3 or is stt12
                // or stt17. A group with no statuses is always added.
                if (group.SendStatuses != null && group.SendStatuses.Count > 0)
                {
                    foreach (DocSendStt stt in group.SendStatuses)
                    {
                        if ((int)stt < 3 || 
                            stt == DocSendStt.stt12 || 
                            stt == DocSendStt.stt17
                            )
                        {
                            needAdd = false;
                            break;
                        }
                    }
                }
                if (needAdd)
                    res.Add(group.Num);
            }
            return res;
        }

        #region Події =========================================================
        #region Лог-і ----------------------------------------------------------
        /// <summary>
        /// Has an empty body. Run assigns it to _StatusEventInt, so status events raised through
        /// that event have no effect.
        /// </summary>
        private void OnStatusEventInternal(object sender, AutoProcessLoggerEventArgs args)
        {
        }
        #endregion
        #region Загальнi
        public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;


        /// <summary>
        /// Ignores procItem and forwards to the single-argument overload, so the sender is always
        /// this item.
        /// </summary>
        public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            OnSaveLogEvent(args);
        }

        /// <summary>
        /// Null args are dropped silently. Listeners receive this item as the sender.
        /// </summary>
        public void OnSaveLogEvent(AutoProcessLoggerEventArgs args)
        {
            if (args == null)
                return;
            if (LoggerEvent != null)
                LoggerEvent(this, args);
        }

        private event EventHandler<AutoProcessLoggerEventArgs> _StatusEventInt;
        public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
        /// <summary>
        /// Unlike OnSaveLogEvent, this raises the event with the given procItem as the sender, and
        /// it does nothing when either argument is null.
        /// </summary>
        public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            if (procItem is null || args is null)
                return;
            if (StatusEvent != null)
                StatusEvent(procItem, args);
        }

        /// <summary>
        /// Raised with a null sender. Max is the document total and Cur is the processed count.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressEvent;
        #endregion
        #endregion

        /// <summary>
        /// Тут передаються основні налаштування
        /// </summary>
        public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
        {
            // Stores the context used for firm code, user id and the keys cache.
            // PreStartAndGatherSignNeeds and Run both depend on it being set here.
            _MonitorType = monitorType;
            _Sett = (AutoSendToDPASett)sett;
            _Ctx = context;
        }
        /// <summary>
        /// _EmbedServices chooses between an in-process send service and one taken from the service
        /// pool. _AtLeastOneToken forces GetAllowedThreadCount to return 1.
        /// </summary>
        private bool _EmbedServices,
            _AtLeastOneToken;
        public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler rcvMail)
        {
            // Wires the internal status event to its empty handler before any processing.
            _StatusEventInt = OnStatusEventInternal;

            // Embedded mode applies when any of these holds: the global config is embedded, the
            // provider is local-only on a client, or processing is local.
            _EmbedServices = ObjHelper.GetGlobalConfig.IsEmbeddedFB ||
                             (DMFEnvironment.CurrEnvironment.Provider.OnlyLocal && DMFEnvironment.IsClient) ||
                             Ctx.IsLocalAutoProc;
            if (_EmbedServices)
            {
                // In embedded mode the keys go into the detached context cache for this firm and
                // user, and _Keys stays unassigned.
                CtxDetached.GetInstance(
                        _Ctx.FirmCode,
                        _Ctx.IdUser,
                        _Ctx.UseOCSP_TSP,
                        _Ctx.UseGovTSP,
                        _Ctx.PrintDocRek,
                        _Ctx).KeysCache.Put(_Ctx.KeysCache.ToList());
            }
            else
            {
                // Out of process, each certificate becomes a SendingKey so the pooled service can
                // be handed keys it has not received yet.
                _Keys = new List<SendingKey>();
                foreach (ZvitInterface.CertSk certSk in _Ctx.KeysCache)
                {
                    // A token that does not use named keys sets the flag, which limits sending to
                    // one thread.
                    if (certSk.Token != null && !certSk.Token.UseNamedKeys)
                        _AtLeastOneToken = true;
                    _Keys.Add(new SendingKey
                    {
                        Appointment = certSk.CertAppointment,
                        Serial = certSk.Serial,
                        SkBody = certSk.Sk,
                        Token = certSk.Token,
                        SkPwd = certSk.Pwd,
                        Code = certSk.CertCode
                    });
                }
            }

            // Resets listeners' progress before any counting.
            if (ProgressEvent != null)
                ProgressEvent(null, new ProgressEventArgs());
            // Per-run counters are zeroed here. The selection fingerprint needs no reset because
            // the top-level call never compares against it.
            _AllDocCnt = 0;
            _SentDocCnt = 0;
            _Processed = 0;
            _AllDocsSelected = 0;
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: NaklSendToDPA", "Початок відправки");
            // A negative address-book id means no tax office is set. The run stops here before any
            // query or folder setup.
            if (_Sett.GovAddrBookId < 0)
            {
                OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,"$Необхідно вказати адресу податкової, в яку будуть відправлятися документи"));
                DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: NaklSendToDPA", "Не вказано адресу одержувача");
                return;
            }
            RTFDocRstParams prs;
            // Builds query parameters for all document types at once. The unlimited row count and
            // ReturnCount give the initial total that sizes the progress bar.
            prs = CreateRstNaklParamsForRegistInDPA(_DocTypes);
            prs.MaxRowsToReturn = int.MaxValue;
            prs.ReturnCount = true;
            PrimaryDocInfoList docs = ObjHelper.GetRTFs.GetDocsForAutoProc(prs);
            _AllDocCnt += docs.AllDocsCount;
            bool useFolders = _Sett.UseFolders;
            // Shared by the error-file name, the result-file name and the report's start time.
            DateTime beg = DateTime.Now;
            if (useFolders)
            {
                // The error file is named with the start time, for example error_05.03.2024
                // 14-30-00.txt, inside the emulated export path.
                _Logger = new ClientFileLogger(Path.Combine(_Sett.SendEmulatingExportPath, string.Format("error_{0:dd.MM.yyyy HH-mm-ss}.txt", beg)));
                // Export continues in the folder after the firm's stored last folder. Example:
                // stored 41 gives FirstFolder 42.
                _ExportCounters = new FolderExportCounters
                {
                    FirstFolder = ObjHelper.GetOrg.GetLastFolder((int)_Ctx.FirmCode) + 1
                };
            }
            // The finally block writes the folder report and stores the last folder even when
            // sending throws.
            try
            {
                OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "$" + DPA_SEND_START));
                OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, String.Format(NAKLS_ALL, _AllDocCnt)));
                if (ProgressEvent != null)
                    ProgressEvent(null, new ProgressEventArgs { Max = _AllDocCnt, Cur = _Processed });
                bool anyDocs = false;
                // NaklReceipt documents are sent in their own pass, completely, before any other
                // type.
                if (_DocTypes.Contains(SDoc.NaklReceipt))
                {
                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: NaklSendToDPA", "Розпочато відправку ПН");
                    anyDocs = ProcessSendToDPA(stopImmediately, true, new List<SDoc>{SDoc.NaklReceipt});
                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: NaklSendToDPA", "Завершено відправку ПН");
                }
                // The remaining types are sent together. Example: [NaklReceipt, RK, MD_ExtraRK]
                // first sends [NaklReceipt] and then [RK, MD_ExtraRK].
                List<SDoc> restDocTypes = new List<SDoc>(_DocTypes);
                restDocTypes.Remove(SDoc.NaklReceipt);
                if (restDocTypes.Count > 0)
                {
                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: NaklSendToDPA", "Розпочато відправку інших документів");
                    // OR-ing keeps anyDocs true if either pass found documents.
                    anyDocs |= ProcessSendToDPA(stopImmediately, true, restDocTypes);
                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: NaklSendToDPA", "Завершено відправку інших документів");
                }
                // With no documents in any pass, the log reports zero sent and progress is reset
                // to 0 of 0.
                if (!anyDocs)
                {
                    OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, String.Format(NAKLS_SENT, 0), null, 0));
                    if (ProgressEvent != null)
                        ProgressEvent(null, new ProgressEventArgs { Cur = 0, Max = 0 });
                }
                else
                {
                    // The sent count comes from _SentDocCnt, which the worker threads raised with
                    // Interlocked.
                    OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, String.Format(NAKLS_SENT, _SentDocCnt), null, _SentDocCnt));
                    if (ProgressEvent != null)
                        ProgressEvent(null, new ProgressEventArgs { Cur = _Processed, Max = _AllDocCnt});
                }
            }
            finally
            {
                // The error file is closed in every case. A report is written only if at least one
                // file was exported.
                if (useFolders)
                {
                    _Logger.CloseStream();
                    if (_ExportCounters.Count > 0)
                    {
                        DateTime end = DateTime.Now;
                        string fName = String.Format("result_{0:dd.MM.yy HH-mm-ss}--{1:dd.MM.yyyy HH-mm-ss}.txt", beg, end);
                        fName = Path.Combine(_Sett.SendEmulatingExportPath, fName);
                        string txt;
                        // Chooses the multi-folder or single-folder report text. The folder count
                        // printed there is LastFolder - FirstFolder - 1; for example, 42 and 45
                        // give 2.
                        if (_ExportCounters.LastFolder > _ExportCounters.FirstFolder)
                            txt = String.Format("Імпорт розпочато: {0:dd.MM.yy HH-mm-ss}\r\n" +
                                     "Імпорт закінчено: {1:dd.MM.yy HH-mm-ss}\r\n" +
                                     "Кількість файлів: {2}\r\nЗагальний розмір: {3} байт\r\n" +
                                     "Число каталогів: {4} ( каталоги ({5}) - ({6}) )\r\n" +
                                     "Сума: {7} грн."
                                     , beg, end, _ExportCounters.Count, _ExportCounters.Size,
                                     _ExportCounters.LastFolder - _ExportCounters.FirstFolder - 1, _ExportCounters.FirstFolder, _ExportCounters.LastFolder
                                    , _ExportCounters.Sum.ToString("N2")
                                    );
                        else
                            txt = String.Format("Імпорт розпочато: {0:dd.MM.yy HH-mm-ss}\r\n" +
                                 "Імпорт закінчено: {1:dd.MM.yy HH-mm-ss}\r\n" +
                                 "Кількість файлів: {2}\r\nЗагальний розмір: {3} байт\r\n" +
                                 "Число каталогів: {4}  ( каталог ({5}) )\r\n" +
                                 "Сума: {6} грн."
                                 , beg, end, _ExportCounters.Count, _ExportCounters.Size, 1, _ExportCounters.FirstFolder
                                , _ExportCounters.Sum.ToString("N2"));
                        try
                        {
                            // Written in code page 1251. Any write error is swallowed so that the
                            // last folder is still stored.
                            File.WriteAllText(fName, txt, Encoding.GetEncoding(1251));
                        }
                        catch { }
                        // Persists LastFolder so the next run's FirstFolder starts one after it.
                        ObjHelper.GetOrg.SetLastFolder((int)_Ctx.FirmCode, _ExportCounters.LastFolder);
                    }
                }
            }
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: NaklSendToDPA", "Завершення відправки");
        }
        /// <param name="topCall">true - перший виклик, false - рекурсивні виклики</param>
        protected virtual bool ProcessSendToDPA(ProcStopImmediatelyEventHandler stopImmediately, bool topCall, List<SDoc> sDocTypes)
        {
            // Returns false when the query gives no documents, or, on a recursive call, the same
            // set as the previous pass. Otherwise it sends in threads, recurses unless stopped,
            // and returns true whatever the recursion returns.
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Початок відправки за типами документів");
            RTFDocRstParams prs = CreateRstNaklParamsForRegistInDPA(sDocTypes);
            PrimaryDocInfoList ret = null,
                metroAdd2Docs = null;
            // The metro rules apply only when RK is among the requested types. Three queries are
            // made with different flag pairs: the (false, true) result is kept apart, and ret
            // joins the other two.
            if (_Sett.GetAdd2ByMetroRules && sDocTypes.Contains(SDoc.RK))
            {
                metroAdd2Docs = ObjHelper.GetRtfDoc.GetAdd2DocsByMetroRules(prs, _Sett.Add2CorrReason, false, true);
                ret = ObjHelper.GetRtfDoc.GetAdd2DocsByMetroRules(prs, _Sett.Add2CorrReason, true, false);
                ret.AddRange(ObjHelper.GetRtfDoc.GetAdd2DocsByMetroRules(prs, _Sett.Add2CorrReason, false, false));
            }
            PrimaryDocInfoList docs = ObjHelper.GetRtfDoc.GetDocsForAutoProc(prs);
            // When the separate metro list is non-empty, plain-query documents whose Code is not
            // in it are appended to ret, and ret replaces docs. Otherwise the plain query is used
            // and ret is discarded.
            if (_Sett.GetAdd2ByMetroRules && metroAdd2Docs != null && metroAdd2Docs.Count > 0)
            {
                if (docs != null && docs.Count > 0)
                {
                    ret.AddRange(docs.Where(p2 => metroAdd2Docs.All(p1=> p1.Code != p2.Code )));
                }
                docs = ret;
            }
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", $"З БД відібрано {docs?.Count} документів");
            // An empty selection ends this pass and any recursion.
            if (docs == null || docs.Count == 0)
                return false;
            // Compares count, first Code and last Code with the previous pass. An unchanged
            // selection stops the recursion, which would otherwise re-query the same documents
            // forever when sending leaves them selectable.
            if (!topCall &&
                _DocsCountNakl == docs.Count &&
                _FirstCardCodeNakl == docs[0].Code &&
                _LastCardCodeNakl == docs[docs.Count - 1].Code)
            {
                DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Обробка не буде виконана, з БД отриманий той самий набір документів, що і попередньго разу");
                return false;
            }
            // Raises the progress total when later passes select more documents than the initial
            // count. Example: initial 10, passes of 10 and 3 give 13.
            _AllDocsSelected += docs.Count;
            if (_AllDocsSelected > _AllDocCnt) //Тільки в реєстрації ПН змінюється статус після відправки, тому кількість документів може змінитися
                _AllDocCnt = _AllDocsSelected;
            // Records this pass's fingerprint for the next recursive call's comparison.
            _DocsCountNakl = docs.Count;
            _FirstCardCodeNakl = docs[0].Code;
            _LastCardCodeNakl = docs[docs.Count - 1].Code;

            #region Перевірка синхронізації для контрагентів з ЄДК ----------------
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Розпочато перевірку контрагентів");
            // Partner checks run in threads and return the documents that remain. The thread count
            // for the check is computed on the unchecked list.
            PartnerChecker checker = new PartnerChecker(_Ctx, null, LogEnumName, _Sett);
            docs = checker.StartPartnerCheckThreads(docs, stopImmediately, true, this, GetAllowedThreadCount(docs));
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", $"Перевірку контрагентів завершено, до обробки {docs?.Count} документів");
            #endregion ==============================================================

            // Only ManualResetEvent releases every waiting worker at once and stays set. Each
            // worker's own AutoResetEvent tells this thread that its filtering is done.
            Dictionary<Thread, ProcSendDPAThrParam> threadList = new Dictionary<Thread, ProcSendDPAThrParam>();
            ManualResetEvent sendWaitHandle = new ManualResetEvent(false);
            // Recomputed on the checked list, so a smaller list can fall back to one thread.
            int threadCount = GetAllowedThreadCount(docs);
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", $"Використовується {threadCount} потоків");
            PrimaryDocInfoList[] splittedDocs = new PrimaryDocInfoList[threadCount];
            for (int i = 0; i < threadCount; i++)
                splittedDocs[i] = new PrimaryDocInfoList();
            // Round-robin split. Example: 7 documents over 3 threads give indices [0,3,6], [1,4]
            // and [2,5].
            for (int i = 0; i < docs.Count; i++)
                splittedDocs[i % threadCount].Add(docs[i]);
            MailAddrBookDS.MAILSERVERSRow cache;
            // For folder emulation a mail-server row with code -1 is built in memory. Both its
            // folders are the export path, and its email is copied from the firm's first
            // mail-settings row, or left empty.
            if (_Sett.UseFolders && Directory.Exists(_Sett.SendEmulatingExportPath))
            {
                MailAddrBookDS.MAILSERVERSDataTable ds = new MailAddrBookDS.MAILSERVERSDataTable();
                cache = ds.NewMAILSERVERSRow();
                cache.CODE = -1;
                ds.AddMAILSERVERSRow(cache);
                cache.IDORG = _Ctx.FirmCode;
                cache.USEFOLDERS = 1;
                cache.FOLDEROUT = _Sett.SendEmulatingExportPath;
                cache.FOLDERIN = _Sett.SendEmulatingExportPath;
                MailAddrBookDS.MAILSERVERSDataTable mailSetts = ObjHelper.GetIMail.GetMailSettings(_Ctx.FirmCode);
                if (mailSetts.Count == 0)
                    cache.EMAIL = string.Empty;
                else
                    cache["EMAIL"] = mailSetts[0]["EMAIL"];
            }
            else
                cache = null;
            for (int i = 0; i < threadCount; i++)
            {
                // Each worker gets its share, the mail row (null outside folder emulation) and
                // DontChangeStatuses set exactly when that row exists.
                threadList.Add(new Thread(ProcessSendToDPAThr), new ProcSendDPAThrParam
                {
                    BeginSendWaitHandle = new AutoResetEvent(false),
                    SendWaitHandle = sendWaitHandle,
                    StopImmediatelyEventHandler = stopImmediately,
                    Docs = splittedDocs[i],
                    MailSettings = cache,
                    DontChangeStatuses = cache != null
                });
            }
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Запуск потоків");
            foreach (var item in threadList)
            {
                item.Key.Start(item.Value);
            }
            // Waits for every worker's signal. Each worker signals after filtering, through
            // SignalAndWait or, with nothing to send, through Set.
            foreach (var item in threadList)
            {
                item.Value.BeginSendWaitHandle.WaitOne();
            }
            // Releases all workers into the send phase together, because the event stays set.
            sendWaitHandle.Set();
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Очікується завершення потоків");
            foreach (var item in threadList)
            {
                // All workers must finish before their ModifiedDocs lists are merged and the next
                // pass queries the database.
                item.Key.Join();
            }
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Потоки завершено");
            foreach (var item in threadList)
            {
                ModifiedDocs.AddRange(item.Value.ModifiedDocs);
            }
            // Unless stopped, another pass re-queries the same types, since sending changes
            // statuses and may expose more documents. The result of that pass is ignored.
            if (!stopImmediately(this))
            {
                DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Завершення відправки за типами документів");
                ProcessSendToDPA(stopImmediately, false, sDocTypes);
                DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Завершення відправки за типами документів");
            }
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPA", "Завершення відправки за типами документів");
            return true;
        }

        /// <summary>
        /// Runs on a worker thread in two phases. First it filters its documents into a list,
        /// rejecting unsuitable ones. Then, after every worker has finished filtering, it sends the
        /// kept documents one at a time and logs each outcome.
        /// </summary>
        protected virtual void ProcessSendToDPAThr(object param)
        {
            ProcSendDPAThrParam paramEx = (ProcSendDPAThrParam)param;
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Початок відправки, до обробки {paramEx.Docs?.Count} документів");
            bool useFolders = _Sett.UseFolders;
            // zr serves trash checks and signing-registry removal. enk is obtained only when there
            // is something to send.
            ZvitInterface.IReps zr = DMFEnvironment.GetObject<ZvitInterface.IReps>();
            ZvitInterface.INakl enk = null;
            ZvitInterface.RTFDoc.IRTFs doc = DMFEnvironment.GetObject<ZvitInterface.RTFDoc.IRTFs>();
            // Overwritten with list.Count after filtering, so only the final value matters.
            int cnt = 0;
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Початок відбору документів згідно налаштувань");
            PairList<PrimaryDocInfo, List<NaklMainTableItem>> list = new PairList<PrimaryDocInfo, List<NaklMainTableItem>>();
            // Handed to CanProcessSendToDPAOperation. Its entries are logged only after filtering,
            // in either branch below.
            List<LogDocItem> logData = new List<LogDocItem>();
            foreach (PrimaryDocInfo docInfo in paramEx.Docs)
            {
                // The stop handler is checked before each document. Breaking here still leads to
                // the barrier signal below.
                if (paramEx.StopImmediatelyEventHandler(this))
                {
                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Обробку перевано користувачем");
                    break;
                }
                DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr",
                    $"Початок обробки документа {docInfo.Code} {docInfo.CharCode} {docInfo.DocNum} {docInfo.DocDate?.ToString("dd.MM.yyyy")} {docInfo.Edrpou}");
                List<NaklMainTableItem> rows = null;
                try
                {
                    // Only this rejection counts toward _Processed and updates progress. The other
                    // filtering rejections below do not.
                    if (!CanProcessSendToDPAOperation(docInfo, logData)) //1) Відбір документів які не в тих стані
                    {
                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Скасовано згідно стану документа");
                        doc.AddRejectedDoc(docInfo.Code, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
                        Interlocked.Increment(ref _Processed);
                        if (ProgressEvent != null)
                            ProgressEvent(null, new ProgressEventArgs { Max = _AllDocCnt, Cur = _Processed });
                        continue;
                    }
                    // Reloads the document's table rows by Code. No rows means the document is
                    // skipped without a rejection record.
                    rows = ObjHelper.GetNakl.GetMainTableDataList(new List<long>() { docInfo.Code });
                    if (rows.Count <= 0)
                    {
                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Скасовано, не знайдено документ з кодом {docInfo.Code}");
                        continue;
                    }
                    long cardCode = rows[0].CardCode;
                    // In stamp-only mode, a document that must be flagged as included in ERPN but
                    // is not yet flagged is rejected and logged.
                    if (_Sett.UseOnlyStampKey && _Sett.NaklRstToERPN && rows[0].ErpnFlg == 0 && NaklFunction.CheckNeedSetERNNFlag(docInfo.FormCode))
                    {
                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Скасовано, неможливо встановити ознаку «Включено до ЄРПН»");
                        doc.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
                        OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, rows[0].CardCode, "Документ не було відправлено. Неможливо встановити ознаку «Включено до ЄРПН»"));
                        continue;
                    }

                    if (!CanProcessAccordingToFilter(rows[0]))
                    {
                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Скасовано згідно налаштувань");
                        doc.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
                        continue;
                    }
                    // Documents in Error status are rejected with kind 1 and a false final flag,
                    // unlike the other rejections in this loop.
                    if (rows[0].Status == DocStatus.Error)
                    {
                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Скасовано, документ помилковий");
                        doc.AddRejectedDoc(cardCode, _Ctx.FirmCode, 1, (int)_LogEnumName, false);
                        continue;
                    }

                    // Checking happens only for unsent documents that are not already Right. In
                    // demo mode, documents with status NotSet skip it.
                    if (rows[0].SendStt == DocSendStt.sttNo &&
                        rows[0].Status != DocStatus.Right /*На етапі заповнення не треба перевіряти*/)
                    {
                        if (!_Ctx.DemoMode || rows[0].Status != DocStatus.NotSet /*Демо-бойова не перевіряють документи*/)
                        {
                            if (_Sett.NaklRstCheckDoc)
                            {
                                if (rows[0].Status != DocStatus.Right)
                                {
                                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Документ, не перевірено, перевірка документу");
                                    // Checks the single card. Any error rejects the document and
                                    // logs a message listing the errors.
                                    List<DocErrorInfo> errors = ObjHelper.GetReps.CheckDocumentList(
                                        new List<long>
                                        {
                                            rows[0].CardCode
                                        }, true);
                                    if (errors != null && errors.Count > 0)
                                    {
                                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Скасовано, документ помилковий");
                                        StringBuilder tip = new StringBuilder();
                                        tip.Append($"Документ '{rows[0].DocName}' містить помилки:\r\n");
                                        int countTop = 5;
                                        for (int k = 0; k < errors.Count; k++)
                                        {
                                            // The break fires only when k exceeds 5, so up to six
                                            // messages are listed. Example: 10 errors give 6
                                            // lines.
                                            if (k > countTop)
                                                break;
                                            DocErrorInfo er = errors[k];
                                            tip.AppendLine(er.errorMessage);
                                        }
                                        OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, rows[0].CardCode, tip.ToString()));
                                        // Попав в помилкові - більше не перевіряємо
                                        doc.AddRejectedDoc(cardCode, _Ctx.FirmCode, 1, (int)_LogEnumName, true);
                                        continue;
                                    }
                                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Скасовано, документ вірний");
                                }
                                // Reloads the rows whenever checking is enabled, so the send phase
                                // sees the saved state.
                                rows = ObjHelper.GetNakl.GetMainTableDataList(new List<long>() { rows[0].CardCode });//В выполняемой функции произошло сохранение и возможно изменился статус (была перепроверка)?
                            }
                        }
                    }
                    // Kept documents are paired with their rows for the send phase.
                    ++cnt;
                    list.AddPair(docInfo, rows);
                }
                catch (Exception ex)
                {
                    // The logged text depends on whether rows were loaded and on whether checking
                    // is enabled. The log is linked to the card only if the card still has a CODE
                    // field.
                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Загальна помилка " + ex.ToString());
                    if (rows != null)
                    {
                        string tip;
                        if (_Sett.NaklRstCheckDoc)
                        {
                            tip = String.Format(_BaseTextTemplate, rows[0].CHARCODE + " " + rows[0].DocName,
                                PeriodInfo.GetPeriodAnsiName(rows[0].PERDATE, rows[0].PERTYPE, true)) +
                                "не відправлено на реєстрацію в ДПС.\r\n" +
                                "  Під час перевірки виникла помилка: " + ex.GetBaseException().Message;
                        }
                        else
                        {
                            tip = String.Format(_BaseTextTemplate, rows[0].CHARCODE + " " + rows[0].DocName,
                                    PeriodInfo.GetPeriodAnsiName(rows[0].PERDATE, rows[0].PERTYPE, true)) +
                                    "не відправлено на реєстрацію в ДПС.\r\n" +
                                    "  Під час відкриття виникла помилка: " + ex.GetBaseException().Message;
                        }
                        Dictionary<string, object> cardData = ObjHelper.GetReps.GetCardFieldsData(rows[0].CardCode, new string[] { "CODE" });
                        if (cardData != null && cardData.ContainsKey("CODE"))
                        {
                            OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, rows[0].CardCode, tip));
                        }
                        else
                        {
                            OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, tip));
                        }
                    }
                    else
                    {
                        // Without rows, the document date fills the period slot of the template.
                        string tip = String.Format(_BaseTextTemplate, docInfo.CharCode + " " + docInfo.DocName, docInfo.DocDate) + 
                            "не відправлено на реєстрацію в ДПС.\r\n" +
                            " Під час відкриття виникла помилка: " + ex.GetBaseException().Message;
                        Dictionary<string, object> cardData = ObjHelper.GetReps.GetCardFieldsData(docInfo.Code, new string[] { "CODE" });
                        if (cardData != null && cardData.ContainsKey("CODE"))
                        {
                            OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, docInfo.Code, tip));
                        }
                        else
                        {
                            OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, tip));
                        }
                    }
                }
            }
            // The kept-pair count decides which branch runs. A worker with no pairs still has to
            // signal.
            cnt = list.Count;
            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Після відбору згідно налаштувань до відправки {list?.Count} документів");
            if (cnt > 0)
            {
                // Signals this worker's begin event and blocks on the shared event until the main
                // thread sees all workers ready.
                WaitHandle.SignalAndWait(paramEx.BeginSendWaitHandle, paramEx.SendWaitHandle);
                DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Початок відправки документів");
                foreach (var item in logData)
                {
                    OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, item.CardCode, item.Message, item.ErrText));
                }
                // Used for setting the ERPN flag and for reading the send status after sending.
                enk = DMFEnvironment.GetObject<ZvitInterface.INakl>();
                foreach (ZPair<PrimaryDocInfo, List<NaklMainTableItem>> pair in list)
                {
                    if (paramEx.StopImmediatelyEventHandler(this))
                    {
                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "відправку перевано користувачем");
                        break;
                    }
                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", 
                        $"Початок відправки документа {pair.PE1.Code} {pair.PE1.CharCode} {pair.PE1.DocNum} {pair.PE1.DocDate?.ToString("dd.MM.yyyy")} {pair.PE1.Edrpou}");

                    List<NaklMainTableItem> rows = pair.PE2;

                    string errStr = null;
                    try
                    {
                        #region Перевірка заблокований

                        List<string> blocked = new List<string>();

                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Перевірка блокування документу");
                        // A locked document is skipped with its lock messages logged. No rejection
                        // is recorded and progress is not advanced.
                        if (CheckForBlocking(pair.PE1, "Send", ref blocked))
                        {
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Скасовано, документ заблоковано");
                            if (blocked.Count > 0)
                            {
                                StringBuilder records = new StringBuilder();
                                foreach (string err in blocked)
                                {
                                    records.AppendLine(err);
                                }
                                OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, rows[0].CardCode, records.ToString()));
                            }
                            continue;
                        }
                        #endregion --------------------------------------------------

                        Int64 cardCode = rows[0].CardCode;
                        // Documents in the trash are rejected with kind 2 before anything is sent.
                        if (zr.GetInTrashStatus(cardCode))
                        {
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Скасовано, документ у корзині");
                            doc.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
                            continue;
                        }

                        // Outside folder emulation, a document not yet flagged for ERPN is flagged
                        // before sending, unless SEND_PERSON is 3–6 or SEND_DPA is 9–12. An
                        // already started send is removed from the signing registry first.
                        if (_Sett.NaklRstToERPN && rows[0].ErpnFlg == 0 && !_Sett.UseFolders)
                        {
                            if (!(rows[0].SEND_PERSON >= 3 && rows[0].SEND_PERSON <= 6) && !(rows[0].SEND_DPA >= 9 && rows[0].SEND_DPA <= 12))
                            {
                                if (NaklFunction.CheckNeedSetERNNFlag(rows[0].FormCode))
                                {
                                    DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", $"Проставлено позначку зареєстровано у ЄРПН");
                                    if (rows[0].SendStt != DocSendStt.sttNo && rows[0].SendStt != DocSendStt.stt15)//15 - Очікує формування квитанції про результат обробки документів (ЄРПН, квитанція №2)
                                    {
                                        zr.DeleteFromDocSigningReestr(rows[0].CardCode, OperFileType.ExportToKazna);
                                    }
                                    if (NaklFunction.IsPNForm(rows[0].CHARCODE))
                                        enk.SetInERPNFlagNakl(rows[0].CardCode);
                                    else if (NaklFunction.IsD2Form(rows[0].CHARCODE))
                                        enk.SetInERPNFlagD2(rows[0].CardCode);
                                }
                            }
                        }

                        // Records the shared file count before sending, so only this document's
                        // new files are added afterwards.
                        int beginFileCnt = _ExportCounters?.Count ?? 0;
                        // In folder mode the service gets a copy holding the folder range and
                        // count, but not Size or Sum. Outside folder mode it gets the shared
                        // reference.
                        FolderExportCounters tmpFec = !useFolders ? _ExportCounters : new FolderExportCounters
                        {
                            FirstFolder = _ExportCounters.FirstFolder,
                            LastFolder = _ExportCounters.LastFolder,
                            Count = _ExportCounters.Count
                        };

                        SendProto proto;
                        FolderExportCounters outCounters;
                        #region Сервіс відправки
                        // The provider is disposed after the send, so a pooled service is held
                        // only for one document.
                        using (Mechanics.AutomaticProcessing.Services.Provider prov = Mechanics.AutomaticProcessing.Services.ZServicePool.GlobalInstance.GetProvider())
                        {
                            ISrvSendNaklToDPA naklToDPASrv;
                            bool keysNotUploaded = false;
                            // Embedded mode creates the service in process. Otherwise the pool
                            // supplies it, together with whether this firm's keys still need
                            // uploading.
                            if (_EmbedServices)
                            {
                                naklToDPASrv = new SrvSendNaklToDPA();
                            }
                            else
                            {
                                naklToDPASrv = prov.GetService<ISrvSendNaklToDPA>();
                                keysNotUploaded = !prov.GetService<Mechanics.AutomaticProcessing.Services.IConfigurable>().AreKeysUploaded(_Ctx.FirmCode);
                            }

                            // Send returns a protocol and output counters. The thread's pair count
                            // is passed as the batch size, and the copied counters are passed by
                            // reference.
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Виклик сервісу відправки");
                            (proto, outCounters) = naklToDPASrv.Send(
                                                                            rows,
                                                                            _Sett.GovAddrBookId,
                                                                            list.Count,
                                                                            paramEx.MailSettings,
                                                                            ref tmpFec,
                                                                            _Ctx.FirmCode,
                                                                            _Ctx.IdUser,
                                                                            _Ctx.UseOCSP_TSP,
                                                                            _Ctx.UseGovTSP,
                                                                            _Ctx.PrintDocRek,
                                                                            _Ctx.IsLocal,
                                                                            _Ctx.IsUnifiedAutoProc,
                                                                            Ctx.IsLocalAutoProc,
                                                                            keysNotUploaded ? _Keys : null);
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Виклик сервісу відправки завершено");
                        }
                        #endregion

                        // Merges only when the service reports more files than the shared total.
                        // LastFolder is overwritten, Count grows by the difference from
                        // beginFileCnt, and Size grows by the full output size. Example: begin 5,
                        // output 7 adds 2.
                        if (_Sett.UseFolders && outCounters.Count > _ExportCounters.Count)
                        {
                            _ExportCounters.LastFolder = outCounters.LastFolder;
                            Interlocked.Add(ref _ExportCounters.Count, outCounters.Count - beginFileCnt);
                            Interlocked.Add(ref _ExportCounters.Size, outCounters.Size);
                        }

                        // A signing failure stops this worker's whole remaining batch without
                        // advancing progress.
                        if (proto.StopSign)
                        {
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Скасовано, помилка підписання");
                            break;
                        }
                        // Captured before the reload below replaces rows.
                        PartnerCheckDocResult partnerChecked = rows[0].PartnerCheckDocResultCur;
                        rows = ObjHelper.GetNakl.GetMainTableDataList(new List<long>() { rows[0].CardCode });
                        NaklMainTableItem docInfoCur = rows[0];
                        // The status read after sending decides the outcome: Sent, a stt11 send
                        // error, or failures taken from the protocol.
                        NaklStatus stt = enk.GetNaklSendDPAStatus(docInfoCur.CardCode, null);

                        #region Підготовка протоколу виконання
                        StringBuilder sbLog = new StringBuilder();
                        // On success the sent count grows. In folder mode the document is also
                        // recorded as rejected with kind 2. A partner-check result of
                        // CheckAndEqual appends a note about partner data.
                        if (stt == NaklStatus.Sent)
                        {
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Відправлено успішно");
                            Interlocked.Increment(ref _SentDocCnt);
                            if (_Sett.UseFolders)
                                doc.AddRejectedDoc(cardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
                            sbLog.AppendLine(String.Format(_BaseTextTemplate,
                                docInfoCur.CHARCODE + " " + docInfoCur.DocName,
                                PeriodInfo.GetPeriodAnsiName(docInfoCur.PERDATE, docInfoCur.PERTYPE, true)) +
                                "відправлено на реєстрацію в ДПС" +
                                (partnerChecked == PartnerCheckDocResult.CheckAndEqual
                                  ? "; дані контрагента у документі відрізняються від відповідних даних Єдиного довідника контрагентів"
                                  : string.Empty)
                            );
                            // With checking disabled, a note is saved on the card saying it was
                            // sent by automatic processing without pre-checking.
                            if (!_Sett.NaklRstCheckDoc)
                            {
                                Dictionary<string, object> fieldsData = new Dictionary<string, object>();
                                fieldsData.Add("NOTATION", "Документ був відправлений за допомогою модуля «Автоматичної обробки», зі знятої галочки «Перевіряти документи перед відправкою»");
                                ObjHelper.GetReps.SaveCardFieldsData(docInfoCur.CardCode, fieldsData);
                            }
                            paramEx.ModifiedDocs.Add(new MailRcvModifiedItem(docInfoCur.CardCode, docInfoCur.CHARCODE, docInfoCur.DocName));
                        }
                        else if (docInfoCur.SendStt == DocSendStt.stt11)
                        {
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Помилка відправки, стан документу - помилка відправки");
                            errStr = "Під час відправки виникла помилка";
                            sbLog.AppendLine(String.Format(_BaseTextTemplate,
                                docInfoCur.CHARCODE + " " + docInfoCur.DocName,
                                PeriodInfo.GetPeriodAnsiName(docInfoCur.PERDATE, docInfoCur.PERTYPE, true)) +
                                "не відправлено на реєстрацію в ДПС.\r\n" + errStr);
                        }
                        else if (proto != null && proto.Count > 0)
                        {
                            // Only failed protocol messages are collected and joined into the
                            // logged reason.
                            List<string> failed = new List<string>();
                            foreach (SendMessageProtoItem msg in proto)
                            {
                                if (msg.Failed)
                                    failed.Add(msg.Message);
                            }
                            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Помилка відправки, " + string.Join(", ", failed.ToArray()));
                            string tip = String.Join(Environment.NewLine, failed.ToArray());
                            try
                            {
                                // In folder mode, upper-cased text containing the error word goes
                                // to the error file. Any other text adds the document sum and
                                // counts as sent. Exceptions here are swallowed.
                                if (_Sett.UseFolders)
                                {
                                    if (tip.ToUpper().Contains("ПОМИЛКА"))
                                    {
                                        _Logger.AddMessage(tip);
                                    }
                                    else
                                    {
                                        _ExportCounters.Sum += (double)docInfoCur.DocSum;
                                        Interlocked.Increment(ref _SentDocCnt);
                                    }
                                }
                            }
                            catch
                            {
                            }
                            // A protocol failure is recorded as a rejection with kind 4.
                            doc.AddRejectedDoc(cardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, true);
                            errStr = tip;
                            sbLog.AppendLine(String.Format(_BaseTextTemplate,
                                docInfoCur.CHARCODE + " " + docInfoCur.DocName,
                                PeriodInfo.GetPeriodAnsiName(docInfoCur.PERDATE, docInfoCur.PERTYPE, true)) +
                                "не відправлено на реєстрацію в ДПС.\r\n" +
                                "  Причина:" + errStr);
                        }
                        // Nothing is logged when no branch above produced text.
                        if (sbLog.Length > 0)
                        {
                            OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, rows[0].CardCode, sbLog.ToString(), errStr));
                        }

                        #endregion --------------------------------------------------------------
                    }
                    catch (Exception ex)
                    {
                        DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Загальна помилка, " + ex.ToString());
                        // Any send exception is logged with the base message. A kind-4 rejection
                        // is recorded only if the card still has a CODE field, and the continue
                        // skips progress.
                        string txt = String.Format(_BaseTextTemplate, rows[0].CHARCODE + " " + rows[0].DocName,
                                    PeriodInfo.GetPeriodAnsiName(rows[0].PERDATE, rows[0].PERTYPE, true)) +
                                    "не відправлено на реєстрацію в ДПС.\r\n" +
                                    "  Під час відправки виникла помилка: " + ex.GetBaseException().Message;
                        Dictionary<string, object> cardData = ObjHelper.GetReps.GetCardFieldsData(rows[0].CardCode, new string[] { "CODE" });
                        if (cardData != null && cardData.ContainsKey("CODE"))
                        {
                            doc.AddRejectedDoc(rows[0].CardCode, _Ctx.FirmCode, 4, (int)_LogEnumName, true);
                            OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, rows[0].CardCode, txt));
                        }
                        else
                        {
                            OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, txt));
                        }
                        continue;
                    }

                    // Progress is raised every hundredth of the total. Example: a total of 250
                    // gives a step of 2; totals below 100 give 0, meaning every document.
                    int progressMaxCount = _AllDocCnt / 100;
                    Interlocked.Increment(ref _Processed);
                    if (ProgressEvent != null)
                    {
                        if (progressMaxCount == 0 || _Processed % progressMaxCount == 0)
                            ProgressEvent(null, new ProgressEventArgs { Max = _AllDocCnt, Cur = _Processed });
                    }
                }
            }
            else
            {
                // With nothing to send, this worker still signals so the main thread's wait on its
                // event ends, then logs the collected entries.
                paramEx.BeginSendWaitHandle.Set();
                foreach (var item in logData)
                {
                    OnSaveLogEvent(new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, item.CardCode, item.Message, item.ErrText));
                }
            }

            DMF.Config.Logger.LogTrace("Авто відправка ПН у гос: ProcessSendToDPAThr", "Відправку завершено");
        }

        /// <summary>
        /// Моя перевірка необхідності відправки згідно режимів
        /// </summary>
        protected virtual bool CanProcessSendToDPAOperation(PrimaryDocInfo docInfo, List<LogDocItem> log)
        {
            // Rejects documents whose DPA status is ErrSend or WrongSend, documents whose person
            // status is Anulyated, and documents without an exchange code. An exchange code other
            // than ERPN is also rejected, except Mail for the four listed SDoc values.
            bool res = true;
            DMFEnvironment.GetObject<IDFDocs>();

            //Документи у цих станах не відправляються 
            if (docInfo.SendDPAStatus.HasValue)
            {
                // Если документ уже иммет состояние "Отправка не удалась" - то и не берем его 
                if (docInfo.SendDPAStatus.Value == NaklStatus.ErrSend ||
                    docInfo.SendDPAStatus.Value == NaklStatus.WrongSend)
                {
                    res = false;
                }
            }
            //Анульовані документи не відправляються у ДПС
            if (res)
                res = docInfo.SendPersonStatus.GetValueOrDefault() != NaklStatus.Anulyated;

            //В одному з режимів відправлятися мають лише документи з каналом передачі Шлюз ЕРПН
            if (res)
            {
                // Runs only if the status checks passed. Example: Mail with SDoc 10120 is first
                // set false and then restored to true, while Mail with any other SDoc stays false.
                if (docInfo.XChgCode.HasValue && docInfo.XChgCode.Value != ZvitInterface.DocFlow.DFXchgCode.ERPN)
                    res = false;
                if (docInfo.XChgCode.HasValue && docInfo.XChgCode.Value == ZvitInterface.DocFlow.DFXchgCode.Mail)
                {
                    if (docInfo.SDoc == 10120 || docInfo.SDoc == 10121 || docInfo.SDoc == 10130 || docInfo.SDoc == 10131)
                        res = true;
                }
            }

            // A missing exchange code rejects the document regardless of the earlier checks.
            if (!docInfo.XChgCode.HasValue)
                res = false;

            return res;
        }

        /// <summary>
        /// Моя перевірка необхідності відправки згідно фільтрів
        /// </summary>
        protected virtual bool CanProcessAccordingToFilter(NaklMainTableItem tableItem)
        {
            // A PN-form document whose VAT sum is below NaklRstSum passes only when N12 is
            // positive. Example: limit 1000, VAT 500 and N12 0 give false.
            if (NaklFunction.IsPNForm(tableItem.CHARCODE))
            {
                if (tableItem.DocSumPdv < _Sett.NaklRstSum)
                {
                    if (tableItem.N12 > 0)
                        return true;
                    return false;
                }
            }
            else//Якщо КД форм з реєстрацією у ЄРПН але не проставлена ознака
            {
                // For other forms, a document is rejected when it needs the ERPN flag, lacks it,
                // already has a send status other than sttNo, and ERPN registration is enabled.
                if (tableItem.ErpnFlg <= 0 && NaklFunction.CheckNeedSetERNNFlag(tableItem.FormCode) && 
                    tableItem.SendStt != DocSendStt.sttNo &&
                    _Sett.NaklRstToERPN)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Моя перевірка необхідності обробки заблокованих документів
        /// </summary>
        protected virtual bool CheckForBlocking(PrimaryDocInfo docInfo, string actionName, ref List<string> blockedList)
        {
            // A document counts as locked when its resource id is not the empty Guid. The Print,
            // Open, Copy and CheckMail actions ignore the lock, while Send respects it.
            bool locked = ObjHelper.GetBlockedResource.GetDocResourceID(docInfo.Code) != Guid.Empty;
            if (locked)
            {
                if (actionName == "Print" || actionName == "Open" || actionName == "Copy" || actionName == "CheckMail")
                    locked = false;
            }
            // A null list is replaced, so the caller always gets back a usable list through the
            // ref parameter.
            if (blockedList == null)
                blockedList = new List<string>();
            // Each locked document adds one message, made of the shared resource text followed by
            // the full name.
            if (locked)
                blockedList.Add($"{ZvitSharedResource.DocIsBlocked}" + docInfo.FullName);
            return locked;
        }

        /// <summary>
        /// Визначення кількості доступних потоків для обробки документів
        /// </summary>
        protected virtual int GetAllowedThreadCount(PrimaryDocInfoList docs)
        {
            // On a non-embedded database the count is the configured per-processor count times the
            // processor count, capped by the context maximum. An embedded database gets one
            // thread.
            int res;
            if (!ObjHelper.GetJournalEvents.CheckIsEmbeddedDBConnection()) //Інакше декілька потоків при використанні вбудованої БД не спрацює
            {
                res = ObjHelper.GetRTFs.GetAutoprocThrdCnt() * Environment.ProcessorCount;
                if (res > Ctx.MaxAllowedTheadCountPerTaskProcessor)
                    res = Ctx.MaxAllowedTheadCountPerTaskProcessor;
            }
            else
                res = 1;

            // Fewer documents than twice the thread count means one thread. Example: 8 threads
            // with 15 documents give 1, while 16 documents keep 8.
            if (docs.Count < res * 2) // Для невеликої кількості документів використовуємо один потік
                res = 1;

            // A token without named keys forces a single thread, whatever the document count.
            if (_AtLeastOneToken)
                res = 1;
            return res;
        }
        #endregion ==================================================================
    }
}
