/*
 * Holds the state needed to send documents: mail server settings and exchange mode, the
 * organisation row, the table of candidate signing certificates with the chosen key, and the
 * choice of special-operation channel. Init fills this state in order: mail settings and
 * organisation info first, then certificate selection through InitOrgCert, then a key lookup in
 * InitOrgKeys, then InitSpecOp, which decides how documents leave. InitRtfCert and InitRepCert
 * gather certificates through GetCertsByCmpl, which merges them into the shared _CertTable without
 * duplicate serials. Init and CheckMailSettings cache their results in fields, and
 * CheckMailSettings reads _SpecOpUse, which only InitSpecOp sets. Dispose releases the handler and
 * interface that Init obtained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZvitShared.GUIDispatchers;
using ZvitData;
using ZvitShared.Helpers;
using ZvitInterface;
using DMF.Config;
using ZvitShared.Resource;
using ZvitShared.Services;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Контекст отправки документов
    /// </summary>
    public class SendContext : IDisposable
    {
        protected MailAddrBookDS.MAILSERVERSRow _MailSettings;
        /// <summary>
        /// Set only by the MailSettings setter, so it always follows the row currently assigned.
        /// </summary>
        protected MailXchgMode _MailXchgMode;
        protected bool _CryptEmail = true;
        protected object _WaitObject;
        protected Ctx _Ctx;
        /// <summary>
        /// _Initialized and _InitResult let Init return its earlier answer when it is called again
        /// with the same arguments.
        /// </summary>
        protected bool _Initialized;
        protected bool _InitResult;
        /// <summary>
        /// CheckMailSettings caches its outcome in these two fields, so later calls skip the checks
        /// and any folder creation.
        /// </summary>
        protected bool _MailSettingsChecked;
        protected bool _MailSettingsCheckResult;
        /// <summary>
        /// These hold the arguments of the last Init call so that a repeated call can be detected
        /// and answered from the cache.
        /// </summary>
        protected bool _SoEnabledPrev;
        protected bool _RealCheckSDO;
        protected MailAddrBookDS.MAILSERVERSRow _MailSettingsPrev;
        private ZvitInterface.ZFormPartSubSys partsubsys = ZFormPartSubSys.None;
        protected ZvitData.CertDS.CERTIFDataTable _CertTable;
        protected ZvitData.OrgDS.ORGRow _OrgRow;
        protected CertSk _OrgCertSk;
        /// <summary>
        /// Starts at -1 cast to the enum and is replaced by InitOrgCert once a certificate row is
        /// picked.
        /// </summary>
        protected DocSignState _CertType = (DocSignState)(-1);
        private bool _IsCertRevokeForm;
        private bool _MessageSignedByUser;
        protected int _SignIndex = -1;
        protected SignInfo _CertTypeInfo;
        protected bool _SoEnabled = true;
        public bool UseCadesCrypt;
        public int SDocType;
        protected bool _NeedInitOrgKeys = true;
        private SpecOpLikeHandler _SpecOp;
        private SpecOpUse _SpecOpUse;
        public ZvitInterface.ISpecOp OpIntf;
        protected MailAddrType _AddrType;
        public bool _HideMsgBoxes;
        public ZvitInterface.Mail.MailHeader AddHdr;
        public long formcode;
        public Ctx Ctx { get { return _Ctx; } }

        public SendContext(Ctx context)
        {
            _Ctx = context;
        }

        #region Настройки почтового сервера

        public MailAddrBookDS.MAILSERVERSRow MailSettings
        {
            get { return _MailSettings; }
            // A null row means mail exchange; a row with USEFOLDERS equal to 1 switches to folder
            // exchange, and a null or any other value keeps mail exchange.
            set
            {
                _MailSettings = value;
                if (_MailSettings == null)
                {
                    _MailXchgMode = MailXchgMode.ExchByMail;
                }
                else
                {
                    _MailXchgMode = (_MailSettings.IsUSEFOLDERSNull() || (_MailSettings.USEFOLDERS != 1) ? MailXchgMode.ExchByMail : MailXchgMode.ExchByFolder);
                }
            }
        }

        public MailXchgMode MailXchgMode
        {
            get { return _MailXchgMode; }
        }

        #endregion

        #region CryptMail

        public bool CryptMail
        {
            // A certificate-revocation form already signed by the user is never encrypted,
            // whatever was assigned to the setter.
            get { return _CryptEmail && !IsCertRevokeSignedByUser; }
            set { _CryptEmail = value; }
        }

        public bool IsCertRevokeSignedByUser { get { return _IsCertRevokeForm && _MessageSignedByUser; } }

        public bool MessageSignedByUser
        {
            get { return _MessageSignedByUser; }
            set { _MessageSignedByUser = value; }
        }

        #endregion

        #region Sert

        public ZvitData.OrgDS.ORGRow OrgRow { get { return _OrgRow; } }

        /// <summary>
        /// Ключ и сертификат, выбранные в ЕОС
        /// </summary>
        public CertSk OrgCertSk
        {
            get { return _OrgCertSk; }
            set { _OrgCertSk = value; }
        }

        /// <summary>
        /// Тип (уровень подписи) ключа 
        /// </summary>
        public DocSignState CertType
        {
            get { return _CertType; }
        }

        public int SignIndex
        {
            get { return _SignIndex; }
        }

        #endregion

        public bool NeedInitOrgKeys
        {
            get { return _NeedInitOrgKeys; }
            set { _NeedInitOrgKeys = value; }
        }

        /// <summary>
        /// Если почта не настроена или нет связи с МГУ, то отсылка через почту отключается.
        /// </summary>
        public bool SoEnabled
        {
            get { return _SoEnabled; }
            set { _SoEnabled = value; }
        }

        public SpecOpUse SpecOpUse
        {
            get { return _SpecOpUse; }
            set { _SpecOpUse = value; }
        }

        public SpecOpLikeHandler SpecOp { get { return _SpecOp; } }

        public MailAddrType AddrType { get { return _AddrType; } }
       
        public bool HideMsgBoxes { get { return _HideMsgBoxes; } }

        public object WaitObject{get { return _WaitObject; }}

        /// <summary>
        /// Convenience overload that passes no explicit mail settings, so Init loads them through
        /// Mailer, and discards the send result.
        /// </summary>
        public virtual bool Init(object wait, MailAddrType addrType, bool soEnabled, bool hideMsgBoxes = false, bool realCheckSDO = false)
        {
            Mailer.SendResult sendResult;
            return Init(wait, addrType, soEnabled, hideMsgBoxes, realCheckSDO, null, out sendResult);
        }

        /// <summary>
        /// Инициализация контекста.
        /// 1. Определение получателя - почта или доcтуп через МГУ.
        /// 2. Информация об организации, которая не меняется часто
        /// 3. Сертификат и ключ организации для подписания.
        /// </summary>
        /// <param name="wait">Объект для систему ожидания Wait</param>
        /// <param name="addrType">Определяет: отправляется почта, или доступ через СО</param>
        /// <param name="soEnabled">
        /// Если почта не настроена или нет связи с МГУ, то отсылка через почту отключается.
        /// </param>
        /// <param name="hideMsgBoxes">
        /// Отключает показ сообщений при невозможности отправки почты и доступа через МГУ,
        /// а также не показывает вопрос на подпись и основание подписи при шифровании
        /// </param>
        /// <param name="realCheckSDO">Прешевірити чи доступний СО</param>
        /// <param name="mailSettings">Налаштування поштового серверу</param>
        /// <param name="sendResult">[OUT] Результат відправки повідомлення</param>
        public bool Init(object wait, MailAddrType addrType, bool soEnabled, bool hideMsgBoxes, bool realCheckSDO, MailAddrBookDS.MAILSERVERSRow mailSettings, out Mailer.SendResult sendResult)
        {
            // Failure paths below that set nothing else leave this default, while a missing key
            // reports SendNoCiferCert.
            sendResult = Mailer.SendResult.SendNo;
            // The mail settings are compared by reference, so an equal but different row object
            // forces a full re-initialisation, and two null rows count as a match.
            if (_Initialized && _AddrType == addrType && _SoEnabledPrev == soEnabled && _HideMsgBoxes == hideMsgBoxes &&
                _RealCheckSDO == realCheckSDO && ReferenceEquals(mailSettings, _MailSettingsPrev))
            {
                return _InitResult;
            }
            _RealCheckSDO = realCheckSDO;
            _SoEnabledPrev = soEnabled;
            _MailSettingsPrev = mailSettings;
            _InitResult = false;
            // _Initialized is set before any work, so an early return of false leaves _InitResult
            // false, and a repeat call with the same arguments returns false without retrying.
            _Initialized = true;

            ZvitInterface.IOrg iorg = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IOrg)) as ZvitInterface.IOrg;
            _WaitObject = wait;
            _AddrType = addrType;
            _Ctx.UpdateWaitCaption(_WaitObject, MailResource.WaitConfigSett);
            // A row passed by the caller takes priority; otherwise the server settings are read
            // through Mailer, and the property setter derives the exchange mode.
            MailSettings = mailSettings ?? new Mailer(_Ctx).GetMailSettings();
            _HideMsgBoxes = hideMsgBoxes;
            var _OrgDT = iorg.GetOrgInfo(_Ctx.FirmCode, _Ctx.FirmEDRPOU);
            // Only the first row returned for the firm is used, so GetOrgInfo is expected to
            // return at least one row.
            _OrgRow = _OrgDT.Rows[0] as ZvitData.OrgDS.ORGRow;
            // The soEnabled argument is ignored only when sending to SDO and the organisation has
            // USESDOMAIL set to a nonzero value; in that case _SoEnabled keeps its earlier value,
            // which starts as true.
            if (_AddrType != MailAddrType.SDO || (_OrgRow.IsUSESDOMAILNull() || _OrgRow.USESDOMAIL == 0))
            {
                _SoEnabled = soEnabled;
            }
            if (addrType == MailAddrType.Mail)
            {
                CryptMail = true;
            }

            // Certificate and key lookup is skipped when the caller turned off NeedInitOrgKeys or
            // the context only collects blocks ready for encryption.
            if (_NeedInitOrgKeys && (!_Ctx.CollectReadyForCryptBlocks))
            {
                //Инициализация сертификата подписи организации
                if (!InitOrgCert())
                {
                    return false;
                }
                // InitOrgCert sets the revocation-form flag, so this test is only meaningful after
                // it has run.
                if (IsCertRevokeSignedByUser) // есть подписанный уполномоченным лицом запрос WEB на отзыв, на WEB отправлять не нужно, потому нет дополнительной инициализации
                {
                    _InitResult = true;
                    return true;
                }
                if (!InitOrgKeys())
                {
                    sendResult = Mailer.SendResult.SendNoCiferCert;
                    return false;
                }
            }
            // Runs even when key initialisation was skipped; it decides between direct sending and
            // mail, and the direct interface is fetched only for direct use.
            if (!InitSpecOp(realCheckSDO))
            {
                return false;
            }
            if (_SpecOpUse == SpecOpUse.YesUseDirect)
            {
                OpIntf = DMFEnvironment.GetObject<ZvitInterface.ISpecOp>();
            }
            _InitResult = true;
            return true;
        }

        /// <summary>
        /// Проверка настроек почтового сервера
        /// </summary>
        public bool CheckMailSettings()
        {
            // After the first full run the cached result is returned, even if the settings or
            // _SpecOpUse have changed since then.
            if (_MailSettingsChecked)
            {
                return _MailSettingsCheckResult;
            }

            ZvitInterface.IOrg iorg = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IOrg)) as ZvitInterface.IOrg;
            _Ctx.UpdateWaitCaption(_WaitObject, MailResource.WaitConfigSett);
            if (MailSettings == null)
            {
                MailSettings = new Mailer(_Ctx).GetMailSettings();
            }
            var _OrgDT = iorg.GetOrgInfo(_Ctx.FirmCode, _Ctx.FirmEDRPOU);
            _OrgRow = _OrgDT.Rows[0] as ZvitData.OrgDS.ORGRow;

            // This return comes before the cache flags are set, so on a gateway every call repeats
            // the lookups above and still returns true.
            if (ObjHelper.GetGlobalConfig.PrgSubType == ZvitInterface.GlobalCfgPrgSubType.Gateway)
                //шлюз не отпр/принимает почту
            {
                return true;
            }

            bool errMailSettings = false;
            bool _RetResult = true;
            //проверка:
            if (MailSettings == null)
            {
                // Missing mail settings count as an error only when sending will not go directly
                // through the special-operation channel.
                if (_SpecOpUse != SpecOpUse.YesUseDirect)//нет настроек почты, и не будет отправки через МГУ
                {
                    errMailSettings = true;
                }
            }
            else if(_SpecOpUse != SpecOpUse.YesUseDirect)
            {
                // Mail exchange needs both POP3 and SMTP servers; folder exchange needs both
                // folder paths, and it creates each missing folder.
                if (MailXchgMode == MailXchgMode.ExchByMail)
                {
                    errMailSettings = (MailSettings.IsPOP3_SERVERNull() || String.IsNullOrEmpty(MailSettings.POP3_SERVER) ||
                                       MailSettings.IsSMTP_SERVERNull() || String.IsNullOrEmpty(MailSettings.SMTP_SERVER));
                }
                else
                {
                    errMailSettings = (MailSettings.IsFOLDERINNull() || String.IsNullOrEmpty(MailSettings.FOLDERIN) ||
                                       MailSettings.IsFOLDEROUTNull() || String.IsNullOrEmpty(MailSettings.FOLDEROUT));
                    if (!errMailSettings)
                    {
                        // A folder that cannot be created makes the result false and shows an
                        // error, but it does not mark the settings as missing, so the settings
                        // warning below is not shown for it.
                        if (!System.IO.Directory.Exists(MailSettings.FOLDERIN))
                        {
                            try { System.IO.Directory.CreateDirectory(MailSettings.FOLDERIN); }
                            catch (Exception exc)
                            {
                                MsgBox.Show(MailResource.ErrAccessInFolder + exc.Message, MessageBoxIcon.Error);
                                _RetResult = false;
                            }
                        }
                        if (!System.IO.Directory.Exists(MailSettings.FOLDEROUT))
                        {
                            try { System.IO.Directory.CreateDirectory(MailSettings.FOLDEROUT); }
                            catch (Exception exc)
                            {
                                MsgBox.Show(MailResource.ErrAccessOutFolder + exc.Message, MessageBoxIcon.Error);
                                _RetResult = false;
                            }
                        }
                    }
                }
            }
            // The message depends on SoEnabled: a warning when the special-operation channel can
            // still be used, an error when it cannot.
            if (errMailSettings)
            {
                if (SoEnabled)
                {
                    if (!HideMsgBoxes)
                    {
                        MsgBox.Show(MailResource.ErrNoMailSettingsAndSDO, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    if (!HideMsgBoxes)
                    {
                        MsgBox.Show(MailResource.ErrNoMailSettings, MessageBoxIcon.Error);
                    }
                }
                _RetResult = false;
            }

            _MailSettingsChecked = true;
            _MailSettingsCheckResult = _RetResult;
            return _RetResult;
        }

        public long CardCode { get; set; }

        protected bool InitOrgCert()
        {
            return InitOrgCert(null);
        }

        protected bool InitOrgCert(ZvitData.CertDS.CERTIFRow certRow)
        {
            // This array is always empty, so the loop that searches it for _SignIndex does not
            // run.
            var signInfos = new ZvitInterface.SignInfo[0];
            _CertTable = new ZvitData.CertDS.CERTIFDataTable();

            // Revocation forms take their certificates from the registry and from the
            // organisation; all other forms take them from the document's sign queue.
            if (ZvitInterface.CertReqFunction.IsCertCancelForm(formcode))
            {
                _IsCertRevokeForm = true;
                InitCertCancelCert();
                if (IsCertRevokeSignedByUser)
                {
                    return true; // для шифровки дополнительный поиск ключа не нужен, запрос сразу подписан ключом уполномоченного лица
                }
            }
            else
            {
                // A form code of zero selects the RTF-document route, which depends on CardCode
                // being set before Init.
                if (formcode == 0)
                {
                    InitRtfCert();
                }
                else
                {
                    InitRepCert();
                }

                // Only the last entry of the DocFlow sign queue adds certificates here, on top of
                // those found for the form.
                var signQueueList = ZvitInterface.DocSignHelper.CreateSignQueueList(_Ctx.FirmCode, ZvitInterface.ZFormPartSubSys.DocFlow);
                if (signQueueList != null && signQueueList.Any())
                {
                    GetCertsByCmpl(new[] { signQueueList.Last() });
                }
            }

            // With no certificate found, the certRow argument is the fallback; without it the
            // method fails and shows ThereIsNoCryptCert unless messages are hidden.
            if (_CertTable == null || _CertTable.Rows.Count == 0)
            {
                if (certRow != null)
                {
                    if (_CertTable == null)
                    {
                        _CertTable = new ZvitData.CertDS.CERTIFDataTable();
                    }
                    _CertTable.ImportRow(certRow);
                    _CertTable.AcceptChanges();
                }
                else
                {
                    if (_CertTable == null)
                    {
                        _CertTable = new ZvitData.CertDS.CERTIFDataTable();
                    }

                    if (!HideMsgBoxes)
                    {
                        MsgBox.Show(MailResource.ThereIsNoCryptCert, MessageBoxIcon.Error);
                    }

                    return false;
                }
            }

            //Проверка есть ключ того, кто был указан в отпр. реквизит.)
            ZvitInterface.CertSk certSk = null;
            // Picks the first certificate in table order whose EDS key is already in the key
            // cache.
            foreach (ZvitData.CertDS.CERTIFRow cert in _CertTable)
            {
                var certsk = _Ctx.KeysCache.Get(cert.SERIAL, ZvitInterface.CertAppointment.EDS);
                if (certsk != null)
                {
                    certSk = certsk;
                    break;
                }
            }
            // The sign level comes from the row of the cached key if found, else from certRow,
            // else from the first table row; the table is not empty at this point.
            if (certSk != null)
            {
                var certRec = Mailer.GetSertBySerial(_CertTable, certSk.Serial);
                if (certRec != null)
                {
                    _CertType = (ZvitInterface.DocSignState)certRec.SIGNLEVEL;
                }
                else if (certRow != null)
                {
                    _CertType = (ZvitInterface.DocSignState)certRow.SIGNLEVEL;
                }
                else
                {
                    _CertType = (ZvitInterface.DocSignState)_CertTable[0].SIGNLEVEL;
                }
            }
            else if (certRow != null)
            {
                _CertType = (ZvitInterface.DocSignState)certRow.SIGNLEVEL;
            }
            else
            {
                _CertType = (ZvitInterface.DocSignState)_CertTable[0].SIGNLEVEL;
            }

            for (int i = 0; i < signInfos.Length; i++)
            {
                if (signInfos[i].SignState == _CertType)
                {
                    _SignIndex = i;
                    break;
                }
            }
            // Certificate data is loaded by CODE only for rows that lack it, so rows that already
            // have data are not fetched again.
            foreach (ZvitData.CertDS.CERTIFRow certRecord in _CertTable)
            {
                if (certRecord.IsCERTDATANull())
                {
                    certRecord.CERTDATA = ZvitInterface.ObjHelper.GetCert.GetCertData(certRecord.CODE);
                }
            }
            if (certRow != null && certRow.IsCERTDATANull())
            {
                certRow.CERTDATA = ZvitInterface.ObjHelper.GetCert.GetCertData(certRow.CODE);
            }

            _SignIndex = signInfos.Length - SignIndex - 1;
            return true;
        }

        private void InitCertCancelCert()
        {
            var isrv = DMFEnvironment.GetObject<ZvitInterface.ICert>();
            // When the request is already signed by the user, nothing is loaded, and InitOrgCert
            // returns before the empty table is checked.
            if (!IsCertRevokeSignedByUser)
            {
                _CertTable = isrv.GetSertReestr(2, _Ctx.FirmEDRPOU, ZvitInterface.CertAppointment.EDS).CERTIF;

                // Organisation certificates at the OKPO level are merged into the registry result,
                // and the temporary table is disposed after the merge.
                using (var orgCertTable = MailerCommons.GetOrgCertBySignLevelForEncipher(_Ctx, ZvitInterface.DocSignState.OKPO, true))
                {
                    if (orgCertTable != null && orgCertTable.Rows.Count > 0)
                    {
                        _CertTable.Merge(orgCertTable);
                    }
                }
                foreach (ZvitData.CertDS.CERTIFRow cert in _CertTable)
                {
                    if (cert.IsCERTDATANull())
                    {
                        cert.CERTDATA = isrv.GetCertData(cert.CODE);
                    }
                }
                _CertTable.AcceptChanges();
            }
        }

        private void InitRepCert()
        {
            try
            {
                // The subsystem used to build the sign queue depends on the form kind; if the
                // general lookup throws, DocFlow is used.
                if (NaklFunction.isRequestGovQryMainTypes(formcode) || NaklFunction.isRequestGovQry(GovQryType.eReestrPublicAccess, formcode))
                {
                    partsubsys = ZFormPartSubSys.FS_Fin;
                }
                else if (NaklFunction.IsNBU2GNAUBankInc(formcode))
                {
                    partsubsys = ZFormPartSubSys.AutoFzGvu;
                }
                else if(ObjHelper.GetReps.IsNBU2GNAUDoc(formcode))
                {
                    partsubsys = ZFormPartSubSys.PDI;
                }
                else
                {
                    // Exceptions are logged and swallowed, so a failure leaves _CertTable as it
                    // was, and InitOrgCert may then fall back to certRow or fail.
                    try { partsubsys = SignSettHelper.GetFormPartByFormCode(formcode); }
                    catch { partsubsys = ZFormPartSubSys.DocFlow; }
                }

                var signQueueList = ZvitInterface.DocSignHelper.CreateSignQueueList(_Ctx.FirmCode, partsubsys);

                GetCertsByCmpl(signQueueList);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        private void InitRtfCert()
        {
            try
            {
                var irm = ObjHelper.GetReps;
                var irt = ObjHelper.GetRTFs;
                
                // An internal route asks for the internal signers' side; any other route asks for
                // the external side with the flag set to true.
                ZvitInterface.RTFDoc.RTFDocRoute rtfDocRoute = irt.GetDocRoute(CardCode);


                var signInfos = irm.GetDocSignInfoQueue(CardCode, _Ctx.FirmCode, rtfDocRoute != ZvitInterface.RTFDoc.RTFDocRoute.Internal,
                    rtfDocRoute == ZvitInterface.RTFDoc.RTFDocRoute.Internal ? RTFDocumentSignersSide.Internal : RTFDocumentSignersSide.External, out _);

                GetCertsByCmpl(signInfos);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        private void GetCertsByCmpl(IEnumerable<ZvitInterface.SignInfo> signInfos)
        {
            if (signInfos == null)
            {
                return;
            }

            var iCert = ZvitInterface.ObjHelper.GetCert;
            // A sorted list of serials already in _CertTable, used to add certificates without
            // duplicates.
            var lst = new List<string>();
            foreach (ZvitData.CertDS.CERTIFRow cert in _CertTable)
            {
                // The list is sorted again after every add because BinarySearch needs sorted
                // input; for example, adding "B" to ["A","C"] gives ["A","C","B"], which sorting
                // turns back into ["A","B","C"].
                if (lst.BinarySearch(cert.SERIAL) < 0)
                {
                    lst.Add(cert.SERIAL);
                    lst.Sort();
                }
            }
            foreach (ZvitInterface.SignInfo signInfo in signInfos)
            {
                ZvitData.CertDS.CERTIFDataTable certTable;
                // Entries with named signers, other than ByOfficial, are looked up per signer;
                // every other entry is looked up by its sign level alone.
                if (signInfo.SignState != ZvitInterface.DocSignState.ByOfficial && signInfo.Signers != null && signInfo.Signers.Any())
                {
                    certTable = new ZvitData.CertDS.CERTIFDataTable();
                    foreach (var signer in signInfo.Signers)
                    {
                        var localCertTable = iCert.GetCertReestr(signer, _Ctx.FirmEDRPOU, null, true, ZvitInterface.CertAppointment.EDS);
                        //Пользователь (грн УПО), на которого выпущен сертиф п его ЕТВН подписей уровня ЭП ФСК не имеет права подписа
                        if (localCertTable != null)
                        {

                            // The scan restarts after each removal because deleting a row while
                            // enumerating the table would break the foreach; it ends when a full
                            // pass removes nothing.
                            bool localDelete = true;
                            while (localDelete)
                            {
                                localDelete = false;
                                foreach (ZvitData.CertDS.CERTIFRow localCert in localCertTable)
                                {
                                    // Rows with SIGNLEVEL from 20 up to and including 29 are
                                    // dropped; rows with a null SIGNLEVEL are kept.
                                    if (!localCert.IsSIGNLEVELNull() && localCert.SIGNLEVEL >= 20 && localCert.SIGNLEVEL < 30)
                                    {
                                        localCertTable.RemoveCERTIFRow(localCert);
                                        localDelete = true;
                                        break;
                                    }
                                }
                            }
                            localCertTable.AcceptChanges();

                            certTable.Merge(localCertTable);
                        }
                    }
                }
                else
                {
                    certTable = iCert.GetCertReestr(null, _Ctx.FirmEDRPOU, (int)signInfo.SignState, true, ZvitInterface.CertAppointment.EDS);
                }

                if (certTable != null)
                {
                    foreach (ZvitData.CertDS.CERTIFRow cert in certTable)
                    {
                        // Serials already collected, whether from earlier sign entries or from
                        // _CertTable itself, are skipped, so each serial is imported once.
                        if (lst.BinarySearch(cert.SERIAL) < 0)
                        {
                            lst.Add(cert.SERIAL);
                            lst.Sort();
                            _CertTable.ImportRow(cert);
                        }
                    }
                }
            }
            _CertTable.AcceptChanges();
        }

        protected bool InitOrgKeys()
        {
            // Takes the first certificate in table order that has a cached EDS key matching both
            // its serial and its sign level.
            foreach (ZvitData.CertDS.CERTIFRow certRow in _CertTable)
            {
                _OrgCertSk = _Ctx.KeysCache.Get3(certRow.SERIAL, (DocSignState)certRow.SIGNLEVEL, ZvitInterface.CertAppointment.EDS);
                if (_OrgCertSk != null)
                {
                    break;
                }
            }
            // The fallback is a key found through another certificate, matched on the sign level
            // chosen by InitOrgCert.
            if (_OrgCertSk == null)
            {
                _OrgCertSk = _Ctx.GetKeyByAnotherCertKey(_CertTable, _CertType);
            }
            if (_OrgCertSk == null)
            {
                // If neither encryption nor the special-operation channel needs a key, a missing
                // key still counts as success.
                if (CryptMail || SoEnabled)
                {
                    // The info-based handler is tried first; both handlers are asked for an
                    // OKPO-level key, and if neither is set the key stays null and the method
                    // fails.
                    if (_Ctx.QueryAdditionalKeyWithCertByInfoHandler != null)
                    {
                        var localSignInfo = new SignInfo(DocSignState.OKPO);
                        _OrgCertSk = _Ctx.QueryAdditionalKeyWithCertByInfoHandler(_CertTable, localSignInfo);
                    }
                    else if (_Ctx.QueryAdditionalKeysWithCertHandler != null)
                    {
                        _OrgCertSk = _Ctx.QueryAdditionalKeysWithCertHandler(_CertTable, DocSignState.OKPO);
                    }
                    if (_OrgCertSk == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        protected bool InitSpecOp(bool realCheck)
        {
            ZvitInterface.IGlobalConfig igc = ZvitInterface.ObjHelper.GetGlobalConfig;
            // A new SDO handler is created and initialised on every call, and Dispose later
            // disposes it.
            _SpecOp = new SDOHandler(_Ctx);
            _SpecOp.Init();
            // The channel is chosen only for mail exchange with the channel enabled; SDO addresses
            // always use mail, other addresses use direct sending, or whatever CanUseSpecOp
            // reports when realCheck is true.
            if (_SoEnabled && _MailXchgMode == MailXchgMode.ExchByMail)
            {
                if (_AddrType == MailAddrType.SDO)
                    _SpecOpUse = SpecOpUse.YesUseMail;
                else
                {
                    ZvitData.OrgDS.ORGRow orgRow = ((DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IOrg)) as ZvitInterface.IOrg).GetOrgInfo(_Ctx.FirmCode, _Ctx.FirmEDRPOU).Rows[0]
                                                    as ZvitData.OrgDS.ORGRow);
                    if (orgRow.IsUSESDOMAILNull() || orgRow.USESDOMAIL == 0 || _AddrType != MailAddrType.SDO)
                    {
                        _Ctx.UpdateWaitCaption(_WaitObject, MailResource.WaitCheckDirectConn);
                    }

                    // Without realCheck, direct use is assumed without testing the connection.
                    if (!realCheck)
                        _SpecOpUse = SpecOpUse.YesUseDirect;
                    else
                        _SpecOpUse = _SpecOp.CanUseSpecOp(AddrType);
                }
            }
            else
            {
                _SpecOpUse = SpecOpUse.NoUseMail;
            }
            // The check uses the exact runtime type, so a subclass of SpecOpHandler does not
            // match.
            if (((int)_SpecOpUse == 0) && (SpecOp.GetType() == typeof(SpecOpHandler)) && igc.UseDirectRoute)
            {
                _SpecOpUse = SpecOpUse.YesUseMail;
            }

            return true;
        }

        public void Dispose()
        {
            // Both fields are set to null after release, so a second Dispose call does nothing.
            if (_SpecOp != null)
            {
                _SpecOp.Dispose();
                _SpecOp = null;
            }
            if (OpIntf != null)
            {
                OpIntf.Release();
                OpIntf = null;
            }
            _WaitObject = null;
        }
    }
}
