/*
 * Builds, signs, encrypts and sends reply or refusal receipts for invoice documents to the postamt
 * document-flow server, then records each outcome in the card journal. SendKvtToPostamt walks the
 * selected cards and builds an XML answer for each one, or reuses a pending answer. It routes each
 * answer one of three ways: into an isolated-processing message, into the context's
 * ready-for-crypt collection, or signed and encrypted here and then sent in one batch by
 * postamt.Send. After a batch, ProcessSendPartnerAcrossSwinedResult writes the journal, status and
 * route-end entries for each card and clears its pending replies. ProcessFJ14AnswFromGNAU imports
 * incoming documents whose code, built by GetDocXmlCharCode, is in a fixed list, and GetKvtReason
 * cuts a refusal reason out of receipt text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using static ZvitShared.MailFiltering.IsolatedProcessing;
using Message = ZvitShared.MailFiltering.IsolatedProcessing.Message;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Resource;
using ZvitInterface.DocFlowPostamtSupport;
using static ZvitShared.Resource.RTFDocRes;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class NaklMailFilter : IMailProcessor
    {
        /// <summary>
        /// Посылает документ, статусы и квитанции и т.д. на Почтамт
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="isolatedMessage"></param>
        /// <param name="docs"></param>
        /// <param name="sendStt"></param>
        /// <param name="message"></param>
        /// <param name="isBackground"></param>
        /// <param name="isAutoRpl"></param>
        /// <param name="postamtRcvDocCodes">Документы, для которых дошли на почтамт</param>
        /// <param name="sendProto"></param>
        /// <param name="prt"></param>
        /// <param name="maxPacketSize"></param>
        /// <param name="certSK">Сертификат получаетеля при отправке себе</param>
        /// <returns></returns>
        public static bool SendKvtToPostamt(Ctx ctx, Message isolatedMessage, List<long> docs, DocSendStt sendStt, string message,
                bool isBackground, bool isAutoRpl, out List<long> postamtRcvDocCodes, SendProto sendProto,
                CertSk certSK, bool disableJournal, IMailReceivePrt prt, string currFileName, bool currBySpecOp, PartnerInfo pi, bool duplicateImported,
                bool buildRplProto,
                bool archivedDoc)
        {
            // In the code shown here, the global config is read only for its InteropMode, which is
            // passed to UniCryptWrapper.MakeSign.
            IGlobalConfig globalCfg = ObjHelper.GetGlobalConfig;
            postamtRcvDocCodes = new List<long>();

            List<NaklMainTableItem> docInfoList = new List<NaklMainTableItem>();

            if (archivedDoc)
            {
                docInfoList = ObjHelper.GetNakl.GetArcTableDataList(docs);
            }
            else
            {
                docInfoList = ObjHelper.GetNakl.GetMainTableDataList(docs);
            }

            IDocFlowPostamt postamt = DMFEnvironment.GetObject<IDocFlowPostamt>();
            List<DocumentInData> docInArr = new List<DocumentInData>();
            // Maps each card code to its postamt document id. It holds only cards that pass the
            // checks in the loop, and the loop after the send finalizes only those cards.
            Dictionary<long, string> docIdMap = new Dictionary<long, string>();
            // Maps each card code to its reply body before encryption. This body becomes the
            // journal data or the continuation block for that card.
            Dictionary<long, byte[]> dpaKvtsMap = new Dictionary<long, byte[]>();
            byte[] postamtCertBody;
            IReps repsIntf = ObjHelper.GetReps;
            IRTFs rtfIntf = ObjHelper.GetRTFs;
            INakl naklIntf = ObjHelper.GetNakl;
            // Counts the cards the loop has entered. The finally block resumes from this index to
            // report the cards the loop did not reach.
            int i = 0;

            // The sign settings are chosen from the first card's form code (excise update or
            // ordinary update) and then applied to every card in the call.
            SignInfo[] allowedSignSett = ObjHelper.SignSettings.GetSignInfoList(ctx.FirmCode,
                    docInfoList[0].FormCode.IsExciseUpdate()
                        ? ZFormPartSubSys.InvNaklUpdExcise
                        : ZFormPartSubSys.InvNaklUpdForm);
            // The threshold for reusing a pending reply. A null or empty settings list gives 1;
            // otherwise it is the length minus one, so a list of 3 entries gives 2.
            int totalSignCount = allowedSignSett == null || allowedSignSett.Length == 0
                ? 1 : allowedSignSett.Length - 1;

            try
            {
                //Получим сертификат почтамта
                postamtCertBody = postamt.LoadCertificate(ctx.IdUser);
                // A missing postamt certificate is reported as a connection failure. The
                // WebException is caught below, so an interactive user sees the no-connection
                // message and the method returns false.
                if (postamtCertBody == null)
                    throw new WebException("Sending server connection fail");

                // This outer crypto transaction is closed in finally, and only if it is still
                // open.
                ctx.BeginCryptoTrans();

                foreach (NaklMainTableItem info in docInfoList)
                {
                    i++;
                    int signNum = totalSignCount;
                    DocPostamtRcvInfo postamtDocInfo = null;
                    // With the journal on, a card without a postamt DocId is skipped and gets no
                    // reply. With the journal off, the target comes from currFileName and pi, and
                    // currBySpecOp skips every card, so nothing is sent and the method returns
                    // true.
                    if (!disableJournal)
                    {
                        postamtDocInfo = naklIntf.GetPostamtDocInfo(info.CardCode);

                        if (string.IsNullOrEmpty(postamtDocInfo?.DocId))
                            continue;
                    }
                    else
                    {
                        if (currBySpecOp) continue;
                        postamtDocInfo = new DocPostamtRcvInfo
                        {
                            DocId = currFileName,
                            Edrpou = pi.EDRPOU,
                            Dept = pi.Dept
                        };
                    }

                    // The card is listed as having reached the postamt before its reply is built.
                    // A later failure for this card leaves it in the list.
                    postamtRcvDocCodes.Add(info.CardCode);
                    // Dictionary.Add throws if the same card code appears twice in docs. The outer
                    // catch turns that into a false result.
                    docIdMap.Add(info.CardCode, postamtDocInfo.DocId);

                    UncompletedReply stubReply = null;
                    // A pending reply is looked up only in background mode or for anything other
                    // than a refusal, and only when no message was given and the journal is on. It
                    // is kept only if its SignNum is at least signNum: with threshold 2, a pending
                    // SignNum of 1 is discarded and rebuilt.
                    if (isBackground || sendStt != DocSendStt.ReturnSended)
                    {
                        if (string.IsNullOrEmpty(message) && !disableJournal)
                        {
                            stubReply =
                                rtfIntf.GetUncompletedReply(info.CardCode, sendStt == DocSendStt.ReplySended
                                    ? OperFileType.RTFReply
                                    : OperFileType.RTFRefuse);
                            if (stubReply != null)
                            {
                                if (stubReply.SignNum < signNum)
                                    stubReply = null;
                            }
                            else
                            {
                                // No pending reply exists for this card, so the count is reset to
                                // zero and the reply built below carries SignNum 0; later cards
                                // in the same call start again from the configured count.
                                signNum = 0;
                            }
                        }
                    }
                    // For anything other than a reply, the card's earlier reply-signing operations
                    // are removed from the journal before a new answer is produced.
                    if (sendStt != DocSendStt.ReplySended && !disableJournal)
                        repsIntf.DeleteFromCardJournalAllRplSignOpers(info.CardCode);

                    if (stubReply == null)
                    {
                        // The refusal prompt writes into the message parameter itself. Only the
                        // first card that reaches this point prompts, and every later card in the
                        // same call reuses that comment. Cancelling returns false, and the finally
                        // block still runs.
                        if (sendStt == DocSendStt.ReturnSended && string.IsNullOrEmpty(message))
                        {
                            if (ctx.DocFlowSubSysEnabled(ctx.FirmCode, ObjHelper.GetReps.GetFormCodeByCardCode(info.CardCode).IsExciseForm()))
                            {
                                message = ctx.QueryComment(info.DocName, DocResource.ReturnCommentCaption, true, postamtDocInfo.Edrpou);
                                if (message == null)
                                    return false;
                            }
                            else
                            {
                                if (MsgBox.Show(ctx.GetWarnMessageRet() + "\r\nВідхилити документ?", MessageBoxButtons.OKCancel,
                                    MessageBoxIcon.Warning) != DialogResult.OK)
                                    return false;
                            }

                            // A blank or whitespace comment becomes NaklResource.notset, so the
                            // refusal text always carries some reason.
                            if (message == null || message.Trim().Length == 0)
                                message = NaklResource.notset;
                        }

                        using (MemoryStream sw = new MemoryStream())
                        {
                            // The answer is written in code page 1251 with an Answer root.
                            // Imported="true" is added only for replies, followed by a Document
                            // element whose Id is the postamt document id and a Text element.
                            using (XmlWriter xw = new XmlTextWriter(sw, Encoding.GetEncoding(1251)))
                            {
                                xw.WriteStartDocument();
                                xw.WriteStartElement("Answer");
                                if (sendStt == DocSendStt.ReplySended)
                                    xw.WriteAttributeString("Imported", "true");

                                xw.WriteStartElement("Document");
                                xw.WriteAttributeString("Id", postamtDocInfo.DocId);
                                xw.WriteEndElement();

                                string mess;
                                // A reply with the journal on uses one of two import templates,
                                // chosen by the character-code checks. A reply without the journal
                                // uses message unchanged. A refusal uses the with-reason template
                                // when message is set and the without-reason template otherwise.
                                if (sendStt == DocSendStt.ReplySended)
                                {
                                    if (!disableJournal)
                                    {
                                        if (info.CHARCODE.IsPNForm() || info.CHARCODE.IsExciseInvoice())
                                            mess = String.Format(NaklResource.NaklRPLImportCont , info.FirmEdrpou, info.DEPT_POK, ctx.FirmEDRPOU, ctx.FirmName, DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), info.CHARCODE, info.DocName);
                                        else
                                            mess = String.Format(NaklResource.NaklRPLImport, info.FirmEdrpou, info.DEPT_POK, ctx.FirmEDRPOU, ctx.FirmName, DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), info.CHARCODE, info.DocName);
                                    }
                                    else
                                        mess = message;
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(message))
                                        mess = String.Format(NaklResource.NaklRPLReturned, info.FirmEdrpou, info.FirmName, ctx.FirmEDRPOU, ctx.FirmName, DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), info.CHARCODE, info.DocName, message);
                                    else
                                        mess = String.Format(NaklResource.NaklRplReturedWithoutReason, info.FirmEdrpou, info.FirmName, ctx.FirmEDRPOU, ctx.FirmName, DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), info.CHARCODE, info.DocName);
                                }
                                xw.WriteElementString("Text", mess);

                                xw.WriteEndElement();
                                xw.WriteEndDocument();
                            }
                            // Read after the writer's using block ends, which flushes the writer.
                            // MemoryStream.ToArray still works after the stream is closed.
                            byte[] dataFromForm = sw.ToArray();

                            // The fresh answer starts in the NotSigned state. It is keyed by the
                            // postamt document id and carries the current signNum.
                            stubReply = new UncompletedReply
                            {
                                CardCode = info.CardCode,
                                FileType = sendStt == DocSendStt.ReplySended
                                    ? OperFileType.RTFReply
                                    : OperFileType.RTFRefuse,
                                SendStt = DocSendStt.NotSigned,
                                FileName = postamtDocInfo.DocId,
                                SignNum = signNum,
                                Body = dataFromForm
                            };
                        }
                    }

                    // Interactive signing happens only outside auto-reply, isolated processing and
                    // block collection. In those three modes the reply is not passed to Signer
                    // here.
                    if (!isAutoRpl && isolatedMessage == null &&  !ctx.CollectReadyForCryptBlocks)
                    {
                        SubSystems subSys = info.FormCode.IsExciseForm() ? SubSystems.InvoiceNaklExciseUpdForm : SubSystems.InvoiceNaklUpdForm;
                        ZFormPartSubSys formPart = info.FormCode.GetFormPartByFormCode();
                        StringBuilder errorMesg = new StringBuilder();

                        Signer signer;
                        bool signRes;
                        try
                        {
                            // Signing runs in its own crypto transaction, which is ended in
                            // finally even if the Signer throws.
                            ctx.BeginCryptoTrans();
                            signer = new Signer(ctx, formPart, errorMesg);
                            signRes = signer.SignReplies(new List<UncompletedReply> { stubReply }, subSys);
                        }
                        finally
                        {
                            ctx.EndCryptoTrans();
                        }

                        // For replies with the journal on, each completed signature becomes a
                        // journal entry whose state is mapped by RDUtils. The card's receipt state
                        // is then saved from stubReply.SendStt as it stands after signing.
                        if (!disableJournal && sendStt == DocSendStt.ReplySended)
                        {
                            if (signer.DoneSignList != null)
                            {
                                foreach (DoneSignInfo doneSignInfo in signer.DoneSignList)
                                {
                                    DocSendStt id = RDUtils.GetRplSendSttForSignState(doneSignInfo.SignState);
                                    string signerName = doneSignInfo.SignerName;
                                    repsIntf.AddCardJournalOperWithTextFile(info.CardCode, postamtDocInfo.DocId, id, ZvitSharedResource.RplSignedBy + signerName, null, null, ctx.UserLogin);
                                }
                            }
                            repsIntf.SaveDocKvtStt(info.CardCode, stubReply.SendStt);
                        }
                        // Signing errors go to the protocol when buildRplProto is set, or to a
                        // message box when interactive. A failed signing then stops the whole
                        // call, and cards after this one are not processed.
                        if (errorMesg.Length > 0)
                        {
                            if (buildRplProto)
                                sendProto.Add(new SendMessageProtoItem(0) { Message = errorMesg.ToString(), Failed = true });
                            else if (!isBackground)
                                MsgBox.Show(errorMesg.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        if (!signRes)
                            return false;
                    }

                    // The reply is saved whether or not it was signed in this call.
                    SignHelper.SaveSignedReplies(new List<UncompletedReply> { stubReply });
                    dpaKvtsMap[info.CardCode] = stubReply.Body;


                    byte[] data = stubReply.Body;


                    //Шифруем для отправки на почтамт

                    MailHeader header = new MailHeader();
                    // The header names the own firm as sender and the postamt record's EDRPOU and
                    // department as recipient.
                    header.Add(MailHeader.HeaderKeys.CodeDoc,  postamtDocInfo.DocId);
                    header.Add(MailHeader.HeaderKeys.Sender, ctx.FirmEDRPOU);
                    header.Add(MailHeader.HeaderKeys.SenderDept, ctx.FirmDept);
                    header.Add(MailHeader.HeaderKeys.Recepient, postamtDocInfo.Edrpou);
                    header.Add(MailHeader.HeaderKeys.RecepientDept, postamtDocInfo.Dept);
                    

                    // The isolated path queues one response and returns true immediately. Only the
                    // first card that reaches this point is handled, and the finally block then
                    // lists the later cards that have postamt info.
                    if (isolatedMessage != null)
                    {
                        // The continuation carries the same values that the batch path passes to
                        // ProcessSendPartnerAcrossSwinedResult, with the raw reply as the block.
                        ContinuationProps contProps = new ContinuationProps
                        {
                            FileName = postamtDocInfo.DocId,
                            SendStt = sendStt,
                            DisableJournal = disableJournal,
                            Block = dpaKvtsMap[info.CardCode],
                            SysMessage = message,
                            Duplicate = duplicateImported,
                            BuildRplProto = buildRplProto,
                            IsAutoRpl = isAutoRpl,
                            Type = ContinualtionType.SendNaklSwinedRpl
                        };
                        isolatedMessage.AddResponse(new Response()
                        {
                            ReceiverType = RcvMethod.SmailAcrossSwined,
                            Message = stubReply.Body,
                            SignWithEncipherCert = true,
                            Header = header,
                            BlockRecipient = new Mailer.SendBlockRecipient
                            {
                                EDRPOU = postamtDocInfo.Edrpou,
                                Dept = postamtDocInfo.Dept,
                                FileName = postamtDocInfo.DocId
                            },
                            CardCode = info.CardCode,
                            ContinuationProps = contProps
                        });
                        return true;
                    }
                    else
                    {
                        // The collect path hands the unencrypted body to the context with the
                        // postamt certificate as recipient and address type ECS. The same raw body
                        // goes into docInArr, and postamt.Send is skipped later.
                        if (ctx.CollectReadyForCryptBlocks)
                            ctx.ReadyForCryptDocs
                                .Add(stubReply.Body, header, new List<byte[]> { postamtCertBody },
                                    postamtDocInfo.Edrpou, postamtDocInfo.Dept, postamtDocInfo.DocId, null, null, true,
                                    MailAddrType.ECS, false, true,
                                    portalCode: repsIntf.GetPortalCode(info.CardCode)).CardCode = info.CardCode;
                        else
                        {
                            // Without a supplied certificate, the firm's own mail certificate is
                            // loaded. If none is available, the method returns false.
                            if (certSK == null)
                            {
                                Mailer mailer = new Mailer(ctx);
                                certSK = mailer.GetMailRcvCertInfo(true, false);
                                if (certSK == null)
                                    return false;
                            }

                            byte[] cryptedData = null;

                            // The reply is signed once, and signed a second time for auto-replies,
                            // then encrypted for the postamt certificate. When signing succeeds,
                            // care ends up holding the encryption result.
                            CryptErrors care = (CryptErrors)UniCryptWrapper.MakeSign(data, out cryptedData, certSK.Sk, certSK.Token, certSK.Cert, certSK.Pwd, globalCfg.InteropMode);
                            if (care == CryptErrors.OK)
                            {
                                data = cryptedData;
                                if (isAutoRpl)
                                {
                                    care = (CryptErrors)UniCryptWrapper.MakeSign(data, out cryptedData, certSK.Sk, certSK.Token, certSK.Cert, certSK.Pwd, globalCfg.InteropMode);
                                    data = cryptedData;
                                }
                                care = (CryptErrors)UniCryptWrapper.CryptEncrypt(ctx.IdUser, data, ref cryptedData, postamtCertBody, certSK.Cert, certSK.Sk, certSK.Token, certSK.Pwd);
                            }
                            // A crypto failure is logged, added to the protocol if one is given,
                            // and stops the whole call with false.
                            if (care != CryptErrors.OK)
                            {
                                Logger.LogError(className + "SendSendDPAKvtToPostamt", "CryptRes = " + care);
                                sendProto?.Add(new SendMessageProtoItem(0) { Message = "Error: " + care, Failed = true });
                                return false;
                            }
                            data = cryptedData;
                        }
                    }

                    // An empty or non-numeric department becomes 0, because int.TryParse leaves 0
                    // when it fails.
                    int deptInt = 0;
                    if (!string.IsNullOrEmpty(postamtDocInfo.Dept))
                        int.TryParse(postamtDocInfo.Dept, out deptInt);
                    // When the postamt record has no EDRPOU, the card's own firm EDRPOU is used
                    // instead.
                    docInArr.Add(new DocumentInData
                    {
                        document = data,
                        EDRPOU = postamtDocInfo.Edrpou == null ? info.FirmEdrpou : postamtDocInfo.Edrpou,
                        dept = deptInt,
                        originalDocId = postamtDocInfo.DocId,
                        docId = postamtDocInfo.DocId
                    });
                }

                // If every card was skipped, the call succeeds without contacting the server.
                if (docInArr.Count == 0)
                    return true;

                // When blocks are being collected, no network send happens here and the result is
                // taken as SendOK.
                ProcessResult sendResult = ctx.CollectReadyForCryptBlocks ? ProcessResult.SendOK :
                    postamt.Send(docInArr.ToArray(), ctx.FirmEDRPOU, ctx.FirmDept, ctx.IdUser, DocumentType.Kvtns);
                
                // Auto-replies are finalized even when the send failed. The real sendResult is
                // passed on, so the journal records Postamt_Error in that case.
                if (sendResult == ProcessResult.SendOK || isAutoRpl)
                {
                    foreach (NaklMainTableItem info in docInfoList)
                    {
                        if (docIdMap.TryGetValue(info.CardCode, out string docId))
                        {
                            // In collect mode each card's block gets its continuation filled with
                            // the same values the isolated path uses. Otherwise the result is
                            // written to the journal right away.
                            if (ctx.CollectReadyForCryptBlocks)
                            {
                                // The block was added with MailAddrType.ECS and is looked up here
                                // the same way; if no block is found, the exception is caught by the
                                // outer handler and the method returns false.
                                var readyObj = ctx.ReadyForCryptDocs.FindByFileName(docId, MailAddrType.ECS);
                                if (readyObj == null)
                                    throw new Exception("Cannot find ready for crypt bock");

                                readyObj.CardCode = info.CardCode;
                                readyObj.ContinuationProps.FileName = docId;
                                readyObj.ContinuationProps.SendStt = sendStt;
                                readyObj.ContinuationProps.DisableJournal = disableJournal;
                                readyObj.ContinuationProps.Block = dpaKvtsMap[info.CardCode];
                                readyObj.ContinuationProps.SysMessage = message;
                                readyObj.ContinuationProps.Duplicate = duplicateImported;
                                readyObj.ContinuationProps.BuildRplProto = buildRplProto;
                                readyObj.ContinuationProps.IsAutoRpl = isAutoRpl;
                                readyObj.ContinuationProps.Type = ContinualtionType.SendNaklSwinedRpl;
                            }
                            else
                            {
                                ProcessSendPartnerAcrossSwinedResult(ctx, sendProto, info.CardCode, docId, sendStt, 
                                    disableJournal, dpaKvtsMap[info.CardCode], sendResult, prt, message, duplicateImported, buildRplProto, isAutoRpl);
                            }

                        }
                    }
                    return true;
                }
                else
                {
                    // NoOriginalDocOnDps gets its own text. The protocol is preferred, and a
                    // message box is shown only when interactive.
                    string errMess = "Помилка відправки відповіді на сервер ДПС";
                    if (sendResult == ProcessResult.NoOriginalDocOnDps)
                        errMess = "Оригінальний документ не існує на сервері ДПС для обміну розрахунками коригування";
                    if (sendProto != null)
                        sendProto.Add(new SendMessageProtoItem(0) { Message = errMess, Failed = true });
                    else if (!isBackground)
                        MsgBox.Show(errMess, "Помилка відправки", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    // A connection error leaves through the catch below, which logs it, shows the
                    // no-connection message if interactive and returns false.
                    if (sendResult == ProcessResult.ConnectionError)
                        throw new WebException("Sending server connection fail");
                    return false;
                }
            }
            catch (Exception exp)
            {
                // Any exception ends in a logged error and a false result. Only a WebException
                // shows the connection message; everything else points the user to the
                // certificates.
                Logger.LogException(className + "SendSendDPAKvtToPostamt", exp);

                if (!isBackground)
                    MsgBox.Show(exp is WebException ? "Відсутнє з'єднання з сервером документообігу" :
                            "Документ не може бути оброблено. Перевірте сертифікати установи",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Resumes at index i, the card after the one in progress when the method left, and
                // lists each later card that has postamt info. After a complete loop i equals the
                // count, so nothing is added. Unlike the loop, this check tests only for a
                // non-null record, not for a DocId.
                for (; i < docInfoList.Count; i++)
                {
                    if (naklIntf.GetPostamtDocInfo(docInfoList[i].CardCode) != null)
                        postamtRcvDocCodes.Add(docInfoList[i].CardCode);
                }

                if (ctx.IsInCryptoTrans())
                    ctx.EndCryptoTrans();
            }

            return false;
        }

        /// <summary>
        /// Finalizes one card after a postamt send. With the journal on, it writes one output
        /// operation holding the raw reply body, with way Postamt on SendOK or Postamt_Error
        /// otherwise; it moves replies to ReplySendedSended and ends the route. With the journal
        /// off, it adds message to the receive protocol. The auto-reply unread mark and the
        /// clearing of uncompleted replies happen in every case; the optional clientIp goes to the
        /// journal.
        /// </summary>
        public static void ProcessSendPartnerAcrossSwinedResult(Ctx ctx, SendProto sendProto, long cardCode, string fileName, DocSendStt sendStt,
            bool disableJournal, byte[] data, ProcessResult procRes, IMailReceivePrt prt, string message, bool duplicateImported,
            bool buildRplProto, bool isAutoRpl, string clientIp = null)
        {
            IReps repsIntf = ObjHelper.GetReps;
            IRTFs rtfIntf = ObjHelper.GetRTFs;

            if (!disableJournal)
            {
                repsIntf.AddCardJournalOperWithSendStt(cardCode, fileName, OperFileType.Undefined, sendStt, null,
                    data, null, (int)DocMoveType.Output, null, null, ctx.UserLogin,
                    procRes == ProcessResult.SendOK ? ExchangeMsgWay.Postamt : ExchangeMsgWay.Postamt_Error, clientIp: clientIp);

                if (sendStt == DocSendStt.ReplySended && !disableJournal)
                    repsIntf.SaveDocKvtStt(cardCode, DocSendStt.ReplySendedSended);

                repsIntf.DFSetRouteEnded(cardCode);
            }
            else
            {
                // The protocol heading depends on whether the document was an imported duplicate.
                // Nothing is written when message is empty or prt is null.
                if (!string.IsNullOrEmpty(message) && prt != null)
                    prt.AddText(duplicateImported ? "Результат обробки дубліката документа" : "Відправка відповіді за документом", message);
            }

            // sendProto is used here without a null check, so callers that set buildRplProto with
            // the journal on must supply it.
            if (buildRplProto && !disableJournal)
                sendProto.Add(new SendMessageProtoItem(cardCode) { Message = RTFRplSentOkPostamt });

            if (isAutoRpl)
                repsIntf.MarkDocOpUnreaded(UreadDocType.ToComment, cardCode, sendStt, null);

            if (!disableJournal)
                repsIntf.DFSetRouteEnded(cardCode);

            // Pending replies are cleared whatever the send result was, so a later call builds a
            // fresh answer for this card.
            rtfIntf.ClearUncompletedReplies(cardCode);
        }

        /// <summary>
        /// Accepts only documents whose code, read from docBody, is one of the eight listed J/F
        /// codes. It imports body with GetNakedData applied, using the CodeDoc header as the
        /// document id. A card code above 0 means the import succeeded; anything else, or any
        /// exception, gives false.
        /// </summary>
        bool ProcessFJ14AnswFromGNAU(byte[] body, byte[] docBody, IMailReceivePrt mailProto, MailHeader header, ExchangeMsgWay exchangeMsgWay, bool isAccepted)
        {
            string charCode = GetDocXmlCharCode(docBody);
            if (charCode == null || (string.Compare(charCode, "J1412404") != 0 && string.Compare(charCode, "F1412404") != 0
                && string.Compare(charCode, "J1412405") != 0 && string.Compare(charCode, "F1412405") != 0
                && string.Compare(charCode, "J1412406") != 0 && string.Compare(charCode, "F1412406") != 0
                && string.Compare(charCode, "J1412407") != 0 && string.Compare(charCode, "F1412407") != 0))
            {
                return false;
            }
            try
            {
                string docId = header.GetValue(MailHeader.HeaderKeys.CodeDoc);
                byte[] newdata = GovMailFilterHelper.GetNakedData(body);
                ZDocImpItem docItem = ObjHelper.GetReps.ImportXMLDoc(docId, newdata, _Ctx.FirmCode, false, false,
                    null, _Ctx.IdUser, DocMoveType.Undefined, false, false, 0, false, true, false, null, NaklCheckDuplicateOptions.None, true);
                if (docItem.pImpFilesCardCode > 0)
                {
                    ZDocumentImplData docData = ObjHelper.GetReps.OpenDocument(docItem.pImpFilesCardCode, true);
                    VisualDocument docInstance = docData.GetDocumentInstance();
                    PropertyInfo propInfo = docInstance.GetPropertyInfoByName("ROUTE");
                    // ROUTE is set to 1 and saved only when the document has that property. The
                    // document is closed either way.
                    if (propInfo != null)
                    {
                        docInstance.SetValue(propInfo, 1);
                        ObjHelper.GetReps.Save(docData, false);
                    }
                    ObjHelper.GetReps.CloseDocument(docItem.pImpFilesCardCode);

                    // The period is written as month and four-digit year, in the MM.yyyy pattern.
                    string message = "Отримано документ " + docItem.pImpFilesFormCharCode + " " + docItem.pImpFilesDocName + ", період документу: " + docItem.pImpFilesPerDate.ToString("MM.yyyy");
                    mailProto.AddText("Документ", message);
                    // The journal state is FJ1Accepted or FJ1Declined depending on isAccepted. It
                    // is recorded as input, with the sender taken from the header and the full
                    // body as data.
                    ObjHelper.GetReps.AddCardJournalOperWithSendStt(docItem.pImpFilesCardCode, docId,
                        OperFileType.Undefined, isAccepted ? DocSendStt.FJ1Accepted : DocSendStt.FJ1Declined,
                        message, body, null, (int)DocMoveType.Input, header.GetValue(MailHeader.HeaderKeys.Sender),
                         null, _Ctx.UserLogin, exchangeMsgWay);
                    return true;
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(className + "ProcessFJ14AnswFromGNAU", exp);
            }
            return false;
        }

        /// <summary>
        /// Returns null unless the first five bytes read as ASCII "&lt;?xml", so a byte-order mark
        /// or leading whitespace also gives null. A null body or one shorter than five bytes throws
        /// inside the try and gives null.
        /// </summary>
        string GetDocXmlCharCode(byte[] docBody)
        {
            XmlDocument xmlDoc = null;
            try
            {
                if (Encoding.ASCII.GetString(docBody, 0, 5) == "<?xml") {
                    xmlDoc = XmlUtils.Load(docBody);
                }
            }
            catch
            {
                return null;
            }
            if (xmlDoc == null)
                return null;
            StringBuilder resVal = new StringBuilder(8);
            // The code is C_DOC padded to 3, C_DOC_SUB padded to 3 and C_DOC_VER padded to 2 with
            // leading zeros, so "J14", "124" and "4" give "J1412404". A missing node becomes
            // zeros, and PadLeft never truncates, so longer values give a longer code.
            resVal.Append((xmlDoc.SelectSingleNode("/DECLAR/DECLARHEAD/C_DOC")?.FirstChild?.Value ?? string.Empty).PadLeft(3, '0'));
            resVal.Append((xmlDoc.SelectSingleNode("/DECLAR/DECLARHEAD/C_DOC_SUB")?.FirstChild?.Value ?? string.Empty).PadLeft(3, '0'));
            resVal.Append((xmlDoc.SelectSingleNode("/DECLAR/DECLARHEAD/C_DOC_VER")?.FirstChild?.Value ?? string.Empty).PadLeft(2, '0'));
            return resVal.ToString();

        }

        /// <summary>
        /// Returns the text after the 19-character marker, or the whole text when the marker is
        /// absent, cut to FinKvtParseHelper.MAX_REASON_LENGTH. For example, a 60-character text
        /// with the marker at index 10 gives len = 60 - 10 - 19 = 31 characters. Null or empty
        /// input returns an empty string.
        /// </summary>
        static string GetKvtReason(string text)
        {
            string reasonText = "ПРИЧИНА ВІДМОВИ: \r\n";
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            int idx = text.IndexOf(reasonText);
            if (idx >= 0)
            {
                int len = text.Length - idx - reasonText.Length;
                return text.Substring(idx + reasonText.Length, len > FinKvtParseHelper.MAX_REASON_LENGTH ? FinKvtParseHelper.MAX_REASON_LENGTH : len);
            }
            else
            {
                int len = text.Length;
                return text.Substring(0, len > FinKvtParseHelper.MAX_REASON_LENGTH ? FinKvtParseHelper.MAX_REASON_LENGTH : len);
            }
        }

        /// <summary>
        /// Resolved once per filter instance when it is constructed. The as-cast yields null if the
        /// provider returns an object of another type.
        /// </summary>
        INakl _NaklIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(INakl)) as INakl;
        IReps _RepsIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps;
        IRTFs _RTFIface = ZvitInterface.ObjHelper.GetRTFs;
        List<KvtData> _ProtData = new List<KvtData>();

        /// <summary>
        /// A mutable record for one receipt or status item. It defaults to an accepted operation
        /// item with OperType Undefined and an empty TrHeadFields dictionary, so callers can add
        /// fields without a null check. The nullable ReceptDate and SdoDocVer mark values that are
        /// absent.
        /// </summary>
        public class KvtData
        {
            public bool IsDPAKvt;
            public bool IsFinKvt;
            public bool IsOpItem = true;
            public bool IsAccepted = true;
            public long OperationID;
            public DocSendStt OperType = DocSendStt.Undefined;
            public DocSendStt SendStt;
            public bool NeedLeaveSameState;
            public NaklStatus NaklStt;
            public string Comment;
            public string Caption;
            public string Text;
            public bool IsDelay;
            public long CardCode;
            public string FileName;
            public string SndEdrpou;
            public byte[] Body;
            public ExchangeMsgWay ExchangeMsgWay;
            public MailAddrType AddrType;
            public string DataFileName;
            public Dictionary<string, string> TrHeadFields = new Dictionary<string, string>();
            public string Reason;
            public DateTime? ReceptDate;
            public string RegNum;
            public string CharCode;
            public bool AutoKvt;
            public bool Post2ProcFailed;
            public bool Post2ProcSuccessful;

            public bool HasRegBreakMessage;
            public bool HasRegCancelMessage;
            public long? SdoDocVer;
        }

        /// <summary>
        /// Holds agreement and invoice details. The nullable dates mark values that were not found.
        /// </summary>
        internal class NativeFields
        {
            public string DogName;
            public string DogNum;
            public DateTime? DogDate;
            public string InvoiceNum;
            public DateTime? InvoiceDate;
        }
    }

    // Сообщения о процессе обработки докмента на почтамте
    class NaklProcMsg
    {
        public int Interval { get; set; }           // Задержка для выяснения, как был обработан документ в ДПС
        public NaklProcMsgType Type { get; set; }   // Тип сообщения
        public string Message { get; set; }         // Содержимое сообщения
    }
}
