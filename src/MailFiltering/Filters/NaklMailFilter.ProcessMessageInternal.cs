/*
 * Takes one received mail message, with its header, raw body and decoded document body, and routes
 * it by the header's receipt type and status values to one of several handlers. The GOVQuery
 * handlers run inside a try that logs any exception and returns -1. They either import a queried
 * document or turn an answer into a receipt record for an existing document. Later branches handle
 * SES registration receipts, postamt delivery notices and incoming invoice packets, including
 * spotting a nakl form inside a generic XML0000_0 body. Each receipt record is handed to
 * EndProcess by swapping _ProtData for a one-item list and restoring it in finally.
 * IsolatedMessage.Result starts as Failed and is raised on handled paths.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using ZvitData;
using ZvitDocFlowInterface.Rst;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.Nakl;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Mechanics;
using ZvitShared.MessageParsing;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class NaklMailFilter : IMailProcessor
    {
        #region Private

        /// <summary>
        /// Returns 0 when the message was handled or deliberately ignored, -1 on a handled failure,
        /// and otherwise the value of ret, which comes in from the caller and is passed through by
        /// branches that do not replace it. The GOVQuery branch overwrites fileName and form from
        /// the attachment name before using them. mf and EDIMessage are read only by the
        /// ImportFromEDIContainer fallback for delivery notices whose document cannot be found.
        /// </summary>
        private long ProcessMessageInternal(string dataFileName,
            ExchangeMsgWay exchangeMsgWay, MailHeader header, byte[] body, byte[] docBody,
            IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport, long ret,
            string fileExt, string fileName, string fName, string form, DocMoveType moveType,
            ZMailFile mf = null,
            ZvitShared.EDI.EDIMessage EDIMessage = null)
        {
            IGlobalConfig gc = ObjHelper.GetGlobalConfig;
            string datStr = header.GetValue(MailHeader.HeaderKeys.Time);

            // Only an exact 14-digit yyyyMMddHHmmss value in the Time header parses; anything
            // else, including an empty value, leaves mailReceptDate null. Every receipt record
            // built below takes its reception date from here.
            DateTime? mailReceptDate = DateTime.TryParseExact(header.GetValue(MailHeader.HeaderKeys.Time), "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var receptDate) ? receptDate : (DateTime?)null;

            // A delivery notice that carries a DPA_RNN value is retyped to XMLNALREF_2 before any
            // branch is chosen. After this it skips the wrong-receiver check in the GOVQuery
            // branch, sets AutoKvt there, and no longer enters the XMLNALREF_0 delivery-notice
            // branch further down.
            if (header.HdrKvtDocType == MailHeader.KvtDocType.XMLNALREF_0 && header.GetValue(MailHeader.HeaderKeys.DPA_RNN) != string.Empty)
            {
                header.HdrKvtDocType = MailHeader.KvtDocType.XMLNALREF_2;
            }

            // Failed is set first so that every early return or exception that does not set a
            // result reports failure to the caller's isolated-processing record.
            if (mailAnswTransport.IsolatedMessage != null)
            {
                mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Failed;
            }

            // Declared outside all branches because each EndProcess call site below saves the
            // current _ProtData here and puts it back in its finally block.
            List<KvtData> oldProtData;

            // Only the GOVQuery branch runs inside this try. An exception here is logged and
            // turned into -1, while the SES, delivery-notice and invoice branches after the catch
            // let exceptions through to the caller.
            try
            {
                if (header.HdrStType == MailHeader.StType.GOVQuery)
                {
                    // When the government attachment name is present, its name without extension
                    // replaces the fileName argument, so the form code below is cut from that
                    // name.
                    string govFileName = header.GetValue(MailHeader.HeaderKeys.GovAttachmentFN);
                    if (!string.IsNullOrEmpty(govFileName))
                    {
                        fileName = System.IO.Path.GetFileNameWithoutExtension(govFileName);
                    }

                    // The form code is the eight characters at indexes 14 to 21, upper-cased; a
                    // 30-character name gives form = fileName.Substring(14, 8). Names of 22
                    // characters or fewer, and forms that are not covering forms, leave the try
                    // without a return and fall through to the type checks after the catch.
                    if (fileName.Length > 22)
                    {
                        form = fileName.Substring(14, 8).ToUpper();

                        if (NaklFunction.IsCoveringForm(form))
                        {
                            long curEdrpou, sndEdrpou;
                            // Both firm codes are compared as numbers, so "00123" and "123" count
                            // as the same firm. If either value does not parse as a long, the
                            // wrong-receiver check is skipped and processing goes on.
                            if (long.TryParse(_Ctx.FirmEDRPOU, out curEdrpou) &&
                                long.TryParse(header.GetValue(MailHeader.HeaderKeys.ReceiverFirm), out sndEdrpou) &&
                                sndEdrpou != curEdrpou && header.HdrKvtDocType != MailHeader.KvtDocType.XMLNALREF_2)
                            {
                                if (mailAnswTransport.IsolatedMessage != null)
                                {
                                    mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.WrongReceiver;
                                }

                                return -1;
                            }
                            else if (header.GetValue(MailHeader.HeaderKeys.DpaQueryType, null) == "106" ||
                                     header.GetValue(MailHeader.HeaderKeys.DpaQueryType, null) == "107" ||
                                     header.GetValue(MailHeader.HeaderKeys.DPA_RNN, null) == "1")
                            {
                                // Query answers are processed here only when EnvelopeType is "1".
                                // For any other envelope type these query answers fall through to
                                // the receipt handling that starts with the status parsing below.
                                if (header.GetValue(MailHeader.HeaderKeys.EnvelopeType, null) == "1")
                                {
                                    DateTime queryDocRegDate = DateTime.MinValue;
                                    string queryDocRegnum = header.GetValue(MailHeader.HeaderKeys.DocRNN);

                                    // The existing-document lookup runs only when both a
                                    // registration number and a 14-digit registration date are
                                    // present. On a failed parse TryParseExact leaves
                                    // queryDocRegDate at DateTime.MinValue, which the packet data
                                    // below treats as no date.
                                    if (!string.IsNullOrEmpty(queryDocRegnum) && DateTime.TryParseExact(
                                        header.GetValue(MailHeader.HeaderKeys.DocRegDate), "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out queryDocRegDate))
                                    {
                                        // Excise documents are looked up in the excise register
                                        // only when the program runs as the Excise subtype. In
                                        // every other case the general register is used, with the
                                        // PN flag taken from the form.
                                        var docCodes = NaklFunction.IsExciseForm(form) && gc.PrgSubType == GlobalCfgPrgSubType.Excise ? _NaklIntf.GetExciseRegisteredDocCodes(queryDocRegDate,
                                                    queryDocRegnum, NaklFunction.IsExciseInvoice(form), _Ctx.FirmCode) :
                                                        _NaklIntf.GetRegisteredDocCodes(queryDocRegDate,
                                                        queryDocRegnum, NaklFunction.IsPNForm(form), _Ctx.FirmCode);

                                        bool hasAliveDocCode = false;

                                        // Registered documents already marked DELETED are moved to
                                        // trash and ignored. Any other registered document means
                                        // the queried document already exists, so the import is
                                        // skipped and 0 is returned after the loop.
                                        foreach (var regDocCode in docCodes)
                                        {
                                            DocSendStt docStatus = _RepsIntf.GetDocSTT(regDocCode);
                                            if (docStatus == DocSendStt.DELETED)
                                            {
                                                _RepsIntf.SaveInTrashStatus(_Ctx.IdUser, regDocCode, true);
                                                continue;
                                            }

                                            if (mailAnswTransport.IsolatedMessage != null)
                                            {
                                                mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                                            }

                                            hasAliveDocCode = true;
                                        }

                                        if (hasAliveDocCode)
                                        {
                                            return 0;
                                        }
                                    }

                                    // Packet data for a document answered by a query. DocRegDate
                                    // stays null when the date was missing or did not parse, and
                                    // the KvtData list starts empty.
                                    var queryPacketData = new NaklPacketData
                                    {
                                        DocRegDate = queryDocRegDate != DateTime.MinValue ? queryDocRegDate : (DateTime?)null,
                                        DocRegNum = queryDocRegnum,
                                        GovFileName = govFileName,
                                        KvtData = new List<NaklKvtData>(),
                                        SignCertList = mailAnswTransport.SignCertList,
                                        FromDPA = true,
                                    };

                                    // Imports the queried document with strict duplicate checking.
                                    // The out item reports whether the import was cancelled, had
                                    // errors, and which card code it produced.
                                    ret = ImportNalNakl(header, body, docBody, null, mailAnswTransport, fName,
                                            exchangeMsgWay, out var queryDocImpItem, true,
                                            false, null, false, null,
                                            null, true, mailProto, null, NaklCheckDuplicateOptions.CheckStrict, form,
                                            queryPacketData, moveType);

                                    // A DeletedMessage cancellation counts as handled and returns
                                    // 0. At this point IsolatedMessage.Result is still the Failed
                                    // value set at the start, because every Successful assignment
                                    // above is followed by a return.
                                    if (queryDocImpItem != null && queryDocImpItem.pImpFilesCancelled == DocImpCancelled.DeletedMessage)
                                    {
                                        return 0;
                                    }

                                    if (queryDocImpItem != null && !queryDocImpItem.HasError)
                                    {
                                        if (mailAnswTransport.IsolatedMessage != null)
                                        {
                                            mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                                        }

                                        // The encipher certificate is stored against the new card
                                        // only when the import produced a positive card code.
                                        if (queryDocImpItem.pImpFilesCardCode > 0)
                                        {
                                            ObjHelper.DocCryptCert.SaveDocCryptCert(queryDocImpItem.pImpFilesCardCode, mailAnswTransport.EncipherCert);
                                        }

                                        return 0;
                                    }

                                    // The log text collects the attachment name, the cancellation
                                    // state and every import error, so a failed query import can
                                    // be traced from the log alone. The protocol gets only a short
                                    // line with the attachment name.
                                    StringBuilder sb = new StringBuilder("Document had been queried from ERPN, but has error occured.");
                                    sb.AppendLine();
                                    sb.AppendLine(header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN));
                                    if (queryDocImpItem != null)
                                    {
                                        sb.AppendLine(queryDocImpItem.pImpFilesCancelled.ToString());
                                        if (queryDocImpItem.ErrorList != null)
                                        {
                                            sb.AppendLine("Import errors:");
                                            foreach (var error in queryDocImpItem.ErrorList)
                                            {
                                                sb.AppendLine(error);
                                            }
                                        }
                                    }

                                    Logger.LogError(className + "ProcessMessageInternal", sb.ToString());

                                    mailProto.AddText(header.GetValue(MailHeader.HeaderKeys.SubjectHeader), "Помилка імпорту файла: " +
                                        header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN, ""));
                                    return -1;
                                }
                            }

                            // Status, acceptance and final-receipt flags default to "0" when
                            // absent. A non-numeric value makes Convert.ToInt32 throw, and the
                            // catch below turns that into -1.
                            int respStatus = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.Dpa_Value, "0"));
                            int respAccepted = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.IsAccepted, "0"));
                            int typeKvtFin = Convert.ToInt32(header.GetValue(MailHeader.HeaderKeys.TypeKvtFin, "0"));

                            // Finds the document this receipt belongs to by the attachment file
                            // name, searching the journals of both bundled and child
                            // organisations. A value below 1 means no document was found.
                            var docCode = _RTFIface.GetPrimaryDocCardCodeFromJrnByFileName(
                                header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN), _Ctx.BundledOrgCodes.Union(_Ctx.ChildOrgCodes).ToList());

                            if (docCode > 0)
                            {
                                // A receipt is ignored here when three things hold: the document
                                // already has operation 7 as a nakl form not in NAL_FROM state, or
                                // operation 8 as an excise form; the receipt is an automatic
                                // XMLNALREF_2; and the document has no sign-add action. It then
                                // returns 0 as Successful without changing the document.
                                if ((_RepsIntf.CheckDocHasOperation(docCode, 7) && NaklFunction.IsNaklForm(form) &&
                                    _RepsIntf.GetDocSTT(docCode) != DocSendStt.NAL_FROM) ||
                                    (_RepsIntf.CheckDocHasOperation(docCode, 8) && NaklFunction.IsExciseForm(form)))
                                {
                                    if (header.HdrKvtDocType == MailHeader.KvtDocType.XMLNALREF_2 &&
                                        !ObjHelper.GetNakl.HasSignAddAnybodyAction(docCode))
                                    {
                                        if (mailAnswTransport.IsolatedMessage != null)
                                        {
                                            mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                                        }

                                        return 0;
                                    }
                                }
                            }

                            // A second ignore rule: a final status-2 XMLNALREF_2 receipt for an
                            // excise document that already has operation 7 is reported as
                            // Successful and dropped.
                            if (docCode > 0 && typeKvtFin > 0 && respStatus == 2 &&
                                NaklFunction.IsExciseForm(form) &&
                                _RepsIntf.CheckDocHasOperation(docCode, 7) &&
                                header.HdrKvtDocType == MailHeader.KvtDocType.XMLNALREF_2)
                            {
                                if (mailAnswTransport.IsolatedMessage != null)
                                {
                                    mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                                }

                                return 0;
                            }

                            // With no matching document, status 2 for a GNAU NNRK group form fails
                            // outright. Any other answer is recorded only through
                            // ProcessFJ14AnswFromGNAU, and the receiver result depends on the
                            // status: below 2 means wrong receiver, 2 and above means the answer
                            // could not be attached.
                            if (docCode < 1)
                            {
                                if (NaklFunction.IsGNAUNNRKGrpCode(form) && respStatus == 2)
                                {
                                    return -1;
                                }

                                if (respStatus < 2)
                                {
                                    if (exchangeMsgWay == ExchangeMsgWay.Postamt)
                                    {
                                        // Over the Postamt way the decoded document body is also
                                        // written to the protocol as Windows-1251 text under the
                                        // message subject.
                                        mailProto.AddText(header.GetValue(MailHeader.HeaderKeys.SubjectHeader), Encoding.GetEncoding(1251).GetString(docBody));
                                    }

                                    if (mailAnswTransport.IsolatedMessage != null)
                                    {
                                        mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.WrongReceiver;
                                    }
                                }
                                else
                                {
                                    if (mailAnswTransport.IsolatedMessage != null)
                                    {
                                        mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.CouldntAttach;
                                    }
                                }

                                // The accepted flag follows the same rule as KvtData.IsAccepted
                                // below. An IsAccepted header of 1 passes false, and 0 or a
                                // missing header passes true.
                                ProcessFJ14AnswFromGNAU(body, docBody, mailProto, header, exchangeMsgWay, respAccepted != 1);
                                return 0;
                            }

                            // Builds the receipt record for an existing document. SND_DATE and
                            // DOCRNN are copied into TrHeadFields because the fin-receipt parsing
                            // below reads the date back from there.
                            KvtData data = new KvtData();
                            data.CharCode = form;
                            data.ReceptDate = mailReceptDate;
                            data.IsDelay = true;
                            data.IsDPAKvt = true;
                            data.TrHeadFields.Add("SND_DATE", header.GetValue(MailHeader.HeaderKeys.Time, ""));
                            data.TrHeadFields.Add("DOCRNN", header.GetValue(MailHeader.HeaderKeys.DocRNN, ""));
                            data.CardCode = docCode;
                            data.SndEdrpou = header.GetValue(MailHeader.HeaderKeys.Sender, null);
                            data.IsFinKvt = typeKvtFin != 0;
                            // IsAccepted is true for any value except 1. A missing header defaults
                            // to "0" and so counts as accepted, while "1" marks a rejection.
                            data.IsAccepted = respAccepted != 1;
                            data.TrHeadFields.Add("SUBJECT", header.GetValue(MailHeader.HeaderKeys.SubjectHeader, string.Empty));
                            data.TrHeadFields.Add("SND_NAME", header.GetValue(MailHeader.HeaderKeys.SenderName, string.Empty));
                            data.SdoDocVer = header.SdoDocVer;

                            bool formIsprn = NaklFunction.IsWaybill(form);
                            // Status values 1 to 4 pick a specific send state. Zero, the default
                            // when the header is missing, and any other value are treated like 2.
                            switch (respStatus) //Status
                            {
                                case 1:
                                    data.SendStt = DocSendStt.DELIVERED_BY_POSTAMT;
                                    break;
                                case 2:
                                    data.SendStt = DocSendStt.DELIVERED_BY_DFS;
                                    break;
                                case 3:
                                    data.SendStt = DocSendStt.DELIVERED_BY_DPA;
                                    break;
                                case 4:
                                    data.SendStt = DocSendStt.SENT_BY_SDO;
                                    break;
                                default:
                                    data.SendStt = DocSendStt.DELIVERED_BY_DFS;
                                    break;
                            }

                            // Признак закодированности документа
                            string coding = header.GetValue(MailHeader.HeaderKeys.Coding);
                            // Final receipts set NaklStt from the acceptance flag; non-final ones
                            // set it from the form and the parsed obstacle messages below.
                            if (data.IsFinKvt)
                            {
                                if (data.IsAccepted)
                                {
                                    data.NaklStt = NaklStatus.SENDED;
                                    if (formIsprn)
                                    {
                                        // For waybills the send state comes from counting
                                        // signatures that are not from this firm; EDRPOU codes are
                                        // compared case-insensitively. With four certificates, one
                                        // of them ours, the count is 3 and the waybill becomes
                                        // SMS_SENDED and OK. Counts other than 2 or 3 keep the
                                        // state chosen by the status switch.
                                        int numOurSigns = 0;

                                        foreach (UAExtCertInfo certInfo in mailAnswTransport.SignCertList)
                                        {
                                            if (string.Compare(certInfo.EDRPOU, _Ctx.FirmEDRPOU, true) == 0)
                                            {
                                                numOurSigns++;
                                            }
                                        }

                                        int numAllSigns = mailAnswTransport.SignCertList.Count - numOurSigns;

                                        switch (numAllSigns)
                                        {
                                            case 2:
                                                data.SendStt = DocSendStt.SIGNED_BY_POSTAMT;
                                                break;
                                            case 3:
                                                data.SendStt = DocSendStt.SMS_SENDED;
                                                data.Post2ProcSuccessful = true;
                                                data.NaklStt = NaklStatus.OK;
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        string addDocRNN = header.GetValue(MailHeader.HeaderKeys.DocRNN);
                                        // SND_DATE holds the Time header value, so a valid
                                        // 14-digit time becomes the reception date. A DocRNN
                                        // value, when present, becomes the registration number
                                        // before ParseFinKvt reads the body in the given coding.
                                        if (DateTime.TryParseExact(data.TrHeadFields["SND_DATE"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                                                                           DateTimeStyles.None, out var sndDateTime))
                                        {
                                            data.ReceptDate = sndDateTime;
                                        }

                                        if (!string.IsNullOrEmpty(addDocRNN))
                                        {
                                            data.RegNum = addDocRNN;
                                        }

                                        FinKvtParseHelper.ParseFinKvt(docBody, data, coding);

                                        // A registration-break message in the parsed receipt turns
                                        // the record into a deletion, both as an operation type
                                        // and as a nakl status.
                                        if (data.HasRegBreakMessage)
                                        {
                                            data.OperType = DocSendStt.DELETED;
                                            data.NaklStt = NaklStatus.DELETED;
                                        }
                                    }
                                }
                                else
                                {
                                    // A rejected waybill with status 4 is marked as a failed SMS
                                    // step; every other rejection keeps its send state and is only
                                    // marked REJECTED.
                                    if (formIsprn && respStatus == 4)
                                    {
                                        data.SendStt = DocSendStt.SMS_FAILED;
                                        data.Post2ProcFailed = true;
                                    }

                                    data.NaklStt = NaklStatus.REJECTED;
                                }
                            }
                            else
                            {
                                // For a non-final waybill the delivered states become signed
                                // states: postamt delivery gives SIGNED_BY_DPA, and DFS delivery,
                                // including the default for unknown statuses, gives
                                // SIGNED_BY_DPA_1.
                                if (formIsprn)
                                {
                                    if (data.SendStt == DocSendStt.DELIVERED_BY_POSTAMT)
                                    {
                                        data.SendStt = DocSendStt.SIGNED_BY_DPA;
                                    }
                                    else if (data.SendStt == DocSendStt.DELIVERED_BY_DFS)
                                    {
                                        data.SendStt = DocSendStt.SIGNED_BY_DPA_1;
                                    }
                                }
                                else if (data.IsAccepted && data.SendStt == DocSendStt.DELIVERED_BY_DFS)
                                {
                                    data.Comment = "ДОКУМЕНТ ЗБЕРЕЖЕНО, АЛЕ НЕ ПРИЙНЯТО";
                                    data.OperType = data.SendStt;
                                    data.SendStt = DocSendStt.NAL_FROM;

                                    var msgDate = header.GetValue(MailHeader.HeaderKeys.Time);
                                    var datereg = header.GetValue(MailHeader.HeaderKeys.DocRNN);
                                    DateTime tmp;
                                    if (DateTime.TryParseExact(data.TrHeadFields["SND_DATE"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                                                                       DateTimeStyles.None, out tmp))
                                    {
                                        data.ReceptDate = tmp;
                                    }

                                    if (!string.IsNullOrEmpty(datereg))
                                    {
                                        data.RegNum = datereg;
                                    }
                                    // Розбираємо перелік перешкод для реєстрації
                                    FinKvtParseHelper.ParseFinKvt(docBody, data, coding);

                                    if (data.HasRegBreakMessage)
                                    {
                                        data.OperType = DocSendStt.DELETED;
                                    }
                                }

                                // Without a registration-break message a non-final receipt leaves
                                // the document OK; with one the document is marked DELETED.
                                if (data.HasRegBreakMessage)
                                {
                                    data.NaklStt = NaklStatus.DELETED;
                                }
                                else
                                {
                                    data.NaklStt = NaklStatus.OK;
                                }
                            }

                            data.FileName = header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN).ToUpper();
                            data.Comment = "";
                            // AutoKvt marks receipts that arrived as XMLNALREF_2, including
                            // delivery notices retyped at the start of this method.
                            data.AutoKvt = header.HdrKvtDocType == MailHeader.KvtDocType.XMLNALREF_2;
                            // The stored receipt keeps its envelope in a header in front of the body:
                            // the sender's address (PP_DRFO, as the receive fills it) and the
                            // document's file name that Mailer.ReSendAllKvt resends it with, and for
                            // any coding other than WIN the Coding, so it can still be decoded later.
                            var hdr = new MailHeader(false, gc.InteropMode == PrgInteropMode.UNI, 1)
                            {
                                { MailHeader.HeaderKeys.mh_FromEMail, header.GetValue(MailHeader.HeaderKeys.PP_DRFO) },
                                { MailHeader.HeaderKeys.mh_FileName, data.FileName }
                            };
                            if (coding != "WIN")
                                hdr.Add(MailHeader.HeaderKeys.Coding, coding);
                            var block = hdr.GetBlock();
                            // Stored body is the header block followed by the raw body. A 120-byte
                            // block and a 2,000-byte body give a 2,120-byte array with the body
                            // starting at offset 120.
                            data.Body = new byte[block.Length + body.Length];
                            block.CopyTo(data.Body, 0);
                            body.CopyTo(data.Body, block.Length);
                            // Final receipts and NAL_FROM records are parsed once more here, and a
                            // registration-cancel message overrides the state to Canceled for both
                            // operation type and nakl status.
                            if (data.IsFinKvt || data.SendStt == DocSendStt.NAL_FROM)
                            {
                                FinKvtParseHelper.ParseFinKvt(docBody, data, coding);

                                if (data.HasRegCancelMessage)
                                {
                                    data.OperType = DocSendStt.Canceled;
                                    data.NaklStt = NaklStatus.CANCELED;
                                }

                                // For D2 forms and excise updates, alcohol and fuel excise
                                // invoices that the buyer registers, a non-automatic receipt is
                                // forwarded to the counterparty. The route is the one the document
                                // was sent by: postamt for SWinED, otherwise SDO.
                                if ((NaklFunction.IsD2Form(data.CharCode) || NaklFunction.IsExciseUpdate(data.CharCode) ||
                                    NaklFunction.IsAlcoExciseInvoice(data.CharCode) || NaklFunction.IsFuelExciseInvoice(data.CharCode))
                                    && header.HdrKvtDocType != MailHeader.KvtDocType.XMLNALREF_2
                                    && _NaklIntf.GetNaklDocProps(data.CardCode, data.CharCode).RegisteringByBuyer)
                                {
                                    if (_RepsIntf.IsDocSentBySWinED(data.CardCode, out string postamt))
                                    {
                                        // The Dpa_Value header, defaulting to "1", is passed as a
                                        // short status for the forwarded receipt.
                                        SendDPAKvtAcrossPostamt(mailAnswTransport, postamt, data.CardCode, body,
                                            Convert.ToInt16(header.GetValue(MailHeader.HeaderKeys.Dpa_Value, "1")), true);
                                    }
                                    else
                                    {
                                        // In the Excise subtype the receipt goes through SDO even
                                        // when the document was not sent by SDO. When no postamt
                                        // name is known there, the receipt file name stands in for
                                        // it.
                                        if (_RepsIntf.IsDocSentBySDO(data.CardCode, ref postamt) ||
                                            gc.PrgSubType == GlobalCfgPrgSubType.Excise) // документи з ППР відправляються без вказування поштамту
                                        {
                                            if (string.IsNullOrEmpty(postamt) &&
                                                gc.PrgSubType == GlobalCfgPrgSubType.Excise)
                                            {
                                                postamt = data.FileName;
                                            }

                                            SendDPAKvtAcrossSDO(mailAnswTransport, data.FileName, postamt, data.CardCode, body, true);
                                        }
                                    }
                                }
                            }

                            // For these KVT send states the receipt is also imported as a separate
                            // XML document, under the firm code, or under the card's IDORG
                            // organisation when more than one bundled organisation is configured.
                            if (data.SendStt == DocSendStt.KVT_SMS_FAILED ||
                                data.SendStt == DocSendStt.KVT_SMS_SENDED ||
                                data.SendStt == DocSendStt.KVT_SIGNED_BY_POSTAMT)
                            {
                                long adrCode = _Ctx.FirmCode;
                                if (_Ctx.BundledOrgCodes.Count > 1 && data.CardCode > 0)
                                {
                                    adrCode = Convert.ToInt64(((Dictionary<string, object>)_RepsIntf.GetCardFieldsData(data.CardCode, (new string[] { "IDORG" })))["IDORG"]);
                                }

                                var kvtCardItemInfo = ObjHelper.GetReps.ImportXMLDoc(fileName, docBody, adrCode, false, false, null, _Ctx.IdUser, DocMoveType.TrueDoc,
                                    false, false, 0L, false);

                                // The new receipt card gets a journal operation. Its state is
                                // DPA_ACCEPT when the IsAccepted header is "1" and DPA_RECV
                                // otherwise, and the encipher certificate is saved with the card.
                                if (kvtCardItemInfo.pImpFilesCardCode > 0)
                                {
                                    DocSendStt sendStt = DocSendStt.DPA_RECV;
                                    if (header.GetValue(MailHeader.HeaderKeys.IsAccepted).Equals("1"))
                                    {
                                        sendStt = DocSendStt.DPA_ACCEPT;
                                    }

                                    ObjHelper.GetReps.AddCardJournalOperWithSendStt(kvtCardItemInfo.pImpFilesCardCode, fileName,
                                                                  OperFileType.OTHER, sendStt, string.Empty,
                                                                  body, null, 1, header.GetValue(MailHeader.HeaderKeys.Sender), null, _Ctx.UserLogin, exchangeMsgWay);
                                    ObjHelper.DocCryptCert.SaveDocCryptCert(kvtCardItemInfo.pImpFilesCardCode, mailAnswTransport.EncipherCert);
                                }
                            }
                            // The data file name and exchange way are filled in just before the
                            // record is handed to EndProcess.
                            data.DataFileName = dataFileName;
                            data.ExchangeMsgWay = exchangeMsgWay;
                            oldProtData = _ProtData;
                            try
                            {
                                // EndProcess sees only this receipt because _ProtData holds a
                                // one-item list for the duration of the call. The finally block
                                // restores the caller's list even when EndProcess throws.
                                _ProtData = new List<KvtData>() { data };
                                ((IMailProcessor)this).EndProcess(mailProto);
                            }
                            finally
                            {
                                _ProtData = oldProtData;
                            }

                            if (mailAnswTransport.IsolatedMessage != null)
                            {
                                mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                            }

                            return 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged with the attachment name and receipt type and reported
                // as -1. IsolatedMessage.Result keeps whatever value it had when the exception was
                // thrown.
                Logger.LogException(className + "ProcessMessageInternal", e, "Error occured in trying to import document: " +
                    header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN) + ", type: " +
                    header.HdrKvtDocType);
                return -1;
            }

            // SES регистрация
            if (header.HdrKvtDocType == MailHeader.KvtDocType.SESREQ_0 || header.HdrKvtDocType == MailHeader.KvtDocType.SESREQ_4
                || header.HdrKvtDocType == MailHeader.KvtDocType.SESREQ_8)
            {
                // An SES receipt without an attachment name cannot be matched to a document and
                // returns ret unchanged.
                string attachFileName = header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN);
                if (string.IsNullOrEmpty(attachFileName))
                {
                    return ret;
                }

                // Пытаемся найти документ накладной по имени файла
                long docCode = _NaklIntf.CheckDocByFileName(attachFileName, _Ctx.FirmCode);
                if (docCode < 1)
                {
                    docCode = ObjHelper.GetRTFs.GetPrimaryDocCardCodeFromJrnByFileName(attachFileName, _Ctx.BundledOrgCodes.Union(_Ctx.ChildOrgCodes).ToList());
                }

                // The result is set to Successful before the document check. When the document is
                // not found it is overwritten with CouldntAttach below.
                if (mailAnswTransport.IsolatedMessage != null)
                {
                    mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                }

                if (docCode > 0)
                {
                    string repType = header.GetValue(MailHeader.HeaderKeys.Dpa_Value, "");
                    KvtData data = new KvtData();

                    // Only report types "1" (delivery) and "2" (registration reply) are handled.
                    // Other values return ret with the result already set to Successful.
                    if (repType != "1" && repType != "2")
                    {
                        return ret;
                    }

                    // A receipt for an older sign version is ignored unless the document is
                    // registered by the buyer. A non-numeric section version parses as 0. With a
                    // registered version of 3, incoming "2" is dropped with 0, and so is incoming
                    // "x".
                    string sectionVer = header.GetValue(MailHeader.HeaderKeys.DocSectionVer);
                    if (!string.IsNullOrEmpty(sectionVer))
                    {
                        long regSectionVer = _RepsIntf.GetDocSignVer(docCode);

                        long.TryParse(sectionVer.Trim(), out long tmpVersion);
                        if (regSectionVer > -1 && regSectionVer > tmpVersion
                            && !_NaklIntf.IsAdd2RegisteringByBuyer(docCode))
                        {
                            return 0;
                        }
                    }

                    //визначення кода роботи з документом
                    DFXchgCode? xchCode = DMFEnvironment.GetObject<IDFDocs>().GetCurXchgCode(_Ctx.FirmCode, docCode, SDoc.NAKLMENX, RTFDocRoute.SES);

                    //визначення статусу документа
                    int docSendStt = ObjHelper.GetReps.GetDocSendStt(docCode);

                    // The buyer-registration flag and the registered send state are read only on
                    // the report-type-1 path; regSendState keeps 100 unless GetNaklSendStatuses
                    // replaces it.
                    bool isBuyerReg = _NaklIntf.IsAdd2RegisteringByBuyer(docCode);
                    int regSendState = 100;

                    if (repType.Equals("1"))
                    {
                        // The first out value is the registered send state, compared with 12
                        // below. The second is the GNAU NNRK status, which decides whether the
                        // document state is kept.
                        _NaklIntf.GetNaklSendStatuses(docCode, null, out regSendState, out int gnauNNRKSttusCode);

                        KvtData receivedDocData = new KvtData();
                        receivedDocData.ReceptDate = mailReceptDate;
                        receivedDocData.IsDelay = true;
                        receivedDocData.CardCode = docCode;
                        receivedDocData.FileName = header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN).ToUpper();
                        receivedDocData.SndEdrpou = header.GetValue(MailHeader.HeaderKeys.SenderFirm);
                        receivedDocData.Body = body;
                        receivedDocData.AddrType = MailAddrType.DPA;
                        // A TICKET envelope marks the sender address type as RSV_OUT_RCV instead
                        // of DPA.
                        if (header.GetValue(MailHeader.HeaderKeys.EnvelopeType) == "TICKET")
                        {
                            receivedDocData.AddrType = MailAddrType.RSV_OUT_RCV;
                        }
                        receivedDocData.SdoDocVer = header.SdoDocVer;

                        long link;
                        // A buyer-registered document with registered state 12 on the SES route
                        // keeps its current state, and the delivery is only recorded.
                        if (isBuyerReg && regSendState == 12 &&
                            ObjHelper.GetRTFs.GetDocRoute(docCode) == RTFDocRoute.SES)
                        {
                            receivedDocData.NeedLeaveSameState = true;
                        }
                        else
                        {
                            string dpaStatusStr = header.GetValue(MailHeader.HeaderKeys.DPA_STATUS);
                            // A missing or non-numeric DPA_STATUS becomes int.MinValue, so it
                            // never matches the zero-ticket test below.
                            if (!int.TryParse(dpaStatusStr, out int dpaStatus))
                            {
                                dpaStatus = int.MinValue;
                            }

                            // The current state is kept when DPA_STATUS is 0 and the exchange code
                            // is not Recv, where a null code also counts as not Recv. It is also
                            // kept when the GNAU NNRK status is 5 or 6 or the document is in
                            // NAL_FROM. Otherwise the document moves to POST_PROCESSING before the
                            // record is written.
                            if ((dpaStatus == 0 && xchCode != DFXchgCode.Recv) ||
                                !(gnauNNRKSttusCode != 6 && gnauNNRKSttusCode != 5 && docSendStt != (int)DocSendStt.NAL_FROM))
                            {
                                receivedDocData.NeedLeaveSameState = true;
                            }
                            else
                            {
                                _NaklIntf.SetNaklSendStatus(docCode, null, NaklStatus.POST_PROCESSING);
                            }
                        }

                        receivedDocData.Comment = null;
                        // OperationID carries the incoming ret value, which links the protocol
                        // record to the operation the caller created for this message.
                        receivedDocData.OperationID = ret;
                        receivedDocData.SendStt = DocSendStt.DELIVERED_BY_POSTAMT;
                        receivedDocData.ExchangeMsgWay = exchangeMsgWay;

                        oldProtData = _ProtData;
                        try
                        {
                            _ProtData = new List<KvtData>() { receivedDocData };
                            ((IMailProcessor)this).EndProcess(mailProto);
                        }
                        finally
                        {
                            _ProtData = oldProtData;
                        }
                        // A linked DOD1 document gets its own delivered record. It is appended to
                        // the restored _ProtData list rather than passed to EndProcess here, so it
                        // is written with the caller's list. A returned code of 0 counts as a
                        // link.
                        link = ObjHelper.GetNakl.GetCorrespDod1(docCode);
                        if (link > -1)
                        {
                            KvtData linkData = new KvtData();
                            linkData.IsDelay = true;
                            linkData.CardCode = link;
                            linkData.FileName = header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN).ToUpper();
                            linkData.SndEdrpou = header.GetValue(MailHeader.HeaderKeys.SenderFirm);
                            linkData.Body = body;
                            linkData.Comment = null;
                            linkData.OperationID = ret;
                            linkData.SendStt = DocSendStt.DOD1_DELIVERED;
                            linkData.ExchangeMsgWay = exchangeMsgWay;

                            _ProtData.Add(linkData);
                        }

                        ret = 0;
                    }
                    else
                    {
                        // For report type 2, the decoded body is compared with one fixed
                        // plain-text refusal. That text becomes the reason directly, and any other
                        // body is treated as an XML reply.
                        string msg = System.Text.Encoding.GetEncoding(1251).GetString(docBody);
                        bool success = false;
                        byte[] cmnt = docBody;

                        if (msg != "Ваше повідомлення не було доставлено, оскільки було вказано неправильний ІПН для данного контрагента. Будь ласка, перевірте поле ІПН та відправте документ ще раз")
                        {
                            try
                            {
                                // Any failure to load or read the reply XML is caught below and
                                // returns ret. A reply without IMPORT_STATUS also returns ret
                                // without changing the document.
                                XmlDocument xmlDoc = XmlUtils.Load(docBody);
                                XmlNode xmlNode = xmlDoc.SelectSingleNode("//NAKL_RPL/IMPORT_STATUS");
                                if (xmlNode == null)
                                {
                                    return ret;
                                }

                                // IMPORT_STATUS must read "True" or "False" in any letter case, as
                                // Convert.ToBoolean accepts. Any other text throws and ends up in
                                // the catch that returns ret.
                                success = Convert.ToBoolean(xmlNode.LastChild.Value);
                                xmlNode = xmlDoc.SelectSingleNode("//NAKL_RPL/RPL_TEXT");
                                // When RPL_TEXT is present its text replaces the raw body as the
                                // comment bytes, encoded as Windows-1251. On a failed import it
                                // also supplies the rejection reason.
                                if (xmlNode != null && xmlNode.FirstChild != null)
                                {
                                    cmnt = Encoding.GetEncoding(1251).GetBytes(xmlNode.FirstChild.Value);
                                    if (!success && !string.IsNullOrEmpty(xmlNode.FirstChild.Value))
                                    {
                                        data.Reason = GetKvtReason(xmlNode.FirstChild.Value);
                                    }
                                }

                                if (success)
                                {
                                    var cardCode = _RepsIntf.GetFormCodeByCardCode(docCode);
                                    // For a successful D2 form that is not one of the pre-2015 D2
                                    // forms, and whose GNAU NNRK status is not 12, the DOCINC
                                    // element holds a base64 signature. It replaces SIGNFILE in
                                    // the first stored sign row.
                                    if (NaklFunction.IsD2Form(cardCode) && !NaklFunction.IsD2FormBef2015(cardCode))
                                    {
                                        _NaklIntf.GetNaklSendStatuses(docCode, null, out int gnauNNRKSttusCode, out int resGnauNNRKStatus);
                                        if (gnauNNRKSttusCode != 12)
                                        {
                                            XmlNode signNode = xmlDoc.SelectSingleNode("//NAKL_RPL/DOCINC");
                                            if (signNode != null && signNode.FirstChild != null && !string.IsNullOrEmpty(signNode.FirstChild.Value))
                                            {
                                                try
                                                {
                                                    byte[] body2 = System.Convert.FromBase64String(signNode.FirstChild.Value);

                                                    RepDS.DOCSIGNDataTable signTable = _RepsIntf.GetDocSignRowWithOutData(docCode, null);
                                                    if (signTable != null && signTable.Count > 0)
                                                    {
                                                        signTable[0].SIGNFILE = body2;
                                                        _RepsIntf.SaveDocSignRow(signTable);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // If decoding or saving the signature fails, an
                                                    // error record with the exception text is written
                                                    // through EndProcess and 0 is returned, so the
                                                    // status update below does not run.
                                                    KvtData errData = new KvtData();
                                                    errData.IsOpItem = false;
                                                    errData.Text = ex.ToString();
                                                    oldProtData = _ProtData;
                                                    try
                                                    {
                                                        _ProtData = new List<KvtData>() { errData };
                                                        ((IMailProcessor)this).EndProcess(mailProto);
                                                    }
                                                    finally
                                                    {
                                                        _ProtData = oldProtData;
                                                    }

                                                    return 0;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                return ret;
                            }
                        }
                        else
                        {
                            data.Reason = msg;
                        }

                        // The parsed success flag alone chooses both the nakl status and the send
                        // state: accepted gives FIN_DEP_ACCEPTED with SIGNED_BY_FIN_DEP, and
                        // rejected gives FIN_DEP_REJECTED with DELIVERED_BY_FIN_DEP.
                        NaklStatus status = success ? NaklStatus.FIN_DEP_ACCEPTED : NaklStatus.FIN_DEP_REJECTED;
                        DocSendStt newSttus = success ? DocSendStt.SIGNED_BY_FIN_DEP : DocSendStt.DELIVERED_BY_FIN_DEP;

                        data.Comment = null;
                        data.OperationID = ret;
                        data.SendStt = newSttus;
                        data.IsDelay = true;
                        data.CardCode = docCode;
                        data.FileName = header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN).ToUpper();
                        data.SndEdrpou = header.GetValue(MailHeader.HeaderKeys.SenderFirm);
                        data.ReceptDate = mailReceptDate;
                        data.SdoDocVer = header.SdoDocVer;
                        // ModernView keeps the whole raw body. Otherwise only the comment bytes
                        // are stored, which are the RPL_TEXT text when present and the decoded
                        // document body otherwise.
                        if (gc.ModernView)
                        {
                            data.Body = body;
                        }
                        else
                        {
                            data.Body = cmnt;
                        }

                        OpInfo opInfo;
                        // The operation block of the raw body is parsed only to list its signers.
                        // Each signer adds one line of title, DRFO and name in front of the reply
                        // text.
                        DocOpParser.ParseOpBlock(body, gc.InteropMode == PrgInteropMode.UNI,
                            out opInfo, true, false);
                        data.IsOpItem = false;

                        data.Caption = "Одержано документ";
                        data.Text = string.Empty;
                        if (opInfo.Signers.Count > 0)
                        {
                            data.Text = "Підписано:\r\n";
                            foreach (OpSigner signer in opInfo.Signers)
                            {
                                data.Text += signer.Title + " " + signer.DRFO + " " + signer.Name + "\r\n";
                            }
                            data.Text += "\r\n";
                        }

                        data.Text += System.Text.Encoding.GetEncoding(1251).GetString(cmnt);

                        data.ExchangeMsgWay = exchangeMsgWay;

                        data.TrHeadFields.Add("SUBJECT", header.GetValue(MailHeader.HeaderKeys.SubjectHeader, string.Empty));
                        data.TrHeadFields.Add("SND_NAME", header.GetValue(MailHeader.HeaderKeys.SenderName, string.Empty));

                        string tickedCount = header.GetValue(MailHeader.HeaderKeys.DPA_STATUS);

                        // For documents this firm sends, a DPA_STATUS of exactly 0 tickets keeps
                        // the current state. A missing or non-numeric value does not.
                        if ((xchCode == DFXchgCode.Send || xchCode == DFXchgCode.SendAndRet) &&
                                !string.IsNullOrEmpty(tickedCount) && int.TryParse(tickedCount, out int numTickets) && numTickets == 0)
                        {
                            data.NeedLeaveSameState = true;
                        }

                        // The nakl status is stored before EndProcess writes the record, so the
                        // record is processed against the updated status.
                        _NaklIntf.SetNaklSendStatus(docCode, null, status);
                        oldProtData = _ProtData;
                        try
                        {
                            _ProtData = new List<KvtData>() { data };
                            ((IMailProcessor)this).EndProcess(mailProto);
                        }
                        finally
                        {
                            _ProtData = oldProtData;
                        }

                        ret = 0;
                    }
                }
                else
                {
                    // An unmatched SES receipt reports CouldntAttach and returns 0 only for
                    // isolated messages. Without one, control reaches the final return and gives
                    // back ret unchanged.
                    if (mailAnswTransport.IsolatedMessage != null)
                    {
                        mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.CouldntAttach;
                        return 0;
                    }
                }
            }
            else if (header.HdrKvtDocType == MailHeader.KvtDocType.XMLNALREF_0) // Разбираем уведомления попочтамта о доставке
            {
                // Delivery notices are matched only against the firm's own documents by attachment
                // file name.
                long docCode = _NaklIntf.CheckDocByFileName(header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN), _Ctx.FirmCode);
                if (docCode > 0)
                {
                    // A positive return is the new delivered-by-postamt operation, which is added
                    // to the protocol below. When it is below 1 and the document has no operation
                    // 7 yet, the notice body is read as an Answer document instead.
                    ret = _NaklIntf.CreateDeliveredByPostamtOper(
                        docBody, _Ctx.FirmCode, header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN));
                    if (ret < 1 && !_RepsIntf.CheckDocHasOperation(docCode, 7))
                    {
                        KvtData data = new KvtData();

                        XmlNode contextNode = XmlUtils.Load(docBody).SelectSingleNode("/Answer");
                        if (contextNode != null)
                        {
                            XmlAttribute success = contextNode.Attributes["Imported"];
                            // Delivery counts as successful only when the Imported attribute
                            // equals "true" in any letter case; a missing attribute means
                            // delivered but not signed.
                            bool delivered = success != null && string.Compare(success.Value, "true", true) == 0;

                            data.SendStt = delivered ? DocSendStt.SIGNED_BY_FIN_DEP : DocSendStt.DELIVERED_BY_FIN_DEP;
                            data.CardCode = docCode;
                            data.IsFinKvt = true;
                            data.FileName = fileName;
                            data.ReceptDate = mailReceptDate;
                            data.ExchangeMsgWay = ExchangeMsgWay.SDO;
                            data.Body = body;
                            data.IsDelay = true;

                            XmlNode reasonNode = contextNode.SelectSingleNode("Text");
                            if (reasonNode != null)
                            {
                                data.Reason = GetKvtReason(reasonNode.InnerText);
                            }

                            oldProtData = _ProtData;
                            try
                            {
                                _ProtData = new List<KvtData>() { data };
                                ((IMailProcessor)this).EndProcess(mailProto);
                            }
                            finally
                            {
                                _ProtData = oldProtData;
                            }
                        }
                    }

                    if (ret > 0)
                    {
                        mailProto.AddOperation(ret);
                    }

                    if (mailAnswTransport.IsolatedMessage != null)
                    {
                        mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                    }
                }
                else
                {
                    if (mailAnswTransport.IsolatedMessage != null)
                    {
                        mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.CouldntAttach;
                    }
                    else
                    {
                        // Without an isolated message an unmatched notice is imported as a new
                        // document from the EDI container. The upper-cased .RPL extension is
                        // replaced with .XML for that import.
                        string attFN = header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN).ToUpper();
                        attFN = attFN.Replace(".RPL", ".XML"); // Меняем расширение, чтобы документ импортировался в журнал
                        ImportFromEDIContainer(mf, EDIMessage, docBody, header, mailAnswTransport, mailProto, exchangeMsgWay, attFN, form, moveType);
                    }
                }

                // Every delivery notice returns 0 here, whether it was matched, attached or passed
                // to the container import.
                return 0;
            }
            // XML0302_4 is first tried as a UNI XML invoice. Only when that import reports false
            // does it go on to the journal checks and ImportNalNakl below.
            if (header.HdrKvtDocType == MailHeader.KvtDocType.XML0302_4 &&
                ImportUniXMLNakl(docBody, body, dataFileName, mailAnswTransport, header, exchangeMsgWay))
            {
                return 0;
            }
            bool unixmlNakl = false;
            // An XML0000_0 body is inspected for a nakl form. A match sets the KVT header value to
            // XML0518_9 and, when the attachment name is empty, gives it a generated name. Any
            // parse error is swallowed and leaves the header unchanged.
            if (header.HdrKvtDocType == MailHeader.KvtDocType.XML0000_0)
            {
                try
                {
                    XmlDocument xml = XmlUtils.Load(docBody);
                    XmlNode node = xml.SelectSingleNode("/DECLAR/DECLARHEAD");
                    if (node != null)
                    {
                        // Определяем код формы
                        string charCode = string.Empty;

                        // The form code is C_DOC followed by C_DOC_SUB padded to 3 digits and
                        // C_DOC_VER padded to 2. C_DOC "ABC", C_DOC_SUB "7" and C_DOC_VER "5" give
                        // "ABC00705". Missing elements are left out.
                        XmlNode tmp = node.SelectSingleNode("C_DOC");
                        if (tmp != null && tmp.FirstChild != null && !string.IsNullOrEmpty(tmp.FirstChild.Value))
                        {
                            charCode += tmp.FirstChild.Value;
                        }

                        tmp = node.SelectSingleNode("C_DOC_SUB");
                        if (tmp != null && tmp.FirstChild != null && !string.IsNullOrEmpty(tmp.FirstChild.Value))
                        {
                            charCode += tmp.FirstChild.Value.PadLeft(3, '0');
                        }

                        tmp = node.SelectSingleNode("C_DOC_VER");
                        if (tmp != null && tmp.FirstChild != null && !string.IsNullOrEmpty(tmp.FirstChild.Value))
                        {
                            charCode += tmp.FirstChild.Value.PadLeft(2, '0');
                        }

                        if (NaklFunction.IsNaklForm(charCode))
                        {
                            tmp = xml.SelectSingleNode("/DECLAR/DECLARBODY");
                            if (tmp != null)
                            {
                                // The generated attachment name is 32 upper-case hex digits from a
                                // new GUID plus the data file's extension, or .XML when it has
                                // none. An existing attachment name is never replaced.
                                string attExt = System.IO.Path.GetExtension(dataFileName);
                                if (string.IsNullOrEmpty(attExt))
                                {
                                    attExt = ".XML";
                                }

                                if (string.IsNullOrEmpty(header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN)))
                                {
                                    header.SetValue(MailHeader.HeaderKeys.DPAAttachmentFN, Guid.NewGuid().ToString("N").ToUpper() + attExt);
                                }

                                header.SetValue(MailHeader.HeaderKeys.KVT, ((int)MailHeader.KvtDocType.XML0518_9).ToString());
                            }
                        }
                    }
                    else
                    {
                        // For a body without DECLARHEAD, the form code is read from the card's
                        // CHARCODE field. A nakl form there also sets unixmlNakl, which routes the
                        // import to ImportUniXMLNakl below.
                        node = xml.SelectSingleNode("/ZVIT/ORG/CARD/FIELDS/CHARCODE");
                        if (node != null && node.FirstChild != null && NaklFunction.IsNaklForm(node.FirstChild.Value))
                        {
                            string attExt = System.IO.Path.GetExtension(dataFileName);
                            if (string.IsNullOrEmpty(attExt))
                            {
                                attExt = ".XML";
                            }

                            if (string.IsNullOrEmpty(header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN)))
                            {
                                header.SetValue(MailHeader.HeaderKeys.DPAAttachmentFN, Guid.NewGuid().ToString("N").ToUpper() + attExt);
                            }

                            header.SetValue(MailHeader.HeaderKeys.KVT, ((int)MailHeader.KvtDocType.XML0518_9).ToString());
                            unixmlNakl = true;
                        }
                    }
                }
                catch
                {
                }
            }

            if (header.HdrKvtDocType == MailHeader.KvtDocType.XML0302_4 || header.HdrKvtDocType == MailHeader.KvtDocType.SES0518_0 ||
                header.HdrKvtDocType == MailHeader.KvtDocType.XML0518_9 || header.HdrKvtDocType == MailHeader.KvtDocType.XML0000_5)
            {
                // Looks for an already journalled document with this attachment name and operation
                // 14 in the firm. A positive code switches on the duplicate and version checks
                // below.
                long existDocCode = _RepsIntf.GetCardCodeFromJournalWithOper(
                    header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN), 14, _Ctx.FirmCode, false);

                bool doImportNakl = true;
                bool sendersKvitImport = false;

                if (existDocCode > 0)
                {
                    _RepsIntf.GetDocSendStt(existDocCode);

                    // For an existing document, an SES0518_0 message is imported as the sender's
                    // receipt rather than as a new document.
                    sendersKvitImport = header.HdrKvtDocType == MailHeader.KvtDocType.SES0518_0;

                    _NaklIntf.GetNaklSendStatuses(existDocCode, null, out int ntStatusCode, out int gnnrkSttusCode);
                    // An existing document already SENDED or REJECTED that has operation 7 needs
                    // nothing more, so the message is reported Successful and dropped.
                    if (ntStatusCode == (int)NaklStatus.SENDED || ntStatusCode == (int)NaklStatus.REJECTED)
                    {
                        if (_RepsIntf.CheckDocHasOperation(existDocCode, 7))
                        {
                            if (mailAnswTransport.IsolatedMessage != null)
                            {
                                mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                            }
                            return 0;
                        }
                    }

                    long existSignVer = _RepsIntf.GetDocSignVer(existDocCode);
                    string sectionVer = header.GetValue(MailHeader.HeaderKeys.DocSectionVer);

                    // When the incoming sign version is not newer than the stored one, the
                    // document body is imported only for SES0518_0. With a stored version of 2 and
                    // an incoming "2", other types go on with doImportNakl false.
                    if (!string.IsNullOrEmpty(sectionVer) && Convert.ToInt64(sectionVer) <= existSignVer)
                    {
                        doImportNakl = sendersKvitImport;
                    }
                }

                if (unixmlNakl)
                {
                    // A UNI XML nakl that imports returns 0 at once. On failure ret keeps its
                    // value and control goes on to the -2 check and the packet handling below.
                    if (ImportUniXMLNakl(docBody, body, dataFileName, mailAnswTransport, header, exchangeMsgWay))
                    {
                        if (mailAnswTransport.IsolatedMessage != null)
                        {
                            mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                        }

                        return 0;
                    }
                }
                else
                {
                    ret = ImportNalNakl(header, body, docBody, null, mailAnswTransport, fName,
                        exchangeMsgWay, out var docImpItem, doImportNakl,
                        sendersKvitImport, null, false, null,
                        null, false, mailProto, null, NaklCheckDuplicateOptions.CheckStrict, form, null, moveType);

                    // Only an import that was not cancelled and produced a card stores the sign
                    // images from the transport's certificate list and the encipher certificate. A
                    // DeletedMessage cancellation is reported to isolated processing as a
                    // duplicate.
                    if (docImpItem != null && docImpItem.pImpFilesCancelled == 0 && docImpItem.pImpFilesCardCode > 0)
                    {
                        _RepsIntf.SaveDocSignImages(_Ctx.FirmCode, docImpItem.pImpFilesCardCode, null, mailAnswTransport.SignCertList, true, 1, null);
                        if (mailAnswTransport.IsolatedMessage != null)
                        {
                            mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                        }

                        if (docImpItem.pImpFilesCardCode > 0)
                        {
                            ObjHelper.DocCryptCert.SaveDocCryptCert(docImpItem.pImpFilesCardCode, mailAnswTransport.EncipherCert);
                        }
                    }
                    else if (docImpItem != null && docImpItem.pImpFilesCancelled == DocImpCancelled.DeletedMessage &&
                        mailAnswTransport.IsolatedMessage != null)
                    {
                        mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Duplicate;
                    }
                }

                // A result of -2 from the import is turned into 0 and stops processing of the
                // message.
                if (ret == -2L)
                {
                    return 0;
                }
            }

            if (header.HdrKvtDocType == MailHeader.KvtDocType.XML0302_4 || header.HdrKvtDocType == MailHeader.KvtDocType.SES0518_0)
            {
                // When the direct import returned -1 for XML0302_4 or SES0518_0, the body is read
                // again as a NAKL packet. The empty catch at the end makes any failure in it
                // return ret.
                if (ret == -1L)
                {
                    try
                    {
                        XmlDocument xmlDoc = XmlUtils.Load(docBody);

                        XmlNode reqProcMsg = xmlDoc.SelectSingleNode("//NAKL/PROCMSG");
                        XmlNode tmpNode = xmlDoc.SelectSingleNode("//NAKL/DOCOUTATTR/GETDOCPRINT");
                        // GETDOCPRINT must hold "True" or "False" in any letter case when present.
                        // The GRPID attribute and DOC_OUTID text are passed to the import as they
                        // are, or as null when missing.
                        bool mustBePrinted = tmpNode != null && Convert.ToBoolean(tmpNode.InnerText);

                        XmlNode grpIdNode = xmlDoc.SelectSingleNode("//NAKL/@GRPID");

                        tmpNode = xmlDoc.SelectSingleNode("//NAKL/DOCOUTATTR/DOC_OUTID");
                        string mustBePrintedRetnuredForm = tmpNode == null ? null : tmpNode.InnerText;

                        string reason = null;

                        NaklProcMsg procMsg = null;
                        // A processing message is created only when PROCMSG has text. PROCINTERVAL
                        // defaults to 0 when absent or non-numeric. PROCMSGTYPE is required, and
                        // Enum.Parse accepts a member name or its number.
                        if (reqProcMsg != null)
                        {
                            reason = reqProcMsg.InnerText;
                            if (!string.IsNullOrEmpty(reason))
                            {
                                int interval = 0;
                                XmlAttribute intAttr = reqProcMsg.Attributes["PROCINTERVAL"];
                                if (intAttr != null)
                                {
                                    int.TryParse(intAttr.Value, out interval);
                                }

                                procMsg = new NaklProcMsg()
                                {
                                    Message =  reason,
                                    Type = (NaklProcMsgType)Enum.Parse(typeof(NaklProcMsgType), reqProcMsg.Attributes["PROCMSGTYPE"].Value),
                                    Interval = interval,
                                };
                            }
                        }

                        XmlNode fieldsNode = xmlDoc.SelectSingleNode("//NAKL/FIELDS");
                        NativeFields redefinedNativeFields = null;

                        if (fieldsNode != null)
                        {
                            // Elements under FIELDS override the invoice and contract fields of
                            // the imported document. Dates must match dd.MM.yyyy exactly or are
                            // left unset, and unknown element names are ignored.
                            redefinedNativeFields = new NativeFields();

                            string dtFormat = "dd.MM.yyyy";
                            foreach (XmlNode node in fieldsNode)
                            {
                                switch (node.Name)
                                {
                                    case "INV_NUM":
                                        redefinedNativeFields.InvoiceNum = node.InnerText;
                                        break;
                                    case "INV_DATE":
                                        if (DateTime.TryParseExact(node.InnerText, dtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtValue))
                                        {
                                            redefinedNativeFields.InvoiceDate = dtValue;
                                        }
                                        break;
                                    case "DOGNAME":
                                        redefinedNativeFields.DogName = node.InnerText;
                                        break;
                                    case "DOGNUM":
                                        redefinedNativeFields.DogNum = node.InnerText;
                                        break;
                                    case "DOGDATE":
                                        if (DateTime.TryParseExact(node.InnerText, dtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtVdate))
                                        {
                                            redefinedNativeFields.DogDate = dtVdate;
                                        }
                                        break;
                                }
                            }
                        }

                        UAExtCertInfo? selfCertInfo = null;

                        XmlNode winnNode = xmlDoc.SelectSingleNode("//NAKL/DOCUMENT");
                        if (winnNode != null && !string.IsNullOrEmpty(winnNode.InnerXml))
                        {
                            // DOCUMENT carries the signed invoice in base64. The loop below strips
                            // one wrapper layer per pass until the buffer type is undefined or a
                            // step returns non-zero. Unknown types set 14 to stop, and input ends
                            // as the innermost content.
                            byte[] buff = Convert.FromBase64String(winnNode.InnerXml);

                            List<UAExtCertInfo> udpReceiverSignInfo = new List<UAExtCertInfo>();
                            string ext;
                            if (buff != null && buff.Length > 0)
                            {
                                byte[] tempBuff = buff;
                                byte[] message;
                                byte[] input = buff;

                                int res = 0;

                                USCBuffType type = UniCryptWrapper.Buffer_GetType(buff);
                                while (res == 0 && type != USCBuffType.INFOTYPE_UNDEFINED)
                                {
                                    switch (type)
                                    {
                                        case USCBuffType.INFOTYPE_ENVELOPED:
                                        case USCBuffType.INFOTYPE_SIGNED:
                                        case USCBuffType.INFOTYPE_SIGNEDTIME:
                                            res = Mailer.SkipSign(input, out tempBuff, out ext, out message, out UAExtCertInfo? certInfo);
                                            if (certInfo.HasValue)
                                            {
                                                // A signer's state comes from its certificate type.
                                                // NotIDD certificates are classified again from the
                                                // certificate title, and every signer is added to
                                                // the list used for sign images later.
                                                DocSignState state = (DocSignState)certInfo.Value.Type;
                                                if (state == DocSignState.NotIDD)
                                                {
                                                    state = CertUtils.GetIDDCertType(certInfo.Value.Title, null);
                                                }

                                                // Certificates whose state is Unknown, Error or
                                                // Cancelled are remembered as the non-stamp signer.
                                                // When several match, the one met last while
                                                // unwrapping is kept.
                                                if (state == DocSignState.Unknown || state == DocSignState.Error || state == DocSignState.Cancelled)
                                                {
                                                    selfCertInfo = certInfo;
                                                }

                                                udpReceiverSignInfo.Add(certInfo.Value);
                                            }
                                            input = tempBuff;
                                            break;
                                        case USCBuffType.INFOTYPE_PACKED:
                                            res = Mailer.UnpackBlock(input, out tempBuff);
                                            input = tempBuff;
                                            break;
                                        case USCBuffType.INFOTYPE_ENCRYPTEDKEYED:
                                        case USCBuffType.INFOTYPE_SIGNEDTIMECLEANUP:
                                        case USCBuffType.INFOTYPE_BANKING:
                                            res = Mailer.SkipTimestamp(input, out tempBuff);
                                            input = tempBuff;
                                            break;
                                        case USCBuffType.INFOTYPE_TRANSPORTABLE:
                                            res = UniCryptWrapper.SkipTransportable(input, ref tempBuff);
                                            input = tempBuff;
                                            break;
                                        default:
                                            res = 14;
                                            break;
                                    }

                                    type = UniCryptWrapper.Buffer_GetType(input);
                                }

                                if (selfCertInfo != null)
                                {
                                    mailAnswTransport.NonStampSertInfo = selfCertInfo; // Отохраняем сертификат первого, не штамп
                                }

                                // The import body is the full message header block followed by the
                                // still-wrapped DOCUMENT bytes, while input passes the unwrapped
                                // content. A 300-byte header and a 5,000-byte document give a
                                // 5,300-byte body2.
                                var hdr = header.GetBlock();
                                byte[] body2 = new byte[buff.Length + hdr.Length];
                                bool error = false;

                                hdr.CopyTo(body2, 0);
                                buff.CopyTo(body2, hdr.Length);

                                XmlNode kvtNode = xmlDoc.SelectSingleNode("//NAKL/KVT");

                                var naklPacketData = new NaklPacketData
                                {
                                    GovFileName = header.GetValue(MailHeader.HeaderKeys.GovAttachmentFN),
                                    SignCertList = mailAnswTransport.SignCertList,
                                    KvtData = new List<NaklKvtData>(),
                                };

                                // A KVT element adds one final receipt to the packet data.
                                // RETURNED="1" marks it REJECTED and anything else SENDED.
                                // OPERTYPE is applied only when it is numeric, and short.MaxValue
                                // stands for no operation type.
                                if (kvtNode != null && !string.IsNullOrEmpty(kvtNode.InnerXml))
                                {
                                    byte[] ubKvt = System.Convert.FromBase64String(kvtNode.InnerXml);
                                    bool returned = kvtNode.Attributes["RETURNED"] != null && kvtNode.Attributes["RETURNED"].Value == "1";
                                    DocSendStt operType = (DocSendStt)short.MaxValue;

                                    if (kvtNode.Attributes["OPERTYPE"] != null && int.TryParse(kvtNode.Attributes["OPERTYPE"].Value, out int operTypeInt))
                                    {
                                        operType = (DocSendStt)operTypeInt;
                                    }

                                    if (ubKvt != null && ubKvt.Length > 0)
                                    {
                                        NaklKvtData kvtData = new NaklKvtData();
                                        naklPacketData.KvtData = new List<NaklKvtData>();

                                        kvtData.Body = ubKvt;
                                        kvtData.FileName = header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN).ToUpper();
                                        kvtData.Body = ubKvt;
                                        if (operType != (DocSendStt)short.MaxValue)
                                        {
                                            kvtData.OperType = operType;
                                        }

                                        kvtData.NaklStatus = returned ? NaklStatus.REJECTED : NaklStatus.SENDED;

                                        kvtData.ExchangeMsgWay = exchangeMsgWay;
                                        kvtData.IsFinKvt = true;
                                        naklPacketData.KvtData.Add(kvtData);

                                        // For a receipt that was not rejected, the registration
                                        // date and number are taken first from the receipt's own
                                        // header. If that has no Time, they come from the
                                        // message's encoded DocRegDate and DocRegNum values.
                                        if (kvtData.NaklStatus != NaklStatus.REJECTED)
                                        {
                                            string coding = header.GetValue(MailHeader.HeaderKeys.Coding);

                                            byte[] bdy;
                                            MailHeader tmpHdr = new MailHeader();
                                            string dtString = null;
                                            string dcStriong = null;

                                            if (tmpHdr.ParseBlock(kvtData.Body, out bdy))
                                            {
                                                dtString = tmpHdr.GetValue(MailHeader.HeaderKeys.Time);
                                                dcStriong = tmpHdr.GetValue(MailHeader.HeaderKeys.DocRNN);
                                            }

                                            if (string.IsNullOrEmpty(dtString))
                                            {
                                                dtString = header.GetValue(MailHeader.HeaderKeys.DocRegDateEncoded);
                                                dcStriong = header.GetValue(MailHeader.HeaderKeys.DocRegNumEncoded);
                                            }

                                            DateTime dt;
                                            // A 14-digit date sets DocRegDate, and the number only
                                            // when it is not empty. Otherwise the receipt's
                                            // operation block is stripped and ParseFinKvt reads
                                            // the registration data from what remains.
                                            if (DateTime.TryParseExact(dtString, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                                            {
                                                if (!string.IsNullOrEmpty(dcStriong))
                                                {
                                                    naklPacketData.DocRegNum = dcStriong;
                                                }

                                                naklPacketData.DocRegDate = dt;
                                            }
                                            else
                                            {
                                                OpInfo opInf;
                                                bdy = DocOpParser.ParseOpBlock(kvtData.Body, gc.InteropMode == PrgInteropMode.UNI,
                                                    out opInf, true, false);

                                                if (bdy != null)
                                                {
                                                    FinKvtParseHelper.ParseFinKvt(bdy, naklPacketData, kvtData, coding);
                                                }
                                            }
                                        }
                                    }
                                }

                                ret = ImportNalNakl(header, body2, input, null, mailAnswTransport, fName,
                                    exchangeMsgWay, out var docImpItem, true,
                                    header.HdrKvtDocType == MailHeader.KvtDocType.SES0518_0, procMsg, mustBePrinted,
                                    mustBePrintedRetnuredForm, grpIdNode != null ? grpIdNode.Value : null, false, mailProto,
                                    redefinedNativeFields, NaklCheckDuplicateOptions.CheckStrict, form,
                                    naklPacketData, moveType);

                                // A null import item means nothing was imported, and the message
                                // is treated as handled with 0.
                                if (docImpItem == null)
                                {
                                    return 0;
                                }

                                if (docImpItem.CreatedOperations != null)
                                {
                                    foreach (var op in docImpItem.CreatedOperations)
                                    {
                                        mailProto.AddOperation(op);
                                    }
                                }

                                // Packet data is saved before the DPA status is read. A
                                // DeletedMessage import of a document already SENDED sets error,
                                // which keeps it out of the new-documents-for-ERP list.
                                ReplacementRules.SavePacketData(naklPacketData, docImpItem, false);
                                NaklStatus sendNtStatus = _NaklIntf.GetNaklSendDPAStatus(docImpItem.pImpFilesCardCode, (long)docImpItem.pImpFilesIdForm);

                                if (docImpItem.pImpFilesCancelled == DocImpCancelled.DeletedMessage)
                                {
                                    error = sendNtStatus == NaklStatus.SENDED;
                                }

                                // When no card was created, the protocol gets the form code, file
                                // name, sender and first import error. Failures while building
                                // that text are swallowed, and ret is returned.
                                if (docImpItem.pImpFilesCardCode <= 0)
                                {
                                    try
                                    {
                                        StringBuilder message2 = new StringBuilder();
                                        message2.AppendFormat("Документ з кодом '{0}'\nУ файлі {1}\nВід контрагента з ЄДРПОУ '{2}' не було імпортовано\n",
                                            docImpItem.pImpFilesFormCharCode, header.GetValue(MailHeader.HeaderKeys.DPAAttachmentFN),
                                            header.GetValue(MailHeader.HeaderKeys.SenderFirm));
                                        message2.AppendFormat("Причина: {0}\n", docImpItem.ErrorList[0]);

                                        mailProto.AddText("Помилка під час прийому документа", message2.ToString());
                                    }
                                    catch
                                    {
                                    }

                                    return ret;
                                }
                                else
                                {
                                    if (!error)
                                    {
                                        mailProto.AddNewDocForERP(docImpItem.pImpFilesCardCode, docImpItem.pImpFilesFormCharCode, docImpItem.pImpFilesDocName);
                                    }

                                    if (mailAnswTransport.IsolatedMessage != null)
                                    {
                                        if (docImpItem.pImpFilesCancelled == DocImpCancelled.DeletedMessage)
                                        {
                                            mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Duplicate;
                                        }
                                        else
                                        {
                                            mailAnswTransport.IsolatedMessage.Result = IsolatedProcessing.MessageProcessResult.Successful;
                                        }
                                    }

                                    if (docImpItem.pImpFilesCardCode > 0)
                                    {
                                        ObjHelper.DocCryptCert.SaveDocCryptCert(docImpItem.pImpFilesCardCode,
                                            mailAnswTransport.EncipherCert);
                                    }

                                    // Each IMAGE element with a numeric STATE attribute and base64
                                    // text becomes a sign image; elements with an empty state or
                                    // empty text are skipped.
                                    XmlNodeList imgNodes = xmlDoc.SelectNodes("//NAKL/IMAGE");

                                    List<RepSignImage> imagesCollection = new List<RepSignImage>();

                                    if (imgNodes != null && imgNodes.Count > 0)
                                    {
                                        foreach (XmlNode img in imgNodes)
                                        {
                                            string stt = img.Attributes["STATE"].Value;

                                            if (!string.IsNullOrEmpty(stt) && !string.IsNullOrEmpty(img.InnerText))
                                            {
                                                imagesCollection.Add(new RepSignImage()
                                                {
                                                    Data = System.Convert.FromBase64String(img.InnerText),
                                                    SignState = (DocSignState)Convert.ToInt16(stt),
                                                });
                                            }
                                        }
                                    }

                                    // Received images are cleared before the new set is saved.
                                    // Signers found while unwrapping take precedence over the
                                    // transport's certificate list when any were found.
                                    _RepsIntf.ClearReceivedImages(docImpItem.pImpFilesCardCode);
                                    _RepsIntf.SaveDocSignImages(_Ctx.FirmCode, docImpItem.pImpFilesCardCode,
                                        imagesCollection,
                                        udpReceiverSignInfo.Count > 0 ? udpReceiverSignInfo : mailAnswTransport.SignCertList, true, 1, null);
                                }
                            }
                            else
                            {
                                // Without a DOCUMENT element the packet returns ret at once, so
                                // DOD1LNK elements are read only for packets that carry a
                                // document.
                                return ret;
                            }
                        }

                        // Each DOD1LNK element holds a linked document in base64. Its unwrap loop
                        // has no transportable case, so such a layer stops the loop at the default
                        // branch.
                        foreach (XmlNode docLinkNode in xmlDoc.SelectNodes("//NAKL/DOD1LNK"))
                        {
                            if (docLinkNode != null && !string.IsNullOrEmpty(docLinkNode.InnerXml))
                            {
                                byte[] cascadeNaklData = System.Convert.FromBase64String(docLinkNode.InnerXml);

                                if (cascadeNaklData != null && cascadeNaklData.Length > 0)
                                {
                                    byte[] tempBuff = cascadeNaklData;
                                    byte[] input = cascadeNaklData;
                                    string ext;
                                    int res = 0;
                                    byte[] message;

                                    USCBuffType type = UniCryptWrapper.Buffer_GetType(input);
                                    while (res == 0 && type != USCBuffType.INFOTYPE_UNDEFINED)
                                    {
                                        switch (type)
                                        {
                                            case USCBuffType.INFOTYPE_ENVELOPED:
                                            case USCBuffType.INFOTYPE_SIGNED:
                                            case USCBuffType.INFOTYPE_SIGNEDTIME:
                                                res = Mailer.SkipSign(input, out tempBuff, out ext, out message);
                                                input = tempBuff;
                                                break;
                                            case USCBuffType.INFOTYPE_PACKED:
                                                res = Mailer.UnpackBlock(input, out tempBuff);
                                                input = tempBuff;
                                                break;
                                            case USCBuffType.INFOTYPE_ENCRYPTEDKEYED:
                                            case USCBuffType.INFOTYPE_SIGNEDTIMECLEANUP:
                                            case USCBuffType.INFOTYPE_BANKING:
                                                res = Mailer.SkipTimestamp(input, out tempBuff);
                                                input = tempBuff;
                                                break;
                                            default:
                                                res = 14;
                                                break;
                                        }

                                        type = UniCryptWrapper.Buffer_GetType(input);
                                    }

                                    // The linked document is imported under a new GUID file name
                                    // with no duplicate check. Its journal operation stores the
                                    // original wrapped bytes, and ret becomes the operation result
                                    // of the last link processed.
                                    var docImpItem = ObjHelper.GetReps.ImportXMLDoc(Guid.NewGuid().ToString("N") + ".XML", input,
                                        _Ctx.FirmCode, false, true, null, _Ctx.IdUser, DocMoveType.TrueDoc,
                                        false, false, 0L, false, true, false, null, NaklCheckDuplicateOptions.None, true, null, false, null, false);

                                    ret = _RepsIntf.AddCardJournalOperWithSendStt(
                                        docImpItem.pImpFilesCardCode, docImpItem.pImpFilesFileName,
                                        OperFileType.OTHER, DocSendStt.DOD1, "",
                                        cascadeNaklData, null, 2,
                                        header.GetValue(MailHeader.HeaderKeys.SenderFirm), null, _Ctx.UserLogin,
                                        exchangeMsgWay);

                                    ObjHelper.DocCryptCert.SaveDocCryptCert(docImpItem.pImpFilesCardCode,
                                        mailAnswTransport.EncipherCert);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Branches that did not return earlier give back ret. This is either the caller's
            // value or the last value set by an import or journal call above.
            return ret;
        }
        #endregion
    }
}
