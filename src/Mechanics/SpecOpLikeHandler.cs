/*
 * Holds the parameter and state objects passed into receive and send threads. RcvThParams carries
 * the receive settings: operator handlers, interfaces, category filters, a stop check and a
 * registry of received file names by exchange way. It also holds a rejected-certificate set and a
 * block-event dictionary, which its Clone shares between copies. RejectedCertificates is a
 * copy-on-write set guarded by a type-wide lock. RcvThData and RcvFileProcData bundle per-thread
 * inputs. SendThParams carries one send in both directions, as MailAnswTransport uses it: inputs
 * are set before the Mailer thread starts and Error and ErrMessage are read after Join.
 */
using System;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Resource;
using System.Collections.Generic;

namespace ZvitShared.Mechanics
{
    using ZvitShared.Helpers;
    using DMF.Config;
    using static ZvitShared.MailFiltering.IsolatedProcessing;
    using ZvitShared.MailFiltering;
    using ZvitShared.Services;
    using Newtonsoft.Json;
    using System.Linq;

    /// <summary>
    /// Режим использования сервера операторов связи для обработчика задействованного через диалог 'Получение из модуля обработки входящих сообщений'
    /// </summary>
    public class SpecOpInfo
    {
        public SpecOpLikeHandler Handler;
        public SpecOpUse Use;

        /// <summary>
        /// With no arguments, the entry has no handler and the operator server is not used.
        /// </summary>
        public SpecOpInfo()
            : this(null, SpecOpUse.NoUseMail)
        { }
        public SpecOpInfo(SpecOpLikeHandler h)
            : this(h, SpecOpUse.NoUseMail)
        { }
        public SpecOpInfo(SpecOpLikeHandler h, SpecOpUse u)
        {
            Handler = h;
            Use = u;
        }
    }

    /// <summary>
    /// Параметры вызова модуля парсинга и проверки входящих
    /// </summary>
    public class RcvThParams : ICloneable
    {   
        /// <summary>
        /// Ошибка выполнения
        /// </summary>
        public bool Error;
        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        public string ErrMessage = String.Empty;
        /// <summary>
        /// Какие сервера СО_л использовать
        /// </summary>

        public List<SpecOpInfo> SpecOps = new List<SpecOpInfo>();

        /// <summary>
        /// Same block-id-to-event dictionary type that MailAnswTransport uses for block claims.
        /// Clone copies the reference, so every copy shares it.
        /// </summary>
        public Dictionary<string, System.Threading.ManualResetEvent> SyncEvents;

        private Dictionary<ExchangeMsgWay, List<ZMailFile>> _ReceivedMsgFiles;

        /// <summary>
        /// Created on first read, so the getter never returns null; assigning null only makes the
        /// next read create a new empty dictionary.
        /// </summary>
        public Dictionary<ExchangeMsgWay, List<ZMailFile>> ReceivedMsgFiles
        {
            get
            {
                if (_ReceivedMsgFiles == null)
                    _ReceivedMsgFiles = new Dictionary<ExchangeMsgWay, List<ZMailFile>>();
                return _ReceivedMsgFiles;
            }
            set
            {
                _ReceivedMsgFiles = value;
            }
        }

        /// <summary>
        /// Каким интерфейсом пользоваться для работы с почтой
        /// </summary>
        public IZMail MailIntf { get; set; }
        /// <summary>
        /// Список сертификатов с закрытым ключом (шифрование) организации
        /// </summary>
        public CertSk OrgEncipherCertSk { get; set; }
        public ISpecOp SpecOpIntf { get; set; }
        public int ProgressMax { get; set; }
        public int ProgressCur { get; set; }
        public object WaitObject { get; set; }
        public string OrgEMail { get; set; }
        public MessageCategory _RcvCategory = MessageCategory.InfoAndGov;
        public MessageCategory RcvCategory
        {
            get
            {
                return _RcvCategory;
            }
            set
            {
                _RcvCategory = value;
            }
        }

        // Специальный дополнительный режим "не обрабатывать контрагентов"
        private bool _AllowProcessPartner = true;
        /// <summary>
        /// Defaults to true, and Clone copies the current value.
        /// </summary>
        public bool AllowProcessPartner
        {
            get
            {
                return _AllowProcessPartner;
            }
            set
            {
                _AllowProcessPartner = value;
            }
        }

        private bool _AllowProcessGov = true;
        public bool AllowProcessGov
        {
            get
            {
                return _AllowProcessGov;
            }
            set
            {
                _AllowProcessGov = value;
            }
        }

        /// <summary>
        /// Делегат вызова метода проверки необходимости прерывания получения
        /// </summary>
        public CheckStopReceiveDelegate NeedStopImmediatelyHandler { get; set; }

        /// <summary>
        /// Returns false when no handler is set, so receiving is never stopped early unless a stop
        /// check has been installed.
        /// </summary>
        public bool NeedStopImmediately()
        {
            return NeedStopImmediatelyHandler != null && NeedStopImmediatelyHandler();
        }

        /// <summary>
        /// Clone copies this reference, so serials added through any copy are seen by all of them.
        /// </summary>
        public RejectedCertificates RejectedCertificates { get; set; }

        /// <summary>
        /// Создание копии параметров
        /// </summary>
        public object Clone()
        {
            // Makes a shallow copy. The SpecOpInfo list is new, but handlers, interfaces,
            // certificates, the stop delegate, RejectedCertificates and SyncEvents are shared
            // references. ReceivedMsgFiles is not copied, so the clone starts with an empty
            // registry.
            RcvThParams res = new RcvThParams();

            foreach (SpecOpInfo soi in SpecOps)
                res.SpecOps.Add(new SpecOpInfo(soi.Handler, soi.Use));

            res.MailIntf = MailIntf;

            res.Error = Error;
            res.ErrMessage = ErrMessage;
            res.OrgEncipherCertSk = OrgEncipherCertSk;
            res.SpecOpIntf = SpecOpIntf;
            res.ProgressMax = ProgressMax;
            res.ProgressCur = ProgressCur;
            res.WaitObject = WaitObject;
            res.OrgEMail = OrgEMail;

            res._AllowProcessPartner = _AllowProcessPartner;

            res.RcvCategory = RcvCategory;
            res._AllowProcessGov = _AllowProcessGov;

            // Специальный дополнительный режим "не обрабатывать контрагентов"
            res._AllowProcessPartner = _AllowProcessPartner;
            // Специальный дополнительный режим "не обрабатывать госорганы"
            res._AllowProcessGov = _AllowProcessGov;

            // Делегат проверки необходимости прерывания
            res.NeedStopImmediatelyHandler = NeedStopImmediatelyHandler;

            // Ф-я Проверить все сообщения в парнет
            res.MessageCategories = MessageCategories;
            res.SubSystems = SubSystems;

            res.RejectedCertificates = RejectedCertificates;

            res.SyncEvents = SyncEvents;

            return res;
        }

        // Ф-я Проверить все сообщения в парнет
        public MessageCategory MessageCategories = MessageCategory.InfoAndGov;
        /// <summary>
        /// Target subsystem filter, set to Zvit by default and carried over by Clone.
        /// </summary>
        public MessageTargetSubsystem SubSystems = MessageTargetSubsystem.Zvit;

        /// <summary>
        /// Registers a received file under its exchange way, creating the list when it is missing
        /// or null. A file equal to one already listed, by ZMailFile's own equality, is not added
        /// again.
        /// </summary>
        public void AddReceivedMsgFileName(ExchangeMsgWay exchangeMode, string fileName, RcvMethod method)
        {
            if (ReceivedMsgFiles == null)
                ReceivedMsgFiles = new Dictionary<ExchangeMsgWay, List<ZMailFile>>();
            if (!ReceivedMsgFiles.ContainsKey(exchangeMode))
            {
                ReceivedMsgFiles.Add(exchangeMode, new List<ZMailFile>());
            }
            else
            {
                if (ReceivedMsgFiles[exchangeMode] == null)
                    ReceivedMsgFiles[exchangeMode] = new List<ZMailFile>();
            }
            ZMailFile mf = new ZMailFile();
            mf.Name = fileName;
            mf.Method = method;
            if (!ReceivedMsgFiles[exchangeMode].Contains(mf))
                ReceivedMsgFiles[exchangeMode].Add(mf);

        }
        /// <summary>
        /// Finds the exchange way under which a file was registered by comparing it with every
        /// stored file that has the same Method. The first match in dictionary order wins, and None
        /// is returned when nothing matches.
        /// </summary>
        public ExchangeMsgWay GetReceiveWayByFileName(ZMailFile mf)
        {
            if (ReceivedMsgFiles != null)
            {
                foreach (KeyValuePair<ExchangeMsgWay, List<ZMailFile>> kvp in ReceivedMsgFiles)
                {
                    if (kvp.Value != null)
                    {
                        foreach (ZMailFile mfKVP in kvp.Value)
                        {
                            if (mf.Method == mfKVP.Method)
                            {
                                // && binds tighter than ||, so containment alone is enough.
                                // Otherwise the base-name prefix must match and the full name must
                                // be at least 32 characters long. Example: registered "abc.xml"
                                // matches "abc.xml.p7s" by containment, while registered "abc.p7s"
                                // matches "abc_01.xml" only if that name were 32 or more
                                // characters.
                                if (mf.Name.Contains(mfKVP.Name) 
                                    || (System.IO.Path.GetFileNameWithoutExtension(mf.Name).StartsWith(System.IO.Path.GetFileNameWithoutExtension(mfKVP.Name))) 
                                     && mf.Name.Length >= 32)
                                    return kvp.Key;
                            }
                        }
                    }
                }
            }
            return ExchangeMsgWay.None;
        }
    }

    /// <summary>
    /// Set of certificate serials, guarded by a lock on the RejectedCertificates type that is
    /// shared by all instances.
    /// </summary>
    public class RejectedCertificates
    {
        public bool Check(string serial)
        {
            bool res;
            lock (typeof(RejectedCertificates))
            {
                res = _CertTable.ContainsKey(serial);
            }
            return res;
        }

        /// <summary>
        /// Adding a serial that is already present does nothing.
        /// </summary>
        public void Add(string serial)
        {
            lock (typeof(RejectedCertificates))
            {
                if (_CertTable.ContainsKey(serial))
                    return;

                // Add builds a new table and swaps it in, so a table reference that was already
                // read is never modified afterwards.
                Dictionary<string, bool> newTable = new Dictionary<string,bool>(_CertTable);
                newTable.Add(serial, true);

                _CertTable = newTable;
            }
        }

        private Dictionary<string, bool> _CertTable = new Dictionary<string, bool>();
    }

    /// <summary>
    /// Bundles a receive thread's parameters with the receive method and the LockRcv flag.
    /// </summary>
    internal class RcvThData
    {
        public RcvThParams ThParams;
        public RcvMethod Method;
        public bool LockRcv;
        public RcvThData(RcvThParams thParams, RcvMethod method, bool lockRcv)
        {
            ThParams = thParams;
            Method = method;
            LockRcv = lockRcv;
        }
    }

    /// <summary>
    /// Per-batch data for processing received files: the files, mail settings and filters, the
    /// enciphering certificate, progress state and the thread's sync event.
    /// </summary>
    internal class RcvFileProcData
    {
        public RcvMethod Method;
        public List<ZMailFile> MsgFiles;
        public MailXchgMode MailXchgMode;
        public ZvitData.MailAddrBookDS.MAILSERVERSRow MailSettings;
        public IncomingMailFilters MailFilters;
        public CertSk OrgEncipherCertSk;
        public RcvThParams ThPrms;
        public IZMail MailIntf;
        public MailRcvPrt RcvPrt;
        public object Progress;
        public int MsgCnt;
        public System.Threading.ManualResetEvent ThreadSyncEvent;
    }

    public class SendThParams
    {
        public IZMail MailIntf { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// String properties start empty rather than null, but the setters accept any value,
        /// including null.
        /// </summary>
        private string _EMail = string.Empty;

        public string EMail 
        { 
            get
            {
                return _EMail;
            }
            set
            {
                _EMail = value;
            } 
        }

        private string _SenderEMail = String.Empty;

        public string SenderEMail
        {
            get
            {
                return _SenderEMail;
            }
            set
            {
                _SenderEMail = value;
            }
        }

        private string _FileName = String.Empty;
        public string FileName 
        { 
            get
            {
                return _FileName;
            }
            set
            {
                _FileName = value;
            } 
        }
        public bool UseWebGate { get; set; }
        private string _WebGateUrl = string.Empty;
        public string WebGateUrl 
        { 
            get
            {
                return _WebGateUrl;
            }
            set
            {
                _WebGateUrl = value;
            } 
        }
        public bool Error { get; set; }

        private string _ErrMessage = string.Empty;
        public string ErrMessage 
        { 
            get
            {
                return _ErrMessage;
            }
            set
            {
                _ErrMessage = value;
            } 
        }

        public object WaitObject { get; set; }
        public ExchangeMsgWay SendWay { get; set; }
        /// <summary>
        /// Web-gate check interval, set only through the constructor argument or this setter.
        /// MailAnswTransport passes 0 when the configuration has no value.
        /// </summary>
        public int? CheckWebGtInterval { get; set; }

        public string Subject { get; internal set; }
        public string Text { get; internal set; }

        public SendThParams(int? checkWebGtInterval)
        {
            CheckWebGtInterval = checkWebGtInterval;
        }

        public short rsvWebser { get; internal set; }
    }
}
