/*
 * Checks the counterparty data of primary documents against a central reference book and narrows a
 * document list to the ones allowed to go on. StartPartnerCheckThreads sets some document kinds
 * aside unchecked and groups the rest so that all documents sharing an EDRPOU or INN land in one
 * group. It then runs each non-empty group on its own thread through CheckPartnersThread. Each
 * thread builds a fresh PartnerChecker and calls Check, which empties the group's list and refills
 * it with the surviving documents while writing check flags, rejections and log entries. The
 * partners map and both failure counters are shared across threads and reset at the start of every
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZvitShared.AutomaticProcessing.Processors {
    internal class PartnerChecker {
        /// <summary>
        /// Input for one worker thread: its own group of documents plus the stop callback, EDK flag
        /// and processing item shared by every group.
        /// </summary>
        internal class CheckPartnerThreadParam {
            public ProcStopImmediatelyEventHandler stopImmediately;
            public ZvitInterface.RTFDoc.PrimaryDocInfoList Docs;
            public bool CheckEDK;
            public IAutoProcItem AutoProcItem;
        }

        /// <summary>
        /// Guards the partners dictionary, which all worker threads read and write; the
        /// failure-document counter uses Interlocked instead.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Prefix for rejection log text: {0} is the document name and {1} the period name, both
        /// taken from the document's first main table row.
        /// </summary>
        private const string BASE_TEXT_TEMPLATE = "Документ {0} з періоду {1} ";
        /// <summary>
        /// The _1 reasons are logged when the partner name is treated as actual, the _2 reasons
        /// otherwise; the DPA or CONTR variant is picked by _LogEnumName.
        /// </summary>
        private const string RSN_1_DPA = "не відправлено на реєстрацію в ДПС. Не виправлені розбіжності в даних контрагента в документі і Єдиному довіднку контрагентів";
        private const string RSN_2_DPA = "не відправлено на реєстрацію в ДПС. Неможливо перевірити відповідність контрагента документа даними Єдиного довіднка контрагентів: з'єднання відсутнє";
        private const string RSN_1_CONTR = "не відправлено контрагенту. Не виправлені розбіжності в даних контрагента в документі з даними у Єдиному довіднку контрагентів";
        private const string RSN_2_CONTR = "не відправлено контрагенту. Неможливо перевірити відповідність контрагента документа даним Єдиного довіднка контрагентів: з'єднання відсутнє";

        private ZvitInterface.LogEnum _LogEnumName;
        private IPartnerSettingsProvider _Sett;
        private List<LogDocItem> _Log;
        private ZvitShared.Helpers.Ctx _Ctx;
        /// <summary>
        /// Counts failed documents whose card code is the one first recorded in partners for some
        /// EDRPOU; the final summary subtracts it from partners.Count.
        /// </summary>
        private int faildLoadCert;
        private int faildLoadDoc;
        /// <summary>
        /// Maps each EDRPOU (null stored as empty string) to the code of the first document seen
        /// with it; filled by every worker thread under _lockObject.
        /// </summary>
        private Dictionary<string, long> partners;

        public PartnerChecker(ZvitShared.Helpers.Ctx context, List<LogDocItem> log, ZvitInterface.LogEnum logEnumName, IPartnerSettingsProvider sett) {
            _Log = log;
            _LogEnumName = logEnumName;
            _Sett = sett;
            _Ctx = context;
        }

        /// <summary>
        /// Rewrites primaryDocInfo in place: it is cleared, then refilled only with documents that
        /// pass, so callers read the result from that same list, while the returned SendProto
        /// carries the helper's messages and any rejections made here. If stopHandler returns true
        /// part-way, the method returns at once and the list holds only the documents added so far.
        /// </summary>
        public ZvitInterface.RTFDoc.SendProto Check(ZvitInterface.RTFDoc.PrimaryDocInfoList primaryDocInfo, ProcStopImmediatelyEventHandler stopHandler, bool createAddrBookRec, bool checkEDK, bool allowUnresolvedPartners) {
            //---накладные по которым проверяется инфо о партнере
            Dictionary<long, SendingNaklData> docInfo = new Dictionary<long, SendingNaklData>();
            List<ZvitInterface.PartnerInfo> partnerListChecked = new List<ZvitInterface.PartnerInfo>();
            ZvitInterface.INakl serv = ZvitInterface.ObjHelper.GetNakl;
            Dictionary<long, ZvitInterface.RTFDoc.PrimaryDocInfo> partnerToDocMap = new Dictionary<long, ZvitInterface.RTFDoc.PrimaryDocInfo>();

            foreach (ZvitInterface.RTFDoc.PrimaryDocInfo doc in primaryDocInfo) {
                ZvitInterface.PartnerInfo info = new ZvitInterface.PartnerInfo();
                info.CardCode = doc.Code;
                info.FormCode = doc.FormCode;
                info.DocDate = doc.DocDate;
                info.EDRPOU = doc.Edrpou;
                info.Dept = doc.Dept;
                info.IPN = doc.INN;
                info[ZvitInterface.PartnerField.Name] = doc.DocPtnName;
                info[ZvitInterface.PartnerField.Name] = doc.DocPtnName;
                info[ZvitInterface.PartnerField.ADR_UR] = doc.Address;
                info[ZvitInterface.PartnerField.Phone] = doc.Phone;
                partnerListChecked.Add(info);
                // Dictionary.Add throws on a repeated Code, so each document in the input must
                // have a distinct Code; the main table rows fetched here feed the rejection log
                // text.
                docInfo.Add(doc.Code, new SendingNaklData() {
                    DocInfo = doc,
                    MainTableListSingle = serv.GetMainTableDataList(new List<long>() { doc.Code })
                });

                //Для обновления флагов проверки в разрезе ИД документа
                partnerToDocMap[doc.Code] = doc;
            }

            // The documents are now held in partnerToDocMap, so the list can be emptied and reused
            // as the output.
            primaryDocInfo.Clear();
            ZvitInterface.RTFDoc.SendProto proto = new ZvitInterface.RTFDoc.SendProto();
            // All partners are checked in one helper call; its protocol is added before anything
            // this method appends.
            ZvitShared.Helpers.DocEDKCheckHelper helper = new ZvitShared.Helpers.DocEDKCheckHelper(_Ctx, createAddrBookRec, checkEDK, allowUnresolvedPartners);
            helper.CheckPartner(partnerListChecked);
            proto.AddRange(helper.Proto);

            // The helper was built with the caller's checkEDK, so this override only affects the
            // per-document decision below.
            if (!_Ctx.EDKChecksEnabled) {
                checkEDK = false;
            }

            ZvitInterface.RTFDoc.IRTFs serv2 = ZvitInterface.ObjHelper.GetRTFs;

            foreach (ZvitInterface.PartnerInfo info in partnerListChecked) {
                ZvitInterface.RTFDoc.PrimaryDocInfo doc;
                if (partnerToDocMap.TryGetValue(info.CardCode, out doc)) {
                    // An EDRPOU missing in the document is filled from the check result.
                    if (string.IsNullOrEmpty(doc.Edrpou)) {
                        doc.Edrpou = info.EDRPOU;
                    }

                    // A failed partner keeps its document only as href-only, when the certificate
                    // is OK and the resolved partner has SendDocUrl set; otherwise the document is
                    // left out of the output.
                    if (info.IsFailed) {
                        if (info.CertState == ZvitInterface.PartnerCertState.OK && info.ResolvedPartner != null && info.ResolvedPartner.SendDocUrl) {
                            doc.OnlyHref = true;
                        } else {
                            continue;
                        }
                    }

                    //если не проверяем на ЄДП  или  документ уже зарегистрирован   или  док-т сводный
                    if (!checkEDK || doc.SendStt != ZvitInterface.DocSendStt.NotSent || doc.CheckPartnerResult == ZvitInterface.PartnerCheckDocResult.ResultSucceed || ZvitInterface.NaklFunction.IsExciseForm(doc.FormCode)) {
                        primaryDocInfo.Add(doc);
                    } else {
                        if (stopHandler != null && stopHandler(null)) {
                            return proto;
                        }
                        // False only when the central reference book was updated in this sync and
                        // this partner was not updated; it picks Succeed/Fail/Unknown versus
                        // Warning flags and the _1 versus _2 log text.
                        bool isNamePartnerActual = helper.SyncResult != ZvitInterface.PartnerSyncResult.CentralRefBookUpdated || !info.IsNotUpdated;
                        if (!info.IsMissingCentralRefBookInfo()/*чтобы только по тем, что имеют в ЦПД инфо*/) {
                            if (info.DocCheckResult == ZvitInterface.PartnerCheckDocResult.ResultFail) {
                                // Replacing is allowed when the setting is on and either the name
                                // is actual or sending is not restricted to EDK-checked documents.
                                if (_Sett.ReplacePartnerWithEDKData && (isNamePartnerActual || !_Sett.SendEDKCheckedOnly)) {
                                    //подменить данные локального справочника на данные с ЕДП
                                    helper.UpdateDocument(info, null);
                                    if (isNamePartnerActual) {
                                        ZvitInterface.ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(info.CardCode, info.FormCode, ZvitInterface.PartnerCheckDocResult.ResultSucceed);
                                    } else {
                                        ZvitInterface.ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(info.CardCode, info.FormCode, ZvitInterface.PartnerCheckDocResult.ResultWarning);
                                    }
                                    // Marks the in-memory result as succeeded after the document
                                    // took the EDK data.
                                    info.DocCheckResult = ZvitInterface.PartnerCheckDocResult.ResultSucceed;
                                } else {
                                    if (isNamePartnerActual) {
                                        ZvitInterface.ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(info.CardCode, info.FormCode, ZvitInterface.PartnerCheckDocResult.ResultFail);
                                    } else {
                                        ZvitInterface.ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(info.CardCode, info.FormCode, ZvitInterface.PartnerCheckDocResult.ResultWarning);
                                    }

                                    // The first main table row of this document supplies the name
                                    // and period for the log line, or carries the Fail flag when
                                    // the document is kept.
                                    ZvitInterface.NaklMainTableItem row = docInfo[info.CardCode].MainTableListSingle[0];

                                    //низя обрабатывать такие случаи если на сервере не разрешено использовать данные ЕДП
                                    if (_Sett.SendEDKCheckedOnly) {
                                        // Restricted mode rejects the document with reason code 1;
                                        // CheckPartnersThread uses code 2 for failures it records
                                        // itself.
                                        serv2.AddRejectedDoc(info.CardCode, _Ctx.FirmCode, 1, (int)_LogEnumName, true);

                                        string txt;
                                        if (isNamePartnerActual) {
                                            txt = _LogEnumName == ZvitInterface.LogEnum.AUTO_PROC_DPA ? RSN_1_DPA : RSN_1_CONTR;
                                            _Log.Add(new LogDocItem(string.Format(BASE_TEXT_TEMPLATE, row.DocName, ZvitInterface.PeriodInfo.GetPeriodAnsiName(row.PERDATE, row.PERTYPE)) + txt, info.CardCode, txt));
                                        } else {
                                            txt = _LogEnumName == ZvitInterface.LogEnum.AUTO_PROC_DPA ? RSN_2_DPA : RSN_2_CONTR;
                                            _Log.Add(new LogDocItem(string.Format(BASE_TEXT_TEMPLATE, row.DocName, ZvitInterface.PeriodInfo.GetPeriodAnsiName(row.PERDATE, row.PERTYPE)) + txt, info.CardCode, txt));
                                        }
                                        // Reuses the message just logged so CheckPartnersThread
                                        // can recognise this rejection as already recorded.
                                        proto.Add(new ZvitInterface.RTFDoc.SendMessageProtoItem(info.CardCode) { Message = _Log[_Log.Count - 1].Message, Failed = true });
                                        // Skips the add below, so the rejected document drops out
                                        // of the output.
                                        continue;
                                    } else {
                                        // Without the restriction the document still goes on,
                                        // carrying the Fail result on its row.
                                        row.PartnerCheckDocResultCur = ZvitInterface.PartnerCheckDocResult.ResultFail;
                                    }
                                }
                            } else if (info.DocCheckResult == ZvitInterface.PartnerCheckDocResult.ResultSucceed) {
                                ZvitInterface.ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(info.CardCode, info.FormCode, ZvitInterface.PartnerCheckDocResult.ResultSucceed);
                            }
                        } else { //неудение проверки
                            // Partners with no central reference book info are kept, flagged
                            // Unknown, or Warning when the name is not actual.
                            if (isNamePartnerActual) {
                                ZvitInterface.ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(info.CardCode, info.FormCode, ZvitInterface.PartnerCheckDocResult.Unknown);
                            } else {
                                ZvitInterface.ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(info.CardCode, info.FormCode, ZvitInterface.PartnerCheckDocResult.ResultWarning);
                            }
                        }

                        primaryDocInfo.Add(doc);
                    }
                }
            }
            return proto;
        }

        /// <summary>
        /// Runs on a worker thread; it records its group's EDRPOUs in the shared map, runs a fresh
        /// checker over param.Docs, and afterwards param.Docs holds only the surviving documents.
        /// </summary>
        private void CheckPartnersThread(object o) {
            CheckPartnerThreadParam param = o as CheckPartnerThreadParam;

            foreach (ZvitInterface.RTFDoc.PrimaryDocInfo item in param.Docs) {
                lock (_lockObject) {
                    if (!partners.ContainsKey(item.Edrpou ?? string.Empty)) {
                        partners.Add(item.Edrpou ?? string.Empty, item.Code);
                    }
                }
            }

            List<LogDocItem> logs = new List<LogDocItem>();
            // When a stop is requested before the check, the group is not checked and param.Docs
            // is left as it was.
            if (!param.stopImmediately(param.AutoProcItem)) {
                try {
                    ZvitShared.AutomaticProcessing.Processors.PartnerChecker checker = new ZvitShared.AutomaticProcessing.Processors.PartnerChecker(_Ctx, logs, _LogEnumName, _Sett);
                    // Address book records are created only on the contractor path, and unresolved
                    // partners are allowed only on the DPA path.
                    ZvitInterface.RTFDoc.SendProto proto = checker.Check(param.Docs, param.stopImmediately, (_LogEnumName == ZvitInterface.LogEnum.AUTO_PROC_CONTR), param.CheckEDK, (_LogEnumName == ZvitInterface.LogEnum.AUTO_PROC_DPA));
                    foreach (var itemProto in proto) {
                        if (itemProto.Failed) {
                            // Documents rejected inside Check are already logged and recorded there.
                            if (!logs.Any(l => l.CardCode == itemProto.CardCode && l.Message == itemProto.Message)) {
                                logs.Add(new LogDocItem(itemProto.Message, itemProto.CardCode, itemProto.Message));
                                ZvitInterface.ObjHelper.GetRTFs.AddRejectedDoc(itemProto.CardCode, _Ctx.FirmCode, 2, (int)_LogEnumName, true);
                            }
                            // Counts every failed protocol item, including ones Check already
                            // logged.
                            Interlocked.Increment(ref faildLoadDoc);

                            lock (_lockObject) {
                                // ContainsValue scans all entries, so this check is linear in the
                                // number of distinct EDRPOUs.
                                if (partners.ContainsValue(itemProto.CardCode)) {
                                    faildLoadCert++;
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    // The exception is reported through the processing item, and the log entries
                    // collected before it are still emitted below.
                    param.AutoProcItem.OnSaveLogEvent(param.AutoProcItem, new ZvitInterface.AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Сталася помилка: " + e.ToString()));
                }
            }

            // Log entries are emitted together after the check, so each thread's entries stay
            // together but threads may interleave.
            foreach (LogDocItem log in logs) {
                param.AutoProcItem.OnSaveLogEvent(param.AutoProcItem, new ZvitInterface.AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, log.CardCode, log.Message, log.ErrText));
            }
        }

        /// <summary>
        /// Returns the documents that bypass checks followed by each group's surviving documents in
        /// group order; it blocks until every worker thread finishes.
        /// </summary>
        public ZvitInterface.RTFDoc.PrimaryDocInfoList StartPartnerCheckThreads(ZvitInterface.RTFDoc.PrimaryDocInfoList autoProcDocs,
        ProcStopImmediatelyEventHandler stopImmediately, bool checkEDK, IAutoProcItem item, int thrdCount) {
            faildLoadCert = 0;
            faildLoadDoc = 0;
            partners = new Dictionary<string, long>();
            item.OnSaveLogEvent(item, new ZvitInterface.AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, "$Розпочинається оновлення даних сертифікатів, довідників контрагента та адресної книги"));
            // Thread count is capped by the document count and never below one, e.g. 2 documents
            // with thrdCount 8 give 2, and thrdCount 0 with 5 documents gives 1.
            int thrdCnt = Math.Max(1, Math.Min(autoProcDocs.Count, thrdCount));
            CheckPartnerThreadParam[] parameters = new CheckPartnerThreadParam[thrdCnt];

            for (int i = 0; i < thrdCnt; i++) {
                parameters[i] = new CheckPartnerThreadParam() {
                    stopImmediately = stopImmediately,
                    Docs = new ZvitInterface.RTFDoc.PrimaryDocInfoList(),
                    CheckEDK = checkEDK,
                    AutoProcItem = item
                };
            }

            ZvitInterface.RTFDoc.PrimaryDocInfoList primaryDocument = new ZvitInterface.RTFDoc.PrimaryDocInfoList();
            var thrByEDRPOU = new Dictionary<string, int>();
            for (int i = 0; i < autoProcDocs.Count; i++) {
                // Documents with these SDoc codes bypass partner checking and go straight to the
                // result.
                if (autoProcDocs[i].SDoc == 10053 || autoProcDocs[i].SDoc == 10133 || autoProcDocs[i].SDoc == 10123) {
                    primaryDocument.Add(autoProcDocs[i]);
                } else if (
                    autoProcDocs[i].SDoc == 10100
                    && ZvitInterface.NaklFunction.IsExpProvisionPNForm(autoProcDocs[i].FormCode)
                    || autoProcDocs[i].SDoc == 10101
                    && ZvitInterface.NaklFunction.IsExpProvisionDod2Form(autoProcDocs[i].FormCode)) {
                    primaryDocument.Add(autoProcDocs[i]);
                } else {
                    var edrpou = autoProcDocs[i].Edrpou;
                    var inn = autoProcDocs[i].INN;
                    // A missing EDRPOU is derived from the INN so the document can be grouped with
                    // others of the same partner.
                    if (string.IsNullOrEmpty(edrpou) && !string.IsNullOrEmpty(inn)) edrpou = ZvitInterface.Utl.PartnerUtil.GetEDRPOUByINN(inn);

                    var thrdIndex = -1;
                    if (edrpou != null) {
                        // Documents already seen with this EDRPOU or INN join the same group, so
                        // one partner is never checked on two threads at once.
                        if (!thrByEDRPOU.TryGetValue(edrpou, out thrdIndex)) thrdIndex = -1;
                    }

                    if (thrdIndex == -1) {
                        if (!string.IsNullOrEmpty(inn) && !thrByEDRPOU.TryGetValue(inn, out thrdIndex)) thrdIndex = -1;
                    }

                    if (thrdIndex == -1) {
                        // A new partner gets a round-robin group, e.g. with 3 groups doc 0 with
                        // EDRPOU A goes to 0, doc 1 with B to 1, and doc 2 with A finds A and also
                        // goes to 0.
                        thrdIndex = i % thrdCnt;
                        if(!string.IsNullOrEmpty(edrpou)) thrByEDRPOU[edrpou] = thrdIndex;
                        if (!string.IsNullOrEmpty(inn)) thrByEDRPOU[inn] = thrdIndex;
                    }

                    // A document with neither EDRPOU nor INN joins no group and is absent from the
                    // returned list.
                    if (!(string.IsNullOrEmpty(edrpou) && string.IsNullOrEmpty(inn)))
                        parameters[thrdIndex].Docs.Add(autoProcDocs[i]);
                }
            }

            List<Thread> thrds = new List<Thread>();
            foreach (CheckPartnerThreadParam param in parameters) {
                if (param.Docs.Count > 0) {
                    Thread thrd = new Thread(new ParameterizedThreadStart(CheckPartnersThread));
                    thrds.Add(thrd);
                    thrd.Start(param);
                }
            }
            // All threads are joined before merging, since each one rewrites its own Docs list.
            foreach (Thread thrd in thrds) {
                thrd.Join();
            }

            foreach (CheckPartnerThreadParam param in parameters) {
                // Each group's Docs now holds only the documents its Check kept.
                if (param.Docs.Count > 0) primaryDocument.AddRange(param.Docs);
            }

            // The updated count is the number of distinct EDRPOUs minus faildLoadCert.
            item.OnSaveLogEvent(item, new ZvitInterface.AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, "Завершено оновлення даних сертифікатів, довідників контрагента та адресної книги" + Environment.NewLine + "Оновлено дані сертифікатів контрагентів - " + (partners.Count - faildLoadCert) + Environment.NewLine + "Неможливо завантажити сертифікати контрагентів - " + faildLoadCert + ", кількість документів - " + faildLoadDoc));
            return primaryDocument;
        }
    }
}
