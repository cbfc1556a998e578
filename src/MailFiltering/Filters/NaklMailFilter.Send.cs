/*
 * Sends the buyer's reply on received tax invoices and passes the tax service's receipts on to the
 * seller. SendRPL sends cards whose documents have a postamt id through SendKvtToPostamt and sends
 * each remaining card through SendRplAcrossSDO. SendRplAcrossSDO reuses a pending reply or builds
 * and signs a new one, then wraps it as an EDI block. It then takes one of three paths: it queues
 * the block on the isolated message, defers it as a ready-for-crypt document, or sends it at once
 * and records it through ProcessSendPartnerAcrossSDOResult. Both receipt senders call
 * SendDPAKvtToPartner, which adds the receipt to the invoice's packet, rebuilds the container and
 * sends or queues it. The remaining helpers supply file names, reply text, the set of success
 * results and error reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitShared.EDI;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Resource;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class NaklMailFilter
    {
        /// <summary>
        /// Sends the buyer's reply (accepted when imported, returned otherwise) on received tax
        /// invoices. Documents that came through the tax service's postamt are answered there
        /// (SendKvtToPostamt); the others get a signed EDI receipt through the special operator,
        /// or by mail where the counterparty has no direct link. Without a journal (disableJournal)
        /// the reply goes to pi about the current file currFileName. results, when given, gets the
        /// send result of each card. Returns true when every reply went out.
        /// </summary>
        public static bool SendRPL(Ctx ctx, IsolatedProcessing.Message isolatedMessage, List<long> cardCodes, bool imported, string message,
            Dictionary<long, Mailer.SendResult> results, bool isBackground, SendProto sendProto, bool buildRplProto, Guid? cryptTrans,
            bool useUncompleted, bool isAutoRpl, CertSk certSK, bool disableJournal, IMailReceivePrt prt, string currFileName,
            bool currBySpecOp, PartnerInfo pi, bool duplicateImported = false, NaklKVTType kvtType = default, bool archivedDoc = false,
            SignerChecker signerChecker = null)
        {
            // An empty or null list sends nothing and counts as a failure.
            if (cardCodes == null || cardCodes.Count == 0)
                return false;
            // A protocol is built only when there is a SendProto to add its lines to.
            buildRplProto = buildRplProto && sendProto != null;
            DocSendStt sendStt = imported ? DocSendStt.ReplySended : DocSendStt.ReturnSended;

            bool allSent = true;
            var postamtCodes = new List<long>();
            // When there is no journal and the current file came through the special operator, the
            // postamt is skipped entirely. Otherwise, any card whose postamt info has a document
            // id is sent through the postamt.
            List<long> viaPostamt = disableJournal && currBySpecOp ? new List<long>()
                : cardCodes.Where(c => !string.IsNullOrEmpty(ObjHelper.GetNakl.GetPostamtDocInfo(c)?.DocId)).ToList();
            if (viaPostamt.Count > 0)
            {
                // Each code that SendKvtToPostamt reports taking gets the same overall result.
                // With three such codes and one failure, all three are recorded as SendErr.
                allSent = SendKvtToPostamt(ctx, isolatedMessage, viaPostamt, sendStt, message, isBackground, isAutoRpl,
                    out postamtCodes, sendProto, certSK, disableJournal, prt, currFileName, currBySpecOp, pi,
                    duplicateImported, buildRplProto, archivedDoc);
                if (results != null)
                    foreach (long code in postamtCodes)
                        results[code] = allSent ? Mailer.SendResult.SendOKPostamt : Mailer.SendResult.SendErr;
            }

            // Cards that the postamt did not take, including postamt candidates missing from
            // postamtCodes, fall back to the special operator.
            List<long> rest = cardCodes.Where(c => !postamtCodes.Contains(c)).ToList();
            if (rest.Count == 0)
                return allSent;

            // Archived documents are read from the archive table, others from the main table;
            // cards with no row are simply absent.
            List<NaklMainTableItem> infos = archivedDoc ? ObjHelper.GetNakl.GetArcTableDataList(rest)
                : new List<NaklMainTableItem>(ObjHelper.GetNakl.GetMainTableDataList(rest));
            // A crypto transaction is opened only when the caller passed none and none is open.
            // The finally block closes only the one opened here.
            bool ownCryptTrans = cryptTrans == null && !ctx.IsInCryptoTrans();
            if (ownCryptTrans)
                ctx.BeginCryptoTrans();
            try
            {
                foreach (NaklMainTableItem info in infos)
                {
                    Mailer.SendResult res = SendRplAcrossSDO(ctx, isolatedMessage, info, sendStt, message, isBackground, sendProto,
                        buildRplProto, useUncompleted, isAutoRpl, disableJournal, prt, currFileName, pi, duplicateImported, kvtType, signerChecker);
                    if (results != null)
                        results[info.CardCode] = res;
                    // One failed card makes the whole call false, but the loop still sends the
                    // rest.
                    allSent &= IsSentResult(res);
                }
            }
            finally
            {
                if (ownCryptTrans)
                    ctx.EndCryptoTrans();
            }
            // Cards without a table row also make the call false: with 3 remaining cards and 2
            // rows, the result is false even if both sends succeed.
            return allSent && infos.Count == rest.Count;
        }

        /// <summary>
        /// Builds, signs and sends one reply as an EDI receipt (the MEDOC_KVT item that
        /// ImportFromEDIContainer reads on the seller's side: D received, R returned, and for a
        /// revocation answer the revocation result), and journals it through
        /// ProcessSendPartnerAcrossSDOResult, now or when the deferred encryption is done.
        /// </summary>
        static Mailer.SendResult SendRplAcrossSDO(Ctx ctx, IsolatedProcessing.Message isolatedMessage, NaklMainTableItem info,
            DocSendStt sendStt, string message, bool isBackground, SendProto sendProto, bool buildRplProto, bool useUncompleted,
            bool isAutoRpl, bool disableJournal, IMailReceivePrt prt, string currFileName, PartnerInfo pi, bool duplicateImported,
            NaklKVTType kvtType, SignerChecker signerChecker)
        {
            // Matches SendRPL's mapping: ReplySended means accepted, any other status means
            // returned.
            bool imported = sendStt == DocSendStt.ReplySended;
            // The receiver is taken from pi when it has a code, else from the partner on the card,
            // else from the firm code on the card. The department follows pi only when pi supplied
            // the code.
            string edrpou = !string.IsNullOrEmpty(pi?.EDRPOU) ? pi.EDRPOU : !string.IsNullOrEmpty(info.PartnerEdrpou) ? info.PartnerEdrpou : info.FirmEdrpou;
            string dept = pi != null && !string.IsNullOrEmpty(pi.EDRPOU) ? pi.Dept : info.PartnerDept;
            // Without a journal, the reply names the file being processed; otherwise it names the
            // file the invoice was signed or received under.
            string docFileName = disableJournal && !string.IsNullOrEmpty(currFileName) ? currFileName : GetNaklFileName(info.CardCode);
            if (string.IsNullOrEmpty(edrpou) || string.IsNullOrEmpty(docFileName))
            {
                ReportRplError(sendProto, prt, isBackground, info.CardCode, "Не визначено контрагента або файл документа для відповіді");
                return Mailer.SendResult.SendErr;
            }

            OperFileType fileType = imported ? OperFileType.RTFReply : OperFileType.RTFRefuse;
            // A pending reply is reused only when asked for and a journal exists; a missing
            // pending reply, or one without a body, is replaced by a fresh one.
            UncompletedReply reply = useUncompleted && !disableJournal ? ObjHelper.GetRTFs.GetUncompletedReply(info.CardCode, fileType) : null;
            if (reply == null || reply.Body == null)
            {
                // A fresh reply has SignNum 0, so the signing step below runs for it. Its status
                // is "REVOKEFAILED" for a NotBaned revocation answer, else "D" or "R".
                reply = new UncompletedReply
                {
                    CardCode = info.CardCode,
                    FileType = fileType,
                    SendStt = DocSendStt.NotSigned,
                    FileName = docFileName,
                    SignNum = 0,
                    Body = new EDILikeRpl
                    {
                        FileName = docFileName,
                        Status = kvtType == NaklKVTType.NotBaned ? "REVOKEFAILED" : imported ? "D" : "R",
                        RplMessage = GetRplText(ctx, info, imported, message),
                        CreateDate = DateTime.Now,
                        Charcode = info.CHARCODE
                    }.ToArray()
                };
            }

            // Automatic replies and replies queued for later are signed with the organisation's key
            // when the block is made; the others carry the signatures of the sign settings.
            if (reply.SignNum == 0 && !isAutoRpl && isolatedMessage == null && !ctx.CollectReadyForCryptBlocks)
            {
                var errors = new StringBuilder();
                var signer = new Signer(ctx, SignSettHelper.GetFormPartByFormCode(info.FormCode), errors, signerChecker);
                // The excise form code selects the excise subsystem for the signing licence; every
                // other form signs under the ordinary invoice subsystem.
                bool signed = signer.SignReplies(new List<UncompletedReply> { reply },
                    NaklFunction.IsExciseForm(info.FormCode) ? SubSystems.InvoiceNaklExciseUpdForm : SubSystems.InvoiceNaklUpdForm);
                // Signing errors are reported even when signing succeeded. They go to the protocol
                // only when one is being built.
                if (errors.Length > 0)
                    ReportRplError(buildRplProto ? sendProto : null, prt, isBackground, info.CardCode, errors.ToString());
                // An unsigned reply is never sent, and it is not saved as signed.
                if (!signed)
                    return Mailer.SendResult.SendErr;
                SignHelper.SaveSignedReplies(new List<UncompletedReply> { reply });
            }

            var header = new MailHeader(false, ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.OneC, 1);
            header.HdrKvtDocType = MailHeader.KvtDocType.EDI;
            header.Add(MailHeader.HeaderKeys.DPAAttachmentFN, docFileName);
            header.Add(MailHeader.HeaderKeys.Sender, ctx.FirmEDRPOU);
            header.Add(MailHeader.HeaderKeys.SenderDept, ctx.FirmDept);
            // The block is a single MEDOC_KVT item holding the reply body; the header travels
            // separately.
            byte[] block = new EDIMessage(new EDIMessage.MsgItem(EDIMessage.MsgItemType.MEDOC_KVT) { Body = reply.Body }).ToBlock();

            // A fresh random name keys both the send-result lookup and the search for the deferred
            // document.
            string sendFileName = Guid.NewGuid().ToString("N").ToUpper() + ".RPL";
            var recipient = new Mailer.SendBlockRecipient(sendFileName, block, edrpou)
            {
                Dept = dept,
                CardCode = info.CardCode,
                CharCode = info.CHARCODE,
                DocName = info.DocName,
                SDoc = (short)SignSettHelper.GetSDocTypeByFormCode(info.FormCode)
            };
            // Holds everything ProcessSendPartnerAcrossSDOResult needs, so journaling can finish
            // after the isolated response or the deferred encryption.
            var contProps = new ContinuationProps
            {
                Type = ContinualtionType.SendNaklSpecOpRpl,
                FileName = docFileName,
                SendStt = sendStt,
                Imported = imported,
                Block = reply.Body,
                Header = header,
                ReceiverEdrpou = edrpou,
                ReceiverDept = dept,
                SysMessage = message,
                Duplicate = duplicateImported,
                BuildRplProto = buildRplProto,
                DisableJournal = disableJournal,
                IsAutoRpl = isAutoRpl
            };

            // In isolated processing the reply is only queued as a response and reported as
            // SendOk; nothing is journaled here.
            if (isolatedMessage != null)
            {
                isolatedMessage.AddResponse(new IsolatedProcessing.Response
                {
                    ReceiverType = RcvMethod.SpecOp,
                    Message = block,
                    Header = header,
                    BlockRecipient = recipient,
                    CardCode = info.CardCode,
                    ContinuationProps = contProps
                });
                return Mailer.SendResult.SendOk;
            }

            var sendParams = new SendParams(new Mailer.SendBlockRecipientList { recipient }, MailAddrType.TaxNetForPartner)
            {
                RcvId = edrpou,
                SoEnabled = true,
                AddHdr = header,
                HideMsgBoxes = isBackground || buildRplProto,
                HideResultSendMsgBox = true
            };
            Mailer.SendBlockResultList sent = new Mailer(ctx).SendBlock(sendParams);
            // A missing entry for this file name counts as a failed send.
            Mailer.SendResult result = sent != null && sent.TryGetValue(sendFileName, out Mailer.SendResult r) ? r : Mailer.SendResult.SendErr;

            // When blocks are collected for later encryption, the send is deferred. The
            // continuation data is copied field by field onto the ready document's own props, and
            // journaling is left until that document is processed.
            ReadyForCryptDoc readyDoc = ctx.CollectReadyForCryptBlocks ? ctx.ReadyForCryptDocs.FindByFileName(sendFileName, MailAddrType.TaxNetForPartner) : null;
            if (readyDoc != null)
            {
                // MsgWay is read from the recipient only after SendBlock.
                contProps.MsgWay = recipient.MsgWay;
                readyDoc.CardCode = info.CardCode;
                readyDoc.ContinuationProps.Type = contProps.Type;
                readyDoc.ContinuationProps.FileName = contProps.FileName;
                readyDoc.ContinuationProps.SendStt = contProps.SendStt;
                readyDoc.ContinuationProps.Imported = contProps.Imported;
                readyDoc.ContinuationProps.Block = contProps.Block;
                readyDoc.ContinuationProps.Header = contProps.Header;
                readyDoc.ContinuationProps.ReceiverEdrpou = contProps.ReceiverEdrpou;
                readyDoc.ContinuationProps.ReceiverDept = contProps.ReceiverDept;
                readyDoc.ContinuationProps.SysMessage = contProps.SysMessage;
                readyDoc.ContinuationProps.Duplicate = contProps.Duplicate;
                readyDoc.ContinuationProps.BuildRplProto = contProps.BuildRplProto;
                readyDoc.ContinuationProps.DisableJournal = contProps.DisableJournal;
                readyDoc.ContinuationProps.IsAutoRpl = contProps.IsAutoRpl;
                readyDoc.ContinuationProps.MsgWay = contProps.MsgWay;
                return result;
            }

            // Otherwise the result is recorded now, with this machine's IP stored on the journal
            // entry.
            ProcessSendPartnerAcrossSDOResult(ctx, sendProto, result, buildRplProto, disableJournal, isAutoRpl, recipient.MsgWay,
                info.CardCode, header, reply.Body, sendStt, imported, edrpou, dept, docFileName, recipient.ErrorMessage, message, prt,
                duplicateImported, Ctx.GetMachineIP());
            return result;
        }

        /// <summary>
        /// Records the result of a reply sent through the special operator or by mail: the journal
        /// entry with the reply's status, the acceptance state and the end of the route, or, without
        /// a journal, the receive log; a failed send goes to the protocol or the log. Pending
        /// replies of the card are cleared after a send.
        /// </summary>
        public static void ProcessSendPartnerAcrossSDOResult(Ctx ctx, SendProto sendProto, Mailer.SendResult sendResult, bool buildRplProto,
            bool disableJournal, bool isAutoRpl, ExchangeMsgWay msgWay, long cardCode, MailHeader header, byte[] block, DocSendStt sendStt,
            bool imported, string receiverEdrpou, string receiverDept, string fileName, string errorMessage, string sysMessage,
            IMailReceivePrt prt, bool duplicate, string clientIp)
        {
            IReps repsIntf = ObjHelper.GetReps;
            // A failed send is reported to the protocol, the receive log or the error log, in that
            // order of preference. It returns before pending replies are cleared, so they remain
            // for a retry.
            if (!IsSentResult(sendResult))
            {
                string text = string.IsNullOrEmpty(errorMessage) ? RTFDocRes.RTFRplResErr : errorMessage;
                if (buildRplProto && sendProto != null)
                    sendProto.Add(new SendMessageProtoItem(cardCode) { Message = text, Failed = true, MsgWay = msgWay });
                else if (prt != null)
                    prt.AddText("Відповідь за документом не відправлено", text);
                else
                    Logger.LogError(className + "ProcessSendPartnerAcrossSDOResult", cardCode + ": " + text);
                return;
            }

            if (!disableJournal)
            {
                // The journal notes hold the header's block followed by the reply body, or the
                // body alone when either part is missing.
                byte[] notes = header != null && block != null ? ZDocImpItem.ConcatenateBlocks(header.GetBlock(), block) : block;
                long operCode = repsIntf.AddCardJournalOperWithSendStt(cardCode, fileName,
                    imported ? OperFileType.RTFReply : OperFileType.RTFRefuse, sendStt, sysMessage, notes, null,
                    (int)DocMoveType.Output, receiverEdrpou, null, ctx.UserLogin, msgWay, clientIp: clientIp);
                if (!string.IsNullOrEmpty(receiverDept))
                    repsIntf.UpdateCardJrnOperPartnerData(operCode, receiverDept, receiverEdrpou);
                // An accepted reply sets the card's receipt state to ReplySendedSended; a return
                // keeps the status passed in.
                repsIntf.SaveDocKvtStt(cardCode, imported ? DocSendStt.ReplySendedSended : sendStt);
                // Sets the card's two invoice statuses: Answered and Accepted after an acceptance,
                // RejectedByBuyer and Returned after a return.
                ObjHelper.GetNakl.SetNaklSendStatus(cardCode, imported ? NaklStatus.Answered : NaklStatus.RejectedByBuyer, imported ? NaklStatus.Accepted : NaklStatus.Returned);
                repsIntf.DFSetRouteEnded(cardCode);
            }
            else if (!string.IsNullOrEmpty(sysMessage) && prt != null)
            {
                // Without a journal, only a non-empty system message is written, and only to the
                // receive log.
                prt.AddText(duplicate ? "Результат обробки дубліката документа" : "Відправка відповіді за документом", sysMessage);
            }

            if (buildRplProto && sendProto != null && !disableJournal)
            {
                // A success message is added only with a journal. It is the mail text when the
                // send went by mail or e-mail, and the direct-link text otherwise.
                string okText = sendResult == Mailer.SendResult.SendOKMail || msgWay == ExchangeMsgWay.Mail || msgWay == ExchangeMsgWay.Email
                    ? RTFDocRes.RTFRplResOKMail : RTFDocRes.RTFRplResOKDirect;
                sendProto.Add(new SendMessageProtoItem(cardCode) { Message = okText, MsgWay = msgWay });
            }

            // An automatic reply is marked unread so that a user sees it for comment.
            if (isAutoRpl)
                repsIntf.MarkDocOpUnreaded(UreadDocType.ToComment, cardCode, sendStt, null);

            // Runs after every successful send, with or without a journal.
            ObjHelper.GetRTFs.ClearUncompletedReplies(cardCode);
        }

        /// <summary>
        /// Hands the tax service's receipt on an invoice that the buyer registers on to the seller
        /// through the postamt, as the ".RPL" container of the document with its receipts.
        /// postamtDocId is the document's id there; dpaValue the receipt's number (2 and up: the
        /// final one).
        /// </summary>
        bool SendDPAKvtAcrossPostamt(IMailAnswTransport transport, string postamtDocId, long cardCode, byte[] kvt, short dpaValue, bool isBackground)
        {
            DocPostamtRcvInfo rcvInfo = _NaklIntf.GetPostamtDocInfo(cardCode);
            // The document id stored for the card is preferred over the one passed in. It serves
            // as both the container's file name and the postamt route name, and the receiver comes
            // from the same stored info.
            string docId = !string.IsNullOrEmpty(rcvInfo?.DocId) ? rcvInfo.DocId : postamtDocId;
            return SendDPAKvtToPartner(transport, cardCode, docId, kvt, dpaValue, true, docId, rcvInfo?.Edrpou, rcvInfo?.Dept, isBackground);
        }

        /// <summary>
        /// Hands the tax service's receipt on an invoice that the buyer registers on to the seller
        /// through the special operator (or by mail), as the ".RPL" container of the document with
        /// its receipts. sdoFileName is the document's file name in the special operator's exchange;
        /// the receipts handed on this way are final ones.
        /// </summary>
        bool SendDPAKvtAcrossSDO(IMailAnswTransport transport, string fileName, string sdoFileName, long cardCode, byte[] kvt, bool isBackground)
        {
            // The value 2 makes the receipt final; no receiver is given, so it is taken from the
            // card.
            return SendDPAKvtToPartner(transport, cardCode, fileName, kvt, 2, false, sdoFileName, null, null, isBackground);
        }

        bool SendDPAKvtToPartner(IMailAnswTransport transport, long cardCode, string fileName, byte[] kvt, short dpaValue, bool usePostamt,
            string routeFileName, string edrpou, string dept, bool isBackground)
        {
            try
            {
                NaklMainTableItem info = _NaklIntf.GetMainTableDataList(new List<long> { cardCode }).FirstOrDefault();
                NaklPacketData packet = _NaklIntf.GetNaklDataPacket(cardCode, _Ctx.FirmCode);
                // A card with no main-table row or no packet sends nothing.
                if (info == null || packet == null)
                    return false;
                if (string.IsNullOrEmpty(edrpou))
                {
                    edrpou = !string.IsNullOrEmpty(info.PartnerEdrpou) ? info.PartnerEdrpou : info.FirmEdrpou;
                    dept = info.PartnerDept;
                }
                // A receipt whose bytes equal one already in the packet is not added twice. A
                // dpaValue above 1 adds it as final with DPA_ACCEPT; otherwise it is added as
                // DPA_RECV.
                if (kvt != null && !packet.KvtData.Any(k => k.Body != null && k.Body.SequenceEqual(kvt)))
                {
                    packet.KvtData.Add(new NaklKvtData
                    {
                        Body = kvt,
                        IsFinKvt = dpaValue > 1,
                        OperType = dpaValue > 1 ? DocSendStt.DPA_ACCEPT : DocSendStt.DPA_RECV
                    });
                }
                byte[] block = new NaklManagerShared(_Ctx).CreateEDIContainer(cardCode, packet, info.NaklType == NaklMoveType.Incoming, false);
                // For example, "abc.xml" becomes "ABC.RPL"; with no name, the name the invoice was
                // signed or received under is used.
                string rplFileName = ToRplName(string.IsNullOrEmpty(fileName) ? GetNaklFileName(cardCode) : fileName);

                var header = new MailHeader(false, ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.OneC, 1);
                header.HdrKvtDocType = MailHeader.KvtDocType.NakladnaKUPK;
                header.Add(MailHeader.HeaderKeys.Dpa_Value, dpaValue);
                var recipient = new Mailer.SendBlockRecipient(rplFileName, block, edrpou)
                {
                    Dept = dept,
                    CardCode = cardCode,
                    UsePostamt = usePostamt,
                    CharCode = info.CHARCODE,
                    DocName = info.DocName,
                    SDoc = (short)SignSettHelper.GetSDocTypeByFormCode(info.FormCode)
                };
                // The route name goes to the postamt file name or to the special operator's file
                // name, depending on the path.
                if (!string.IsNullOrEmpty(routeFileName))
                {
                    if (usePostamt)
                        recipient.GovFileName = ToRplName(routeFileName);
                    else
                        recipient.SpecOpFilename = ToRplName(routeFileName);
                }

                // In isolated processing the container is only queued, true is returned, and
                // nothing is journaled.
                if (transport?.IsolatedMessage != null)
                {
                    transport.IsolatedMessage.AddResponse(new IsolatedProcessing.Response
                    {
                        ReceiverType = usePostamt ? RcvMethod.Postamt : RcvMethod.SpecOp,
                        Message = block,
                        Header = header,
                        BlockRecipient = recipient,
                        CardCode = cardCode
                    });
                    return true;
                }

                Mailer.SendBlockResultList sent = new Mailer(_Ctx).SendBlock(
                    new SendParams(new Mailer.SendBlockRecipientList { recipient }, MailAddrType.TaxNetForPartner)
                    {
                        RcvId = edrpou,
                        SoEnabled = true,
                        AddHdr = header,
                        HideMsgBoxes = true,
                        HideResultSendMsgBox = true
                    });
                // Success needs a result for this file name that is one of the sent results.
                bool ok = sent != null && sent.TryGetValue(rplFileName, out Mailer.SendResult res) && IsSentResult(res);
                if (ok)
                {
                    // The journal entry stores the whole container as its notes.
                    long operCode = _RepsIntf.AddCardJournalOper(cardCode, rplFileName, OperFileType.OTHER, DocSendStt.SendToPartner,
                        "Квитанцію ДПС надіслано контрагенту " + edrpou, block, null, (int)DocMoveType.Output, edrpou, null,
                        _Ctx.UserLogin, recipient.MsgWay);
                    if (!string.IsNullOrEmpty(dept))
                        _RepsIntf.UpdateCardJrnOperPartnerData(operCode, dept, edrpou);
                }
                else
                {
                    // In the background the error is only logged; otherwise it is shown to the
                    // user.
                    string err = recipient.ErrorMessage ?? "Квитанцію ДПС не надіслано контрагенту " + edrpou;
                    if (isBackground)
                        Logger.LogError(className + "SendDPAKvtToPartner", err);
                    else
                        MsgBox.Show(err, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                return ok;
            }
            catch (Exception ex)
            {
                // Any exception is logged against the card and reported as not sent.
                Logger.LogException(className + "SendDPAKvtToPartner", ex, cardCode.ToString());
                return false;
            }
        }

        /// <summary>
        /// An accepted reply uses the caller's trimmed message when there is one. Otherwise it uses
        /// a template, with a separate one for the forms these checks pick. A returned reply uses
        /// the reason template when a message is given and the no-reason template when none is.
        /// </summary>
        static string GetRplText(Ctx ctx, NaklMainTableItem info, bool imported, string message)
        {
            string now = DateTime.Now.ToShortDateString(), time = DateTime.Now.ToShortTimeString();
            if (imported)
            {
                if (!string.IsNullOrWhiteSpace(message))
                    return message.Trim();
                string format = NaklFunction.IsPNForm(info.CHARCODE) || NaklFunction.IsExciseInvoice(info.CHARCODE) ? NaklResource.NaklRPLImportCont : NaklResource.NaklRPLImport;
                return string.Format(format, info.FirmEdrpou, info.DEPT_POK, ctx.FirmEDRPOU, ctx.FirmName, now, time, info.CHARCODE, info.DocName);
            }
            if (string.IsNullOrWhiteSpace(message))
                return string.Format(NaklResource.NaklRplReturedWithoutReason, info.FirmEdrpou, info.FirmName, ctx.FirmEDRPOU, ctx.FirmName, now, time, info.CHARCODE, info.DocName);
            return string.Format(NaklResource.NaklRPLReturned, info.FirmEdrpou, info.FirmName, ctx.FirmEDRPOU, ctx.FirmName, now, time, info.CHARCODE, info.DocName, message.Trim());
        }

        /// <summary>The invoice's file name: as it was signed, else (a received invoice) as it came from the partner.</summary>
        static string GetNaklFileName(long cardCode)
        {
            // Only the first signing row is read: its GOVFILENM when set, otherwise its FILENAME.
            RepDS.DOCSIGNDataTable signs = ObjHelper.GetReps.GetDocumentSigningData(cardCode);
            if (signs == null || signs.Count == 0)
                return ObjHelper.GetNakl.GetOrigFilenamePartner(cardCode, true);
            return !signs[0].IsGOVFILENMNull() && !string.IsNullOrEmpty(signs[0].GOVFILENM) ? signs[0].GOVFILENM : signs[0].FILENAME;
        }

        static string ToRplName(string fileName)
        {
            // With no name, a random uppercase GUID with ".RPL" is used.
            return string.IsNullOrEmpty(fileName) ? Guid.NewGuid().ToString("N").ToUpper() + ".RPL"
                : Path.ChangeExtension(fileName, ".RPL").ToUpper();
        }

        static bool IsSentResult(Mailer.SendResult res)
        {
            // These four results count as sent; any other result, SendErr included, counts as a
            // failure.
            return res == Mailer.SendResult.SendOk || res == Mailer.SendResult.SendOKMail || res == Mailer.SendResult.SendOKSODirect
                || res == Mailer.SendResult.SendOKPostamt;
        }

        static void ReportRplError(SendProto sendProto, IMailReceivePrt prt, bool isBackground, long cardCode, string message)
        {
            // The error goes to the protocol first, then the receive log, then a message box when
            // not in the background, and only otherwise to the error log.
            if (sendProto != null)
                sendProto.Add(new SendMessageProtoItem(cardCode) { Message = message, Failed = true });
            else if (prt != null)
                prt.AddText("Відповідь за документом", message);
            else if (!isBackground)
                MsgBox.Show(message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            else
                Logger.LogError(className + "SendRPL", message);
        }
    }
}
