/*
 * Prepares primary documents, identified by card codes, for signing, signs them and, when sending,
 * encrypts and mails them, recording each outcome in a SendProto protocol and in the card journal.
 * SendDocumentList reads the document data and drops entries that have an error text or no Edrpou.
 * It then refreshes partner data through a RefBookUpdater and registers each document through
 * SetDocumentsToSigningReestr, then signs inside a crypto transaction and hands each signing row
 * to ProcessEncrypting, which builds an EDI container with CreateEDIContainerWithDocument and
 * sends it through Mailer. The per-file results are then turned into journal entries and protocol
 * items by ProcessSendResult, while SignDocumentList runs only the registration and signing steps.
 * Documents whose SideSign equals ZVIT are left out of the signing call but are still encrypted
 * and sent, after the others.
 */
using DMF.Config;
using DMF.Document;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ZvitData;
using static ZvitData.RepDS;
using ZvitInterface;
using ZvitInterface.ExeCryptor;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.Utl;
using ZvitShared.EDI;
using static ZvitShared.EDI.EDIMessage;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitShared.Client;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Holds one Ctx for its whole lifetime; the instance methods use its user id, firm code and
    /// login for reading documents, for signing inside its crypto transaction, and for the journal
    /// entries they write.
    /// </summary>
    public class RtfDocManagerShared
    {
        private Ctx _Ctx;
        /// <summary>
        /// Used both as the field name requested from GetRDCardFieldsData and as the key looked up
        /// in the dictionary it returns, in IsFirstSignToCounterparty.
        /// </summary>
        private const string SIDESIGN = "SIDESIGN";

        public RtfDocManagerShared(Ctx context)
        {
            _Ctx = context;
        }

        /// <summary>
        /// Signs, without sending, the documents of the given card codes and returns the signer's
        /// protocol; signsDone receives the count of the signer's DoneSignList. A null or empty
        /// list returns an empty protocol at once. Documents that rj marks Reject are still
        /// registered in the signing registry but are not signed. canQueryCert false puts the
        /// signer in background mode.
        /// </summary>
        public SendProto SignDocumentList(List<long> cardCodeList, out int signsDone, Dictionary<long, EndDocAction> rj = null, bool canQueryCert = false, SignerChecker rtfChecker = null, Guid? cryptTrans = null, ISwitchableSendProgress progressController = null)
        {
            // Set before any check so the out value is zero on every early return.
            signsDone = 0;
            
            IGlobalConfig globalConfig = ObjHelper.GetGlobalConfig;

            SendProto ret = new SendProto();

            if (cardCodeList == null || cardCodeList.Count == 0)
                return ret;

            // One PrimaryDocInfo per readable card for the current user; entries carrying an
            // ErrorText are logged and removed before anything is registered.
            PrimaryDocInfoList docList = ObjHelper.GetRTFs.ReadRTFDocData(cardCodeList, _Ctx.IdUser);
            var docListErr = new PrimaryDocInfoList();

            for (int i = 0; i < docList.Count; i++)
            {
                PrimaryDocInfo docInfo = docList[i];
                // Removing at i and stepping i back keeps the next entry from being skipped: with
                // three entries and an error at index 1, the entry formerly at index 2 is examined
                // next at index 1.
                if (docInfo.ErrorText != null)
                {
                    Logger.LogError("RtfDocManager.SignDocumentList", docInfo.ErrorText);
                    docList.RemoveAt(i);
                    i--;
                    continue;
                }
            }

            // One combined signing table lets a single Signer call cover the whole batch;
            // cardStatusDocs is keyed by the CODE of each document's first signing row.
            DOCSIGNDataTable docSignTableAllDocs = new DOCSIGNDataTable();
            Dictionary<long, PrimaryDocInfo> cardStatusDocs = new Dictionary<long, PrimaryDocInfo>();
            Dictionary<string, string> signDataFileNamesToReturnedSignData = new Dictionary<string, string>();

            foreach (PrimaryDocInfo docInfo in docList)
            {
                // Registration happens before the reject test, without overriding the existing
                // signing row or renaming its file; on success it fills docInfo.DocSignTable.
                SetDocumentsToSigningReestr(docInfo, false, false);
                EndDocAction eda;
                // A document is signed unless rj holds an entry for its code equal to Reject; with
                // a null rj every document is signed.
                if (rj == null || !rj.TryGetValue(docInfo.Code, out eda) || eda != EndDocAction.Reject)
                {
                    // A missing signing table ends the whole call with the protocol empty so far,
                    // so no document of the batch is signed.
                    if (docInfo.DocSignTable == null)
                    {
                        Logger.LogDebug("RtfDocManager.SignDocumentList", "DocSignTable == null");
                        return ret;
                    }

                    // Dictionary.Add throws if two documents share the same first-row CODE.
                    cardStatusDocs.Add((long)docInfo.DocSignTable[0].CODE, docInfo);
                    docSignTableAllDocs.Merge(docInfo.DocSignTable);
                }
            }

            if (docList.Count > 0 && progressController != null)
            {
                // The wording picks the plural form when more than one document remains after the
                // error filter.
                progressController.SafeShowWait("Триває підписання " + (docList.Count > 1 ? "документів" : "документа"));
            }

            try
            {
                // The finally block closes the crypto transaction even when signing throws.
                _Ctx.BeginCryptoTrans();

                if (docSignTableAllDocs.Count > 0)
                {
                    StringBuilder errSb = new StringBuilder();
                    // errSb collects the signer's error text; the fifth argument is false here,
                    // whereas SignDocs passes its unprocessable flag in that position.
                    Signer signer = new Signer(_Ctx, ZFormPartSubSys.All, errSb, true, false, rtfChecker);

                    // Background mode is on unless the caller allows querying a certificate.
                    signer.IsBackground = !canQueryCert;
                    signer.CryptTrans = cryptTrans;
                    // Only NORMAL-side signatures are made, under the same subsystem set that
                    // SendDocumentList checks against the license.
                    signer.MakeAllSigns(docSignTableAllDocs, SubSystems.ModWork | SubSystems.ModSign | SubSystems.ModRtfMail | SubSystems.ModRD | SubSystems.ModRdMail, RTFDocumentSignersSide.NORMAL);
                    signsDone = signer.DoneSignList.Count;

                    // A null SendProto makes the comparison false, so nothing is added.
                    if (signer.SendProto?.Count > 0)
                    {
                        ret.AddRange(signer.SendProto);
                    }
                }
            }
            finally
            {
                _Ctx.EndCryptoTrans();
            }

            return ret;
        }

        public SendProto SendDocumentList(List<long> cardCodeList)
        {
            // Convenience overload: background and protocol mode on, license check on, partner
            // list, progress, rj and every later option left at null or false.
            return SendDocumentList(cardCodeList, true, true, null, false, false, null, null, true);
        }

        /// <summary>
        /// Signs, encrypts and sends the documents of the given card codes and returns a protocol
        /// of per-document messages. With unprocessable set, the Edrpou and partner checks are
        /// skipped and blocks carry no recipient Edrpou or department. pList, when given, receives
        /// the partner infos that were checked. notifyContacts keeps documents whose partner check
        /// failed in the batch and become their send contacts. rj entries of Reject exclude a
        /// document from signing and sending.
        /// </summary>
        public SendProto SendDocumentList(List<long> cardCodeList, bool isBackground, bool useProtoMode = false, List<PartnerInfo> pList = null, bool unprocessable = false, bool canQueryCert = false, ISwitchableSendProgress sendProgress = null, Dictionary<long, EndDocAction> rj = null, bool checkLicense = true, SignerChecker rtfChecker = null, Guid? cryptTrans = null, Dictionary<long, int> dictCardCodeToSideSign = null, List<SpecOpWebDocContact> notifyContacts = null)
        {
            SendProto ret = new SendProto();

            if (cardCodeList == null || cardCodeList.Count == 0)
                return ret;

            // Starts as no error, so in background mode or with checkLicense off the key check is
            // skipped and only the module check below can fail.
            KeyChkResult res = KeyChkResult.NoError;
            IGlobalConfig globalConfig = ObjHelper.GetGlobalConfig;
            IProtect iProtect = DMFEnvironment.GetObject<IProtect>();

            // для пакетного режиму перевірку ключа робимо один раз в RTFDocSender
            if (!isBackground && checkLicense)
            {
                res = iProtect.CanProcess(_Ctx.FirmCode, ResourceLifeTimeManager.IsNetRealization); //FR#53529#comment#207143
            }

            // Under the FREDO_LLC interop mode the firm must also be able to run all the listed
            // modules, otherwise the result becomes DeniedEdo.
            if (res == KeyChkResult.NoError && globalConfig.InteropMode == PrgInteropMode.FREDO_LLC && !iProtect.CanRunModule(_Ctx.FirmCode, SubSystems.ModWork | SubSystems.ModSign | SubSystems.ModRtfMail | SubSystems.ModRD | SubSystems.ModRdMail))
            {
                res = KeyChkResult.DeniedEdo; //FR#39993#comment#204261; FR#36211
            }

            // Any key error shows a message box, in background mode too, and returns before
            // anything is read; a bad firm code gets its own text, other errors the context's
            // warning.
            if (res != KeyChkResult.NoError)
            {
                MsgBox.Show(res == KeyChkResult.BadFirmCode ? ZvitSharedResource.CmplInvalid : _Ctx.GetWarnMessage(), MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return ret;
            }

            if (useProtoMode && sendProgress != null)
            {
                sendProgress.SafeShowWait(NaklResource.DocPreparing);
            }

            PrimaryDocInfoList docList = ObjHelper.GetRTFs.ReadRTFDocData(cardCodeList, _Ctx.IdUser);
            PrimaryDocInfoList docListErr = new PrimaryDocInfoList();

            // Same removal loop as in SignDocumentList, with a message box per failed document
            // when not in background mode.
            for (int i = 0; i < docList.Count; i++)
            {
                PrimaryDocInfo docInfo = docList[i];
                if (docInfo.ErrorText != null)
                {
                    if (!isBackground)
                    {
                        MsgBox.Show(docInfo.ErrorText, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    Logger.LogError("RtfDocManager.SendDocumentList", docInfo.ErrorText);
                    docList.RemoveAt(i);
                    i--;
                    continue;
                }
            }

            IReps iReps = ObjHelper.GetReps;

            PrimaryDocInfoList unprocDocList;
            // Without unprocessable, documents pass an Edrpou check and a partner refresh and
            // unprocDocList is built from scratch; with it, every readable document goes on
            // unchecked.
            if (!unprocessable)
            {
                unprocDocList = new PrimaryDocInfoList();
                
                foreach (PrimaryDocInfo docInfo in docList)
                {
                    // Documents with no Edrpou go to docListErr; GetPartnerInfoList leaves them
                    // out of unprocDocList, so they are never signed or sent.
                    if (string.IsNullOrEmpty(docInfo.Edrpou))
                    {
                        docListErr.Add(docInfo);
                    }
                }

                if (docListErr.Count > 0)
                {
                    string notRecipientTitle = "Наступні документи призначені контрагентам у яких\r\nне вказано ЄДРПОУ.\r\nВідправка цих документів неможлива.";

                    // In background mode or the Optima sub-type, each document gets a failed
                    // protocol entry; otherwise one form lists the names of these documents.
                    if (isBackground || ObjHelper.GetGlobalConfig.PrgSubType == GlobalCfgPrgSubType.Optima)
                    {
                        foreach (PrimaryDocInfo docInfo in docListErr)
                        {
                            ret.Add(new SendMessageProtoItem(docInfo.Code) { Message = "не вказано ЄДРПОУ.", Failed = true });
                        }
                    }
                    else
                    {
                        List<string> undefinedIpnList = docListErr.ConvertAll(x => x.DocName);
                        _Ctx.ShowFormAbsentIPN(undefinedIpnList, notRecipientTitle);
                    }
                }

                // Fills unprocDocList with the documents that passed the Edrpou check and returns
                // partner infos only for those not marked Reject or Done in rj.
                List<PartnerInfo> pInfoList = GetPartnerInfoList(rj, docList, docListErr, unprocDocList);

                if (pInfoList.Count > 0)
                {
                    // Background mode builds a RefBookUpdaterAutoProc, otherwise the context
                    // supplies the updater; Update runs once for the whole list before the
                    // per-document checks below read its results.
                    RefBookUpdater updater = isBackground ? new RefBookUpdaterAutoProc(_Ctx) : _Ctx.GetRefBookUpdater();
                    updater.ProtocolMode = useProtoMode;
                    updater.PartnersInfo = pInfoList;
                    updater.Update();

                    if (pList != null)
                        pList.AddRange(pInfoList);

                    // Documents are removed from unprocDocList in place, with i stepped back after
                    // each removal as in the earlier loops.
                    for (int i = 0; i < unprocDocList.Count; i++)
                    {
                        PrimaryDocInfo pdi = unprocDocList[i];

                        PartnerInfo pi = null;
                        if (pInfoList?.Count > 0)
                        {
                            // pi stays null when no PartnerInfo has this card code, which happens
                            // for documents that rj marks Reject or Done.
                            pi = pInfoList.Where(x => x.CardCode == pdi.Code).FirstOrDefault();
                        }

                        // When the partner check fails, or the partner failed the friend-or-foe
                        // check, the document is dropped only if it also has no send URL and no
                        // notify contacts were given; otherwise it stays in the list to be sent.
                        // Reject and Done documents have no PartnerInfo and skip this check.
                        if (pi != null && (!updater.CheckDocPartner(pdi.Code) || pi.FriendOrFoeVerifFailed))
                        {
                            if (!updater.CheckSendDocUrl(pdi))
                            {
                                if (notifyContacts == null || notifyContacts.Count == 0)
                                {
                                    if (pi.FriendOrFoeVerifFailed)
                                    {
                                        string edo = ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.FREDO_LLC ? "FREDO" : "M.E.Doc";
                                        ret.Add(new SendMessageProtoItem(pdi.Code) { Message = "'" + pi[PartnerField.AddressName] + "' не використовує ЕДО " + edo + ". Для відправки документа скористайтесь посиланням на документ.", Failed = true });
                                    }
                                    else
                                    {
                                        ret.Add(new SendMessageProtoItem(pdi.Code) { Message = "Неможливо завантажити сертифікат для контрагента", Failed = true });
                                    }
                                    unprocDocList.RemoveAt(i);
                                    i--;
                                    continue;
                                }
                            }
                        }

                        // Both tests need a PartnerInfo for the card. Either condition limits the
                        // document to a link-only send.
                        if(pi != null && (pi.FriendOrFoeVerifFailed || pi.UpdateError == RefBookUpdateError.NoRelation))
                        {
                            pdi.OnlyHref = true;
                        }

                        // Caller contacts replace any contacts already on the document;
                        // ProcessEncrypting later copies them into the send block unless the
                        // document's own stored contacts override them.
                        if (notifyContacts?.Count > 0)
                        {
                            pdi.DocSendContacts = notifyContacts;
                        }
                    }

                    // The updater's protocol is copied in interactive or protocol mode; a
                    // background call without protocol mode discards it.
                    if (!isBackground || useProtoMode)
                    {
                        if (updater.Proto?.Count > 0)
                        {
                            ret.AddRange(updater.Proto);
                        }
                    }
                }

            }
            else
            {
                // The same list object is used, so every readable document moves on to
                // registration.
                unprocDocList = docList;
            }

            // The all-documents table drives sending; the normal-only table, which excludes
            // ZVIT-side documents, drives signing.
            DOCSIGNDataTable docSignTableAllDocs = new DOCSIGNDataTable();
            DOCSIGNDataTable docSignTableNormalDocsOnly = new DOCSIGNDataTable();
            Dictionary<long, PrimaryDocInfo> cardStatusDocs = new Dictionary<long, PrimaryDocInfo>();
            Dictionary<string, string> signDataFileNamesToReturnedSignData = new Dictionary<string, string>();

            bool isContain1stSignatureToCounterpart = false;

            // A Reject entry in rj keeps a document out of both tables; it is still registered
            // first.
            foreach (PrimaryDocInfo docInfo in unprocDocList)
            {
                SetDocumentsToSigningReestr(docInfo, false, false);
                EndDocAction eda;
                if (rj == null || !rj.TryGetValue(docInfo.Code, out eda) || eda != EndDocAction.Reject)
                {
                    if (docInfo.DocSignTable == null)
                    {
                        Logger.LogDebug("RtfDocManager.SendDocumentList", "DocSignTable == null");
                        // A missing signing table ends the call with only the messages gathered so
                        // far; nothing in the batch is signed or sent.
                        return ret;
                    }

                    // Dictionary.Add throws if two documents share the same first-row CODE.
                    cardStatusDocs.Add((long)docInfo.DocSignTable[0].CODE, docInfo);
                    docSignTableAllDocs.Merge(docInfo.DocSignTable);

                    // ZVIT-side documents go only to the all-documents table, so they are sent
                    // without being signed here, and their presence makes the signing step count
                    // as done.
                    if (docInfo.SideSign != (int)RTFDocumentSignersSide.ZVIT)
                        docSignTableNormalDocsOnly.Merge(docInfo.DocSignTable);
                    else
                        isContain1stSignatureToCounterpart = true; 
                }
            }

            if (useProtoMode && docList.Count > 0 && sendProgress != null)
            {
                // The suffix gives the plural ending for more than one document and the singular
                // for one, after the error filter but before the Edrpou filter.
                sendProgress.SafeShowWait("Триває підписання документ" + (docList.Count > 1 ? "ів" : "а"));
            }

            // Returns false when there is nothing to sign or signing fails without ZVIT-side
            // documents; in that case nothing is sent.
            bool isSignsDone = MakeAllSignsWithCryptoTrans(isBackground, unprocessable, canQueryCert, rtfChecker, cryptTrans, ret, docSignTableAllDocs, docSignTableNormalDocsOnly, isContain1stSignatureToCounterpart);

            if (isSignsDone)
            {
                // One header template is shared by every send; ProcessEncrypting overwrites its
                // SIDESIGN value before each document goes out.
                MailHeader mhdTemplate = new MailHeader(false, globalConfig.InteropMode == PrgInteropMode.FREDO_LLC, 1);
                mhdTemplate.HdrKvtDocType = MailHeader.KvtDocType.EcpDIACL;
                mhdTemplate.Add(MailHeader.HeaderKeys.SIDESIGN, 1);

                Mailer.SendBlockResultList sendResultBlock = null;
                // rl_block keeps every block sent so results can be matched to files afterwards;
                // sendResultBlock becomes the merged map from file name to send result.
                Mailer.SendBlockRecipientList rl_block = new Mailer.SendBlockRecipientList();

                IRTFs iRtfs = ObjHelper.GetRTFs;

                Mailer mr = new Mailer(_Ctx);

                //Щоб декілька разів не викликати метод GetTemplateByCode, що погіршує швидкодію.
                Dictionary<string, RTFTemplate> templates = new Dictionary<string, RTFTemplate>();

                // Two passes fix the order of sending: normal-side documents first, then ZVIT-side
                // ones. Rows whose HREFWASSEND is already set are skipped in both.
                foreach (DOCSIGNRow row in docSignTableNormalDocsOnly)
                {
                    if (row.IsHREFWASSENDNull() && cardStatusDocs.TryGetValue((long)row.CODE, out PrimaryDocInfo ri))
                    {
                        sendResultBlock = ProcessEncrypting(isBackground, unprocessable, iReps, mhdTemplate, sendResultBlock, rl_block, mr, templates, row, ri);
                    }
                }

                foreach (DOCSIGNRow row in docSignTableAllDocs)
                {
                    if (row.IsHREFWASSENDNull() && cardStatusDocs.TryGetValue((long)row.CODE, out PrimaryDocInfo ri) && ri.SideSign == (int)RTFDocumentSignersSide.ZVIT)
                    {
                        sendResultBlock = ProcessEncrypting(isBackground, unprocessable, iReps, mhdTemplate, sendResultBlock, rl_block, mr, templates, row, ri);
                    }
                }

                // When no block was built, the method returns before any result messages or
                // journal entries are written.
                if (rl_block.Count == 0)
                    return ret;

                List<SendMessageResult> sendMessageResult = new List<SendMessageResult>();

                foreach (DOCSIGNRow row in docSignTableAllDocs)
                {
                    // Only rows still without HREFWASSEND that have a result for their file name
                    // are processed. If no block matches, block stays null and the message way
                    // stays TRANSPORT_EXCH.
                    if (row.IsHREFWASSENDNull() && sendResultBlock.TryGetValue(row.FILENAME, out Mailer.SendResult sendRes))
                    {
                        Mailer.SendBlockRecipient block = null;
                        ExchangeMsgWay msgWay = ExchangeMsgWay.TRANSPORT_EXCH;

                        foreach (Mailer.SendBlockRecipient recipient in rl_block)
                        {
                            if (recipient.FileName == row.FILENAME)
                            {
                                block = recipient;
                                msgWay = block.MsgWay;
                                break;
                            }
                        }

                        cardStatusDocs.TryGetValue((long)row.CODE, out PrimaryDocInfo ri);

                        // When the context collects blocks ready for encryption and one exists for
                        // this file, the result is not processed here; the values
                        // ProcessSendResult would need are stored in its ContinuationProps with
                        // the type SendRtfDoc.
                        ReadyForCryptDoc readyDoc = _Ctx.CollectReadyForCryptBlocks ? _Ctx.ReadyForCryptDocs.FindByFileName(row.FILENAME, ZvitInterface.MailAddrType.TcpAddr) : null;

                        if (readyDoc != null)
                        {
                            readyDoc.CardCode = row.CARDCODE;
                            readyDoc.ContinuationProps.ErrorMessage = block?.ErrorMessage;
                            readyDoc.ContinuationProps.WarnMessage = block?.WarnMessage;
                            readyDoc.ContinuationProps.FileName = row["FILENAME"].ToString();
                            readyDoc.ContinuationProps.ReceiverEdrpou = ri.Edrpou;
                            readyDoc.ContinuationProps.ReceiverDept = ri.Dept;
                            readyDoc.ContinuationProps.DocSignCode = (long)row.CODE;
                            readyDoc.ContinuationProps.MsgWay = msgWay;
                            readyDoc.ContinuationProps.Unprocessable = unprocessable;
                            readyDoc.ContinuationProps.Type = ContinualtionType.SendRtfDoc;
                        }
                        else if (sendRes != Mailer.SendResult.SendNoCiferCert)
                        {
                            string edrpou = null;
                            string dept = null;
                            if (block != null)
                            {
                                // Only a multisided block that is sent again carries the recipient
                                // Edrpou and department picked from the replies in
                                // ProcessEncrypting; otherwise the document's own values are used.
                                if (block.SendMessageAgain && block.Multisided)
                                {
                                    edrpou = block.EDRPOU;
                                    dept = block.Dept;
                                }
                            }
                            
                            ProcessSendResult(sendRes, row.CARDCODE, ret, block?.ErrorMessage, block?.WarnMessage, row["FILENAME"].ToString(), edrpou == null ? ri.Edrpou : edrpou, dept == null ? ri.Dept : dept, (long)row.CODE, msgWay, unprocessable, clientIp: null, docUrl: block?.DocUrl, docSendContacts: block?.DocSendContacts, onlyHref: block != null ? block.OnlyHref : false);
                        }
                    }
                }

                // Summary message boxes appear only when interactive and not in protocol mode: any
                // SendErr shows an error, otherwise success is shown only if at least one result
                // is one of the four OK values.
                if (sendResultBlock.ContainsValue(Mailer.SendResult.SendErr))
                {
                    if (!isBackground && !useProtoMode)
                    {
                        MsgBox.Show("Помилка! Під час відправки документів виникла помилка", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }
                else if (!isBackground && !useProtoMode)
                {
                    if (sendResultBlock.ContainsValue(Mailer.SendResult.SendOk) || sendResultBlock.ContainsValue(Mailer.SendResult.SendOKMail) || sendResultBlock.ContainsValue(Mailer.SendResult.SendOKPostamt) || sendResultBlock.ContainsValue(Mailer.SendResult.SendOKSODirect))
                    {
                        MsgBox.Show("Документи відправлені успішно", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds every document for which docListErr.CheckByCardCode is false to checkedDocList with
        /// CheckPartnerResult set to NAShowing. It returns partner infos only for those that rj
        /// does not mark Reject or Done, so such documents are sent without a partner refresh.
        /// </summary>
        private static List<PartnerInfo> GetPartnerInfoList(Dictionary<long, EndDocAction> rj, PrimaryDocInfoList docList, PrimaryDocInfoList docListErr, PrimaryDocInfoList checkedDocList)
        {
            List<PartnerInfo> pInfoList = new List<PartnerInfo>();
            foreach (PrimaryDocInfo docInfo in docList)
            {
                if (!docListErr.CheckByCardCode(docInfo))
                {
                    docInfo.CheckPartnerResult = PartnerCheckDocResult.NAShowing;

                    checkedDocList.Add(docInfo);

                    EndDocAction eda;
                    // && binds tighter than ||, so the test reads: rj is null, or it has no entry,
                    // or the entry is neither Reject nor Done.
                    if (rj == null || !rj.TryGetValue(docInfo.Code, out eda) || eda != EndDocAction.Reject && eda != EndDocAction.Done)
                    {
                        PartnerInfo pInfo = docInfo.GetPartnerInfo();

                        pInfoList.Add(pInfo);
                    }
                }
            }
            return pInfoList;
        }

        /// <summary>
        /// Builds the send block for one signing row, sends it at once through mr.SendBlock and
        /// merges its results into sendResultBlock, which it returns. The block also stays in
        /// rl_block for result matching. The first call, with a null map, returns the Mailer's own
        /// map; later calls write each key into it, so a file name seen twice keeps the later
        /// result.
        /// </summary>
        private Mailer.SendBlockResultList ProcessEncrypting(bool isBackground, bool unprocessable, IReps repsIface, MailHeader mhd, Mailer.SendBlockResultList sendResultBlock, Mailer.SendBlockRecipientList rl_block, Mailer mr, Dictionary<string, RTFTemplate> templates, DOCSIGNRow row, PrimaryDocInfo ri)
        {
            // The header object is shared between calls, so the document's own SIDESIGN must be
            // written before each send.
            mhd.SetValue(MailHeader.HeaderKeys.SIDESIGN, ri.SideSign);

            byte[] msgData = CreateEDIContainerWithDocument(ri, unprocessable);

            // With unprocessable the recipient Edrpou is null and, below, no department is set.
            Mailer.SendBlockRecipient block = new Mailer.SendBlockRecipient(row.FILENAME, msgData, unprocessable ? null : ri.Edrpou)
            {
                CharCode = ri.CharCode,
                GUID = ri.GUID,
                OWNEREDRPOU = ri.OWNEREDRPOU,
                CardCode = ri.Code,
                PartnerName = ri.DocPtnName
            };

            rl_block.Add(block);

            // A list with this single block, so each document goes out through its own SendBlock
            // call.
            var rl = new Mailer.SendBlockRecipientList { block };

            block.OptDocSignId = (long)row.CODE;
            block.SDoc = ri.SDoc;

            if (!unprocessable)
            {
                block.Dept = ri.Dept;
            }

            // A value below zero means no version was found, and DocVer keeps its default.
            long DOCVER = ObjHelper.GetReps.GetDocSignVer(ri.Code);

            if (DOCVER > -1)
            {
                block.DocVer = DOCVER;
            }

            // For the Perebh route, the department becomes the first non-blank PDEPT found in the
            // journal operations of the card's version documents, taken in order; the break then
            // ends both loops.
            if (ri.RtfRoute == RTFDocRoute.Perebh)
            {
                bool perebhFilialFound = false;

                RTFDocDS.RDCARDDataTable filials = ObjHelper.GetRtfDoc.GetVersionDocs(row.CARDCODE);

                foreach (RTFDocDS.RDCARDRow curRow in filials)
                {
                    DocJournalDS.CARDJOURNALOPERDataTable cj = ObjHelper.GetReps.GetCardJournalWithoutDataLite(curRow.CARDCODE);

                    foreach (DocJournalDS.CARDJOURNALOPERRow cjRow in cj)
                    {
                        if(!cjRow.IsPDEPTNull() && cjRow.PDEPT.Trim() != string.Empty)
                        {
                            perebhFilialFound = true;
                            block.Dept = cjRow.PDEPT;
                            break;
                        }
                    }
                    if (perebhFilialFound)
                        break;
                }
            }

            block.PortalCode = repsIface.GetPortalCode(ri.Code);

            block.DocDate = ri.DocDate;
            block.DocName = ri.DocName;
            block.DocNum = ri.DocNum;
            block.ExpressNotif = ri.ExpressNotif;
            block.ContactEmail = ri.ContactEmail;
            block.OnlyHref = ri.OnlyHref;
            block.PartnerCheckResult = (int)ri.CheckPartnerResult;
            block.DocSendContacts = ri.DocSendContacts;
            
            // Templates are cached by GUID when it is set, else by CharCode; for example, two
            // documents with the same CharCode and no GUID share one template lookup.
            string resKey = string.IsNullOrEmpty(block.GUID) ? block.CharCode : block.GUID;
            RTFTemplate template;
            if (templates.ContainsKey(resKey))
            {
                template = templates[resKey];
            }
            else
            {
                template = string.IsNullOrEmpty(block.GUID) ? RTFDocMailFilterHelper.GetTemplateByCode(block.CardCode) : RTFDocMailFilterHelper.GetTemplalte(block.GUID, block.CardCode, _Ctx.IdUser);
                templates.Add(resKey, template);
            }

            block.Multisided = template.HasMultiSides;

            block.CurrentPosition = ri.CurrentPosition;

            ZDocumentImplData zDoc = null;
            if (ri.HasInternalData)
            {
                // archElm stays open because zDoc keeps pointing at it and is still used below,
                // through GetInfoFromRTFDoc; CloseDocument closes it afterwards.
                ZDocumentImplData archElm = ObjHelper.GetReps.OpenDocument(block.CardCode, false);
                {
                    // Contacts stored in the document replace any set earlier, including those
                    // from notifyContacts.
                    block.DocSendContacts = SpecOpWebDocContact.FormContactsFromDocument(archElm.GetDocumentInstance());
                    zDoc = archElm;
                }
            }

            // For a multisided document sent again, the recipient becomes the side at
            // CurrentPosition in the first reply. This is skipped when the position is -1, there
            // are no replies, or the side list is too short; position 1, for example, needs at
            // least two sides.
            if (block.Multisided && block.SendMessageAgain)//фр 44990
            {
                RtfRpl rtfRpl = new RtfRpl(_Ctx);
                List<PartnerInfo> pi = new List<PartnerInfo>();

                List<UncompletedReply> replies = rtfRpl.GetReplies(DocSendStt.S20RepliedPartlyDoesntmatter, new List<long> { block.CardCode }, pi, null, null, true, true, out bool isTotalCounter);

                if (block.CurrentPosition > -1 && replies?.Count > 0 && replies[0].Sides?.Count > block.CurrentPosition)
                {
                    block.EDRPOU = replies[0].Sides[block.CurrentPosition].SideEDRPOU;
                    block.Dept = replies[0].Sides[block.CurrentPosition].SideDept;
                }
            }//кінець фр 44990

            // Opens the document here only when the archive branch above did not already do so;
            // either way CloseDocument below releases it.
            if (zDoc == null)
                zDoc = ObjHelper.GetReps.OpenDocument(block.CardCode, false);

            PartnerInfo pInfo = new PartnerInfo();

            // Partner data read from the document is passed with ri to CheckPartnerExist before
            // the document is closed.
            pInfo.GetInfoFromRTFDoc(zDoc, pInfo);

            RTFDocMailFilterHelper.CheckPartnerExist(_Ctx, ri, pInfo);
            ObjHelper.GetReps.CloseDocument(block.CardCode);

            // Sends over the TCP address type with CAdES encryption; message boxes are hidden in
            // background mode.
            SendParams parms = new SendParams(rl, MailAddrType.TcpAddr)
            {
                SoEnabled = true,
                AddHdr = mhd,
                HideMsgBoxes = isBackground,
                UseCadesCrypt = true
            };
            Mailer.SendBlockResultList res = mr.SendBlock(parms);

            // The container bytes are dropped once sent, so the block kept in rl_block no longer
            // holds them.
            block.Block = null;

            if (sendResultBlock == null)
            {
                sendResultBlock = res;
            }
            else
            {
                if (res != null)
                    foreach (KeyValuePair<string, Mailer.SendResult> kvp in res)
                    {
                        sendResultBlock[kvp.Key] = kvp.Value;
                    }
            }

            return sendResultBlock;
        }

        /// <summary>
        /// Returns false without opening a transaction when the all-documents table is null or
        /// empty. Otherwise it signs the normal-side table inside a crypto transaction that the
        /// finally block always closes. Because the all-documents table is tested, a batch of only
        /// ZVIT-side documents still reaches SignDocs, which reports it as done.
        /// </summary>
        private bool MakeAllSignsWithCryptoTrans(bool isBackground, bool unprocessable, bool canQueryCert, SignerChecker rtfChecker, Guid? cryptTrans, SendProto ret, DOCSIGNDataTable docSignTableAllDocs, DOCSIGNDataTable docSignTableNormalDocsOnly, bool isContain1stSignatureToCounterpart)
        {
            if (docSignTableAllDocs != null && docSignTableAllDocs.Count > 0)
            {
                bool isSignsDone = false;

                try
                {
                    _Ctx.BeginCryptoTrans();

                    isSignsDone = SignDocs(isBackground, unprocessable, canQueryCert, rtfChecker, cryptTrans, ret, docSignTableNormalDocsOnly, isContain1stSignatureToCounterpart);
                }
                finally
                {
                    _Ctx.EndCryptoTrans();
                }

                return isSignsDone;
            }

            return false;
        }

        /// <summary>
        /// Signs the normal-side rows in one Signer call and copies the signer's protocol into ret.
        /// The result is true when MakeAllSigns reports success or when the batch holds any
        /// ZVIT-side document. Collected error text is shown only when the result is false: as a
        /// failed protocol item with card code 0 in background or Optima mode, otherwise as a
        /// message box.
        /// </summary>
        private bool SignDocs(bool isBackground, bool unprocessable, bool canQueryCert, SignerChecker rtfChecker, Guid? cryptTrans, SendProto ret, DOCSIGNDataTable docSignTableNormalDocsOnly, bool isContain1stSignatureToCounterpart)
        {
            bool isSignsDone;

            StringBuilder errSb = new StringBuilder();
            Signer signer = new Signer(_Ctx, ZFormPartSubSys.All, errSb, true, unprocessable, rtfChecker);

            signer.IsBackground = !canQueryCert;
            signer.CryptTrans = cryptTrans;
            isSignsDone = signer.MakeAllSigns(docSignTableNormalDocsOnly, SubSystems.ModWork | SubSystems.ModSign | SubSystems.ModRtfMail | SubSystems.ModRD | SubSystems.ModRdMail, RTFDocumentSignersSide.NORMAL);
            if (isContain1stSignatureToCounterpart)
                isSignsDone = true;

            if (signer.SendProto?.Count > 0)
            {
                ret.AddRange(signer.SendProto);
            }

            if (!isSignsDone && errSb.Length > 0)
            {
                if (isBackground || ObjHelper.GetGlobalConfig.PrgSubType == GlobalCfgPrgSubType.Optima)
                {
                    ret.Add(new SendMessageProtoItem(0) { Failed = true, Message = errSb.ToString().Trim() });
                }
                else
                {
                    MsgBox.Show(errSb.ToString().Trim(), MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }

            return isSignsDone;
        }

        /// <summary>
        /// Turns one Mailer result for a document into card-journal entries and protocol items.
        /// SendNoCiferCert only adds a failure item. Otherwise a result other than SendOk that
        /// comes with an error message is journaled as an error, unless it is SendNo, and added as
        /// a failure. Then every result except SendErr and SendNo counts as success: it is
        /// journaled with the signing blob, logged as an event and reported with the link and
        /// contact data.
        /// </summary>
        public void ProcessSendResult(Mailer.SendResult sendResult, long cardCode, SendProto proto, string errorMessage, string warnMessage, string fileName, string edrpou, string dept, long docSignCode, ExchangeMsgWay msgWay, bool unprocessable, string clientIp, string docUrl, List<SpecOpWebDocContact> docSendContacts, bool onlyHref)
        {
            IReps Reps = ObjHelper.GetReps;

            if (sendResult == Mailer.SendResult.SendNoCiferCert)
            {
                proto.Add(new SendMessageProtoItem(cardCode) { Message = "Не знайдено сертифікат шифрування", Failed = true, MsgWay = msgWay });
            }
            else
            {
                if (sendResult != Mailer.SendResult.SendOk && !string.IsNullOrEmpty(errorMessage))
                {
                    if (sendResult != Mailer.SendResult.SendNo)
                    {
                        // The error text is stored in the journal as code page 1251 bytes.
                        Encoding enc = Encoding.GetEncoding(1251);
                        long cje_Code = Reps.AddCardJournalOper(cardCode, fileName, OperFileType.Mail, DocSendStt.Error, null, enc.GetBytes(errorMessage), null, 2, edrpou, null, _Ctx.UserLogin, msgWay, null, null, clientIp);

                        // The department and Edrpou are written onto the journal entry just
                        // created, only when a department is known.
                        if (!string.IsNullOrEmpty(dept))
                            ObjHelper.GetReps.UpdateCardJrnOperPartnerData(cje_Code, dept, edrpou);
                    }

                    proto.Add(new SendMessageProtoItem(cardCode) { Message = errorMessage, Failed = true, MsgWay = msgWay });
                }

                // A non-SendOk success such as SendOKMail that carries an error message therefore
                // gets both a failed item above and the success entries below; SendOk with a
                // message gets only the success entries.
                if (sendResult != Mailer.SendResult.SendErr && sendResult != Mailer.SendResult.SendNo)
                {
                    proto.AtLeastOneSucc = true;

                    IRTFs iRTFs = ObjHelper.GetRtfDoc;

                    // For an ending document outside the Optima sub-type, the initial document's
                    // status is set to Sent from this cancellation document.
                    if (iRTFs.GetSDocType(cardCode) == RTFDocType.EndingDoc && ObjHelper.GetGlobalConfig.PrgSubType != GlobalCfgPrgSubType.Optima)
                    {
                        iRTFs.SetInitialDocStatusFromCancelationDoc(cardCode, DocSendStt.Sent, docOwnerFirmCode: _Ctx.FirmCode, docOwnerUserIP: _Ctx.UserLogin);
                    }

                    // Unprocessable sends are journaled as Sent, or OnlyHref for a link-only send,
                    // without the first-signature status check.
                    if (unprocessable)
                    {
                        long cje_Code = Reps.AddCardJournalOper(cardCode, fileName, OperFileType.Mail, onlyHref ? DocSendStt.OnlyHref : DocSendStt.Sent, RTFDocMailFilterHelper.GetLinkNotes(docUrl, onlyHref, docSendContacts), Reps.GetDocumentSigningBlob(null, docSignCode), null, 2, edrpou, null, _Ctx.UserLogin, msgWay, null, null, clientIp);

                        if (!string.IsNullOrEmpty(dept))
                            ObjHelper.GetReps.UpdateCardJrnOperPartnerData(cje_Code, dept, edrpou);
                    }
                    else
                    {
                        string linkNotes = RTFDocMailFilterHelper.GetLinkNotes(docUrl, onlyHref, docSendContacts);
                        DocSendStt docSendStt = onlyHref ? DocSendStt.OnlyHref : DocSendStt.Sent;

                        // When the card's SIDESIGN is ZVIT and its current status is NA or
                        // PartiallySigned, the new status becomes PartiallySigned, replacing Sent
                        // or OnlyHref.
                        if (IsFirstSignToCounterparty(cardCode))
                        {
                            DocSendStt gotten_docSendStt = Reps.GetCardSendSTT(cardCode);
                            if (gotten_docSendStt == DocSendStt.NA || gotten_docSendStt == DocSendStt.PartiallySigned)
                                docSendStt = DocSendStt.PartiallySigned;
                        }

                        long cje_Code = Reps.AddCardJournalOperWithSendStt(cardCode, fileName, OperFileType.Mail, docSendStt, linkNotes, Reps.GetDocumentSigningBlob(null, docSignCode), null, 2, edrpou, null, _Ctx.UserLogin, msgWay, null, null, clientIp);

                        // A full send that also produced link notes gets a second SentHref entry
                        // with those notes and no signing blob.
                        if (!onlyHref && !string.IsNullOrEmpty(linkNotes))
                            ObjHelper.GetReps.AddCardJournalOperWithSendStt(cardCode, fileName, OperFileType.Mail, DocSendStt.SentHref, linkNotes, null, null, 2, edrpou, null, _Ctx.UserLogin, msgWay);

                        if (!string.IsNullOrEmpty(dept))
                            ObjHelper.GetReps.UpdateCardJrnOperPartnerData(cje_Code, dept, edrpou);
                    }

                    SendMessageProtoItem smpItem = new SendMessageProtoItem(cardCode, true)
                    {
                        MsgWay = msgWay,
                        Message = "Відправлено контрагенту успішно",
                        WarnMessage = warnMessage
                    };

                    string resStr = string.Empty;

                    // The event text joins the period name, the char code and a document name with
                    // spaces; the listed char codes use the full DocName, all others ShortDocName.
                    string periodName = PeriodInfo.GetPeriodAnsiName(smpItem.PerStart, smpItem.PerType, true);

                    if (smpItem.Charcode == "MULTIDOC" || smpItem.Charcode == "NDT_MLT1" || smpItem.Charcode == "NP_CRM2" || smpItem.Charcode == "WinCoC" || smpItem.Charcode == "2SIDEDOC")
                    {
                        resStr = periodName + ' ' + smpItem.Charcode + ' ' + smpItem.DocName;
                    }
                    else
                    {
                        resStr = periodName + ' ' + smpItem.Charcode + ' ' + smpItem.ShortDocName;
                    }

                    ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.RtfSent, resStr, _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode, null);

                    // contactsStr builds a readable list, one contact per line after its header
                    // line; contactsEncrStr builds a comma-separated list. A contact with an
                    // EmailGuid contributes EmailEncr, any other contributes EMail, so contacts a
                    // and b give "a,b".
                    StringBuilder contactsEncrStr = new StringBuilder();
                    StringBuilder contactsStr = new StringBuilder();

                    contactsStr.AppendLine();
                    contactsStr.AppendLine("Посилання на документ було відправлено на наступні контактні адреси контрагента:");

                    if (docSendContacts?.Count > 0)
                    {
                        foreach (SpecOpWebDocContact contact in docSendContacts)
                        {
                            if (!string.IsNullOrEmpty(contact.EmailGuid)) // для зашифрованных емейлов
                            {
                                contactsStr.AppendLine(contact.EmailEncr);

                                if (contactsEncrStr.Length > 0)
                                    contactsEncrStr.Append("," + contact.EmailEncr);
                                else
                                    contactsEncrStr.Append(contact.EmailEncr);
                            }
                            else
                            {
                                contactsStr.AppendLine(contact.EMail);

                                if (contactsEncrStr.Length > 0)
                                    contactsEncrStr.Append("," + contact.EMail);
                                else
                                    contactsEncrStr.Append(contact.EMail);
                            }
                        }
                    }

                    if (onlyHref)
                    {
                        // In a link-only send, every protocol item already present for this card,
                        // including a failure added above, is turned into a success carrying the
                        // contacts, URL and OnlyHref flag, and smpItem is not added.
                        if (proto.Count > 0 && proto.Where(x => x.CardCode == smpItem.CardCode).Count() > 0)
                        {
                            foreach (SendMessageProtoItem item in proto)
                            {
                                if (item.CardCode == smpItem.CardCode)
                                {
                                    item.Failed = false;
                                    item.Message += contactsStr.ToString();
                                    item.OnlyHref = 1;
                                    item.Url = docUrl;
                                    item.SendHrefTo = contactsEncrStr.ToString();
                                }
                            }
                        }
                        else//якщо в МДТ не зарегістровано нідочого але через слалку відправили то треба вивести повідомлення
                        {
                            SendMessageProtoItem item = new SendMessageProtoItem(cardCode, true)
                            {
                                MsgWay = msgWay,
                                WarnMessage = warnMessage
                            };
                            item.Failed = false;
                            item.Message += contactsStr.ToString();
                            item.OnlyHref = 1;
                            item.Url = docUrl;
                            item.SendHrefTo = contactsEncrStr.ToString();

                            proto.Add(item);
                            return;
                        }
                    }
                    else
                    {
                        // The URL and recipients are attached only when both a URL and at least
                        // one contact exist; the item is added either way.
                        if (!string.IsNullOrEmpty(docUrl) && !string.IsNullOrEmpty(contactsEncrStr.ToString()))
                        {
                            smpItem.Url = docUrl;
                            smpItem.SendHrefTo = contactsEncrStr.ToString();
                        }

                        proto.Add(smpItem);
                    }
                }
            }
        }

        /// <summary>
        /// True only when the card's SIDESIGN field converts to the ZVIT value. A missing field, or
        /// a value Convert.ToInt32 cannot handle, gives false because the exception is swallowed.
        /// </summary>
        public static bool IsFirstSignToCounterparty(long cardCode)
        {
            Dictionary<string, object> sidesignData = ObjHelper.GetRTFs.GetRDCardFieldsData(cardCode, SIDESIGN);

            bool result = false;

            if (sidesignData.TryGetValue(SIDESIGN, out object sideSign))
            {
                try
                {
                    if (Convert.ToInt32(sideSign) == (int)RTFDocumentSignersSide.ZVIT)
                        result = true;
                }
                catch { }
            }

            return result;
        }

        public byte[] CreateEDIContainerWithDocument(PrimaryDocInfo rDocInfo, bool endProcessFlag)
        {
            // Reads the stored signing data by document code and packs it with the overload below.
            byte[] docSignData = ObjHelper.GetReps.GetDocumentSigningBlob(rDocInfo.Code, null);
            return CreateEDIContainerWithDocument(rDocInfo, endProcessFlag, docSignData);
        }

        /// <summary>
        /// Packs a document into one EDI message: a MEDOC_XML root item whose body is the signing
        /// data and whose headers carry the identifiers and SIDESIGN, one DOC_SIGN_IMAGE item per
        /// stored signature image, and items for the appendices. ToBlock serializes it into the
        /// bytes ProcessEncrypting sends. endProcessFlag adds ENDPROCESS with value 1.
        /// </summary>
        public byte[] CreateEDIContainerWithDocument(PrimaryDocInfo rDocInfo, bool endProcessFlag, byte[] docSignData)
        {
            RTFTmplDS.RDIMAGEDataTable imagesDocData = ObjHelper.GetRTFs.GetDocImages(rDocInfo.Code);
            IAppendixRD iAppendix = DMFEnvironment.GetObject<IAppendixRD>();

            MsgItem msgItem = new MsgItem(MsgItemType.MEDOC_XML);

            msgItem.HeaderItems = new Dictionary<string, string>();

            if (endProcessFlag)
                msgItem.HeaderItems.Add("ENDPROCESS", "1");

            msgItem.HeaderItems.Add("DOCID", rDocInfo.DocId);

            msgItem.HeaderItems.Add("OUTID", rDocInfo.OutId);

            // GRPID is written only when present; DOCID and OUTID are always written.
            if (rDocInfo.GrpId != null)
                msgItem.HeaderItems.Add("GRPID", rDocInfo.GrpId);

            msgItem.HeaderItems.Add("SIDESIGN", rDocInfo.SideSign.ToString());
            msgItem.Body = docSignData;

            EDIMessage mdMsg = new EDIMessage(msgItem);

            // Each image item points at the root through ParentID, and its optional headers appear
            // only for non-null columns.
            foreach (RTFTmplDS.RDIMAGERow imgRow in imagesDocData)
            {
                MsgItem imgItem = new MsgItem(MsgItemType.DOC_SIGN_IMAGE);

                imgItem.Body = imgRow.IMGDATA;
                imgItem.HeaderItems = new Dictionary<string, string>();
                imgItem.HeaderItems.Add("SIGNSTATE", imgRow.SIGNSTATE.ToString());
                if (!imgRow.IsSIGNERNAMENull())
                    imgItem.HeaderItems.Add("SIGNERNAME", imgRow.SIGNERNAME);

                if (!imgRow.IsDRFONull())
                    imgItem.HeaderItems.Add("DRFO", imgRow.DRFO);

                if (!imgRow.IsSIGNERPOSNAMENull())
                    imgItem.HeaderItems.Add("SIGNERPOSNAME", imgRow.SIGNERPOSNAME);

                if (!imgRow.IsSIDENull())
                    imgItem.HeaderItems.Add("SIDE", imgRow.SIDE.ToString());

                imgItem.ParentID = msgItem.ID;
                mdMsg.AddItem(imgItem);
            }

            // Appendices are loaded with their data and signed data, without unsigned sign data.
            AppendixeCollection appendixes = iAppendix.GetAppendixesForDoc(new GetAppendixParam(rDocInfo.Code) { WithData = true, WithSignData = true, WithUnsignedSignData = false });

            foreach (RtfAppendixe appendix in appendixes)
            {
                // Appendices without a file name are skipped. Non-PDF appendices become
                // DOC_ATTACHMENT items, with the signed data when CAdES was used and a sign
                // exists, otherwise the raw data, and are left out when that body is null. PDF
                // appendices become DOC_IMAGE items nested in the root, only when signed.
                if (appendix.FileName != null)
                {
                    if (!appendix.IsPDF)
                    {
                        MsgItem attachItem = new MsgItem(MsgItemType.DOC_ATTACHMENT);

                        if (appendix.CadesUsed && appendix.Sign != null)
                        {
                            attachItem.Body = appendix.Sign.DataWithSign;
                        }
                        else
                        {
                            attachItem.Body = appendix.Data;
                        }

                        if (attachItem.Body != null)
                        {
                            attachItem.HeaderItems = new Dictionary<string, string>();
                            attachItem.HeaderItems.Add("FILENAME", appendix.FileName);
                            attachItem.HeaderItems.Add("CADES", appendix.CadesUsed ? "1" : "0");
                            // BATCH and APTYPE headers appear only for positive values, so zero
                            // means absent.
                            if (appendix.Batch > 0)
                            {
                                attachItem.HeaderItems["BATCH"] = appendix.Batch.ToString();
                            }
                            if ((int)appendix.AppendixType > 0)
                            {
                                attachItem.HeaderItems["APTYPE"] = ((int)appendix.AppendixType).ToString();
                            }
                            attachItem.ParentID = msgItem.ID;
                            mdMsg.AddItem(attachItem);
                        }
                    }
                    else
                    {
                        if (appendix.Sign != null)
                        {
                            MsgItem attachItem = new MsgItem(MsgItemType.DOC_IMAGE);

                            attachItem.HeaderItems = new Dictionary<string, string>();
                            attachItem.HeaderItems["FILENAME"] = appendix.FileName;
                            attachItem.Body = appendix.Sign.DataWithSign;

                            msgItem.AddNested(attachItem);
                        }
                    }
                    // Both are cleared after packing, so the appendix objects stop holding the
                    // data.
                    appendix.Sign = null;
                    appendix.Data = null;
                }
            }

            return mdMsg.ToBlock();
        }

        /// <summary>
        /// Подготовка документа к отправке
        /// </summary>
        /// <param name="docInfo">Документ, что подлежит обработке</param>
        public bool SetDocumentsToSigningReestr(PrimaryDocInfo docInfo, bool @override, bool setNewFileName)
        {
            DocAttributes da = new DocAttributes();
            da.Add("tmpl-using", TmplReUsingSession.None.ToString()); // чтоб не обновлялся шаблон

            // The document is disposed when the using block ends; DocSignTable keeps the table of
            // the signing row the static overload stored on it.
            using (ZDocumentImplData zDocData = ObjHelper.GetReps.OpenDocument(docInfo.Code, false, da))
            {
                // A ZVIT SideSign passes true as the first-signature flag, which stops the next
                // send status from being saved during registration.
                if (SetDocumentsToSigningReestr(zDocData, @override, setNewFileName, docInfo.SideSign == (int)RTFDocumentSignersSide.ZVIT))
                {
                    docInfo.DocSignTable = ((zDocData.FDocSignData as DataRow).Table as DOCSIGNDataTable);
                    return true;
                }
            }

            return false;

        }

        public bool SetDocumentsToSigningReestr(ZDocumentImplData docData, bool @override, bool setNewFileName, bool isFirstSignToCounterparty = false)
        {
            // Uses the context's firm code as the organization id.
            return SetDocumentsToSigningReestr(_Ctx.FirmCode, docData, @override, setNewFileName, isFirstSignToCounterparty);
        }

        public static bool SetDocumentsToSigningReestr(long idOrg, ZDocumentImplData docData, bool @override, bool setNewFileName, bool isFirstSignToCounterparty = false)
        {
            if (docData.FDocSendStt == DocSendStt.SelfCheckError)
                @override = true; //даже если стоит флаг @override = false, документ должен пересоздаваться, если перед этим произошла ошибка самопроверки.

            if (@override)
            {
                // Override first deletes the card's signing data and its reply-sign journal
                // operations, so the new registration starts empty.
                ObjHelper.GetReps.DeleteDocSign(cardcode: docData.FCardCode);
                ObjHelper.GetReps.DeleteFromCardJournalAllRplSignOpers(docData.FCardCode);
            }

            IReps reps = ObjHelper.GetReps;

            int res = 0;

            // With override, tab starts as null, so a new registration always follows.
            DOCSIGNDataTable tab = @override ? null : reps.GetDocumentSigningDataWithoutBlob(docData.FCardCode);

            if (tab != null && tab.Count > 0)
            {
                if (setNewFileName)
                {
                    // The name is an uppercase hyphenated GUID followed by .XML.
                    tab[0].FILENAME = Guid.NewGuid().ToString("D").ToUpper() + ".XML";
                    tab.AcceptChanges();
                }
            }
            else
            {
                // An existing but empty table is disposed before SetDocumentToSigningReestrEx
                // supplies a new one through the same reference.
                if (tab != null)
                    tab.Dispose();

                DocAttributes docAttribs = new DocAttributes();
                docAttribs.Add("tmpl-using", TmplReUsingSession.None.ToString()); // чтоб не обновлялся шаблон

                List<ExpItemInfo> items = null;
                bool is1stSign = false;
                List<ExportZDocXMLValidationException> exceptionList = null;
                XMLServerExportStreams xmlStreams = default(XMLServerExportStreams);
                string fileName = Guid.NewGuid().ToString("D").ToUpper() + ".XML";

                // Fills items, tab and the other ref values; the same fileName is reused for the
                // PDF appendix name.
                reps.SetDocumentToSigningReestrEx(docData.FCardCode, fileName, @override, ref items, ref tab, ref is1stSign, ref exceptionList, false, ref xmlStreams, docAttribs);

                // The send status and PDF steps run only when the export produced data in its
                // first item.
                if (items != null && items.Count > 0 && items[0].Data != null)
                {
                    // The send status comes from the SignState of the first NORMAL-side queue
                    // entry for this organization; it is not saved for a first signature to the
                    // counterparty.
                    SignInfo[] sit = ObjHelper.GetReps.GetDocSignInfoQueue(docData.FCardCode, idOrg, RTFDocumentSignersSide.NORMAL);

                    if (sit != null && sit.Length > 0 && !isFirstSignToCounterparty)
                    {
                        var sendSttForSign = RDUtils.GetSendSttForSignState(sit[0].SignState);

                        ObjHelper.GetRTFs.SaveNextSendStt(docData.FCardCode, sendSttForSign);
                    }

                    RtfAppendixe pdfAppendixDoc = GetRtfAppendixAsPdf(idOrg, docData, fileName);

                    DMFEnvironment.GetObject<IAppendixRD>().AddFile(idOrg, pdfAppendixDoc);
                }
            }

            if (tab != null && tab.Count > 0)
            {
                // Бывает, сохраняет Blob. Что недопустимо.
                tab[0].SetSIGNFILENull();
                tab.AcceptChanges();

                // This row's table is what the PrimaryDocInfo overload reads back into
                // DocSignTable.
                docData.FDocSignData = tab[0];
            }

            return res == 0;
        }

        /// <summary>
        /// Метод для инкапсуляции логики сохранения док-та в формате Pdf для дальнейшей отправки
        /// </summary>
        /// <param name="idOrg"></param>
        /// <param name="docData"></param>
        /// <returns>Возвращает объект документа</returns>
        private static RtfAppendixe GetRtfAppendixAsPdf(long idOrg, ZDocumentImplData docData, string docFileName)
        {
            RtfAppendixe appendix = new RtfAppendixe();

            appendix.CadesUsed = true;
            appendix.CardCode = docData.FCardCode;
            appendix.IdOrg = idOrg;
            appendix.IsPDF = true;
            // For example, a document file named X.XML gives an appendix named X.PDF.
            string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(docFileName);
            appendix.FileName = fileNameWithoutExtension + ".PDF";
            // The whole PDF is held in Data until AddFile stores it.
            appendix.Data = DocumentEngine.Converter.ConvertToPDF(docData);

            return appendix;
        }

        /// <summary>
        /// Inserts text before a trailing period, or appends it when there is none: "Sent." with "
        /// now" gives "Sent now.", while "Sent" gives "Sent now".
        /// </summary>
        private static string InsertMessageToResStr(string resStr, string insertingString)
        {
            if (resStr.EndsWith("."))
                return resStr.Insert(resStr.Length - 1, insertingString);
            else
                return resStr + insertingString;
        }
    }
}
