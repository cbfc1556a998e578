/*
 * Imports one incoming invoice XML document received by mail or through a DPA query and records
 * what happened to it. The XML is loaded and screened first: a Ticket root, a missing KVT node or
 * a DECLAR document without a body or with posting data stops the import early. A NaklPacketData
 * is then filled with partner and own-firm codes and optional invoice and contract fields, and the
 * document goes to _RepsIntf.ImportXMLDoc. The resulting ZDocImpItem drives the rest. Duplicates,
 * replacements and save errors are sorted out, and covering forms get journal entries, sender and
 * signature records, replies and partner updates. Other forms get a single journal entry, and
 * EndProcess runs with a temporary _ProtData holding only this operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

using DMF.Config;
using DMF.Document;

using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitData;

using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.MessageParsing;
using ZvitShared.Resource;

namespace ZvitShared.MailFiltering.Filters
{
public partial class NaklMailFilter : IMailProcessor
{
        /// <summary>
        /// Return codes: 0 for a Ticket, a handled save error or a pending duplicate, and also
        /// after a full import; -2 when a batch document lacks KVT; -1 (the initial result) for the
        /// other rejects. If an exception is caught, the method returns whatever result held at
        /// that moment. doc_imp_item stays null unless the import call is reached.
        /// </summary>
        private long ImportNalNakl(MailHeader header, byte[] body, byte[] docBody, List<OpSigner> signers, IMailAnswTransport mailAnswTransport, string fName, ExchangeMsgWay exchangeMsgWay, out ZDocImpItem doc_imp_item, bool importSingleDoc,
            bool isReplaced, NaklProcMsg procMsg, bool docPrintFlag, string docOutId, string grpId, bool docFromDpaQry, IMailReceivePrt prt, NativeFields fields, NaklCheckDuplicateOptions checkDuplicates, string form, NaklPacketData packet, DocMoveType moveType)
        {
            // Default certificate structure; it is filled by UCL_Cert_GetStructB only when a
            // signer certificate was extracted from a DPA query body.
            var tmpBuffVar = (ZvitInterface.UniCrypt.UACertInfo)default;
            // Filled by UCL_Cert_GetExtStructB from the transport's encipher certificate during
            // the partner check near the end.
            UAExtCertInfo extCertInfo = new UAExtCertInfo();
            
            byte[] tempBuffer;
            // Receives the output of each unwrapping step in the DPA body loop; it becomes the
            // next input only when that step succeeds.
            byte[] unwrappedBuffer = null;
            ZvitInterface.IGlobalConfig globalConfig = ZvitInterface.ObjHelper.GetGlobalConfig;
            // Starts at -1, so every early "return result" before a journal operation is written
            // reports -1.
            long result = -1;
            doc_imp_item = null;
            // True for EMail header documents or e-mail delivery; it blocks creation and sending
            // of the MEDOC KVT receipt further down.
            bool D2Type = header.HdrKvtDocType == MailHeader.KvtDocType.EMail || exchangeMsgWay == ExchangeMsgWay.Email;
            // Set only when the import reports Replaced; it then suppresses the buyer tax code
            // check, in-process registration and the partner data refresh.
            var isSended = false;

            // Nullable document version time from the header, read before the import; it is stored
            // after the import only when present.
            var docHeaderDatetime = header.SdoDocVer;

            // Any exception in the whole flow is logged below and not rethrown, so callers see
            // only the return code.
            try
            {
                //1.Прочитать накладную
                var docXML = XmlUtils.Load(docBody);

                //чтение накладных на отправленные билеты
                if (docXML.DocumentElement.Name == "Ticket")
                {
                    // Ticket documents are not imported here; 0 tells the caller the message was
                    // handled.
                    return 0;
                }

                // When documents arrive as part of a batch, each one must carry a non-empty
                // //NAKL/KVT node. Its absence returns -2, a code distinct from the other
                // failures.
                if (!importSingleDoc)
                {
                    var kvtNode = docXML.SelectSingleNode("//NAKL/KVT");

                    if (kvtNode == null || string.IsNullOrEmpty(kvtNode.InnerText))
                    {
                        return -2;
                    }
                }
                //2.Проверить схему накладной
                if (docXML.SelectSingleNode("//DECLAR/DECLARHEAD") != null)
                {
                    // A DECLARHEAD without a DECLARBODY cannot be imported and returns -1.
                    if (docXML.SelectSingleNode("//DECLAR/DECLARBODY") == null)
                    {
                        return result;
                    }

                    // Documents that carry both POSTING_TYPE and POSTING_ID in the head are not
                    // imported by this method and return -1.
                    if (docXML.SelectSingleNode("//DECLAR/DECLARHEAD/POSTING_TYPE") != null
                        && docXML.SelectSingleNode("//DECLAR/DECLARHEAD/POSTING_ID") != null)
                    {
                        return result;
                    }

                    // Looks up the current firm; row 0 of GetOrgInfo is used as its record. An
                    // empty result throws, and the outer catch handles that.
                    var org = DMFEnvironment.GetObject<IOrg>();
                    OrgDS.ORGRow firm_info = null;

                    firm_info = org.GetOrgInfo(_Ctx.FirmCode, null)[0];

                    byte[] incomeSignCertificate = null;

                    // When the caller did not pass a packet, a new one is built from the header's
                    // GovFileName and the transport's signing certificates, with an empty KvtData
                    // list.
                    if (packet == null)
                    {
                        packet = new NaklPacketData
                        {
                            GovFileName = header.GetValue(MailHeader.HeaderKeys.GovFileName),
                            SignCertList = mailAnswTransport.SignCertList,
                            KvtData = new List<NaklKvtData>()
                        };
                    }

                    // ProvidedFields is always replaced with a new list, so any fields a
                    // caller-supplied packet held are dropped before the import.
                    packet.ProvidedFields = new List<NaklField>();

                    // For documents from a DPA query, the body is peeled layer by layer so the
                    // signer certificate can supply the partner code.
                    if (docFromDpaQry)
                    {
                        tempBuffer = body;
                        var cntSig = false;
                        // Each pass identifies the outer layer and strips it: packet block,
                        // compressed, timestamp or signature. The loop stops when a step fails, an
                        // unknown layer is found or the type is CM_BT_ERROR. For example, packet
                        // block → compressed → sign wrapped → plain XML ends in the default
                        // branch.
                        var t = UniCryptWrapper.Buffer_GetType(tempBuffer);

                        while (!cntSig && t != USCBuffType.CM_BT_ERROR)
                        {
                            switch (t)
                            {
                                case USCBuffType.CM_BT_PACKET_BLOCK:
                                    // ParseBlock reports success as true, so cntSig is its
                                    // negation. On success the inner block becomes the next
                                    // buffer.
                                    cntSig = !new MailHeader().ParseBlock(tempBuffer, out unwrappedBuffer);
                                    if (!cntSig)
                                    {
                                        tempBuffer = unwrappedBuffer;
                                    }
                                    break;
                                case USCBuffType.CM_BT_COMPRESSED:
                                    // UnpackBlock and Timestamp_RemoveP signal success with 0; any
                                    // other value ends the loop.
                                    cntSig = Mailer.UnpackBlock(tempBuffer, out unwrappedBuffer) != 0;
                                    if (!cntSig)
                                    {
                                        tempBuffer = unwrappedBuffer;
                                    }
                                    break;
                                case USCBuffType.CM_BT_TIMESTAMP_WRAPPED:
                                    cntSig = UniCryptWrapper.Timestamp_RemoveP(tempBuffer, out unwrappedBuffer) != 0;
                                    if (!cntSig)
                                    {
                                        tempBuffer = unwrappedBuffer;
                                    }
                                    break;

                                case USCBuffType.CM_BT_SIGN_WRAPPED:
                                    // A successful check leaves the signer certificate in
                                    // incomeSignCertificate. A failed check clears it, so no
                                    // partner code is taken from an invalid signature. With
                                    // several signature layers, the certificate from the last
                                    // check remains.
                                    cntSig = UniCryptWrapper.SignCheckValid(tempBuffer, ref unwrappedBuffer, ref incomeSignCertificate) != 0;
                                    if (cntSig)
                                    {
                                        incomeSignCertificate = null;
                                    }
                                    else
                                    {
                                        tempBuffer = unwrappedBuffer;
                                    }
                                    break;

                                default:
                                    cntSig = true;
                                    break;
                            }

                            // The type is re-read only after a successful step; once cntSig is
                            // true the current buffer is left as it is.
                            if (!cntSig)
                            {
                                t = UniCryptWrapper.Buffer_GetType(tempBuffer);
                            }
                        }

                        // UCL_Cert_GetStructB returns 0 on success. The signer's EDRPOU is used,
                        // or its DRFO when the EDRPOU is empty, as the partner-side FIRM_EDRPOU.
                        if (incomeSignCertificate != null && UniCryptWrapper.UCL_Cert_GetStructB(incomeSignCertificate, ref tmpBuffVar) == 0)
                        {
                            packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmDept, "FIRM_EDRPOU", string.IsNullOrEmpty(tmpBuffVar.EDRPOU) ? tmpBuffVar.DRFO : tmpBuffVar.EDRPOU));
                        }

                        // Own-firm codes go under NaklMoveType.FirmEdrpou and partner codes under
                        // FirmDept. A DBNull column becomes an empty string, and other values are
                        // trimmed.
                        packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmEdrpou, "FIRM_EDRPOU", firm_info["EDRPOU"] == DBNull.Value ? string.Empty : firm_info["EDRPOU"].ToString().Trim()));
                        packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmEdrpou, "FIRM_DEPT", firm_info["DEPT"] == DBNull.Value ? string.Empty : firm_info["DEPT"].ToString().Trim()));
                        // In the DPA path the partner-side department is always provided as null.
                        packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmDept, "FIRM_DEPT", null));
                    }
                    else
                    {
                        // The Sender header is taken as the partner code. Values shorter than 8
                        // characters, for example "123", are replaced by the SenderEdrpou header.
                        var partnerEdrpou = header.GetValue(MailHeader.HeaderKeys.Sender);
                        if (partnerEdrpou.Length < 8)
                        {
                            partnerEdrpou = header.GetValue(MailHeader.HeaderKeys.SenderEdrpou);
                        }
                        packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmDept, "FIRM_EDRPOU", partnerEdrpou));
                        packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmEdrpou, "FIRM_EDRPOU", firm_info["EDRPOU"] == DBNull.Value ? string.Empty : firm_info["EDRPOU"].ToString().Trim()));

                        var partnerEdrpouDept = header.GetValue(MailHeader.HeaderKeys.SenderDept);
                        // SenderDept falls back to the Dept header, and the partner department is
                        // added only if one of them is non-empty.
                        if (string.IsNullOrEmpty(partnerEdrpouDept))
                        {
                            partnerEdrpouDept = header.GetValue(MailHeader.HeaderKeys.Dept);
                        }
                        if (!string.IsNullOrEmpty(partnerEdrpouDept))
                        {
                            packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmDept, "FIRM_DEPT", partnerEdrpouDept));
                        }

                        // The firm's own department is added only when the DEPT column holds a
                        // non-blank value.
                        var firmDept = firm_info["DEPT"] == DBNull.Value ? string.Empty : firm_info["DEPT"].ToString().Trim();
                        if (!string.IsNullOrEmpty(firmDept))
                        {
                            packet.ProvidedFields.Add(new NaklField(null, NaklMoveType.FirmEdrpou, "FIRM_DEPT", firmDept));
                        }
                    }

                    // Inside this branch docPrintFlag is true, so GETDOCPRINT is always 1, paired
                    // with the outgoing document id.
                    if (docPrintFlag)
                    {
                        packet.ProvidedFields.Add(new NaklField(null, null, "GETDOCPRINT", docPrintFlag ? 1 : 0));
                        packet.ProvidedFields.Add(new NaklField(null, null, "DOC_OUTID", docOutId));
                    }

                    // The invoice number is provided twice, under N22 with the first argument true
                    // and under N24 with it false. The date follows the same pattern under N23 and
                    // N25, but only when it has a value.
                    if (fields != null)
                    {
                        packet.ProvidedFields.Add(new NaklField(true, null, "N22", fields.InvoiceNum));
                        packet.ProvidedFields.Add(new NaklField(false, null, "N24", fields.InvoiceNum));
                    }

                    if (fields != null && fields.InvoiceDate.HasValue)
                    {
                        packet.ProvidedFields.Add(new NaklField(true, null, "N23", fields.InvoiceDate.Value));
                        packet.ProvidedFields.Add(new NaklField(false, null, "N25", fields.InvoiceDate.Value));
                    }

                    // Contract name, number and date are each added only when present; empty
                    // strings and null dates are skipped.
                    if (fields != null && !string.IsNullOrEmpty(fields.DogName))
                    {
                        packet.ProvidedFields.Add(new NaklField(null, null, "N8", fields.DogName));
                    }

                    if (fields != null && !string.IsNullOrEmpty(fields.DogNum))
                    {
                        packet.ProvidedFields.Add(new NaklField(null, null, "N81", fields.DogNum));
                    }

                    if (fields != null && fields.DogDate.HasValue)
                    {
                        packet.ProvidedFields.Add(new NaklField(null, null, "N82", fields.DogDate.Value));
                    }


                    // CHECKCONTR is provided only when the header value parses as an integer;
                    // otherwise the field is omitted.
                    var checkContragent = header.GetValue(MailHeader.HeaderKeys.CheckContragent);
                    if (!string.IsNullOrEmpty(checkContragent) && int.TryParse(checkContragent, out var value))
                    {
                        packet.ProvidedFields.Add(new NaklField(null, null, "CHECKCONTR", value));
                    }

                    // Flags is set to DocFromEmail on every path, including DPA query documents,
                    // and overwrites any value a caller-supplied packet had.
                    packet.Flags = DocFlags.DocFromEmail;


                    var govFileName = header.GetValue(MailHeader.HeaderKeys.GovFileName);
                    // Without a GovFileName header, a file name exactly 47 characters long is used
                    // as the government file name. Otherwise the import call below falls back to
                    // fName.
                    if (string.IsNullOrEmpty(govFileName) && fName.Length == 47)
                    {
                        govFileName = fName;
                    }

                    // The import always runs with DocMoveType.Main, whatever moveType was passed.
                    // The moveType parameter only affects the steps after the import.
                    doc_imp_item = (ZDocImpItem)_RepsIntf.ImportXMLDoc(string.IsNullOrEmpty(govFileName) ? fName : govFileName, docBody, _Ctx.FirmCode,
                        false, true, null, _Ctx.IdUser, DocMoveType.Main, false, false, 0, false, false, false, grpId, checkDuplicates, false, null, false, packet, docFromDpaQry: docFromDpaQry);

                    // A null import result means nothing was stored; -1 is returned.
                    if (doc_imp_item == null)
                    {
                        return result;
                    }
                                        
                    // Invoice forms have their card code added to NaklMailHelper.recievedNaklList,
                    // including duplicates and failed saves with a card code of 0 or less.
                    if (NaklFunction.IsNaklForm(doc_imp_item.pImpFilesFormCharCode))
                    {
                        NaklMailHelper.recievedNaklList.Add(doc_imp_item.pImpFilesCardCode);
                    }

                    // dpaRes marks a duplicate whose stored copy finished DPA processing or sits
                    // in the archive; dpaZat marks a duplicate whose stored copy was cancelled
                    // there. Either flag skips journaling and in-process registration and leads to
                    // an informational reply.
                    var dpaRes = false;
                    var dpaZat = false;
                    if (doc_imp_item.pImpFilesCancelled == DocImpCancelled.Dublicate)
                    {
                        // Duplicates arriving through a DPA query are dropped with -1, and no
                        // reply is sent.
                        if (docFromDpaQry)
                        {
                            //не отправляем KVT на дубликатах договоров из ДПА
                            return -1;
                        }

                        // Duplicates with a card code of 0 or less and no archived copy set
                        // neither flag and continue to the card-code check below.
                        if (doc_imp_item.pImpFilesCardCode > 0 || doc_imp_item.pImpFileArchivedDuplicate)
                        {
                            var sendSttDpa = _NaklIntf.GetNaklSendDPAStatus(doc_imp_item.pImpFilesCardCode, doc_imp_item.pImpFilesIdForm);
                            if (sendSttDpa == NaklStatus.DpaCompleted || doc_imp_item.pImpFileArchivedDuplicate)
                            {
                                dpaRes = true;
                            }
                            else if (sendSttDpa == NaklStatus.DpaCancelled || sendSttDpa == NaklStatus.DpaPeriodCancel)
                            {
                                dpaZat = true;
                            }
                            else
                            {
                                // A duplicate whose stored copy is in any other DPA state is
                                // treated as already handled and returns 0.
                                return 0;
                            }
                        }
                    }
                    else if (doc_imp_item.pImpFilesCancelled == DocImpCancelled.Replaced)
                    {
                        // A replaced document is marked as sent and then relabelled as a
                        // duplicate, so later status checks see Dublicate.
                        isSended = true;
                        doc_imp_item.pImpFilesCancelled = DocImpCancelled.Dublicate;
                    }


                    // With no stored card and no Cancelled status, the import failed. Save errors
                    // are reported in the protocol with 0; with no error list, -1 is returned.
                    if (doc_imp_item.pImpFilesCardCode <= 0 && doc_imp_item.pImpFilesCancelled != DocImpCancelled.Cancelled)
                    {
                        if (doc_imp_item.pImpFilesIsError == 1 && doc_imp_item.ErrorList != null && doc_imp_item.ErrorList.Count > 0)
                        {
                            // Access-denied errors return -1 without writing anything to the
                            // protocol.
                            if (doc_imp_item.pImpFilesIsErrorAccessDenied)
                            {
                                return -1;
                            }

                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Помилка в процесі збереження документа");
                            sb.AppendLine(string.Concat("Ім'я файла: ", header.GetValue(MailHeader.HeaderKeys.Name)));
                            sb.AppendLine("Текст помилки:");
                            sb.AppendLine();

                            foreach (string item in doc_imp_item.ErrorList)
                            {
                                sb.AppendLine(item);
                            }

                            prt.AddText("Отримано документ", sb.ToString());

                            return 0;
                        }

                        return result;
                    }


                    // Covering forms go through the full journal, reply and partner flow; every
                    // other form only gets one journal entry in the else branch.
                    if (NaklFunction.IsCoveringForm(doc_imp_item.pImpFilesIdForm))
                    {
                        string sellerTaxCode;
                        string buyerTaxCode;

                        string rejectMessage = string.Empty;

                        // The card's send status is read before any journal entry is added here;
                        // the value 16 later selects the rejection path.
                        var cardOperSend = _RepsIntf.GetDocSendStt(doc_imp_item.pImpFilesCardCode);
                        // The seller tax code feeds the partner update and the buyer tax code
                        // feeds the tax code check.
                        GetBuyerAndSellerIPN(docBody, out sellerTaxCode, out buyerTaxCode);

                        var firmInfo = ((DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IOrg))) as ZvitInterface.IOrg).GetOrgByCode(_Ctx.FirmCode);

                        // The parse results are ignored. A missing or malformed value leaves
                        // DateTime.MinValue, which the later comparisons treat as absent. The
                        // expected format is 14 digits, yyyyMMddHHmmss.
                        _ = DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.Created), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime oCreated);
                        _ = DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.DocDate), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime oDocDate);

                        // For D2 forms with a parsed document date, that date is recorded on the
                        // card through SetNaklAdd2RcpDate.
                        if (NaklFunction.IsD2Form(doc_imp_item.pImpFilesFormCharCode) && oDocDate.Date > DateTime.MinValue)
                        {
                            ((ZvitInterface.INakl)DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.INakl))).SetNaklAdd2RcpDate(doc_imp_item.pImpFilesCardCode, oDocDate.Date, true);
                        }

                        // The journal remark is built as pipe-separated key=value parts: SndDate
                        // in dd.MM.yyyy HH:mm, then RcvText and Msg. When the creation date is
                        // missing, the remark starts with "|".
                        StringBuilder SB = new StringBuilder();
                        if (oCreated > DateTime.MinValue)
                        {
                            SB.Append("SndDate=");
                            SB.Append(oCreated.ToString("dd.MM.yyyy HH:mm"));
                        }

                        if (isReplaced)
                        {
                            SB.Append("|RcvText=");
                            SB.Append(ZvitSharedResource.DocHasReplaced);
                        }

                        if (procMsg != null)
                        {
                            SB.Append("|Msg=");
                            SB.Append(procMsg.Message);
                        }

                        // Journaling applies only to non-duplicate imports; DPA-handled duplicates
                        // take one of the two branches below.
                        if (!dpaRes && !dpaZat)
                        {
                            // When the body is not already a packet block, the header block is
                            // placed in front of it, so the journal keeps header and body
                            // together.
                            var typeBytes = UniCryptWrapper.Buffer_GetType(body);

                            byte[] docJrnSigs = body;
                            if (typeBytes != USCBuffType.CM_BT_PACKET_BLOCK && header != null)
                            {
                                byte[] headerBuffer = header.GetBlock();
                                docJrnSigs = new byte[body.Length + headerBuffer.Length];
                                Array.Copy(headerBuffer, docJrnSigs, headerBuffer.Length);
                                Array.Copy(body, 0, docJrnSigs, headerBuffer.Length, body.Length);
                            }

                            // result becomes the new journal operation code. It is recorded as
                            // Sent for FormPacket moves and Received otherwise.
                            result = _RepsIntf.AddCardJournalOper(doc_imp_item.pImpFilesCardCode                                                                  //PParamOperCode
                                , header.GetValue(MailHeader.HeaderKeys.Name).ToUpper()                                         //PParamOperFileName
                                , OperFileType.Xml																			// PParamOperFileType
                                , moveType == DocMoveType.FormPacket ? DocSendStt.Sent : DocSendStt.Received                //PParamOperSendStt
                                , SB.ToString()																				  // PParamOperRemark
                                , docJrnSigs																							  // PParamOperNotes
                                , null																										// PParamOperReason
                                , (int)CardDirect.CD_Inbound																	// PParamOperType
                                , header.GetValue(MailHeader.HeaderKeys.Sender)												  // PParamOperDispName
                                , null																										// PParamOperDocNum
                                , this._Ctx.UserLogin
                                , exchangeMsgWay		// спосіб доставки
                            );


                            // Only Main moves that did not come from a DPA query get the
                            // DccTemporary send status.
                            if (!docFromDpaQry && moveType == DocMoveType.Main)
                            {
                                ObjHelper.GetNakl.SetNaklSendStatus(doc_imp_item.pImpFilesCardCode, null, NaklStatus.DccTemporary);
                            }

                            // Sender type precedence: DPA query first, then an EMail header type,
                            // then a card routed as Letter. In any other case the sender is left
                            // unchanged.
                            if (docFromDpaQry)
                            {
                                _NaklIntf.SetNaklSender(doc_imp_item.pImpFilesCardCode, doc_imp_item.pImpFilesIdForm, MailAddrType.DpaQry);
                            }
                            else if (header.HdrKvtDocType == MailHeader.KvtDocType.EMail)
                            {
                                _NaklIntf.SetNaklSender(doc_imp_item.pImpFilesCardCode, doc_imp_item.pImpFilesIdForm, MailAddrType.DptRcvMedoc);
                            }
                            else if (ObjHelper.GetRTFs.GetDocRoute(doc_imp_item.pImpFilesCardCode) == ZvitInterface.RTFDoc.RTFDocRoute.Letter)
                            {
                                _NaklIntf.SetNaklSender(doc_imp_item.pImpFilesCardCode, doc_imp_item.pImpFilesIdForm, MailAddrType.Edi);
                            }

                            string docVersion = header.GetValue(MailHeader.HeaderKeys.DocVersion);

                            // The document version is stored only when the header carries one.
                            // Convert.ToInt64 throws on a non-numeric value, and the outer catch
                            // then ends the import.
                            if (!string.IsNullOrEmpty(docVersion))
                            {
                                _RepsIntf.SetDocVer(doc_imp_item.pImpFilesCardCode, Convert.ToInt64(docVersion));
                            }

                            _RepsIntf.SaveDocKvtStt(doc_imp_item.pImpFilesCardCode);
                        }
                        else if (!string.IsNullOrEmpty(header.GetValue(MailHeader.HeaderKeys.DPA_STATUS)) || !string.IsNullOrEmpty(header.GetValue(MailHeader.HeaderKeys.DPA_REGNUM)))
                        {
                            var res = _RepsIntf.GetMinCardJournal(doc_imp_item.pImpFilesCardCode);

                            if (res != null && res.Count > 0)
                            {
                                var dr = res.Select(string.Format("OPERTYPE={0}", (int)CardOperType.Send_D));
                                if (dr.Length > 0)
                                {
                                    result = Convert.ToInt64(dr[0]["CODE"]);
                                }
                            }
                        }
                        else
                        {
                            // A DPA-handled duplicate without DPA headers ends with result 0.
                            result = 0;
                        }

                        //Получаем по какому подразделению проходит получения

                        string receiver = String.Empty;

                        // The department is read only when the header has an SND_DEPT key.
                        // FormPacket moves use the sender's department and other moves the
                        // recipient's.
                        if (header.ContainsKey("SND_DEPT"))
                        {
                            receiver = header.GetValue(moveType == DocMoveType.FormPacket ? MailHeader.HeaderKeys.SenderDept : MailHeader.HeaderKeys.RecipientDept);
                        }

                        // For FormPacket moves with no department found, the DEPT header is used
                        // as a fallback.
                        if (moveType == DocMoveType.FormPacket && String.IsNullOrEmpty(receiver) && header.ContainsKey("DEPT"))
                        {
                            receiver = header.GetValue(MailHeader.HeaderKeys.Dept);
                        }

                        // Partner code and department are attached to the journal operation in
                        // result. DPA documents and DPA-handled duplicates skip this step.
                        if (!docFromDpaQry && !dpaRes && !dpaZat)
                        {
                            // For FormPacket moves the partner is the sender, falling back to
                            // SenderEdrpou when Sender is empty; for other moves it is the
                            // recipient.
                            string recipientEdrpou = header.GetValue(moveType == DocMoveType.FormPacket ? MailHeader.HeaderKeys.Sender : MailHeader.HeaderKeys.Recipient);
                            if (moveType == DocMoveType.FormPacket && String.IsNullOrEmpty(recipientEdrpou))
                            {
                                recipientEdrpou = header.GetValue(MailHeader.HeaderKeys.SenderEdrpou);
                            }

                            _RepsIntf.UpdateCardJrnOperPartnerData(result, receiver, recipientEdrpou);

                            //sign
                            if (_Ctx.NewSdoXchg && moveType == DocMoveType.Main)
                            {
                                ZvitData.RepDS.DOCSIGNDataTable tmpTbl = new ZvitData.RepDS.DOCSIGNDataTable();
                                ZvitData.RepDS.DOCSIGNRow row = tmpTbl.NewDOCSIGNRow();

                                row.CODE = -1;
                                row.CARDCODE = doc_imp_item.pImpFilesCardCode;
                                row.SIGNNUM = 0;
                                row.FILENAME = header.GetValue(MailHeader.HeaderKeys.Name).ToUpper();
                                row.SIGNFILE = body;
                                row.SIGNTYPE = (int)DocSignType.Sign;
                                row.GOVFILENM = header.GetValue(MailHeader.HeaderKeys.GovFileName);
                                row.FILETYPE = (int)RepDS.DOCSIGNRow.FileType.Xml;
                                row.TSPOCSP = (int)RepDS.DOCSIGNRow.TimeServerType.ProxySign;

                                // Without signers the state is Imported. Otherwise the loop runs
                                // over min(settings count, signers count) entries and keeps the
                                // state of the last one. For example, 3 settings and 2 signers use
                                // frmsInfo[1]; no settings leaves STATE unassigned.
                                if (signers == null || signers.Count == 0)
                                {
                                    row.STATE = (decimal)DocSendStt.Imported;
                                }
                                else
                                {
                                    var frmsInfo = ObjHelper.SignSettings.GetSignInfoList(_Ctx.FirmCode, SignSettHelper.GetFormPartByFormCode(doc_imp_item.pImpFilesIdForm));

                                    for (int i = 0; i < frmsInfo.Length && i < signers.Count; i++)
                                    {
                                        row.STATE = (decimal)ZvitInterface.RTFDoc.RDUtils.GetSendSttForSignState(frmsInfo[i].SignState);
                                    }
                                }

                                tmpTbl.AddDOCSIGNRow(row);

                                _RepsIntf.SaveDocSignRow(tmpTbl);

                                if (signers != null && signers.Count > 0)
                                {
                                    // Of the signers, the one matched to the firm's EDRPOU is
                                    // saved as the document signer.
                                    OpSigner opSigner = SignHelper.GetDocSignerCert(signers, _Ctx.FirmEDRPOU);
                                    if (opSigner != null)
                                    {
                                        _RepsIntf.SaveDocSigner(row.CARDCODE, opSigner.Name, false);
                                    }
                                }
                            }
                        }

                        // DPA registration info is stored only when the header has a DPA status
                        // and an approval date in yyyyMMddHHmmss format.
                        if (docFromDpaQry)
                        {
                            DateTime? approvalDate;
                            if (DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.ApprovaDate), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime approvaDateTime))
                            {
                                approvalDate = approvaDateTime;
                            }
                            else
                            {
                                approvalDate = null;
                            }

                            var dpaStatusString = header.GetValue(MailHeader.HeaderKeys.DPA_STATUS);
                            if (!string.IsNullOrEmpty(dpaStatusString) && approvalDate != null && !dpaRes && !dpaZat)
                            {
                                _NaklIntf.SetDPARegInfo(doc_imp_item.pImpFilesFormCharCode, doc_imp_item.pImpFilesCardCode, approvalDate.Value, dpaStatusString);
                            }
                        }


                        // changeField means a reply must be sent through SendRPL; isDpaSended is
                        // passed along with it.
                        var changeField = false;
                        var isDpaSended = false;

                        // In modern view, FormPacket documents are flagged unread with a notice
                        // built from the subject text plus the sender name, unless mail is
                        // processed automatically or this is a DPA-handled duplicate.
                        if (moveType == DocMoveType.FormPacket && globalConfig.ModernView)
                        {
                            StringBuilder sb = new StringBuilder();
                            var subject = header.GetValue(MailHeader.HeaderKeys.SUBJECT, string.Empty);

                            if (string.IsNullOrEmpty(subject))
                            {
                                subject = ZvitSharedResource.RcvDocTxtRplc;
                            }

                            sb.Append(subject.Replace(ZvitSharedResource.SndTxtRplc, ZvitSharedResource.RcvTxtRplc));

                            subject = header.GetValue(MailHeader.HeaderKeys.SenderName, string.Empty);
                            if (!string.IsNullOrEmpty(subject))
                            {
                                sb.Append(ZvitSharedResource.FromTxtRplc);
                                sb.Append(subject);
                            }

                            if (!_Ctx.AutoProcMailReceiving && !dpaRes && !dpaZat)
                            {
                                _RepsIntf.MarkDocOpUnreaded(UreadDocType.Doc, doc_imp_item.pImpFilesCardCode, DocSendStt.Sent, sb.ToString());
                            }

                            // Clears the builder after the notice text has been used.
                            sb.Length = 0;
                        }


                        // New, non-DPA, non-replaced cards join the in-process list: incoming for
                        // FormPacket moves and outgoing otherwise. changeField is always false at
                        // this point.
                        if (!changeField && !docFromDpaQry && !dpaRes && !dpaZat && !isSended)
                        {
                            if (moveType == DocMoveType.FormPacket)
                            {
                                AddIncomingNNToRdInproc(doc_imp_item.pImpFilesCardCode);
                            }
                            else
                            {
                                AddOutgoingNNToRdInproc(doc_imp_item.pImpFilesCardCode);
                            }
                        }

                        // Archived duplicates do not overwrite the stored SDO version.
                        if (docHeaderDatetime != null && !doc_imp_item.pImpFileArchivedDuplicate)
                        {
                            _RepsIntf.SetSdoLastVer(doc_imp_item.pImpFilesCardCode, docHeaderDatetime.Value);
                        }

                        // Only FormPacket moves build replies: a rejection or DPA notice through
                        // SendRPL, and a MEDOC KVT receipt.
                        if (moveType == DocMoveType.FormPacket)
                        {
                            string rplFormID = doc_imp_item.pImpFilesFormCharCode;
                            string rplDocName = doc_imp_item.pImpFilesDocName;

                            // The receipt file name is 32 uppercase hexadecimal digits followed by
                            // .NAKLKVT, so it is new for every call.
                            string rplFileName = Guid.NewGuid().ToString("N").ToUpper() + ".NAKLKVT";

                            // The same 8-character rule as above: a short Sender value falls back
                            // to SenderEdrpou.
                            var recipientEdrpou = header.GetValue(MailHeader.HeaderKeys.Sender);
                            if (recipientEdrpou.Length < 8)
                            {
                                recipientEdrpou = header.GetValue(MailHeader.HeaderKeys.SenderEdrpou);
                            }


                            //если документ отклоняется - пишем причину отклонения
                            if (!isSended && cardOperSend == 16)
                            {
                                StringBuilder sb = new StringBuilder();
                                changeField = true;

                                if (doc_imp_item.ErrorList != null)
                                {
                                    foreach (string errorItem in doc_imp_item.ErrorList)
                                    {
                                        sb.AppendLine(errorItem);
                                    }
                                }
                                else
                                {
                                    sb.AppendLine("Відхилено");
                                }

                                rejectMessage = sb.ToString();

                                // An existing but empty error list on a duplicate yields the
                                // duplicate-specific message.
                                if (string.IsNullOrEmpty(rejectMessage) && doc_imp_item.pImpFilesCancelled == DocImpCancelled.Dublicate)
                                {
                                    rejectMessage = "Документ не було збережено через наявність дубліката";
                                }
                            }
                            else
                            {
                                // The tax code check runs only when the firm has an individual tax
                                // number and the header's recipient code and department equal the
                                // current firm's. A null firm department is compared as empty.
                                if (!firmInfo.ORG[0].IsINDTAXNUMNull() && header.GetValue(MailHeader.HeaderKeys.Recipient) == _Ctx.FirmEDRPOU && header.GetValue(MailHeader.HeaderKeys.RecipientDept) == (_Ctx.FirmDept ?? String.Empty))
                                {
                                    //Тут уже и ИПН проверяем
                                    if (!docFromDpaQry && !isSended)
                                    {
                                        // A buyer tax code matching neither the firm's tax number
                                        // nor its EDRPOU rejects the document, but only for
                                        // imports whose move type is not Main.
                                        if (firmInfo.ORG[0].INDTAXNUM != buyerTaxCode && firmInfo.ORG[0].EDRPOU != buyerTaxCode && doc_imp_item != null && doc_imp_item.pDocMoveType != DocMoveType.Main)
                                        {
                                            changeField = true;
                                            rejectMessage = "Документ не прийнято! Неправильно вказано ІПН.\n";
                                        }
                                    }
                                }


                                // For DPA-handled duplicates, the reply text depends on whether
                                // the stored card's sender was a DPA query. The form is looked up
                                // by the form parameter's character code.
                                if (!docFromDpaQry && (dpaRes || dpaZat))
                                {
                                    if (_NaklIntf.GetNaklSender(doc_imp_item.pImpFilesCardCode, _RepsIntf.GetFormCodeByCHARCODE(form)) != MailAddrType.DpaQry)
                                    {
                                        if (dpaRes)
                                        {
                                            if (doc_imp_item.pImpFileArchivedDuplicate)
                                            {
                                                rejectMessage = $"{NaklResource.NaklAlreadyReceivedFromQry}{Environment.NewLine}";
                                            }
                                            else
                                            {
                                                rejectMessage = string.Format(NaklResource.DocReceivedKVT, ObjHelper.GetRTFs.GetDocNameOnly(doc_imp_item.pImpFilesCardCode));
                                            }
                                            isDpaSended = true;
                                        }
                                        else
                                        {
                                            rejectMessage = string.Format(NaklResource.DocInDPAProcessing, ObjHelper.GetRTFs.GetDocNameOnly(doc_imp_item.pImpFilesCardCode));
                                            isDpaSended = false;
                                        }
                                        changeField = true;
                                    }
                                    else if (dpaRes)
                                    {
                                        // A stored copy that came from a DPA query gets a message
                                        // naming the source: excise forms one text, all other
                                        // forms another.
                                        if (NaklFunction.IsExciseForm(doc_imp_item.pImpFilesIdForm))
                                        {
                                            rejectMessage = $"{NaklResource.NaklAlreadyReceivedFromERAN}{Environment.NewLine}";
                                        }
                                        else
                                        {
                                            rejectMessage = $"{NaklResource.NaklAlreadyReceivedFromQry}{Environment.NewLine}";
                                        }
                                        isDpaSended = true;
                                        changeField = true;

                                    }
                                }


                            }

                            // Replies go out only when a message was set and the document did not
                            // come from a DPA query; the sender's EDRPOU and department address
                            // it.
                            if (changeField && !docFromDpaQry)
                            {
                                var addStr = rejectMessage;
                                CertSk certSk = mailAnswTransport.OrgEncipherCertSk;

                                SendRPL(_Ctx, mailAnswTransport.IsolatedMessage, new List<long> { doc_imp_item.pImpFilesCardCode }, isDpaSended, addStr, null, false, null, true, null, false, true, certSk,
                                    dpaRes || dpaZat, prt, header.GetValue(MailHeader.HeaderKeys.Name), header.HdrKvtDocType != MailHeader.KvtDocType.EMail,
                                    new PartnerInfo
                                    {
                                        EDRPOU = header.GetValue(MailHeader.HeaderKeys.Sender),
                                        Dept = header.GetValue(MailHeader.HeaderKeys.SenderDept)
                                    },
                                    dpaRes || dpaZat, default(NaklKVTType), doc_imp_item.pImpFileArchivedDuplicate, null);
                            }



                            //create MedocKvt and send it  
                            if (!D2Type && !docFromDpaQry)
                            {
                                // If the import left no form code, it is reread from the main
                                // invoice table. Any failure there is swallowed, and the code and
                                // name stay empty.
                                if (String.IsNullOrEmpty(rplFormID)) //если накладную сохранить не удалось
                                {
                                    try
                                    {
                                        List<NaklMainTableItem> nnx = _NaklIntf.GetMainTableDataList(new List<long> { doc_imp_item.pImpFilesCardCode });
                                        rplFormID = nnx[0].CHARCODE;
                                        rplDocName = nnx[0].DocName;
                                    }
                                    catch
                                    {
                                    }
                                }


                                // The Kvt_1792 header type selects the raw template. The ten
                                // placeholders take the partner and own-firm codes, names and
                                // departments, the current date and time, and the form code and
                                // name.
                                string kvt1rplmessage = string.Format((header.HdrKvtDocType == MailHeader.KvtDocType.Kvt_1792) ? NaklResource.NaklKvt1Raw : NaklResource.NaklKvt1,
                                    recipientEdrpou, // {0} - EDRPOU отправителя документа,
                                    header.GetValue(MailHeader.HeaderKeys.SenderName), // {1} - Имя отправителя документа,
                                    header.GetValue(MailHeader.HeaderKeys.SenderDeptName), // {2} - Подразделение отправителя,
                                    _Ctx.FirmEDRPOU, // {3} - EDRPOU получателя документа,
                                    _Ctx.FirmName, // {4} - Имя получателя документа,
                                    header.GetValue(MailHeader.HeaderKeys.RecipientDeptName), // {5} Имя получателя документа
                                    DateTime.Now.ToShortDateString(), // {6} - Дата передачи квитанции,
                                    DateTime.Now.ToShortTimeString(), // {7} - Время передачи квитанции,
                                    rplFormID, // {8} - Код формы,
                                    rplDocName); // {9} - Имя формы

                                // A replaced document gets the DocHasReplaced note only for Kvt
                                // header types.
                                if (isReplaced && header.HdrKvtDocType == MailHeader.KvtDocType.Kvt)
                                {
                                    kvt1rplmessage += string.Concat("\r\n", ZvitSharedResource.DocHasReplaced);
                                }

                                // Create MEDOC KVT
                                MailHeader medoc_kvt_header = new MailHeader(false, globalConfig.InteropMode == PrgInteropMode.Medok, 1);

                                medoc_kvt_header.HdrKvtDocType = MailHeader.KvtDocType.Kvt_1793;
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.Name, header.GetValue(MailHeader.HeaderKeys.Name));
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.SenderEdrpou, _Ctx.FirmEDRPOU);
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.Sender, _Ctx.FirmEDRPOU);
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.SenderName, _Ctx.FirmName);
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.SenderDeptName, header.GetValue(MailHeader.HeaderKeys.RecipientDeptName));
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.Recipient, recipientEdrpou);
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.RecipientName, header.GetValue(MailHeader.HeaderKeys.SenderName));
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.RecipientDeptName, header.GetValue(MailHeader.HeaderKeys.SenderDeptName));
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.Created, DateTime.Now.ToString("yyyyMMddHHmmss"));
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.ProtocolVersion, "1");
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.Compression, 0);
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.SUBJECT, ZvitSharedResource.SubjectReceived);
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.DocVersion, header.GetValue(MailHeader.HeaderKeys.DocVersion));
                                medoc_kvt_header.Add(MailHeader.HeaderKeys.Gateway1, "WIN");

                                var receiverGateway = header.GetValue(MailHeader.HeaderKeys.Gateway2);

                                // The receiving gateway is copied only when the incoming header
                                // named one.
                                if (!string.IsNullOrEmpty(receiverGateway))
                                {
                                    medoc_kvt_header.Add(MailHeader.HeaderKeys.Gateway2, receiverGateway);
                                }

                                byte[] PackedHeader = medoc_kvt_header.GetBlock();


                                // Medoc KVT messsage
                                var medocKvtMsgItem = new ZvitShared.EDI.EDIMessage.MsgItem(EDI.EDIMessage.MsgItemType.MEDOC_KVT);
                                var EDIDoc = new EDILikeRpl();
                                EDIDoc.FileName = header.GetValue(MailHeader.HeaderKeys.Name);
                                EDIDoc.Status = "D";
                                EDIDoc.RplMessage = kvt1rplmessage;


                                var medocKvtMsg = new ZvitShared.EDI.EDIMessage(medocKvtMsgItem);

                                // The body must be assigned before ToBlock, because ToBlock
                                // serializes the item as it is at that moment.
                                medocKvtMsgItem.Body = EDIDoc.ToArray();
                                byte[] medoc_kvt_buffer = medocKvtMsg.ToBlock();

                                // Combined packet
                                byte[] medoc_kvt_packet = new byte[PackedHeader.Length + medoc_kvt_buffer.Length];
                                PackedHeader.CopyTo(medoc_kvt_packet, 0);
                                medoc_kvt_buffer.CopyTo(medoc_kvt_packet, PackedHeader.Length);

                                if (!D2Type && !docFromDpaQry)
                                {
                                    // The receipt is sent with the sender's department name as
                                    // receiver code and the GUID file name generated above.
                                    mailAnswTransport.SendAnswKvt(header.GetValue(MailHeader.HeaderKeys.SenderDeptName),//PParamReceiverCode
                                        rplFileName,                                                                            //PParam ReceiversFileName
                                        medoc_kvt_packet,                                                                       //PParam RcvKvtData
                                        MailAddrType.Edi,                                                                       //PParam RcvKvtDataType
                                        false,
                                        doc_imp_item.pImpFilesCardCode,
                                        ZvitSharedResource.SubjectReceived);
                                }
                            }
                        }

                        // A signer certificate without a stamp is saved as the document signer by
                        // name.
                        if (mailAnswTransport.NonStampSertInfo.HasValue)
                        {
                            _RepsIntf.SaveDocSigner(doc_imp_item.pImpFilesCardCode, mailAnswTransport.NonStampSertInfo.Value.Name);
                        }

                        var portalCode = header.GetValue(MailHeader.HeaderKeys.PortalCode);

                        // A portal code is stored only when the header supplies one.
                        if (!string.IsNullOrEmpty(portalCode))
                        {
                            _RepsIntf.SetPortalCode(doc_imp_item.pImpFilesCardCode, portalCode);
                        }

                        //Check data in document
                        if (!isSended && !docFromDpaQry && moveType == DocMoveType.FormPacket)
                        {
                            UAExtCertInfo? partnerCertInfo = null;

                            // For non-EMail headers, partner certificate data comes from the
                            // encipher certificate (0 means success). For EMail headers it comes
                            // from the first signing certificate.
                            if (header.HdrKvtDocType != MailHeader.KvtDocType.EMail)
                            {
                                if (mailAnswTransport.EncipherCert != null && UniCryptWrapper.UCL_Cert_GetExtStructB(mailAnswTransport.EncipherCert, ref extCertInfo) == 0)
                                {

                                    partnerCertInfo = extCertInfo;
                                }
                            }
                            else if (mailAnswTransport.SignCertList != null && mailAnswTransport.SignCertList.Count > 0)
                            {
                                partnerCertInfo = mailAnswTransport.SignCertList[0];
                            }

                            if (partnerCertInfo != null)
                            {
                                CheckUpdate.CheckUpdatePartner(_Ctx, header, partnerCertInfo.Value, mailAnswTransport.EncipherCert, sellerTaxCode);
                            }

                            List<NaklMainTableItem> nakl;

                            // Archived duplicates are read from the archive table, all other cards
                            // from the main table; row 0 is used.
                            if (doc_imp_item.pImpFileArchivedDuplicate)
                            {
                                nakl = ObjHelper.GetNakl.GetArcTableDataList(new List<long> { doc_imp_item.pImpFilesCardCode });
                            }
                            else
                            {
                                nakl = ObjHelper.GetNakl.GetMainTableDataList(new List<long> { doc_imp_item.pImpFilesCardCode });
                            }

                            var senderDept = header.GetValue(MailHeader.HeaderKeys.SenderDept, string.Empty);
                            //Signed partner data is to be updated only for registered partners


                            var itm = nakl[0];
                            var recipientEdrpou = header.GetValue(MailHeader.HeaderKeys.Sender);
                            if (!string.IsNullOrEmpty(recipientEdrpou))
                            {
                                // Partner data is taken from the invoice, with tax number, VAT
                                // code and bank fields cleared. It is applied only when the sender
                                // already exists as a partner for this firm.
                                var pn = PartnerInfoUpdater.GetPartnerInfoForNaklDocs(nakl);
                                pn[0][PartnerField.IndTaxNum] = null;
                                pn[0].CodeNds = null;
                                pn[0][PartnerField.BankMfo] = null;
                                pn[0][PartnerField.BankName] = null;

                                ZvitInterface.IPartner Prtn = ObjHelper.GetPartner;

                                PartnerDS PrtnDS = Prtn.GetPartnerDSByEDRPOU(recipientEdrpou, senderDept, _Ctx.FirmCode);

                                if (PrtnDS != null && PrtnDS.HBPARTNERONE.Count > 0)
                                {
                                    PartnerInfoUpdater.Update(pn[0], Prtn, PrtnDS, false);
                                }

                                if (PrtnDS != null)
                                {
                                    PrtnDS.Dispose();
                                }
                            }
                        }

                        // The registration status is updated with FirmDept for FormPacket moves
                        // and FirmEdrpou otherwise.
                        _NaklIntf.UpdateNaklRegStatusForSingleDocument(doc_imp_item.pImpFilesCardCode, (moveType == DocMoveType.FormPacket) ? NaklMoveType.FirmDept : NaklMoveType.FirmEdrpou, doc_imp_item.pImpFilesIdForm, NaklFunction.IsCoveringForm(doc_imp_item.pImpFilesIdForm));

                        // The government file name is saved only for cleanly imported cards, not
                        // duplicates or cancelled ones.
                        if (doc_imp_item.pImpFilesCardCode > 0 && doc_imp_item.pImpFilesCancelled == DocImpCancelled.Ok)
                        {
                            _RepsIntf.SaveImpFileName(doc_imp_item.pImpFilesCardCode, header.GetValue(MailHeader.HeaderKeys.GovFileName));
                        }

                        PDFExport.ExportDocumentFromMailFilter(_Ctx, doc_imp_item.pImpFilesCardCode, doc_imp_item.pImpFilesIdForm);
                    }
                    else //If Not Covering document
                    {
                        // Non-covering forms get a single journal entry with Created status,
                        // keeping the header's creation value and the raw body; result becomes its
                        // code.
                        result = _RepsIntf.AddCardJournalOperWithSendStt(doc_imp_item.pImpFilesCardCode
                            , header.GetValue(MailHeader.HeaderKeys.Name).ToUpper()
                            , OperFileType.Xml,
                            DocSendStt.Created//PParam Stt
                            , header.GetValue(MailHeader.HeaderKeys.Created), // PParam Op_Note
                            body //PParamOperNotes
                            , null, (int)CardDirect.CD_Inbound,//PParamCardDirect
                            header.GetValue(MailHeader.HeaderKeys.Sender) //PParamOperDispName
                            , null //ReferenceOtherDoc
                            , _Ctx.UserLogin);
                    }

                    // The operation in result, which may be -1 or a found Send_D code, is reported
                    // with Created status and the delivery way.
                    KvtData kvtData = new KvtData
                    {
                        OperationID = result,
                        SendStt = DocSendStt.Created,
                        ExchangeMsgWay = exchangeMsgWay
                    };

                    // _ProtData is swapped so EndProcess sees only this document's operation. The
                    // finally block restores the caller's list even when EndProcess throws.
                    var savedData = _ProtData;
                    try
                    {
                        _ProtData = new List<KvtData> { kvtData };
                        ((IMailProcessor)this).EndProcess(prt);
                    }
                    finally
                    {
                        _ProtData = savedData;
                    }

                    // Reaching this point always reports 0, whatever operation code result held
                    // before.
                    result = 0;
                }

            }
            catch (Exception ex)
            {
                // After logging, result is returned unchanged, so a failure after journaling can
                // return a journal operation code instead of -1.
                Logger.LogException(className + "ImportNalNakl", ex);
            }
            return result;
        }

    }
}
