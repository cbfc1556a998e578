/*
 * Handles the extra items that come with an incoming RTF-format document message, and builds the
 * automatic rejection reply. ImportAdditionalItems walks the child items once. Along the way it
 * collects signature images and attachments into local lists, verifies the signature on the
 * document image and on attachments, and updates stored signing data from MEDOC_XML items. After
 * the loop it persists the images, hands deferred attachments to RewriteAttachments, and stores
 * the image appendix unless a MEDOC_XML item set decodedCert. SendAutoRejectRpl sends an "R" reply
 * to the original sender and, in some cases, journals the rejection against the card.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.MessageParsing;
using static ZvitInterface.Mail.MailHeader;
using static ZvitInterface.Mail.ExchangeHeader;
using ZvitInterface.RTFDoc;

namespace ZvitShared.MailFiltering.Filters
{
    /// <summary>
    /// Фільтр обробки вхіднх повідомлень з документами формату RTF
    /// </summary>
    public partial class RTFDocMailFilter : IMailProcessor
    {
        /// <summary>
        /// Імпорт дополнительных файлов
        /// </summary>
        private void ImportAdditionalItems(long cardCode, string fileName, SDoc sDocType,
            List<ZvitInterface.UniCrypt.UAExtCertInfo> docCertInfo,
            List<EDI.EDIMessage.MsgItem> childItems, bool forDocument, DocMoveType moveType, int routePosition,
            bool isKvt, bool isFirstSignatureToCounterparty = false)
        {
            // These crypto out-variables are shared across loop iterations; only the attachment
            // branch fills them through CadesCheckSign, and tmpData receives the merge result.
            byte[] ocspNonce = null;
            List<byte[]> allCerts = null;
            UATSInfo tsInfo = default(UATSInfo);
            List<UATSInfo> tsArchiveInfo = null;
            List<UAOCSPCertInfo> ocspRespInfo = null;
            byte[] tmpData = null;
            // signImages gathers every DOC_SIGN_IMAGE for saving after the loop; appendixItems
            // gathers attachments only when forDocument is false.
            List<RepSignImage> signImages = new List<RepSignImage>();
            List<RtfAppendixe> appendixItems = new List<RtfAppendixe>();
            // rtfAppendix and forRTF hold the DOC_IMAGE item; a later DOC_IMAGE overwrites an
            // earlier one, so at most one image appendix is stored at the end.
            RtfAppendixe rtfAppendix = null;
            byte[] forRTF = null;
            IAppendixRD appendixReps = DMFEnvironment.GetObject<IAppendixRD>();
            // Set when a MEDOC_XML item's stored sign file already has at least as many signers as
            // the incoming one; it suppresses storing the image appendix.
            bool decodedCert = false;
            // Evaluated once before the loop; it lets MEDOC_XML signatures be accepted even when
            // no signer certificate carries the firm's EDRPOU.
            bool isConditionForDOCSIGN = RTFDocMailFilterHelper.IsConditionForDOCSIGNPassed(cardCode, isFirstSignatureToCounterparty);
            foreach (EDI.EDIMessage.MsgItem msgItem in childItems)
            {
                if (msgItem.Type == EDI.EDIMessage.MsgItemType.DOC_SIGN_IMAGE)
                {
                    // SIGNSTATE is read through the indexer, so an item without it throws; DRFO,
                    // SIGNERNAME, SIGNERPOSNAME and SIDE are optional and stay null when absent.
                    DocSignState sstate = (DocSignState)Convert.ToInt32(msgItem.HeaderItems["SIGNSTATE"]);
                    string drfo; msgItem.HeaderItems.TryGetValue("DRFO", out drfo);
                    string signerName;
                    string signerPosName;
                    string side;
                    msgItem.HeaderItems.TryGetValue("SIGNERNAME", out signerName);
                    msgItem.HeaderItems.TryGetValue("SIGNERPOSNAME", out signerPosName);
                    msgItem.HeaderItems.TryGetValue("SIDE", out side);
                    // Side is -1 when the SIDE header is missing or empty; a non-numeric value
                    // makes int.Parse throw.
                    signImages.Add(new RepSignImage
                    {
                        Data = msgItem.Body,
                        SignerDrfo = drfo,
                        SignerPosName = signerPosName,
                        SignState = sstate,
                        SignerName = signerName,
                        Side = string.IsNullOrEmpty(side)?-1:int.Parse(side)
                    });
                }
                else if (msgItem.Type == EDI.EDIMessage.MsgItemType.DOC_IMAGE)
                {
                    // Without a FILENAME header the item ID is used as the file name.
                    if (!msgItem.HeaderItems.TryGetValue("FILENAME", out string filename)) filename = msgItem.ID;
                    byte[] fileData = msgItem.Body;
                    byte[] fileDataHashed; // Повертає хэшированные данные если тип подписи PKCS7WithHashing
                    ZvitInterface.MessageParsingData.OpInfo opInfo = new ZvitInterface.MessageParsingData.OpInfo();
                    // Buffer types 5, 14 and 2 reject the image outright, even for a first
                    // signature to the counterparty.
                    switch (UniCryptWrapper.Buffer_GetType(fileData))
                    {
                        case (USCBuffType)5:
                        case (USCBuffType)14:
                        case (USCBuffType)2:
                            throw new EDIMessageItemIncorrectException($"Графічне представлення документа має невідповідний формат підписів: {UniCryptWrapper.Buffer_GetType(fileData).ToString()}", msgItem.Type);
                    }
                    // Any type other than 1000 is rejected unless this is the first signature to
                    // the counterparty, in which case the image passes on.
                    if (UniCryptWrapper.Buffer_GetType(fileData) != (USCBuffType)1000 &&
                        !isFirstSignatureToCounterparty)
                        throw new EDIMessageItemIncorrectException("Документ містить непідписане графічне представлення.", msgItem.Type);
                    // A zero result means verification succeeded; any other value is treated as a
                    // CryptErrors code below.
                    int verifyRes = DocOpParser.SkipCadesSign(fileData, out fileDataHashed, opInfo, new ZvitInterface.SignCheckParams(), _Ctx.IdUser, false, true);
                    // For a first signature to the counterparty a failed check is ignored, and
                    // processing continues with whatever fileDataHashed holds.
                    if (verifyRes != 0 && !isFirstSignatureToCounterparty)
                    {
                        Logger.LogError("Помилка перевірки підпісу під час обробки вхідних документів " +
                            fileName + ": " + ((CryptErrors)verifyRes).ToString());
                        // The whole failing buffer is logged in base64 so it can be inspected
                        // later.
                        Logger.LogError("BAD_SIGN: " + Convert.ToBase64String(fileData));
                        // An untrusted certificate or CRL raises the typed exception carrying that
                        // code; every other error becomes a plain Exception.
                        if ((CryptErrors)verifyRes == CryptErrors.BDERR_NOT_TRUSTED_CERT_OR_CRL)
                            throw new EDIMessageItemIncorrectException("Криптографічна помилка перевірки підпису рутовим сертифікатом " +
                                fileName + ": " + ((CryptErrors)verifyRes).ToString(), CryptErrors.BDERR_NOT_TRUSTED_CERT_OR_CRL);
                        throw new Exception("Помилка перевірки підпісу під час обробки вхідних документів " +
                            fileName + ": " + ((CryptErrors)verifyRes).ToString());
                    }
                    // Data gets the content returned by SkipCadesSign, while the full signed
                    // buffer is kept in forRTF and attached as the appendix signature after the
                    // loop.
                    rtfAppendix = new RtfAppendixe();
                    
                    rtfAppendix.CardCode = cardCode;
                    rtfAppendix.FileName = filename;
                    rtfAppendix.CadesUsed = true;
                    rtfAppendix.Data = fileDataHashed;
                    rtfAppendix.CadesUsed = true;
                    rtfAppendix.IdOrg = _Ctx.FirmCode;
                    rtfAppendix.IsPDF = true;
                    forRTF = fileData;
                }
                else if (msgItem.Type == EDI.EDIMessage.MsgItemType.DOC_ATTACHMENT)
                {
                    IAppendixRD repsA = DMFEnvironment.GetObject<IAppendixRD>();
                    // Only non-empty DOC_ATTACHMENT_SIGN nested items are collected; their order
                    // decides which one is checked first below.
                    List<byte[]> dataVers = new List<byte[]>();
                    // Формуємо список Доп. файлов
                    foreach (EDI.EDIMessage.MsgItem attachDataItem in msgItem.NestedItems)
                        if (attachDataItem.Type == EDI.EDIMessage.MsgItemType.DOC_ATTACHMENT_SIGN && attachDataItem.Body.Length > 0)
                            dataVers.Add(attachDataItem.Body);


                    // FILENAME is required for attachments; a missing header throws.
                    RtfAppendixe appendix = new RtfAppendixe()
                    {
                        CardCode = cardCode,
                        Data = msgItem.Body,
                        FileName = msgItem.HeaderItems["FILENAME"],
                        IdOrg = _Ctx.FirmCode
                    };

                    if (msgItem.HeaderItems.ContainsKey("IMPDATE"))
                    {
                        // An IMPDATE not matching the exact day.month.year hour:minute:second
                        // pattern is silently ignored, and ImpDate keeps its default.
                        try { appendix.ImpDate = DateTime.ParseExact(msgItem.HeaderItems["IMPDATE"], "dd.MM.yyyy HH:mm:ss", 
                                CultureInfo.InvariantCulture); } catch { }
                    }
                    // APTYPE and BATCH must be numeric when present, or Convert.ToInt32 throws.
                    if (msgItem.HeaderItems.ContainsKey("APTYPE"))
                        appendix.AppendixType = (AppendixType)Convert.ToInt32(msgItem.HeaderItems["APTYPE"]);

                    if (msgItem.HeaderItems.ContainsKey("BATCH"))
                        appendix.Batch = Convert.ToInt32(msgItem.HeaderItems["BATCH"]);

                    // виявляємо обрамлення і перевіряємо підпис. Актуально для відправлення з ДПС
                    if (dataVers.Count == 0 && (UniCryptWrapper.Buffer_GetType(msgItem.Body) == (USCBuffType)1000))
                    {
                        appendix.Data = msgItem.Body;
                        appendix.CadesUsed = true;
                    }

                    // Only the first signature item is type-checked and verified. When the body
                    // itself was type 1000 and had no signature items, CadesUsed is already true
                    // and this branch is skipped.
                    if (!appendix.CadesUsed && dataVers.Count > 0 && (UniCryptWrapper.Buffer_GetType(dataVers[0]) == (USCBuffType)1000))
                    {
                        // Overwrites the method-level out-variables; a zero return means the
                        // signature is valid.
                        var checkRes = UniCryptWrapper.CadesCheckSign(dataVers[0], true,
                            out allCerts, out tsInfo, out tsArchiveInfo, out ocspRespInfo, out ocspNonce);

                        if (checkRes != 0)
                        {
                            Logger.LogError("Помилка перевірки підпісу під час обробки вхідних документів " +
                                fileName + ": " + ((CryptErrors)checkRes).ToString());
                            Logger.LogError("BAD_SIGN: " + Convert.ToBase64String(dataVers[0]));
                            throw new Exception("Помилка перевірки підпісу під час обробки вхідних документів " +
                                fileName + ": " + ((CryptErrors)checkRes).ToString());
                        }

                        // A non-empty OCSP nonce makes the first signature buffer itself the
                        // stored data; otherwise the signatures are merged with the body.
                        if (ocspNonce != null && ocspNonce.Any())
                        {
                            appendix.Data = dataVers[0];
                            appendix.CadesUsed = true;
                        }
                        else
                        {   // спроба побудови ОМПП з декількох файлів
                            // Every type-1000 signature joins the merge, including dataVers[0];
                            // other types are dropped.
                            List<byte[]> cadesList = new List<byte[]>();
                            foreach (byte[] vByte in dataVers)
                            {
                                if (UniCryptWrapper.Buffer_GetType(vByte) == (USCBuffType)1000)
                                {
                                    cadesList.Add(vByte);
                                }
                            }

                            if (cadesList.Any())
                            {
                                // If the merge returns non-zero, the appendix keeps the raw body,
                                // CadesUsed stays false, and no error is raised.
                                if (UniCryptWrapper.MergeSignedData(msgItem.Body, cadesList, false, ref tmpData) == 0)
                                {
                                    // Data is set to the merge result held in tmpData.
                                    appendix.Data = tmpData;
                                    appendix.CadesUsed = true;
                                }
                            }
                        }
                    }

                    // With forDocument the attachment is stored at once with status Unknown;
                    // otherwise it waits for RewriteAttachments after the loop.
                    if (forDocument)
                    {
                        repsA.AddFile(_Ctx.FirmCode, appendix, FileStatuses.Unknown);
                    }
                    else
                    {
                        appendixItems.Add(appendix);
                    }
                }
                else if (msgItem.Type == EDI.EDIMessage.MsgItemType.MEDOC_XML)
                {
                    byte[] msgResult;
                    List<UAExtCertInfo> cInfo;
                    UAExtCertInfo? tsCertInfo;
                    var gc = ObjHelper.GetGlobalConfig;
                    // Continues only on a positive result; cInfo then holds the signer
                    // certificates that the checks below rely on.
                    if (ProcessWithUniCrypt(msgItem.Body, out msgResult, out cInfo, out tsCertInfo) > 0)
                    {
                        bool found = false;
                        foreach (UAExtCertInfo ci in cInfo)
                        {
                            // The EDRPOU comparison ignores case, and the first match ends the
                            // search.
                            if (string.Compare(ci.EDRPOU, _Ctx.FirmEDRPOU, true) == 0)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found || isConditionForDOCSIGN) // документ адресований цій підприємці - приймаємо підпис
                        {
                            ZvitData.RepDS.DOCSIGNDataTable dst = ObjHelper.GetReps.GetDocumentSigningData(
                                 cardCode, null);
                            // Only in the new exchange mode, for an outgoing move with no stored
                            // row, is a row created from this message and saved. dst is then
                            // nulled so the signer-count comparison below is skipped for this
                            // item.
                            if (_NewSdoXchg)
                            {
                                // Принтимаемо только первую дату
                                if (moveType == DocMoveType.Outcome)
                                {
                                    if (dst == null || dst.Count == 0)
                                    {
                                        dst = Helpers.SignHelper.CreateDocSignFromMail(_Ctx.FirmCode, cardCode, fileName, sDocType, msgItem.Body ,cInfo);
                                        ObjHelper.GetReps.SaveDocSignRow(dst);
                                        dst = null;
                                        // The signer is saved only when GetDocSignerCert returns a
                                        // certificate for the firm's EDRPOU.
                                        if (cInfo != null && cInfo.Count!=0)
                                        {
                                            // Сохраняем подписанта

                                            var signer2= Helpers.SignHelper.GetDocSignerCert(cInfo, this._Ctx.FirmEDRPOU);
                                            if (signer2.HasValue)
                                            {

                                                ObjHelper.GetReps.SaveDocSigner(
                                                    cardCode: cardCode,
                                                    signer : signer2.Value.Name,
                                                    requested : false
                                                    );
                                            }

                                        }
                                    }
                                }
                            }

                            if (dst != null && dst.Count > 0)
                            {
                                ZvitInterface.MessageParsingData.OpInfo opInfo;
                                // Only the first stored row's sign file is parsed, and the
                                // civil-service interop mode changes how it is read.
                                DocOpParser.ParseOpBlock(dst[0].SIGNFILE, gc.InteropMode == PrgInteropMode.CivilService, out opInfo);
                                // The stored file is replaced when the incoming message has more
                                // signer certificates. For example, 1 stored signer against 2 in
                                // cInfo overwrites and saves; 2 against 2 keeps the row and sets
                                // decodedCert.
                                if (opInfo.Signers.Count < cInfo.Count)
                                {
                                    dst[0].SIGNFILE = msgItem.Body;
                                    ObjHelper.GetReps.SaveDocSignRow(dst);
                                }
                                else
                                    decodedCert = true;  // для іншого файла ДСП
                            }
                        }
                    }
                }
            }


            // Файли референцій - вклада у RTF документ (можливо інші також)
            if (appendixItems.Count > 0)
            {
                // Deferred attachments, collected only when forDocument was false, are written
                // together here.
                RewriteAttachments(appendixItems, cardCode);
            }

            // A route position of 0 or more first tries the multisided image store. If that
            // returns false, or the position is negative, the images go to SaveDocSignImages, with
            // 1 for Income and 2 otherwise and a null route position when negative.
            bool isSaveMultisidedImage = routePosition > -1;
            if (isSaveMultisidedImage)
            {
                isSaveMultisidedImage = ObjHelper.GetRTFs.SaveMultisidedImages(_Ctx.FirmCode, cardCode, signImages, docCertInfo, routePosition, 
                    moveType == DocMoveType.Income ? RTFDocRoute.Income : RTFDocRoute.Outcome, isKvt);
            }
            if (!isSaveMultisidedImage)
            {
                ObjHelper.GetReps.SaveDocSignImages(_Ctx.FirmCode, cardCode, signImages, 
                    docCertInfo, forMultiSigned: false, moveType == DocMoveType.Income ? 1 : 2, routePosition > -1 ? (int?)routePosition : null);
            }
            // The image appendix is stored only when a DOC_IMAGE was seen and no MEDOC_XML item
            // set decodedCert; its signature carries the full signed buffer.
            if (forRTF != null && rtfAppendix != null && !decodedCert)
            {
                rtfAppendix.Sign = new RtfSign(rtfAppendix.Code) { DataWithSign = forRTF };
                appendixReps.AddFile(_Ctx.FirmCode, rtfAppendix, FileStatuses.Unknown);
            }

        }




        /// <summary>
        /// Надсилання документу-відповіді про неприйняття документу
        /// </summary>
        private void SendAutoRejectRpl(MailHeader hdr, IMailAnswTransport transport, string message, long cardCode)
        {
            // The reply reuses the incoming file name and carries status R, with the caller's
            // message after a fixed sequence-violation line.
            EDILikeRpl answ = new EDILikeRpl();

            answ.FileName = hdr.GetValue(HeaderKeys.common_Filename);
            answ.Status = "R";
            answ.RplMessage = "Послідовність обміну документами порушено:" + System.Environment.NewLine + message;

            // The reply body travels as the only item of the message, typed MEDOC_KVT.
            EDI.EDIMessage msg = new EDI.EDIMessage(new EDI.EDIMessage.MsgItem(EDI.EDIMessage.MsgItemType.MEDOC_KVT) { Body = answ.ToArray() });

            // The new header names this firm and department as sender and marks a reply receipt
            // type; the original file name is carried so the reply refers to the rejected file.
            MailHeader mh = new MailHeader();

            mh.Add(HeaderKeys.common_SenderEDRPOU, _Ctx.FirmEDRPOU);
            mh.Add(HeaderKeys.common_SenderBDRPOU, _Ctx.FirmDept);
            mh.HdrKvtDocType = KvtDocType.KvtRpl;

            mh.Add(HeaderKeys.common_Filename, hdr.GetValue(HeaderKeys.common_Filename));

            // Sent to the original sender's address under a random upper-case GUID name ending in
            // .XML; the payload is the header block followed by the message block.
            transport.SendAnswKvt(hdr.GetValue(HeaderKeys.common_SenderEMail),
                Guid.NewGuid().ToString("N").ToUpper() + ".XML",
                ZDocImpItem.ConcatenateBlocks(new byte[][] {
                    mh.GetBlock(), msg.ToBlock() }), MailAddrType.DMDoc, false, cardCode);
            // Журналим
            if (cardCode > 0 && hdr.GetValue(HeaderKeys.common_prev_Exists, "0") == "0")
            {
                // Journaling happens only for a positive card code whose header has no prev-exists
                // value or has "0"; the status 16 matches the OPERTYPE written below.
                ObjHelper.GetReps.SaveDocSTT(cardCode, 16);
                //Сохраняем этот файл как журнал операций над документами
                ZvitData.DocJournalDS.CARDJOURNALOPERDataTable journal = new ZvitData.DocJournalDS.CARDJOURNALOPERDataTable();
                ZvitData.DocJournalDS.CARDJOURNALOPERRow row = journal.NewCARDJOURNALOPERRow();
                row.CODE = -1;
                row.CARDCODE = cardCode;
                row.FILETYPE = 0;
                row.FILENAME = hdr.GetValue(HeaderKeys.common_Filename);
                row.OPERDATE = DateTime.Now;
                row.OPERTYPE = 16; // Документ было автоматично отвергнуто
                row.RCVTYPE = 2; // Получение по почте
                row.USERNAME = _Ctx.UserLogin;
                // The journal text is the fixed rejection line plus the reply message, encoded
                // with code page 1251.
                row.DATAFILE = System.Text.Encoding.GetEncoding(1251).GetBytes("Документ було автоматично відхилено." + System.Environment.NewLine + answ.RplMessage);

                journal.AddCARDJOURNALOPERRow(row);

                // The one-row table is saved as the card's journal entry for this rejection.
                ObjHelper.GetReps.SaveCardJournal(journal);
            }
        }
    }
}
