/*
 * Drives one outgoing primary document through automatic processing. SendRTFDocument makes sure a
 * signing row and a PDF appendix exist, then finds the next step in the own-side signing queue. If
 * that step is to be reached by link, it hands the document to TrySendHref; otherwise it signs in
 * the background and mails the container to the partner. TrySendHref refuses a repeat link send or
 * an action forbidden by settings. Otherwise it sends the signing link to the signers' contacts
 * and, on success, moves the send state and status, marks the row as link-sent and records signer
 * details. Both methods report outcomes in a SendProto, with problems marked Failed rather than
 * thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZvitShared.DocumentEngine;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using static ZvitData.RepDS;
using ZvitShared.Resource;
using DMF.Config;

namespace ZvitShared.Mechanics.AutomaticProcessing
{
    class AutoProcRtfSender
    {
        /// <summary>
        /// Sends a signing or visa link for nextSign's signers and returns the messages. docSign
        /// may be null or empty; it is then treated as sign number 0 with no link sent yet, and is
        /// reloaded after a successful send.
        /// </summary>
        public static SendProto TrySendHref(DOCSIGNDataTable docSign, SignInfo nextSign, Ctx ctx, long cardCode, DocSendStt setDocSendStt = DocSendStt.SEND_HREF_AP)
        {
            var sendProto = new SendProto();
            var RTFs = ObjHelper.GetRTFs;
            var reps = ObjHelper.GetReps;

            int signNum = 0;
            var hrefWasSent = false;

            // Only the first row is read: its SIGNNUM tells whether this is the first signer (0),
            // and a non-null HREFWASSEND means a link has already gone out.
            if (docSign != null && docSign.Count > 0 && docSign[0] != null)
            {
                signNum = docSign[0].SIGNNUM;
                hrefWasSent = !docSign[0].IsHREFWASSENDNull();
            }

            // A repeat send is refused while the earlier link still awaits an answer, and this is
            // reported as a failed item, not thrown.
            if (hrefWasSent)
            {
                sendProto.Add(new SendMessageProtoItem
                {
                    Message = "Документ вже був відправлений за посиланням. Очікується відповідь.",
                    Failed = true
                });

                return sendProto;
            }

            // Visa steps are blocked when the settings set turns off AutoVisa, and every other
            // step when it turns off AutoSign. With no settings item, nothing is blocked here.
            if (nextSign.SettingsItem != null && (!nextSign.SettingsItem.AutoVisa && nextSign.SignState == DocSignState.Visa || !nextSign.SettingsItem.AutoSign && nextSign.SignState != DocSignState.Visa))
            {
                var actionName = nextSign.SignState == DocSignState.Visa ? "Візування" : "Підписання";

                sendProto.Add(new SendMessageProtoItem
                {
                    Message = actionName + " заборонено відповідно до комплекта налаштувань \"" + nextSign.SettingsItem.Name + "\"",
                    Failed = true
                });

                return sendProto;
            }

            var contacts = new List<ZvitInterface.SpecOpWebDocContact>();

            // One contact per signer, in signer order, looked up by the firm's EDRPOU and that
            // signer.
            foreach (var signer in nextSign.Signers)
            {
                var personInfo = DocHref.GetPersonContacts(ctx.FirmEDRPOU, signer);

                contacts.Add(new ZvitInterface.SpecOpWebDocContact
                {
                    EMail = personInfo.email,
                    Phone = personInfo.phone
                });
            }

            DocHrefActions docData;
            string docBase64Data;
            string mailLogId;
            string signThumbprints;

            CertSk cert = new Mailer(ctx).GetMailRcvCertInfo(true, false);

            // docData, docBase64Data, mailLogId and signThumbprints are outputs; of these only
            // docData is used below.
            var hrefProto = DocHrefSender.SendSignHref(ctx.IdUser, ctx.FirmCode, cert, cardCode, ctx.FirmName, contacts, setDocSendStt,
                out docData,
                true,
                out docBase64Data,
                out mailLogId,
                out signThumbprints
            );

            sendProto.AddRange(hrefProto);

            // State changes happen only when no returned item failed. On any failure the messages
            // are returned and the document, its status and its signing row are left as they were.
            if (!hrefProto.Any(p => p.Failed))
            {
                if (signNum == 0) // перший підписант - переводимо документ в готовий до відправки та змінюємо стан
                {
                    var nextDocSendStt = DocSendStt.None;

                    // Maps the step kind to the matching automatic-processing send state. Visa and
                    // any kind not listed fall through to SEND_FOR_SIGNATURE_AP.
                    switch (nextSign.SignState)
                    {
                        case DocSignState.MakeAgree:
                            nextDocSendStt = DocSendStt.SEND_FOR_COORD_AP;
                            break;
                        case DocSignState.Agree:
                            nextDocSendStt = DocSendStt.SEND_FOR_AGREE_AP;
                            break;
                        case DocSignState.View:
                            nextDocSendStt = DocSendStt.SEND_VIEW_N_CONFIRM_AP;
                            break;
                        case DocSignState.FromCust:
                            nextDocSendStt = DocSendStt.SEND_TO_APPROVAL_BY_CONTRACTOR_AP;
                            break;
                        case DocSignState.M2M:
                            nextDocSendStt = DocSendStt.SEND_M2M_RSPNS_AP;
                            break;
                        case DocSignState.Sign:
                            nextDocSendStt = DocSendStt.SEND_FOR_SIGNATURE_AP;
                            break;
                        case DocSignState.FromSubCust:
                            nextDocSendStt = DocSendStt.SEND_TO_APPROVAL_BY_SUB_CUSTOMER_AP;
                            break;
                        default:
                            nextDocSendStt = DocSendStt.SEND_FOR_SIGNATURE_AP;
                            break;
                    }

                    RTFs.SaveNextSendStt(cardCode, nextDocSendStt);

                    // The saved document status depends only on whether the step is a visa: 12 for
                    // a visa, 151 for every other kind.
                    var operstt = nextSign.SignState != DocSignState.Visa ? 151 : 12;
                    reps.SaveDocSTT(cardCode, operstt);
                }

                // A caller may pass no signing rows; they are loaded here so the link-sent flag
                // can still be stored.
                if (docSign == null || docSign.Count == 0)
                {
                    docSign = reps.GetDocumentSigningData(cardCode);
                }

                if (docSign != null && docSign.Count > 0)
                {
                    // Setting HREFWASSEND makes later calls for this document stop at the
                    // already-sent check near the top.
                    docSign[0].HREFWASSEND = "1";
                    reps.SaveDocSignRow(docSign);
                }

                // Only the first Sign or Approve action is used, and only if it is a
                // DocHrefActionSignDrfoMatrix, because its Drfo is what the next-sign details
                // need. Otherwise no details are recorded.
                var signAction = docData?.Actions?.FirstOrDefault(a => a.Action == DocHrefActionType.Sign || a.Action == DocHrefActionType.Approve) as DocHrefActionSignDrfoMatrix;

                if (signAction != null)
                {
                    Signer.UpdateNextSignSttDetails(cardCode, ctx.FirmCode, signAction.Drfo, DateTime.Now);
                }
            }

            return sendProto;
        }
        
        /// <summary>
        /// Signs and sends one primary document and returns the result messages. It can return
        /// early with a failure, return TrySendHref's result, stop after signing without sending,
        /// or send to the partner.
        /// </summary>
        public static SendProto SendRTFDocument(Ctx ctx, PrimaryDocInfo docInfo)
        {
            // Without a recipient EDRPOU nothing is loaded, signed or changed.
            if (String.IsNullOrEmpty(docInfo.Edrpou))
            {
                var proto = new SendProto();
                proto.Add(new SendMessageProtoItem(docInfo.Code)
                {
                    Failed = true,
                    Message = ZvitSharedResource.NoRecipient
                });

                return proto;
            }

            var RTFs = ObjHelper.GetRTFs;
            var reps = ObjHelper.GetReps;

            var appendixRD = DMFEnvironment.GetObject<IAppendixRD>();
            var addrbook = docInfo.GetPartnerInfo();

            var sign = reps.GetDocumentSigningData(docInfo.Code);
            
            if (sign == null || sign.Count == 0 || sign[0].IsSIGNFILENull()) // Перевірка на наявність файла для подпису
            {
                // Exporting produces the signing table used from here on, together with the
                // document XML.
                ZDocExpItem docExpItem = reps.ExportRTFDocument(docInfo.Code, ctx.IdUser);
                sign = docExpItem.DocSignTable;

                DMF.DocEngine.SimpleVisualDocument vdoc = null;
                vdoc = DocumentEngine.Loader.LoadFromXml(docExpItem.DocXmlData, docInfo.CharCode, ctx.FirmCode, docInfo.Code, docInfo.GUID, docInfo.OWNEREDRPOU, ctx.IdUser);
                // Only the loaded document is needed after this point, so the XML is released from
                // the export item.
                docExpItem.DocXmlData = null;

                // The document's TSPOCSP flag is stored as 1 or 0, but the row is written back
                // only when the flag is true.
                sign[0].TSPOCSP = Convert.ToInt32(vdoc.TSPOCSP);
                if (vdoc.TSPOCSP)
                {
                    ObjHelper.GetReps.SaveDocSignRow(sign);
                }

                var file = new RtfAppendixe();
                file.CardCode = docInfo.Code;
                // The appendix keeps the sign file's base name with a .PDF extension; for example,
                // ACT_15.XML becomes ACT_15.PDF.
                file.FileName = Path.GetFileNameWithoutExtension(sign[0].FILENAME) + ".PDF";
                file.CadesUsed = true;
                file.IsPDF = true;
                // For char code 1060 the PDF is built from the stored document opened by code; for
                // other codes it is built from the visual document loaded above.
                if (docInfo.CharCode == "1060")
                {
                    using (var doc = ObjHelper.GetReps.OpenDocument(docInfo.Code))
                    {
                        file.Data = DocumentEngine.Converter.ConvertToPDF(doc);
                    }
                }
                else
                {
                    file.Data = DocumentEngine.Converter.ConvertToPDF(vdoc);
                }

                appendixRD.AddFile(ctx.FirmCode, file);
            }

            var sendProto = new SendProto();

            var errMsg = new StringBuilder();

            var signerChecker = ctx.RTFSignerChecker;

            // Background signer using CAdES. Its errors are collected in errMsg and its signer
            // name checks use ctx.RTFSignerChecker.
            var signerService = new Signer(
                ctx,
                ZFormPartSubSys.Undefined,
                errMsg,
                useCades: true,
                signerChecker);
            signerService.IsBackground = true;

            var forbidRTFSender = false; //заборонений підпис

            // Own-side signing steps in order; externAndAuto is not used here.
            var signQueue = new List<SignInfo>(RTFs.GetSignQueueList(docInfo.Code, ctx.FirmCode, RTFDocumentSignersSide.MySide, out var externAndAuto));

            // SIGNNUM indexes the next step in the queue. A null SIGNNUM or an index past the end
            // gives no next step: for example, SIGNNUM 2 with two queued steps gives null.
            var nextSign = !sign[0].IsSIGNNUMNull() && signQueue.Count > sign[0].SIGNNUM ? signQueue[sign[0].SIGNNUM] : null;

            var nextDocSendStt = nextSign != null && nextSign.SignState == DocSignState.Visa && nextSign.SendEmail
                    ? DocSendStt.SEND_FOR_VISA_HREF_AP
                :
                    DocSendStt.SEND_FOR_SIGN_HREF_AP;

            // A step reached by e-mail link, with automatic processing not turned off for it, ends
            // here with a link send instead of signing.
            if (nextSign != null && nextSign.SendEmail && !nextSign.DisableAutoProc)
            {
                return TrySendHref(sign, nextSign, ctx, docInfo.Code, nextDocSendStt);
            }

            // The document is opened only when a signer check is set up or contacts must be read
            // from its internal data. It is closed in finally, and docClone is still read
            // afterwards.
            if (signerChecker != null || docInfo.HasInternalData)
            {
                ZDocumentImplData docClone;
                try
                {
                    docClone = ObjHelper.GetReps.OpenDocument(docInfo.Code);
                }
                finally
                {
                    ObjHelper.GetReps.CloseDocument(docInfo.Code);
                }

                if (docInfo.HasInternalData)
                {
                    docInfo.DocSendContacts = ZvitInterface.SpecOpWebDocContact.FormContactsFromDocument(docClone.GetDocumentInstance());
                }

                // A failed name check and an exception from the check both forbid sending, and
                // both produce the same message.
                if (signerChecker != null && docClone != null)
                {

                    try
                    {
                        var rightSigner = ZvitInterface.SignerChecker.CheckRTFSignerName(signerChecker, docClone, ctx.IdUser);

                        if (!rightSigner)
                        {
                            forbidRTFSender = true;

                            sendProto.Add(new SendMessageProtoItem(docInfo.Code)
                            {
                                Failed = true,
                                DocName = docInfo.DocName,
                                Message = "Для вказаної відповідальної особи відсутній відповідний за іменем власника сертифікат підписання"
                            });
                        }
                    }
                    catch
                    {
                        forbidRTFSender = true;

                        sendProto.Add(new SendMessageProtoItem(docInfo.Code)
                        {
                            Failed = true,
                            DocName = docInfo.DocName,
                            Message = "Для вказаної відповідальної особи відсутній відповідний за іменем власника сертифікат підписання"
                        });
                    }
                }
            }

            if (forbidRTFSender) // заборона відправки
            {
                return sendProto;
            }

            bool stopActions;

            // SideSign 2 skips own signing; the same value later selects the confirmation state
            // for a received document.
            if (docInfo.SideSign != 2)
            {
                bool rezult = signerService.MakeAllSigns(sign,
                    SubSystems.BackgroundSignSubSystems,
                    RTFDocumentSignersSide.MySide,
                    true,
                    out stopActions);

                // When signing fails with stopActions set, the row is reloaded and a link is tried
                // for the step that is now current.
                if (!rezult)
                {
                    if (stopActions)
                    {
                        // Reloaded because signing may have moved SIGNNUM. The queue read before
                        // signing is reused to find the step now due.
                        sign = reps.GetDocumentSigningData(docInfo.Code);
                        nextSign = !sign[0].IsSIGNNUMNull() && signQueue.Count > sign[0].SIGNNUM ? signQueue[sign[0].SIGNNUM] : null;
                        if (nextSign != null)
                        {
                            nextDocSendStt = nextSign.SignState == DocSignState.Visa
                                ? DocSendStt.SEND_FOR_VISA_HREF_AP
                                : DocSendStt.SEND_FOR_SIGN_HREF_AP;

                            return TrySendHref(sign, nextSign, ctx, docInfo.Code, nextDocSendStt);
                        }
                    }

                    // Otherwise the document goes on the rejected list. Then either the signing
                    // row is deleted and the send state reset (row state 12), or the row's state
                    // is copied to the document.
                    RTFs.AddRejectedDoc(docInfo.Code, ctx.FirmCode, 2, 21, true);

                    if (sign[0].STATE == 12)
                    {
                        reps.DeleteDocSign((long)sign[0].CODE, docInfo.Code);
                        RTFs.SaveNextSendStt(docInfo.Code);
                    }
                    else
                    {
                        reps.SaveDocSTT(docInfo.Code, (int)sign[0].STATE);
                    }

                    // Signer messages are passed on so the caller sees why signing failed.
                    if (signerService.SendProto?.Count > 0)
                    {
                        sendProto.AddRange(signerService.SendProto);
                    }

                    // Sending is now off, but the row-saving block below still runs before the
                    // method returns.
                    forbidRTFSender = true;
                }
            }

            // A signing row with a negative CODE is saved here, along with the first done signer's
            // name when one exists and the row state as the document status.
            if (sign[0].CODE < 0)
            {
                reps.SaveDocSignRow(sign);

                if (signerService.DoneSignList.Count > 0 && signerService.DoneSignList[0].GetSignerName() != null)
                {
                    reps.SaveDocSigner(docInfo.Code, signerService.DoneSignList[0].GetSignerName());
                }

                reps.SaveDocSTT(docInfo.Code, (int)sign[0].STATE);
            }

            if (forbidRTFSender)
            {
                return sendProto;
            }

            var mailer = new Mailer(ctx);
            //відправка нашим парнерам
            // формування пакета відправки
            var docManager = new RtfDocManagerShared(ctx);
            byte[] unZipSignFile;

            // The sign file may be LZMA-packed; if unpacking fails, the stored bytes are used as
            // they are.
            if (!ZipPacker.UnpackXmlLZMA(sign[0].SIGNFILE, out unZipSignFile))
            {
                unZipSignFile = sign[0].SIGNFILE;
            }

            // CurrentPosition -1 leaves the container single-sided; any position 0 or higher makes
            // it multisided.
            docInfo.Multisided = docInfo.CurrentPosition > -1;

            var zipRtfContainer = docManager.CreateEDIContainerWithDocument(docInfo, false, unZipSignFile);

            // Journal entries and the success message are added only on SendOk. Any other result
            // returns without an item for this send.
            if (mailer.SendDocPartner(sign, zipRtfContainer, addrbook, docInfo) == Mailer.SendResult.SendOk)
            {
                //Створюємо запис у Журналі операцій
                var sb = new StringBuilder();

                // Link text is written only when the document has a URL and at least one contact.
                // With OnlyHref it says the document went as a link; otherwise it says a link was
                // sent in addition.
                if (!string.IsNullOrEmpty(docInfo.DocUrl) && docInfo.DocSendContacts != null && docInfo.DocSendContacts.Count > 0)
                {
                    if (docInfo.OnlyHref)
                    {
                        sb.AppendLine("Документ відправлено у вигляді посилання: " + docInfo.DocUrl);
                    }
                    else
                    {
                        sb.AppendLine("Додатково відправлено посилання на документ: " + docInfo.DocUrl);
                    }
                    sb.AppendLine("на наступні контактні адреси контрагента:");
                    foreach (var con in docInfo.DocSendContacts)
                    {
                        sb.AppendLine(con.EMail);
                    }
                }

                var opSttCode = docInfo.SideSign == 2                      // Відправлено вхідний документ стороні
                    ? DocSendStt.SEND_RECEIVED_CONFIRM_AP                  // "Відправлення підтвердження по 'СФ Отриманий'"
                    : docInfo.OnlyHref
                        ? DocSendStt.SEND_FOR_SIGNATURE_MULTI_AP           // "Відправлено на підписання багаторазово"
                        : DocSendStt.Sent;                                 // "Відправлено"

                var jrnRecord = reps.AddCardJournalOperWithSendStt(docInfo.Code, sign[0].FILENAME, OperFileType.Rtf, opSttCode, sb.ToString(),
                         null, null, (int?)ZvitInterface.OperDir.Outcome, addrbook.EDRPOU, null, ctx.UserLogin, ExchangeMsgWay.EDI);

                // A full send that also carried a link gets a second journal entry with the
                // add-link state and the same text.
                if (!docInfo.OnlyHref && !string.IsNullOrEmpty(sb.ToString()))
                {
                    ObjHelper.GetReps.AddCardJournalOperWithSendStt(docInfo.Code, sign[0].FILENAME, OperFileType.Rtf, DocSendStt.SEND_ADD_LINK_AP, sb.ToString(),
                            null, null, (int?)ZvitInterface.OperDir.Outcome, addrbook.EDRPOU, null, ctx.UserLogin, ExchangeMsgWay.EDI);
                }

                // Department and EDRPOU are attached to the main journal record only when a
                // department is set.
                if (!string.IsNullOrEmpty(docInfo.Dept))
                {
                    ObjHelper.GetReps.UpdateCardJrnOperPartnerData(jrnRecord, docInfo.Dept, docInfo.Edrpou);
                }

                sendProto.Add(new SendMessageProtoItem(docInfo.Code)
                {
                    MsgWay = ExchangeMsgWay.EDI,
                    Message = ZvitSharedResource.SentPartnerSucc
                });
            }

            return sendProto;
        }
    }
}
