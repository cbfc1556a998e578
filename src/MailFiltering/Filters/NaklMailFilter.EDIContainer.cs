/*
 * Imports documents and receipts that arrive inside a universal EDI container, and answers revoke
 * requests with a receipt of its own. ImportFromEDIContainer walks the container's top-level
 * items. For a GOV_XML item it collects header fields and nested GOV_KVT receipts into packet data
 * and imports the document through ImportNalNakl. It then stores signature images, D1 XML
 * attachments and signer certificates for the new card. For a MEDOC_KVT item it loads a reply,
 * maps its status to a send state, decides whether to add a journal operation with a status
 * update, and may call SendAnswerKVT, which builds a header plus a one-item container and hands
 * the bytes to the answer transport.
 */
using DMF.Config;
using DMF.Document;
using DMF.Report;
using System;
using System.Collections.Generic;
using System.Linq;
using ZvitInterface;
using MessageParsingData = ZvitInterface.MessageParsingData;
using ZvitData;
using ZvitInterface.Nakl;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitShared.Helpers;
using ZvitShared.MessageParsing;
using ZvitShared.EDI;
using System.Windows.Forms;
using ZvitShared.Mechanics;
using ZvitInterface.DocFlow;
using ZvitInterface.UniCrypt;
using ZvitInterface.RTFDoc;
using System.Xml.Serialization;
using ZvitShared.Resource;

namespace ZvitShared.MailFiltering.Filters 
{
    public partial class NaklMailFilter : IMailProcessor
    {
        /// <summary>
        /// Отправляет сведения по операции аннулирования в ответ
        /// </summary>
        /// <param name="kvtType">Тип квитанции</param>
        /// <param name="cardcode">код карточки наклодной</param>
        /// <param name="header">Заголовок квт</param>
        /// <param name="answTransport">Транспорт кви</param>
        private void SendAnswerKVT(NaklKVTType kvtType, long cardcode, MailHeader header, IMailAnswTransport answTransport)
        {
            // The global config is read only for its interop mode, which sets the second argument
            // of the receipt header constructor.
            IGlobalConfig globalCfg = ObjHelper.GetGlobalConfig;
            // These start empty. If the card lookup below fails, the card code and document name
            // stay empty in the formatted text. If kvtType matches neither branch, the format and
            // the operation code also stay empty, and String.Format then yields an empty string.
            string char_code = String.Empty;
            string doc_name = String.Empty;
            string sourceStringFormat = String.Empty;
            string operCode = String.Empty;
            // The "N" GUID format gives 32 hex digits with no dashes. They are upper-cased and get
            // the .NAKLKVT extension, so each answer gets a unique file name.
            string outFileName = Guid.NewGuid().ToString("N").ToUpper() + @".NAKLKVT";
            // The receipt type picks both the operation code sent to the transport and the
            // resource text used as the reply message.
            if (kvtType == NaklKVTType.NotBaned)
            {
                operCode = ZvitSharedResource.RevokeRefused;
                sourceStringFormat = NaklResource.NaklKvtBanFailed;
            }
            else if (kvtType == NaklKVTType.Banned)
            {
                operCode = ZvitSharedResource.RevokeAccepted;
                sourceStringFormat = NaklResource.NaklKvtBanSuccess;
            }
            // Only the first row of the main table lookup is used. An empty list throws on cl[0],
            // and the empty catch swallows that, so the answer is still sent without card details.
            try
            {
                List<NaklMainTableItem> cl = _NaklIntf.GetMainTableDataList(new List<long> { cardcode });
                char_code = cl[0].CHARCODE;
                doc_name = cl[0].DocName;
            }
            catch { }
            // Argument positions 0 to 9 are: our EDRPOU, our firm name, the incoming node name,
            // the incoming node EDRPOU, ERR_ORG, ERR_DEPART, the current short date, the current
            // short time, the card's char code and the document name.
            string sContent = String.Format(sourceStringFormat,
                _Ctx.FirmEDRPOU, _Ctx.FirmName, header.GetValue(MailHeader.HeaderKeys.HDR_NodeName),
                header.GetValue(MailHeader.HeaderKeys.HDR_NodeEDRPOU), header.GetValue(MailHeader.HeaderKeys.ERR_ORG), header.GetValue(MailHeader.HeaderKeys.ERR_DEPART),
                DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), char_code, doc_name);
            // The second constructor argument is true only in the Winaisdu interop mode.
            MailHeader headerKvt = new MailHeader(false, (globalCfg.InteropMode == PrgInteropMode.Winaisdu), 1);
            headerKvt.HdrKvtDocType = MailHeader.KvtDocType.KVT_DOC_ANSW;
            headerKvt.Add(MailHeader.HeaderKeys.PROV_FILENAME, header.GetValue(MailHeader.HeaderKeys.PROV_FILENAME));
            headerKvt.Add(MailHeader.HeaderKeys.PROV_EDRPOU, _Ctx.FirmEDRPOU);
            // The node and error fields mirror the incoming header with roles swapped. Our firm
            // becomes the node and the error organisation, and the sender's node name becomes
            // ERR_DEPART. The sender's ERR_ORG and ERR_DEPART move into the department name and
            // the node name.
            headerKvt.Add(MailHeader.HeaderKeys.HDR_NodeEDRPOU, _Ctx.FirmEDRPOU);
            headerKvt.Add(MailHeader.HeaderKeys.ERR_ORG, _Ctx.FirmName);
            headerKvt.Add(MailHeader.HeaderKeys.ERR_DEPART, header.GetValue(MailHeader.HeaderKeys.HDR_NodeName));
            headerKvt.Add(MailHeader.HeaderKeys.HDR_DepartNum, header.GetValue(MailHeader.HeaderKeys.HDR_NodeEDRPOU));
            headerKvt.Add(MailHeader.HeaderKeys.HDR_DepartName, header.GetValue(MailHeader.HeaderKeys.ERR_ORG));
            headerKvt.Add(MailHeader.HeaderKeys.HDR_NodeName, header.GetValue(MailHeader.HeaderKeys.ERR_DEPART));
            // The timestamp is local time as 14 digits in yyyyMMddHHmmss, the same pattern the
            // import side parses from HDR_TaxDocTime.
            headerKvt.Add(MailHeader.HeaderKeys.HDR_TaxDocTime, DateTime.Now.ToString("yyyyMMddHHmmss"));
            headerKvt.Add(MailHeader.HeaderKeys.HDR_TaxDocType, "1");
            headerKvt.Add(MailHeader.HeaderKeys.HDR_SMSLength, 0);
            headerKvt.Add(MailHeader.HeaderKeys.HDR_OperCode, operCode);
            headerKvt.Add(MailHeader.HeaderKeys.HDR_ORGANIZATION_TAX_NUM, header.GetValue(MailHeader.HeaderKeys.HDR_ORGANIZATION_TAX_NUM));
            headerKvt.Add(MailHeader.HeaderKeys.DSO_PrgRole, "WIN");
            // The status object value is copied only when the incoming header has a non-empty one.
            string sdocStatus4Object = header.GetValue(MailHeader.HeaderKeys.PRG_SDOCSTATUS4Object);
            if (!String.IsNullOrEmpty(sdocStatus4Object))
            {
                headerKvt.Add(MailHeader.HeaderKeys.PRG_SDOCSTATUS4Object, sdocStatus4Object);
            }

            // The serialized header block goes first in the final byte array, and the container
            // follows it.
            byte[] kvtHeaderBytes = headerKvt.GetBlock();
            EDIMessage.MsgItem msgItem = new EDIMessage.MsgItem(EDIMessage.MsgItemType.MEDOC_KVT);
            EDILikeRpl edilRpl = new EDILikeRpl();
            edilRpl.FileName = header.GetValue(MailHeader.HeaderKeys.PROV_FILENAME);
            // These status strings are the same literals that the MEDOC_KVT switch in
            // ImportFromEDIContainer maps to RevokeFailed and RevokeSuccessful. Other kvtType
            // values leave Status unset.
            if (kvtType == NaklKVTType.NotBaned)
                edilRpl.Status = @"REVOKEFAILED";
            else if(kvtType == NaklKVTType.Banned)
                edilRpl.Status = @"REVOKESUCCESSFUL";
            edilRpl.RplMessage = sContent;
            EDIMessage kvtMsgRoot = new EDIMessage(msgItem);
            // The body is assigned after the root is built but before ToBlock, so the serialized
            // container includes the reply.
            msgItem.Body = edilRpl.ToArray();
            byte[] oneMsg = kvtMsgRoot.ToBlock();
            // The output is header followed by message. For example, a 200-byte header and a
            // 50-byte message give a 250-byte array with the message starting at offset 200.
            byte[] kvt = new byte[kvtHeaderBytes.Length + oneMsg.Length];
            kvtHeaderBytes.CopyTo(kvt, 0);
            oneMsg.CopyTo(kvt, kvtHeaderBytes.Length);
            // The answer is addressed to the incoming ERR_DEPART value as a tax-number address and
            // is tied to the card code and operation code chosen above.
            answTransport.SendAnswKvt(header.GetValue(MailHeader.HeaderKeys.ERR_DEPART), outFileName, kvt, MailAddrType.MailAddrTaxNum, false, cardcode, operCode);
        }

        /// <summary>
        /// Импортирует документ из контейнера EDI
        /// </summary>
        /// <param name="mf">Путь к файлу</param>
        /// <param name="EDIMessage">Контейнер</param>
        /// <param name="docBody">Тело документа</param>
        /// <param name="header">Заголовок</param>
        /// <param name="answTransport">Транспорт квитанций</param>
        /// <param name="fileNameGov">Имя файла бд</param>
        /// <param name="form">Форма НН</param>
        /// <returns>InputState</returns>
        private int ImportFromEDIContainer(ZMailFile mf, EDIMessage EDIMessage, byte[] docBody, MailHeader header, IMailAnswTransport answTransport, IMailReceivePrt rcvPrt, ExchangeMsgWay msgWay, string fileNameGov, string form, DocMoveType moveType)
        {
            // The config is used only to pass the Winaisdu interop flag to each ParseOpBlock call.
            IGlobalConfig gCfg = ObjHelper.GetGlobalConfig;
            // A missing or empty container is logged and returns 0, the same value as a normal
            // finish, and nothing is imported.
            if (EDIMessage == null || EDIMessage.MessageRoot.NestedItems.Count == 0)
            {
                Logger.LogError(className + @"ImportFromEDIContainer", @"Cannot parse message as non-empty universal container, filename: " + header.GetValue(MailHeader.HeaderKeys.PROV_FILENAME));
                return 0;
            }
            // Only GOV_XML and MEDOC_KVT items are handled. Items of any other type pass through
            // the loop untouched.
            foreach (EDIMessage.MsgItem msgItem in EDIMessage.MessageRoot.NestedItems)
            {
                MessageParsingData.OpInfo opInfo;
                if (msgItem.Type == EDIMessage.MsgItemType.GOV_XML)
                {
                    // The operation block is parsed into the payload and opInfo, whose Signers are
                    // used for the non-stamp certificate, for ImportNalNakl and for the signer
                    // certificate list saved with the images.
                    byte[] bodyPrt = DocOpParser.ParseOpBlock(msgItem.Body, gCfg.InteropMode == PrgInteropMode.Winaisdu, out opInfo, true);
                    NaklProcMsg naklProcMsg = null;
                    bool bPrint = false;
                    string nnListNum = null;
                    string grpNum = null;
                    NativeFields DSO = new NativeFields();
                    string txt;
                    // When AUTOSW is present, AUTOSWINT and AUTOSWTP must also be present and hold
                    // integers, or Parse and the indexer throw. Only the NotProcessed and
                    // ReceivedFromGov types get a message text.
                    if (msgItem.HeaderItems.ContainsKey("AUTOSW"))  // обработка признака автоматического перехода по  time out 
                    {
                        naklProcMsg = new NaklProcMsg();
                        naklProcMsg.Interval = Int32.Parse(msgItem.HeaderItems["AUTOSWINT"]);
                        naklProcMsg.Type = (NaklProcMsgType)Int32.Parse(msgItem.HeaderItems["AUTOSWTP"]);

                        if (naklProcMsg.Type == NaklProcMsgType.NotProcessed)
                        {
                            naklProcMsg.Message = DocRst.NaklNotProcessedNDays;
                        }
                        else if (naklProcMsg.Type == NaklProcMsgType.ReceivedFromGov)
                        {
                            // The interval from AUTOSWINT is placed into the message text.
                            naklProcMsg.Message = String.Format(DocRst.NaklNeedRstDays, naklProcMsg.Interval);
                        }
                    }
                    // The original base name is written into the incoming header, which is then
                    // passed to ImportNalNakl with the payload.
                    if (msgItem.HeaderItems.ContainsKey("ORIGFILENAME"))
                    {
                        header.Add(MailHeader.HeaderKeys.ATTACH_ORIGINAL_BASE_NAME, msgItem.HeaderItems["ORIGFILENAME"]);
                    }
                    // A QRYPRINT key turns on printing and requires an OUTID key, whose value
                    // becomes the list number.
                    if (msgItem.HeaderItems.ContainsKey("QRYPRINT"))
                    {
                        bPrint = true;
                        nnListNum = msgItem.HeaderItems["OUTID"];
                    }
                    // TryGetValue leaves grpNum null when GRPID is absent.
                    msgItem.HeaderItems.TryGetValue("GRPID", out grpNum);
                    // Invoice and contract dates are accepted only in the exact dd.MM.yyyy form
                    // with the invariant culture. Any other text leaves the field unset instead of
                    // failing.
                    if (msgItem.HeaderItems.TryGetValue("INV_DATE", out txt) && DateTime.TryParseExact(txt, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime invDat))
                    {
                        DSO.InvoiceDate = invDat;
                    }
                    if (msgItem.HeaderItems.TryGetValue("INV_NUM", out txt))
                    {
                        DSO.InvoiceNum = txt;
                    }
                    if (msgItem.HeaderItems.TryGetValue("DOGNAME", out txt))
                    {
                        DSO.DogName = txt;
                    }
                    if (msgItem.HeaderItems.TryGetValue("DOGNUM", out txt))
                    {
                        DSO.DogNum = txt;
                    }
                    if (msgItem.HeaderItems.TryGetValue("DOGDATE", out txt) && DateTime.TryParseExact(txt, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dogDat))
                    {
                        DSO.DogDate = dogDat;
                    }
                    // Packet data carries the government file name, the transport's signing
                    // certificates and one entry per nested receipt into ImportNalNakl, and it may
                    // be saved afterwards.
                    ZvitInterface.NaklPacketData packetData = new ZvitInterface.NaklPacketData
                    {
                        GovFileName = fileNameGov,
                        SignCertList = answTransport.SignCertList,
                        KvtData = new List<NaklKvtData>()
                };
                    foreach (EDIMessage.MsgItem msgItem2 in msgItem.NestedItems)
                    {
                        // Only nested GOV_KVT items become receipt entries. Each entry is added to
                        // the list first and then filled by ParseFinKvt and the lines below.
                        if (msgItem2.Type == EDIMessage.MsgItemType.GOV_KVT)
                        {
                            NaklKvtData kvtDat = new NaklKvtData();
                            packetData.KvtData.Add(kvtDat);
                            byte[] kvtBodyPrt = DocOpParser.ParseOpBlock(msgItem2.Body, gCfg.InteropMode == PrgInteropMode.Winaisdu, out MessageParsingData.OpInfo kvtParseInfo, false);
                            var prgRole = header.GetValue(MailHeader.HeaderKeys.DSO_PrgRole);
                            MailHeader kvtHeader = new MailHeader();
                            kvtDat.Body = msgItem2.Body;
                            bool isFinKvt = msgItem2.HeaderItems.ContainsKey("FIN");
                            // OPERTYPE is required on every nested receipt. A missing key or a
                            // non-numeric value throws.
                            DocSendStt operType = (DocSendStt)Convert.ToInt32(msgItem2.HeaderItems["OPERTYPE"]);
                            FinKvtParseHelper.ParseFinKvt(kvtBodyPrt, packetData, kvtDat, prgRole);

                            // The registration date and number come from the first receipt whose
                            // raw body parses as a header block, and only while DocRegDate is
                            // still null. If the date does not parse, DocRegDate stays null and a
                            // later receipt can still fill both.
                            if(packetData.DocRegDate == null && kvtHeader.ParseBlock(msgItem2.Body, out byte[] extraData))
                            {
                                var regDate = kvtHeader.GetValue(MailHeader.HeaderKeys.HDR_TaxDocTime);
                                var regNumber = kvtHeader.GetValue(MailHeader.HeaderKeys.HDR_TaxDocNum);

                                if (DateTime.TryParseExact(regDate, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime regDt))
                                {
                                    packetData.DocRegDate = regDt;
                                }
                                if (!string.IsNullOrEmpty(regNumber))
                                {
                                    packetData.DocRegNum = regNumber;
                                }
                            }
                            kvtDat.OperType = operType;
                            // A receipt counts as returned only when RETURNED equals "1". Returned
                            // receipts get the Returned status, and all others get Answered.
                            kvtDat.IsReturned = msgItem2.HeaderItems.ContainsKey("RETURNED") && msgItem2.HeaderItems["RETURNED"] == "1";
                            kvtDat.IsFinKvt = isFinKvt;
                            kvtDat.NaklStatus = kvtDat.IsReturned ? NaklStatus.Returned : NaklStatus.Answered;
                            kvtDat.FileName = header.GetValue(MailHeader.HeaderKeys.PROV_FILENAME);
                        }
                    }
                    // When the transport has no non-stamp certificate info yet, it is taken from
                    // the last signer's certificate. A return value of 0 from the extraction means
                    // success.
                    var eri = answTransport.NonStampSertInfo;
                    if (!eri.HasValue && opInfo.Signers.Count > 0)
                    {
                        var cert = opInfo.Signers[opInfo.Signers.Count - 1].Cert;
                        UAExtCertInfo eriNonSt = default(UAExtCertInfo);
                        if (cert != null && UniCryptWrapper.UCL_Cert_GetExtStructB(cert, ref eriNonSt) == 0)
                        {
                            answTransport.NonStampSertInfo = eriNonSt;
                        }
                    }
                    // A positive result is an operation code for the receive protocol. Other
                    // values fall through to the checks on movItem.
                    long pktRes = ImportNalNakl(header, msgItem.Body, bodyPrt, opInfo != null ? opInfo.Signers : null, answTransport, header.GetValue(MailHeader.HeaderKeys.PROV_FILENAME), msgWay, out ZDocImpItem movItem, true, false, naklProcMsg, bPrint, nnListNum, grpNum, false, rcvPrt, DSO, NaklCheckDuplicateOptions.ForAll, form, packetData, moveType);
                    if (pktRes > 0)
                        rcvPrt.AddOperation(pktRes);
                    else if (movItem != null && movItem.pImpFilesIsError == 1 && movItem.pImpFilesIsErrorAccessDenied)
                    {
                        if (mf != null && !mf.NotDecrypted)
                        {
                            DMFEnvironment.GetObject<IZMail>().SaveNotDecrypted(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
                        }
                        return -1;
                    }
                    if (movItem != null)
                    {
                        // Operations created during import are reported in the order ImportNalNakl
                        // listed them.
                        if (movItem.CreatedOperations != null)
                        {
                            foreach (var operCode in movItem.CreatedOperations)
                            {
                                rcvPrt.AddOperation(operCode);
                            }
                        }
                        // Packet data is saved only when the import did not save it and the file
                        // was not an archived duplicate, so the third argument is false here.
                        if (!movItem.PacketSaved && !movItem.pImpFileArchivedDuplicate)
                        {
                            ZvitInterface.Nakl.ReplacementRules.SavePacketData(packetData, movItem, movItem.pImpFileArchivedDuplicate);
                        }
                        // The transport's encipher certificate is bound to the imported card.
                        if (movItem.pImpFilesCardCode > 0)
                        {
                            ObjHelper.DocCryptCert.SaveDocCryptCert(movItem.pImpFilesCardCode, answTransport.EncipherCert);
                        }
                    }
                    // Signature images and attachments are stored only for a real card that is not
                    // an archived duplicate.
                    if (movItem != null && movItem.pImpFilesCardCode > 0 && !movItem.pImpFileArchivedDuplicate)
                    {
                        long formCod = movItem.pImpFilesCardCode;
                        NaklFunction.IsExciseForm(_RepsIntf.GetFormCodeByCardCode(formCod));
                        List<RepSignImage> repSignImageList = new List<RepSignImage>();
                        foreach (EDIMessage.MsgItem msgItem1 in msgItem.NestedItems)
                        {
                            if (msgItem1.Type == EDIMessage.MsgItemType.DOC_SIGN_IMAGE)
                            {
                                // SIGNSTATE and DRFO are required on each signature image. The
                                // position name comes from POS, then from SIGNERPOSNAME, and is
                                // empty if neither key exists.
                                DocSignState signState = (DocSignState)Convert.ToInt32(msgItem1.HeaderItems["SIGNSTATE"]);
                                string drfo = msgItem1.HeaderItems["DRFO"];
                                string posName;
                                if (!msgItem1.HeaderItems.TryGetValue("POS", out posName) && !msgItem1.HeaderItems.TryGetValue("SIGNERPOSNAME", out posName))
                                {
                                    posName = String.Empty;
                                }
                                repSignImageList.Add(new RepSignImage()
                                {
                                    SignState = signState,
                                    SignerDrfo = drfo,
                                    SignerPosName = posName,
                                    Data = msgItem1.Body
                                });
                            }
                            else if (msgItem1.Type == EDIMessage.MsgItemType.DOC_ATTACHMENT
                                && msgItem1.HeaderItems.ContainsKey("KIND") && msgItem1.HeaderItems["KIND"] == "D1")
                            {
                                byte[] xmlbodyPrt = DocOpParser.ParseOpBlock(msgItem1.Body, gCfg.InteropMode == PrgInteropMode.Winaisdu, out MessageParsingData.OpInfo xmlOpInfo, true);
                                var ucmXML = ObjHelper.GetReps.ImportXMLDoc(Guid.NewGuid().ToString("N") + @".XML", xmlbodyPrt,
                                    _Ctx.FirmCode, false, true, null, UserId: _Ctx.IdUser);
                                // The attachment is journaled, bound to the certificate and
                                // reported only when the XML import produced a card and did not
                                // cancel it.
                                if (ucmXML.pImpFilesCardCode > 0 && ucmXML.pImpFilesCancelled == 0)
                                {
                                    long attFilCode = _RepsIntf.AddCardJournalOperWithSendStt(ucmXML.pImpFilesCardCode, ucmXML.pImpFilesFileName, OperFileType.ReportOrAttachment,
                                                DocSendStt.DocAttached, String.Empty, msgItem1.Body, null, 2, header.GetValue(MailHeader.HeaderKeys.HDR_NodeEDRPOU),
                                                operator_name: _Ctx.UserLogin, msgWay: msgWay);
                                    ObjHelper.DocCryptCert.SaveDocCryptCert(ucmXML.pImpFilesCardCode, answTransport.EncipherCert);
                                    rcvPrt.AddOperation(attFilCode);
                                }
                            }
                        }
                        // Images already stored for the card are cleared before the new list is
                        // saved, so the saved set reflects this container only.
                        _RepsIntf.ClearReceivedImages(formCod);
                        List<UAExtCertInfo> signCertList = new List<UAExtCertInfo>();
                        UAExtCertInfo extCertInfo = default(UAExtCertInfo);
                        // Each signer certificate whose extended info can be extracted is added.
                        // Signers that fail extraction are left out, and the struct is reused
                        // between iterations.
                        foreach (MessageParsingData.OpSigner signerInfo in opInfo.Signers)
                        {
                            if (UniCryptWrapper.UCL_Cert_GetExtStructB(signerInfo.Cert, ref extCertInfo) == 0)
                            {
                                signCertList.Add(extCertInfo);
                            }
                        }
                        _RepsIntf.SaveDocSignImages(_Ctx.FirmCode, formCod, repSignImageList, signCertList, swiftIfExists: true);
                    }
                    // The GOV_XML item is done, so the loop moves on without running the MEDOC_KVT
                    // branch.
                    continue;
                }
                if (msgItem.Type == EDIMessage.MsgItemType.MEDOC_KVT)
                {
                    MessageParsingData.OpInfo kvtOpInfo;
                    // The receipt body is unwrapped from its operation block and then loaded as an
                    // EDI-like reply. A body that fails to load is skipped silently.
                    byte[] kvtBodyPrt = DocOpParser.ParseOpBlock(msgItem.Body, gCfg.InteropMode == PrgInteropMode.Winaisdu, out kvtOpInfo, true);
                    EDILikeRpl kvtEdiRpl = new EDILikeRpl();
                    if (kvtEdiRpl.Load(kvtBodyPrt))
                    {
                        // The primary document is found by the reply's file name among bundled and
                        // child organisations. Union drops codes that appear in both lists.
                        long brCode = _RTFIface.GetPrimaryDocCardCodeFromJrnByFileName(kvtEdiRpl.FileName,
                            _Ctx.BundledOrgCodes.Union(_Ctx.ChildOrgCodes).ToList());
                        // A receipt with no matching document saves the mail file as not decrypted
                        // and returns -1, which stops the rest of the container.
                        if (brCode <= 0)
                        {
                            Logger.LogWarning(className + @"ImportFromEDIContainer", @"Couldn't find document with FILENAME = " + kvtEdiRpl.FileName);

                            if (mf != null && !mf.NotDecrypted)
                            {
                                DMFEnvironment.GetObject<IZMail>().SaveNotDecrypted(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
                            }
                            return -1;
                        }
                        DocSendStt kvtStat;
                        if (kvtEdiRpl.Status == null)
                        {
                            Logger.LogError(className + @"ImportFromEDIContainer", @"STATUS is EMPTY " + kvtEdiRpl.FileName);
                            continue;
                        }
                        // The status is trimmed and upper-cased before matching, so " e " becomes
                        // "E" and maps to DocDelivered. A null status or an unknown value is
                        // logged and only this item is skipped.
                        switch (kvtEdiRpl.Status.Trim().ToUpper())
                        {
                            case @"A":
                                kvtStat = DocSendStt.DocCancelled;
                                break;
                            case @"R":
                                kvtStat = DocSendStt.DocCancelledByRecip;
                                break;
                            case @"D":
                                kvtStat = DocSendStt.DocShipped;
                                break;
                            case @"REVOKED":
                                kvtStat = DocSendStt.InRevokeProcess;
                                break;
                            case @"REVOKESUCCESSFUL":
                                kvtStat = DocSendStt.RevokeSuccessful;
                                break;
                            case @"REVOKEFAILED":
                                kvtStat = DocSendStt.RevokeFailed;
                                break;
                            case @"E":
                                kvtStat = DocSendStt.DocDelivered;
                                break;
                            default:
                                Logger.LogWarning(className + @"ImportFromEDIContainer", @"STATUS value is unknown: " + kvtEdiRpl.Status + @" FILENAME: " + kvtEdiRpl.FileName);
                                continue;
                        }

                        // The decisions below rely on the card's current state: the last operation
                        // status, the exchange code, and the invoice operation type and status.
                        string SDOCSTATUS4Object = header.GetValue(MailHeader.HeaderKeys.PRG_SDOCSTATUS4Object);
                        DocSendStt lastOperStatCode = _RepsIntf.GetDocSTT(brCode);
                        DFXchgCode? xChgCode = _RepsIntf.GetCurXChgCode(brCode, _Ctx.FirmCode);
                        _NaklIntf.GetNaklSendStatuses(brCode, null, out int currNaklOperType, out int currNaklStatus);

                        // needToAddOper picks between adding the journal operation with a status
                        // update and adding a plain operation. It starts true for no exchange, TIC
                        // exchange or incoming movement.
                        bool needToAddOper = xChgCode == DFXchgCode.None || xChgCode == DFXchgCode.TIC || moveType == DocMoveType.Incoming;

                        bool switchRouteToNext = false;
                        // switchRouteToNext is set only with the new SDO exchange, for a Null
                        // exchange code or an incoming KDP exchange, and only for a shipped
                        // receipt. It then suppresses any journal operation further down.
                        if (_Ctx.NewSdoXchg)
                        {
                            if (xChgCode == DFXchgCode.Null || (xChgCode == DFXchgCode.KDP && moveType == DocMoveType.Incoming))
                            {
                                if (kvtStat == DocSendStt.DocShipped)
                                {
                                    switchRouteToNext = true;
                                }
                            }
                        }

                        // A status object value of "0" turns off the status update for TIC
                        // exchange. Convert.ToInt32 throws if the value is not numeric.
                        if (!String.IsNullOrEmpty(SDOCSTATUS4Object) && Convert.ToInt32(SDOCSTATUS4Object) == 0 && xChgCode == DFXchgCode.TIC)
                        {
                            needToAddOper = false;
                        }
                        // A shipped receipt updates the status only if the invoice is currently
                        // Received or the last operation was NaklFormedInDB.
                        if (needToAddOper && kvtStat == DocSendStt.DocShipped && currNaklStatus != (int)NaklStatus.Received &&
                            lastOperStatCode != DocSendStt.NaklFormedInDB)
                        {
                            needToAddOper = false;
                        }

                        // A pending revoke, marked by a last operation of RevokeSent, blocks the
                        // status update.
                        if (lastOperStatCode == DocSendStt.RevokeSent)
                        {
                            needToAddOper = false;
                        }
                        // Covering forms in the Received or InShipped state turn the update back
                        // on after the rules above. The next check then narrows it again.
                        if (!needToAddOper && NaklFunction.IsCoveringForm(_RepsIntf.GetFormCodeByCardCode(brCode)))
                        {
                            if (currNaklStatus == (int)NaklStatus.Received || currNaklStatus == (int)NaklStatus.InShipped)
                            {
                                needToAddOper = true;
                            }
                        }
                        // Example: a covering form with status Received, a shipped receipt and a
                        // last operation of NaklCorrected first gets needToAddOper true at the
                        // check above and then false here.
                        if (NaklFunction.IsCoveringForm(_RepsIntf.GetFormCodeByCardCode(brCode)))
                        {
                            if(currNaklStatus == (int)NaklStatus.Received || currNaklStatus == (int)NaklStatus.InShipped)
                            {
                                if (kvtStat == DocSendStt.DocShipped && lastOperStatCode == DocSendStt.NaklCorrected)
                                {
                                    needToAddOper = false;
                                }
                            }
                        }
                        // For REVOKED, the current operation type decides the outcome. Any type
                        // other than the four listed accepts the revoke, forces the update and
                        // sends a Banned answer. Those four send a NotBaned answer and skip the
                        // item with no journal entry.
                        if (kvtStat == DocSendStt.InRevokeProcess && kvtEdiRpl.Status.Trim().ToUpper() == "REVOKED")
                        {
                            if (currNaklOperType != (int)NaklStatus.RejectedByBuyer &&
                                currNaklOperType != (int)NaklStatus.RejectedBySeller &&
                                currNaklOperType != (int)NaklStatus.Answered &&
                                currNaklOperType != (int)NaklStatus.Returned)
                            {
                                //Скасовуємо - бо тип документу вже не Отвергнут - Отменен - Скасований
                                needToAddOper = true;
                                SendAnswerKVT(NaklKVTType.Banned, brCode, header, answTransport);
                            }
                            else
                            {
                                //Відказуємо у квитанції - бо тип документу Отвергнут - Отменен - Скасований
                                SendAnswerKVT(NaklKVTType.NotBaned, brCode, header, answTransport);
                                continue;
                            }
                        }
                        // Revoke results for Input movement are journaled without a status update.
                        if (kvtStat == DocSendStt.RevokeSuccessful || kvtStat == DocSendStt.RevokeFailed)
                        {
                            if(moveType == DocMoveType.Input) { needToAddOper = false; }
                        }
                        // A shipped receipt that arrives after a delivered one does not update the
                        // status.
                        if (kvtStat == DocSendStt.DocShipped && lastOperStatCode == DocSendStt.DocDelivered)
                        {
                            needToAddOper = false;
                        }
                        // Only shipped, cancelled and cancelled-by-recipient receipts change the
                        // invoice status. Every other state keeps the current status.
                        switch (kvtStat)
                        {
                            case DocSendStt.DocShipped:
                                currNaklStatus = (int)NaklStatus.InShipped;
                                break;
                            case DocSendStt.DocCancelled:
                                currNaklStatus = (int)NaklStatus.Cancelled;
                                break;
                            case DocSendStt.DocCancelledByRecip:
                                currNaklStatus = (int)NaklStatus.CancelledByRecip;
                                break;
                        }
                        // A missing or unparseable operation time leaves DateTime.MinValue, which
                        // is then passed as the operation date.
                        DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.HDR_TaxDocTime),
                            "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime operDateTime);
                        // The base document date also becomes DateTime.MinValue on failure, which
                        // the later Date > MinValue test uses to skip setting the D2 date.
                        DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.BASE_DOC_DATE), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime add2DateBaseTry);
                        if (!switchRouteToNext)
                        {
                            long brCodeResult;
                            if (needToAddOper)
                            {
                                // The status path adds the journal operation with a send state and
                                // then stores the invoice status. Cancellation moves the route on
                                // as a payment document, and a recipient cancellation under
                                // OnlyAdd2 ends the route. D2 forms with a valid base date get
                                // their recipient date set.
                                brCodeResult = _RepsIntf.AddCardJournalOperWithSendStt(brCode, kvtEdiRpl.FileName, OperFileType.ReportOrAttachment,
                                    kvtStat, null, msgItem.Body, null, 2, null, operator_name: _Ctx.UserLogin, msgWay: msgWay, datetime: operDateTime);
                                _NaklIntf.SetNaklSendStatus(brCode, null, (NaklStatus)currNaklStatus);
                                if (currNaklStatus == (int)NaklStatus.Cancelled)
                                {
                                    _RepsIntf.DFSwitchDocToNextRoute(brCode, SDoc.PaymentDocument);
                                }
                                if (_NaklIntf.GetProcSpeciality(brCode) == NaklProcSpeciality.OnlyAdd2 && kvtStat == DocSendStt.DocCancelledByRecip)
                                {
                                    _RepsIntf.DFSetRouteEnded(brCode);
                                }
                                if (NaklFunction.IsD2Form(ZvitInterface.ObjHelper.GetReps.GetFormCodeByCardCode(brCode)) && add2DateBaseTry.Date > DateTime.MinValue)
                                {
                                    _NaklIntf.SetNaklAdd2RcpDate(brCode, add2DateBaseTry.Date, true);
                                }
                            }
                            else
                            {
                                // The plain path only records the operation. It still writes the
                                // status unless that status is InShipped, so a shipped receipt
                                // here leaves the stored status as it was.
                                brCodeResult = _RepsIntf.AddCardJournalOper(brCode, kvtEdiRpl.FileName, OperFileType.ReportOrAttachment,
                                    kvtStat, null, msgItem.Body, null, 2, null, operator_name: _Ctx.UserLogin, msgWay: msgWay, datetime: operDateTime);
                                if (currNaklStatus != (int)NaklStatus.InShipped)
                                {
                                    _NaklIntf.SetNaklSendStatus(brCode, null, (NaklStatus)currNaklStatus);
                                }
                            }
                            // Whichever journal operation was added is reported to the receive
                            // protocol.
                            rcvPrt.AddOperation(brCodeResult);
                        }
                        // The SDO version from the header is stored for the card even when
                        // switchRouteToNext skipped the journal operation.
                        long? newSdoVer = header.SdoDocVer;
                        if (newSdoVer.HasValue && brCode > 0)
                            _RepsIntf.SetSdoLastVer(brCode, header.SdoDocVer.Value);
                        continue;
                    }
                }
            }
            // Reaching the end of the items returns 0. Only the access-denied and missing-document
            // cases return -1.
            return 0;
        }
    }
}
