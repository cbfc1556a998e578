/*
 * Runs one automatic pass over the group-code pairs J/F13023, J/F13012 and J/F13019. It narrows
 * the configured group codes by the settings and the state of the last 13012 document. It then
 * loads matching document items, creates the documents still needed, and sends every item in a
 * preceding send status to the DPA subsystem through RepSender. After that it can export documents
 * to a directory. Progress and results go out through LoggerEvent and ProgressEvent.
 * InitAfterCreate must run before Run, because Run dereferences _Ctx and _Sett.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZvitInterface;

using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.MailFiltering;

using DMF.Document;
using System.IO;
using ZvitShared.Mechanics;
using DMF.Config;
using System.Security.Cryptography.X509Certificates;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Processors
{
    /// <summary>
    /// Automatic-processing item driven entirely by a RegLimQrySettings instance and a Ctx that are
    /// supplied through InitAfterCreate.
    /// </summary>
    class AutoProcRegLimDocs : IAutoProcItem
    {
        private const string CSTR_START_PROC = "$Розпочато опрацювання інформаційних запитів";
        private const string CSTR_FOR_PROC = "До відправки призначено {0} документів";
        private const string CSTR_PROC_DOC = "Відправлено документ {0}";
        private const string CSTR_EXPORTED_DOC = "Збережено документ «{0}» за шляхом {1}";
        private const string CSTR_END_PROC = "Опрацювання інформаційних запитів завершено. Було відправлено - {0}, експортовано - {1} документів";
        private const string CSTR_OUT_DIR_ABSENT = "Відсутня вихідна директорія для експорту";
        private const string CSTR_START_EXPORT = "До експорту призначено {0} документів";
        private const string CSTR_SEND_ERROR = "Сталася помилка {0} під час відправки документа {1}";
        private const string CSTR_EXPORT_ERROR = "Сталася помилка {0} під час експорту документа {1}";
        private const string CSTR_NO_ACCOUNT_SELECTED = "Не вибрано жодного рахунку";
        private const string CSTR_NO_PDVOPER_SELECTED = "Не обрано жодної операції з СЕА ПДВ";

        /// <summary>
        /// Stays null until InitAfterCreate stores the monitor type; MonitorType returns it
        /// unchanged.
        /// </summary>
        private Type _MonitorType = null;
        private RegLimQrySettings _Sett;
        private Ctx _Ctx;

        public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
        public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
        public event EventHandler<ProgressEventArgs> ProgressEvent;

        /// <summary>
        /// Forwards procItem as the sender; with no subscriber the call does nothing.
        /// </summary>
        public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)         {
            if (this.LoggerEvent != null) {
		        this.LoggerEvent(procItem, args);
	        }
        }

        /// <summary>
        /// Uses this as the sender, whatever procItem is passed in.
        /// </summary>
        public void OnSaveStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)         { 
            if (this.StatusEvent != null)	{	
		        this.StatusEvent(this, args);
	        }
        }

        public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context) {
            this._MonitorType = monitorType;
            // A direct cast, so any other AutoProcItemSettBase subtype throws InvalidCastException
            // here; a null sett passes and fails later in Run.
            this._Sett = (RegLimQrySettings) sett;
            this._Ctx = context;         
        }

        public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately){
            this.OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, CSTR_START_PROC));
            IReps reps = ObjHelper.GetReps; 
            // The J group code is chosen when IsFirmJur is true, otherwise the F code; each form
            // code is resolved for today's date.
            long formCode31 = ObjHelper.GetReps.GetFormCodeByGrpCode(this._Ctx.IsFirmJur ? "J13023" : "F13023", false, false, DateTime.Today);
            long formCode32 = ObjHelper.GetReps.GetFormCodeByGrpCode(this._Ctx.IsFirmJur ? "J13012" : "F13012", false, false, DateTime.Today);
            long formCode33 = ObjHelper.GetReps.GetFormCodeByGrpCode(this._Ctx.IsFirmJur ? "J13019" : "F13019", false, false, DateTime.Today);
            // Only the 13023 and 13012 forms are converted here; the 13019 form code is used
            // without this call.
            reps.ConvertToRealTable(formCode31, this._Ctx.FirmCode);
            reps.ConvertToRealTable(formCode32, this._Ctx.FirmCode);
            int processed = 0;
            int exported = 0;
            //Довідки для надання на запит державних органів. Оновити останні довідки по завданню
            List<string> grpCodes = new List<string>(this._Sett.GrpCodes);
            if (grpCodes.Contains("J13023") || grpCodes.Contains("F13023")) {
                // With no account numbers, both 13023 variants are dropped, so no 13023 items are
                // queried or created.
                if (this._Sett.Accnums == null || this._Sett.Accnums.Count == 0) {
                    this.OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, CSTR_NO_ACCOUNT_SELECTED));
                    grpCodes.Remove("J13023");
                    grpCodes.Remove("F13023");
                }
            }
            if (grpCodes.Contains("J13019") || grpCodes.Contains("F13019")) {
                // Likewise, 13019 is dropped when no operations are configured, because its table
                // rows are filled from PDVOperations.
                if (this._Sett.PDVOperations == null || this._Sett.PDVOperations.Count == 0) {
                    this.OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, CSTR_NO_PDVOPER_SELECTED));
                    grpCodes.Remove("J13019");
                    grpCodes.Remove("F13019");
                }
            }
            DocCrtParam crtParam = null;
            // Compares time of day only. With a start of 09:30 and a run at 08:00, the 13012 block
            // is skipped, but the group code stays in grpCodes and crtParam stays null, so
            // existing items are still queried and no new one is created.
            bool activationReached = !this._Sett.ItemActivationStart.HasValue || DateTime.Now.TimeOfDay >= this._Sett.ItemActivationStart.Value.TimeOfDay;
            if (activationReached && (grpCodes.Contains("J13012") || grpCodes.Contains("F13012"))) {
                long cardCode = -1;
                DateTime sendDate = default(DateTime); 
                bool lockedByOtherUser = false;
                // Fills cardCode, sendDate and lockedByOtherUser by ref. If nothing is found, the
                // initial -1 and DateTime.MinValue are kept.
                reps.GetSentDocParams(this._Ctx.FirmCode,formCode32,DateTime.Today,ref cardCode,ref sendDate,ref lockedByOtherUser);
                // якщо є документ (є відправлені/неправлені(заблоковані)), чи POST включено 
                if (this._Sett.Repeat || cardCode <= 0) {
                    // This block is reached only when Repeat is set or no card exists. With Repeat
                    // off and an existing card, the group stays and crtParam remains null.
                    if (!lockedByOtherUser) {
                        // Periodical is in hours. With Periodical 24, a document sent yesterday at
                        // 08:00 and a run at 10:00 today, 08:00 is earlier than yesterday 10:00,
                        // so the card is recreated. A missing card keeps MinValue and always
                        // qualifies.
                        if (sendDate < DateTime.Now.AddHours(-this._Sett.Periodical)) {                     
                            // видаляємо відправлену довідку
                            if (cardCode > 0) {
                                // Deleted only when a card exists, so a first run just prepares
                                // the creation parameters.
                                reps.DeleteDocument(cardCode);
                            }
                            // готуємо параметри для створення
                            crtParam = new DocCrtParam() { PerDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), PerType = EPeriodType.Month, IDOrg = this._Ctx.FirmCode, CrtUserId = this._Ctx.IdUser, OrgEDRPOU = this._Ctx.FirmEDRPOU, FormCode = formCode32 };
                        } else {
                            // The last send is still inside the period, so 13012 is neither
                            // queried nor recreated in this run.
                            grpCodes.Remove("J13012");
                            grpCodes.Remove("F13012");
                        } 
                    } else {
                        // Another user holds the document, so 13012 is left out entirely.
                        grpCodes.Remove("J13012");
                        grpCodes.Remove("F13012");
                    }
                }
            }
            
            if (grpCodes.Count > 0) {
                // Returns the existing items for the configured accounts and the remaining group
                // codes; this list is extended below with newly created documents.
                List<RegLimDocItem> regLimDocItems = ObjHelper.GetGovQry.GetRegLimQry(this._Ctx.FirmCode,false,false,this._Sett.Accnums,grpCodes,this._Sett.Periodical);

                List<string> accnumList = new List<string>();
                int forProcessed = 0;
                bool regLimExists = false;
                // One pass gathers the account numbers that already have items and counts the
                // items awaiting sending for the progress maximum. It also detects whether a 13012
                // item makes a new card unnecessary.
                foreach(RegLimDocItem docItem in regLimDocItems) {
                    if(!String.IsNullOrEmpty(docItem.Accnum)) {
                        accnumList.Add(docItem.Accnum);
                    }
                    bool preceedingSendSttAttached = false;
                    if (NaklFunction.IsPreceedingSendStatus(docItem.SendStt)) {
                        forProcessed++;
                        preceedingSendSttAttached = true;
                    }
                    if (docItem.RegLim) {
                        // A 13012 item blocks recreation when it was sent today and Repeat is off,
                        // when it is answered, or when it is still waiting to be sent.
                        if ((docItem.SndDate.HasValue && (docItem.SndDate >= DateTime.Today) && (!this._Sett.Repeat)) || (docItem.Answered) || (preceedingSendSttAttached)) {
                            regLimExists = true;                        
                        }
                    }
                }

                // якщо не має картки довідки, то створимо нову
                if (!regLimExists && (crtParam != null)) {
                    // The new card is marked ForCreate. Later it is registered in the query, and
                    // it is deleted if sending returns false.
                    long cardCode = reps.CreateDocument(crtParam);
                    regLimDocItems.Add(     new RegLimDocItem{ CardCode = cardCode, RegLim = true, ForCreate = true, FormCode = formCode32});
                    forProcessed++;
                }
                // The maximum counts the pending existing items plus a newly created 13012 card;
                // cards created below are not included.
                this.ProgressEvent?.Invoke(this, new ProgressEventArgs { Max = forProcessed });
                if (grpCodes.Contains("J13023") || grpCodes.Contains("F13023")) {
                    List<string> reqAccnums = new List<string>();
                    // Only accounts without an item get a new 13023 document. With Accnums {A, B}
                    // and a returned item for A, only B is created.
                    foreach (string accnum in this._Sett.Accnums) {
                        if (!(accnumList.Contains(accnum))) {
                            reqAccnums.Add(accnum);
                        }
                    }
                    foreach (string accnum in reqAccnums) {
                        DocCrtParam curCrtParam = new DocCrtParam();
                        curCrtParam.OrgEDRPOU = this._Ctx.FirmEDRPOU;
                        curCrtParam.IDOrg = this._Ctx.FirmCode;
                        curCrtParam.CrtUserId = this._Ctx.IdUser;
                        curCrtParam.FormCode = formCode31;
                        curCrtParam.MoveType = DocMoveType.Create;
                        curCrtParam.PerDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                        curCrtParam.PerType = EPeriodType.Month;

                        long cardCode = ObjHelper.GetReps.CreateDocument(curCrtParam);
                        RegLimDocItem rldi  = new RegLimDocItem() { CardCode = cardCode, Accnum = accnum, ForCreate = true, FormCode = formCode31 };
                        regLimDocItems.Add(rldi);
                    }
                }

                // One 13019 document is created per run whenever its group code remains; its
                // account number stays unset.
                if (grpCodes.Contains("J13019") || grpCodes.Contains("F13019")) {
                    DocCrtParam curCrtParam = new DocCrtParam();
                    curCrtParam.OrgEDRPOU = this._Ctx.FirmEDRPOU;
                    curCrtParam.IDOrg = this._Ctx.FirmCode;
                    curCrtParam.CrtUserId = this._Ctx.IdUser;
                    curCrtParam.FormCode = formCode33;
                    curCrtParam.MoveType = DocMoveType.Create;
                    curCrtParam.PerDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    curCrtParam.PerType = EPeriodType.Month;

                    long cardCode = ObjHelper.GetReps.CreateDocument(curCrtParam);
                    RegLimDocItem rldi = new RegLimDocItem() { CardCode = cardCode, ForCreate = true, FormCode = formCode33 };
                    regLimDocItems.Add(rldi);
                }

                // Only items whose SendStt counts as a preceding send status are opened and sent;
                // the rest of the list is ignored here.
                foreach(RegLimDocItem regLimDocItem in regLimDocItems) {
                    if (NaklFunction.IsPreceedingSendStatus(regLimDocItem.SendStt)) {
                        string blockMessage = GetBlockingMessage(regLimDocItem.CardCode);
                        // Blocked documents are logged with their card code and skipped, and no
                        // progress event is raised for them.
                        if (blockMessage != null) {
                            this.OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, regLimDocItem.CardCode, blockMessage));
                            continue;
                        }
                        // The using block disposes the opened document after the send attempt,
                        // whether or not it fails.
                        using (ZDocumentImplData curDoc = ObjHelper.GetReps.OpenDocument(regLimDocItem.CardCode, false)) {
                            try {
                                // установка усіх характеристик для створених документів
                                if (regLimDocItem.ForCreate) {
                                    //insert in query
                                    ObjHelper.GetGovQry.InsertQry(
                                        (int) this._Ctx.FirmCode,
                                        ZFormPart.First,
                                        DateTime.Today,
                                        DateTime.Today,
                                        null,
                                        null,
                                        regLimDocItem.CardCode,
                                        curDoc.FDocumentName,
                                        regLimDocItem.FormCode
                                    );                                    
                                    // для форм 3.1 та 3.3 встановлення додаткових так як поля не мають адресного вирівнювання в ОДР поданні
                                    if (!regLimDocItem.RegLim) {
                                        // Covers 13023 and 13019 items, since only the 13012 card
                                        // has RegLim set. For 13019 the value is the null Accnum,
                                        // which the 13019 branch then overwrites.
                                        curDoc.GetDocumentInstance().SetValue("N4", regLimDocItem.Accnum);
                                    }
                                    if (regLimDocItem.FormCode == formCode33) {
                                        VisualDocument curVDoc = curDoc.GetDocumentInstance();
                                        curVDoc.SetValue("N4", DateTime.Now);
                                        int tab1RowIndex = 0;
                                        var tab1 = curVDoc.GetTable("TAB1");
                                        // Fills one row per operation and adds a row whenever the
                                        // table runs short. With one existing row and three
                                        // operations, AddNew runs twice.
                                        foreach (string oper in this._Sett.PDVOperations) {
                                            if (tab1RowIndex >= tab1.GetRowCount()) {
                                                tab1.AddNew();
                                            }
                                            tab1.GetRow(tab1RowIndex).SetValue("TAB1_A1", oper);
                                            tab1RowIndex++;
                                        }
                                    }
                                    // Saved before sending so that the sent document carries the
                                    // values set above.
                                    curDoc.SaveDocument(ObjHelper.GetReps);
                                }
                                // відправляємо сформовані довідки
                                // а якщо невідправлює видаляємо провокованість
                                if (RepSender.SendDocumentList(
                                     this._Ctx,
                                     new List<ZDocumentImplData>() { curDoc },
                                     SubSystems.SubSystemDPA,
                                     this._Sett.GovAddrDPA.Value,
                                     ZFormPart.First)
                                 ) {
                                    // processed counts only sends that returned true; the final
                                    // summary and the progress Cur both read it.
                                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, regLimDocItem.CardCode, String.Format(CSTR_PROC_DOC, GetDocName(curDoc))));
                                    processed++;
                                } else if(regLimDocItem.ForCreate) {
                                    // A created document whose send returns false is removed,
                                    // while existing documents are kept. If an exception is thrown
                                    // instead, the catch below only logs it.
                                    reps.DeleteDocument(regLimDocItem.CardCode);
                                }
                            } catch(Exception ex) {
                                this.OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, String.Format(CSTR_SEND_ERROR, ex.Message, GetDocName(regLimDocItem.CardCode))));
                            }
                            // Reported after each attempted item; Cur shows successful sends, not
                            // attempts.
                            this.ProgressEvent?.Invoke(this, new ProgressEventArgs { Max = forProcessed, Cur = processed });
                        }
                    }
                }
            }      
            // Export runs whether or not anything was sent, and a missing directory only logs a
            // message.
            if (this._Sett.Export == true) {
                if(!Directory.Exists(this._Sett.ExportPath)) {
                    this.OnSaveLogEvent(this,new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,this._Ctx.IdUser,CSTR_OUT_DIR_ABSENT));
                } else {
                    // Uses the unfiltered settings group codes and a period of 0, unlike the
                    // sending query above.
                    List<RegLimDocItem> regLimDocItems = ObjHelper.GetGovQry.GetRegLimQry(this._Ctx.FirmCode, false, true, this._Sett.Accnums, this._Sett.GrpCodes, 0);
                    IProgress prg = DMFEnvironment.GetObject<IProgress>();
                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, String.Format(CSTR_START_EXPORT, regLimDocItems.Count)));
                    this.ProgressEvent?.Invoke(this, new ProgressEventArgs { Max = regLimDocItems.Count});
                    foreach(RegLimDocItem regLimDocItem in regLimDocItems) {
                        try {
                            ZDocExpItem expData = ObjHelper.GetReps.ExportToXmlEx(regLimDocItem.CardCode, true, WRITE_YOUR_ID.XML_BUFFER)[0];
                            byte[] buffer = expData.FileBody;
                            // When the body is held in a server stream, it is read through
                            // IProgress and the temporary file is deleted right away.
                            if(expData.ServerStream != null) {
                                buffer = prg.ReadTempFileStream(expData.ServerStream.StreamID);
                                prg.DeleteTempFile(expData.ServerStream.StreamID);
                            }
                            string path = Path.Combine(this._Sett.ExportPath, expData.FileName); 
                            // File.WriteAllBytes overwrites any existing file with the same name
                            // in the export directory.
                            File.WriteAllBytes(path, buffer);
                            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, String.Format(CSTR_EXPORTED_DOC, GetDocName(regLimDocItem.CardCode), path)));
                            // The export date is recorded only after the file is written, so a
                            // failed write leaves the document unmarked.
                            ObjHelper.GetReps.SaveExportDate(regLimDocItem.CardCode);
                            exported++;
                        } catch(Exception ex) {
                            this.OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, String.Format(CSTR_EXPORT_ERROR, ex.Message, GetDocName(regLimDocItem.CardCode))));
                        }
                        this.ProgressEvent?.Invoke(this, new ProgressEventArgs { Max = regLimDocItems.Count, Cur = exported });
                    }
                }
            }
            // Reports the totals of successful sends and successful exports.
            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, String.Format(CSTR_END_PROC, processed, exported)));
        }

        public LogEnum LogEnumName { get { return LogEnum.APNaklReg; } set { } }

        public AutoProcItemSettBase Settings { get { return this._Sett; } }

        public Type MonitorType { get { return this._MonitorType; } }
        public bool NeedRefreshMonitor { get { return false; } }

        /// <summary>
        /// Always allows the run to start.
        /// </summary>
        public bool PreStart() {
            return true;
        }
        /// <summary>
        /// Requests DPA signing with text and image, and does not allow a stamp alone.
        /// </summary>
        public PreStartResult PreStartAndGatherSignNeeds() {
            return new PreStartResult() {
                CanUseStampOnly = false,
                SignSubSys = new List<ZFormPartSubSys> {
                    ZFormPartSubSys.SubSystemDPA_SigTextAndImage
                }
            };
        }        

        public List<IMailRcvModifiedItem> ModifiedDocs { get; set; }

        /// <summary>
        /// Starts from twice the processor count. With 8 cores that is 16; 20 documents (fewer than
        /// 32) give 1 thread, while 40 documents give 16, capped at
        /// Ctx.MaxAllowedTheadCountPerTaskProcessor.
        /// </summary>
        private int GetAllowedThreadCount(int docCount) {
            //Кількість одночасних потоків в залежності від кількості оброблюваних документів. 
            int allowedThreadCount = Environment.ProcessorCount * 2;
            if (docCount < allowedThreadCount * 2) {
                allowedThreadCount = 1;
            }
            else
  if (allowedThreadCount > Ctx.MaxAllowedTheadCountPerTaskProcessor) {
                allowedThreadCount = Ctx.MaxAllowedTheadCountPerTaskProcessor;
            }
            return allowedThreadCount;

        }
        
        /// <summary>
        /// Reads PERDATE and PERTYPE from the card fields but takes the name itself from GetRTFs,
        /// then appends the period text after a comma.
        /// </summary>
        private string GetDocName(long cardCode) {
            Dictionary<string, object> cardData = ObjHelper.GetReps.GetCardFieldsData(cardCode, new string[] { "DOCNAME", "PERDATE", "PERTYPE" });
            return ObjHelper.GetRTFs.GetDocName(cardCode) + ", " + PeriodInfo.GetPeriodAnsiName(Convert.ToDateTime(cardData["PERDATE"]),(EPeriodType) Convert.ToInt16(cardData["PERTYPE"]));
        }

        /// <summary>
        /// Builds the same "name, period" text from an already opened document without querying the
        /// card.
        /// </summary>
        private string GetDocName(ZDocumentImplData docData) {
            return docData.FDocumentName + ", " + PeriodInfo.GetPeriodAnsiName(docData.FCardData.PERDATE, (EPeriodType) docData.FCardData.PERTYPE);
        }

        /// <summary>
        /// A non-empty resource ID means the document is blocked; null means it can be sent. Being
        /// virtual, a subclass can replace this check.
        /// </summary>
        protected virtual String GetBlockingMessage(long cardCode) {
            if (ObjHelper.GetBlockedResource.GetDocResourceID(cardCode) != Guid.Empty) {
                return "Документ заблоковано - " + this.GetDocName(cardCode);
            }
            return null;
        }
    }
}
