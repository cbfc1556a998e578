/*
 * Coordinates automatic processing across organizations by keeping one OrgTasksProcessor per
 * organization id in a static dictionary that every instance shares. Most access to that
 * dictionary takes a lock on the dictionary itself. Configure builds or updates the processors
 * from start parameters. PreStart runs a dry pass that swaps in key-collecting callbacks to learn
 * which certificates each organization needs. Start validates settings, pre-starts and launches
 * each idle runner, then saves the running configuration as a compressed blob that
 * StartFromPermanentConfig can reload after a service restart. Stop, StopCurrent and
 * PrepareToRestart wind the runners down, and the remaining members handle key upload, server
 * paths, chunked uploads into the import folder, token lookup and active-user counting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Text;
using System.Xml;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitData;

using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.Helpers;
using ZvitShared.GUIDispatchers;
using ZvitShared.Resource;
using ZvitShared.Mechanics.AutomaticProcessing;
using ZvitShared.AutomaticProcessing;
using ZvitShared.Client;

namespace ZvitShared.Mechanics
{
    /// <summary>
    ///   Виконує управління роботою
    ///   автоматичної обробки
    ///   </summary>
    public class APServiceControl : MarshalByRefObject, IAPServiceControl
    {
        /// <summary>
        /// Static map from organization id to its processor, so every instance sees the same set.
        /// The dictionary also serves as the lock object for most shared static state, including
        /// _ActiveUsers and the _State changes made in Stop and StopCurrent.
        /// </summary>
        private static Dictionary<long, OrgTasksProcessor> _AutomaticProcessors = new Dictionary<long, OrgTasksProcessor>();
        /// <summary>
        /// Maps a run id to the UTC time it last asked for state. GetActiveUsersCount stamps and
        /// counts the entries, and OnUserExit removes them. Entries stay here until OnUserExit
        /// removes them.
        /// </summary>
        private static Dictionary<long, DateTime> _ActiveUsers = new Dictionary<long, DateTime>();
        /// <summary>
        /// Shared service state. Start sets it to Work, Stop sets it to Stopped, StopCurrent sets
        /// Stopped when the last processor goes, and PrepareToRestart sets NeedRestart.
        /// </summary>
        private static AutoProcState _State;
        /// <summary>
        /// Protocol text of the last PreStart or Start. It holds the thread-local log messages
        /// gathered by CaptureMessages plus any failure reasons Start writes. It is returned by
        /// GetLastStartProtocol and becomes the exception message when StartFromPermanentConfig
        /// cannot start.
        /// </summary>
        private static string _StartProtocol;
        /// <summary>
        /// Event-type reference table, loaded lazily by the first Configure and then passed to
        /// every processor. Other methods use Select on its CODE column to turn a LogEnum name into
        /// the NAME shown to users.
        /// </summary>
        private static ZvitData.JournalEventsDS.LogsDataTable _LogEnumTable;
        /// <summary>
        /// Per-instance id, replaced by a fresh Guid at the end of every Configure, so two reads
        /// differ whenever a configuration was applied in between.
        /// </summary>
        private Guid _SessionId;
        /// <summary>
        /// Per-instance MD5 of the last applied start parameters. It is set by Configure and
        /// cleared by Clear and Stop.
        /// </summary>
        private string _ConfigHash;
        /// <summary>
        /// Static record of who last started or stopped processing, with the current _State copied
        /// into it. Start stores it into the persisted configuration as the Starter.
        /// </summary>
        private static OperationInitiator _OperationInitiator;

        /// <summary>
        /// Returns the id that Configure last generated; it is Guid.Empty until Configure has run
        /// on this instance.
        /// </summary>
        public Guid SessionId
        {
            get
            {
                return _SessionId;
            }
        }

        /// <summary>
        /// Очищає задачі для однієї організації.
        /// </summary>
        /// <param name="idOrg"></param>
        public void ClearForOrg(long idOrg)
        {
            // The lock is re-entrant for the same thread, which lets StopCurrent call this method
            // while it already holds the same lock.
            lock (_AutomaticProcessors)
            {
                if (_AutomaticProcessors.ContainsKey(idOrg))
                {
                    _AutomaticProcessors.Remove(idOrg);                    
                }
            }
        }

        /// <summary>
        /// Зміна конфігурації процесорів
        /// </summary>
        /// <param name="processorParams">Конфігурація</param>
        public void Configure(AutoProcStartParamsList processorParams)
        {
            // While the service is stopped, every processor is dropped first, so only the
            // organizations in processorParams remain. While it is working, existing processors
            // are kept and are only updated or added, so running organizations that are missing
            // from the list keep running.
            lock (_AutomaticProcessors)
            {
                if (_State == AutoProcState.Stopped)
                {
                    _AutomaticProcessors.Clear();
                }
               
                foreach (AutoProcStartParams processorParam in processorParams)
                {
                    if (_LogEnumTable == null)
                    {
                        _LogEnumTable = ObjHelper.GetJournalEvents.GetLogInfo(); // Довідник типів подій  [30.06.16]
                    }

                    OrgTasksProcessor processor;
                    // A new organization gets its cached detached context removed first, so
                    // GetContext builds a fresh one carrying the current flags rather than reusing
                    // stale settings.
                    if (!_AutomaticProcessors.TryGetValue(processorParam.IdOrg, out processor))
                    {
                        CtxDetached.RemoveFromCache(processorParam.IdOrg);
                        // The processor receives the common parameters, a context wired with the
                        // key-loading handlers from GetContext, and the shared event-type table.
                        processor = new OrgTasksProcessor(processorParam.CommonParams, GetContext(processorParam.IdOrg, processorParam.IdUser, processorParam.CommonParams.UseOCSP_TSP, processorParam.CommonParams.UseGovTSP, processorParam.CommonParams.PrintDocRek, processorParam.CommonParams.FillSigner, processorParam.CommonParams.ShowSignersInQR), _LogEnumTable);
                        _AutomaticProcessors.Add(processorParam.IdOrg, processor);
                    }
                    if(processorParam != null)
                    {
                        // RunProcEnumList is rebuilt to contain exactly the keys of ItemParams,
                        // and each key's dictionary replaces that item's Settings.Properties. A
                        // processor type left out of the parameters is therefore no longer
                        // scheduled. For example, ItemParams with two keys leaves RunProcEnumList
                        // holding just those two, in dictionary enumeration order.
                        processor.ItemParams = processorParam.ItemParams;                        
                        List<LogEnum> newList = new List<LogEnum>();                        
                        foreach(KeyValuePair<LogEnum, Dictionary<string, object>> keyValue in processorParam.ItemParams)
                        {
                            // The key is used as an indexer into AutoItemProcList, so each LogEnum
                            // in ItemParams is expected to exist there.
                            processor.Runner.AutoItemProcList[keyValue.Key].Settings.Properties = keyValue.Value;                            
                            newList.Add(keyValue.Key);
                        }
                        processor.Runner.AutoItemProcList.RunProcEnumList = newList;                        
                    }          
                    else
                    {
                        processor.Runner.AutoItemProcList.RunProcEnumList = new List<LogEnum>() ;
                        processor.ItemParams = null;    
                    }
                }

                // The hash and the new session id are set under the same lock, after every
                // parameter has been applied.
                _ConfigHash = processorParams.GetMD5HashSum();
                _SessionId = Guid.NewGuid();
            }
        }

        public AutoProcStartParamsList GetAllRunnedTasksConfiguration()
        {
            // With a null hash the comparison is skipped, so while working this always returns the
            // full snapshot.
            return GetAllRunnedTasksConfiguration(null);
        }

        /// <summary>
        /// Returns one start-parameter entry per processor, but only while the state is Work;
        /// otherwise it returns null. If the caller passes the MD5 of its last copy and it equals
        /// the current snapshot's hash, null is returned to signal "unchanged". A null result
        /// therefore means either not working or no change.
        /// </summary>
        public AutoProcStartParamsList GetAllRunnedTasksConfiguration(string hash)
        {
            if (State == AutoProcState.Work)
            {

                List<OrgTasksProcessor> processors = new List<OrgTasksProcessor>();
                lock (_AutomaticProcessors)
                {
                    // Only the value list is copied under the lock; CreateStartParams then runs on
                    // the copy outside the lock.
                    processors.AddRange(_AutomaticProcessors.Values);
                }
              
                AutoProcStartParamsList retval = new AutoProcStartParamsList();
                    foreach (OrgTasksProcessor proc in processors)                
                    {
                    retval.Add(proc.CreateStartParams());            
                }
              

                if (hash != null && hash == retval.GetMD5HashSum())
                {
                    return null;
                }
                else
                {
                    return retval;
                }
            }

            return null;
        }

        /// <summary>
        /// Fetches the detached context for the organization, reapplies the OCSP/TSP, government
        /// TSP and print flags, and installs the three certificate callbacks used during normal
        /// processing. Each callback builds its own SkLoader over the configured key storage and
        /// looks for local keys according to the global ApStoreKeys setting. PreStart temporarily
        /// replaces these callbacks and restores them afterwards.
        /// </summary>
        private CtxDetached GetContext(long idOrg, long idUser, bool useOcspTsp, bool useGovTsp, bool printDocRek, bool fillSigner, bool showSigner)
        {
            CtxDetached ret = CtxDetached.GetInstance(idOrg, idUser, useOcspTsp, useGovTsp, printDocRek, fillSigner, showSigner);
            ret.UseOCSP_TSP = useOcspTsp;
            ret.UseGovTSP = useGovTsp;
            ret.PrintDocRek = printDocRek;
            // The port from configuration is applied only when processing is not local.
            if (!Ctx.IsLocalAutoProc)
            {
                ret.Port = ConfigNew.Port;
            }

            // A null or empty needs list returns true without loading anything. Otherwise all
            // available keys for the needs are loaded, and true is returned whatever was found.
            ret.QueryAllRequiredCertHandler = new Callbacks.QueryAllRequiredCertDelegate((needs, firstSignNums) => {
                if (needs == null || needs.Count == 0)
                    return true;

                    new SkLoader(ret, ConfigNew.KeyStorage) { LookForLocalKeys = ObjHelper.GetGlobalConfig.ApStoreKeys }
                       .LoadAllAvailable(needs, firstSignNums); 
                    return true;
                    });            

                    // Each candidate certificate row is traced with its serial, issuer, validity,
                    // type, identifiers and usage flags. Then one secret key is requested with
                    // GetSk(certTable, true). If no key is found, a FormattedException names the
                    // firm and, when the table is not empty, describes its first certificate.
                    ret.QueryAdditionalKeysWithCertHandler = new Callbacks.QueryAdditionalKeyWithCert( (certTable, signState) =>
                    {                        
                        foreach (ZvitData.CertDS.CERTIFRow item in certTable)
                        {
                            string strData = " Serial: "   + item.SERIAL   + 
                                             " Isname: "   + item.ISNAME   +
                                             " Dateend: "  + item.DTEND.ToString() +
                                             " Datefrom: " + item.DTFROM.ToString()    +  " " +
                                             string.Format("Certtype: {0} Drfo: {1} Sn: {2} ", item.CERTTYPE, item.DRFO, item.SN)      +                                                                               
                                             string.Format("Forsign: {0} Forcrypt: {1}", item.FORSIGN, item.FORCRYPT);

                            Logger.LogTrace("GetContext", "QueryAdditionalKeysWithCertHandler" + strData);
                        }

                        CertSk certSk = new SkLoader(ret, ConfigNew.KeyStorage) { LookForLocalKeys = ObjHelper.GetGlobalConfig.ApStoreKeys }
                        .GetSk(certTable, true);
                         
                        if (certSk == null)
                        {
                            throw new FormattedException("Не вдалося завантажити секретний ключ для сертифікату підприємства {0} {1}: {2}", ret.FirmEDRPOU, ret.FirmName, certTable.Count > 0 ? GetCertText(certTable[0]) : string.Empty);
                        }
                        return certSk;
                         }
                    );

            // Does the same trace and lookup as the handler above, but reports success as true
            // instead of returning the key. If the key cannot be loaded it throws with the same
            // message.
            ret.SelectFewCertsHandler = new Callbacks.SelectFewCertsDelegate( (certif, enciptherCerts) =>
            {
                foreach (ZvitData.CertDS.CERTIFRow item  in certif)
                {
                    string strData = " Serial: " + item.SERIAL +
                                     " Isname: " + item.ISNAME +
                                     " Dateend: " + item.DTEND.ToString() +
                                     " Datefrom: " + item.DTFROM.ToString() + " " +
                                     string.Format("Certtype: {0} Drfo: {1} Sn: {2} ", item.CERTTYPE, item.DRFO, item.SN) +
                                     string.Format("Forsign: {0} Forcrypt: {1}", item.FORSIGN, item.FORCRYPT);

                    Logger.LogTrace("GetContext", "SelectFewCertsHandler" + strData);                   
                }

                CertSk certSk = new SkLoader(ret, ConfigNew.KeyStorage) { LookForLocalKeys = ObjHelper.GetGlobalConfig.ApStoreKeys }
                        .GetSk(certif, true);

                if (certSk == null)
                {
                    throw new FormattedException("Не вдалося завантажити секретний ключ для сертифікату підприємства {0} {1}: {2}", ret.FirmEDRPOU, ret.FirmName, certif.Count > 0 ? GetCertText(certif[0]) : string.Empty);
                }
                return true;
            }
            );
            
            // Local auto-processing runs without the lookup-by-info handler, so that handler is
            // cleared.
            if (Ctx.IsLocalAutoProc)
            {
                ret.QueryAdditionalKeyWithCertByInfoHandler = null;
            }

            ret.IsUnifiedAutoProc = true;
            return ret;
        }
        
        /// <summary>
        /// Builds a one-line certificate description for error messages. It has a purpose prefix,
        /// the signer name for the sign level, an identifier and the issuer name. When
        /// enciptherCerts is not given, it comes from FORCRYPT: null gives false and any nonzero
        /// value gives true. A null SIGNLEVEL is cast from short.MaxValue.
        /// </summary>
        private string GetCertText(ZvitData.CertDS.CERTIFRow row, bool? enciptherCerts = null)
        {
            if (enciptherCerts == null)
                enciptherCerts = (row.IsFORCRYPTNull()) ? false : row.FORCRYPT != 0;

            DocSignState highestLevel = (DocSignState)(row.IsSIGNLEVELNull() ? short.MaxValue : row.SIGNLEVEL);
            // When the level is DRFO the EDRPOU column is printed; for every other level the DRFO
            // column is printed. For example, a row with FORCRYPT 1 and level not DRFO gives the
            // encryption prefix, the signer name, the row's DRFO and its ISNAME.
            return (enciptherCerts.Value ? "Шифрування " : "Підпис ") + DocSignHelper.SignerName(highestLevel) + " " + (highestLevel == DocSignState.DRFO ? row.EDRPOU : row.DRFO) + " " + row.ISNAME;
        }

        /// <summary>
        /// Видаляє конфігурацію автоматичної обробки.
        /// </summary>
        public void Clear()
        {
            // Changes are refused while processing is in the Work state. The state check happens
            // before the lock is taken.
            if (State == AutoProcState.Work)
            {
                throw new FormatException("Cannot make changes while the automatic processor is working");
            }

            lock (_AutomaticProcessors)
            {
                _AutomaticProcessors.Clear();
                _ConfigHash = null;
            }
        }

        /// <summary>
        /// Повертає поточний стан автоматичної обробки.
        /// </summary>
        public AutoProcState State
        {
            get
            {
                return _State;
            }
        }

        /// <summary>
        /// Remembers the calling thread's id and resets the protocol to empty. It then installs a
        /// global MsgBox log handler that appends a message only when it is written on that same
        /// thread, so messages from other threads are dropped. Callers must set the handler back to
        /// null in a finally block.
        /// </summary>
        private void CaptureMessages()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            _StartProtocol = string.Empty;
            MsgBox.WriteLogMessageHandler = (message) =>
            {
                if (Thread.CurrentThread.ManagedThreadId == threadId)
                {
                    _StartProtocol += message + Environment.NewLine;
                }
            };
        }


        /// <summary>
        /// Dry run before Start. For each idle runner it first refuses if the journal already holds
        /// auto-handler parameters for the firm, meaning processing is started elsewhere, or if any
        /// scheduled item is still in its initial settings state. It then swaps in collector
        /// callbacks and calls Runner.PreStart(false). It returns, per organization, the
        /// certificates that the runners asked for.
        /// </summary>
        public Dictionary<BasicOrgInfo, ProposedCertList> PreStart()
        {
            // The protocol is null, not empty, until CaptureMessages runs below.
            _StartProtocol = null;

            lock (_AutomaticProcessors) 
            {
                var wrkr = DMFEnvironment.GetObject<IJournalEvents>();
                foreach (KeyValuePair<long, OrgTasksProcessor> kvp in _AutomaticProcessors)
                {
                    if (!kvp.Value.Runner.IsWorking)
                    {
                         
                        // A non-null result means another start already claimed this firm. The
                        // exception names the user who did it when that user can be found, and
                        // uses a version without the user otherwise.
                        AutoHandlerResourceParams autoHandlerParams = wrkr.GetAutoHandlerParams(kvp.Value.Runner.Ctx.FirmCode);

                        if (autoHandlerParams != null)
                        {
                            ZvitData.UsersDS.UserDataTable userData = ObjHelper.GetUser.GetUserData((int)autoHandlerParams.IdUser);
                            if (userData.Count > 0)
                            {
                                throw new InvalidOperationException(string.Format(ZvitSharedResource.AutoProcStartedByUser, kvp.Value.Runner.Ctx.FirmEDRPOU,
                                     !string.IsNullOrEmpty(kvp.Value.Runner.Ctx.FirmDept) ? "(" + kvp.Value.Runner.Ctx.FirmDept + ")" : null, kvp.Value.Runner.Ctx.FirmName, userData[0]["NAME"].ToString() + " " + userData[0]["FIO"].ToString()));
                                
                            }
                            else
                            {
                                throw new InvalidOperationException(string.Format(ZvitSharedResource.AutoProcStarted, kvp.Value.Runner.Ctx.FirmEDRPOU,
                                   !string.IsNullOrEmpty(kvp.Value.Runner.Ctx.FirmDept) ? "(" + kvp.Value.Runner.Ctx.FirmDept + ")" : null, kvp.Value.Runner.Ctx.FirmName));                                
                            }
                        }

                        ZvitShared.AutomaticProcessing.AutoProcRunner runner = kvp.Value.Runner;
                            
                            foreach (IAutoProcItem item in runner.AutoItemProcList.RunAutoProcList)
                            {
                                if (item.Settings.IsInInitialState)
                                {

                                    var objOrg = DMFEnvironment.GetObject<IOrg>();
                                    string firm = string.Format("{0} {1}", runner.Ctx.FirmEDRPOU, runner.Ctx.FirmName);
                                    // The first matching row of the event-type table supplies the
                                    // display name for the item whose settings are still in their
                                    // initial state.
                                    string logName = _LogEnumTable.Select(string.Format("CODE = '{0}'", item.LogEnumName))[0]["NAME"].ToString();
                                    throw new InvalidOperationException(string.Format(ZvitSharedResource.SettingsAreInvalid, firm, logName));
                                }
                            }
                        
                    } // if (!kvp.Value.Runner.IsWorking)
                }
               

                // The original handlers are saved in dictionary enumeration order, once per idle
                // runner. The finally block restores them by index j, applying the same IsWorking
                // filter to the same dictionary. That pairing depends on the dictionary not
                // changing in between, and the lock held for the whole method provides this.
                List<Callbacks.QueryAllRequiredCertDelegate> prevQueryAllRequiredHandler = new List<Callbacks.QueryAllRequiredCertDelegate>();
                List<Callbacks.QueryAdditionalKeyWithCert> prevQueryAdditionalHandler = new List<Callbacks.QueryAdditionalKeyWithCert>();
                List<Callbacks.SelectFewCertsDelegate> prevSelectFewCertsHandler = new List<Callbacks.SelectFewCertsDelegate>();

                try
                {
                    CaptureMessages();

                    // One lock object serializes every collector callback below. They may be
                    // invoked concurrently and all of them write into the shared ret dictionary.
                    object sync = new object();

                    Dictionary<BasicOrgInfo, ProposedCertList> ret = new Dictionary<BasicOrgInfo, ProposedCertList>();

                    foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                    {
                        if (!keyValue.Value.Runner.IsWorking)
                        {
                            prevQueryAllRequiredHandler.Add(keyValue.Value.Runner.Ctx.QueryAllRequiredCertHandler);
                            prevQueryAdditionalHandler.Add(keyValue.Value.Runner.Ctx.QueryAdditionalKeysWithCertHandler);
                            prevSelectFewCertsHandler.Add(keyValue.Value.Runner.Ctx.SelectFewCertsHandler);

                            // The organization key under which all certificates collected for this
                            // runner are grouped in ret.
                            var key = new BasicOrgInfo()
                            {
                                Code = keyValue.Value.Runner.Ctx.FirmCode,
                                EDRPOU = keyValue.Value.Runner.Ctx.FirmEDRPOU,
                                DEPT = keyValue.Value.Runner.Ctx.FirmDept,
                                Name = keyValue.Value.Runner.Ctx.FirmName
                            };

                            // The context is captured so each callback builds its SkLoader for its
                            // own organization rather than for the loop variable's current value.
                            var freeCtx = keyValue.Value.Runner.Ctx;

                            // The collector uses PreloadKeys, and uses local key storage only when
                            // ApStoreKeys is set. It loads all keys for the needs and appends the
                            // preloaded certificates and saved serials to this organization's
                            // list. It returns true so the runner continues as though the keys
                            // were available.
                            keyValue.Value.Runner.Ctx.QueryAllRequiredCertHandler
                                = new Callbacks.QueryAllRequiredCertDelegate((certNeeds, lastSignsInCmpl) =>
                                {
                                    lock (sync)
                                    {
                                        bool preloadLocal = ObjHelper.GetGlobalConfig.ApStoreKeys;
                                        var skLoader = new SkLoader(freeCtx, preloadLocal ? ConfigNew.KeyStorage : null);
                                        skLoader.LookForLocalKeys = preloadLocal;
                                        skLoader.PreloadKeys = true;
                                        skLoader.LoadAllAvailable(certNeeds, lastSignsInCmpl);

                                        ProposedCertList lst;
                                        if (!ret.TryGetValue(key, out lst))
                                        {
                                            lst = new ProposedCertList();
                                            ret.Add(key, lst);
                                        }
                                        foreach (var cert in skLoader.PreloadedCerts)
                                            lst.Add(cert);

                                        lst.SavedCertSerials.AddRange(skLoader.PreloadedCerts.SavedCertSerials);
                                    }
                                    return true;
                                });

                            // Runs GetSk without throwing on failure and records every offered
                            // certificate row, not just the preloaded ones, plus the serials
                            // already saved locally.
                            keyValue.Value.Runner.Ctx.SelectFewCertsHandler
                                = new Callbacks.SelectFewCertsDelegate((certif, enciptherCerts) =>
                                {
                                    lock (sync)
                                    {
                                        bool preloadLocal = ObjHelper.GetGlobalConfig.ApStoreKeys;
                                        var skLoader = new SkLoader(freeCtx, preloadLocal ? ConfigNew.KeyStorage : null);
                                        skLoader.LookForLocalKeys = preloadLocal;
                                        skLoader.PreloadKeys = true;
                                        skLoader.GetSk(certif, false);

                                        ProposedCertList lst;
                                        if (!ret.TryGetValue(key, out lst))
                                        {
                                            lst = new ProposedCertList();
                                            ret.Add(key, lst);
                                        }
                                        foreach (var cert in certif)
                                            lst.Add(cert);

                                        lst.SavedCertSerials.AddRange(skLoader.PreloadedCerts.SavedCertSerials);
                                    }
                                    return true;
                                });

                            // Records the offered certificates in the same way, but returns null,
                            // so no key is handed back during the dry run.
                            keyValue.Value.Runner.Ctx.QueryAdditionalKeysWithCertHandler
                                = new Callbacks.QueryAdditionalKeyWithCert((certif, signstate) =>
                                {
                                    lock (sync)
                                    {
                                        bool preloadLocal = ObjHelper.GetGlobalConfig.ApStoreKeys;
                                        var skLoader = new SkLoader(freeCtx, preloadLocal ? ConfigNew.KeyStorage : null);
                                        skLoader.LookForLocalKeys = preloadLocal;
                                        skLoader.PreloadKeys = true;
                                        skLoader.GetSk(certif, false);

                                        ProposedCertList lst;
                                        if (!ret.TryGetValue(key, out lst))
                                        {
                                            lst = new ProposedCertList();
                                            ret.Add(key, lst);
                                        }
                                        foreach (var cert in certif)
                                            lst.Add(cert);

                                        lst.SavedCertSerials.AddRange(skLoader.PreloadedCerts.SavedCertSerials);
                                    }
                                    return null;
                                });

                            // A single certificate row is copied into a temporary table because
                            // GetSk works on tables. The row itself is then added to the
                            // organization's list.
                            keyValue.Value.Runner.Ctx.DeclareCertNeedHandler
                                = new Callbacks.DeclareCertNeed((cert) =>
                                {
                                    lock (sync)
                                    {
                                        bool preloadLocal = ObjHelper.GetGlobalConfig.ApStoreKeys;
                                        var skLoader = new SkLoader(freeCtx, preloadLocal ? ConfigNew.KeyStorage : null);
                                        skLoader.LookForLocalKeys = preloadLocal;
                                        skLoader.PreloadKeys = true;

                                        var tmpTable = new ZvitData.CertDS.CERTIFDataTable();
                                        tmpTable.ImportRow(cert);

                                        skLoader.GetSk(tmpTable, false);

                                        ProposedCertList lst;
                                        if (!ret.TryGetValue(key, out lst))
                                        {
                                            lst = new ProposedCertList();
                                            ret.Add(key, lst);
                                        }
                                        lst.Add(cert);

                                        lst.SavedCertSerials.AddRange(skLoader.PreloadedCerts.SavedCertSerials);
                                    }
                                });

                        } // if (!keyValue.Value.Runner.IsWorking)
                    }

                    // FormattedException messages from each organization are collected and thrown
                    // together once all runners have been tried. Any other exception leaves the
                    // method at once, and the finally block restores the handlers.
                    StringBuilder strMsgHelper = new StringBuilder();
                    foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                    {
                        if (!keyValue.Value.Runner.IsWorking)
                        {
                            try
                            {
                                // A runner with nothing scheduled that also does not receive mail
                                // is treated as misconfigured.
                                if (keyValue.Value.Runner.AutoItemProcList.RunProcEnumList.Count == 0 && !keyValue.Value.Runner.AllowReceiveMail)
                                {
                                    throw new FormattedException("Automatic processing runner for organization {0} {1} has an empty planned for running processors list.", keyValue.Value.Runner.Ctx.FirmEDRPOU, keyValue.Value.Runner.Ctx.FirmName);                                    
                                }

                                // A false PreStart is accepted when the runner stopped at a key
                                // query, which is the point where the collectors have gathered
                                // what it needs. Any other false result raises a plain
                                // InvalidOperationException, which this catch does not handle.
                                if (!keyValue.Value.Runner.PreStart(false) && !keyValue.Value.Runner.StoppedAtKeyQuery)
                                {
                                    throw new InvalidOperationException();
                                }
                            }
                            catch (FormattedException exc)
                            {
                                strMsgHelper.AppendLine(exc.Message);                                
                                continue;
                            }

                        } // if (!keyValue.Value.Runner.IsWorking)
                    }

                    if (strMsgHelper.Length > 0)
                    {
                        throw new FormattedException(strMsgHelper.ToString());
                    }

                    return ret;
                }
                finally
                {
                    // Uninstalls the message capture before the handlers are restored, on both
                    // success and failure.
                    MsgBox.WriteLogMessageHandler = null;

                    int j = 0;
                    foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                    {
                        if (!keyValue.Value.Runner.IsWorking)
                        {
                            keyValue.Value.Runner.Ctx.QueryAllRequiredCertHandler = prevQueryAllRequiredHandler[j];
                            keyValue.Value.Runner.Ctx.SelectFewCertsHandler = prevSelectFewCertsHandler[j];
                            keyValue.Value.Runner.Ctx.QueryAdditionalKeysWithCertHandler = prevQueryAdditionalHandler[j];

                            j++;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Starts every idle runner in three passes under the lock. First it validates the item
        /// settings and, for non-local processing, reloads the application settings. Next it calls
        /// PreStart(true), and finally it calls StartReceive. Any failure returns false and leaves
        /// the reason in _StartProtocol. On success it marks the state Work, records the initiator,
        /// persists the configuration, extends blockings and journals the start.
        /// </summary>
        public bool Start(OperationInitiator userInfo)
        {
            try
            {
                // The operation time is stamped in UTC before any validation, so it is set even
                // when the start fails.
                userInfo.OperTime = DateTime.UtcNow;
                CaptureMessages();

                lock (_AutomaticProcessors)
                {                   
                    foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                    {
                        ZvitShared.AutomaticProcessing.AutoProcRunner runner = keyValue.Value.Runner;
                        if (!runner.IsWorking)
                        {
                            foreach (IAutoProcItem item in runner.AutoItemProcList.RunAutoProcList)
                            {
                                if (item.Settings.IsInInitialState)
                                {
                                    string firm = runner.Ctx.FirmEDRPOU + " " + runner.Ctx.FirmName;
                                    string logName = _LogEnumTable.Select(string.Format("CODE = '{0}'", item.LogEnumName))[0]["NAME"].ToString();
                                    _StartProtocol = string.Format(ZvitSharedResource.SettingsAreInvalid, firm, logName);
                                    return false;
                                }

                                // Application settings are reloaded only for non-local processing.
                                // A failure returns false with the settings-invalid message
                                // followed by the exception text.
                                if (!Ctx.IsLocalAutoProc)
                                {
                                    try
                                    {
                                        item.Settings.LoadAppSettings(true);
                                    }
                                    catch (Exception exc)
                                    {
                                        string firm = runner.Ctx.FirmEDRPOU + " " + runner.Ctx.FirmName;
                                        string logName = _LogEnumTable.Select(string.Format("CODE = '{0}'", item.LogEnumName))[0]["NAME"].ToString();
                                        _StartProtocol = string.Format(ZvitSharedResource.SettingsAreInvalid, firm, logName) + Environment.NewLine;
                                        _StartProtocol += exc.Message;
                                        return false;
                                    }
                                }
                            }
                        } // if(!runner.IsWorking)
                    }                                        

                    // Organizations whose PreStart throws MissingSignCertificateException do not
                    // abort the start. The error is logged and saved as an autoproc error event,
                    // and the third pass counts them among the started runners without calling
                    // StartReceive.
                    List<long> failedByMissingCert = new List<long>();
                    foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                    {
                        if (!keyValue.Value.Runner.IsWorking)
                        {
                            if (keyValue.Value.Runner.AutoItemProcList.RunProcEnumList.Count == 0 && !keyValue.Value.Runner.AllowReceiveMail)
                            {
                                // This exception is not caught inside Start; it passes through the
                                // finally block to the caller.
                                throw new FormattedException("Automatic processing runner for organization {0} {1} has an empty planned for running processors list.", keyValue.Value.Runner.Ctx.FirmEDRPOU, keyValue.Value.Runner.Ctx.FirmName);                                
                            }
                            try
                            {
                                if (!keyValue.Value.Runner.PreStart(true))
                                {
                                    return false;
                                }
                            }
                            catch (MissingSignCertificateException missingSignExc)
                            {
                                failedByMissingCert.Add(keyValue.Key);
                                Logger.LogError("MissingSignCertificateException", missingSignExc.Message);
                                ObjHelper.GetJournalEvents.SaveUserEvent(missingSignExc.FirmCode, missingSignExc.IdUser, LogEnum.Autoproc_Error, null, missingSignExc.Message, null, null, null, null, Environment.MachineName);
                            }
                            catch (Exception exc)
                            {
                                _StartProtocol += exc.Message;
                                return false;
                            }
                        }
                    }
                    

                    // Splits the configured thread budget evenly across all processors using
                    // integer division, with a minimum of 1. For example, 10 threads across 3
                    // processors gives 3 each, and 10 threads across 20 processors gives 0, which
                    // is raised to 1.
                    if(ConfigNew.MaxAllowedThreadCount > 0)
                    {
                        Ctx.MaxAllowedTheadCountPerTaskProcessor = Math.Max(ConfigNew.MaxAllowedThreadCount / _AutomaticProcessors.Count,1);
                    }

                    List<ZvitShared.AutomaticProcessing.AutoProcRunner> startedRunners = new List<ZvitShared.AutomaticProcessing.AutoProcRunner>();
                    List<ZvitShared.AutomaticProcessing.AutoProcRunner> newRunners = new List<ZvitShared.AutomaticProcessing.AutoProcRunner>();

                    foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                    {
                        ZvitShared.AutomaticProcessing.AutoProcRunner runner = keyValue.Value.Runner;

                        // Runners that were already working, or that failed only for a missing
                        // signing certificate, are listed as started without being started again.
                        if (runner.IsWorking || failedByMissingCert.Contains(keyValue.Key))
                        {
                            startedRunners.Add(runner);
                        }
                        else
                        {
                            foreach (IAutoProcItem item in runner.AutoItemProcList.RunAutoProcList)
                            {
                                if (item.Settings.IsInInitialState)
                                {
                                    string firm = runner.Ctx.FirmEDRPOU + " " + runner.Ctx.FirmName;
                                    string logName = _LogEnumTable.Select(string.Format("CODE = '{0}'", item.LogEnumName))[0]["NAME"].ToString();
                                    _StartProtocol = string.Format(ZvitSharedResource.SettingsAreInvalid, firm, logName);
                                    return false;
                                }
                            }

                            // If one runner fails to start receiving, the runners started earlier
                            // in this call that are working are stopped. Runners that were already
                            // working before Start are left alone, and Start returns false.
                            if (!runner.StartReceive(runner.Interval))
                            {
                                foreach (ZvitShared.AutomaticProcessing.AutoProcRunner startedItem in newRunners.Where(startedItem => startedItem.IsWorking))
                                {
                                    startedItem.StopReceive();
                                }

                                return false;
                            }

                            newRunners.Add(runner);
                            startedRunners.Add(runner);
                        }
                    }

                    // The shared list of organizations under automatic processing is replaced with
                    // the firm codes of every started runner.
                    Ctx.AutoProcOrgs = startedRunners.Select(runner => runner.Ctx.FirmCode).ToList();

                    _State = AutoProcState.Work;
                    _OperationInitiator = userInfo;
                    _OperationInitiator.State = _State;
                    // This must come after _State becomes Work, because
                    // GetAllRunnedTasksConfiguration returns null in any other state.
                    WritePermanentConfig();

                    ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ExtendBlockings();

                    if (ConfigNew.WriteFileJournal)
                    {
                        WriteMessageStarted(userInfo.UserId);
                    }

                    ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.Autoproc_Event, "Запуск", userInfo.UserId, Environment.MachineName);

                    return true;
                }
            }
            finally
            {
                // Removes the message capture on every exit path, including early returns and
                // exceptions.
                MsgBox.WriteLogMessageHandler = null;
            }
        }
        public void Stop(OperationInitiator userInfo)
        {
            // The plain stop also deletes the persisted configuration, so nothing is resumed after
            // a restart.
            Stop(userInfo, true);
        }

        /// <summary>
        /// Зупинка роботи автоматичної обробки
        /// </summary>
        public void Stop(OperationInitiator userInfo, bool dropPermanentConfig)
        {
            // Stopping an already stopped service throws. That check runs outside the lock, and
            // the check repeated inside the lock returns quietly if another Stop finished in
            // between.
            if (State == AutoProcState.Stopped)
            {
              throw new StateChangeForbiddenException(ZvitSharedResource.UnavaiabeOperationAlreadyStopped, AutoProcState.Stopped);              
            }

            lock (_AutomaticProcessors)
            {
                if(State == AutoProcState.Stopped) // Secondary check that prepared states have not changed.
                {
                    return;
                }

                // Every runner is told to stop before any of them is waited on, and only runners
                // that are still working get StopReceive.
                foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                {
                    keyValue.Value.Runner.SetStop(true);
                }
                foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                {
                    if (keyValue.Value.Runner.IsWorking)
                    {
                        keyValue.Value.Runner.StopReceive();
                    }
                }

                // Waits for the runners to finish for up to 500 rounds. Each round sleeps 600 ms
                // for every runner that is still working. With one runner that never stops this
                // adds up to about 300 seconds, and then the stop continues anyway.
                for (int i = 0; i < 500; i++)
                {
                    bool no_work = true;
                    foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                    {
                        if (keyValue.Value.Runner.IsWorking)
                        {
                            Thread.Sleep(600);
                            no_work = false;
                        }
                    }
                    if (no_work)
                    {
                        break;
                    }
                }

                // The shared service pool is closed only after the wait, whatever the runners'
                // state.
                ZvitShared.Mechanics.AutomaticProcessing.Services.ZServicePool.GlobalInstance.ClosePool();

                _State = AutoProcState.Stopped;

                if (ConfigNew.WriteFileJournal)
                {
                    WriteMessageStopped(userInfo.UserId);
                }

                ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.Autoproc_Event, "Зупинка", userInfo.UserId, Environment.MachineName);

                _ConfigHash = null;

                // The initiator is replaced only if one was recorded earlier, so stopping after no
                // successful start leaves it null.
                if (_OperationInitiator != null)
                {                                                                                          
                    _OperationInitiator = userInfo;
                    _OperationInitiator.State = _State;                    
                }
            }

            // Runs after the lock is released. PrepareToRestart passes false so that the blob
            // remains for StartFromPermanentConfig.
            if (dropPermanentConfig)
            {
                DropPermanentConfig();
            }
        }

        /// <summary>
        /// Зупинка роботи задачі для конкретної організації.
        /// </summary>
        /// <param name="idOrg"></param>
        public void StopCurrent(long idOrg, OperationInitiator userInfo)
        {
            // Stops receiving for a single organization and removes its processor without waiting
            // for it to finish. The overall state becomes Stopped only when no processors remain,
            // and nothing happens if the service is already stopped.
            lock (_AutomaticProcessors)
            {
                if (State == AutoProcState.Stopped)
                {
                    return;
                }

                OrgTasksProcessor processor;
                if (_AutomaticProcessors.TryGetValue(idOrg, out processor))
                {
                    if (processor.Runner.IsWorking)
                    {
                        processor.Runner.StopCurrentReceive();
                    }
                }
                ClearForOrg(idOrg);
                if(_AutomaticProcessors.Count == 0)
                {
                    _State = AutoProcState.Stopped;
                }
                if (_OperationInitiator != null)
                {                    
                    _OperationInitiator = userInfo;
                    _OperationInitiator.State = _State;
                }
            }
        }

        /// <summary>
        /// Writes the start entry to the file journal: the user's name, then each organization as
        /// EDRPOU or EDRPOU/Dept with its name, then the display name of every scheduled processor
        /// type. Nothing is written when the user id is not found, and processor types missing from
        /// the event-type table are left out.
        /// </summary>
        private void WriteMessageStarted(long idUser)
        {
            ZvitData.UsersDS.UserDataTable users = ObjHelper.GetUser.GetUserData((int)idUser);
            if (users.Count > 0)
            {
                string userInfo = users[0]["NAME"].ToString() + " " + users[0]["FIO"].ToString();
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat(ZvitSharedResource.APStarted, userInfo);
                sb.AppendLine();

                foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                {
                    sb.AppendFormat(ZvitSharedResource.APStartedOrgItem,
                        string.IsNullOrEmpty(keyValue.Value.Runner.Ctx.FirmDept) ? keyValue.Value.Runner.Ctx.FirmEDRPOU : keyValue.Value.Runner.Ctx.FirmEDRPOU + "/" + keyValue.Value.Runner.Ctx.FirmDept,
                        keyValue.Value.Runner.Ctx.FirmName);
                    sb.AppendLine();

                    foreach (LogEnum e in keyValue.Value.Runner.AutoItemProcList.RunProcEnumList)
                    {
                        System.Data.DataRow[] rows = _LogEnumTable.Select(string.Format("CODE='{0}'", e.ToString()));
                        if (rows.Length > 0)
                        {
                            sb.AppendFormat(ZvitSharedResource.APStartedProcItem, rows[0]["NAME"]);
                            sb.AppendLine();
                        }
                    }
                }

                WriteJournalLog(sb.ToString());
            }
        }

        /// <summary>
        /// Writes the stop entry with the user's name, and only when the user exists.
        /// </summary>
        private void WriteMessageStopped(long idUser)
        {
            ZvitData.UsersDS.UserDataTable users = ObjHelper.GetUser.GetUserData((int)idUser);
            if (users.Count > 0)
            {
                string userInfo = users[0]["NAME"].ToString() + " " + users[0]["FIO"].ToString();
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat(ZvitSharedResource.APStopped, userInfo);
                sb.AppendLine();

                WriteJournalLog(sb.ToString());
            }
        }

        /// <summary>
        /// Appends one timestamped line to APService.log in the LOG folder under application data,
        /// creating the folder when needed. Every failure is swallowed, so journaling cannot
        /// interrupt a start or stop.
        /// </summary>
        private void WriteJournalLog(string message)
        {
            try
            {
                string dirPath = Path.Combine(DataFolders.AppData, "LOG");
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                using (FileStream logFile = new FileStream(Path.Combine(dirPath, @"APService.log"), FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter logWriter = new StreamWriter(logFile))
                    {
                        // The timestamp uses local time in day.month.year format, unlike the UTC
                        // times used elsewhere.
                        logWriter.WriteLine(string.Format("{0} {1}",  DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), message));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the running configuration, with the current initiator as Starter, so a restarted
        /// service can resume. It is serialized with BinaryFormatter, LZMA-packed and written to
        /// permconf.blob under the config folder of application data. Errors while creating the
        /// folder or writing the file go to the perm-conf log, while serialization or packing
        /// errors propagate to Start.
        /// </summary>
        private void WritePermanentConfig()
        {
            AutoProcStartParamsList configs = GetAllRunnedTasksConfiguration();
            configs.Starter = _OperationInitiator;

            var formatter = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                formatter.Serialize(ms, configs);

                byte[] lzmaPack;
                ZvitInterface.UniCrypt.ZipPacker.PackXmlLZMA(ms.ToArray(), out lzmaPack);

                try
                {
                    if (!System.IO.Directory.Exists(Path.Combine(DataFolders.AppData, "config")))
                        System.IO.Directory.CreateDirectory(Path.Combine(DataFolders.AppData, "config"));

                    File.WriteAllBytes(Path.Combine(Path.Combine(DataFolders.AppData, "config"),"permconf.blob"), lzmaPack);
                }
                catch(Exception exc)
                {
                    WriteToPermConfLog(@"#WritePermanentConfig: " + exc.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes permconf.blob if it exists; a failed delete is only logged.
        /// </summary>
        private void DropPermanentConfig()
        {
            var permConfPath = Path.Combine(Path.Combine(DataFolders.AppData, "config"), "permconf.blob");

            if (File.Exists(permConfPath))
            {
                try
                {
                    File.Delete(permConfPath);
                }
                catch (Exception exc)
                {
                    WriteToPermConfLog("#DropPermanentConfig: " + exc.ToString());
                }
            }
        }

        /// <summary>
        /// Reverses WritePermanentConfig. It reads and unpacks the blob, deserializes the parameter
        /// list, applies it with Configure and calls Start with the stored initiator. If Start
        /// returns false, its protocol becomes an exception. Every exception is written to the
        /// perm-conf log and none reaches the caller.
        /// </summary>
        public void StartFromPermanentConfig()
        {
            try
            {
                var permConfPath = Path.Combine(Path.Combine(DataFolders.AppData, "config"), "permconf.blob");

                Logger.LogTrace("StartFromPermanentConfig", "permConfPath = " + permConfPath);

                if (File.Exists(permConfPath))
                {
                    var formatter = new BinaryFormatter();
                    byte[] unpackedConf;

                    ZvitInterface.UniCrypt.ZipPacker.UnpackXmlLZMA(File.ReadAllBytes(permConfPath), out unpackedConf);

                    using (MemoryStream ms = new MemoryStream(unpackedConf))
                    {
                        var configs = formatter.Deserialize(ms) as AutoProcStartParamsList;
                        // Configure receives a new AutoProcStartParamsList built from the
                        // deserialized one; Starter is then read from the deserialized list.
                        Configure(new AutoProcStartParamsList(configs));

                        OperationInitiator userInfo = configs.Starter;
                        if (userInfo == null)
                        {
                            userInfo = new OperationInitiator();
                            userInfo.UserId = configs.Starter.UserId;
                            userInfo.OperTime = DateTime.UtcNow;
                            userInfo.UserName = "Перезапуск служби";
                            userInfo.MachineName = Environment.MachineName;
                        }

                        if(!Start(userInfo))
                        {
                            throw new System.Exception(_StartProtocol);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                WriteToPermConfLog("#StartFromPermanentConfig: " + exc.ToString());
            }
        }

        /// <summary>
        /// Appends a separator line, the local time and the message to perm-conf.log in UTF-8. Any
        /// failure, including a missing LOG folder, is swallowed.
        /// </summary>
        private void WriteToPermConfLog(string message)
        {
            try
            {
                using (FileStream logFile = new FileStream(Path.Combine(Path.Combine(DataFolders.AppData, "LOG"), "perm-conf.log"), FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter logWriter = new StreamWriter(logFile, Encoding.UTF8))
                    {
                        logWriter.WriteLine("=====================================");
                        logWriter.WriteLine(DateTime.Now);
                        logWriter.Write(message);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        ///  Визиває протокол запуску останьої операції запуску
        ///  
        /// </summary>
        public string GetLastStartProtocol()
        {
            // Null after PreStart begins and before any capture; otherwise it holds the text from
            // the most recent PreStart or Start on any instance.
            return _StartProtocol;
        }

        /// <summary>
        /// Повертає інформацію про ініціатора операції
        /// з початкового запуску процесів
        /// </summary>
        /// <returns></returns>
        public OperationInitiator GetOperationInitiator()
        {
            // The same static instance is changed in place by Start, Stop, StopCurrent,
            // GetStateComplex and PrepareToRestart.
            return _OperationInitiator;
        }

        /// <summary>
        /// Повертає коди організацій для яких запущено
        /// ростоту автоматичної обробки
        /// </summary>
        public List<long> GetConfiguredOrgs()
        {
            // Ids are copied under the lock, so the returned list does not change when processors
            // are added or removed later.
            List<long> ret = new List<long>();
            lock (_AutomaticProcessors)
            {
                foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                {
                    ret.Add(keyValue.Key);
                }
            }
            return ret;
        }

        public List<(long idOrg, bool isStarted)> GetConfiguredOrgsWithState()
        {
            var ret = new List<(long idOrg, bool isStarted)>();
            lock (_AutomaticProcessors)
            {
                // Each tuple pairs an organization id with whether its runner was working at the
                // moment of the call.
                ret.AddRange(_AutomaticProcessors.Select(kvp => (kvp.Key, kvp.Value.Runner.IsWorking)));
            }

            return ret;

        }

        /// <summary>
        /// Reports state for one organization. As a side effect it refreshes idUser in the
        /// active-user map and sets NextStart on the shared initiator. NextStart is the processor's
        /// next start only when the organization is configured and the service is in Work,
        /// otherwise null. The returned State reflects this organization's runner, not the global
        /// _State.
        /// </summary>
        public AutoProcStateComplex GetStateComplex(long idOrg, int idUser, int initiatorActiveInterval)
        {
            lock (_AutomaticProcessors)
            {
                int countActive = GetActiveUsersCount(idUser, initiatorActiveInterval);

                OrgTasksProcessor processor;
                _AutomaticProcessors.TryGetValue(idOrg, out processor);

                if (_OperationInitiator != null)
                {
                    _OperationInitiator.NextStart = (processor != null && _State == AutoProcState.Work) ? processor.Runner.NextStart : null;
                }

                AutoProcStateComplex retValue =
                    new AutoProcStateComplex()
                    {
                        SubscriptionStates = processor != null ? processor.StateEvtSubscriber : null,
                        LastOperationInitiator = _OperationInitiator,
                        State = ((processor != null && processor.Runner.IsWorking) ? AutoProcState.Work : AutoProcState.Stopped)
                    };

                return retValue;
            }
        }

        /// <summary>
        /// Stamps runId with the current UTC time, then counts entries last seen less than
        /// intervalMinutes ago, including the caller. For example, with an interval of 5 and
        /// entries at 0, 3 and 7 minutes ago, the result is 2. An interval of 0 or less always
        /// gives 0, because no difference is below it.
        /// </summary>
        public int GetActiveUsersCount(int runId, int intervalMinutes)
        {
            lock (_AutomaticProcessors)
            {
                _ActiveUsers[runId] = DateTime.UtcNow;
                DateTime now = DateTime.UtcNow;
                int retValue = 0;
                foreach (var kvp in _ActiveUsers)
                {
                    if ((now - kvp.Value).TotalMinutes < intervalMinutes)
                    {
                        retValue++;
                    }
                }

                return retValue;
            }
        }

        /// <summary>
        /// Parses each LocalPaths node's type attribute as a LocalPathType, ignoring case; a name
        /// that does not parse throws. For each requested type the first matching node's val wins,
        /// and requested types with no node are absent from the result.
        /// </summary>
        public Dictionary<LocalPathType, string> GetPaths(List<LocalPathType> types)
        {
            var dictRet = new Dictionary<LocalPathType, string>();
            foreach (XmlNode node in ConfigNew.LocalPaths)
            {
                LocalPathType cur_type = (LocalPathType)Enum.Parse(typeof(LocalPathType), node.Attributes["type"].Value.ToString(), true);
                if (!dictRet.ContainsKey(cur_type) && types.Contains(cur_type))
                    dictRet.Add(cur_type, node.Attributes["val"].Value);
            }         
            return dictRet;
        }

        /// <summary>
        /// Checks only the first node of the given type; false when no node has that type.
        /// </summary>
        public bool CheckServerPathExists(LocalPathType pathType)
        {
            foreach (XmlNode node in ConfigNew.LocalPaths)
            {
                LocalPathType cur_type = (LocalPathType)Enum.Parse(typeof(LocalPathType), node.Attributes["type"].Value.ToString(), true);
                if(cur_type == pathType)
                    return System.IO.Directory.Exists(node.Attributes["val"].Value);
            }
            return false;
        }

        /// <summary>
        /// Tests every node of the type by creating a random file that is deleted when the handle
        /// closes. Any failure returns false. The result is true when all tested nodes passed, and
        /// also when no node has the type.
        /// </summary>
        public bool CheckServerPathWriteAccess(LocalPathType pathType)
        {
            foreach (XmlNode node in ConfigNew.LocalPaths)
            {
                LocalPathType cur_type = (LocalPathType)Enum.Parse(typeof(LocalPathType), node.Attributes["type"].Value.ToString(), true);
                if (cur_type == pathType)
                {
                    try
                    {                        
                        using (File.Create(Path.Combine(node.Attributes["val"].Value, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                        { }
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Opens an upload target under the first Import path, in a subfolder named EDRPOU or
        /// EDRPOU-Dept. It checks that the subfolder stays inside the import root, creates it if
        /// needed and picks a file name that is not yet taken. The new stream is registered and its
        /// Guid is returned for WriteBufferToTempFile and FileClose.
        /// </summary>
        public Guid CreateServerPath(string fileName, string EDRPOU, string Dept)
        {
            // Only the last path segment of the client's name is kept, so directory parts in
            // fileName cannot choose the folder.
            string fName = Path.GetFileName(fileName);

            string strRootCur = null;
            foreach (XmlNode node in ConfigNew.LocalPaths)
            {
                LocalPathType cur_type = (LocalPathType)Enum.Parse(typeof(LocalPathType), node.Attributes["type"].Value.ToString(), true);
                if (cur_type == LocalPathType.Import)
                {
                    strRootCur = node.Attributes["val"].Value;
                    break;
                }
            }
            if (strRootCur == null) throw new FormatException("Import directory path has not been set in the server configuration");

            string importRoot = strRootCur;
            if (string.IsNullOrEmpty(Dept))
            {
                strRootCur = Path.Combine(strRootCur, EDRPOU);
            }
            else
            {
                strRootCur = Path.Combine(strRootCur, EDRPOU + "-" + Dept);
            }
            // EDRPOU and Dept come from the caller and could contain separators or ".." segments,
            // so the combined folder is checked to resolve inside the import root.
            if (!IsInsideFolder(importRoot, strRootCur))
            {
                throw new ArgumentException("Organization folder name must stay within the import directory");
            }
            int i = 1;
            if (!System.IO.Directory.Exists(strRootCur))
            {
                System.IO.Directory.CreateDirectory(strRootCur);
            }

            string pathCur = Path.Combine(strRootCur, fName);
            // Adds an increasing counter before the extension until the name is free. For example,
            // with report.xml taken it tries report_1.xml, then report_2.xml.
            while (File.Exists(pathCur))
            {
                pathCur = Path.Combine(strRootCur, Path.GetFileNameWithoutExtension(fName) + "_" + i.ToString() + Path.GetExtension(fName));
                i++;
            }
            // CreateNew throws if a file with the chosen name appears between the existence check
            // and this call.
            return AddFileStreamServer(new FileStream(pathCur, FileMode.CreateNew, FileAccess.Write));
        }

        /// <summary>
        /// Resolves both paths to full form and gives the base one trailing separator. This keeps a
        /// sibling such as C:\Import2 from matching C:\Import, and the comparison ignores case. An
        /// empty base means the current directory. For example, C:\Import\..\x resolves to C:\x and
        /// fails.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        public LogEnum? GetCurrentRunningProcessor(long idOrg)
        {
            OrgTasksProcessor processor;
            lock (_AutomaticProcessors)
            {
                // The lookup is locked, but the runner state and current processor are read after
                // the lock is released.
                if (!_AutomaticProcessors.TryGetValue(idOrg, out processor))
                    return null;
            }
            if (!processor.Runner.IsWorking)
                return null;
            return processor.Runner.CurrentProcessor;
        }
        public bool ExtendImportBlocking(long idOrg)
        {
            // The import blocking is not extended while the organization's runner is currently
            // importing from the directory. A null current processor does not equal the import
            // value, so the blocking is extended in that case.
            if (GetCurrentRunningProcessor(idOrg) == LogEnum.IMPORT_FROM_DIR)
                return false;

            Blockings.ExtendLifetime(idOrg, Blockings.BlockingKind.Import);
            return true;
        }

        public void ReleaseImportBloking(long idOrg)
        {
            Blockings.ReleaseBlocking(idOrg, Blockings.BlockingKind.Import);
        }

        /// <summary>
        /// Installs secret keys into the contexts. For each idle processor it prunes the stored .sk
        /// files to the allowed serials, or removes them all when saveLocal is false. It rewrites
        /// the cached allowed keys and their passwords, then drops cached keys that are not
        /// allowed. Each supplied key is then cached in its organization's context and, when
        /// saveLocal is set, written along with its password to the passwords file.
        /// </summary>
        public void AddSKeys(List<SendingKey> keys, bool saveLocal, List<string> allowedSerials)
        {
            // Local saving needs a configured key storage path, and the write probe below turns
            // missing rights into a readable error.
            if (saveLocal && string.IsNullOrEmpty(ConfigNew.KeyStorage))
                throw new InvalidOperationException(ZvitSharedResource.SetUpKeyPath);
            
            if(saveLocal)
            {
                try                
                {
                    if (!Directory.Exists(ConfigNew.KeyStorage))
                    {
                        Directory.CreateDirectory(ConfigNew.KeyStorage);
                    }
                    using (File.Create(Path.Combine(ConfigNew.KeyStorage,Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                    { }
                }
                catch
                {
                    throw new FormattedException("Недостатньо прав для запису до каталогу секретних ключів: ({0})", ConfigNew.KeyStorage);
                }
            }

            string skLocalPath = null;
            var skPwds = new Dictionary<string, List<SkLoader.PasswordsFile.Key>>();

            lock (_AutomaticProcessors)
            {
                // Sorts the caller's list in place; BinarySearch below depends on this ordering,
                // and both use the default string comparer.
                allowedSerials.Sort();
                foreach (KeyValuePair<long, OrgTasksProcessor> keyValue in _AutomaticProcessors)
                {
                    if (!keyValue.Value.Runner.IsWorking)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(ConfigNew.KeyStorage))
                            {
                                if (string.IsNullOrEmpty(keyValue.Value.Runner.Ctx.FirmDept))
                                {
                                    skLocalPath = Path.Combine(ConfigNew.KeyStorage, keyValue.Value.Runner.Ctx.FirmEDRPOU);
                                }
                                else
                                {
                                    skLocalPath = Path.Combine(ConfigNew.KeyStorage, keyValue.Value.Runner.Ctx.FirmEDRPOU + "-" + keyValue.Value.Runner.Ctx.FirmDept);
                                }

                                // Pruning applies only when the organization folder already
                                // existed; a folder just created has nothing to prune.
                                bool haveStored = false;
                                if (!Directory.Exists(skLocalPath))
                                {
                                    if(saveLocal)
                                        Directory.CreateDirectory(skLocalPath);
                                }
                                else
                                {
                                    haveStored = true;
                                }

                                if(haveStored)
                                {
                                    /// Deleting stored keys

                                    string[] local = new string[0];
                                    try
                                    {
                                        local = Directory.GetFiles(skLocalPath, @"*.sk");
                                    }
                                    catch { }

                                    foreach (string filePath in local)
                                    {
                                        string fSerial = Path.GetFileNameWithoutExtension(filePath);
                                        // When saveLocal is false every stored .sk file is
                                        // deleted; otherwise only files whose name, the serial, is
                                        // not in the allowed list are deleted.
                                        if (!saveLocal || allowedSerials.BinarySearch(fSerial) < 0)
                                        {
                                            try
                                            {
                                                File.Delete(filePath);
                                            }
                                            catch { }
                                        }
                                    }
                                }

                                /// Add new stored keys
                                if (saveLocal)
                                {
                                    foreach (string serial in allowedSerials)
                                    {
                                        // Only allowed serials that are in this context's cache
                                        // and are known to the certificate store are rewritten to
                                        // disk.
                                        CertSk sk = keyValue.Value.Runner.Ctx.KeysCache.Get(serial);
                                        if (sk == null) continue;

                                        if (ObjHelper.GetCert.GetCertBySerial(serial).Count <= 0)
                                            continue;
                                     
                                        File.WriteAllBytes(Path.Combine(skLocalPath, serial + ".sk"), sk.Sk);

                                        List<SkLoader.PasswordsFile.Key> currOrgPwds = null;
                                        if (!skPwds.TryGetValue(skLocalPath, out currOrgPwds))
                                        {
                                            currOrgPwds = new List<SkLoader.PasswordsFile.Key>();
                                            skPwds.Add(skLocalPath, currOrgPwds);
                                        }

                                        // Splits on both CR and LF and drops empty entries, so a
                                        // CRLF counts as one line break. One line is a key
                                        // password only. Two lines are a token password followed
                                        // by a key password. Any other count adds no password
                                        // entry. For example, "1234\r\nabc" gives token password
                                        // 1234 and key password abc.
                                        int pwdLinesCount = sk.Pwd.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                                        if (pwdLinesCount == 1)
                                            currOrgPwds.Add(new SkLoader.PasswordsFile.Key() { keyIdentifier = sk.Serial, keyPass = sk.Pwd });
                                        else if (pwdLinesCount == 2)
                                        {
                                            var splitted = sk.Pwd.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                            currOrgPwds.Add(new SkLoader.PasswordsFile.Key() { keyIdentifier = sk.Serial, tokenPass = splitted[0], keyPass = splitted[1] });
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        // The cache is pruned even when the storage steps above failed, because
                        // their exceptions are swallowed.
                        keyValue.Value.Runner.Ctx.KeysCache.RemoveKeysNotInList(allowedSerials);
                    } // if (!keyValue.Value.Runner.IsWorking)
                }
            }


            // The supplied keys are handled outside the lock and are looked up by the organization
            // id each key carries.
            foreach (SendingKey key in keys)
            {
                CtxDetached ctx = CtxDetached.GetExistingInstance(key.IdOrg);

                List<SkLoader.PasswordsFile.Key> currOrgPwds = null;
                if (!string.IsNullOrEmpty(ConfigNew.KeyStorage))
                {
                    if (string.IsNullOrEmpty(ctx.FirmDept))
                    {
                        skLocalPath = Path.Combine(ConfigNew.KeyStorage, ctx.FirmEDRPOU);
                    }
                    else
                    {
                        skLocalPath = Path.Combine(ConfigNew.KeyStorage, ctx.FirmEDRPOU + "-" + ctx.FirmDept);
                    }
                    if (saveLocal && !Directory.Exists(skLocalPath))
                    {
                        Directory.CreateDirectory(skLocalPath);
                    }
                    if (!skPwds.TryGetValue(skLocalPath, out currOrgPwds))
                    {
                        currOrgPwds = new List<SkLoader.PasswordsFile.Key>();
                        skPwds.Add(skLocalPath, currOrgPwds);
                    }
                }


                ZvitData.CertDS.CERTIFDataTable certif = ObjHelper.GetCert.GetCertBySerial(key.Serial);
                if (certif.Count > 0)
                {
                    // A serial already present in the cache keeps its existing entry; the new key
                    // material is not cached.
                    if (ctx.KeysCache.Get(key.Serial) == null)
                    {
                        if (key.Token != null)
                        {
                            // Token keys are cached with the token reference, and file keys with
                            // the raw key body.
                            ctx.KeysCache.Put(new CertSk(certif[0], key.Token, key.SkPwd));
                        }
                        else 
                        {
                            ctx.KeysCache.Put(new CertSk(certif[0], key.SkBody, key.SkPwd));
                        }
                    }

                    int pwdLinesCount = key.SkPwd.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                    if (saveLocal && skLocalPath != null)
                    {
                        // Token keys have no file written; only their password entry is kept.
                        if (key.Token == null)
                            File.WriteAllBytes(Path.Combine(skLocalPath, key.Serial + ".sk"), key.SkBody);
                      
                        if(pwdLinesCount == 1)
                            currOrgPwds.Add(new SkLoader.PasswordsFile.Key() { keyIdentifier = key.Serial, keyPass = key.SkPwd });
                        else if(pwdLinesCount == 2)
                        {
                            var splitted = key.SkPwd.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            currOrgPwds.Add(new SkLoader.PasswordsFile.Key() { keyIdentifier = key.Serial, tokenPass = splitted[0], keyPass = splitted[1] });
                        }
                    }
                }
                // The passwords file is saved with everything accumulated so far, including the
                // entries gathered in the first loop.
                if (saveLocal)
                    SkLoader.PasswordsFile.Save(skPwds);
            }
        }

        public void UpdateLocalStoredParams(bool useOCSP_TSP, bool printDocRek)
        {
            CtxDetached.UpdateLocalStoredParams(useOCSP_TSP, printDocRek);
        }

        /// <summary>
        /// Finds a connected token that holds the private key for the certificate by matching its
        /// subject key identifier. Tokens with named keys are asked directly, and other tokens have
        /// their keys listed and compared one by one. It returns the first match, and null when the
        /// certificate cannot be parsed or no token matches.
        /// </summary>
        public UADonglesTokenInfo? FindToken(byte[] certData)
        {
            UAExtCertInfo certInfo = default;
            if (UniCryptWrapper.UCL_Cert_GetExtStructB(certData, ref certInfo) != 0)
            {
                return null;
            }

            UADonglesTokenInfo[] tokensInfo;
            if (UniCryptWrapper.Dongles_EnumTokens(out tokensInfo) == 0 && tokensInfo != null)
            {
                foreach (UADonglesTokenInfo tokenInfo in tokensInfo)
                {
                    UADongleId donglId = UADongleId.FromInfo(tokenInfo);
                    if (tokenInfo.UseNamedKeys())
                    {
                        if (UniCryptWrapper.Dongles_NamedKeyExists(donglId, certInfo.subjectKeyIdentifier))
                        {
                            return tokenInfo;
                        }
                    }
                    else
                    {
                        UADonglesKeyInfo[] keysInfo = null;
                        if(UniCryptWrapper.Dongles_EnumTokenKeys(donglId, ref keysInfo) == 0 && keysInfo != null)
                        {
                            foreach(UADonglesKeyInfo keyInfo in keysInfo)
                            {
                                if(certInfo.subjectKeyIdentifier == keyInfo.keyId)
                                {
                                    return tokenInfo;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// These forward straight to the crypto wrapper and return its integer status code
        /// unchanged.
        /// </summary>
        public int CheckSKMatchCert(byte[] SKBuf, byte[] CertBuf, string Pwd) => UniCryptWrapper.CheckSKMatchCert(SKBuf, CertBuf, Pwd);

        public int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd) => UniCryptWrapper.CheckSKMatchCert(token, CertBuf, pwd);

        public int GetTokenInfo(UADongleId token, out UADonglesTokenInfo tokenInfo) => UniCryptWrapper.Dongles_GetTokenInfo(token, out tokenInfo);

        /// <summary>
        /// Removes the run id from the active-user map, so it no longer counts in
        /// GetActiveUsersCount.
        /// </summary>
        public void OnUserExit(int runId)
        {
            lock (_AutomaticProcessors)
            {
                _ActiveUsers.Remove(runId);
            }
        }

        /// <summary>
        /// Does nothing if a restart is already pending. Otherwise it stops a running service but
        /// keeps permconf.blob, so the configuration can be resumed. It marks the state NeedRestart
        /// and then blocks the caller for 10 seconds.
        /// </summary>
        public void PrepareToRestart()
        {
            if (_State == AutoProcState.NeedRestart)
            {
                return;
            }

            if (_State != AutoProcState.Stopped)
            {
                // Stop runs with an initiator whose user id is -1, so the journal and the shared
                // initiator record no real user.
                Stop(new OperationInitiator { UserId = -1 }, false);
            }
            _State = AutoProcState.NeedRestart;
            if (_OperationInitiator != null)
            {
                _OperationInitiator.State = _State;
            }

            Logger.LogInfo("APServiceControl.PrepareToRestart", @"Отримана команда на закриття монітору універсальної автоматичної обробки");
            Thread.Sleep(10000);
        }
        /// <summary>
        /// Registers an open stream under a new Guid. The type object is the lock for the stream
        /// map, which is separate from the processor lock.
        /// </summary>
        public Guid AddFileStreamServer(FileStream fs)
        {
            lock (typeof(APServiceControl))
            {
                Guid retId = Guid.NewGuid();
                _ServerAccumulatingStreams.Add(retId, fs);
                return retId;
            }
        }
        /// <summary>
        /// Appends the first len bytes of buffer and flushes each chunk at once. An unknown id is
        /// ignored.
        /// </summary>
        public void WriteBufferToTempFile(Guid id, byte[] buffer, int len)
        {
            lock (typeof(APServiceControl))
            {
                FileStream fout;
                if (_ServerAccumulatingStreams.TryGetValue(id, out fout))
                {
                    fout.Write(buffer, 0, len);
                    fout.Flush();
                }
            }
        }
        /// <summary>
        /// Closes the stream for the id; an unknown id is ignored.
        /// </summary>
        public void FileClose(Guid id)
        {
            lock (typeof(APServiceControl))
            {
                FileStream fout;
                if (_ServerAccumulatingStreams.TryGetValue(id, out fout))
                {
                    fout.Close();
                }
            }
        }
        /// <summary>
        /// Static map of open upload streams by id, shared by every instance; entries are added by
        /// AddFileStreamServer.
        /// </summary>
        private static Dictionary<Guid, FileStream> _ServerAccumulatingStreams = new Dictionary<Guid, FileStream>();
    }
}
