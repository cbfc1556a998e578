/*
 * Sends a firm's pending reports automatically. Run asks the correspondence journal for rows that
 * match the settings' dates and notation filter, deals them round-robin into one table per worker
 * thread, then starts every worker and joins them all before logging the total. Each worker opens
 * the row's document, plus the other cards of a DPA packet form, picks a government address from
 * the settings by the row's part code or from the state address book, and sends the list through
 * RepSender. Run fills _AllDocsCount before any thread starts, and the workers share _DocsSent,
 * which they add to with Interlocked. InitAfterCreate must run before Run, because Run reads the
 * settings and context it stores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

using DMF.Config;

using ZvitData;
using static ZvitData.RepDS;
using static ZvitData.MailAddrBookDS;
using ZvitInterface;
using ZvitInterface.Utl;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.MailFiltering;

namespace ZvitShared.AutomaticProcessing.Processors
{
    internal class AutoSendComRep : IAutoProcItem
    {
        private const string CSTR_START_SEND = "$Розпочато відправку звітності";
        private const string CSTR_FOR_SEND = "До відправки призначено {0} документів";
        private const string CSTR_SEND_DOC = "Відправлено документ {0} з періоду {1}";
        private const string CSTR_END_SEND = "Відправку звітності завершено. Було відправлено {0} документів";

        private Type _MonitorType;
        private AutoSendComRepSett _Sett;
        /// <summary>
        /// Counts sent documents including child documents; workers add to it concurrently, and
        /// progress reporting reads it directly.
        /// </summary>
        private int _DocsSent;
        /// <summary>
        /// Sum over rows of CHILD_COUNT plus one, fixed in Run before workers start, so workers
        /// only read it.
        /// </summary>
        private int _AllDocsCount;
        private Ctx _Ctx;

        #region IAutoProcItem Members

        public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
        public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
        public event EventHandler<ProgressEventArgs> ProgressEvent;


        /// <summary>
        /// Called from several worker threads at once, so LoggerEvent subscribers receive calls
        /// concurrently; procItem is passed through as the sender.
        /// </summary>
        public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            if (LoggerEvent != null)
                LoggerEvent(procItem, args);
        }

        /// <summary>
        /// Uses this as the sender regardless of the procItem argument.
        /// </summary>
        public void OnSaveStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            if (StatusEvent != null)
                StatusEvent(this, args);
        }

        public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
        {
            _MonitorType = monitorType;
            _Sett = (AutoSendComRepSett)sett;
            _Ctx = context;
        }

        public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
        {
            // The journal query is scoped to the context's firm and to the date range and optional
            // notation check from the settings.
            AutoProcRstDataTable Table = DMFEnvironment.GetObject<ICorrespodenceJournal>().GetAutoProcRst(
                new AutoProcRepParams
                {
                    IdOrg = _Ctx.FirmCode,
                    DateStart = _Sett.DateStart,
                    DateEnd = _Sett.DateEnd,
                    CheckNotation = _Sett.CheckNotation,
                    Notation = _Sett.Notation
                });

            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, CSTR_START_SEND));

            // Counters are reset on every run, so a reused instance starts from zero.
            _AllDocsCount = 0;
            _DocsSent = 0;

            // With nothing to send, the zero count is logged and no threads or progress events are
            // started.
            if (Table == null || Table.Count == 0)
            {
                OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(CSTR_FOR_SEND, 0)));
                return;
            }



            //якщо кількість документів маленька то запускаємо тільки один потік
            int thCount = GetAllowedThreadCount(Table.Count);
            // thCount is at least 1, so the modulo below never divides by zero.
            SendThParam[] pars = new SendThParam[thCount];
            Thread[] ths = new Thread[thCount];
            for (int i = 0; i < thCount; i++)
            {
                pars[i] = new SendThParam() { Table = new AutoProcRstDataTable() };
                ths[i] = new Thread(SendDocTh);
            }

            for (int i = 0; i < Table.Count; i++)
            {
                // Rows are dealt round-robin: with 3 threads, rows 0, 3, 6 go to the first table
                // and rows 1, 4, 7 to the second.
                pars[i % thCount].Table.ImportRow(Table[i]);
                // A row with CHILD_COUNT 2 adds 3, the same amount the worker later adds to
                // _DocsSent when that row is sent.
                _AllDocsCount += (Table[i].CHILD_COUNT + 1);
            }
            // The source table is no longer needed once its rows are copied into the per-thread
            // tables with ImportRow.
            Table.Dispose();
            Table = null;

            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(CSTR_FOR_SEND, _AllDocsCount)));
            // Max is published before workers start so later Cur values have a scale.
            if (ProgressEvent != null)
                ProgressEvent(this, new ProgressEventArgs() { Max = _AllDocsCount });

            // All workers start before any join, so they run in parallel; Run blocks until each
            // one finishes, and the end message then reports the final _DocsSent.
            for (int i = 0; i < thCount; i++)
                ths[i].Start(pars[i]);

            foreach (Thread th in ths)
                th.Join();

            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format(CSTR_END_SEND, _DocsSent)));
        }

        /// <summary>
        /// The setter discards its value; the log category is fixed.
        /// </summary>
        public LogEnum LogEnumName
        {
            get { return LogEnum.AutoProc_SendReps; }
            set { }
        }

        public AutoProcItemSettBase Settings { get { return _Sett; } }
        public Type MonitorType { get { return _MonitorType; } }

        public bool NeedRefreshMonitor { get { return false; } }

        public bool PreStart()
        {
            return true;
        }

        /// <summary>
        /// Asks only the dpa subsystem to sign documents before the run.
        /// </summary>
        public PreStartResult PreStartAndGatherSignNeeds()
        {
            return new PreStartResult()
            {
                SignSubSys = new List<ZFormPartSubSys> { ZFormPartSubSys.dpa }
            };
        }

        public List<IMailRcvModifiedItem> ModifiedDocs { get; set; }

        #endregion



        /// <summary>
        /// Carries one worker's share of rows; the worker disposes the table when done.
        /// </summary>
        private class SendThParam
        {
            public AutoProcRstDataTable Table;
        }

        /// <summary>
        /// With 4 processors allowedTh is 8: fewer than 16 documents use a single thread, otherwise
        /// 8 threads, capped at Ctx.MaxAllowedTheadCountPerTaskProcessor.
        /// </summary>
        private int GetAllowedThreadCount(int docCount)
        {
            int allowedTh = (Environment.ProcessorCount * 2);
            if (docCount < allowedTh * 2)
                allowedTh = 1;
            else if (allowedTh > Ctx.MaxAllowedTheadCountPerTaskProcessor)
                allowedTh = Ctx.MaxAllowedTheadCountPerTaskProcessor;
            return allowedTh;
        }

        /// <summary>
        /// Null means the card has no blocked resource (Guid.Empty); otherwise the message names
        /// the document from the DOCNAME column. Overridable so derived classes can change the
        /// blocking check.
        /// </summary>
        protected virtual string GetBlockingMessage(AutoProcRstRow Row)
        {
            if (ObjHelper.GetBlockedResource.GetDocResourceID(Row.CARDCODE) == Guid.Empty)
                return null;
            return string.Format("Документ заблоковано - {0}", Row["DOCNAME"].ToString());
        }

        private void SendDocTh(Object par)
        {
            SendThParam sendPar = (SendThParam)par;
            foreach (var Row in sendPar.Table)
            {
                // Blocked rows are logged and skipped before any document is opened, so nothing
                // needs closing.
                string blockingMessage = GetBlockingMessage(Row);
                if (blockingMessage != null)
                {
                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, blockingMessage));
                    continue;
                }

                List<ZvitInterface.ZDocumentImplData> Docs = new List<ZvitInterface.ZDocumentImplData>();
                ZvitInterface.ZDocumentImplData Doc = null;
                IReps iReps = ZvitInterface.ObjHelper.GetReps;
                try
                {
                    long idForm = Row.FORM;

                    // Request-type government query forms do not get their own card opened, so
                    // Docs may hold only packet members or stay empty.
                    if (!NaklFunction.isRequestGovQry(GovQryType.Request, idForm))
                    {
                        Doc = iReps.OpenDocumentWithoutData(Row.CARDCODE, true);
                        Doc.FTmpl.AllowSendWithError = false;
                        Docs.Add(Doc);
                    }

                    // For DPA packet forms the other cards of the packet are opened too, so the
                    // whole packet goes out in one SendDocumentList call.
                    if (iReps.CheckIsDPAPacketForm(idForm, PacketFormType.ДПА))
                    {
                        var cardcodes = iReps.GetCardcodesPacketFormWithoutCurrent(Row.CARDCODE);

                        foreach (var cardcode in cardcodes)
                        {
                            Doc = iReps.OpenDocumentWithoutData(cardcode, true);
                            Doc.FTmpl.AllowSendWithError = false;
                            Docs.Add(Doc);
                        }
                    }


                    //що може юзер
                    ADDRBOOKDataTable addrList = DMFEnvironment.GetObject<IZMail>().GetAddrListByType(MailAddrType.Государственный, _Ctx.FirmCode, null);

                    long? addrCode = null;

                    // The address is chosen by the row's part code from the per-authority
                    // addresses in the settings; any other part falls back to the address book.
                    if (Row.PART == (long)ZFormPart.DPS ||
                        Row.PART == (long)ZFormPart.DeclarationNBU || 
                        Row.PART == (long)ZFormPart.DUDoc900208)
                        addrCode = _Sett.GovAddrDPA;
                    else if (Row.PART == 24 || Row.PART == 3)
                        addrCode = _Sett.GovAddrStat;
                    else if (Row.PART == 30)
                        addrCode = _Sett.GovAddrDCZ;
                    else if (Row.PART == (long)ZFormPart.DOCSS || Row.PART == (long)ZFormPart.DOCSS__KPSB)
                        addrCode = _Sett.GovAddrFSS;
                    else if (Row.PART == 7)
                        addrCode = _Sett.GovAddrMERTU;
                    //обирається по коду облуправлінні УДППРРТЕ// 49
                    else if (Row.PART == (long)ZFormPart.UDPERO)
                        addrCode = _Sett.GovAddrKMDA;
                    else
                    {
                        // Falls back to the first state address whose RCVPARENT equals the part
                        // code. If none matches, Rows[0] throws and the catch below logs the error
                        // and skips the row.
                        DataRow[] Rows = addrList.Select(string.Format("RCVPARENT = '{0}'", Row.PART));
                        addrCode = Convert.ToInt64(Rows[0]["CODE"]);
                    }

                    // A zero or negative configured address counts as unset: the row is silently
                    // not sent, and progress is still reported.
                    if (addrCode != null && addrCode <= 0)
                        addrCode = null;

                    // Only a successful send advances the counter by CHILD_COUNT plus one and logs
                    // every opened document with its period name.
                    if (addrCode != null && RepSender.SendDocumentList(_Ctx, Docs, SubSystems.ZvitDPA, addrCode.Value, (ZFormPart)Row.PART))
                    {
                        Interlocked.Add(ref _DocsSent, (Row.CHILD_COUNT + 1));
                        foreach (ZvitInterface.ZDocumentImplData doc in Docs)
                            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, doc.FCardCode, string.Format(CSTR_SEND_DOC, doc.FDocumentName, PeriodInfo.GetPeriodAnsiName(doc.FCardData.PERDATE, (EPeriodType)doc.FCardData.PERTYPE))));
                    }

                    // With 250 documents in total the interval is 2, so progress is raised when
                    // _DocsSent is even; below 100 documents the interval is 0 and progress is
                    // raised after every row.
                    int interval = _AllDocsCount / 100;
                    if (ProgressEvent != null)
                    {
                        if (interval == 0 || (_DocsSent % interval) == 0)
                            ProgressEvent(this, new ProgressEventArgs() { Cur = _DocsSent, Max = _AllDocsCount });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a missing fallback address, is logged with the row's
                    // card code and the loop moves on to the next row.
                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format("Помилка відправки документа {0}: {1}", Row.CARDCODE, ex.Message)));
                }
                finally
                {
                    // Every document opened for the row is closed, whether the send succeeded,
                    // failed or threw.
                    foreach (ZvitInterface.ZDocumentImplData doc in Docs)
                        iReps.CloseDocument(doc.FCardCode);
                }
            }
            // Each worker disposes its own table after its last row.
            sendPar.Table.Dispose();
            sendPar.Table = null;
        }
    }


    /// <summary>
    /// Holds the answer of PreStartAndGatherSignNeeds: an error flag, whether a stamp alone may be
    /// used, and which subsystems must sign which document types.
    /// </summary>
    public class PreStartResult
    {
        public bool HasError = false;
        public bool CanUseStampOnly = true;
        //якщо всіпідписи є у файлі , що передаємо в цю процедку, то null
        //якщо файлу немає, то спискок підсистем, які повинні підписати документ
        public List<ZFormPartSubSys> SignSubSys = null;

        //якщо файлу немає і, відповідно, необхідно підписувати, то список типів документів, які проходять перевірку
        public List<DocSignState> SignsList = null;
    }
}
