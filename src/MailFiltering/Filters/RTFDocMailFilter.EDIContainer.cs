/*
 * Imports one EDI container received by mail into the document store and records what it did in
 * the operations journal. The container's direction (incoming or outgoing) is worked out once from
 * the header's sender and receiver codes. Each nested item is then handled on its own. A document
 * item is unwrapped layer by layer, imported, reconciled with any earlier copy of the same
 * document, saved with route data, and answered with a receipt added to answKvt. A receipt item is
 * turned into a status, matched to an existing card, and written to the journal and the card's
 * status. Errors collect in one shared StringBuilder. After a document import, any revocation
 * stored for the same file is replayed through a recursive call.
 */
using DMF.Document.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.MessageParsing;
using ZvitShared.Resource;
using Config = DMF.Config;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class RTFDocMailFilter : IMailProcessor
    {
        /// <summary>
        /// Returns null when the container was handled or holds nothing to import, and returns
        /// user-facing error text otherwise. cardCode ends up holding the card of the last item
        /// that set it, or -1 when no item did. docBody is used only when a revocation has to be
        /// stored for later replay. body is the raw envelope passed on to CreateDocSignFromMail.
        /// </summary>
        private string ImportFromEDIContainer(EDIMessage EDIMessage, MailHeader header, byte[] body, byte[] docBody, IMailReceivePrt mailProto, byte[] encipherCert, ExchangeMsgWay exchangeMsgWay, out long cardCode, List<MailAnswKvtData> answKvt, IMailAnswTransport mailAnswTransport, out DocImpCancelled cancelReason)
        {
            // Filled only at the very end, from encipherCert, for the partner update. It stays
            // default when that certificate is null or cannot be parsed.
            UAExtCertInfo certInfo = default(UAExtCertInfo);
            IGlobalConfig gconfig = ObjHelper.GetGlobalConfig;

            // Stays null until the first error and is created lazily, so every branch checks for
            // null before appending. Having text here does not by itself make the method return
            // it: at the end the text is returned only when isImportError is set, and otherwise it
            // is just logged.
            StringBuilder errMessage = null;

            // Set only by failures that leave no usable document (empty import result, a bad saved
            // card, HasError, a rejected nested item). It decides whether the collected text is
            // returned or only logged.
            bool isImportError = false;

            // Missing header values default to empty strings, so the equality checks below compare
            // two empty values instead of failing on null.
            string receivierEdrpou = header.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU, string.Empty);
            string receiverDepartment = header.GetValue(MailHeader.HeaderKeys.RCV_DEPT, string.Empty);

            string senderEdrpou = header.GetValue(MailHeader.HeaderKeys.SND_EDRPOU, string.Empty);
            string senderDepartment = header.GetValue(MailHeader.HeaderKeys.SND_DEPT, string.Empty);
            string docCharcode;
            SDoc docType;

            // A missing RouteIndex becomes -1, which means the document has no route. Int32.Parse
            // throws FormatException if the header holds non-numeric text.
            int docRouteSignIndex = Int32.Parse(header.GetValue(MailHeader.HeaderKeys.RouteIndex, "-1"));

            DocMoveType docMoveType;
            // With the newer exchange mode off, every container is treated as incoming whatever
            // the header says.
            if (_NewSdoXchg)
            {
                // A routed document whose sender and receiver codes and departments are identical
                // counts as incoming, even when both equal this firm. Example: route index 0,
                // sender 123/"A", receiver 123/"A" gives Input. Only after that check does an
                // exact match of the sender with this firm's code and department (a null firm
                // department compared as empty) make it Outgoing.
                if ((docRouteSignIndex > -1) && (senderEdrpou == receivierEdrpou) && (senderDepartment == receiverDepartment))
                {
                    docMoveType = DocMoveType.Input;
                }
                else
                    if ((String.Compare(senderEdrpou, _Ctx.FirmEDRPOU) == 0) && (String.Compare(senderDepartment, _Ctx.FirmDept ?? String.Empty) == 0))
                {
                    docMoveType = DocMoveType.Outgoing;
                }
                else
                {
                    docMoveType = DocMoveType.Input;
                }
            }
            else
            {
                docMoveType = DocMoveType.Input;
            }
            // Set before any early return so the out parameter is always assigned.
            cardCode = -1;
            DateTime timeStamp;
            // Mail_Date must match DateTimeFormat exactly under the invariant culture. If it does
            // not, the current local time is used. This timestamp is written to the receipt
            // journal entries and to stored revocations.
            if (!DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.Mail_Date), RTFDocMailFilter.DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out timeStamp))
                timeStamp = DateTime.Now;
            cancelReason = DocImpCancelled.None;

            // A missing root or nested list is reported as an image-processing failure and
            // returned at once, without the isImportError gate used at the end.
            if (EDIMessage == null || EDIMessage.MessageRoot == null || EDIMessage.MessageRoot.NestedItems == null)
            {
                cancelReason = DocImpCancelled.ErrorProcessingImage;
                errMessage = new StringBuilder();
                errMessage.Append("Помилка під час обробки елементу повідомлення ");
                return errMessage.ToString();
            }
            // An empty nested list is treated as a caller error and thrown, unlike the null case
            // above, which returns text.
            if (EDIMessage.MessageRoot.NestedItems.Count == 0)
            {
                throw new InvalidOperationException("Message is empty");
            }
            if ((EDIMessage.MessageRoot.NestedItems.Count == 1) && (EDIMessage.MessageRoot.NestedItems[0].Type == EDIMessage.MsgItemType.ACTIONS))
            {
                // Possible empty message, when you'd like to purge the outbox without data to send.
                return null;
            }

            // These two values appear only in the logged error details of a failed import.
            string charcode = header.GetValue(MailHeader.HeaderKeys.HdrDocCharcode, string.Empty);
            string ogid = header.GetValue(MailHeader.HeaderKeys.Ogid, string.Empty);

            // Each item is processed on its own: continue skips to the next item. Some branches
            // return at once and abandon the items that remain, namely crypto codes 15 and 11, a
            // blocked document, a KVT algorithm failure and href-sign statuses.
            foreach (EDIMessage.MsgItem item in EDIMessage.MessageRoot.NestedItems)
            {
                if (item.Type == EDIMessage.MsgItemType.MEDOC_XML)
                {
                    // The body is peeled in a fixed order: post transport, then binary mail
                    // header, then LZMA, then a nested EDI container, then cryptography. The type
                    // is detected again after every successful step, so each check below sees the
                    // next inner layer. A failed step leaves the body and type unchanged.
                    USCBuffType buffType = UniCryptWrapper.Buffer_GetType(item.Body);

                    // SkipZPostTrans returning 0 means the transport wrapper was removed. Any
                    // other result leaves item.Body as it was.
                    if (buffType == USCBuffType.UCPost)
                    {
                        MailHeader postTransHeader = new MailHeader();
                        if (RTFDocMailFilter.SkipZPostTrans(item.Body, out byte[] tmp) == 0)
                        {
                            item.Body = tmp;
                            buffType = UniCryptWrapper.Buffer_GetType(item.Body);
                        }
                    }

                    // ParseBlock strips a mail header block from the front of the body. The parsed
                    // header values themselves are not used afterwards.
                    if (buffType == USCBuffType.MedBin)
                    {
                        MailHeader postMedBinHeader = new MailHeader();
                        byte[] parsedBody;
                        if (postMedBinHeader.ParseBlock(item.Body, out parsedBody))
                        {
                            item.Body = parsedBody;
                            buffType = UniCryptWrapper.Buffer_GetType(item.Body);
                        }
                    }

                    // Replaces the body with its LZMA-unpacked content only when unpacking reports
                    // success.
                    if (buffType == USCBuffType.LZMA)
                    {
                        byte[] lzmaBody;
                        if (ZipPacker.UnpackXmlLZMA(item.Body, out lzmaBody))
                        {
                            item.Body = lzmaBody;
                            buffType = UniCryptWrapper.Buffer_GetType(item.Body);
                        }
                    }

                    // When the detected type casts to 2000, the body is parsed as a nested EDI
                    // message. The first nested item of type MEDOC_XML, EDI_XML or GOV_XML
                    // replaces item.Body. The result is then tried once more as LZMA. Attachments
                    // and signatures stay in the outer item's NestedItems.
                    if ((int)buffType == 2000)
                    {
                        EDIMessage subEDIMessage = new EDIMessage(item.Body);
                        if (subEDIMessage.MessageRoot != null && subEDIMessage.MessageRoot.NestedItems.Count > 0)
                        {
                            foreach (var subItem in subEDIMessage.MessageRoot.NestedItems)
                            {
                                if (subItem.Type == EDIMessage.MsgItemType.MEDOC_XML || subItem.Type == EDIMessage.MsgItemType.EDI_XML || subItem.Type == EDIMessage.MsgItemType.GOV_XML)
                                {
                                    item.Body = subItem.Body;
                                    buffType = UniCryptWrapper.Buffer_GetType(item.Body);
                                    break;
                                }
                            }
                        }
                        byte[] innerBody;
                        if (ZipPacker.UnpackXmlLZMA(item.Body, out innerBody))
                        {
                            item.Body = innerBody;
                            buffType = UniCryptWrapper.Buffer_GetType(item.Body);
                        }

                    }

                    // A body of any type not listed in the switch skips cryptography: errorCode
                    // stays 0, unpackedBody is the body as it stands, and signerList stays null.
                    int errorCode = 0;
                    byte[] unpackedBody = item.Body;
                    List<UAExtCertInfo> signerList = null;
                    UAExtCertInfo? encipherCertInfo;
                    // Signed, streamed or enciphered buffers go through ProcessWithUniCrypt.
                    // CAdES-BES buffers go through CadesSkipSign, whose signed answers are
                    // discarded. Both calls fill signerList for the later signature records.
                    switch (buffType)
                    {
                        case USCBuffType.DSign:
                        case USCBuffType.DStream:
                        case USCBuffType.Cipher:
                            errorCode = ProcessWithUniCrypt(item.Body, out unpackedBody, out signerList, out encipherCertInfo);
                            break;
                        case USCBuffType.CadesBES:
                            List<byte[]> signedAnswers;
                            errorCode = Mailer.CadesSkipSign(item.Body, out unpackedBody, out signedAnswers, out signerList);
                            break;
                    }

                    // A non-zero code is both appended and logged. Codes 15 and 11 map to
                    // CannotVerifySign and CannotDecipher and end the whole container at once. Any
                    // other code skips only this item, and since isImportError is not set the text
                    // is later only logged.
                    if (errorCode != 0)
                    {
                        if (errMessage == null)
                        {
                            errMessage = new StringBuilder();
                        }
                        errMessage.AppendLine("Криптографічна помилка розбору контейнера " + header.GetValue(MailHeader.HeaderKeys.HdrFileName) + ": " + (CryptErrors)errorCode);
                        DMF.Config.Logger.LogError("Криптографічна помилка розбору контейнера " + header.GetValue(MailHeader.HeaderKeys.HdrFileName) + ": " + (CryptErrors)errorCode);
                        if (errorCode == 15)
                        {
                            cancelReason = DocImpCancelled.CannotVerifySign;
                            return errMessage?.ToString();
                        }
                        else if (errorCode == 11)
                        {
                            cancelReason = DocImpCancelled.CannotDecipher;
                            return errMessage?.ToString();
                        }

                        continue;
                    }

                    // A GRPID that is absent or empty becomes null before it is passed to the
                    // import.
                    string grpId;
                    if (!item.HeaderItems.TryGetValue("GRPID", out grpId))
                        grpId = String.Empty;

                    if (grpId == String.Empty) grpId = null;
                    // The transport file name serves as the import's identifier here and as the
                    // journal file name further down.
                    string outid = header.GetValue(MailHeader.HeaderKeys.HdrFileName);

                    // The flags are passed positionally: the direction worked out above, this
                    // firm's code, EDRPOU and user, and the group id. Only the first returned
                    // element is used below; any further elements are ignored.
                    List<ZDocImpItem> impItems =  ObjHelper.GetReps.ImportUNIXMLDoc(
                        outid, unpackedBody, null, _Ctx.FirmCode, false, false, null, _Ctx.IdUser, docMoveType, true, false, null, false, TypeImpDup.NotImport, -1, -1, false, true, grpId, null, false, null, _Ctx.FirmEDRPOU);
                    // An empty result marks an import error but does not stop the loop, so later
                    // items are still processed.
                    if (impItems == null || impItems.Count == 0)
                    {
                        DMF.Config.Logger.LogError($"{className}{"ImportFromEDIContainer"}", $"ImpItems are empty, filename = {header.GetValue(MailHeader.HeaderKeys.HdrFileName)}");
                        if (errMessage == null)
                        {
                            errMessage = new StringBuilder();
                        }
                        errMessage.AppendLine("Помилка прийому документа: невідома помилка");
                        isImportError = true;
                    }
                    else
                    {
                        // change incoming status
                        if (impItems[0].HasError || impItems[0].pImpFilesCancelled != DocImpCancelled.None || impItems[0].pImpFilesCardCode <= 0)
                        {
                            // Reached when the first item has HasError set, carries a cancel
                            // reason, or has no positive card code. The cancel reason is copied
                            // first, and a non-empty ErrorList then overrides it with
                            // ErrorProcessingNestedItem. This block only logs and collects text.
                            // isImportError is set further down, and only when the card code is
                            // not positive or HasError is true.
                            cancelReason = impItems[0].pImpFilesCancelled;
                            StringBuilder sBuilder = new StringBuilder();
                            sBuilder.AppendLine(header.GetValue(MailHeader.HeaderKeys.HdrFileName));
                            if (impItems[0].ErrorList != null)
                            {
                                if (impItems[0].ErrorList.Count > 0)
                                { cancelReason = DocImpCancelled.ErrorProcessingNestedItem; }

                                foreach (string s in impItems[0].ErrorList)
                                {
                                    sBuilder.AppendLine(s);
                                }
                            }
                            sBuilder.Append("Cancelled, reason: ");
                            sBuilder.Append(cancelReason);
                            sBuilder.AppendLine();

                            sBuilder.AppendLine("Sender EDRPOU:" + senderEdrpou);
                            sBuilder.AppendLine("Receiver EDRPOU:" + receivierEdrpou);
                            sBuilder.AppendLine("Charcode:" + charcode);
                            sBuilder.AppendLine("Guid:" + ogid);

                            DMF.Config.Logger.LogError($"{className}{"ImportFromEDIContainer"}", $"{"While importing "}{sBuilder}");

                            if (errMessage == null)
                            {
                                errMessage = new StringBuilder();
                            }
                            errMessage.AppendLine("Помилка прийому документа:");
                            errMessage.AppendLine();
                            errMessage.Append(sBuilder);

                        }
                        // A non-positive card code means nothing was saved. The item is then only
                        // flagged, and none of the follow-up steps run.
                        cardCode = impItems[0].pImpFilesCardCode;
                        if (cardCode <= 0)
                        {
                            //Не удалось сохранить док в БД по неустановленной причине
                            isImportError = true;
                        }
                        else
                        {
                            // Stores the transport's enciphering certificate against the new card.
                            // The no-error path below stores it again.
                            ObjHelper.DocCryptCert.SaveDocCryptCert(cardCode, mailAnswTransport.EncipherCert);

                            string strDocCharcode = null;
                            string pDocFilename = null;
                            // The imported document id becomes the OUTID written into the card
                            // further down. It is also the key used to find an earlier copy of a
                            // single-sided document.
                            string strDocCharcodeResponse = impItems[0].DocId;
                            string strOutId = null;
                            docCharcode = null;
                            long cardCode2 = -1;

                            // Импорт документа, который является частью составного
                            bool isMultiSidedDocument = false;
                            // The template is checked for being multi-sided only when the import
                            // reported no error; otherwise the document is handled as
                            // single-sided.
                            if (impItems[0].HasError == false)
                            {
                                isMultiSidedDocument = RTFDocMailFilterHelper.IsTemplateMultisided(cardCode, _Ctx.IdUser);
                            }

                            int routePosition = -1;
                            // An incoming document sits one step past the sender's route index,
                            // while an outgoing one keeps it. Example: RouteIndex 2 gives position
                            // 3 when incoming and 2 when outgoing. Without a route index the
                            // position stays -1 and is not written.
                            if (docRouteSignIndex > -1)
                            {
                                routePosition = (docMoveType == DocMoveType.Input) ? (docRouteSignIndex + 1) : docRouteSignIndex;
                            }

                            IReps reps = ObjHelper.GetReps;
                            if (isMultiSidedDocument == true)
                            {
                                
                                // find another side document and remove this side document (if incoming)
                                cardCode2 = ObjHelper.GetRTFs.GeCardcodeByFilename(header.GetValue(MailHeader.HeaderKeys.HdrFileName), _Ctx.FirmCode);
                                if (cardCode2 > 0)
                                {
                                    // DocSignVersion defaults to -1, and long.Parse throws on
                                    // non-numeric text.
                                    long oldDocVersion = reps.GetSdoLastVer(cardCode2);
                                    long kvtVersion = long.Parse(header.GetValue(MailHeader.HeaderKeys.DocSignVersion, "-1"));
                                    // An incoming side whose version is older than the stored one
                                    // is discarded. Example: stored version 5 and header 4 deletes
                                    // the freshly imported card and moves to the next item. With
                                    // header 5 or higher, the merge below runs instead.
                                    if ((docMoveType == DocMoveType.Input) && (kvtVersion <  oldDocVersion))
                                    {
                                        reps.DeleteDocumentIgnoringBlocking(cardCode);
                                        continue;
                                    }
                                    else 
                                    {
                                        // The position is read from the freshly imported card,
                                        // before the swap. The route position only ever moves
                                        // forward to it.
                                        int currentPosition = ObjHelper.GetRTFs.GetCurrentPosition(cardCode);
                                        if (currentPosition > routePosition)
                                        {
                                            routePosition = currentPosition;
                                        }

                                        // After the swap, cardCode names the card that already
                                        // existed and cardCode2 the new import. So the existing
                                        // card is kept, and everything below works on it.
                                        long savedCard = cardCode;
                                        cardCode = cardCode2;
                                        cardCode2 = savedCard;

                                        // remove second document
                                        reps.DeleteDocumentIgnoringBlocking(cardCode2);
                                        // preserve sign of the new document
                                        reps.DeleteDocSign(null, cardCode, false);
                                        

                                        // set new cardcode into the item
                                        impItems[0].pImpFilesCardCode = cardCode;

                                        // remove additional items to allow importing
                                        for (int i = item.NestedItems.Count - 1; i >= 0; i--)
                                        {
                                            // The loop walks backwards so that RemoveAt never
                                            // shifts an index that has not been visited yet. Only
                                            // attachments are dropped; signatures and other nested
                                            // items stay.
                                            if (item.NestedItems[i].Type == EDIMessage.MsgItemType.DOC_ATTACHMENT)
                                            {
                                                item.NestedItems.RemoveAt(i);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                //-----------------------------------------
                                //  find cardcode by char code response
                                cardCode2 = ObjHelper.GetRTFs.GetCardCodeByOUTID(strDocCharcodeResponse, _Ctx.FirmCode);
                                // In the newer exchange mode an outgoing document that is not
                                // found by OUTID is looked up again by envelope file name.
                                if (_NewSdoXchg == true)
                                {
                                    if ((cardCode2 <= 0) && (docMoveType == DocMoveType.Outgoing))
                                    {
                                        // the document's outid can differ from the transport envelope's filename
                                        cardCode2 = ObjHelper.GetRTFs.GeCardcodeByFilename(header.GetValue(MailHeader.HeaderKeys.HdrFileName), _Ctx.FirmCode);
                                    }
                                }
                            }


                            // if document is already imported, resave again only if sign is newer than one we already have
                            if (isMultiSidedDocument == false && cardCode2 > 0)
                            {
                                // The first case covers a copy waiting for the sender's signature
                                // or returned from href, when the header marks a status receipt.
                                // The old copy is deleted if the incoming sign version is missing
                                // or strictly newer. Example: our version 3, incoming 4 deletes
                                // it; incoming 3 keeps both cards.
                                DocSendStt docStt = reps.GetDocSTT(cardCode2);
                                if ((docStt == DocSendStt.SentToSignFromSenderOffice || docStt == DocSendStt.ReturnedFromHref) &&
                                    header.HdrKvtDocType == MailHeader.KvtDocType.RcvStt)
                                {
                                    long ourLastVersion = reps.GetDocSignVer(cardCode2);
                                    string inLastVersionStr = header.GetValue(MailHeader.HeaderKeys.DocSignVersion);
                                    bool processDocSign = true;

                                    if (string.IsNullOrEmpty(inLastVersionStr) == false)
                                    {
                                        // Convert.ToInt64 throws on non-numeric text.
                                        long inLastVersion = System.Convert.ToInt64(inLastVersionStr);
                                        if (inLastVersion <= ourLastVersion)
                                        {
                                            processDocSign = false;
                                        }
                                    }

                                    if (processDocSign == true)
                                    {
                                        // do not keep old document if new envelope has newer sign
                                        reps.DeleteDocument(cardCode2);
                                    }
                                }
                                else
                                {
                                    // In the newer mode, a copy already signed in the receiver
                                    // office is replaced only when the incoming version is missing
                                    // or strictly older. Any other status needs a missing or
                                    // strictly newer version. Example: ours 5, incoming 4 gives
                                    // true when signed and false otherwise. The older mode
                                    // replaces copies in three statuses regardless of version.
                                    long ourLastVersion = reps.GetDocSignVer(cardCode2);
                                    string inLastVersionStr = header.GetValue(MailHeader.HeaderKeys.DocSignVersion);
                                    bool processDocSign = false;

                                    if (_NewSdoXchg == true)
                                    {
                                        if (docStt == DocSendStt.SignedInReceiverOffice)
                                        {
                                            // if new file has older sign, we have to delete it and process old file to not roll back
                                            processDocSign = string.IsNullOrEmpty(inLastVersionStr) || (System.Convert.ToInt64(inLastVersionStr) < ourLastVersion);
                                        }
                                        else
                                        {
                                            processDocSign = string.IsNullOrEmpty(inLastVersionStr) || (System.Convert.ToInt64(inLastVersionStr) > ourLastVersion);
                                        }
                                    }
                                    else if (_NewSdoXchg == false)
                                    {
                                        if (docStt == DocSendStt.SentToSignFromSenderOffice ||
                                                docStt == DocSendStt.ReturnedFromHref ||
                                                docStt == DocSendStt.SentToSignFromRecipientOffice
                                            )
                                        {
                                            processDocSign = true;
                                        }
                                    }

                                    //---------------------
                                    // apply new sign
                                    if (processDocSign == true)
                                    {
                                        // The networked build treats a non-empty resource id as a
                                        // lock. The local build asks whether the card is open, and
                                        // that call also fills lockerName.
                                        string lockerName = null;
                                        Guid bckResource;
                                        bool bDocumentBlocked;
                                        if (ZvitShared.Client.ResourceLifeTimeManager.IsNetRealization)
                                        {
                                            bckResource = ObjHelper.GetBlockedResource.GetDocResourceID(cardCode2);
                                            bDocumentBlocked = bckResource != Guid.Empty;
                                        }
                                        else
                                        {
                                            bckResource = Guid.Empty;
                                            bDocumentBlocked = reps.IsDocumentOpened(cardCode2, ref lockerName);
                                        }
                                        // The new card is deleted, the cancel reason becomes
                                        // AnotherError, and the method returns at once, so later
                                        // items are not processed. The upper-cased file name is
                                        // remembered only when the transport has no isolated
                                        // message.
                                        if (bDocumentBlocked == true)
                                        {

                                            // show message that we can't save into blocked template
                                            PrimaryDocInfo primaryDocInfo = DMF.Config.DMFEnvironment.GetObject<IRTFs>().FillPrimaryDocInfo(cardCode2);
                                            // In the local build bckResource is Guid.Empty. The
                                            // user info it returns is shown only when the resource
                                            // id is non-empty.
                                            UserInfo userInfo = ObjHelper.GetBlockedResource.GetUserInfo(bckResource);

                                            if (errMessage == null)
                                            {
                                                errMessage = new StringBuilder();
                                            }
                                            errMessage.AppendLine("Повідомлення заблоковано.");
                                            // Missing document name, number or date print as empty
                                            // text; the date uses the day.month.year pattern.
                                            errMessage.AppendLine($"{primaryDocInfo?.DocName ?? string.Empty} №{primaryDocInfo?.DocNum ?? string.Empty} {primaryDocInfo?.DocDate?.ToString("dd.MM.yyyy") ?? string.Empty}");
                                            // is locked by dmf client
                                            if (!string.IsNullOrEmpty(lockerName))
                                            {
                                                errMessage.AppendLine($"Відкрито користувачем {lockerName}");
                                            }
                                            // is locked by another window
                                            else if (bckResource != Guid.Empty)
                                            {
                                                errMessage.AppendLine($"(користувач '{userInfo?.userLogin ?? string.Empty}', станція '{userInfo?.computerName ?? string.Empty}')");
                                            }

                                            errMessage.AppendLine("Закрийте документ та повторіть отримання повідомлень.");

                                            // cancel message nevertheless is successful or not
                                            cancelReason = DocImpCancelled.AnotherError;

                                            reps.DeleteDocument(cardCode);


                                            if (mailAnswTransport.IsolatedMessage == null)
                                            {
                                                // The lock makes the Contains and Add check atomic
                                                // with respect to other threads locking the same
                                                // set. A file name therefore appears at most once.
                                                lock (_LockedFileNames)
                                                {
                                                    if (!_LockedFileNames.Contains(header.GetValue(MailHeader.HeaderKeys.HdrFileName).ToUpper()))
                                                    {
                                                        _LockedFileNames.Add(header.GetValue(MailHeader.HeaderKeys.HdrFileName).ToUpper());
                                                    }
                                                }
                                            }
                                            return errMessage.ToString();
                                        }

                                        try
                                        {
                                            // Journal entries are moved from the old card to the
                                            // new one only for a copy waiting for the recipient's
                                            // signature, or for an outgoing document, before the
                                            // old card is deleted. Any exception from the move or
                                            // the delete is caught and ignored, and processing
                                            // continues with the new card.
                                            if (docStt == DocSendStt.SentToSignFromRecipientOffice || docMoveType == DocMoveType.Outgoing)
                                            {
                                                reps.UpdateCardCodeInCardjournaloper(cardCode2, cardCode);
                                            }

                                            reps.DeleteDocument(cardCode2);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }

                            //-----------------------------------------
                            if (impItems[0].HasError)
                            {
                                // With HasError nothing below runs for this item, and the
                                // collected text will be returned.
                                isImportError = true;
                            }
                            else
                            {
                                // apply some user-level security on saved document
                                ObjHelper.DocCryptCert.SaveDocCryptCert(cardCode, mailAnswTransport.EncipherCert);

                                // 1 is the default route-sign value; 2 is read from the header
                                // further down and selects side-sign handling, a read-only save
                                // and side-sign statuses.
                                int ROUTESIGN = 1;
                                //read properties of just saved doc
                                DMF.Document.VisualDocument doc;
                                // The using block disposes the document data after SaveDocument. A
                                // non-zero FormCode throws, so only RTF-based documents get this
                                // far. The script flag is turned off before any value is set.
                                using (ZvitInterface.ZDocumentImplData implData = reps.OpenDocument(cardCode, false))
                                {
                                    if (implData.FormCode != 0) { throw new Exception("Document, other than an RTF-based cannot be processed by current item"); }

                                    doc = implData.GetDocumentInstance();
                                    if (doc.Script != null) { doc.Script.isScriptAllow = false; }

                                    ZRTFTemplateImplData rtfTemplImplData = (ZRTFTemplateImplData)implData.FTmpl;

                                    // The OUTID already stored in the document is read before it
                                    // is overwritten with the response id. It is used to find a
                                    // related card and its route.
                                    strOutId = ((AbstractDocumentRow)doc).GetStringValue("OUTID");

                                    // A negative template document type means none is fixed in the
                                    // template, so the type is looked up from the card.
                                    if (rtfTemplImplData.SDocType < 0)
                                        docType = ObjHelper.GetRTFs.GetSDocType(cardCode);
                                    else
                                        docType = (SDoc)rtfTemplImplData.SDocType;

                                    // By default an incoming document gets route Outcome and an
                                    // outgoing one Income. If the stored OUTID matches an outgoing
                                    // card, or failing that an incoming card, that card's route is
                                    // used instead and the new card is linked to it as a version.
                                    RTFDocRoute route = (docMoveType == DocMoveType.Input) ? RTFDocRoute.Outcome : RTFDocRoute.Income;
                                    if (string.IsNullOrEmpty(strOutId) == false)
                                    {
                                        // check existance of document
                                        long docCardCode = reps.GetCardCodeByDocId(strOutId, DocMoveType.Outgoing, _Ctx.FirmCode);
                                        if (docCardCode <= 0)
                                        {
                                            // check if this is an incoming outid
                                            docCardCode = reps.GetCardCodeByDocId(strOutId, DocMoveType.Input, _Ctx.FirmCode);
                                        }

                                        // document exists
                                        if (docCardCode > 0)
                                        {
                                            // get govindex for ROUTE finding
                                            route = ObjHelper.GetRTFs.GetDocRouteByCardCode(docCardCode);
                                            // attach the same modified version for further use
                                            implData.FCardData.MODUSER = ObjHelper.GetRTFs.CreateVerRef(docCardCode, implData.FCardCode, true);
                                        }

                                    }

                                    // ROUTE is written to the card row and to the document, while
                                    // ROUTEPOSITION is written only when a route index arrived.
                                    rtfTemplImplData.TmplDS.RDCARD[0].ROUTE = (short)route;
                                    if (routePosition > -1)
                                    {
                                        rtfTemplImplData.TmplDS.RDCARD[0].ROUTEPOSITION = routePosition;
                                    }

                                    ((AbstractDocumentRow)doc).SetValue("ROUTE", (int)route);
                                    ((AbstractDocumentRow)doc).SetValue("OUTID", strDocCharcodeResponse);
                                    var deptProp = ((AbstractDocumentRow)doc).GetPropertyInfoByName("FIRM_DEPT");
                                    var edrpouProp = ((AbstractDocumentRow)doc).GetPropertyInfoByName("FIRM_EDRPOU");
                                    // For example, if the document's FIRM_EDRPOU holds a code
                                    // other than the header's sender code, the department stays as
                                    // it was. If the document has no FIRM_EDRPOU property at all,
                                    // the sender department is copied in.
                                    if (deptProp != null)
                                    {
                                        // проверяем, что если в документе заполнен код ЕДРПОУ и код подразделениям, то код подразделения
                                        // из квитанции будет использован только, если он совпадает с кодом ЕДРПОУ в документе
                                        if (edrpouProp == null || String.Compare(header.GetValue(MailHeader.HeaderKeys.SND_EDRPOU), ((AbstractDocumentRow)doc).GetStringValue(edrpouProp)) == 0)
                                        {
                                            ((AbstractDocumentRow)doc).SetValue(deptProp, header.GetValue(MailHeader.HeaderKeys.SND_DEPT));
                                        }
                                    }

                                    rtfTemplImplData.TmplDS.RDCARD[0].OUTID = strDocCharcodeResponse;
                                    // A side-signed document is saved read-only. The same value
                                    // later makes ImportAdditionalItems treat the import as
                                    // side-signed.
                                    ROUTESIGN = TryGetHeaderSIDESIGN(header);
                                    if (ROUTESIGN == 2)
                                    {
                                        implData.ReadOnly = true;
                                    }

                                    // CHARCODE, NUM and the document name are read after the save,
                                    // and go into the receipt and the reply.
                                    implData.SaveDocument(reps);

                                    strDocCharcode = rtfTemplImplData.TmplDS.RDCARD[0].CHARCODE;
                                    
                                    // NUM is optional; when it is null, docCharcode stays null and
                                    // the reply's Num is empty.
                                    if (!(rtfTemplImplData.TmplDS.RDCARD[0].IsNUMNull()))
                                    {
                                        docCharcode = rtfTemplImplData.TmplDS.RDCARD[0].NUM;
                                    }
                                    pDocFilename = implData.FDocumentName;
                                }

                                //-----------------------------------------
                                // send to address management
                                if (_NewSdoXchg == true)
                                {
                                    // In the newer mode, an outgoing document records signature
                                    // rows built from the raw envelope and the signers. When
                                    // GetDocSignerCert picks a signer for this firm's EDRPOU, that
                                    // name is also saved for workflow conditions.
                                    if (docMoveType == DocMoveType.Outgoing)
                                    {
                                        ZvitData.RepDS.DOCSIGNDataTable datatable = ZvitShared.Helpers.SignHelper.CreateDocSignFromMail(_Ctx.FirmCode,
                                                                                                                                    cardCode,
                                                                                                                                    header.GetValue(MailHeader.HeaderKeys.HdrFileName).ToUpper(),
                                                                                                                                    docType,
                                                                                                                                    body,
                                                                                                                                    signerList);

                                        reps.SaveDocSignRow(datatable);

                                        if (signerList != null && signerList.Count != 0)
                                        { // saving signer info for workflow condition and consequence
                                            UAExtCertInfo? signerInfo = SignHelper.GetDocSignerCert(signerList, _Ctx.FirmEDRPOU);
                                            if (signerInfo != null)
                                            {
                                                reps.SaveDocSigner(cardCode, signerInfo.Value.Name);
                                            }
                                        }
                                    }
                                }

                                //-----------------------------------------
                                // import attachment items, signatures, e.t.c.
                                item.NestedItems.Reverse();

                                // The nested list was reversed in place just before this call, so
                                // the additional items are imported in the opposite order. Only
                                // EDIMessageItemIncorrectException is caught here; any other
                                // exception propagates out of the method. Image errors set
                                // ErrorProcessingImage, other types are named in the text, and
                                // both mark an import error.
                                try
                                {
                                    ImportAdditionalItems(cardCode, header.GetValue(MailHeader.HeaderKeys.HdrFileName).ToUpper(), docType,
                                        signerList, item.NestedItems, true, docMoveType, docRouteSignIndex, false, ROUTESIGN == 2);
                                }
                                catch (EDIMessageItemIncorrectException ex)
                                {
                                    if (errMessage == null)
                                    {
                                        errMessage = new StringBuilder();
                                    }
                                    else
                                    {
                                        errMessage.AppendLine();
                                    }
                                    if (ex.Type == EDIMessage.MsgItemType.DOC_IMAGE)
                                    {
                                        cancelReason = DocImpCancelled.ErrorProcessingImage;
                                        errMessage.Append(ex.Message);
                                    }
                                    else
                                    {
                                        errMessage.Append("Помилка під час обробки елементу повідомлення ");
                                        errMessage.Append(ex.Type);
                                        errMessage.AppendLine(":");
                                        errMessage.AppendLine(ex.Message);
                                    }
                                    isImportError = true;
                                }

                                // save rcv_stt/snd_stt for DPS reports
                                if (item.HeaderItems.ContainsKey("ENDPROCESS"))
                                {
                                    // The extra header entry is added before the header is
                                    // serialized on the next step, so the journal copy contains
                                    // it.
                                    reps.SaveDocSTT(cardCode, (int)DocSendStt.MoveGovernmentComplite);
                                    header.Add(MailHeader.HeaderKeys.QueryShkFajl, "1");
                                }

                                // Captured after the ENDPROCESS change, so the journal copy of the
                                // header reflects it.
                                byte[] headerBlock = header.GetBlock();

                                // Without side signing: incoming gives SentToSignFromSenderOffice
                                // and outgoing gives SentToSignFromRecipientOffice. With route
                                // sign 2, the SideSign variants are used instead.
                                DocSendStt docSTT = (ROUTESIGN != 2) ? ((docMoveType == DocMoveType.Input) ? DocSendStt.SentToSignFromSenderOffice : DocSendStt.SentToSignFromRecipientOffice)
                                    : ((docMoveType == DocMoveType.Input) ? DocSendStt.SentToSignFromSenderOfficeSideSign : DocSendStt.SentToSignFromRecipientOfficeSideSign);

                                // The partner is the sender for incoming documents and the
                                // receiver for outgoing ones.
                                string partnerDept = null;
                                string partnerEdrpou = null;
                                if (docMoveType == DocMoveType.Input)
                                {
                                    partnerDept = header.GetValue(MailHeader.HeaderKeys.SND_DEPT);
                                    partnerEdrpou = header.GetValue(MailHeader.HeaderKeys.SND_EDRPOU);
                                }
                                else
                                {
                                    partnerDept = header.GetValue(MailHeader.HeaderKeys.RCV_DEPT);
                                    partnerEdrpou = header.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU);
                                }

                                // The journal stores the header block followed by item.Body. At
                                // this point the transport, header and LZMA layers have been
                                // peeled, but the signature envelope is still present, since the
                                // unwrapped content lives in unpackedBody.
                                long jou = reps.AddCardJournalOperWithSendStt(cardCode, header.GetValue(MailHeader.HeaderKeys.HdrFileName),
                                    OperFileType.Import, docSTT, null, ZDocImpItem.ConcatenateBlocks(new byte[][] { headerBlock, item.Body }),
                                    null, 2, partnerEdrpou, null, _Ctx.UserLogin, exchangeMsgWay);

                                // Side-signed documents also record the next send status and set
                                // SIDESIGN to 2 on the card.
                                if (ROUTESIGN == 2)
                                {
                                    ObjHelper.GetRTFs.SaveNextSendStt(cardCode, docSTT);
                                    ObjHelper.GetRTFs.UpdateRDCARDField(cardCode, "SIDESIGN", 2);
                                }

                                reps.UpdateCardJrnOperPartnerData(jou, partnerDept, partnerEdrpou);

                                // Registers the journal entry with the mail protocol object passed
                                // in.
                                mailProto.AddOperation(jou);

                                // Only incoming documents get a receipt. The format also receives
                                // this firm's code and name, the current date and time in the
                                // current culture, and the saved charcode and document file name.
                                // A send date that fails exact parsing is passed as null.
                                if (docMoveType == DocMoveType.Input)
                                {
                                    // add to send list with left from right swap
                                    string kvtImportFormat = ZvitShared.Resource.DocResource.DocKvt1;

                                    // the sender's code, department, address and send date as the senders write them (MakeHeaderForSend)
                                    string resubmission_mail_xml =
                                        string.Format(kvtImportFormat,
                                            header.GetValue(MailHeader.HeaderKeys.SenderEdrpou),
                                            header.GetValue(MailHeader.HeaderKeys.SenderDept),
                                            header.GetValue(MailHeader.HeaderKeys.SenderAddr),
                                            _Ctx.FirmEDRPOU,
                                            _Ctx.FirmName,
                                            DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.SendDate), RTFDocMailFilter.DateTimeFormat, CultureInfo.InvariantCulture,
                                                DateTimeStyles.None, out DateTime sendDate) ? sendDate.ToShortDateString() : null,
                                            DateTime.Now.ToShortDateString(),
                                            DateTime.Now.ToShortTimeString(),
                                            strDocCharcode,
                                            pDocFilename
                                        );

                                    //---------------------
                                    EDIMessage.MsgItem msgRplItem = new EDIMessage.MsgItem(EDIMessage.MsgItemType.MEDOC_KVT);
                                    // Status "D" is the marker that the receipt branch below maps
                                    // to SentToHref. OutId is set only when the item header
                                    // carries DOCID.
                                    EDILikeRpl eDILikeRpl = new EDILikeRpl();

                                    eDILikeRpl.RplMessage = resubmission_mail_xml;
                                    eDILikeRpl.FileName = header.GetValue(MailHeader.HeaderKeys.HdrFileName);

                                    if (item.HeaderItems.ContainsKey("DOCID"))
                                    { eDILikeRpl.OutId = item.HeaderItems["DOCID"]; }

                                    eDILikeRpl.Status = "D";
                                    eDILikeRpl.Charcode = strDocCharcode;
                                    eDILikeRpl.Num = docCharcode;
                                    eDILikeRpl.CreateDate = impItems[0].pImpFilesCreateDate;

                                    msgRplItem.Body = eDILikeRpl.ToArray();

                                    EDIMessage msg = new EDIMessage(msgRplItem);

                                    // The reply's sender code is our receiver code from the
                                    // incoming header. SND_DEPT is set only when the receiver
                                    // department is non-empty.
                                    MailHeader replyHdr = new MailHeader(false, gconfig.InteropMode == PrgInteropMode.SmportMode, 1)
                                    {
                                        HdrKvtDocType = MailHeader.KvtDocType.RplDoc
                                    };

                                    replyHdr.SetValue(MailHeader.HeaderKeys.HdrFileName, header.GetValue(MailHeader.HeaderKeys.HdrFileName));
                                    replyHdr.SetValue(MailHeader.HeaderKeys.HdrSubject, ZvitSharedResource.SubjectReceived);
                                    replyHdr.SetValue(MailHeader.HeaderKeys.QueryShkFajl, 0);
                                    replyHdr.SetValue(MailHeader.HeaderKeys.SenderEdrpou, header.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU));
                                    string senderDeptValue = header.GetValue(MailHeader.HeaderKeys.RCV_DEPT);
                                    if (!string.IsNullOrEmpty(senderDeptValue))
                                    {
                                        replyHdr.SetValue(MailHeader.HeaderKeys.SND_DEPT, senderDeptValue);
                                    }

                                    byte[] docBlock = msg.ToBlock();
                                    byte[] hdrBlock = replyHdr.GetBlock();

                                    // The file name is a new GUID as 32 upper-case hex digits plus
                                    // ".XML". The send status follows the same side-sign choice as
                                    // the journal status.
                                    answKvt.Add(new MailAnswKvtData {  // KVT to the document's sender
                                        EMail = header.GetValue(MailHeader.HeaderKeys.HdrSenderMail),
                                        FileName = Guid.NewGuid().ToString("N").ToUpper() + ".XML",
                                        Data = ZDocImpItem.ConcatenateBlocks(new byte[][] {hdrBlock, docBlock}),
                                        Subject = ZvitSharedResource.SubjectReceived,
                                        AddrType = MailAddrType.FirstTo,
                                        Multisided = isMultiSidedDocument,
                                        CardCode = cardCode,
                                        SendStt = (ROUTESIGN == 2) ? DocSendStt.SentToSignFromSenderOfficeSideSign : DocSendStt.SentToSignFromSenderOffice
                                    });

                                    // One extra receipt goes to each earlier route side, from
                                    // index currentLocalIndex-2 down to 0. Example: current
                                    // position 4 sends to sides 2, 1 and 0, which is three
                                    // receipts. A position below 2 sends none. Each receipt gets a
                                    // freshly built header block but shares the same message
                                    // block.
                                    if (isMultiSidedDocument)
                                    {
                                        // send KVT for intermediate steps
                                        int currentLocalIndex = ObjHelper.GetRTFs.GetCurrentPosition(cardCode);
                                        List<DocRouteSide> sidesList = RTFDocMailFilterHelper.GetSidesFromDocument(cardCode);
                                        for (int i = currentLocalIndex - 2; i >= 0; i--)
                                        {
                                            byte[] altHdrBlock = replyHdr.GetBlock();

                                            answKvt.Add(new MailAnswKvtData {  // KVT to an intermediate route side
                                                EMail = header.GetValue(MailHeader.HeaderKeys.HdrSenderMail),
                                                FileName = Guid.NewGuid().ToString("N").ToUpper() + ".XML",
                                                Data = ZDocImpItem.ConcatenateBlocks(new byte[][] { altHdrBlock, docBlock }),
                                                Subject = ZvitSharedResource.SubjectReceived,
                                                AddrType = MailAddrType.FirstTo,
                                                Multisided = isMultiSidedDocument,
                                                CardCode = impItems[0].pImpFilesCardCode,
                                                SendStt = DocSendStt.SentToSignFromSenderOffice,
                                                Rcv_Edrpou = sidesList[i].SideEDRPOU,
                                                Rcv_Dept = sidesList[i].SideDept
                                            });
                                        }
                                    }

                                    // если в квитанции есть значение "OG_ROUTE", то по нему создается маршрут документа
                                    if (header.ContainsKey(MailHeader.GetHeaderKeyName(MailHeader.HeaderKeys.OG_ROUTE)) && !string.IsNullOrEmpty(header.GetValue(MailHeader.HeaderKeys.OG_ROUTE)))
                                    {
                                        // Десереализация со строки в обьект
                                        string strOg_route = header.GetValue(MailHeader.HeaderKeys.OG_ROUTE);

                                        // The route is base64 text holding UTF-8 JSON for a list
                                        // of DocRoute. FromBase64String throws on malformed input.
                                        byte[] ogRoute = Convert.FromBase64String(strOg_route);
                                        List<DocRoute> listRoutes = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DocRoute>>(Encoding.UTF8.GetString(ogRoute));

                                        ObjHelper.GetRTFs.AddDocRoute(cardCode, listRoutes);
                                    }
                                }

                                //-----------------------------------------
                                // store portal code
                                string portalCode = header.GetValue(MailHeader.HeaderKeys.OGPortalCode);
                                // An empty or missing portal code is not stored.
                                if (!string.IsNullOrEmpty(portalCode))
                                {
                                    reps.SetPortalCode(cardCode, portalCode);
                                }

                                //-----------------------------------------
                                // revocataions
                                DataTable tblRevocation = reps.GetRevocation(_Ctx.FirmCode, header.GetValue(MailHeader.HeaderKeys.HdrFileName));
                                // Only the first stored revocation row is replayed. Its RPLBODY
                                // block is split into a header and body and imported recursively.
                                // The recursive call's text, cancel reason and card code are
                                // discarded, and the method's own out cardCode keeps this
                                // document's card. The stored revocation is dropped even if the
                                // block could not be parsed.
                                if (tblRevocation != null && tblRevocation.Rows.Count > 0)
                                {
                                    MailHeader savedHeader = new MailHeader();
                                    DateTime rcvtime = Convert.ToDateTime(tblRevocation.Rows[0]["RCVTIME"]);
                                    byte[] messBlock = (byte[])tblRevocation.Rows[0]["RPLBODY"];
                                    byte[] revBody;
                                    if (savedHeader.ParseBlock(messBlock, out revBody))
                                    {
                                        EDIMessage ediMsg = new EDIMessage(revBody);

                                        long tmpCardCode;
                                        DocImpCancelled cReason;
                                        ImportFromEDIContainer(ediMsg, savedHeader, revBody, revBody, mailProto, encipherCert, exchangeMsgWay, out tmpCardCode, answKvt, mailAnswTransport, out cReason);
                                    }

                                    reps.DropRevocation(_Ctx.FirmCode, header.GetValue(MailHeader.HeaderKeys.HdrFileName));
                                }

                                // The direction reported by the import item decides this, not the
                                // one worked out from the header.
                                if (impItems[0].pDocMoveType == DocMoveType.Outgoing)
                                {
                                    // automatic pdf exporting
                                    PDFExport.ExportDocumentFromMailFilter(_Ctx, cardCode);
                                }

                            }
                        }
                    }
                }
                else if (item.Type == EDIMessage.MsgItemType.MEDOC_KVT)
                {
                    OpInfo opInfo;
                    // The receipt's op block is parsed with CRL and OCSP checks off.
                    SignCheckParams checkParams = new SignCheckParams
                    {
                        CheckByCRL = false,
                        CheckByOCSP = false
                    };

                    byte[] oBlock = null;
                    try
                    {
                        oBlock = DocOpParser.ParseOpBlock(item.Body,
                            gconfig.InteropMode == PrgInteropMode.SmportMode, checkParams, 0, out opInfo);
                    }
                    catch (EDIMessageItemIncorrectException ex)
                    {
                        if (errMessage == null)
                        {
                            errMessage = new StringBuilder();
                        }
                        errMessage.AppendLine("Криптографічна помилка перевірки підпису рутовим сертифікатом " +
                            header.GetValue(MailHeader.HeaderKeys.HdrFileName) + ": " + (ex.CryptErrors));
                        DMF.Config.Logger.LogError("Криптографічна помилка перевірки підпису рутовим сертифікатом " +
                            header.GetValue(MailHeader.HeaderKeys.HdrFileName) + ": " + (ex.CryptErrors));
                        if (ex.CryptErrors == CryptErrors.ALG_WITH_ID_NOT_FOUND)
                        {
                            cancelReason = DocImpCancelled.CannotVerifySign;
                            return errMessage?.ToString();
                        }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        if (errMessage == null)
                        {
                            errMessage = new StringBuilder();
                        }
                        errMessage.AppendLine("Криптографічна помилка розбору контейнера " +
                            header.GetValue(MailHeader.HeaderKeys.HdrFileName) + ": " + ex.Message);
                        throw;
                    }


                    EDILikeRpl rpl = new EDILikeRpl();
                    bool isMultiSidedDocument = false;
                    bool terminated = false;
                    bool nextInRoute = false;
                    bool isNextForClient = false;

                    // An unreadable receipt is recorded and skipped; other items continue.
                    if (rpl.Load(oBlock) == false)
                    {
                        DMF.Config.Logger.LogError($"{className}{"ImportFromEDIContainer"}", $"Couldn't read MEDOC_KVT for {header.GetValue(MailHeader.HeaderKeys.HdrFileName)}");
                        if (errMessage == null)
                        {
                            errMessage = new StringBuilder();
                        }
                        errMessage.AppendLine("Помилка прив'язки квитанції до документа: неправильний формат повідомлення");
                        continue;
                    }
                    else
                    {

                        string outFileName = header.GetValue(MailHeader.HeaderKeys.HdrFileName);
                        DocSendStt newStatus;
                        // The status marker is trimmed and upper-cased before matching. Example: "
                        // a " becomes "A" and maps to SentToRecipientOffice. SENDHREF maps to
                        // SentToSignFromRecipientOffice only when the header's KVTTYPE equals
                        // "100", and to SentToRecipientOffice otherwise. An unknown marker,
                        // including an empty one, skips the receipt.
                        switch (rpl.Status.Trim().ToUpper())
                        {
                            case "A":
                                // Received from addressee - means that document was delivered to recipient side
                                newStatus = DocSendStt.SentToRecipientOffice;
                                break;
                            case "R":
                                newStatus = DocSendStt.ReturnedFromHref;
                                break;
                            case "D":
                                newStatus = DocSendStt.SentToHref;
                                break;
                            case "REVOKED":
                                newStatus = DocSendStt.Revoked;
                                break;
                            case "SENDHREF":
                                newStatus = (header.TryGetValue("KVTTYPE", out var kvtTypeHeader) && kvtTypeHeader == "100") ? DocSendStt.SentToSignFromRecipientOffice : DocSendStt.SentToRecipientOffice;
                                break;
                            case "SIGNHREF":
                                newStatus = DocSendStt.SignedOnHref;
                                break;
                            case "HREFAPPROVED":
                                newStatus = DocSendStt.HrefApproved;
                                break;
                            case "HREFNOTAPPROVED":
                                newStatus = DocSendStt.HrefNotApproved;
                                break;
                            default:
                                DMF.Config.Logger.LogError($"{className}{"ImportFromEDIContainer"}", $"{header.GetValue(MailHeader.HeaderKeys.HdrFileName)} Wrong status marker: {rpl.Status}");
                                if (errMessage == null)
                                {
                                    errMessage = new StringBuilder();
                                }
                                errMessage.AppendLine("Помилка прив'язки квитанції до документа: неправильний маркер статусу: " + rpl.Status);
                                continue;
                        }

                        // The card is first looked up by OutId among outgoing documents. An empty
                        // OutId starts from 0, so the fallbacks below run.
                        if (string.IsNullOrEmpty(rpl.OutId))
                        {
                            cardCode = 0;
                        }
                        else
                        {
                            cardCode = ObjHelper.GetReps.GetCardCodeByDocId(rpl.OutId, DocMoveType.Outgoing, _Ctx.FirmCode);
                        }

                        if (cardCode <= 0)
                        {
                            // For a non-revocation receipt, the fallback looks the card up by the
                            // envelope file name.
                            if (newStatus != DocSendStt.Revoked)
                            {
                                cardCode = ObjHelper.GetReps.GetRTFCardCodeByFileName(outFileName, _Ctx.FirmCode);
                                if (cardCode > 0 && rpl.Status == "SignHref")
                                {
                                    ObjHelper.GetReps.DeleteRDIMAGEByCardCode(cardCode);
                                }
                            }
                            else
                            {
                                // A revocation first looks for a journal entry sent for the
                                // sender's signature. Failing that, it looks for the side-sign
                                // status or for any status, depending on the header's route sign;
                                // a card found there has its next send status cleared. The
                                // revocation itself is always stored for replay once the document
                                // arrives, and the card status is set to Revoked.
                                cardCode = ObjHelper.GetReps.GetCardCodeFromJournalWithOper(rpl.FileName, (int)DocSendStt.SentToSignFromSenderOffice, _Ctx.FirmCode);
                                if (cardCode <= 0)
                                {
                                    int ROUTESIGN = TryGetHeaderSIDESIGN(header);
                                    cardCode = ROUTESIGN == 2 ? ObjHelper.GetReps.GetCardCodeFromJournalWithOper(rpl.FileName, (int)DocSendStt.SentToSignFromSenderOfficeSideSign, _Ctx.FirmCode) :
                                            ObjHelper.GetReps.GetCardCodeFromJournalWithOper(rpl.FileName, null, _Ctx.FirmCode);

                                    if (cardCode > 0)
                                    {
                                        ObjHelper.GetRTFs.SaveNextSendStt(cardCode, null);
                                    }
                                }

                                ObjHelper.GetReps.AddWaitingRevocation(_Ctx.FirmCode, rpl.FileName, timeStamp,
                                    ZDocImpItem.ConcatenateBlocks(new byte[][] { header.GetBlock(), docBody }));
                                ObjHelper.GetReps.SaveDocSTT(cardCode, (int)DocSendStt.Revoked);
                            }

                            // In the newer mode, a card still not found is looked up by the
                            // envelope file name in the journal, with any status.
                            if (_NewSdoXchg == true)
                            {
                                if (cardCode <= 0)
                                {
                                    cardCode = ObjHelper.GetReps.GetCardCodeFromJournalWithOper(outFileName, null, _Ctx.FirmCode);
                                }
                            }
                            // A revocation with no card is stored once more; any exception from
                            // this second store is ignored.
                            if (newStatus == DocSendStt.Revoked && cardCode <= 0)
                            {
                                try
                                {
                                    ObjHelper.GetReps.AddWaitingRevocation(_Ctx.FirmCode, rpl.FileName, timeStamp,
                                        ZDocImpItem.ConcatenateBlocks(new byte[][] { header.GetBlock(), docBody }));
                                }
                                catch { }
                            }
                        }

                        if (cardCode > 0)
                        {
                            // The status is read before any change made by this receipt. It is
                            // read again further down, after the additional items have been
                            // imported.
                            DocSendStt curSTT = ObjHelper.GetReps.GetDocSTT(cardCode);
                            if (_NewSdoXchg == true)
                            {
                                // A SentToHref receipt for an outgoing document, or for one
                                // already delivered with side sign, is only noted. Its journal
                                // entry and its status save are both skipped.
                                if (newStatus == DocSendStt.SentToHref && (docMoveType == DocMoveType.Outgoing || curSTT == DocSendStt.SentToRecipientOfficeSideSign))
                                {
                                    isNextForClient = true;
                                }
                            }
                            // Href signature and approval receipts are handed to ImportHrefSigns,
                            // and the method returns null at once. Later items, the collected
                            // error text and the partner update are all skipped.
                            switch (newStatus)
                            {
                                case DocSendStt.SignedOnHref:
                                case DocSendStt.HrefApproved:
                                case DocSendStt.HrefNotApproved:
                                    ImportHrefSigns(header, _Ctx.FirmCode, item, cardCode, mailProto, _Ctx.UserLogin, exchangeMsgWay);
                                    return null;
                            }

                            int ROUTESIGN = 1;
                            if (!isNextForClient)
                            {
                                if (string.IsNullOrEmpty(rpl.Status))
                                {
                                    DMF.Config.Logger.LogError($"{className}{"ImportFromEDIContainer"}", $"{outFileName} Status marker STATUS is missing");
                                    if (errMessage == null)
                                    {
                                        errMessage = new StringBuilder();
                                    }
                                    errMessage.AppendLine("Помилка прив'зки квитанції до документа: відсутній маркер статусу");
                                    continue;
                                }

                                // The receipt body is unwrapped with its return codes discarded.
                                // Only the signer list it yields is used, and that list goes to
                                // ImportAdditionalItems.
                                USCBuffType buffType = UniCryptWrapper.Buffer_GetType(item.Body);
                                byte[] unpackedBody = item.Body;
                                List<UAExtCertInfo> signerList = null;
                                switch (buffType)
                                {
                                    case USCBuffType.DSign:
                                    case USCBuffType.DStream:
                                    case USCBuffType.Cipher:
                                        ProcessWithUniCrypt(item.Body, out unpackedBody, out signerList, out _);
                                        break;
                                    case USCBuffType.CadesBES:
                                        ZvitShared.Mechanics.Mailer.CadesSkipSign(item.Body, out unpackedBody, out _, out signerList);
                                        break;
                                }

                                ROUTESIGN = TryGetHeaderSIDESIGN(header);
                                SDoc kvtDocType = ObjHelper.GetRTFs.GetSDocType(cardCode);
                                ImportAdditionalItems(cardCode, outFileName, kvtDocType, signerList, item.NestedItems, false, docMoveType, docRouteSignIndex, true, ROUTESIGN == 2);

                                string timeStampString = header.GetValue(MailHeader.HeaderKeys.Mail_Date);

                                // document with returned signature must be stored with header 
                                byte[] journalBody;
                                // In the older mode the journal keeps the raw body. In the newer
                                // mode a MedBin body is kept as it is, a recipient-sign status
                                // takes the card's stored signing blob, and anything else is
                                // prefixed with the serialized header.
                                if (_NewSdoXchg == false)
                                {
                                    journalBody = item.Body;
                                }
                                else
                                {
                                    if (buffType == USCBuffType.MedBin)
                                    {
                                        journalBody = item.Body;
                                    }
                                    else if (newStatus == DocSendStt.SentToSignFromRecipientOffice)
                                    {
                                        journalBody = ObjHelper.GetReps.GetDocumentSigningBlob(cardCode);
                                    }
                                    else
                                    {
                                        journalBody = ZDocImpItem.ConcatenateBlocks(new byte[][] { header.GetBlock(), item.Body });
                                    }
                                }

                                // For a multi-sided document that was delivered or returned, the
                                // card's route position is advanced to the header's RouteIndex. On
                                // delivery the code also checks whether the route ended and
                                // whether this firm, with a null department treated as empty, is
                                // the next side.
                                if ((newStatus == DocSendStt.SentToRecipientOffice) || (newStatus == DocSendStt.ReturnedFromHref))
                                {
                                    isMultiSidedDocument = RTFDocMailFilterHelper.IsTemplateMultisided(cardCode, _Ctx.IdUser);
                                    if (isMultiSidedDocument == true)
                                    {
                                        int found = int.Parse(header.GetValue(MailHeader.HeaderKeys.RouteIndex, "-1"));
                                        if (found > -1)
                                        {
                                            found = RTFDocMailFilterHelper.UpdateCurrentRoutePosition(cardCode, found);
                                        }
                                        if (newStatus == DocSendStt.SentToRecipientOffice)
                                        {
                                            List<DocRouteSide> routeList = RTFDocMailFilterHelper.GetSidesFromDocument(cardCode);
                                            terminated = RTFDocMailFilterHelper.IsRouteTerminated(routeList, header, found);
                                            nextInRoute = found > -1 ? RTFDocMailFilterHelper.ThisOrgNextInRoute(routeList, found, _Ctx.FirmEDRPOU, _Ctx.FirmDept ?? string.Empty) : false;
                                        }
                                    }
                                }


                                // Read again so that the choices below see the status after the
                                // additional items and the route position were stored.
                                curSTT = ObjHelper.GetReps.GetDocSTT(cardCode);
                                // For example, a side-signed delivery to an outgoing document
                                // whose status is SentToSignFromSenderOfficeSideSign is saved as
                                // SignedInReceiverOffice. For incoming documents the second check
                                // runs last and wins: if the status is signed, revoked or the
                                // sender side-sign status, and QueryShkFajl is not "101",
                                // SentToRecipientOffice is saved.
                                DocSendStt statusForSave = (ROUTESIGN == 2) && (newStatus == DocSendStt.SentToRecipientOffice) && (curSTT != DocSendStt.SentToRecipientOfficeSideSign)
                                    ? DocSendStt.SentToRecipientOfficeSideSign
                                    : newStatus;

                                if (ROUTESIGN == 2 && newStatus == DocSendStt.SentToRecipientOffice)
                                {
                                    bool hasKvtType = header.TryGetValue("KVTTYPE", out string kvtType);
                                    if (curSTT == DocSendStt.SentToSignFromSenderOfficeSideSign &&
                                        (docMoveType == DocMoveType.Outgoing || hasKvtType && kvtType == "101"))
                                    {
                                        statusForSave = DocSendStt.SignedInReceiverOffice;
                                    }
                                    if (docMoveType == DocMoveType.Input)
                                    {
                                        if ((curSTT == DocSendStt.SignedInReceiverOffice ||
                                            curSTT == DocSendStt.Revoked ||
                                            curSTT == DocSendStt.SentToSignFromSenderOfficeSideSign) &&
                                            header.GetValue(MailHeader.HeaderKeys.QueryShkFajl) != "101")
                                        {
                                            statusForSave = DocSendStt.SentToRecipientOffice;
                                        }
                                    }
                                }
                               
                                
                                // Deliveries are journaled as KvtDelivered; every other status as
                                // KvtStatus.
                                OperFileType operFileType = (newStatus == DocSendStt.SentToRecipientOffice) ? OperFileType.KvtDelivered : OperFileType.KvtStatus;
                                // The journal entry carries the mail date parsed at the start, and
                                // the sender's code and mail address as partner.
                                long jou = ObjHelper.GetReps.AddCardJournalOper(cardCode,
                                    outFileName, operFileType, statusForSave, null, journalBody, null, 2,
                                    header.GetValue(MailHeader.HeaderKeys.SND_EDRPOU), header.GetValue(MailHeader.HeaderKeys.HdrSenderMail), _Ctx.UserLogin, exchangeMsgWay,
                                    null, timeStamp);

                                // For a side-signed incoming document, a delivery to a card that
                                // is not revoked also sets SIDESIGN. For an outgoing one, a
                                // delivery or return to a card awaiting the sender's side sign
                                // qualifies. In either case both the next send status and the card
                                // status are set to the value chosen above.
                                if (ROUTESIGN == 2)
                                {
                                    bool bUpdateStatus = false;
                                    if (docMoveType == DocMoveType.Input)
                                    {
                                        if ((newStatus == DocSendStt.SentToRecipientOffice) && (curSTT != DocSendStt.Revoked))
                                        {
                                            bUpdateStatus = true;
                                            ObjHelper.GetRTFs.UpdateRDCARDField(cardCode, "SIDESIGN", 2);
                                        }
                                    }
                                    else
                                    {
                                        if (newStatus == DocSendStt.SentToRecipientOffice || newStatus == DocSendStt.ReturnedFromHref)
                                        {
                                            if (curSTT == DocSendStt.SentToSignFromSenderOfficeSideSign)
                                            {
                                                bUpdateStatus = true;
                                            }
                                        }
                                    }

                                    if (bUpdateStatus == true)
                                    {
                                        ObjHelper.GetRTFs.SaveNextSendStt(cardCode, statusForSave);
                                        ObjHelper.GetReps.SaveDocSTT(cardCode, (int)statusForSave);
                                    }
                                }

                                // The journal partner department and code are updated only when
                                // the header names a sender department.
                                string senderDept = header.GetValue(MailHeader.HeaderKeys.SND_DEPT);
                                if (!string.IsNullOrEmpty(senderDept))
                                {
                                    ObjHelper.GetReps.UpdateCardJrnOperPartnerData(jou, senderDept, header.GetValue(MailHeader.HeaderKeys.SND_EDRPOU));
                                }

                                mailProto.AddOperation(jou);
                            }

                            // This happens after the journal entry, so the promotion affects only
                            // the status checks below.
                            if (nextInRoute)
                            {
                                // current user is next in progressive docroute -> "promote" STT
                                newStatus = DocSendStt.SentToSignFromSenderOffice;
                            }

                            if (_NewSdoXchg == true)
                            {
                                bool isOldStatusSentToRoutePoint = curSTT == DocSendStt.SentToRecipientOffice ||
                                    curSTT == DocSendStt.SignedInReceiverOffice ||
                                    curSTT == DocSendStt.SentToSignFromSenderOfficeSideSign ||
                                    curSTT == DocSendStt.ReturnedFromHref ||
                                    curSTT == DocSendStt.Revoked;

                                // Example: a multi-sided delivery that neither ends the route nor
                                // makes this firm next is not saved. If this firm is next,
                                // newStatus was already promoted, so the save goes ahead. A
                                // receipt marked as next-for-client never saves a status.
                                bool needToSaveStatus = (!(isMultiSidedDocument && newStatus == DocSendStt.SentToRecipientOffice) || terminated || nextInRoute) && !isNextForClient;

                                if ((isOldStatusSentToRoutePoint == false) && (needToSaveStatus == true))
                                {
                                    // A side-signed incoming delivery is skipped here because its
                                    // status was already saved above.
                                    if (!(newStatus == DocSendStt.SentToRecipientOffice && ROUTESIGN == 2 && docMoveType == DocMoveType.Input))
                                    {
                                        ObjHelper.GetReps.SaveDocSTT(cardCode, (int)newStatus);
                                    }
                                }

                                if (isNextForClient == false)
                                {
                                    // A promoted status is no longer SentToRecipientOffice, so a
                                    // delivery that makes this firm the next side does not mark
                                    // the route as ended.
                                    if (newStatus == DocSendStt.ReturnedAfterProcessing || newStatus == DocSendStt.ReturnedFromHref || newStatus == DocSendStt.SentToRecipientOffice)
                                    {
                                        ObjHelper.GetReps.DFSetRouteEnded(cardCode);
                                    }
                                }
                            }
                            else
                            {
                                // In the older mode revoked and returned cards keep their status.
                                // SentToHref is saved only over a recipient-sign status, and
                                // multi-sided deliveries follow the same ended-or-next rule as the
                                // newer mode.
                                if (curSTT != DocSendStt.Revoked)
                                {
                                    if ((newStatus != DocSendStt.SentToHref || curSTT == DocSendStt.SentToSignFromRecipientOffice) &&
                                        (curSTT != DocSendStt.ReturnedFromHref) &&
                                        (!(isMultiSidedDocument && newStatus == DocSendStt.SentToRecipientOffice) || terminated || nextInRoute))
                                    {
                                        ObjHelper.GetReps.SaveDocSTT(cardCode, (int)newStatus);
                                    }
                                }
                            }

                            // Export to PDF is triggered by delivered, signed and returned
                            // statuses, including a promoted status that no longer matches.
                            if (newStatus == DocSendStt.SentToRecipientOffice || newStatus == DocSendStt.SignedInReceiverOffice || newStatus == DocSendStt.ReturnedFromHref)
                            {
                                PDFExport.ExportDocumentFromMailFilter(_Ctx, cardCode);
                            }

                        }
                        //-----------------------------------------
                    }
                }
            }
            // Collected text is returned only for import errors. Otherwise it is logged, and
            // processing falls through to the partner update.
            if (errMessage != null)
            {
                if (isImportError)
                    return errMessage.ToString();
                else
                    DMF.Config.Logger.LogError($"{className}{"ImportFromEDIContainer"}", errMessage.ToString());
            }

            if (encipherCert != null)
            {
                // A zero result means the extended certificate fields were parsed. Only then is
                // the partner data checked against the header and certificate.
                if (UniCryptWrapper.UCL_Cert_GetExtStructB(encipherCert, ref certInfo) == 0)
                {
                    CheckUpdate.CheckUpdatePartner(_Ctx, header, certInfo, encipherCert);
                }
            }

            // Reached on success, and also when only non-import errors were collected and logged.
            return null;
        }
    }
}
