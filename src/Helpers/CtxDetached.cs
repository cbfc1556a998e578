/*
 * Builds per-organization, per-user context settings from an organization database row and the
 * global configuration, and keeps one instance per (organization, user) pair in a process-wide
 * dictionary guarded by a ReaderWriterLock. The GetInstance overloads look up that cache and, on a
 * miss, construct the context, optionally copy delegate handlers and signer flags from another
 * context, and store it. Later calls for the same pair get the same object, so any settable
 * property changed by one caller is seen by every other holder. Most setters ignore assignments,
 * and FirmCode and IdUser throw, so values loaded in the constructor mostly stay fixed. Static
 * helpers find, update, clear or evict cached contexts, always under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using ZvitData;
using DMF.Config;
using ZvitInterface;
using DMF.Transport;
using System.Reflection;
using ZvitInterface.MessageParsingData;
using ZvitInterface.DocFlow;
using ZvitShared.Client;

namespace ZvitShared.Helpers
{
    /// <summary>
    /// Only instance fields are serialized, so the cache, the lock and the static fields
    /// _BlockUserID, _Port and _PermanentStationId are not part of a serialized context.
    /// </summary>
    [Serializable]
    public class CtxDetached : Ctx
    {
        /// <summary>
        /// Shared cache of contexts keyed by organization code and user id; every read or write of
        /// it in this class happens under _Lock.
        /// </summary>
        private static Dictionary<CtxCacheKey, CtxDetached> _Cache = new Dictionary<CtxCacheKey, CtxDetached>();
        /// <summary>
        /// Guards _Cache: lookups take a reader lock, and creation, clearing, eviction and bulk
        /// updates take a writer lock. Waits use -1, meaning no timeout.
        /// </summary>
        private static ReaderWriterLock _Lock = new ReaderWriterLock();

        protected string _FirmEDRPOU,
            _FirmDept,
            _FirmName;
        protected long _FirmCode;
        protected List<long> _BundledOrgCodes;
        protected bool _CanAlterEDK;
        protected bool _IsFirmJur;
        protected string _UserLogin;
        protected long _IdUser;
        protected bool _RcvRepsFromChild;
        protected bool _SendRepsToMain;
        protected bool _SendKvtToMain;
        protected string _CurDeptPdr, _CurDeptPdrName;
        protected string _MainOrgXchgCert;
        protected SignCheckParams _SignCheckParams;
        protected bool _DemoMode;
        protected string _DirINN, _BuhINN;
        /// <summary>
        /// Static, so one value is shared by all contexts in the process; the constructor generates
        /// it the first time it finds it empty.
        /// </summary>
        protected static Guid _BlockUserID;
        protected bool _UseOCSP_TSP;
        protected bool _UseGovTSP;
        protected bool _InRcvMail;
        protected bool _InAutoRcvMail;
        protected bool _NeedStopAutoRcvMail;
        protected PdfExportStatus _PdfExportState;
        protected bool _NeedStopRcvMail;
        protected bool _EDKChecksEnabled;
        protected bool _DFCheckingEnabled;
        protected bool _OrgHistoryDataReceived;
        protected bool _StartRcvMail;
        protected bool _DelayedRefreshing;
        protected bool _PrintDocRek;
        protected bool _UseShortCurrency;
        /// <summary>
        /// Static backing field, so setting Port on any context changes it for all of them.
        /// </summary>
        protected static int _Port;
        protected bool _PrintSignImages;
        protected bool _PrintStampImages;
        protected bool _CheckNaklSigner;
        /// <summary>
        /// This initializer only survives the parameterless constructor; the loading constructor
        /// overwrites it from RTFSIGNERCHECK and sets it to false when that column is null.
        /// </summary>
        protected bool _CheckRTFSigner = true;
        protected bool _CheckRROSigner;
        /// <summary>
        /// As with _CheckRTFSigner, the loading constructor replaces this default from PROCPTAX,
        /// giving false when the column is null.
        /// </summary>
        protected bool _ProcPtaxMessages = true;
        protected long _MainOrg;
        protected bool _PrintNamePartner;
        

        public override string FirmEDRPOU
        {
            get { return _FirmEDRPOU; }
            set {
                _FirmEDRPOU = value; }
        }
        public override string FirmDept
        {
            get { return _FirmDept; }
            set { _FirmDept = value; }
        }
        public override string FirmName
        {
            get { return _FirmName; }
            set { _FirmName = value; }
        }
        /// <summary>
        /// Cached instances are shared, so changing the organization code or user id would break
        /// the cache key; the setter throws instead.
        /// </summary>
        public override long FirmCode
        {
            get { return _FirmCode; }
            set { throw new Exception("Context of this kind cannot be modified"); }
        }
        /// <summary>
        /// Like most setters below, assignment is ignored and the value loaded in the constructor
        /// remains.
        /// </summary>
        public override List<long> BundledOrgCodes
        {
            get { return _BundledOrgCodes; }
            set { }
        }
        public override long MainOrg
        {
            get { return _MainOrg; }
            set { }
        }
        public override bool CanAlterEDK
        {
            get { return _CanAlterEDK; }
            set { _CanAlterEDK = value; }
        }
        public override bool IsFirmJur
        {
            get { return _IsFirmJur; }
            set { }
        }
        /// <summary>
        /// Not stored per context; it always reflects the process-wide ResourceLifeTimeManager
        /// setting.
        /// </summary>
        public override bool IsNet
        {
            get { return ResourceLifeTimeManager.IsNetRealization; }
            set { }
        }
        public override string UserLogin
        {
            get { return _UserLogin; }
            set { _UserLogin = value; }
        }
        public override long IdUser
        {
            get { return _IdUser; }
            set { throw new Exception("Context of this kind cannot be modified"); }
        }
        public override bool RcvRepsFromChild
        {
            get { return _RcvRepsFromChild; }
            set { }
        }
        public override bool SendRepsToMain
        {
            get { return _SendRepsToMain; }
            set { }
        }
        public override bool SendKvtToMain
        {
            get { return _SendKvtToMain; }
            set { }
        }
        public override string CurDeptPdr
        {
            get { return _CurDeptPdr; }
            set { }
        }
        public override string CurDeptPdrName
        {
            get { return _CurDeptPdrName; }
            set { }
        }
        public override string MainOrgXchgCert
        {
            get { return _MainOrgXchgCert; }
            set { }
        }
        public override SignCheckParams SignCheckParams
        {
            get { return _SignCheckParams; }
            set { }
        }
        public override bool DemoMode
        {
            get { return _DemoMode; }
            set { }
        }
        public override string DirINN
        {
            get { return _DirINN; }
            set { }
        }
        public override string BuhINN
        {
            get { return _BuhINN; }
            set { }
        }
        public override Guid BlockUserID
        {
            get { return _BlockUserID; }
            set {  }
        }
        public override bool InZvit { get; set; }
        public override bool UseOCSP_TSP
        {
            get { return _UseOCSP_TSP; }
            set { _UseOCSP_TSP = value; }
        }
        public override bool UseGovTSP
        {
            get { return _UseGovTSP; }
            set { _UseGovTSP = value; }
        }
        public override bool InRcvMail
        {
            get { return _InRcvMail; }
            set { _InRcvMail = value; }
        }
        public override bool InAutoRcvMail
        {
            get { return _InAutoRcvMail; }
            set { _InAutoRcvMail = value; }
        }
        public override PdfExportStatus PdfExportState
        {
            get { return _PdfExportState; }
            set { _PdfExportState = value; }
        }
        public override bool NeedStopRcvMail
        {
            get { return _NeedStopRcvMail; }
            set {}
        }
        public override bool NeedStopAutoRcvMail
        {
            get { return _NeedStopAutoRcvMail; }
            set {}
        }
        public override bool EDKChecksEnabled
        {
            get { return _EDKChecksEnabled; }
            set {}
        }
        public override bool OrgHistoryDataReceived
        {
            get { return _OrgHistoryDataReceived; }
            set { _OrgHistoryDataReceived = value; }
        }
        public override bool StartRcvMail
        {
            get { return _StartRcvMail; }
            set { _StartRcvMail = value; }
        }
        public override bool DelayedRefreshing
        {
            get { return _DelayedRefreshing; }
            set { _DelayedRefreshing = value; }
        }
        public override bool PrintDocRek
        {
            get { return _PrintDocRek; }
            set { _PrintDocRek = value; }
        }
        public override bool UseShortCurrency
        {
            get { return _UseShortCurrency; }
            set { _UseShortCurrency = value; }
        }
        public override bool PrintSignImages
        {
            get { return _PrintSignImages; }
            set { _PrintSignImages = value; }
        }
        public override bool PrintStampImages
        {
            get { return _PrintStampImages; }
            set { _PrintStampImages = value; }
        }
        public override bool PrintNamePartner
        {
            get { return _PrintNamePartner; }
            set { _PrintNamePartner = value; }
        }
        public override int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }
        /// <summary>
        /// Starts empty and is not filled by the loading constructor; child organization codes are
        /// added to BundledOrgCodes instead.
        /// </summary>
        public override List<long> ChildOrgCodes { get; set; } = new List<long>();
        /// <summary>
        /// Backed by a static field, so every context reports and changes the same station id.
        /// </summary>
        public override Guid PermanentStationId { get => _PermanentStationId; set => _PermanentStationId = value; }
        public override bool CheckNaklSigner
        {
            get { return _CheckNaklSigner; }
            set { _CheckNaklSigner = value; }
        }
        public override bool CheckRTFSigner
        {
            get { return _CheckRTFSigner; }
            set { _CheckRTFSigner = value; }
        }
        public override bool CheckRROSigner
        {
            get { return _CheckRROSigner; }
            set { _CheckRROSigner = value; }
        }
        public override bool FillSignerInfo
        {
            get { return _FillSignerInfo; }
            set { _FillSignerInfo = value; }
        }
        public override bool ProcPtaxMessages
        {
            get { return _ProcPtaxMessages; }
            set { _ProcPtaxMessages = value; }
        }

        private static Guid _PermanentStationId;

        /// <summary>
        /// Cache key for _Cache; equality is by value, so a freshly built key finds an entry stored
        /// under another key object with the same two ids.
        /// </summary>
        private class CtxCacheKey
        {
             public long IdOrg;
             public long IdUser;

             public CtxCacheKey(long idOrg, long idUser)
             {
                 IdOrg = idOrg;
                 IdUser = idUser;
             }

             public override int GetHashCode()
             {
                 // Mixes the lower 32 bits of both ids, shifting the user id 16 bits. Example:
                 // IdOrg 5 and IdUser 3 give 5 ^ 196608 = 196613. Pairs that collide still compare
                 // unequal in Equals.
                 return (int)IdOrg ^ ((int)IdUser << 16);
             }

             public override bool Equals(object obj)
             {
                 CtxCacheKey ctxCacheKey = (CtxCacheKey)obj;
                 return ctxCacheKey.IdOrg == IdOrg && ctxCacheKey.IdUser == IdUser;
             }
        }

        public CtxDetached() { }
        /// <summary>
        /// Loads the organization row set by code, then hands it to the table-based constructor
        /// below.
        /// </summary>
        public CtxDetached(long idOrg, long idUsr, bool useOCSP_TSP, bool useGovTsp, bool printDocRek):this(ObjHelper.GetOrg.GetOrgByCode(idOrg, true).ORG, idUsr, useOCSP_TSP, useGovTsp, printDocRek) { }

        /// <summary>
        /// Reads the first row of orgTable, so the table must hold at least one row. Nullable
        /// columns are checked before use; most flags become false when their column is null.
        /// </summary>
        public CtxDetached(ZvitData.OrgDS.ORGDataTable orgTable, long idUsr, bool useOCSP_TSP, bool useGovTSP, bool printDocRek)
        {
            // Generated only once per process, when the static field is still empty; later
            // contexts reuse the same value.
            if (_BlockUserID == Guid.Empty)
            {
                _BlockUserID = Guid.NewGuid();
            }

            _UseOCSP_TSP = useOCSP_TSP;
            _UseGovTSP = useGovTSP;
            _PrintDocRek = printDocRek;
            IGlobalConfig gconfig = ObjHelper.GetGlobalConfig;
            InZvit = gconfig.InZvit;

            ZvitData.OrgDS.ORGRow org = orgTable[0];

            _FirmEDRPOU = org.EDRPOU;
            _FirmDept = org.IsDEPTNull() ? null : org.DEPT;
            _FirmName = org.NAME;
            _FirmCode = org.CODE;
            // Bundled codes are collected from the DEPTS reference values for this firm; negative
            // keys are skipped, and the firm's own code is then added if it is not already there.
            var depts = DMFEnvironment.GetObject<IDFDocParams>().GetSprValues("DEPTS", (int)_FirmCode);
            List<long> bundledCodes = new List<long>();
            if (depts != null)
            {
                foreach(var kv in depts)
                {
                    if(kv.Key >= 0)
                    {
                        bundledCodes.Add(kv.Key);
                    }
                }
            }
            if (!bundledCodes.Contains(_FirmCode))
                bundledCodes.Add(_FirmCode);
            _BundledOrgCodes = bundledCodes;
            // Only the exact value 1 enables altering; null or any other number leaves it false.
            _CanAlterEDK = !org.IsNull("LOWEDKPRIORITY") && Convert.ToInt16(org["LOWEDKPRIORITY"]) == 1;
            _IsFirmJur = org.JUR == 1;
            _UserLogin = ObjHelper.GetUser.GetUserLogin((int)idUsr);
            _IdUser = idUsr;
            // CHILDORGSEND is a bit set: bit 1 enables receiving reports from child organizations
            // and bit 2 sending reports to the main one. Example: 3 sets both, 2 sets only
            // SendRepsToMain, and null counts as 0.
            int childOrgSendFlags = org.IsCHILDORGSENDNull() ? 0 : org.CHILDORGSEND;
            _RcvRepsFromChild = (childOrgSendFlags & 1) != 0;
            _SendRepsToMain = (childOrgSendFlags & 2) != 0;
            if(!org.IsDEPTPDRNull())
                _CurDeptPdr = org.DEPTPDR;
            if(!org.IsMAINORGXCHGSERTNull())
                _MainOrgXchgCert = org.MAINORGXCHGSERT;
            // The department name is looked up only when a department code was loaded; if the
            // lookup returns no rows or a null NAME, the name stays null.
            if (!string.IsNullOrEmpty(_CurDeptPdr))
            {
                var rows = DMFEnvironment.GetObject<IRefBook>().GetDictionaryRowHBDEPART(_FirmCode, CurDeptPdr);
                if (rows != null && rows.Rows.Count > 0)
                {
                    if (!rows.Rows[0].IsNull("NAME"))
                        _CurDeptPdrName = rows.Rows[0]["NAME"].ToString();
                }
            }
            // Signature check parameters are filled by reference, using the key type the global
            // configuration gives for this firm.
            DMFEnvironment.GetObject<IDocSignStatus>().LoadChkParams((int)gconfig.SighKeyType(_FirmCode), ref _SignCheckParams);
            _BuhINN = org.IsCHIEFACCINDTAXNull() ? null : org.CHIEFACCINDTAX;
            _DirINN = org.IsLEADINDTAXNull() ? null : org.LEADINDTAX;
            
            _EDKChecksEnabled = !gconfig.CheckEDKDisabled();
            _DFCheckingEnabled = !org.IsNull("DFCHECK") && Convert.ToInt16(org["DFCHECK"]) > 0;
            _UseShortCurrency = !org.IsUSESHORTCURRENCYNull() && org.USESHORTCURRENCY > 0;
            _PrintSignImages = !org.IsPRINTIMGSIGNNull() && org.PRINTIMGSIGN > 0;
            _PrintStampImages = !org.IsPRINTIMGSTAMPNull() && org.PRINTIMGSTAMP > 0;
            _CheckNaklSigner = !org.IsNull("NNSIGNERCHECK") && Convert.ToInt16(org["NNSIGNERCHECK"]) != 0;
            _CheckRTFSigner = !org.IsNull("RTFSIGNERCHECK") && Convert.ToInt32(org["RTFSIGNERCHECK"]) != 0;
            _CheckRROSigner = !org.IsNull("RROSIGNERCHECK") && Convert.ToInt32(org["RROSIGNERCHECK"]) != 0;
            _PrintNamePartner = !org.IsPRINTNAMEPARTNERNull() && org.PRINTNAMEPARTNER > 0;
            // -1 marks an organization without a main one; GetMainOrgInstance treats any value of
            // 0 or less that way.
            _MainOrg = org.IsORGMAINNull() ? -1 : org.ORGMAIN;

            // Every child organization code is merged into the bundled list, skipping codes
            // already present, so the list holds no duplicates.
            foreach (long childOrgCode in ObjHelper.GetOrg.GetAllChildOrgCodes(_FirmCode))
            {   
                if (!_BundledOrgCodes.Contains(childOrgCode))
                    _BundledOrgCodes.Add(childOrgCode);
            }
            _ProcPtaxMessages = !org.IsPROCPTAXNull() && org.PROCPTAX != 0;
        }

        /// <summary>
        /// Gets or creates the cached context, then applies the given flags and signing keys to it.
        /// Since the object is shared, these values replace whatever earlier callers set for the
        /// same organization and user.
        /// </summary>
        public static CtxDetached GetInstance(long idOrg, long idUser, bool useOCSP_TSP, bool useGovTSP, bool printDocRek, bool isLocal, bool isUniAutoProc, bool isLocalAutoProc, List<SendingKey> keys)
        {
            CtxDetached ctx = GetInstance(idOrg, idUser, useOCSP_TSP, useGovTSP, printDocRek);
            // Assigned without an instance, so this is a static setting and affects all contexts,
            // not only the one returned.
            IsLocalAutoProc = isLocalAutoProc;
            ctx.IsUnifiedAutoProc = isUniAutoProc;
            ctx.IsLocal = isLocal;
            // These are set again because a cache hit returns a context built with whatever flags
            // its first caller passed.
            ctx.PrintDocRek = printDocRek;
            ctx.UseOCSP_TSP = useOCSP_TSP;
            ctx.UseGovTSP = useGovTSP;

            // Each sending key is converted into a CertSk carrying its code and stored in the
            // context's key cache; a null list leaves the key cache untouched.
            if (keys != null)
            {
                List<CertSk> certs = new List<CertSk>();
                foreach (SendingKey key in keys)
                {
                    certs.Add(new CertSk(key.Serial, key.Appointment, key.SkBody, key.Token, key.SkPwd) { CertCode = key.Code });
                }
                ctx.KeysCache.Put(certs);
            }
            return ctx;
        }

        /// <summary>
        /// Copies every delegate-typed field declared for Ctx from otherContext, such as event
        /// backing fields, so this context invokes the same handlers. Fields whose type is exactly
        /// Delegate are not subclasses of it and are skipped.
        /// </summary>
        protected override void GrabHandlers(Ctx otherContext)
        {
            FieldInfo[] ctxFields = typeof(Ctx).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo field in ctxFields)
            {
                if (field.FieldType.IsSubclassOf(typeof(Delegate)))
                    field.SetValue(this, field.GetValue(otherContext));
            }
        }

        /// <summary>
        /// Returns the cached context of the main organization for the same user and flags, copying
        /// handlers from ctx when it has to be created. Without a main organization, ctx itself is
        /// returned.
        /// </summary>
        public static Ctx GetMainOrgInstance(Ctx ctx)
        {
            if (ctx.MainOrg <= 0)
                return ctx;
            return GetInstance(ctx.MainOrg, ctx.IdUser, ctx.UseOCSP_TSP, ctx.UseGovTSP, ctx.PrintDocRek, ctx);
        }

        /// <summary>
        /// Plain lookup or creation with no handlers to copy.
        /// </summary>
        public static CtxDetached GetInstance(long idOrg, long idUsr, bool useOCSP_TSP, bool useGovTSP, bool printDocRek)
        {
            return GetInstance(idOrg, idUsr, useOCSP_TSP, useGovTSP, printDocRek, null);
        }

        /// <summary>
        /// The signer flags are applied only when a new context is created; a cache hit returns the
        /// existing context with its flags unchanged.
        /// </summary>
        public static CtxDetached GetInstance(long idOrg, long idUsr, bool useOCSP_TSP, bool useGovTsp, bool printDocRek, bool fillSigners, bool showSigners)
        {
            bool lockAcquired = false;
            try
            {
                // Most calls end here with a hit while holding only a shared reader lock.
                _Lock.AcquireReaderLock(-1);
                CtxDetached ctx;
                CtxCacheKey key = new CtxCacheKey(idOrg, idUsr);
                if (_Cache.TryGetValue(new CtxCacheKey(idOrg, idUsr), out ctx))
                    return ctx;

                // Upgrading can release the reader lock for a moment, letting another thread
                // create the same entry first, so the cache is checked again before constructing.
                _Lock.UpgradeToWriterLock(-1);
                lockAcquired = true;
                if (_Cache.TryGetValue(new CtxCacheKey(idOrg, idUsr), out ctx))
                    return ctx;
                ctx = new CtxDetached(idOrg, idUsr, useOCSP_TSP, useGovTsp, printDocRek);
                ctx.FillSignerInfo = fillSigners;
                ctx.ShowSignersInQR = showSigners;
                _Cache.Add(key, ctx);
                return ctx;
            }
            finally
            {
                // lockAcquired records whether the upgrade happened, which decides whether the
                // writer or the reader lock is released.
                if (lockAcquired)
                    _Lock.ReleaseWriterLock();
                else
                    _Lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Same double-checked creation as above; when otherContext is given, its delegate handlers
        /// and FillSignerInfo are copied onto the new context before it is cached.
        /// </summary>
        public static CtxDetached GetInstance(long idOrg, long idUsr, bool useOCSP_TSP, bool useGovTsp, bool printDocRek, Ctx otherContext)
        {
            bool lockAcquired = false;
            try
            {
                _Lock.AcquireReaderLock(-1);
                CtxDetached ctx;
                CtxCacheKey key = new CtxCacheKey(idOrg, idUsr);
                if (_Cache.TryGetValue(new CtxCacheKey(idOrg, idUsr), out ctx))
                    return ctx;

                _Lock.UpgradeToWriterLock(-1);
                lockAcquired = true;
                if (_Cache.TryGetValue(new CtxCacheKey(idOrg, idUsr), out ctx))
                    return ctx;
                ctx = new CtxDetached(idOrg, idUsr, useOCSP_TSP, useGovTsp, printDocRek);
                if (otherContext != null)
                {
                    ctx.GrabHandlers(otherContext);
                    ctx._FillSignerInfo = otherContext.FillSignerInfo;
                }
                _Cache.Add(key, ctx);
                return ctx;
            }
            finally
            {
                if (lockAcquired)
                    _Lock.ReleaseWriterLock();
                else
                    _Lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Returns the first cached context whose EDRPOU matches, ignoring case, or null. Several
        /// users of one organization have separate entries, and any of them may be returned.
        /// </summary>
        public static CtxDetached GetExistingInstance(string edrpou)
        {
            _Lock.AcquireReaderLock(-1);
            try
            {
                foreach (CtxDetached ctx in _Cache.Values)
                    if (String.Compare(ctx.FirmEDRPOU, edrpou, true) == 0)
                        return ctx;
            }
            finally
            {
                _Lock.ReleaseReaderLock();
            }
            return null;
        }

        /// <summary>
        /// Matches on organization code only, so with several users cached for the organization,
        /// any one of their contexts may be returned; null when none is cached.
        /// </summary>
        public static CtxDetached GetExistingInstance(long idOrg)
        {
            _Lock.AcquireReaderLock(-1);
            try
            {
                foreach (CtxDetached ctx in _Cache.Values)
                    if (ctx.FirmCode == idOrg)
                        return ctx;
            }
            finally
            {
                _Lock.ReleaseReaderLock();
            }
            return null;
        }

        /// <summary>
        /// The writer lock stays held while each cached context clears its temporary keys, so no
        /// lookup runs in the meantime.
        /// </summary>
        public static void ClearAllTempKeys()
        {
            _Lock.AcquireWriterLock(-1);
            try
            {
                foreach (CtxDetached ctx in _Cache.Values)
                    ctx.ClearTempKeys();
            }
            finally
            {
                _Lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Drops every cached context; later GetInstance calls construct fresh ones from the
        /// database.
        /// </summary>
        public static void ClearCache()
        {
            try
            {
                _Lock.AcquireWriterLock(-1);
                _Cache.Clear();
            }
            finally
            {
                _Lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Evicts the entries for every user of the given organization, so the next request reloads
        /// its settings.
        /// </summary>
        public static void RemoveFromCache(long idOrg)
        {
            try
            {
                _Lock.AcquireWriterLock(-1);
                // Matching keys are collected first and removed afterwards. This avoids continuing to
                // enumerate Keys after the dictionary has changed, which would throw.
                List<CtxCacheKey> keysToRemove = new List<CtxCacheKey>();
                foreach (CtxCacheKey key in _Cache.Keys)
                    if (key.IdOrg == idOrg)
                    {
                        keysToRemove.Add(key);
                    }
                foreach (CtxCacheKey key in keysToRemove)
                    _Cache.Remove(key);
            }
            finally
            {
                _Lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Overwrites the two stored flags on all cached contexts at once. UseGovTSP and every
        /// other setting are left unchanged.
        /// </summary>
        internal static void UpdateLocalStoredParams(bool useOCSP_TSP, bool printDocRek)
        {
            try
            {
                _Lock.AcquireWriterLock(-1);
                foreach (KeyValuePair<CtxCacheKey, CtxDetached> kv in _Cache)
                {
                    kv.Value._UseOCSP_TSP = useOCSP_TSP;
                    kv.Value._PrintDocRek = printDocRek;
                }
            }
            finally
            {
                _Lock.ReleaseWriterLock();
            }
        }
    }
}
