/*
 * Handles incoming waybill and tax-service receipt mail. ProcessMessage takes one received message
 * and picks an organisation code and a move type. It may drop the message by its file name or form
 * code. It waits on the transport for that organisation. Then it either passes an EDI container to
 * ImportFromEDIContainer, or unpacks a zip and strips signatures entry by entry before calling
 * ProcessMessageInternal. BeginProcess clears the shared _ProtData list, and EndProcess sorts
 * whatever KvtData entries it holds by SendStt. EndProcess applies each entry to journals,
 * document stages, routes and PDF export, then reports it to the protocol. Init must run first
 * because both paths read _Ctx.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ZvitData;
using ZvitDocFlowInterface.Rst;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Resource;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class NaklMailFilter : IMailProcessor
    {
        /// <summary>
        /// Context set by Init and read for the firm code, EDRPOU, department, user login and
        /// behaviour flags; calling ProcessMessage or EndProcess before Init dereferences a null
        /// field.
        /// </summary>
        private Helpers.Ctx _Ctx;

        private static readonly String className = String.Format("{0} ", typeof(NaklMailFilter).Name);

        /// <summary>
        /// Таблица стадий передачи по порядку.
        /// ВАЖНО! При изменении/дополнении должно соответсвовать таблице ZvitInterface.DocSendStt !!!
        /// </summary>
        private static DocSendStt[] WayBillProcStates = new DocSendStt[]
        {
            DocSendStt.RnAccDelivery,
            DocSendStt.RnAccRetSdr,
            DocSendStt.RnNeedRetDoNoAct,
            DocSendStt.RnNeedRetDo,
            DocSendStt.RnNeedRet,
            DocSendStt.RnRetRdy,
            DocSendStt.RnDeniedDelivery,
            DocSendStt.RnRetSdr
        };

        /// <summary>
        /// Buffer types that ProcessMessage unwraps with the repeated Mailer.SkipSign loop; CAdES
        /// is tested on its own first, so on entry the loop starts only for None or PKCS#7, but it
        /// keeps going while an inner layer is any of the three.
        /// </summary>
        private static List<USCBuffType> commonSignTypes = new List<USCBuffType>() { USCBuffType.uscbtCades, USCBuffType.uscbtNone, USCBuffType.uscbtPkcs7 };

        private const Int32 ImpCanceledSingleDoc = -2;

        /// <summary>
        /// Only stores the context; nothing else is prepared here.
        /// </summary>
        public void Init(Helpers.Ctx context)
        {
            _Ctx = context;
        }

        /// <summary>
        /// The given processor list is ignored.
        /// </summary>
        public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
        {
        }

        /// <summary>
        /// Orders receipts by the numeric value of SendStt, ascending: stages 3 and 7 give -4, so
        /// the stage-3 entry comes first; List.Sort is not stable, so entries with equal SendStt
        /// may change their relative order.
        /// </summary>
        private static Int32 CmpKvtData(KvtData x, KvtData y)
        {
            return (Int32)x.SendStt - (Int32)y.SendStt;
        }

        /// <summary>
        /// Empties the shared list so entries from an earlier batch are not applied again in
        /// EndProcess.
        /// </summary>
        void IMailProcessor.BeginProcess(IMailReceivePrt mailProto)
        {
            _ProtData.Clear();
        }

        /// <summary>
        /// Applies every collected receipt once the whole mail batch is received, then writes each
        /// to the receive protocol and clears the list.
        /// </summary>
        void IMailProcessor.EndProcess(IMailReceivePrt mailProto)
        {
            // Read once per batch; only its ModernView flag is used, to decide whether unread
            // marks are written.
            IGlobalConfig globalConfig = ObjHelper.GetGlobalConfig;
            // After sorting, a card with several receipts in one batch gets its higher-numbered
            // stage applied last, so that stage is the one SaveDocSTT leaves in place.
            _ProtData.Sort(CmpKvtData);
            foreach (KvtData kd in _ProtData)
            {
                // Reset for each entry; only GetNaklSendStatuses fills them, so outside the DPA
                // branch curStt stays 0 unless the buyer branch re-reads it.
                Int32 curStt = 0, beginStt = 0;

                // The SDO version is stored only when the receipt carries one and refers to an
                // existing card (positive code).
                if (kd.SdoDocVer.HasValue && kd.CardCode > 0)
                {
                    _RepsIntf.SetSdoLastVer(kd.CardCode, kd.SdoDocVer.Value);
                }

                // Entries without IsDelay skip all database work and are only written to the
                // protocol further down.
                if (kd.IsDelay)
                {
                    // An OperType of Int16.MaxValue is replaced with SendStt, so the journal row
                    // and the unread mark get a real stage value.
                    if ((Int32)kd.OperType == Int16.MaxValue)
                    {
                        kd.OperType = kd.SendStt;
                    }

                    // The firm code defaults to the context firm; with more than one bundled
                    // organisation it is taken from the card's IDORG field, and it then selects
                    // the exchange route and in-process queue below.
                    Int64 firmCode = _Ctx.FirmCode;

                    if ((_Ctx.BundledOrgCodes.Count > 1) && (kd.CardCode > 0))
                    {
                        firmCode = Convert.ToInt64(((Dictionary<String, Object>)_RepsIntf.GetCardFieldsData(kd.CardCode, new String[] { "IDORG" }))["IDORG"]);
                    }

                    // Tax-service receipts: a journal row is saved, registration data is filled,
                    // the route is advanced or ended, and the document stage is updated under the
                    // filters below.
                    if (kd.IsDPAKvt)
                    {
                        // A one-row table is built and saved through SaveCardJournal; optional
                        // columns left unset stay DBNull.
                        DocJournalDS.CARDJOURNALOPERDataTable dataTable = new DocJournalDS.CARDJOURNALOPERDataTable();
                        DocJournalDS.CARDJOURNALOPERRow cardJournalOperRow = dataTable.NewCARDJOURNALOPERRow();
                        cardJournalOperRow.FILENAME = kd.FileName;
                        // File type 0 and receive type 1 are fixed for every row written here.
                        cardJournalOperRow.FILETYPE = 0;
                        cardJournalOperRow.OPERTYPE = (Int32)kd.OperType;
                        cardJournalOperRow.OPERDATE = DateTime.Now;
                        cardJournalOperRow.DATAFILE = kd.Body;
                        cardJournalOperRow.USERNAME = _Ctx.UserLogin;
                        cardJournalOperRow.CARDCODE = kd.CardCode;
                        cardJournalOperRow.RCVTYPE = 1;// знак входящей операции (1)
                        cardJournalOperRow.RCVCERTSERIAL = kd.SndEdrpou; //Серийный номер сертификата из последнего сообщения
                        if (!String.IsNullOrEmpty(kd.Reason))
                        {
                            cardJournalOperRow.REASON = kd.Reason; //Причина отказа из сообщения
                        }
                        if (kd.ReceptDate.HasValue)
                        {
                            cardJournalOperRow.RECEPTDATE = kd.ReceptDate.Value; //Дата получения/отказа из сообщения
                        }
                        dataTable.Rows.Add(cardJournalOperRow);

                        // The saved table is returned, and the CODE of its first row becomes
                        // OperationID; an empty result leaves OperationID unchanged.
                        dataTable = _RepsIntf.SaveCardJournal(dataTable);

                        if (dataTable.Rows.Count > 0)
                        {
                            kd.OperationID = (dataTable[0]).CODE;
                        }

                        // The stored document stage is read before any update in this iteration,
                        // so the waybill order check below compares the receipt with the stage it
                        // would overwrite.
                        Int32 docSendStt = _RepsIntf.GetDocSendStt(kd.CardCode);
                        // Stays true unless DFSwitchDocToNextRoute reports success; in that case
                        // the later SaveDocSTT is skipped, so the stage set by the route switch is
                        // not overwritten.
                        Boolean updateDocState = true;
                        // curStt is the current send stage and beginStt is also read here; both
                        // steer the unread-state filter and the PDF export.
                        _NaklIntf.GetNaklSendStatuses(kd.CardCode, null, out curStt, out beginStt);

                        Boolean isWayBill = NaklFunction.IsWaybill(kd.CharCode);
                        // The current exchange code of the card on the NaklDPA route; used to
                        // decide whether an accepted final receipt should advance the route.
                        DFXchgCode? waybillXchgCode = DMF.Config.DMFEnvironment.GetObject<IDFDocs>().GetCurXchgCode(firmCode,
                            kd.CardCode, SDoc.NaklDPA, RTFDocRoute.rdrbyCardExch);

                        // Accepted receipts other than IwtDocRecieved and CandorOk record the
                        // sending date and, where possible, the registration number.
                        if (kd.IsAccepted && (kd.SendStt != DocSendStt.IwtDocRecieved) && (kd.SendStt != DocSendStt.CandorOk))
                        {
                            // the tax service's delivery receipt (not the final one) dates the sending
                            if (!kd.IsFinKvt)
                                NaklMailFilterHelper.FillSendDPADate(kd.Body, kd.CardCode, kd.TrHeadFields);
                            // A NakldDelivered receipt fills registration data only for excise
                            // forms; every other accepted stage fills it for any form.
                            if ((kd.SendStt != DocSendStt.NakldDelivered) || NaklFunction.IsExciseForm(kd.CharCode))
                            {
                                // A missing registration number is taken from the transport header
                                // fields SND_DATE and DOCRNN.
                                if (String.IsNullOrEmpty(kd.RegNum))
                                {
                                    if ((kd.TrHeadFields != null)
                                        && kd.TrHeadFields.ContainsKey("SND_DATE")
                                        && !String.IsNullOrEmpty(kd.TrHeadFields["SND_DATE"]))
                                    {
                                        DateTime tempDate;
                                        // The date must match yyyyMMddHHmmss exactly; the parse
                                        // result is ignored, so on failure ReceptDate is set to
                                        // DateTime.MinValue, which still counts as having a value
                                        // below.
                                        DateTime.TryParseExact(kd.TrHeadFields["SND_DATE"], "yyyyMMddHHmmss",
                                            CultureInfo.InvariantCulture.DateTimeFormat,
                                            DateTimeStyles.None, out tempDate);
                                        kd.ReceptDate = tempDate;
                                    }

                                    if ((kd.TrHeadFields != null) && kd.TrHeadFields.ContainsKey("DOCRNN") && !String.IsNullOrEmpty(kd.TrHeadFields["DOCRNN"]))
                                    {
                                        kd.RegNum = kd.TrHeadFields["DOCRNN"];
                                    }
                                }

                                // Registration info is written only when both the date and the
                                // number are known and the operation is not one of the three
                                // local-acceptance types.
                                if (kd.ReceptDate.HasValue && !String.IsNullOrEmpty(kd.RegNum)
                                    && (kd.OperType != DocSendStt.NakldAcceptLocally)
                                    && (kd.OperType != DocSendStt.IwtDocAcceptLocally)
                                    && (kd.OperType != DocSendStt.NakldAcceptLocallyFldw))
                                {
                                    _NaklIntf.SetDPARegInfo(kd.CharCode, kd.CardCode, kd.ReceptDate.Value, kd.RegNum);
                                }
                            }
                        }

                        // Final tax-service receipt: accepted ones end or advance the route,
                        // refused ones record the decline; excise expense waybills are then moved
                        // to the excise queue.
                        if (kd.IsFinKvt)
                        {
                            if (kd.IsAccepted)
                            {
                                // Auto receipts end the route at once; others try to move the card
                                // to the next route, but only while it still sits on dfDPA.
                                if (kd.AutoKvt)
                                {
                                    _RepsIntf.DFSetRouteEnded(kd.CardCode);
                                }
                                else
                                {
                                    if (waybillXchgCode.HasValue && waybillXchgCode.Value == DFXchgCode.dfDPA) //если документ все еще на ДПА
                                    {
                                        //Пробуем продвинуть документ по ЖО дальше
                                        updateDocState = !_RepsIntf.DFSwitchDocToNextRoute(kd.CardCode, SDoc.NaklDPA);
                                    }
                                }

                                //Для квитирующих накладных или если документ еще не отработал на ДПА мейл-фильтром
                                //мейл-фильтр сам подставит в существующий статус документа статус из квитанции
                                if (!isWayBill || !kd.IsAccepted)
                                {
                                    // Inside the accepted branch !kd.IsAccepted is false, so only
                                    // non-waybill forms have their status replaced with
                                    // NakldDpaRecieved.
                                    kd.SendStt = DocSendStt.NakldDpaRecieved;
                                }
                                // Runs for every accepted final receipt, whatever the form.
                                _NaklIntf.UpdateNaklregInRnnTab2(kd.CardCode, true);

                                // Установка даты автоматической разблокировки
                                DateTime rcpDate;
                                // The unblocking date is set only for a waybill form that was
                                // waiting for the receipt and was delivered, accepted locally or
                                // CandorOk; the date comes from SND_DATE, and a failed parse
                                // passes DateTime.MinValue.
                                if ((curStt == (Int32)DocSendStt.IwtDocPricedWaitRcpt) &&    // документ был принят    
                                    NaklFunction.IsNaklForm(kd.CharCode) &&                 // форма - накладная
                                    (kd.OperType == DocSendStt.NakldDelivered
                                     || kd.OperType == DocSendStt.CandorOk
                                     || kd.OperType == DocSendStt.NakldAcceptLocally) &&
                                    kd.TrHeadFields.TryGetValue("SND_DATE", out var sndDate))
                                {
                                    DateTime.TryParseExact(sndDate, "yyyyMMddHHmmss",
                                        CultureInfo.InvariantCulture.DateTimeFormat,
                                        DateTimeStyles.None, out rcpDate);
                                    _NaklIntf.UpdateUnblockingDate(kd.CardCode, kd.CharCode, rcpDate);
                                }
                            }
                            else
                            {
                                // Refused final receipt: the decline date is stored for waybill
                                // forms that carry a receipt date.
                                if (NaklFunction.IsNaklForm(kd.CharCode) && kd.ReceptDate.HasValue)
                                {
                                    _NaklIntf.FillDECLINE_DPA_DATEInNakl(kd.CharCode, kd.CardCode, kd.ReceptDate.Value);
                                }

                                // The form code is read back from the card rather than taken from
                                // kd.CharCode.
                                Int64 curCharCode = _RepsIntf.GetFormCodeByCardCode(kd.CardCode);
                                NaklInfo2 naklInfo = _NaklIntf.GetNaklDocProps(kd.CardCode, curCharCode);
                                // A null naklInfo makes this comparison false, so the route is not
                                // ended.
                                if (naklInfo?.IgnoreRoute == IgnoreRouteType.Ignore)
                                {
                                    _RepsIntf.DFSetRouteEnded(kd.CardCode);
                                }

                                // Here IsAccepted is false, so the inner test always holds: the
                                // refused stage is saved whenever properties were found and
                                // SendDPA is not 12.
                                if (naklInfo != null && naklInfo.SendDPA != 12)
                                {
                                    //Для квитирующих накладных или если документ еще не отработал на ДПА мейл-фильтром
                                    //мейл-фильтр сам подставит в существующий статус документа статус из квитанции
                                    if (!isWayBill || !kd.IsAccepted)
                                    {
                                        _RepsIntf.SaveDocSTT(kd.CardCode, (Int32)DocSendStt.NakldDpaRefused);
                                        kd.SendStt = DocSendStt.NakldDpaRefused;
                                    }
                                }

                            }

                            #region Специфична обработка видаткової накладної для витратної ліцензії
                            // Applies to D2, excise-update, alcohol and fuel excise forms: an
                            // expense waybill (NAKL_TYPE 0) is taken off the in-process list and
                            // set again as ExciseNakl on dfNNDoc by user.
                            if (NaklFunction.IsD2Form(kd.CharCode) || 
                                NaklFunction.IsExciseUpdate(kd.CharCode) ||
                                NaklFunction.IsAlcoExciseInvoice(kd.CharCode) || 
                                NaklFunction.IsFuelExciseInvoice(kd.CharCode))
                            {
                                // Only this card's code is requested, so only element 0 is used.
                                var nakllist = _NaklIntf.GetMainTableDataList(new List<Int64>() { kd.CardCode });
                                if (nakllist != null && nakllist.Count > 0) //всего-то одна и есть в nakllist
                                {
                                    if (nakllist[0].NAKL_TYPE == 0)    // видаток
                                    {
                                        _RepsIntf.DFDelFromInProc(nakllist[0].CardCode, false);
                                        _RepsIntf.DFSetToInProc(SDoc.ExciseNakl, firmCode, nakllist[0].CardCode, DFXchgCode.dfNNDoc, NNXchgMode.xfmByUser);

                                        // Attached documents end their route here, and the stage
                                        // is written again even if the route switch above
                                        // succeeded.
                                        if (nakllist[0].ProcType == NaklProcSpeciality.Attached)
                                        {
                                            _RepsIntf.DFSetRouteEnded(nakllist[0].CardCode);
                                            updateDocState = true;
                                        }
                                    }
                                }
                            }
                            #endregion Специфична обработка видаткової накладної для витратної ліцензії
                        }

                        // The stage is shown to the user unless the current stage is denied
                        // delivery, not delivered or waiting for the receipt, or the stored
                        // document stage is still NewDoc.
                        Boolean displayState2User = 
                            (curStt != (Int32)DocSendStt.RnDeniedDelivery) &&    // чтобы сбросить стадию с "Відмова"                    
                            (curStt != (Int32)DocSendStt.IwtDocNotDeliver) &&
                            (docSendStt != (Int32)DocSendStt.NewDoc) &&
                            !(curStt == (Int32)DocSendStt.IwtDocPricedWaitRcpt);

                        Boolean forbidState2Change = false;
                        // в стадиях передачи маршрута нет ручного изменения, поэтому квитанцию вида "в доставку" надо
                        // отфильтровать согласно порядку в маршруте, например последовательность:
                        //  к доставке, доведена в сеть, предлагается отказаться от доставки, отказано в доставке
                        // не должно быть возврата к RnAccDelivery
                        if (isWayBill)
                        {
                            // Positions in the waybill stage table; a stage not in the table gets
                            // -1, and then no order check is applied.
                            Int32 beginSttIdx = Array.IndexOf(WayBillProcStates, (DocSendStt)docSendStt);
                            Int32 curSttIdx = Array.IndexOf(WayBillProcStates, kd.SendStt);

                            // Blocks moves back along the route: a stored RnNeedRet (index 4)
                            // against an incoming RnAccDelivery (index 0) gives 4 > 0, so the
                            // stage is left unchanged.
                            if (((beginSttIdx >= 0) && (curSttIdx >= 0)) && (beginSttIdx > curSttIdx))
                            {
                                forbidState2Change = true;
                            }
                        }

                        // The extra RnDeniedDelivery test matters for final receipts, which pass
                        // through IsFinKvt even when displayState2User is false.
                        if ((kd.IsFinKvt || displayState2User) && !forbidState2Change && curStt != (Int32)DocSendStt.RnDeniedDelivery) // квитанции должны проставлять стадию передачи накладной
                        {
                            _NaklIntf.SetNaklSendStatus(kd.CardCode, null, kd.NaklStt);
                            if (updateDocState)
                            {
                                _RepsIntf.SaveDocSTT(kd.CardCode, (Int32)kd.SendStt);
                            }
                        }

                        // These two operation types always write their stage from OperType;
                        // because this runs after the block above, it overrides any stage that
                        // block saved.
                        if (kd.OperType == DocSendStt.IwtDocPricedWaitRcpt || kd.OperType == DocSendStt.ExciseNaklRegByBuyer)
                        {
                            _NaklIntf.SetNaklSendStatus(kd.CardCode, null, kd.NaklStt);
                            _RepsIntf.SaveDocSTT(kd.CardCode, (Int32)kd.OperType);
                        }

                        if (kd.OperType == DocSendStt.ExciseNaklRegByBuyer)
                        {
                            // When the buyer registers an excise waybill, an empty registration
                            // number is saved.
                            ObjHelper.ExciseLicense.SaveRegNumber(kd.CardCode, null, "");
                        }

                        if (kd.IsFinKvt)
                        {
                            // The journal row saved above is read back by OperationID, and the
                            // document is sent on with it; the refresh lock is released in finally
                            // even if sending throws.
                            if (_Ctx.SendKvtToMain)
                            {
                                DocJournalDS.CARDJOURNALOPERDataTable dt = _RepsIntf.GetCardJournalByCode(kd.OperationID);

                                if (dt != null && dt.Count > 0)
                                {
                                    _Ctx.LockRefreshView();
                                    try
                                    {
                                        RepSender.SendDocumentWithKvtToPdr(dt[0].CARDCODE, false, SubSystems.ZvitShared);
                                    }
                                    finally
                                    {
                                        _Ctx.UnlockRefreshView();
                                    }
                                }
                            }
                            Boolean isNakl = NaklFunction.IsNaklForm(kd.CharCode);

                            // PDF export runs only when a send stage was read (curStt non-zero);
                            // the last argument is true when beginStt is 6 or 5.
                            if (curStt != 0)
                            {
                                PDFExport.ExportDocumentFromMailFilter(_Ctx, kd.CardCode,
                                _RepsIntf.GetFormCodeByCHARCODE(kd.CharCode), beginStt == 6 || beginStt == 5);
                            }
                        }

                        //после обработки протокола квитанции сбросим признаки Post2ProcFailed и Post2ProcSuccessful у документа
                        if (kd.Post2ProcFailed || kd.Post2ProcSuccessful)
                        {
                            // The flags are saved only when at least one is set.
                            _NaklIntf.SavePost2ProcState(kd.CardCode, kd.Post2ProcSuccessful, kd.Post2ProcFailed);
                        }
                    }
                    else
                    {
                        // Buyer and other non-tax-service messages are logged as FinCert unless
                        // the sender's address type is Payer.
                        MailAddrType operUserType = MailAddrType.FinCert;
                        if (kd.AddrType == MailAddrType.Payer)
                        {
                            operUserType = MailAddrType.Payer;
                        }

                        // NeedLeaveSameState decides which journal call is used:
                        // AddCardJournalOper or AddCardJournalOperWithSendStt; both take the same
                        // operation data.
                        if (kd.NeedLeaveSameState)
                        {
                            String comment = string.Empty;

                            kd.OperationID = _RepsIntf.AddCardJournalOper(kd.CardCode, kd.FileName,
                                OperFileType.StdMsg, kd.SendStt, comment, kd.Body, null, (Int32)operUserType,
                                kd.SndEdrpou, null, _Ctx.UserLogin, kd.ExchangeMsgWay, kd.Reason, kd.ReceptDate);
                        }
                        else
                        {
                            kd.OperationID = _RepsIntf.AddCardJournalOperWithSendStt(kd.CardCode, kd.FileName,
                                OperFileType.StdMsg, kd.SendStt, "", kd.Body, null, (Int32)operUserType,
                                kd.SndEdrpou, null, _Ctx.UserLogin, kd.ExchangeMsgWay, kd.Reason, kd.ReceptDate);

                            // Fetched once here and used only for the route check after a buyer
                            // receipt.
                            var rstService = DMF.Config.DMFEnvironment.GetObject<IDFDocs>();
                            if (kd.SendStt == DocSendStt.IwtDocRecieved
                                && kd.ReceptDate.HasValue)
                            {
                                // For IwtDocRecieved only the date part is stored; the buyer
                                // branch below passes the full value.
                                _NaklIntf.SetNaklAdd2RcpDate(kd.CardCode, kd.ReceptDate.Value.Date, true);
                            }

                            // Buyer receipt or refusal of a waybill: the receipt date and status
                            // are set, the statuses are re-read, and the PDF is exported with a
                            // flag that is true when the new curStt is 12 or 11.
                            if (!kd.IsDPAKvt && ((kd.SendStt == DocSendStt.NakldRecieved)
                                || (kd.SendStt == DocSendStt.NakldRefused)))
                            {
                                if (kd.ReceptDate != null)
                                {
                                    _NaklIntf.SetNaklAdd2RcpDate(kd.CardCode, kd.ReceptDate.Value, true);
                                }

                                NaklStatus rcpStt = kd.SendStt == DocSendStt.NakldRecieved ? NaklStatus.Recieved : NaklStatus.Refused;

                                _NaklIntf.SetNaklSendStatus(kd.CardCode, null, rcpStt);
                                Int64 curCharCode = (_RepsIntf.GetFormCodeByCardCode(kd.CardCode));
                                _NaklIntf.GetNaklSendStatuses(kd.CardCode, null, out curStt, out beginStt);
                                PDFExport.ExportDocumentFromMailFilter(_Ctx, kd.CardCode,
                                    curCharCode, curStt == 12 || curStt == 11);
                                NaklStatus dpaRcpStt = _NaklIntf.GetNaklSendDPAStatus(kd.CardCode, null);

                                // The route is ended once the tax-service status is final
                                // (received or declined) or the document is registered by the
                                // buyer.
                                if (dpaRcpStt == NaklStatus.RecievedByDPA || dpaRcpStt == NaklStatus.DeclineDPA ||
                                    _NaklIntf.IsAdd2RegisteringByBuyer(kd.CardCode) || _NaklIntf.IsExciseRegisteringByBuyer(kd.CardCode, SignSettHelper.GetSDocTypeByFormCode(_RepsIntf.GetFormCodeByCardCode(kd.CardCode))))
                                {
                                    _RepsIntf.DFSetRouteEnded(kd.CardCode);
                                }
                                // After buyer receipt the card moves to its next route only while
                                // its current exchange code is dfNAKL or dfNNDoc; the result of
                                // the switch is not checked.
                                if (kd.SendStt == DocSendStt.NakldRecieved)
                                {
                                    var xchg = rstService.GetCurXchgCode(firmCode, kd.CardCode, SDoc.NaklDPA, RTFDocRoute.rdrbyCardExch);
                                    if (xchg != null && (xchg == DFXchgCode.dfNAKL || xchg == DFXchgCode.dfNNDoc))
                                    {

                                        _RepsIntf.DFSwitchDocToNextRoute(kd.CardCode, SDoc.NaklDPA);
                                    }
                                }
                            }
                        }
                    }

                    // Builds the unread-mark text from the SUBJECT header, with the send wording
                    // replaced by the receive wording, or uses a fixed text when SUBJECT is
                    // missing or empty, then appends the sender name.
                    if (globalConfig.ModernView)
                    {
                        StringBuilder rcvMsgBuild = new StringBuilder();
                        if (kd.TrHeadFields.ContainsKey("SUBJECT"))
                        {
                            string subj = kd.TrHeadFields["SUBJECT"];
                            rcvMsgBuild.Append(subj.Replace(ZvitShared.Resource.ZvitSharedResource.SndTxtRplc,
                                ZvitShared.Resource.ZvitSharedResource.RcvTxtRplc));
                        }
                        if (rcvMsgBuild.Length == 0)
                        {
                            rcvMsgBuild.Append(ZvitShared.Resource.ZvitSharedResource.RcvDocTxtRplc);
                        }
                        if (kd.TrHeadFields.ContainsKey("SND_NAME") && !String.IsNullOrEmpty(kd.TrHeadFields["SND_NAME"]))
                        {
                            rcvMsgBuild.Append(ZvitShared.Resource.ZvitSharedResource.FromTxtRplc);
                            rcvMsgBuild.Append(kd.TrHeadFields["SND_NAME"]);
                        }
                        // Unread marks are written only when mail is received interactively, not
                        // in automatic mode.
                        if (!_Ctx.AutoProcMailReceiving)
                        {
                            _RepsIntf.MarkDocOpUnreaded(UreadDocType.utDBF, kd.CardCode,
                                kd.OperType, rcvMsgBuild.ToString());
                        }
                        rcvMsgBuild.Length = 0;

                    }
                }

                // Runs for every entry, delayed or not: operation items go to the protocol with
                // their journal ID, and AttachFldw03x3 gets a fixed suffix; other entries go in as
                // caption and text.
                if (kd.IsOpItem)
                {
                    mailProto.AddOperation(kd.OperationID, kd.Comment + (kd.SendStt == DocSendStt.AttachFldw03x3 ? "ОТРИМАНИЙ ДОДАТОК 1" : ""));
                }
                else
                {
                    mailProto.AddText(kd.Caption, kd.Text, kd.OperationID);
                }

                // Only entries tied to an existing card are reported as modified for the ERP.
                if (kd.CardCode > 0)
                {
                    mailProto.AddModifiedDocForERP(kd.CardCode);
                }
            }

            // Clearing after the loop keeps the next batch from replaying these entries.
            _ProtData.Clear();
        }

        /// <summary>
        /// Returns -1 when the message is skipped or no zip entry succeeds, and 0 when at least one
        /// entry does; in other cases it returns whatever ImportFromEDIContainer or
        /// ProcessMessageInternal returns.
        /// </summary>
        [Obsolete]
        Int64 IMailProcessor.ProcessMessage(ZvitInterface.ZMailFile mf, String dataFileName/*narod.bin & etc.*/,
            ExchangeMsgWay exchangeMsgWay/*Тип обміну по повідомленню*/, MailHeader header/*Ресинструктурований заголовок*/,
            Byte[] body/*Тіло заголовка*/, Byte[] docBody/*Тіло самого документу*/, IMailReceivePrt mailProto,
            IMailAnswTransport mailAnswTransport/*Транспорт по якому прийшло!!!*/, ZvitShared.EDI.EDIMessage EDIMessage)
        {
            // bufType carries over between zip entries; Buffer_GetTypeEx overwrites it for each
            // one.
            USCBuffType bufType = default(USCBuffType);
            Int64 seaFileID = -1;
            // The extension comes from the transport file name, but the base name below comes from
            // the source name in the header.
            String dataExt = Path.GetExtension(dataFileName).ToUpper();
            // The source data name is preferred; the plain Name header is used when it is empty.
            String outFileName = header.GetValue(MailHeader.HeaderKeys.SourceData);
            if (String.IsNullOrEmpty(outFileName))
            {
                outFileName = header.GetValue(MailHeader.HeaderKeys.Name);
            }

            if ((exchangeMsgWay == ExchangeMsgWay.EDI) && (header.HdrKvtDocType == MailHeader.KvtDocType.ERRORS
                && dataExt.Equals(".RPL")))
            {
                header.HdrKvtDocType = MailHeader.KvtDocType.ERRORR;
                // бывает так: при обменах по жёсткому ЕДРПОУ от ПРПО сюда приходят протоколы семантического контроля,
                // в которых в заголовке .ERR не выставлен тип XML-заголовка. В итоге, в procMessages идёт "как обычно" по старой
                // технологии обмена накладными в формате .TXT. Эта надстройка выставляет спец. тип ERRORR для обработки в методе
                // ImportFromEDIContainer, где оно уже посмотрит на внутренности .RPL нового формата.
            }

            // Upper-case base name passed on as the file name key when the message is not a zip.
            String dataFNameUpper = Path.GetFileNameWithoutExtension(outFileName).ToUpper();
            // The extension test is case-sensitive; returning here happens before
            // WaitMessageProcessed, so no completion call is needed.
            if (Path.GetExtension(outFileName) == ".QLS") return -1;

            String charCode = String.Empty;

            // Starts as the whole file name and is replaced only when a different EDRPOU is found;
            // it is the key passed to both WaitMessageProcessed and MessageProcessingCompleted.
            String orgEDRPOU = outFileName;
            // Inner movement only when the new SDO exchange is on and both the source EDRPOU and
            // the department match the firm; a null department counts as empty.
            DocMoveType docMoveType = _Ctx.NewSdoXchg
                ? (header.GetValue(MailHeader.HeaderKeys.EDRSourceOrg, String.Empty) == _Ctx.FirmEDRPOU &&
                    header.GetValue(MailHeader.HeaderKeys.SrcOrgCode, String.Empty) == (_Ctx.FirmDept ?? String.Empty)
                   ? DocMoveType.MoveInner
                   : DocMoveType.MoveOut)
                : DocMoveType.MoveOut;

            if (outFileName.Length == 47)    // є бланк
            {
                GNAUFileNameInfo fnInfo;
                try
                {
                    // If the parser throws, the form code falls back to the 8 characters starting
                    // at index 14 of the upper-case base name.
                    fnInfo = GNAUFileNameParser.Parse(outFileName);
                    charCode = fnInfo.CharCode;
                    // Leading zeros are ignored, so 00123 and 123 count as the firm's own code and
                    // orgEDRPOU keeps its default.
                    if (!string.IsNullOrEmpty(fnInfo.EDRPOU) && 
                        !string.Equals(fnInfo.EDRPOU.TrimStart('0'), _Ctx.FirmEDRPOU.TrimStart('0'),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        orgEDRPOU = fnInfo.EDRPOU.TrimStart('0');
                    }
                }
                catch // может быть случай, когда имя файла с исходной овщей длиной
                {
                    charCode = dataFNameUpper.Substring(14, 8);
                }

                // A 47-character name whose form is not a covering form is dropped with -1 before
                // any processing.
                if (!NaklFunction.IsCoveringForm(charCode))
                {
                    return -1;// Не пропускаем не 4 формы - даже если хост захочет кинуть нам тант, мы его сразу удалим, не будем обрабатывать!
                }
            }
            else if (header.HdrStType != MailHeader.StType.FromSys)
            {
                // по просьбе налоовой, если клиент использует чужой ЕДРПОУ или тот, который не регистрировался в х. Центре
                // то документы с таким ЕДРПОУ и далее обрабатывать должны вместо указанного при регистрации клиента
                String PAYER_EDRPOU = header.GetValue(MailHeader.HeaderKeys.SrcName);
                // The comparison ignores case; any other sender code replaces orgEDRPOU, without
                // its leading zeros.
                if (String.Compare(PAYER_EDRPOU, _Ctx.FirmEDRPOU, true) != 0)
                {
                    orgEDRPOU = PAYER_EDRPOU.TrimStart('0');
                }
            }

            // In the non-zip path this upper-case transport name is passed as the entry name.
            String fileNameUpper = Path.GetFileName(dataFileName).ToUpper();

            Int64 rslt;

            try
            {
                // Paired with MessageProcessingCompleted in finally under the same key, so the
                // wait is released even when processing throws.
                mailAnswTransport.WaitMessageProcessed(orgEDRPOU);

                // EDI containers, including the ERRORR type set above, are handed whole to
                // ImportFromEDIContainer.
                if (header.HdrKvtDocType == MailHeader.KvtDocType.EDI)
                {
                    rslt = ImportFromEDIContainer(mf, EDIMessage, docBody,
                        header, mailAnswTransport, mailProto,
                        exchangeMsgWay, outFileName, charCode, docMoveType);
                }
                else
                {
                    //обработка зипованых файлов, вытаскиваем из архива и обрабатываем по отдельности
                    Byte[] data = GovMailFilterHelper.GetNakedData(body);

                    // Takes ref, so data may be replaced before it is opened as a zip.
                    if (GovMailFilterHelper.CheckIfBlobZip(ref data))
                    {
                        DMF.Config.Logger.LogTrace(nameof(NaklMailFilter), dataFileName);
                        using (MemoryStream ms = new MemoryStream(data))
                        {
                            // ZipStrings.CodePage is a static SharpZipLib setting, so entry names
                            // in every later archive are decoded with the current culture's OEM
                            // code page.
                            ZipStrings.CodePage = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.OEMCodePage;
                            ZipFile zipFile = new ZipFile(ms);
                            // Each archive comment line is split on ':'; only lines with exactly
                            // three parts are kept, keyed by the upper-case entry name, with a
                            // create date and a status text. A repeated name makes Dictionary.Add
                            // throw.
                            String[] fileInfo = zipFile.ZipFileComment.Split('\n');
                            Dictionary<String, String[]> fileProps = new Dictionary<String, String[]>();
                            foreach (String fileInf in fileInfo)
                            {
                                Char[] infSplit = { ':' };
                                String[] inf = fileInf.Split(infSplit);
                                if (inf.Length == 3)
                                {
                                    fileProps.Add(inf[0].ToUpper(), new String[] { inf[1], inf[2] });
                                }
                            }

                            // Counts the entries for which ProcessMessageInternal returned 0.
                            Int32 prCounter = 0;
                            if (zipFile.Count > 0)
                            {
                                foreach (ZipEntry entry in zipFile)
                                {
                                    String entryName = entry.Name.ToUpper();
                                    // Entries not listed in the archive comment are skipped
                                    // entirely.
                                    if (fileProps.ContainsKey(entryName))
                                    {
                                        // The shared header is overwritten for each entry, so
                                        // after the loop it holds the values of the last processed
                                        // entry.
                                        header.SetValue(MailHeader.HeaderKeys.AddHeader_CreateDate, fileProps[entryName][0]);
                                        header.SetValue(MailHeader.HeaderKeys.AddHeader_StatusText, fileProps[entryName][1]);
                                        header.SetValue(MailHeader.HeaderKeys.Name, entryName);// используем в ProcessMessageInternal

                                        Byte[] unpckIWTData = GovMailFilterHelper.UnpackZip(zipFile, entry);
                                        // проверять будем столько раз, сколько есть итераций в подписи
                                        UniCryptWrapper.Buffer_GetTypeEx(unpckIWTData, ref bufType);
                                        // Stays -1 for a buffer type outside both branches, which
                                        // sends the entry to the unsigned fallback below.
                                        Int32 retSkipSign = -1;

                                        if (bufType == USCBuffType.uscbtCades)
                                        {
                                            mailAnswTransport.SignCertList.Clear();
                                            List<Byte[]> signedTos = null;
                                            List<UAExtCertInfo> certList = null;
                                            // CAdES is unwrapped in a single call; the signer
                                            // certificates are kept only when there are more than
                                            // one.
                                            retSkipSign = Mailer.CadesSkipSign(unpckIWTData, out data,
                                                out signedTos, out certList);

                                            if (retSkipSign == 0 && certList != null && certList.Count > 1)
                                            {
                                                mailAnswTransport.SignCertList.AddRange(certList);
                                            }
                                        }
                                        else if (commonSignTypes.Contains(bufType))
                                        {
                                            mailAnswTransport.SignCertList.Clear();
                                            mailAnswTransport.NonStampSertInfo = null;

                                            // Each pass removes one signature layer and keeps the
                                            // signer certificate when one is returned; the loop
                                            // stops on an error or when the remaining data is no
                                            // longer a listed signed type.
                                            data = unpckIWTData;
                                            do
                                            {
                                                UAExtCertInfo? fcert;
                                                String signedToStr;
                                                Byte[] signedTo;
                                                retSkipSign = Mailer.SkipSign(data, out data, out signedToStr, out signedTo, out fcert);
                                                if (retSkipSign == 0 && fcert != null)
                                                {
                                                    mailAnswTransport.SignCertList.Add(fcert.Value);
                                                }

                                                if (retSkipSign != 0)
                                                    break;
                                                UniCryptWrapper.Buffer_GetTypeEx(data, ref bufType);
                                            } while (commonSignTypes.Contains(bufType));
                                        }

                                        // If stripping fails at any layer, any partial result is
                                        // discarded and the bare data of the whole entry is used.
                                        if (retSkipSign != 0)
                                        {
                                            data = GovMailFilterHelper.GetNakedData(unpckIWTData);
                                        }
                                        else if (mailAnswTransport.SignCertList.Count > 0)
                                        {
                                            // Certificates whose DRFO is the literal 11111111 are
                                            // skipped; when a certificate has no type it is
                                            // derived from its title, and the last company or
                                            // excise-inspector certificate found becomes
                                            // NonStampSertInfo.
                                            foreach (UAExtCertInfo UAExtCertInfo in mailAnswTransport.SignCertList)
                                            {
                                                if (UAExtCertInfo.DRFO != "11111111")
                                                {
                                                    DocSignState cert_type = (DocSignState)UAExtCertInfo.Type;
                                                    if (cert_type == DocSignState.npNone)
                                                    {
                                                        cert_type = CertUtils.GetIDDCertType(UAExtCertInfo.Title);
                                                    }
                                                    if (cert_type == DocSignState.npNAKFirm || cert_type == DocSignState.npNAKFLFirm
                                                        || cert_type == DocSignState.npExcInsp)
                                                    {
                                                        mailAnswTransport.NonStampSertInfo = UAExtCertInfo;
                                                    }
                                                }
                                            }
                                        }

                                        // Name and extension are recomputed from the entry, so
                                        // each entry is processed under its own name.
                                        dataFNameUpper = Path.GetFileNameWithoutExtension(entryName).ToUpper();
                                        dataExt = Path.GetExtension(entryName).ToUpper();

                                        DMF.Config.Logger.LogTrace(nameof(NaklMailFilter), dataFileName + " - " + entryName + " start");
                                        // Each entry gets both the signed bytes and the stripped
                                        // data; mf and EDIMessage are passed as null here.
                                        Int64 res = ProcessMessageInternal(dataFileName, exchangeMsgWay, header, unpckIWTData, data, mailProto,
                                            mailAnswTransport, seaFileID, dataExt, dataFNameUpper, entryName, charCode, docMoveType, null, null);
                                        if (res == 0)
                                        {
                                            prCounter++;
                                        }
                                        DMF.Config.Logger.LogTrace(nameof(NaklMailFilter), string.Format("{0} - {1} stop {2}", dataFileName, entryName, res));
                                    }
                                }
                            }
                            // With three entries of which only one returns 0, the result is 0; an
                            // archive with no listed entries yields -1.
                            rslt = prCounter > 0 ? 0 : -1; //если хоть один внутренний файл обработался норм, считаем что все обработалось
                        }
                    }
                    else
                    {
                        // A plain message goes through unchanged, with the original body, the
                        // document body, mf and the EDI message.
                        rslt = ProcessMessageInternal(dataFileName, exchangeMsgWay, header, body, docBody, mailProto,
                            mailAnswTransport, seaFileID, dataExt, dataFNameUpper, fileNameUpper, charCode, docMoveType, mf, EDIMessage);
                    }
                }
            }
            finally
            {
                mailAnswTransport.MessageProcessingCompleted(orgEDRPOU);
            }

            // rslt is assigned on every path that does not throw; an exception still runs the
            // finally block and then propagates.
            return rslt;
        }
    }
}
