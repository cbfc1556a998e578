/*
 * Imports financial reporting documents, and receipts for them, from an incoming EDI message, and
 * mails a receipt back for each imported document card. ProcessMessage accepts only messages with
 * mask 10200 addressed to the firm EDRPOU from the context set by Init, then walks the nested
 * items of the message root. For each XML item it removes the signature wrapping and reads route
 * and EDRPOU values to choose duplicate handling. It then imports the item through IReps, adjusts
 * its stored ROUTE, journals it, stores XBRL attachments with their signatures and sends a status
 * "D" receipt. For each receipt item it records the mapped status on the document found by file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZvitInterface.Mail;
using System.Xml;
using DMF.Config;
using DMF.Document;

namespace ZvitShared.MailFiltering.Filters
{
    public class IFRSMailFilter : IMailProcessor
    {
        /// <summary>
        /// Prefix for the log source names passed to Logger.
        /// </summary>
        private static readonly string className = "IFRSMailFilter.";

        /// <summary>
        /// Resolved once per instance from the current DMF environment provider. The 'as' cast
        /// leaves the field null if the provider returns an object of another type.
        /// </summary>
        private ZvitInterface.IReps _RepsIntf = DMF.Config.DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IReps)) as ZvitInterface.IReps;
        private ZvitInterface.INakl _NaklIntf = DMF.Config.DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.INakl)) as ZvitInterface.INakl;
        private ZvitInterface.RTFDoc.IRTFs _RTFIface = ZvitInterface.ObjHelper.GetRTFs;
        /// <summary>
        /// Set by Init. ProcessMessage reads the firm code, EDRPOU, name, user and bundled
        /// organisation codes from it, so Init must run first.
        /// </summary>
        private ZvitShared.Helpers.Ctx _Ctx;

        #region IMailProcessor Members

        public void AfterSendMessage(ZvitInterface.MailAddrType addrType, ZvitInterface.Mail.MailHeader header,
            long docSignId, long idOrg)
        {
        }

        public void BeginProcess(IMailReceivePrt mailProto)
        {
        }

        public void EndProcess(IMailReceivePrt mailProto)
        {
        }

        public void Init(ZvitShared.Helpers.Ctx context)
        {
            _Ctx = context;
        }

        public long ProcessMessage(
            ZvitInterface.ZMailFile mf, // объект для работы с загруженным из транспорта файлом
            string dataFileName,
            ZvitInterface.ExchangeMsgWay exchangeMsgWay,
            ZvitInterface.Mail.MailHeader header, // заголовок
            byte[] body, // тело письма
            byte[] docBody, // тело док-та - без EDI-контейнера
            IMailReceivePrt mailProto, // протокол, для вывода инфы, может быть null
            IMailAnswTransport mailAnswTransport, // транспорт для почтового ответа
            ZvitShared.EDI.EDIMessage EDIMessage) // EDI-message
        {

            // LoadXBRL fills mr, which is then passed to AddXBRLP7S for that attachment's
            // signatures; because it is declared once, it carries over between attachments and
            // items. rez stays -1 until some item completes.
            long mr = 0;
            long rez = -1;

            // якщо маска не 10200 - виходимо
            if (header.GetValue(ZvitInterface.Mail.MailHeader.HeaderKeys.MaskId, "0") != "10200")
            {
                return rez;
            }

            // якщо не для нас - виходимо
            if (header.GetValue(ZvitInterface.Mail.MailHeader.HeaderKeys.RenameOrgId, "") != _Ctx.FirmEDRPOU)
            {
                // The addressee check is an exact, case-sensitive comparison with the firm EDRPOU.
                return rez;
            }

            // тип отримання документа
            var MoveType = ZvitInterface.DocMoveType.Incoming;
            // UseRTF "1" switches to InOutgoing. This changes the import's replace-org code, its
            // extra EDRPOU and one of its flags, as well as the move type used to look up the
            // document linked by P_DOCID.
            if (header.GetValue(ZvitInterface.Mail.MailHeader.HeaderKeys.UseRTF, "") == "1")
            {
                MoveType = ZvitInterface.DocMoveType.InOutgoing;
            }

            // имя файла из заголовка, используется в журнале операций
            string pImpFilesTransFileName = header.GetValue(ZvitInterface.Mail.MailHeader.HeaderKeys.FileName, dataFileName);

            // An EDI message without nested items throws here, and nothing in this method catches
            // it.
            if (EDIMessage.MessageRoot.NestedItems.Count == 0)
            {
                throw new InvalidOperationException("Message is empty");
            }

            var globCfg = ZvitInterface.ObjHelper.GetGlobalConfig;

            foreach (var item in EDIMessage.MessageRoot.NestedItems)
            {
                // Only MEDOC_XML, GOV_XML and MEDOC_KVT items are handled; items of other types
                // are passed over and leave rez unchanged.
                if (item.Type == ZvitShared.EDI.EDIMessage.MsgItemType.MEDOC_XML || item.Type == ZvitShared.EDI.EDIMessage.MsgItemType.GOV_XML)
                {
                    ZvitInterface.UniCrypt.USCBuffType buffType =
                        ZvitInterface.UniCrypt.UniCryptWrapper.Buffer_GetType(item.Body);

                    int cadesExtractResult = 0;

                    var docData = item.Body;
                    List<ZvitInterface.UniCrypt.UAExtCertInfo> certInfoList = null;

                    // Signed or encrypted bodies are unwrapped to their data block, and the signer
                    // count returned is not used. CAdES-BES goes through CadesSkipSign, and any
                    // other buffer type is imported as it is.
                    if (buffType == ZvitInterface.UniCrypt.USCBuffType.P7S ||
                        buffType == ZvitInterface.UniCrypt.USCBuffType.ENCRYPTED ||
                        buffType == ZvitInterface.UniCrypt.USCBuffType.P7M)
                    {
                        ProcessWithUniCrypt(item.Body, out docData, out certInfoList, out ZvitInterface.UniCrypt.UAExtCertInfo? _);
                    }
                    else if (buffType == ZvitInterface.UniCrypt.USCBuffType.CADES_BES)
                    {
                        cadesExtractResult = Mechanics.Mailer.CadesSkipSign(item.Body, out docData, out List<byte[]> _, out certInfoList);
                    }

                    // Only the CAdES path can set a nonzero code. That code is logged by its
                    // CryptErrors name and the item is skipped.
                    if (cadesExtractResult != 0)
                    {
                        string mess = "CODE: " + (ZvitInterface.UniCrypt.CryptErrors)cadesExtractResult;
                        Logger.LogError(className + "ImportFromEDIContainer", mess);
                        continue;
                    }

                    // откроем FILE.XML и ищем FILE.XML/ZVIT/ORG/CARD/DOCUMENT/ROW_NAME = "EDRPOU_A" и save as value
                    int pKVTMarker = 0;
                    string pEdrpouA = null;
                    string pEdrpou = null;
                    // Any load or XPath failure is swallowed, leaving route 0 and both EDRPOU
                    // values null, which selects the copy-or-same duplicate mode below. A ROUTE
                    // value that is not an integer also leaves 0.
                    try
                    {
                        //extract values
                        using (System.IO.MemoryStream mem = new System.IO.MemoryStream(docData))
                        {
                            XmlDocument newDoc = new XmlDocument();
                            // With no resolver, external resources referenced by the XML are not
                            // fetched during Load.
                            newDoc.XmlResolver = null;
                            newDoc.Load(mem);
                            pEdrpouA = newDoc.SelectSingleNode("/ZVIT/ORG/CARD/DOCUMENT/ROW[@NAME='EDRPOU_A']/VALUE")?.FirstChild?.Value;
                            if (int.TryParse(newDoc.SelectSingleNode("/ZVIT/ORG/CARD/DOCUMENT/ROW[@NAME='ROUTE']/VALUE")?.FirstChild?.Value, out var route))
                            {
                                pKVTMarker = route;
                            }

                            pEdrpou = newDoc.SelectSingleNode("/ZVIT/ORG/FIELDS/EDRPOU")?.FirstChild?.Value;
                        }
                    }
                    catch
                    {
                    }

                    ZvitInterface.TypeImpDup pTypeImpDup;
                    // Only routes 3 and 4 can yield ShowMsgWhenDocumentIsSame, and only when
                    // EDRPOU_A matches the firm EDRPOU ignoring case. For example, route 4 with
                    // the firm's own EDRPOU_A gives ShowMsg, while route 2, or a different
                    // EDRPOU_A, gives WhenDocumentIsCopy_Or_SameDocExists.
                    if (pKVTMarker != 3 && pKVTMarker != 4)
                    {
                        pTypeImpDup = ZvitInterface.TypeImpDup.WhenDocumentIsCopy_Or_SameDocExists;
                    }
                    else
                    {
                        if (string.Compare(_Ctx.FirmEDRPOU, pEdrpouA, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            pTypeImpDup = ZvitInterface.TypeImpDup.ShowMsgWhenDocumentIsSame;
                        }
                        else
                        {
                            pTypeImpDup = ZvitInterface.TypeImpDup.WhenDocumentIsCopy_Or_SameDocExists;
                        }
                    }

                    // получить код РТФ из загруженного отчета
                    var pImpFilesLocalCode = _RepsIntf.ImportUNIXMLDoc(
                        header.GetValue(ZvitInterface.Mail.MailHeader.HeaderKeys.FileName), //pFileNameXML
                        docData,
                        null, // pDataStream
                        _Ctx.FirmCode, // pImpOrg
                        false, // pIsServer
                        false, // pForceUpdateIfExists
                        null, // pNaklImpInfo
                        _Ctx.IdUser, // pUserId 
                        MoveType, // pMoveType
                        true, // pSaveToHistory
                        false, // pForm66Correction
                        null, // pDifInfoSaver
                        false, //  pCreateUniqueFilesNames
                        pTypeImpDup, // pTypeImpDup
                        -1, // pReplaceDocCode
                        MoveType == ZvitInterface.DocMoveType.InOutgoing ? _Ctx.FirmCode : -1, // pReplaceOrgCode
                        false,
                        MoveType != ZvitInterface.DocMoveType.InOutgoing,
                        null,
                        null,
                        false,
                        null,
                        //дополнительный EDRPOU
                        MoveType == ZvitInterface.DocMoveType.InOutgoing ? pEdrpou : _Ctx.FirmEDRPOU);
                    // The import above passes the firm as replace org and the XML's FIELDS/EDRPOU
                    // as the extra EDRPOU for InOutgoing, and otherwise -1 and the firm EDRPOU. A
                    // null or empty result returns at once with the current rez, so the remaining
                    // items of the message are not processed.
                    if (pImpFilesLocalCode == null || pImpFilesLocalCode.Count < 1)
                    {
                        return rez;
                    }
                    var impFilesRow = pImpFilesLocalCode[0];
                    // Only the first row is used. A row without a positive card code skips all
                    // follow-up work but still counts as success below.
                    if (impFilesRow != null && impFilesRow.pImpFilesCardCode > 0)
                    {
                        string pP_DOCID = null;
                        long kvtMarker;
                        // The document is disposed at the end of this block, after every ROUTE
                        // change has been saved.
                        using (var doc = _RepsIntf.OpenDocument(impFilesRow.pImpFilesCardCode, true))
                        {
                            var impFilesDoc = doc.GetDocumentInstance() as DMF.Document.VisualDocument;
                            if (impFilesDoc.GetPropertyInfoByName("P_DOCID") != null)
                            {
                                pP_DOCID = impFilesDoc.GetStringValue("P_DOCID");
                            }

                            // These two form codes get a fixed ROUTE of 2 and 1 before it is read.
                            // They therefore never reach the 3/4 branch and always get
                            // SetXBRLRoute further down.
                            if (doc.FormCode == 19632)
                            {
                                impFilesDoc.SetValue("ROUTE", 2);
                                doc.SaveDocument(_RepsIntf);
                            }
                            if (doc.FormCode == 19633)
                            {
                                impFilesDoc.SetValue("ROUTE", 1);
                                doc.SaveDocument(_RepsIntf);
                            }

                            // kvtMarker keeps the ROUTE read here even after the branch below
                            // rewrites it. A stored route 3 becomes 1 or 4 in the document but
                            // still skips SetXBRLRoute, while route 4 still calls it.
                            kvtMarker = impFilesDoc.GetLongValue("ROUTE");
                            if (kvtMarker == 3 || kvtMarker == 4)
                            {
                                if (string.Compare(_Ctx.FirmEDRPOU, impFilesDoc.GetStringValue("EDRPOU_A"), StringComparison.InvariantCultureIgnoreCase) == 0)
                                {
                                    impFilesDoc.SetValue("ROUTE", 1);
                                    doc.SaveDocument(_RepsIntf);
                                }
                                else
                                {
                                    // When EDRPOU_A belongs to another organisation, the document
                                    // is marked route 4 and put into the signing registry together
                                    // with the original, still signed item body.
                                    impFilesDoc.SetValue("ROUTE", 4);
                                    doc.SaveDocument(_RepsIntf);

                                    _RepsIntf.SetDocumentToSigningReestr(impFilesRow.pImpFilesCardCode, item.Body, item.FileName, false);
                                }
                            }
                        }

                        // P_DOCID is read only when the document defines that property. When a
                        // document with that id is found with a positive code, it gets a card link
                        // to the imported one.
                        if (!string.IsNullOrEmpty(pP_DOCID))
                        {
                            var linkedXbrlCode = _RepsIntf.GetDocumentById(pP_DOCID, _Ctx.FirmCode, MoveType);
                            if (linkedXbrlCode > 0)
                            {
                                _RTFIface.AddRdcardLink(linkedXbrlCode, impFilesRow.pImpFilesCardCode);
                            }
                        }

                        // добавление документа в стат учёт
                        rez = _RepsIntf.AddCardJournalOperWithSendStt(impFilesRow.pImpFilesCardCode, pImpFilesTransFileName,
                            ZvitInterface.OperFileType.TO_SERVER_FROM_FILE,
                            ZvitInterface.DocSendStt.Loaded, string.Empty, body, null, null, null, null, _Ctx.UserLogin,
                            exchangeMsgWay);



                        if (kvtMarker != 3)
                        {
                            _RepsIntf.SetXBRLRoute(impFilesRow.pImpFilesCardCode, _Ctx.FirmEDRPOU);
                        }

                        _RepsIntf.SavePackDocSTT(impFilesRow.pImpFilesCardCode,
                            ZvitInterface.DocSendStt.Loaded);

                        // mailProto may be null, in which case no protocol text is written.
                        mailProto?.AddText("Фінансова звітність за МСФЗ у форматі iXBRL", $"Отримано документ: [{impFilesRow.pImpFilesFormCharCode}] {impFilesRow.pImpFilesDocName}");

                        // Only DOC_ATTACHMENT children with KIND "XBRL" are stored. LoadXBRL,
                        // called right after AddXBRL, fills mr and may change pFileName, and mr
                        // then identifies each nested signature passed to AddXBRLP7S.
                        foreach (ZvitShared.EDI.EDIMessage.MsgItem mi in item.NestedItems)
                        {
                            if (mi.Type == ZvitShared.EDI.EDIMessage.MsgItemType.DOC_ATTACHMENT)
                            {
                                if (mi.HeaderItems.TryGetValue("KIND", out string Kind) && Kind == "XBRL")
                                {
                                    mi.HeaderItems.TryGetValue("FILENAME", out string pFileName);
                                    _RepsIntf.AddXBRL(impFilesRow.pImpFilesCardCode, mi.Body, pFileName);

                                    _RepsIntf.LoadXBRL(impFilesRow.pImpFilesCardCode, ref mr, ref pFileName);

                                    foreach (ZvitShared.EDI.EDIMessage.MsgItem _mi in mi.NestedItems)
                                    {
                                        if (_mi.Type == ZvitShared.EDI.EDIMessage.MsgItemType.DOC_ATTACHMENT_SIGN)
                                        {
                                            _mi.HeaderItems.TryGetValue("CERTINFO", out string certinfo);
                                            // Encoded carriage returns in CERTINFO are turned back
                                            // into CRLF line breaks.
                                            _RepsIntf.AddXBRLP7S(mr, _mi.Body, certinfo.Replace("&#x0D;", "\r\n"));
                                        }
                                    }
                                }
                            }
                        }

                        #region SendKvtIfOrgIsSender
                        // Builds the receipt text from the resource template out of the sender's
                        // address, name and id, the firm EDRPOU and name, the addressee id, the
                        // current date and time, and the document's form code and name.
                        var rpl_msg_00 = string.Format(Resource.NaklResource.NaklKvt1Raw,
                            header.GetValue(MailHeader.HeaderKeys.AnswerAdress),
                            header.GetValue(MailHeader.HeaderKeys.OrgName),
                            header.GetValue(MailHeader.HeaderKeys.OrgGOV_ID),
                            _Ctx.FirmEDRPOU,
                            _Ctx.FirmName,
                            header.GetValue(MailHeader.HeaderKeys.RenameOrgGOV_ID),
                            DateTime.Now.ToShortDateString(),
                            DateTime.Now.ToShortTimeString(), impFilesRow.pImpFilesFormCharCode,
                            impFilesRow.pImpFilesDocName);

                        // The receipt header reverses the roles in the incoming mail: the firm
                        // becomes sender and answer address, and the original sender's address,
                        // name and id fill the recipient fields. It keeps the original FILENAME
                        // and repeats mask 10200 with UseRTF 1.
                        MailHeader hdr = new MailHeader(false, false, 1);
                        hdr.HdrKvtDocType = MailHeader.KvtDocType.EDS_PISM_T;
                        hdr.Add(MailHeader.HeaderKeys.FileName, header.GetValue(MailHeader.HeaderKeys.FileName)); // сохранение имени файла исходного
                        hdr.Add(MailHeader.HeaderKeys.OrgId, _Ctx.FirmEDRPOU);
                        hdr.Add(MailHeader.HeaderKeys.AnswerAdress, _Ctx.FirmEDRPOU);
                        hdr.Add(MailHeader.HeaderKeys.OrgName, _Ctx.FirmName);
                        hdr.Add(MailHeader.HeaderKeys.OrgGOV_ID, header.GetValue(MailHeader.HeaderKeys.RenameOrgGOV_ID));
                        hdr.Add(MailHeader.HeaderKeys.RenameOrgId, header.GetValue(MailHeader.HeaderKeys.AnswerAdress));
                        hdr.Add(MailHeader.HeaderKeys.RenameOrgName, header.GetValue(MailHeader.HeaderKeys.OrgName));
                        hdr.Add(MailHeader.HeaderKeys.RenameOrgGOV_ID, header.GetValue(MailHeader.HeaderKeys.OrgGOV_ID));
                        hdr.Add(MailHeader.HeaderKeys.DocDate, DateTime.Now.ToString("yyyyMMddHHmmss"));
                        hdr.Add(MailHeader.HeaderKeys.UseRTF, "1");
                        hdr.Add(MailHeader.HeaderKeys.HdrKvtDocType, 0);
                        hdr.Add(MailHeader.HeaderKeys.MaskId, "10200");
                        hdr.Add(MailHeader.HeaderKeys.Theme, Resource.ZvitSharedResource.SubjectReceived);
                        hdr.Add(MailHeader.HeaderKeys.UNIVERSAL_TRANSPORT_PROTOCOL, "WIN");
                        byte[] hdrKvtBlock = hdr.GetBlock();
                        ZvitShared.EDI.EDIMessage.MsgItem catRpl = new ZvitShared.EDI.EDIMessage.MsgItem(ZvitShared.EDI.EDIMessage.MsgItemType.MEDOC_KVT);
                        ZvitInterface.Doc.EDILikeRpl edi = new ZvitInterface.Doc.EDILikeRpl();
                        // The MEDOC_KVT branch below maps status "D" to
                        // DocumentProcessingWithWarnings and uses FileName to look up the
                        // document.
                        edi.FileName = header.GetValue(MailHeader.HeaderKeys.FileName);
                        edi.Status = "D";
                        edi.RplMessage = rpl_msg_00;

                        ZvitShared.EDI.EDIMessage ediMessage = new ZvitShared.EDI.EDIMessage(catRpl);
                        catRpl.Body = edi.ToArray();
                        byte[] kvtEdiBlock = ediMessage.ToBlock();
                        // The mail body is the header block followed directly by the EDI block. It
                        // is named with 32 uppercase hex digits from a new GUID plus ".NAKLKVT"
                        // and addressed to the sender's OrgGOV_ID.
                        byte[] kvtPismoBlock = new byte[hdrKvtBlock.Length + kvtEdiBlock.Length];
                        hdrKvtBlock.CopyTo(kvtPismoBlock, 0);
                        kvtEdiBlock.CopyTo(kvtPismoBlock, hdrKvtBlock.Length);
                        string pFileNameKvt = Guid.NewGuid().ToString("N").ToUpper() + ".NAKLKVT";
                        mailAnswTransport.SendAnswKvt(header.GetValue(MailHeader.HeaderKeys.OrgGOV_ID),
                            pFileNameKvt,
                            kvtPismoBlock, ZvitInterface.MailAddrType.EMail, false,
                            impFilesRow.pImpFilesCardCode, Resource.ZvitSharedResource.SubjectReceived);
                        #endregion
                    }
                    // Reached for every XML item that gets past the import, whether or not a card
                    // was created.
                    rez = 0;
                }

                else if (item.Type == ZvitShared.EDI.EDIMessage.MsgItemType.MEDOC_KVT)
                {
                    ZvitInterface.MessageParsingData.OpInfo pKvtOpInfo;
                    // The receipt body is parsed to its operation block, treated as Medoc interop
                    // when the global config says so. A block that EDILikeRpl cannot load is
                    // skipped.
                    var kvtBlock = ZvitShared.MessageParsing.DocOpParser.ParseOpBlock(item.Body, (globCfg.InteropMode == ZvitInterface.PrgInteropMode.Medoc), out pKvtOpInfo, true, false);

                    var rply = new ZvitInterface.Doc.EDILikeRpl();
                    if (!rply.Load(kvtBlock))
                    {
                        continue;
                    }
                    long pKvtNaklKodKart;

                    #region GetDocumentCardByFileName

                    // поиск документа, на который пришла квитанция, по имени файла
                    pKvtNaklKodKart =
                        _RTFIface.GetPrimaryDocCardCodeFromJrnByFileName(rply.FileName, _Ctx.BundledOrgCodes);
                    if (pKvtNaklKodKart <= 0)
                    {
                        Logger.LogWarning(className + "ImportFromEDIContainer",
                            "Couldn't find document with FILENAME = " + rply.FileName);
                        continue;
                    }

                    #endregion

                    ZvitInterface.DocSendStt pKvtNaklDocStt = ZvitInterface.DocSendStt.Undefined;
                    if (rply.Status == null) //STATUS is EMPTY
                    {
                        Logger.LogError(className + "ImportFromEDIContainer", "STATUS is EMPTY " + rply.FileName);
                        continue;
                    }

                    // The status is trimmed and upper-cased, so " a " maps to DocumentIsProcessed.
                    // In C#, 'continue' inside this switch moves on to the next item, so an
                    // unknown status records nothing.
                    switch (rply.Status.Trim().ToUpper())
                    {
                        case "A":
                            pKvtNaklDocStt = ZvitInterface.DocSendStt.DocumentIsProcessed;
                            break;
                        case "R":
                            pKvtNaklDocStt = ZvitInterface.DocSendStt.DocumentProcessingWasOmitted;
                            break;
                        case "D":
                            pKvtNaklDocStt = ZvitInterface.DocSendStt.DocumentProcessingWithWarnings;
                            break;
                        case "REVOKED":
                            pKvtNaklDocStt = ZvitInterface.DocSendStt.DocumentRevoked;
                            break;
                        case "REVOKESUCCESSFUL":
                            pKvtNaklDocStt = ZvitInterface.DocSendStt.DocumentRevocationSuccessful;
                            break;
                        case "REVOKEFAILED":
                            pKvtNaklDocStt = ZvitInterface.DocSendStt.DocumentRevocationFailed;
                            break;
                        default:
                            Logger.LogWarning(className + "ImportFromEDIContainer",
                                "STATUS value is unknown: " + rply.Status + " FILENAME: " + rply.FileName);
                            continue; //don't know what to do
                    }

                    // The receipt body is journalled on the document found, and the same status is
                    // saved as its package status. Only then does the item count as success.
                    _RepsIntf.AddCardJournalOper(pKvtNaklKodKart, rply.FileName,
                        ZvitInterface.OperFileType.TO_SERVER_FROM_FILE, pKvtNaklDocStt, null,
                        item.Body, null, 2, null, null, _Ctx.UserLogin);
                    _RepsIntf.SavePackDocSTT(pKvtNaklKodKart, pKvtNaklDocStt);
                    rez = 0;
                }
            }
            return rez;
        }

        /// <summary>
        /// The sibling processor list is not needed here and is ignored.
        /// </summary>
        public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
        {
        }
        #endregion

        public int ProcessWithUniCrypt(
            byte[] docBodyWithSigns, // содержит р-нные данные и верхний-нижний блок содержащие подписи
            out byte[] docData
        )
        {
            // Discards the certificate outputs and returns only the signer count.
            return ProcessWithUniCrypt(docBodyWithSigns, out docData, out var _, out var _);
        }

        /// <summary>
        /// Strips the signature wrapping with ParseOpBlock and collects extended certificate data
        /// for the signers. Only signers with a certificate whose extraction returns 0 are added,
        /// and the first of these becomes firstCertExtInfo. The count covers all signers: three
        /// signers, one without a certificate and one failed extraction, give a list of one and a
        /// return of 3. Without parse info or signers, it returns 0 with an empty list and a null
        /// first info.
        /// </summary>
        public int ProcessWithUniCrypt(
            byte[] docBodyWithSigns, // содержит р-нные данные и верхний-нижний блок содержащие подписи
            out byte[] docData,
            out List<ZvitInterface.UniCrypt.UAExtCertInfo> certInfoList,
            out ZvitInterface.UniCrypt.UAExtCertInfo? firstCertExtInfo
        )
        {
            ZvitInterface.IGlobalConfig globCfg = ZvitInterface.ObjHelper.GetGlobalConfig;

            certInfoList = new List<ZvitInterface.UniCrypt.UAExtCertInfo>();
            firstCertExtInfo = null;

            ZvitInterface.MessageParsingData.OpInfo opInfo;
            docData = ZvitShared.MessageParsing.DocOpParser.ParseOpBlock(docBodyWithSigns,
                (globCfg.InteropMode == ZvitInterface.PrgInteropMode.Medoc), out opInfo, true, false);

            ZvitInterface.UniCrypt.UAExtCertInfo extDataTmp = default(ZvitInterface.UniCrypt.UAExtCertInfo);
            if (opInfo != null && opInfo.Signers != null)
            {
                foreach (ZvitInterface.MessageParsingData.OpSigner signer in opInfo.Signers)
                {
                    if (signer.Cert != null)
                    {
                        if (ZvitInterface.UniCrypt.UniCryptWrapper.UCL_Cert_GetExtStructB(signer.Cert, ref extDataTmp) == 0)
                        {
                            if (firstCertExtInfo == null)
                            {
                                firstCertExtInfo = extDataTmp;
                            }
                            certInfoList.Add(extDataTmp);
                        }
                    }
                }

                return opInfo.Signers.Count;
            }

            return 0;
        }
    }
}
