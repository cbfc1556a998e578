/*
 * Imports the sign and approval results that arrive by mail for an RTF document card.
 * ImportHrefSigns sorts the message's nested items into the signed container, the serialized
 * action list and other items. GetDoneHrefSignActions splits the completed actions into sign and
 * approve lists and picks the next pending action that should be emailed. Approvals are applied
 * first through ImportHrefApprove. Sign actions then update the stored signing row, add one
 * journal operation per action, refresh reply and document statuses and pass the remaining items
 * to ImportAdditionalItems. The DocSignCntr header steers both paths, with 2 selecting
 * re-registration statuses and reply updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.MessageParsing;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class RTFDocMailFilter : IMailProcessor
    {
        /// <summary>
        /// Returns the DocSignCntr header as an integer, defaulting to 1 when the header is missing
        /// or empty. Any exception from the lookup or the conversion is swallowed, so the default
        /// is returned. Example: "2" gives 2 and "abc" gives 1.
        /// </summary>
        int TryGetHeaderSIDESIGN(MailHeader mailHdr)
        {
            int sideSign = 1;
            try
            {
                var sideSignStr = mailHdr.GetValue(MailHeader.HeaderKeys.DocSignCntr);
                if (!string.IsNullOrEmpty(sideSignStr))
                {
                    sideSign = Convert.ToInt32(sideSignStr);
                }
            }
            catch { }
            return sideSign;
        }

        /// <summary>
        /// Returns the completed Sign and Approve actions in their stored order, plus the first
        /// pending Sign or Approve action that has SendEmail set and is not auto-processed. All
        /// outputs are set before parsing, so callers get empty lists and null when Actions is
        /// null.
        /// </summary>
        void GetDoneHrefSignActions(byte[] body, out List<DocHrefActionSignDrfoMatrix> signActions, out List<DocHrefActionSignDrfoMatrix> approveActions, out DocHrefActionSignDrfoMatrix nextActionToEmail)
        {
            signActions = new List<DocHrefActionSignDrfoMatrix>();
            approveActions = new List<DocHrefActionSignDrfoMatrix>();
            nextActionToEmail = null;

            // The action set is built with a null argument and filled only from the body bytes.
            // The stream is disposed as soon as reading ends.
            DocHrefActions savedActions = new DocHrefActions(null);
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(body))
            {
                savedActions.FromStream(ms);
            }

            if (savedActions.Actions != null)
            {
                foreach (var a in savedActions.Actions)
                {
                    if (a.Done)
                    {
                        if (a.Action == DocHrefActionType.Sign)
                        {
                            signActions.Add(a as DocHrefActionSign);
                        }
                        else if (a.Action == DocHrefActionType.Approve)
                        {
                            approveActions.Add(a as DocHrefActionApprove);
                        }
                    }
                }

                // The next action is searched among every action, not just the done ones, so the
                // next pending signer or approver can be notified after this import.
                nextActionToEmail = savedActions.Actions.FirstOrDefault(a => !a.Done && (a.Action == DocHrefActionType.Sign || a.Action == DocHrefActionType.Approve) && (a as DocHrefActionSignDrfoMatrix).SendEmail && !(a as DocHrefActionSignDrfoMatrix).IsAutoProcessing) as DocHrefActionSignDrfoMatrix;
            }
        }

        /// <summary>
        /// Applies completed approval actions: drops those already counted, advances SIGNNUM,
        /// journals each approval or refusal and then sets the document's current and next
        /// statuses. The queue is the management side for incoming documents and the derived side
        /// otherwise.
        /// </summary>
        void ImportHrefApprove(MailHeader header, List<DocHrefActionSignDrfoMatrix> actions, long cardCode, string userName, long idOrg, ExchangeMsgWay exchangeMsgWay, IMailReceivePrt mailProto)
        {
            RTFDocRoute route = ObjHelper.GetRTFs.GetDocRoute(cardCode);
            IReps reps = ObjHelper.GetReps;

            SignInfo[] signInfo = reps.GetDocSignInfoQueue(cardCode, idOrg, route == RTFDocRoute.Incoming ? RTFDocumentSignersSide.Management : RTFDocumentSignersSide.Derived);
            RepDS.DOCSIGNDataTable ds = reps.GetDocumentSigningData(cardCode, null);
            // Without a signing row for the card, there is nothing to record approvals against.
            if (ds.Count == 0)
            {
                return;
            }

            // Example: with SIGNNUM 2 and two SignedApproved queue entries, the method returns
            // here.
            if (ds[0].SIGNNUM >= signInfo.Count(s => s.SignState == ZvitInterface.DocSignState.SignedApproved))
            {
                return; // дублювання
            }

            int ss;
            // A missing or non-numeric header leaves ss at 0, so it acts like any value other than
            // 2.
            int.TryParse(header.GetValue(MailHeader.HeaderKeys.DocSignCntr), out ss);

            // For each of the first SIGNNUM queue positions that is already SignedApproved, the
            // action with that SignNum is removed. The loop stops early if the queue is shorter
            // than SIGNNUM. Example: with SIGNNUM 2, entries 0 and 1 approved and actions with
            // SignNum 0, 1 and 2, only SignNum 2 remains.
            if (ds[0].SIGNNUM > 0)
            {
                // remove signed
                for (int i = 0; i < ds[0].SIGNNUM; ++i)
                {
                    if (signInfo.Count() <= i) { break; }

                    if (signInfo[i].Signers != null && signInfo[i].SignState == ZvitInterface.DocSignState.SignedApproved)
                    {
                        var act = actions.FirstOrDefault(a => a.SignNum == i);
                        if (act != null)
                        {
                            actions.Remove(act);
                        }
                    }
                }
            }

            if (actions.Count == 0) { return; }

            // The sign type comes from the last remaining action, and the counter grows by the
            // number of remaining actions. The row is saved before any journal entry is added.
            ds[0].SIGNTYPE = (int)actions[actions.Count - 1].SignState;
            ds[0].SIGNNUM = ds[0].SIGNNUM + actions.Count;
            reps.SaveDocSignRow(ds);

            DocSendStt? newSendStt = null;
            // Each action adds one CommentApprove journal entry, with its comments encoded in code
            // page 1251 and its own date, or the current time if it has none. newSendStt ends up
            // holding the status of the last action.
            foreach (DocHrefActionApprove action in actions)
            {
                newSendStt = action.Approve ? DocSendStt.StoreApproved : DocSendStt.StoreRefused;
                long operId = reps.AddCardJournalOper(cardCode, ds[0].FILENAME, OperFileType.CommentApprove, newSendStt.Value, null, action.Comments == null ? null : Encoding.GetEncoding(1251).GetBytes(action.Comments), null, null, null, null, userName, exchangeMsgWay, null, action.DoneDate.HasValue ? action.DoneDate.Value : DateTime.Now);
                mailProto.AddOperation(operId);
            }

            // Replies waiting for signature are updated for incoming documents, or when the header
            // counter is 2. Every reply gets the last approval status and the new total sign
            // count.
            if (route == RTFDocRoute.Incoming || ss == 2)
            {
                RtfRpl rpl = new RtfRpl(_Ctx);

                List<PartnerInfo> partneds = new List<PartnerInfo>();
                var replyActions = rpl.GetReplies(DocSendStt.ToBeSigned, new List<long> { cardCode }, partneds, null, null, true, true, out var show1CWarning);

                if (replyActions != null)
                {
                    foreach (UncompletedReply action in replyActions)
                    {
                        action.SendStt = newSendStt.Value; // залишається того ж статусу

                        action.SignNum = ds[0].SIGNNUM; // всіх підписантів документу              
                        ObjHelper.GetReps.SaveDocKvtStt(action.CardCode, action.SendStt);
                    }

                    SignHelper.SaveSignedReplies(replyActions);
                }
            }

            // An incoming document that was not refused ends in a registration status, chosen by
            // the header counter.
            if (newSendStt != DocSendStt.StoreRefused && route == RTFDocRoute.Incoming)
            {
                newSendStt = ((ss == 2) ? DocSendStt.DLW_Reregged : DocSendStt.InPrc_DLW_Reged);
            }
            ObjHelper.GetReps.SaveDocSTT(cardCode, (int)newSendStt.Value);
            // A refusal is also saved as the next status. Otherwise the next status comes from the
            // queue entry at the new SIGNNUM, and none is saved once SIGNNUM reaches the queue
            // length. Example: a queue of 4 with SIGNNUM 3 uses entry 3's sign state.
            if (newSendStt == DocSendStt.StoreRefused)
            {
                ObjHelper.GetRTFs.SaveNextSendStt(cardCode, DocSendStt.StoreRefused);
            }
            else if (signInfo != null && signInfo.Length > 0)
            {
                if (ds[0].SIGNNUM < signInfo.Length)
                {
                    var nextSendStt = ZvitInterface.RTFDoc.RDUtils.GetSendSttForSignState(signInfo[ds[0].SIGNNUM].SignState);
                    ObjHelper.GetRTFs.SaveNextSendStt(cardCode, nextSendStt);
                }
            }
        }

        /// <summary>
        /// Imports sign actions from a mailed message, after any approvals it carries. Signs are
        /// not applied when the stored container already has at least as many signers as the new
        /// one, unless a stored signer certificate carries a fixed authority key identifier. They
        /// are also skipped for incoming documents in certain preparation statuses.
        /// </summary>
        void ImportHrefSigns(MailHeader header, long idOrg, EDIMessage.MsgItem root, long cardCode, IMailReceivePrt mailProto, string userName, ExchangeMsgWay exchangeMsgWay)
        {
            UAExtCertInfo certInfo = default(UAExtCertInfo), certInfoM = default(UAExtCertInfo), issuerCertInfo = default(UAExtCertInfo);
            IReps reps = ObjHelper.GetReps;
            IRTFs rtfs = ObjHelper.GetRTFs;

            EDIMessage.MsgItem medocXml = null;
            var signActions = new List<DocHrefActionSignDrfoMatrix>();
            var enterApprovUserActions = new List<DocHrefActionSignDrfoMatrix>();
            var idpActions = new List<ZvitShared.EDI.EDIMessage.MsgItem>();
            userName = userName ?? string.Empty;
            // A root without children stops the import before the header or status is read.
            if (root.NestedItems == null)
            {
                return;
            }

            int ss;
            int.TryParse(header.GetValue(MailHeader.HeaderKeys.DocSignCntr), out ss);
            DocSendStt orgStt = reps.GetDocSTT(cardCode);

            DocHrefActionSignDrfoMatrix nextActionToEmail = null;
            // If several children share a type, the last MEDOC_XML item wins and the last ACTIONS
            // item replaces the lists. Every other type is kept for ImportAdditionalItems.
            foreach (var child in root.NestedItems)
            {
                if (child.Type == EDIMessage.MsgItemType.MEDOC_XML)
                {
                    medocXml = child;
                }
                else if (child.Type == EDIMessage.MsgItemType.ACTIONS)
                {
                    GetDoneHrefSignActions(child.Body, out signActions, out enterApprovUserActions, out nextActionToEmail);
                }
                else
                {
                    idpActions.Add(child); // unknown case
                }
            }

            // approves the first
            if (enterApprovUserActions.Count > 0)
            {
                ImportHrefApprove(header, enterApprovUserActions, cardCode, userName, idOrg, exchangeMsgWay, mailProto);
            }

            // Without done sign actions or a non-empty container, nothing further is imported,
            // including the additional items.
            if (signActions.Count == 0)
            {
                return;
            }

            if (medocXml == null || medocXml.Body == null || medocXml.Body.Length == 0)
            {
                return;
            }

            OpInfo newSignOpInfo;
            // The signer list parsed from the incoming container is compared below with the stored
            // container.
            DocOpParser.ParseOpBlock(medocXml.Body, false, out newSignOpInfo, false, false);

            RepDS.DOCSIGNDataTable documentSigningTable = reps.GetDocumentSigningData(cardCode, null);
            if (documentSigningTable.Count == 0)
            {
                return;
            }

            RTFDocRoute docRoute = rtfs.GetDocRoute(cardCode);

            // When the row's SIGNFILE column is null, the blob is loaded separately so the stored
            // container can be parsed.
            if (documentSigningTable.Count > 0 && documentSigningTable[0].IsSIGNFILENull())
            {
                documentSigningTable[0].SIGNFILE = reps.GetDocumentSigningBlob(cardCode, null);
            }

            
            if (documentSigningTable.Count > 0)
            {
                OpInfo savedOp;
                DocOpParser.ParseOpBlock(documentSigningTable[0].SIGNFILE, false, out savedOp, false, false);

                // A zero result from CadesGetInfo and UCL_Cert_GetExtStructB is treated as
                // success. Each signer certificate is copied from unmanaged memory into a managed
                // array before it is parsed, and its authority key identifier is compared in lower
                // case.
                if (savedOp.Signers.Count >= newSignOpInfo.Signers.Count)
                {
                    // fake sign

                    bool isRealSigner = false;
                    ZvitInterface.UniCrypt.UACADESInfoWrapper opinfo;
                    if (ZvitInterface.UniCrypt.UniCryptWrapper.CadesGetInfo(documentSigningTable[0].SIGNFILE, out opinfo) == 0)
                    {
                        if (opinfo.infos != null && opinfo.infos.Any())
                        {
                            foreach (UACADESInfo cadesInfo in opinfo.infos)
                            {
                                if (cadesInfo.signerCert.datalen > 0)
                                {
                                    byte[] signerCert = new byte[cadesInfo.signerCert.datalen];
                                    Marshal.Copy(cadesInfo.signerCert.data, signerCert, 0, signerCert.Length);
                                    if (UniCryptWrapper.UCL_Cert_GetExtStructB(signerCert, ref issuerCertInfo) == 0 && issuerCertInfo.authorityKeyIdentifier.ToLower() == "94c65777724dab0c228b6b6dba1ddd625e0776ef5a914ac9e5b8c374b27b185e")
                                    {
                                        isRealSigner = true;
                                        break;
                                    }
                                }
                            }

                            // The unmanaged common buffer is released after the certificate scan
                            // in this branch.
                            if (opinfo.comBuf.data != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(opinfo.comBuf.data);
                            }
                        }
                    }

                    if (!isRealSigner)
                    {
                        return;
                    }
                }                
                // This status check runs after the signer-count check and applies only to incoming
                // documents.
                if (docRoute == RTFDocRoute.Incoming)
                {
                    if (orgStt == DocSendStt.PrepareReplyForSign || orgStt == DocSendStt.CommentApprove || orgStt == DocSendStt.ToBeSigned)
                    {
                        return;
                    }
                }
            }

            // beforeSignNum keeps the counter from before this import, so each reply update below
            // gets the next number. Example: with SIGNNUM 2, two actions and one reply each time,
            // the replies get 3 and then 4.
            int beforeSignNum = documentSigningTable[0].SIGNNUM;

            // The stored container is replaced by the new one, the type comes from the last action
            // and the counter grows by the action count. All of this is saved before any
            // journaling.
            documentSigningTable[0].SIGNFILE = medocXml.Body;
            documentSigningTable[0].SIGNTYPE = (int)signActions[signActions.Count - 1].SignState;
            documentSigningTable[0].SIGNNUM = documentSigningTable[0].SIGNNUM + signActions.Count;
            reps.SaveDocSignRow(documentSigningTable);

            string name = null;
            name = newSignOpInfo?.Signers?.LastOrDefault(s => s.SignState != DocSignState.Export_SignFalse)?.Name; // skip signer if not sign by him

            if (!string.IsNullOrEmpty(name))
            {
                reps.SaveDocSigner(cardCode, name);
            }

            DocSendStt? newSendStt = null;
            int newSignerIndx = newSignOpInfo.Signers.Count - signActions.Count;
            
            // Certificate details of every parsed signer with a readable certificate are collected
            // for ImportAdditionalItems.
            List<UAExtCertInfo> extSignCerts = new List<UAExtCertInfo>();
            if (newSignOpInfo.Signers.Count > 0)
            {
                foreach (var s in newSignOpInfo.Signers)
                {
                    if (s.Cert != null && UniCryptWrapper.UCL_Cert_GetExtStructB(s.Cert, ref certInfoM) == 0)
                    {
                        extSignCerts.Add(certInfoM);
                    }
                }
            }

            foreach (var signAction in signActions)
            {
                // New signers are assumed to be the last signActions.Count entries of the parsed
                // chain. Example: 5 signers and 2 actions give indexes 3 and 4. A missing signer or
                // one without a readable certificate gives empty certificate info.
                int signerIdx = newSignerIndx++;
                var newSigner = signerIdx >= 0 && signerIdx < newSignOpInfo.Signers.Count ? newSignOpInfo.Signers.ElementAt(signerIdx) : null;
                if (newSigner == null || newSigner.Cert == null || UniCryptWrapper.UCL_Cert_GetExtStructB(newSigner.Cert, ref certInfo) != 0)
                {
                    certInfo = default(UAExtCertInfo);
                }
                // certInfo.Type becomes the journal operation type and later drives the refusal
                // status. The DoneSignInfo text is stored as the journal comment.
                var doneSignInfo = new DoneSignInfo(ref certInfo, signAction.SignState);
                newSendStt = ZvitInterface.RTFDoc.RDUtils.GetSendSttForSignState(signAction.SignState);

                long operId = reps.AddCardJournalOperWithSendStt(cardCode, documentSigningTable[0].FILENAME, (OperFileType)certInfo.Type, newSendStt.Value, doneSignInfo.ToString(), null, null, null, null, null, userName, exchangeMsgWay, null, signAction.DoneDate.HasValue ? signAction.DoneDate.Value : DateTime.Now);

                // Replies are updated per sign action, on the same condition as in the approval
                // path.
                if (docRoute == RTFDocRoute.Incoming || ss == 2)
                {
                    RtfRpl rpl = new RtfRpl(_Ctx);

                    List<PartnerInfo> partneds = new List<PartnerInfo>();
                    var replyActions = rpl.GetReplies(DocSendStt.ToBeSigned, new List<long> { cardCode }, partneds, null, null, true, true, out _);

                    if (replyActions != null)
                    {
                        foreach (UncompletedReply action in replyActions)
                        {
                            action.SendStt = newSendStt.Value;
                            action.SignNum = ++beforeSignNum; // всіх підписантів документу
                            
                            ObjHelper.GetReps.SaveDocKvtStt(action.CardCode, action.SendStt);
                        }

                        SignHelper.SaveSignedReplies(replyActions);
                    }
                }

                // When the mail header carries a sender address, the journal entry also gets that
                // address and the sender's user GID.
                var axpEmail = header.GetValue(MailHeader.HeaderKeys.DocFromMailAddress);
                if (!string.IsNullOrEmpty(axpEmail))
                {
                    reps.UpdateCardJrnOperPartnerData(operId, axpEmail, header.GetValue(MailHeader.HeaderKeys.DocFromUserGID));
                }

                // For refusal states the status depends on the certificate type. Types 0 to 2 are
                // mapped through DocSignState, 7 gives StampRefused and any other type gives
                // SignRefused. Default certificate info, used when no certificate can be read, has
                // type 0.
                if (signAction.SignState == DocSignState.EndStoreSignFalse || signAction.SignState == DocSignState.StoreSignFalse)
                {             
                    switch (certInfo.Type)
                    {
                        case 0:
                        case 1:
                        case 2:
                            newSendStt = RDUtils.GetSendSttForSignState((DocSignState) certInfo.Type);
                            break;
                        case 7:
                            newSendStt = DocSendStt.StampRefused;
                            break;
                        default:
                            newSendStt = DocSendStt.SignRefused;
                            break;
                    }                    
                }

                // Each journal operation is registered with the mail protocol so it is reported
                // with this message.
                mailProto.AddOperation(operId);
            }

            // newSendStt holds the status from the last sign action.
            if (newSendStt.HasValue)
            {
                var lastSignState = signActions[signActions.Count - 1].SignState;
                if (docRoute == RTFDocRoute.Incoming && lastSignState != DocSignState.EndStoreSignFalse && lastSignState != DocSignState.StoreSignFalse)
                {
                    // On incoming documents the final status is the registration status unless
                    // the last sign action was a refusal.
                    newSendStt = ((ss == 2) ? DocSendStt.DLW_Reregged : DocSendStt.InPrc_DLW_Reged);
                }

                reps.SaveDocSTT(cardCode, (int)newSendStt);

                // Int16.MaxValue marks "no next status" and is saved as null below.
                DocSendStt nextStt = (DocSendStt) Int16.MaxValue;
                SignInfo[] signInfo = reps.GetDocSignInfoQueue(cardCode, idOrg, docRoute == RTFDocRoute.Incoming ? RTFDocumentSignersSide.Management : RTFDocumentSignersSide.Derived);
                if (signInfo != null && signInfo.Length > 0)
                {
                    // The next status comes from the queue entry at the updated SIGNNUM. Once all
                    // entries are used, SetApproveMatrix is requested only when the first entry's
                    // SaveNextStt and the global NewSignSetting are both set.
                    if (documentSigningTable[0].SIGNNUM < signInfo.Length)
                    {
                        nextStt = ZvitInterface.RTFDoc.RDUtils.GetSendSttForSignState(signInfo[documentSigningTable[0].SIGNNUM].SignState);
                    }
                    else if (signInfo[0].SaveNextStt && ObjHelper.GetGlobalConfig.NewSignSetting)
                    {
                        nextStt = DocSendStt.SetApproveMatrix; // матрицю вимагати ще раз
                    }
                }

                ObjHelper.GetRTFs.SaveNextSendStt(cardCode, nextStt == (DocSendStt) Int16.MaxValue ? null : (DocSendStt?) nextStt);
                // For outgoing documents with header counter 2, this overwrites the current status
                // already saved above.
                if (nextStt == DocSendStt.SetApproveMatrix && docRoute == RTFDocRoute.Outgoing && ss == 2)
                {
                    reps.SaveDocSTT(cardCode, (int)DocSendStt.Exp_SetSendVariants); // вірний статус для того потоку
                }

                if (nextActionToEmail != null)
                {
                    // Next-signer details are keyed by the pending action's Drfo and use the last
                    // sign action's date in local time, or the current time if it has none.
                    Signer.UpdateNextSignSttDetails(cardCode, idOrg, nextActionToEmail.Drfo, signActions.Last().DoneDate.HasValue? signActions.Last().DoneDate.Value.ToLocalTime() : DateTime.Now);
                }
            }

            // Unrecognized message items and the collected signer certificates are imported with
            // Upload direction for incoming documents and Download otherwise.
            ImportAdditionalItems(cardCode, documentSigningTable[0].FILENAME, rtfs.GetSDocType(cardCode), extSignCerts, idpActions, false, docRoute == RTFDocRoute.Incoming ? DocMoveType.Upload : DocMoveType.Download, -1, true, false);
        }
    }
}
