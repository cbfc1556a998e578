/*
 * Routes calls from shared document, signing and mail logic to callbacks that the hosting
 * application assigns, and keeps some state shared between threads and contexts. Most wrapper
 * methods check whether their delegate field is set. If it is, they call it; if not, they fall
 * back to a default such as null, an empty string, false or the unchanged input, or they throw
 * when no sensible answer exists. Keys are looked up first through an optional override handler
 * and then through a per-instance SharedKeysCache. The port and the thread limits are static, so
 * every context in the process sees one value. GetBaseEdition copies the non-delegate public
 * CtxBase state into a CrossDomainCtx, so the copy carries data but no callbacks.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections.Concurrent;
using DMF.Report;
using ZvitInterface;
using ZvitInterface.DocFlow;
using DMF.Config;
using DMF.Client;
using ZvitData;
using Infragistics.Win.UltraWinEditors;
using DMF.Client.Sink;
using NPOI.HSSF.Record;
using ZvitShared.Mechanics;
using System.Threading;

namespace ZvitShared.Helpers
{
    [Serializable]
    public abstract partial class Ctx : CtxBase
    {
        /// <summary>
        /// Список документів, що готові до накладання підпису
        /// </summary>
        private ReadyForCryptDocList _ReadyForCryptDocs;

        private static int _Port;
        /// <summary>
        /// Set once by the static constructor to twice the processor count, for example 8 on a
        /// four-core machine, and never written again in this class.
        /// </summary>
        private static int _MaxAllowedTheadCountDef;
        /// <summary>
        /// Zero or a negative value means "not configured". The
        /// MaxAllowedTheadCountPerTaskProcessor getter then returns the processor-based default
        /// instead.
        /// </summary>
        private static int _MaxAllowedTheadCountPerTaskProcessor;

        protected bool _NeedCopyHandlers;

        /// <summary>
        /// These callback fields are filled by the host or by subclasses. A null field makes the
        /// matching wrapper method below take its fallback path, which differs per wrapper:
        /// returning null, returning false or empty, doing nothing, or throwing.
        /// </summary>
        public Mechanics.Callbacks.QueryAdditionalKeyWithCert QueryAdditionalKeysWithCertHandler;
        public Mechanics.Callbacks.QueryAdditionalKeyWithCertByInfo QueryAdditionalKeyWithCertByInfoHandler;
        public Mechanics.Callbacks.DeclareCertNeed DeclareCertNeedHandler;
        public Mechanics.Callbacks.QuerySignKeyForSignStage QueryAdditionalKeysHandler;
        public Mechanics.Callbacks.QueryDecryptKey QueryDecryptKey;
        public Mechanics.Callbacks.QueryDocResponse QueryDocResponse;
        protected Mechanics.Callbacks.HideWait HideWaitHandler;
        protected Mechanics.Callbacks.ShowWait ShowWaitHandler;
        protected Mechanics.Callbacks.RefreshViewDelegate RefreshViewHandler;
        protected Mechanics.Callbacks.ShowSelAddrDelegate ShowSelAddrHandler;
        protected Mechanics.Callbacks.ShowSelAddrDelegate3 ShowSelAddrHandler3;
        protected Mechanics.Callbacks.ShowSelAddrDelegate4 ShowSelAddrHandler4;
        protected Mechanics.Callbacks.ProcessMailTestDelegate ProcessMailTestHandler;
        protected Mechanics.Callbacks.ShowFirmParamsDelegate ShowFirmParamsHandler;
        protected Mechanics.Callbacks.UpdateStatusProgressDelegate UpdateStatusProgressHandler;
        protected Mechanics.Callbacks.UpdateWaitCaptionDelegate UpdateWaitCaptionHandler;
        protected Mechanics.Callbacks.UpdateProgressDelegate UpdateProgressHandler;
        protected Mechanics.Callbacks.ShowStatusProgressDelegate ShowStatusProgressHandler;
        protected Mechanics.Callbacks.ShowProtoExDelegate ShowProtoExHandler;
        protected Mechanics.Callbacks.ShowProtoExDelegate2 ShowProtoExHandler2;
        protected Mechanics.Callbacks.AddSubPanelWithTextDelegate AddSubPanelWithTextHandler;
        protected Mechanics.Callbacks.GetKeyByAnotherCertKey GetKeyByAnotherCertKeyHandler;
        protected Mechanics.Callbacks.BeginCryptoTransDelegate BeginCryptoTransHandler;
        protected Mechanics.Callbacks.EndCryptoTransDelegate EndCryptoTransHandler;
        protected Mechanics.Callbacks.IsInCryptoTransDelegate IsInCryptoTransHandler;
        protected Mechanics.Callbacks.RefreshViewSpecialDelegate RefreshViewSpecialHandler;
        protected Mechanics.Callbacks.ResetMailMsgCtrlDelegate ResetMailMsgCtrlHandler;
        protected Mechanics.Callbacks.ExportPlannedPdfDocumentsDelegate ExportPlannedPdfDocumentsHandler;
        protected Mechanics.Callbacks.QuerySkFromListDelegate QuerySkFromListHandler;
        protected Mechanics.Callbacks.ReSetOrgInfoDelegate ReSetOrgInfoHandler;
        protected Mechanics.Callbacks.ClearAllKeysDelegate ClearAllKeysHandler;
        public Mechanics.Callbacks.DocFlowSubSysEnabledDelegate DocFlowSubSysEnabledHandler;
        protected Mechanics.Callbacks.GetWarnMessageDelegate GetWarnMessageHandler;
        protected Mechanics.Callbacks.GetWarnMessageRetDelegate GetWarnMessageRetHandler;
        protected Mechanics.Callbacks.GetRefBookUpdaterDelegate GetRefBookUpdaterHandler;
        protected Mechanics.Callbacks.QueryCommentDelegate QueryCommentHandler;
        protected Mechanics.Callbacks.HideStatusProgressDelegate HideStatusProgressHandler;
        protected Mechanics.Callbacks.ShowFormAbsentIPNDelegate ShowFormAbsentIPNHandler;
        protected Mechanics.Callbacks.ShowShutDownStationDelegate ShowShutDownStationHandler;
        protected Mechanics.Callbacks.ExitMainDelegate ExitMainHandler;
        protected Mechanics.Callbacks.ParseMFU426KvtDelegate ParseMFU426KvtHandler;
        protected Mechanics.Callbacks.LockRefreshViewDelegate LockRefreshViewHandler;
        /// <summary>
        /// Uses the same delegate type as the lock handler but is a separate field.
        /// UnlockRefreshView invokes this one, so the host must assign both for lock and unlock to
        /// be paired.
        /// </summary>
        protected Mechanics.Callbacks.LockRefreshViewDelegate UnlockRefreshViewHandler;
        protected Mechanics.Callbacks.ShowExportStatusDelegate ShowExportStatusHandler;
        protected Mechanics.Callbacks.HideExportStatusDelegate HideExportStatusHandler;
        protected Mechanics.Callbacks.ShowPDFExportStatusMessageDelegate ShowPDFExportStatusMessageHandler;
        protected Mechanics.Callbacks.CallFormPrintOtherDocInfoDelegate CallFormPrintOtherDocInfoHandler;
        protected Mechanics.Callbacks.ShowProgressDelegate ShowProgressHandler;
        /// <summary>
        /// Receives the object that ShowProgress returned, so the host can close the right progress
        /// display.
        /// </summary>
        protected Mechanics.Callbacks.HideProgressDelegate HideProgresHandler;
        protected Mechanics.Callbacks.QueryAutoProcParamsDelegate QueryAutoProcParamsHandler;
        protected Mechanics.Callbacks.QueryFolderFromUserDelegate QueryFolderFromUserHandler;
        protected Mechanics.Callbacks.QueryUserSaveFileDelegate QueryUserSaveFileHandler;
        /// <summary>
        /// Exposed read-only through GetUserConfigHandler. GetUserConfig throws when this is null
        /// instead of returning an empty configuration.
        /// </summary>
        protected Mechanics.Callbacks.GetUserConfigDelegate _GetUserConfigHandler;
        protected Mechanics.Callbacks.SaveUserConfigDelegate _SaveUserConfigHandler;
        protected Mechanics.Callbacks.ShowGlobalToolTipDelegate ShowGlobalToolTipHandler;
        public Mechanics.Callbacks.QueryAllRequiredCertDelegate QueryAllRequiredCertHandler;
        protected Mechanics.Callbacks.SwitchReceiveDelegate SwitchReceiveHandler;
        protected Mechanics.Callbacks.SwitchAutoReceiveDelegate SwitchAutoReceiveHandler;
        public Mechanics.Callbacks.SelectFewCertsDelegate SelectFewCertsHandler;
        protected Mechanics.Callbacks.CheckIsDocOpenInEFORMDelegate CheckIsDocOpenInEFORMHandler;
        protected Mechanics.Callbacks.CallFrmTextPrmDelegate CallFrmTextPrmDelegateHandler;
        protected Mechanics.Callbacks.ShowErrorDelegate ShowErrorHandler;
        protected Mechanics.Callbacks.CorrectSignersDelegate CorrectSignersHanlder;
        protected Mechanics.Callbacks.ResolvePartnerInfoMismatchDelegate ResolvePartnerInfoMismatchHandler;
        protected Mechanics.Callbacks.DoEventsDelegate DoEventsHandler;
        /// <summary>
        /// Both menu handlers are skipped entirely while MenuUpdateDisabled is true, even when they
        /// are assigned.
        /// </summary>
        public Mechanics.Callbacks.SetMenuItemsStateDelegate SetMenuItemsEnabledHandler;
        public Mechanics.Callbacks.SetMenuItemsStateDelegate SetMenuItemsVisibleHandler;
        protected Mechanics.Callbacks.GetRefBookRecordDelegate GetRefBookRecordHandler;
        protected Mechanics.Callbacks.SetZoomControlDelegate SetZoomCtrlHandler;
        protected Mechanics.Callbacks.SetPercentDelegate SetPercentTxtHandler;
        protected Mechanics.Callbacks.SetZoomVisible SetZoomVisibleHandler;
        public Mechanics.Callbacks.IncludeSignMatrixSettings IncludeSignMatrixSettings;
        public Mechanics.Callbacks.AddLogEvents AddLogEvents;
        public Mechanics.Callbacks.GetDocContactListDelegate GetDocContactListHandler;

        /// <summary>
        /// Backing fields for the overridden FillSignerInfo and ShowSignersInQR properties. They
        /// are also written directly by SetFillSignerInfo and Set_ShowSignersInQR.
        /// </summary>
        protected bool _FillSignerInfo;
        protected bool _ShowSignersInQR;
#region DECLERATIONS

        /// <summary>
        /// Per-instance key cache, reached only through the virtual KeysCache property. A subclass
        /// that overrides KeysCache therefore changes which cache GetKeyFromCache, GetKeysFromCache
        /// and ClearTempKeys work on.
        /// </summary>
        private SharedKeysCache _KeysCache = new SharedKeysCache();

        /// <summary>
        /// Defaults to true, unlike CheckNaklSigner and CheckRROSigner, which start false. So
        /// RTFSignerChecker returns a checker until this is switched off.
        /// </summary>
        public virtual bool CheckRTFSigner { get; set; } = true; 

        /// <summary>
        /// Кешування ключів
        /// </summary>
        /// <param name="signState">тип ключа</param>
        /// <param name="signers">підписанти</param>
        /// <returns>ключ</returns>
        public virtual ZvitInterface.CertSk GetKeyFromCache(Guid? cryptTrans,
            ZvitInterface.DocSignState signState, ZvitInterface.CertAppointment app, params string[] signers)
        {
            // The override handler gets the first chance and is the only consumer of the
            // crypt-transaction id. A null result from it is not final; the lookup then falls
            // through to KeysCache, which is keyed only by sign state, appointment and signers.
            if (GetKeyFromCacheHandler != null)
            {
                var key = GetKeyFromCacheHandler(cryptTrans, signState, app, signers);
                if (key != null)
                    return key;
            }
            return KeysCache.Get(signState, app, signers);
        }

        /// <summary>
        /// Follows the same precedence as GetKeyFromCache. A non-null handler key is wrapped in a
        /// one-item list, so a caller gets either that single key or the cache's list, never a mix
        /// of both.
        /// </summary>
        public virtual List<ZvitInterface.CertSk> GetKeysFromCache(Guid? cryptTrans,
            ZvitInterface.DocSignState signState, ZvitInterface.CertAppointment app, params string[] signers)
        {
            if (GetKeyFromCacheHandler != null)
            {
                var key = GetKeyFromCacheHandler(cryptTrans, signState, app, signers);
                if (key != null)
                    return new List<CertSk>() { key };
            }
            return KeysCache.GetList(signState, app, signers);
        }

        /// <summary>
        /// Virtual so a subclass can supply another cache. Every cache operation in this class goes
        /// through this getter rather than the field.
        /// </summary>
        public virtual SharedKeysCache KeysCache 
        {
            get
            {
                return _KeysCache;
            }
        }

        /// <summary>
        /// Only subclasses can assign this. While it is null, both cache lookups use KeysCache
        /// alone.
        /// </summary>
        protected GetKeyFromCacheDelegate GetKeyFromCacheHandler { get; set; }

        private ReaderWriterLock _PartnerSyncLock = new ReaderWriterLock();
        public ConcurrentDictionary<String, DateTime> _AbsentCertsList = new ConcurrentDictionary<string, DateTime>();

        #endregion

#region конструкторы
        /// <summary>
        /// Every construction hands this instance to ResourceLifeTimeManager.Ctx, so the context
        /// built most recently is the one stored there. The ready-for-crypt list starts empty per
        /// instance.
        /// </summary>
        public Ctx()
        {
            Client.ResourceLifeTimeManager.Ctx = this;
            _ReadyForCryptDocs = new ReadyForCryptDocList();
        }
#endregion

        public ReadyForCryptDocList ReadyForCryptDocs
        {
            get { return _ReadyForCryptDocs; }
        }
        public Boolean CollectReadyForCryptBlocks { get; set; }

        /// <summary>
        /// Runs once per process before any static member is used, fixing the default thread limit
        /// from the processor count.
        /// </summary>
        static Ctx()
        {
            _MaxAllowedTheadCountDef = Environment.ProcessorCount * 2;
        }

        /// <summary>
        /// Порт зберігається статично так як для нього не передбачено 
        /// копіювання зі основного контексту на додатковий, що дає 
        /// можливість обійтись в потоках без створення додаткових контекстів
        /// </summary>
        public virtual int Port
        {
            get
            {
                return _Port;
            }
            set
            {
                _Port = value;
            }
        }

        public virtual bool DedicatedServiceStarted { get; set; }
        public virtual Guid PermanentStationId { get; set; }

        /// <summary>
        /// Чи перевіряти підпис в nakl.xml перед друком
        /// </summary>
        public virtual bool CheckNaklSigner { get; set; }

        /// <summary>
        /// Чи перевіряти підпис в F00203617.xml / F00406317.xml перед друком
        /// </summary>
        public virtual bool CheckRROSigner { get; set; }

        public static int MaxAllowedTheadCountDef
        {
            get
            {
                return _MaxAllowedTheadCountDef;
            }
        }

        /// <summary>
        /// Example: after the setter receives 0 or -1, the getter returns twice the processor
        /// count; after it receives 3, the getter returns 3. The value is static, so it applies to
        /// every task processor in the process.
        /// </summary>
        public static int MaxAllowedTheadCountPerTaskProcessor
        {
            get
            {
                if (_MaxAllowedTheadCountPerTaskProcessor <= 0)
                    return _MaxAllowedTheadCountDef;
                return _MaxAllowedTheadCountPerTaskProcessor;
            }
            set
            {
                _MaxAllowedTheadCountPerTaskProcessor = value;
            }
        }

        #region Handler Grabber
        /// <summary>
        /// The base version copies nothing. An override receives another context and can take its
        /// handlers over into this one.
        /// </summary>
        protected virtual void GrabHandlers(Ctx otherContext)
        {
        }

        #endregion

        #region HANDLERS

        /// <summary>
        /// Wraps the bare sign state in a new SignInfo so both overloads share one dispatch path.
        /// </summary>
        public CertSk QueryAddKeyWithCert(ZvitData.CertDS.CERTIFDataTable certif, DocSignState signState)
        {
            return QueryAddKeyWithCert(certif, new SignInfo(signState));
        }
        /// <summary>
        /// Prefers the handler that takes the full SignInfo. Otherwise it calls the state-only
        /// handler without a null check, so callers need at least one of the two assigned.
        /// </summary>
        public CertSk QueryAddKeyWithCert(ZvitData.CertDS.CERTIFDataTable certif, SignInfo signInfo)
        {
            if (QueryAdditionalKeyWithCertByInfoHandler != null)
                return QueryAdditionalKeyWithCertByInfoHandler(certif, signInfo);
            return QueryAdditionalKeysWithCertHandler(certif, signInfo.SignState);
        }

        #region Ref_book_updater
        /// <summary>
        /// Before recieving docs, we will be updating reference information(firms,certs, associations, etc.)
        /// </summary>
        /// <param name="h"></param>
        public void SetRefBookUpdaterHandler(Mechanics.Callbacks.GetRefBookUpdaterDelegate h)
        {
            // Passing null restores the default in GetRefBookUpdater, which then builds a
            // RefBookUpdaterAutoProc bound to this context.
            GetRefBookUpdaterHandler = h;
        }
        #endregion
       
        /// <summary>
        /// While true, SetMenuItemsEnabled and SetMenuItemsVisible return before reaching their
        /// handlers, so menu changes requested during that time are dropped, not queued.
        /// </summary>
        public bool MenuUpdateDisabled { get; set; }

        public override bool FillSignerInfo
        {
            get
            {
                return _FillSignerInfo;
            }
            set
            {
                _FillSignerInfo = value;
            }
        }

        /// <summary>
        /// Has the same effect as the FillSignerInfo setter but writes the field directly, so any
        /// further override of that property's setter is not run.
        /// </summary>
        public virtual void SetFillSignerInfo(bool fill)
        {
            _FillSignerInfo = fill;
        }

        public override bool ShowSignersInQR
        {
            get
            {
                return _ShowSignersInQR;
            }
            set
            {
                _ShowSignersInQR = value;
            }
        }

        /// <summary>
        /// Writes the backing field directly, bypassing any further override of the ShowSignersInQR
        /// setter, just as SetFillSignerInfo does for its flag.
        /// </summary>
        public virtual void Set_ShowSignersInQR(bool isQR)
        {
            _ShowSignersInQR = isQR;
        }

        /// <summary>
        /// Per instance, unlike the static IsLocalAutoProc. Combined with a non-client environment,
        /// it selects the auto-processing branch of ShowShutDownStation when no UI handler is set.
        /// </summary>
        public bool IsUnifiedAutoProc { get; set; }

        public static bool IsLocalAutoProc { get; set; }

        public static bool GlobalPrintImages { get; set; }

        #region Кешуючі ключі

        /// <summary>
        /// Goes through the virtual KeysCache, so an overridden cache is the one cleared.
        /// </summary>
        public virtual void ClearTempKeys()
        {
            KeysCache.ClearTempKeys();
        }

        #endregion
#endregion

        #region HANDLERS --------------------------------------------
        #region Configuration

        /// <summary>
        /// Обработчик чтения настроек в данный момент может вызываться даже пока экземпляр контекста не создан,
        /// поэтому доступ к нему из свойства.
        /// </summary>
        public Mechanics.Callbacks.GetUserConfigDelegate GetUserConfigHandler
        {
            get
            {
                return _GetUserConfigHandler;
            }
        }

        /// <summary>
        /// Обработчик сохранения настроек в данный момент может вызываться даже пока экземпляр контекста не создан,
        /// поэтому доступ к нему из свойства.
        /// </summary>
        public Mechanics.Callbacks.SaveUserConfigDelegate SaveUserConfigHandler
        {
            get
            {
                return _SaveUserConfigHandler;
            }
        }

        #endregion

        /// <summary>
        /// Does nothing without a handler, so callers can pump events on any host, including ones
        /// without a UI loop.
        /// </summary>
        public void DoEvents()
        {
            if (DoEventsHandler != null)
                DoEventsHandler();
        }
        /// <summary>
        /// Checks MenuUpdateDisabled before the handler, so the disabled flag wins even when a
        /// handler is assigned.
        /// </summary>
        public void SetMenuItemsEnabled(string[] names, bool enabled)
        {
            if (MenuUpdateDisabled)
                return;
            if (SetMenuItemsEnabledHandler != null)
                SetMenuItemsEnabledHandler(names, enabled);
        }
        public void SetMenuItemsVisible(string[] names, bool enabled)
        {
            if (MenuUpdateDisabled) 
                return;
            if (SetMenuItemsVisibleHandler != null)
                SetMenuItemsVisibleHandler(names, enabled);
        }
		/// <summary>
		/// Without a handler, the parameter object's OutOptionsPresent is set to None, so the
		/// caller still reads a defined result rather than whatever the object held before.
		/// </summary>
		public void ResolvePartnerInfoMismatch(ResolvePartnerFormParams resolvePartnerFormParams)
		{
			if (ResolvePartnerInfoMismatchHandler == null)
			{
				resolvePartnerFormParams.OutOptionsPresent = ResolveMismatchOptions.None;
				return;
			}

			ResolvePartnerInfoMismatchHandler(resolvePartnerFormParams);
		}
		/// <summary>
		/// Without a handler, both lists are left exactly as passed.
		/// </summary>
		public void CorrectSigners(List<NaklMainTableItem> naklMainTableList, List<NaklMainTableItem> checkFailedList, SignerChecker signerChecker)
        {
            if(CorrectSignersHanlder != null)
            {
                CorrectSignersHanlder(naklMainTableList, checkFailedList, signerChecker);
            }
        }

        public void ShowError(List<ExportZDocXMLValidationException> valExe)
        {
            if (ShowErrorHandler != null)
            {
                ShowErrorHandler(valExe);
            }
        }

        /// <summary>
        /// There is no default answer for this dialog, so a missing handler raises a plain
        /// Exception naming the field.
        /// </summary>
        public int CallFrmTextPrm(int year, string proto, string caption, string[] buttons)
        {
            if (CallFrmTextPrmDelegateHandler != null)
                return CallFrmTextPrmDelegateHandler(year, proto, caption, buttons);
            throw new Exception("CallFrmTextPrmDelegateHandler is null");
        }

        /// <summary>
        /// The &amp;&amp; operator short-circuits, so a missing handler reports the card as not
        /// open.
        /// </summary>
        public bool CheckIsDocOpenInEFORM(long cardCode)
        {
            return CheckIsDocOpenInEFORMHandler != null && CheckIsDocOpenInEFORMHandler(cardCode);
        }

        /// <summary>
        /// Throws before any selection when no handler is set. The certificate table is only
        /// changed by the handler itself.
        /// </summary>
        public bool SelectFewCerts(ZvitData.CertDS.CERTIFDataTable certif,bool enciptherCerts)
        {
            if(SelectFewCertsHandler == null)
                throw new Exception("SelectFewCertsHandler is null");
            return SelectFewCertsHandler(certif, enciptherCerts);
        }
        
        public virtual void SwitchReceive(bool enable)
        {
            if (SwitchReceiveHandler != null)
                SwitchReceiveHandler(enable);
        }

        public virtual void SwitchAutoReceive(bool enable)
        {
            if (SwitchAutoReceiveHandler != null)
                SwitchAutoReceiveHandler(enable);
        }
        /// <summary>
        /// Builds a new checker on every read from the current FirmCode and FirmEDRPOU, so a firm
        /// change is picked up on the next read. Null means nakl signer checking is turned off.
        /// </summary>
        public virtual SignerChecker SignerChecker
        {
            get
            {
                if (!CheckNaklSigner)
                    return null;
                return new SignerChecker(FirmCode, FirmEDRPOU);
            }
        }

        /// <summary>
        /// Same construction as SignerChecker, but gated by CheckRTFSigner, which starts true.
        /// </summary>
        public virtual SignerChecker RTFSignerChecker
        {
            get
            {
                if (!CheckRTFSigner)
                    return null;
                return new SignerChecker(FirmCode, FirmEDRPOU);
            }
        }

        /// <summary>
        /// Same construction as SignerChecker, but gated by CheckRROSigner.
        /// </summary>
        public virtual SignerChecker RROSignerChecker
        {
            get
            {
                if (!CheckRROSigner)
                    return null;
                return new SignerChecker(FirmCode, FirmEDRPOU);
            }
        }
        /// <summary>
        /// Has no fallback; a missing handler throws an Exception whose message starts with the
        /// method name.
        /// </summary>
        public virtual bool QueryAllRequiredCert(Dictionary<LogEnum, List<ZFormPartSubSys>> certNeeds, Dictionary<ZFormPartSubSys, int> lastSignsInCmpl)
        {
            if (QueryAllRequiredCertHandler != null)
                return QueryAllRequiredCertHandler(certNeeds, lastSignsInCmpl);
            throw new Exception("#QueryAllRequiredCert: QueryAllRequiredCertHandler is null");
        }

        /// <summary>
        /// Переключиться на сервис
        /// </summary>
        /// <param name="service"></param>
        public void SwitchToService(DMF.Config.ServiceDescription service)
        {
            // Nothing changes unless DMFEnvironment reports that the switch succeeded.
            if (DMFEnvironment.SwitchToService(service))
            {
                // Необходимо, почтому улетел ссылка на экземпляр провайдера, при котором состоялась аутентификация
                ConfigServer.RegisterChannel();
                
                // Must run before the next line, because GetUserInfo copies Port into servicePort.
                // Port is static, so every context sees the new service port.
                Port = Convert.ToInt32(service.Address.Port);
                ObjHelper.GetUser.UpdateUserInfo(this.GetUserInfo(), BlockUserID);
            }
        }

        /// <summary>
        /// Starts from this context's user and firm values plus the machine name, then overlays FIO
        /// and phone from the first row of the user data when those columns are not null.
        /// </summary>
        public UserInfo GetUserInfo()
        {
                
            UserInfo info = new UserInfo() 
            {
                    userCode = IdUser,
                    userLogin = UserLogin,
                    computerName = Environment.MachineName,
                    servicePort = this.Port,
                    orgEDRPOU = FirmEDRPOU,
                    orgDEPT = FirmDept,
                    orgName = FirmName,
                    BlockUserId = this.BlockUserID
            };
            ZvitData.UsersDS.UserDataTable dt = ObjHelper.GetUser.GetUserData((int)IdUser);
            // Takes only the first row; an empty or null table leaves userName and Phone unset.
            if (dt != null && dt.Count > 0)
            {
                if (!dt[0].IsFIONull())
                    info.userName = dt[0].FIO;
                if (!dt[0].IsPHONESNull())
                    info.Phone = dt[0].PHONES;
            }
            // Example: if FIO is null in the database, userName ends up equal to userLogin, so the
            // name is never left empty when a login is present.
            if (String.IsNullOrEmpty(info.userName))
                info.userName = info.userLogin; 
            return info;
        }

        public void ShowGlobalToolTip(string caption, string text)
        {
            if (ShowGlobalToolTipHandler != null)
            {
                ShowGlobalToolTipHandler(caption, text);
            }
        }

        /// <summary>
        /// Throws instead of returning an empty dictionary, so a missing configuration handler
        /// cannot be mistaken for an empty configuration.
        /// </summary>
        public Dictionary<string, string> GetUserConfig(string name)
        {
            if (GetUserConfigHandler != null)
            {
                return GetUserConfigHandler(name);
            }
            throw new Exception("#GetUserConfig: GetUserConfigHandler is null ");
        }

        /// <summary>
        /// Returns right after the handler runs; the throw is reached only when no handler is set.
        /// </summary>
        public void SaveUserConfig(string name, Dictionary<string, string> cfg)
        {
            if (SaveUserConfigHandler != null)
            {
                SaveUserConfigHandler(name, cfg);
                return;
            }
            throw new Exception("#SaveUserConfig: SaveUserConfigHandler is null");
        }

        /// <summary>
        /// Returns null when no handler is set, so callers get the same value whether no host is
        /// present or no path was chosen by it.
        /// </summary>
        public string QueryUserSaveFile(string initialDirectory, string fileName, string title, bool checkPathExists)
        {
            if (QueryUserSaveFileHandler != null)
            {
                return QueryUserSaveFileHandler(initialDirectory, fileName, title, checkPathExists);
            }
            return null;
        }

        /// <summary>
        /// Returns null without a handler.
        /// </summary>
        public string QueryFolderFromUser()
        {
            if (QueryFolderFromUserHandler != null)
            {
                return QueryFolderFromUserHandler();
            }
            return null;
        }

        /// <summary>
        /// Returns null, not an empty dictionary, when no handler is set.
        /// </summary>
        public Dictionary<string, string> QueryAutoProcParams(string assemblyName, string typeName, string[] paramNames)
        {
            if (QueryAutoProcParamsHandler != null)
            {
                return QueryAutoProcParamsHandler(assemblyName, typeName, paramNames);
            }
            return null;
        }

        /// <summary>
        /// The returned object is the token later passed as the progress argument to
        /// UpdateProgress, UpdateWaitCaption and HideProgress. It is null without a handler.
        /// </summary>
        public object ShowProgress(string text, int maxVal, int curVal = 0)
        {
            if (ShowProgressHandler != null)
            {
                return ShowProgressHandler(text, maxVal, curVal);
            }
            return null;
        }

        public void HideProgress(object progress)
        {
            if (HideProgresHandler != null)
            {
                HideProgresHandler(progress);
            }
        }

        /// <summary>
        /// Out parameters must be assigned on every path. Without a handler they default to null, 0
        /// and null, and the method returns null.
        /// </summary>
        public string ParseMFU426Kvt(string kvtText, out List<RecordError> recordErrors, out int fileParseErrors, out string fileParseErrorText)
        {
            if (ParseMFU426KvtHandler != null)
            {
                return ParseMFU426KvtHandler(kvtText, out recordErrors, out fileParseErrors, out fileParseErrorText);
            }
            recordErrors = null;
            fileParseErrors = 0;
            fileParseErrorText = null;
            return null;
        }

        /// <summary>
        /// Paired with UnlockRefreshView. Each calls its own handler, and neither counts nesting in
        /// this class.
        /// </summary>
        public void LockRefreshView()
        {
            if (LockRefreshViewHandler != null)
            {
                LockRefreshViewHandler();
            }
        }

        public void UnlockRefreshView()
        {
            if (UnlockRefreshViewHandler != null)
            {
                UnlockRefreshViewHandler();
            }
        }

        public void ShowExportStatus(string text)
        {
            if (ShowExportStatusHandler != null)
            {
                ShowExportStatusHandler(text);
            }
        }

        public void HideExportStatus()
        {
            if (HideExportStatusHandler != null)
            {
                HideExportStatusHandler();
            }
        }

        /// <summary>
        /// Does nothing without a handler, so the PDF export status is then not shown.
        /// </summary>
        public void ShowPDFExportStatusMessage(PdfExportErrorKind err)
        {
            if(ShowPDFExportStatusMessageHandler != null)
            {
                ShowPDFExportStatusMessageHandler(err);
            }
        }

        /// <summary>
        /// The handler takes a single Tuple4, so the two ref arguments travel as Val2 and Val3 and
        /// are copied back afterwards. Kvt2 and hideKvt are inputs only.
        /// </summary>
        public bool CallFormPrintOtherDocInfo(bool Kvt2, ref bool printDoc, ref PrintDocAddInfo pdai, bool hideKvt)
        {
            bool retVal = false;
            Tuple4<bool, bool, PrintDocAddInfo, bool> t4 = new Tuple4<bool, bool, PrintDocAddInfo, bool>();
            t4.Val1 = Kvt2;
            t4.Val2 = printDoc;
            t4.Val3 = pdai;
            t4.Val4 = hideKvt;
            if (CallFormPrintOtherDocInfoHandler != null)
            {
                retVal = CallFormPrintOtherDocInfoHandler(t4);
            }
            // Runs even without a handler. The ref arguments then receive their own original
            // values, and the method returns false.
            printDoc = t4.Val2;
            pdai = t4.Val3;
            return retVal;
        }

        /// <summary>
        /// A missing handler counts as permission to exit, so the method returns true.
        /// </summary>
        public bool ExitMain(bool check)
        {
            return ExitMainHandler == null || ExitMainHandler(check);
        }

        /// <summary>
        /// There are three outcomes: the UI handler's result; on a non-client unified
        /// auto-processing host, DialogResult.Yes after preparing the shutdown; otherwise null.
        /// </summary>
        public object ShowShutDownStation(bool shutDownStation, object[] args)
        {
            if (ShowShutDownStationHandler != null)
            {
                return ShowShutDownStationHandler(shutDownStation, args);
            }
            else if(!DMFEnvironment.IsClient && IsUnifiedAutoProc)
            {
                var apControl = ObjHelper.APControl;
                // PrepareToRestart is called only while auto-processing is in the Work state, so
                // an idle or stopped controller is not touched.
                if (apControl.State == AutoProcState.Work)
                {
                   apControl.PrepareToRestart(); // выставляем только признак ожидания
                }

                // The station resource is released in every non-UI shutdown on this branch,
                // whatever the auto-processing state.
                Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseStationResource();
                return DialogResult.Yes;
            }
            return null;
        }

        /// <summary>
        /// Returns null without a handler, meaning no key was selected from the list.
        /// </summary>
        public ZvitInterface.CertSk QuerySkFromList(ZvitData.CertDS.CERTIFDataTable certif, DocSignState signState)
        {
            if (QuerySkFromListHandler != null)
            {
                return QuerySkFromListHandler(certif, signState);
            }
            return null;
        }

        public void ExportPlannedPdfDocuments()
        {
            if (ExportPlannedPdfDocumentsHandler != null)
            {
                ExportPlannedPdfDocumentsHandler();
            }
        }

        /// <summary>
        /// Goes straight to the client lifetime resource manager, with no handler involved, so it
        /// works on hosts with or without a UI.
        /// </summary>
        public void AddClientLifeTimeResource(Guid resId)
        {
            Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(resId);
        }

        /// <summary>
        /// Counterpart of AddClientLifeTimeResource for the same resource id.
        /// </summary>
        public void ReleaseResource(Guid resId)
        {
            Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(resId);
        }

        /// <summary>
        /// The &amp;&amp; operator short-circuits, so without a handler the special refresh is
        /// reported as not handled.
        /// </summary>
        public bool RefreshViewSpecial(RefreshEventKind kind)
        {
            return RefreshViewSpecialHandler != null && RefreshViewSpecialHandler(kind);
        }

        public void ResetMailMsgCtrl(bool c1, bool c2)
        {
            if (ResetMailMsgCtrlHandler != null)
            {
                ResetMailMsgCtrlHandler(c1, c2);
            }
        }

        public void UpdateWaitCaption(object progress, string caption)
        {
            if (UpdateWaitCaptionHandler != null)
            {
                UpdateWaitCaptionHandler(progress, caption);
            }
        }
        /// <summary>
        /// newText defaults to null and is passed to the handler unchanged.
        /// </summary>
        public void UpdateProgress(object progress, int progressMax, int progressCur, string newText = null)
        {
            if (UpdateProgressHandler != null)
            {
                UpdateProgressHandler(progress, progressMax, progressCur, newText);
            }
        }
        public void HideWait(object wait)
        {
            if (HideWaitHandler != null)
            {
                HideWaitHandler(wait);
            }
        }
        /// <summary>
        /// The returned token is what HideWait and UpdateWaitCaption expect. It is null without a
        /// handler.
        /// </summary>
        public object ShowWait(string text)
        {
            if (ShowWaitHandler != null)
            {
                return ShowWaitHandler(text);
            }
            return null;
        }

        public void RefreshView(bool onlyCurr)
        {
            if (RefreshViewHandler != null)
            {
                RefreshViewHandler(onlyCurr);
            }
        }

        /// <summary>
        /// Each ShowSelAddr overload uses its own handler field. Assigning one does not enable the
        /// others, and an unassigned one returns null.
        /// </summary>
        public ZvitData.MailAddrBookDS.ADDRBOOKRow ShowSelAddr(MailAddrType addrType, int PartNum, bool check)
        {
            if (ShowSelAddrHandler3 != null)
            {
                return ShowSelAddrHandler3(addrType, PartNum, check);
            }
            return null;
        }

        public ZvitData.MailAddrBookDS.ADDRBOOKRow ShowSelAddr(MailAddrType[] addrTypeA, int PartNum, bool check, int formPrgGrp)
        {
            if (ShowSelAddrHandler4 != null)
            {
                return ShowSelAddrHandler4(addrTypeA, PartNum, check, formPrgGrp);
            }
            return null;
        }

        public ZvitData.MailAddrBookDS.ADDRBOOKRow ShowSelAddr(MailAddrType addrType)
        {
            if (ShowSelAddrHandler != null)
            {
                return ShowSelAddrHandler(addrType);
            }
            return null;
        }

        /// <summary>
        /// Without a handler, the input row is returned unchanged, so the caller keeps its original
        /// address.
        /// </summary>
        public ZvitData.MailAddrBookDS.ADDRBOOKRow ProcessMailTest(ZvitData.MailAddrBookDS.ADDRBOOKRow addrRow, bool check)
        {
            if (ProcessMailTestHandler != null)
            {
                return ProcessMailTestHandler(addrRow, check);
            }
            return addrRow;
        }

        public void ShowFirmParams(FirmParamsPage page)
        {
            if (ShowFirmParamsHandler != null)
            {
                ShowFirmParamsHandler(page);
            }
        }

        public void UpdateStatusProgress(string text, int progressMax, int progressCur)
        {
            if (UpdateStatusProgressHandler != null)
            {
                UpdateStatusProgressHandler(text, progressMax, progressCur);
            }
        }

        public void ShowStatusProgress(string text)
        {
            if (ShowStatusProgressHandler != null)
            {
                ShowStatusProgressHandler(text);
            }
        }

        public void ShowProtoEx(MailRcvPrt prt)
        {
            if (ShowProtoExHandler != null)
            {
                ShowProtoExHandler(prt);
            }
        }

        /// <summary>
        /// Uses a handler separate from the single-argument overload; either can be assigned alone.
        /// </summary>
        public void ShowProtoEx(MailRcvPrt prt, bool c1, bool auto)
        {
            if (ShowProtoExHandler2 != null)
            {
                ShowProtoExHandler2(prt, c1, auto);
            }
        }

        public void AddSubPanelWithText(string text)
        {
            if(AddSubPanelWithTextHandler != null)
            {
                AddSubPanelWithTextHandler(text);
            }
        }

        /// <summary>
        /// Returns null without a handler, meaning no substitute key was found.
        /// </summary>
        public CertSk GetKeyByAnotherCertKey(ZvitData.CertDS.CERTIFDataTable certTable, DocSignState certType)
        {
            if (GetKeyByAnotherCertKeyHandler != null)
            {
                return GetKeyByAnotherCertKeyHandler(certTable, certType);
            }
            return null;
        }

        /// <summary>
        /// Begin and End are plain pass-throughs. Without handlers they do nothing, and
        /// IsInCryptoTrans then reports false.
        /// </summary>
        public void BeginCryptoTrans()
        {
            if (BeginCryptoTransHandler != null)
            {
                BeginCryptoTransHandler();
            }
        }

        public void EndCryptoTrans()
        {
            if (EndCryptoTransHandler != null)
            {
                EndCryptoTransHandler();
            }
        }

        public bool IsInCryptoTrans()
        {
            return IsInCryptoTransHandler != null && IsInCryptoTransHandler();
        }
        #endregion

        /// <summary>
        /// Static, so it can be called without a context instance.
        /// </summary>
        public static string GetMachineIP()
        {
            return IpResolver.GetLocalIp();
        }

        /// <summary>
        /// Prefixes the resolved address with "IP: " for display.
        /// </summary>
        public static string GetIP()
        {
            return "IP: " + GetMachineIP();
        }

        public void ReSetOrgInfo()
        {
            if (ReSetOrgInfoHandler != null)
            {
                ReSetOrgInfoHandler();
            }
        }

        public void ClearAllKeys()
        {
            if(ClearAllKeysHandler!=null)
            {
                ClearAllKeysHandler();
            }
        }
        /// <summary>
        /// The &amp;&amp; operator short-circuits, so without a handler the document-flow subsystem
        /// is reported as disabled.
        /// </summary>
        public bool DocFlowSubSysEnabled(long idOrg, bool excise)
        {
            return DocFlowSubSysEnabledHandler != null && DocFlowSubSysEnabledHandler(idOrg, excise);
        }

        /// <summary>
        /// Returns an empty string, not null, without a handler, so callers can concatenate the
        /// result directly.
        /// </summary>
        public string GetWarnMessage()
        {
            if (GetWarnMessageHandler != null)
            {
                return GetWarnMessageHandler();
            }
            return string.Empty;
        }

        public string GetWarnMessageRet()
        {
            if (GetWarnMessageRetHandler != null)
            {
                return GetWarnMessageRetHandler();
            }
            return string.Empty;
        }

        /// <summary>
        /// Without a handler, a new RefBookUpdaterAutoProc bound to this context is created on
        /// every call, not cached.
        /// </summary>
        public ZvitInterface.Utl.RefBookUpdater GetRefBookUpdater()
        {
            if (GetRefBookUpdaterHandler == null)
            {
                return new ZvitInterface.Utl.RefBookUpdaterAutoProc(this);
            }
            return GetRefBookUpdaterHandler();
        }

        /// <summary>
        /// Returns an empty string without a handler, so there is no null comment to check.
        /// </summary>
        public string QueryComment(string documentName, string caption, bool check, string partnerEdrpou)
        {
            if (QueryCommentHandler != null)
            {
                return QueryCommentHandler(documentName, caption, check, partnerEdrpou);
            }
            return string.Empty;
        }

        public void HideStatusProgress()
        {
            if (HideStatusProgressHandler != null)
            {
                HideStatusProgressHandler();
            }
        }

        public void ShowFormAbsentIPN(List<string> docNames, string caption)
        {
            if (ShowFormAbsentIPNHandler != null)
            {
                ShowFormAbsentIPNHandler(docNames, caption);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException here, unlike the other wrappers that throw a plain
        /// Exception.
        /// </summary>
        public Dictionary<string, object> GetRecord(DataTable dt, string num, string lblDict)
        {
            if (GetRefBookRecordHandler == null)
                throw new InvalidOperationException();
            return GetRefBookRecordHandler(dt, num, lblDict);
        }

        /// <summary>
        /// Replaces the three status-progress handlers with lambdas that feed the subscriber,
        /// discarding any handlers set before. ShowStatusProgress, HideStatusProgress and
        /// UpdateStatusProgress then report to the subscriber.
        /// </summary>
        public void SetMailRcvEventsSubscriber(IMailRcvProgressEventSubscriber subscriber)
        {
            // Showing always marks mail receiving as in progress. Only non-empty text is
            // forwarded, as position 0 of 1.
            ShowStatusProgressHandler = text =>
            {
                subscriber.InProgressRcvMail = true;
                if (!string.IsNullOrEmpty(text))
                    subscriber.Update(text, 0, 1);
            };

            HideStatusProgressHandler = () => subscriber.InProgressRcvMail = false;

            // The arguments are reordered. For example, UpdateStatusProgress("x", 10, 3) reaches
            // the subscriber as Update("x", 3, 10).
            UpdateStatusProgressHandler = (text, max, cur) => subscriber.Update(text, cur, max);
        }

        /// <summary>
        /// Reflects over the public instance members of CtxBase only, so members declared just in
        /// Ctx, such as the handlers and the key cache, are not copied. Static values are not
        /// copied either.
        /// </summary>
        public CtxBase GetBaseEdition()
        {
            CrossDomainCtx localContext = new CrossDomainCtx();
            foreach (var member in typeof(CtxBase).GetMembers(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (member is System.Reflection.FieldInfo)
                {
                    var fi = (System.Reflection.FieldInfo)member;

                    // Every delegate type derives from Delegate, so no callback field is carried
                    // into the copy.
                    if (fi.FieldType.IsSubclassOf(typeof(Delegate)))
                        continue;

                    fi.SetValue(localContext, fi.GetValue(this));
                }
                else if (member is System.Reflection.PropertyInfo)
                {
                    var pi = (System.Reflection.PropertyInfo)member;

                    if (pi.PropertyType.IsSubclassOf(typeof(Delegate)))
                        continue;

                    // GetSetMethod returns only a public setter. Properties that are read-only or
                    // privately settable keep the CrossDomainCtx defaults.
                    if (pi.GetSetMethod() == null)
                        continue;

                    // GetValue calls the getter on this instance, so overridden properties such as
                    // FillSignerInfo copy Ctx's current value.
                    pi.SetValue(localContext, pi.GetValue(this, null), null);
                }
            }
            
            return localContext;
        }

        /// <summary>
        /// Has the same shape as GetKeyFromCache, so the override handler receives exactly the
        /// caller's arguments, including the crypt-transaction id.
        /// </summary>
        public delegate CertSk GetKeyFromCacheDelegate(Guid? cryptTrans, DocSignState signState, CertAppointment app, params string[] signers);
        // индивидуальный переотправ с транспортного уровня
        public int SwitchNaklRouteInterval
        {
            get
            {
                // Every read reloads the parameters for the current FirmCode, so the value follows
                // firm changes but costs one parameter lookup per access.
                InitForcedNaklRouteSwitch();
                return _SwitchNaklRouteInterval;
            }
        }

        // определяет нужно ли делать индивидуальный переотравляем с транспортного уровня
        public bool SwitchNaklRoute
        {
            get
            {
                // Reloads in the same way as SwitchNaklRouteInterval. Reading both properties
                // performs two lookups.
                InitForcedNaklRouteSwitch();
                return _SwitchNaklRoute;
            }
        }

        /// <summary>
        /// These fields are never reset before a reload. If a later lookup has no matching
        /// parameter, the value from the previous read, or the default 0 or false, remains.
        /// </summary>
        private int _SwitchNaklRouteInterval;
        private bool _SwitchNaklRoute;

        /// <summary>
        /// Scans every parameter in the "ForcedSwitch" group, reading "Enabled" as a boolean and
        /// "Interval" as an integer. If a code appears twice, the last one wins. For example, an
        /// Interval item with FromItem 30 sets the interval to 30; a null FromItem gives false or
        /// 0.
        /// </summary>
        private void InitForcedNaklRouteSwitch()
        {
            DocFlowFormParamList docFlowFormParamList = DMFEnvironment.GetObject<IDFDocParams>().GetNaklParams(FirmCode);
            foreach(DocFlowFormParam param in docFlowFormParamList)
            {
                if (param.Grp == "ForcedSwitch")
                {
                    if (param.Code == "Enabled")
                        _SwitchNaklRoute = Convert.ToBoolean(param.FromItem);
                    else if (param.Code == "Interval")
                        _SwitchNaklRouteInterval = Convert.ToInt32(param.FromItem);
                }
            }
        }

        public static List<Int64> AutoProcOrgs { get; set; }

        /// <summary>
        /// Does nothing without a handler, so hosts without a zoom control can ignore the track
        /// bar.
        /// </summary>
        public void SetZoomCtrl(UltraTrackBar ultraTrackBar)
        {
            if (SetZoomCtrlHandler != null)
            {
                SetZoomCtrlHandler(ultraTrackBar);
            }
        }
        /// <summary>
        /// Does nothing without a handler.
        /// </summary>
        public void SetZoomVisible(bool v)
        {
            if (SetZoomVisibleHandler != null)
            {
                SetZoomVisibleHandler(v);
            }
        }
        /// <summary>
        /// Passes the percentage unchanged to the host and does nothing without a handler.
        /// </summary>
        public void SetPercentTxt(int p)
        {
            if (SetPercentTxtHandler != null)
            {
                SetPercentTxtHandler(p);
            }
        }
    }
}
