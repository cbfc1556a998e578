/*
 * Sends signed documents to their recipients and reports a SendResult for each file name. The
 * public SendBlock(SendParams) prepares the shared _SendContext and works through the recipients
 * one by one. For each recipient it resolves an address-book row through SeekAddr or GetAddrById,
 * gathers encryption certificates with GetRcvCertList, builds a mail header and passes everything
 * to the lower-level SendBlock overload. Multisided documents then go through
 * SendRTFDocumentsMultisided, and their results are merged in. When every file succeeds, the
 * stored document statuses are moved forward. SendPachka and GetDocSignNativeForPrivate are
 * standalone helpers that mark recipients for delayed sending and swap in native content.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitShared.Services;

namespace ZvitShared.Mechanics
{
    public partial class Mailer
    {
        /// <summary>
        /// Returns true only for ElectronMily when the post connection is on and the direct
        /// connection is off. In that case it also flags each recipient whose native content exists
        /// and is under 1,048,576 bytes for delayed sending. For example, 300,000 bytes is flagged,
        /// while 2,000,000 bytes or null content is not. Every other case returns false and leaves
        /// the list untouched.
        /// </summary>
        private static bool SendPachka(MailAddrType addrType, SendRecipientList docSignIds)
        {
            if (addrType != MailAddrType.ElectronMily)
                return false;
            if (ObjHelper.GetGlobalConfig.UsePostConnection && !ObjHelper.GetGlobalConfig.UseDirectConnection)
            {
                IReps reps = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps;
                for (int i = 0; i < docSignIds.Count; i++)
                {
                    var fileContent = docSignIds[i];
                    byte[] nativeContent = null;
                    // Only the native bytes filled through ref are inspected; the returned table
                    // is disposed on each pass.
                    using (RepDS.DOCSIGNDataTable docSignTable = reps.GetDocumentSigningData(null, fileContent.DocSignId, ref nativeContent))
                    {
                        if (nativeContent != null && nativeContent.Length < (1024 * 1024))
                        {
                            docSignIds[i].DelayedSending = true;
                        }
                    }
                    nativeContent = null;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies only to SpecOp sends where the row has a CARDCODE. The card's native data
        /// replaces the passed buffer, and the row's FILENAME is overwritten with the native file
        /// name. A null or empty result, another address type or a null CARDCODE returns the
        /// original buffer and leaves the row unchanged.
        /// </summary>
        private static byte[] GetDocSignNativeForPrivate(MailAddrType addrType, byte[] buff, RepDS.DOCSIGNRow docSignRow)
        {
            if (addrType == MailAddrType.SpecOp && !docSignRow.IsCARDCODENull())
            {
                string natFileName;
                byte[] natData = ObjHelper.GetReps.GetNativeDataForSign(Convert.ToInt64(docSignRow.CARDCODE), out natFileName);
                if (natData != null && natData.Length > 0)
                {
                    buff = natData;
                    docSignRow.FILENAME = natFileName;
                }
            }
            return buff;
        }
        #region SendRTFDocumentsMultisided
        /// <summary>
        /// SendBlock creates this context when it is still null, and both send paths overwrite its
        /// formcode and CardCode for each document.
        /// </summary>
        public SendContext SendContext
        {
            get
            {
                return _SendContext;
            }
        }

        /// <summary>
        /// Handles each multisided block in two passes. The first pass requires every side to get
        /// an address row and at least one receiver certificate. The second pass sends the sides in
        /// order. A failure in the first pass sends no side, and a failure in the second pass stops
        /// the remaining sides. Initial entries are keyed by the block's FileName, but send results
        /// are keyed by each side's FileName.
        /// </summary>
        private SendBlockResultList SendRTFDocumentsMultisided(SendParams par)
        {
            var reps = ((IReps)DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)));
            var zMail = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail;
            SendBlockResultList res = new SendBlockResultList();
            _SendContext.formcode = 0;
            // CardCode comes from the first block, or is 0 when the list is null or empty;
            // formcode is reset to 0.
            _SendContext.CardCode = par.SendBlockMultisided?.FirstOrDefault()?.CardCode ?? 0;
            var addrEmail = _SendContext.MailSettings == null ? string.Empty : _SendContext.MailSettings.EMAIL;
            MailAddrBookDS.ADDRBOOKRow addrRow = null;
            // Local cache of the address rows found so far. addrRows is a live query over this
            // table, so rows imported below are found by later lookups without calling SeekAddr
            // again.
            MailAddrBookDS.ADDRBOOKDataTable addBookTablForSend = new MailAddrBookDS.ADDRBOOKDataTable();
            var addrRows = addBookTablForSend.AsEnumerable();

            // Every block starts as SendNo, so a block that fails before sending still appears in
            // the result.
            foreach (SendBlockRecipient send in par.SendBlockMultisided)
                res.Add(send.FileName, SendResult.SendNo);
            foreach (SendBlockRecipient send in par.SendBlockMultisided)
            {
                SendBlockRecipientList sides = send.Sides;
                // Certificates gathered per side and keyed by AnswerID. AnswerID must be unique
                // among the sides of one block, because Dictionary.Add throws on a repeated key.
                Dictionary<string, List<byte[]>> attachCerts = new Dictionary<string, List<byte[]>>();
                var specOpUse = _SendContext.SpecOpUse;
                bool errorSidesCert = false;
                string hdn;
                ExchangeMsgWay ew;
                foreach (SendBlockRecipient param in sides)
                {
                    // A cached row must match the EDRPOU and also either the same department or,
                    // for a side without a department, a row whose RCVDEPT is a single space.
                    addrRow = addrRows.Where(row => row.Field<string>("RCVPARENT") == param.EDRPOU && ((string.IsNullOrEmpty(param.Dept) && row.Field<string>("RCVDEPT") == " ") || row.Field<string>("RCVDEPT") == param.Dept)).FirstOrDefault();
                    string edrpou = $"ЄДРПОУ: {param.EDRPOU}" + (string.IsNullOrEmpty(param.Dept) ? "" : $" Філія: {param.Dept}");
                    if (addrRow == null)
                    {
                        // On a cache miss the address book is searched, and a hit is imported into
                        // the local table for later sides and blocks.
                        addrRow = SeekAddr(_SendContext, param.EDRPOU, param.AddrBookId,zMail, param.Dept);
                        if (addrRow == null)
                        {
                            res[send.FileName] = SendResult.SendNo;
                            send.ErrorMessage = edrpou + Environment.NewLine + MailResource.ErrorNoAddrBookRecord;
                            MsgBox.Show(send.ErrorMessage, MessageBoxIcon.Hand);
                            errorSidesCert = true;
                            // Stops checking the rest of this block; errorSidesCert keeps the send
                            // pass from running.
                            break;
                        }
                        addBookTablForSend.ImportRow(addrRow);
                    }
                    // Stores the row's CODE on the side so the send pass can find the same row
                    // again by CODE.
                    param.AddrBookId = (long)addrRow.CODE;
                    List<byte[]> cert = new List<byte[]>();
                    GetRcvCertList(_Ctx.IdUser, cert, param.Dept, param, true, addrRow, reps, out hdn, true);
                    if (cert.Count > 0)
                    {
                        attachCerts.Add(param.AnswerID, cert);
                    }
                    else
                    {
                        // A side without a certificate fails like a missing address, but only
                        // ErrorMessage is set and no message box is shown.
                        res[send.FileName] = SendResult.SendNo;
                        send.ErrorMessage = edrpou + Environment.NewLine + MailResource.ErrNoRcvCertif;
                        errorSidesCert = true;
                        break;
                    }
                }
                if (!errorSidesCert)
                {
                    foreach (SendBlockRecipient param in sides)
                    {
                        // Re-reads the row from the local cache by CODE. A null row gives an empty
                        // e-mail and name in the header.
                        addrRow = addrRows.Where(row => row.Field<decimal>("CODE") == param.AddrBookId).FirstOrDefault();
                        MailHeader header = MakeHeaderForSend(
                            _SendContext, param.CardCode,
                            -1, param.FileName, addrEmail,
                            param.EDRPOU, param.Dept,
                            (addrRow == null || addrRow.IsRCVEMAILNull()) ? string.Empty : addrRow.RCVEMAIL,
                            (addrRow == null || addrRow.IsRCVNAMENull()) ? string.Empty : addrRow.RCVNAME,
                            param.KvtNum, par.AddHdr, param.SendStt, param.GovFileName, param.OrigPartnerFileName, param);

                        // Each side is sent with the certificates gathered for its AnswerID.
                        // specOpUse is shared across the sides of the block, so a route change
                        // made by one send carries over to the next.
                        SendResult result = SendBlock(
                            _SendContext, zMail, ref specOpUse, param.CharCode,
                            header, param.FileName, param.AnswerID, param.CardCode,
                            addrRow, param.EDRPOU, param.Dept, attachCerts[param.AnswerID],
                            param.Block, true, par.IsFinalAnsw, out hdn, out ew, null, ZFormPart.Signature, param, true, param.SpecOpFilename,
                            null, param.SendMessageAgain, param.UsePostamt, param.GovFileName, true);
                        // Any of the four OK variants is recorded as plain SendOk. The first other
                        // result is stored, hdn becomes the block's error text and the remaining
                        // sides are skipped.
                        if (result == SendResult.SendOk || result == SendResult.SendOKSODirect || result == SendResult.SendOKMail || result == SendResult.SendOKPostamt)
                        {
                            res[param.FileName] = SendResult.SendOk;
                            continue;
                        }
                        else
                        {
                            res[param.FileName] = result;
                            send.ErrorMessage = hdn;
                            break;
                        }
                    }
                }
            }
            return res;
        }
        #endregion

        #region SendBlock
        /// <summary>
        /// Returns a map from each recipient's FileName to its result. The method exits early when
        /// the user cancels address selection, when context initialisation fails or when mail
        /// settings are rejected. These early returns skip the final RefreshView, but the finally
        /// block still hides the wait message.
        /// </summary>
        public SendBlockResultList SendBlock(SendParams par)
        {
            DateTime pomDate = default(DateTime);
            string pomItn = null;
            var globalConfig = ObjHelper.GetGlobalConfig;
            if (_SendContext == null)
            {
                _SendContext = new SendContext(_Ctx);
            }
            // The document type and context card come from the first regular recipient. Without
            // regular recipients they come from the first multisided block, and formcode keeps its
            // earlier value.
            if (par.SendBlockRecipients.Count > 0)
            {
                par.SDocType = par.SendBlockRecipients[0].SDoc;
                var reps = ((IReps)DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)));
                _SendContext.formcode = reps.GetFormCodeByCardCode(par.SendBlockRecipients[0].CardCode);
                _SendContext.CardCode = par.SendBlockRecipients[0].CardCode;
            }
            else if ((par.SendBlockMultisided?.Count ?? 0) > 0)
            {
                par.SDocType = par.SendBlockMultisided[0].SDoc;
                _SendContext.CardCode = par.SendBlockMultisided[0].CardCode;
            }
            _SendContext.UseCadesCrypt = par.UseCadesCrypt;           
            ZvitData.MailAddrBookDS.ADDRBOOKRow sendTo = null;
            string rcvEDRPOU = null;
            string rcvDEPT = null;
            int intAddrType = -1;
            SendBlockResultList res = new SendBlockResultList();
            // Stays true only while every recipient has an AddrBookId, and an empty list also
            // leaves it true. Recipients with duplicate FileNames share one result entry.
            var useAnyRecipient = true;
            foreach (SendBlockRecipient param in par.SendBlockRecipients)
            {
                if (!res.ContainsKey(param.FileName))
                    res.Add(param.FileName, SendResult.SendNo);
                if (!param.AddrBookId.HasValue)
                    useAnyRecipient = false;
            }
            // For SDO, a single in-memory row with the configured e-mail and certificate serial
            // serves all recipients. The reuse check below never replaces it, because that check
            // runs only for ElectronMily, Postament and SpecOp.
            if (par.AddrType == MailAddrType.SDO)
            {
                sendTo = new ZvitData.MailAddrBookDS.ADDRBOOKDataTable().NewADDRBOOKRow();
                var spOp = new SpecOpHandler(_Ctx);
                sendTo.USESPECOP = 1;
                sendTo.RCVEMAIL = globalConfig.SDOEMail;
                sendTo.CERTSERIAL = globalConfig.SDOCertInn;
                spOp.Dispose();
            }
            else if (par.AddrType == MailAddrType.ElectronMily && !useAnyRecipient)
            {
                var portal = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps;
                // intAddrType starts at -1, so a preset type comes only from RcvId. RcvId must
                // then hold an integer, or Convert.ToInt32 throws.
                if (intAddrType == -1 && !string.IsNullOrEmpty(par.RcvId))
                    intAddrType = Convert.ToInt32(par.RcvId);
                if (intAddrType >= 0)
                    sendTo = _Ctx.ShowSelAddr(par.AddrType, intAddrType, false);
                else
                    sendTo = _Ctx.ShowSelAddr(par.AddrType);
                // A cancelled selection returns every file as SendNo, before any wait message or
                // context initialisation.
                if (sendTo == null)
                    return res;
            }
            object waitMessage = null;
            // The wait message is shown only when message boxes are allowed and a refresh is
            // requested. Otherwise null goes to Init and finally has nothing to hide.
            if (par.HideMsgBoxes == false && par.RefreshView)
                waitMessage = _Ctx.ShowWait(MailResource.WaitSend);
            try
            {
                bool hasErrors = false;
                SendResult waitInLim;
                // On failure the waitInLim value returned by Init is copied into every entry, so
                // callers see why nothing was sent.
                if (!_SendContext.Init(waitMessage, par.AddrType, par.SoEnabled, par.HideMsgBoxes, false, null, out waitInLim))
                {
                    foreach (var iKey in new List<string>(res.Keys))
                        res[iKey] = waitInLim;
                    return res;
                }
                if (!_SendContext.CheckMailSettings())
                    return res;
                //Фильтры должны отрабатывать всегда
                new IncomingMailFilters(_Ctx);
                if (par.SendBlockRecipients.Any(x => x.UsePostamt == false))
                    par.SendBlockRecipients.Sort(); //загружаем сертификаты подписчиков одним блоком
                string mailSender = string.Empty;
                string lastRcvEdpou = string.Empty;
                string lastRcvDept = string.Empty;
                bool? lastUsePostamt = null;
                long lastRcvAddrBookId = 0;
                // This baseline is restored before each recipient, after each send and after the
                // loop.
                bool saveCryptMail = _SendContext.CryptMail;
                foreach (SendBlockRecipient param in par.SendBlockRecipients)
                {
                    var reps = ((IReps)DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)));
                    var zMail = ((IZMail)DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)));
                    string msg;
                    ExchangeMsgWay exchangeWay;
                    // CryptMail is switched off for recipients that opt out of encryption. It is
                    // restored here and after the loop, so a recipient skipped by continue does
                    // not carry it over.
                    _SendContext.CryptMail = saveCryptMail;
                    if (param.CryptEMail == false)
                        _SendContext.CryptMail = false;
                    SpecOpUse specOpUse = _SendContext.SpecOpUse;
                    // The template is pushed before any address or certificate check, so it is
                    // pushed even for recipients that are later skipped.
                    PushRTFTemplateToServer(param, param.CardCode, _SendContext);
                    // Clearing the remembered id stops a later recipient that has an id from
                    // matching the previous row through a stale value.
                    if (!param.AddrBookId.HasValue)
                        lastRcvAddrBookId = 0;
                    if (par.AddrType == MailAddrType.ElectronMily || par.AddrType == MailAddrType.Postament || par.AddrType == MailAddrType.SpecOp)
                    {
                        // The previous row is reused only when postamt use, EDRPOU, department
                        // (with null treated as empty) and, if given, AddrBookId all equal the
                        // last prepared recipient. lastUsePostamt is null until the first success,
                        // so the first recipient always calls SeekAddr.
                        if (sendTo != null
                            && lastUsePostamt == param.UsePostamt
                            && lastRcvEdpou == param.EDRPOU
                            && (lastRcvDept ?? string.Empty) == (param.Dept ?? string.Empty)
                            && (param.AddrBookId == null || param.AddrBookId.Value == lastRcvAddrBookId))
                        {
                            //с прежней строкой можно работать
                        }
                        else
                        {
                            sendTo = SeekAddr(_SendContext, param.EDRPOU, param.AddrBookId, zMail, param.Dept);
                        }
                    }
                    // Link-only recipients may proceed without a row. Others fall back to
                    // GetAddrById when no GUID is set, then to a placeholder row for
                    // NotAnRecipient documents; otherwise they are skipped as SendNo with an
                    // ErrorMessage.
                    if (sendTo == null && !param.OnlyHref)
                    {
                        if (!param.UsePostamt)
                        {
                            if (string.IsNullOrEmpty(param.GUID))
                                sendTo = GetAddrById(_SendContext, param.EDRPOU);
                            if (sendTo == null)
                            {
                                if (param.SendStt == DocSendStt.NotAnRecipient)
                                {
                                    sendTo = new ZvitData.MailAddrBookDS.ADDRBOOKDataTable().NewADDRBOOKRow();
                                    sendTo.RCVPARENT = param.EDRPOU;
                                    sendTo.CERTSERIAL = param.EDRPOU;
                                    if (!string.IsNullOrEmpty(param.Dept))
                                        sendTo.RCVDEPT = param.Dept;
                                }
                                else
                                {
                                    string pis = ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.Nakpid ? "FREDO" : "M.E.Doc";
                                    string ms = "'" + param.PartnerName + "' " + "не використовує ЕДО " + pis + ". Для відправки документа скористайтесь посиланням на документ.";
                                    res[param.FileName] = SendResult.SendNo;
                                    param.ErrorMessage = ms;
                                    continue;
                                }
                            }

                            // An empty EDRPOU is filled from the row's CERTSERIAL, so the header
                            // and the reuse check have a value.
                            if (string.IsNullOrEmpty(param.EDRPOU))
                            {
                                param.EDRPOU = sendTo["CERTSERIAL"].ToString();
                            }
                        }
                        else //при использовании почтамта нам не нужны сведения о контрагенте
                        {
                            sendTo = new ZvitData.MailAddrBookDS.ADDRBOOKDataTable().NewADDRBOOKRow();
                            sendTo.RCVPARENT = param.EDRPOU;
                            sendTo.CERTSERIAL = param.EDRPOU;
                            if (!string.IsNullOrEmpty(param.Dept))
                                sendTo.RCVDEPT = param.Dept;
                        }
                    }
                    // A fresh list is created per recipient. For postamt sends it holds only the
                    // certificate loaded for the current user, because GetRcvCertList adds nothing
                    // when UsePostamt is set.
                    List<byte[]> certs = new List<byte[]>();
                    if (param.UsePostamt)
                    {
                        byte[] result = DMFEnvironment.GetObject<IDocFlowPostamt>().LoadCertificate(_Ctx.IdUser);
                        // A null certificate skips this recipient as SendErr.
                        if (result == null)
                        {
                            msg = "Не вдалося відправити документ через сервер ДПС";
                            res[param.FileName] = SendResult.SendErr;
                            param.ErrorMessage = msg;
                            continue;
                        }
                        if (certs.Count == 0)
                            certs.Add(result);
                    }
                    // rcvDEPT is refreshed from the row only for Postament, Gateway and SpecOp.
                    // For other types it keeps its earlier value, which is null at the start.
                    if (par.AddrType == MailAddrType.Postament || par.AddrType == MailAddrType.Gateway || par.AddrType == MailAddrType.SpecOp)
                    {
                        if (sendTo != null && !sendTo.IsRCVDEPTNull())
                        {
                            rcvDEPT = sendTo.RCVDEPT;
                        }
                        else
                        {
                            rcvDEPT = null;
                        }
                    }
                    // Partner certificates are looked up only for Postament, and document type
                    // 10200 skips AddSotaRcvCert. rcvEDRPOU receives the receiver code for the
                    // header and is null for postamt sends.
                    GetRcvCertList(_Ctx.IdUser, certs, rcvDEPT, param, par.AddrType == MailAddrType.Postament, sendTo, reps, out rcvEDRPOU, par.SDocType != 10200); 
                    // With encryption on and no certificate, the recipient is not sent. Only
                    // Postament marks it SendErr with a message; for other types it stays SendNo
                    // and is only logged.
                    if (param.UsePostamt == false && _SendContext.CryptMail && certs.Count == 0)
                    {
                        if (par.AddrType == MailAddrType.Postament)
                        {
                            msg = "Неможливо завантажити сертифікат для контрагента";
                            res[param.FileName] = SendResult.SendErr;
                            param.ErrorMessage = msg;
                        }
                        Logger.LogError(className + "SendBlock", string.Format("Couldn't find certificate for receiver {0}, {1}", param.AddrBookId, param.EDRPOU));
                    }
                    else
                    {
                        // These values feed the reuse check above and the link-only case below.
                        lastRcvEdpou = param.EDRPOU;
                        lastRcvDept = param.Dept;
                        lastUsePostamt = param.UsePostamt;
                        if (param.AddrBookId != null)
                            lastRcvAddrBookId = param.AddrBookId.Value;

                        // if alternative SMTP Server is settuped sender EMAIL will be taken from its properties
                        mailSender = (_SendContext.MailSettings == null) ? string.Empty
                            : _SendContext.MailSettings.EMAIL;
                        if (par.AddrType == MailAddrType.ElectronMily)
                        {
                            // A counterparty not flagged for the special operator is sent by plain
                            // mail; a link-only recipient without an address row keeps the route.
                            if (sendTo != null && (sendTo.IsUSESPECOPNull() || sendTo.USESPECOP == 0))
                                specOpUse = SpecOpUse.NoUseMail;
                        }
                        var sendStt = param.SendStt;
                        // An Unknown status is replaced by the status stored for this card.
                        if (sendStt == DocSendStt.Unknown)
                        {
                            sendStt = (DocSendStt)ObjHelper.GetReps.GetDocSendStt(param.CardCode);
                        }
                        // Link-only recipients use the EDRPOU and department just remembered, that
                        // is, their own values, instead of what GetRcvCertList returned.
                        if (param.OnlyHref)
                        {
                            rcvEDRPOU = lastRcvEdpou;
                            rcvDEPT = lastRcvDept;
                        }
                        MailHeader header = MakeHeaderForSend(
                            _SendContext, param.CardCode,
                            -1, param.FileName, mailSender,
                            rcvEDRPOU, rcvDEPT,
                            (sendTo == null || sendTo.IsRCVEMAILNull()) ? string.Empty : sendTo.RCVEMAIL,
                            (sendTo == null || sendTo.IsRCVNAMENull()) ? string.Empty : sendTo.RCVNAME,
                            param.KvtNum, par.AddHdr, sendStt, param.GovFileName, param.OrigPartnerFileName, param);
                        // These headers are optional, with -1 or null meaning not set, so a value
                        // of 0 is still written.
                        if (param.DocVer > -1)
                            header.Add(MailHeader.HeaderKeys.DocVer, param.DocVer.ToString());
                        if (param.RouteStage != null)
                            header.Add(MailHeader.HeaderKeys.ROUTESTAGECODE, param.RouteStage.Value.ToString());
                        if (param.PartnerCheckResult > -1)
                            header.Add(MailHeader.HeaderKeys.PARTNERCHECKRESULT, param.PartnerCheckResult.ToString());
                        if (!param.UsePostamt && par.AddrType == MailAddrType.Postament)
                        {
                            // The registration number and date are added only when present. The
                            // date is written as fourteen digits, year first, using the invariant
                            // culture.
                            ObjHelper.GetNakl.GetDPARegInfo(param.CardCode, ref pomDate, ref pomItn);
                            if (!string.IsNullOrEmpty(pomItn))
                                header.Add(MailHeader.HeaderKeys.DPA_REGNUM, pomItn);
                            if (pomDate > DateTime.MinValue)
                                header.Add(MailHeader.HeaderKeys.DPA_REGDATE, pomDate.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
                        }
                        // formcode and CardCode are set per recipient, overwriting the values
                        // taken from the first recipient.
                        _SendContext.formcode = reps.GetFormCodeByCardCode(param.CardCode);
                        _SendContext.CardCode = param.CardCode;

                        bool isAnswID = (!string.IsNullOrEmpty(param.AnswerID)) ? true : false;
                        SendResult result = SendBlock(
                            _SendContext, zMail, ref specOpUse, param.CharCode,
                            header, param.FileName, param.AnswerID, param.CardCode,
                            sendTo, rcvEDRPOU, rcvDEPT, certs,
                            param.Block, isAnswID, par.IsFinalAnsw,
                            out msg, out exchangeWay, null, ZFormPart.Signature, param, true,
                            param.SpecOpFilename, null, param.SendMessageAgain, param.UsePostamt, param.GovFileName,
                            false);
                        // The route left by the inner send is written back to the context and
                        // becomes the starting route of the next recipient.
                        if (specOpUse != _SendContext.SpecOpUse)
                            _SendContext.SpecOpUse = specOpUse;
                        _SendContext.CryptMail = saveCryptMail;
                        param.MsgWay = exchangeWay;
                        // hasErrors is reassigned for every sent recipient, so after the loop it
                        // reflects only the last one. The final check therefore also compares the
                        // SendOk count with the size of the map.
                        if (!(hasErrors = result != SendResult.SendOk && result != SendResult.SendOKSODirect && result != SendResult.SendOKMail && result != SendResult.SendOKPostamt))
                        {
                            result = SendResult.SendOk;
                            res[param.FileName] = SendResult.SendOk;
                        }
                        else
                        {
                            hasErrors = true;
                            // Duplicate and old-version results are kept as they are; every other
                            // failure becomes SendErr.
                            switch (result)
                            {
                                case SendResult.SendErrDuplicate:
                                case SendResult.SendErrOldVersion:
                                    break;
                                default:
                                    result = SendResult.SendErr;
                                    break;
                            }
                            res[param.FileName] = result;

                            Logger.LogError(className + "SendBlock", msg);
                            // The error box is suppressed when boxes are hidden, for duplicates
                            // and for two specific messages matched by substring. ErrorMessage is
                            // set in every case.
                            if (!_SendContext.HideMsgBoxes && res[param.FileName] != SendResult.SendErrDuplicate
                                && (!(msg??string.Empty).Contains("Використаний ліміт безкоштовного обміну документами в цьому місяці."))
                                && (!(msg ?? string.Empty).Contains("помилка при відправці по прямому з'єднанню")))
                                MsgBox.Show(msg, MessageBoxIcon.Hand);
                            param.ErrorMessage = msg;
                        }
                        // A registered static handler receives the normalised result and can stop
                        // the remaining recipients by returning true.
                        if (SendBlockRecipientList.SendMessageHandler != null && SendBlockRecipientList.SendMessageHandler(result))
                            break;
                    }
                } //end foreach
                _SendContext.CryptMail = saveCryptMail;
                // Multisided results overwrite any entry with the same key.
                if (par.SendBlockMultisided != null && par.SendBlockMultisided.Count > 0)
                {
                    var snda = SendRTFDocumentsMultisided(par);
                    foreach (var res_ in snda)
                        res[res_.Key] = res_.Value;
                }
                int successCount = 0;
                foreach (string iKey in res.Keys)
                    if (res[iKey] == SendResult.SendOk)
                        successCount++;
                // Status updates run only when every entry is SendOk. An empty map also passes,
                // but then there is no recipient to update.
                if (!hasErrors && successCount == res.Count) //if no errors have occured
                {
                    if(par.SendBlockRecipients.Count > 0)
                    {
                        for (int i = 0; i < par.SendBlockRecipients.Count; i++)
                        {
                            long cc = par.SendBlockRecipients[i].CardCode;
                            var nxtStt = par.SendBlockRecipients[i].SendStt;

                            // Only cards whose stored status is GeneratedForParterSignature
                            // change. They move to WaitingForCounterpartySignature when the
                            // recipient asked for it, and to GeneratedForOrganizationSignature
                            // otherwise, in both stores; SIDESIGN is then set to 2.
                            if (ObjHelper.GetReps.GetDocSendStt(cc) == (short)DocSendStt.GeneratedForParterSignature)
                            {
                                if(nxtStt == DocSendStt.WaitingForCounterpartySignature)
                                {
                                    ObjHelper.GetReps.SaveDocSTT(cc, (short)DocSendStt.WaitingForCounterpartySignature);
                                    ObjHelper.GetRTFs.SaveNextSendStt(cc, DocSendStt.WaitingForCounterpartySignature);
                                } else
                                {
                                    ObjHelper.GetReps.SaveDocSTT(cc, (short)DocSendStt.GeneratedForOrganizationSignature);
                                    ObjHelper.GetRTFs.SaveNextSendStt(cc, DocSendStt.GeneratedForOrganizationSignature);
                                }
                                ObjHelper.GetRTFs.UpdateRDCARDField(cc, "SIDESIGN", 2);
                            }
                        }                        
                    }
                    // The success box is based on the first recipient's card alone. It is skipped
                    // for covering forms, missing cards and Postament sends, but a card with a
                    // null FORM still gets it.
                    if (par.HideMsgBoxes == false && par.SendBlockRecipients.Count > 0)
                    {
                        long sttCardCode = par.SendBlockRecipients[0].CardCode;
                        RepDS.CARDFULLDataTable cardTable = ObjHelper.GetReps.GetCardByCardId(sttCardCode, false);
                        if (cardTable.Count > 0)
                        {
                            if (cardTable[0].IsFORMNull() || !NaklFunction.IsCoveringForm((int)cardTable[0].FORM))
                            {
                                if (par.AddrType != ZvitInterface.MailAddrType.Postament)
                                {
                                    MsgBox.Show(MailResource.SendOk, globalConfig.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit from the try block, including early returns and exceptions.
                if (waitMessage != null)
                    _Ctx.HideWait(waitMessage);
            }//end try
            // Reached only after a full run, because the early returns inside try skip it.
            if (par.HideMsgBoxes == false && par.RefreshView)
                _Ctx.RefreshView(true);
            return res;
        }

        /// <summary>
        /// Appends encryption certificates for one recipient to the caller's list and sets
        /// rcvEDRPOU. Postamt recipients get nothing added and a null rcvEDRPOU. Certificates
        /// already in the list are kept and count as found.
        /// </summary>
        private void GetRcvCertList(long userId, List<byte[]> rcvCertsList, string rcvDEPT, SendBlockRecipient signId,
            bool sendToPartner, ZvitData.MailAddrBookDS.ADDRBOOKRow addrRow, IReps repsIntf, out string rcvEDRPOU, bool addSota = true)
        {
            rcvEDRPOU = null;
            if (!signId.UsePostamt)
            {
                // The registry lookup dereferences addrRow, so a row is needed whenever encryption
                // is on for a partner that is not link-only. Certificates stored on the server are
                // merged with those from signed documents, and only non-empty data is kept.
                if (_SendContext.CryptMail && sendToPartner && !signId.OnlyHref)
                {
                    CertDS.CERTIFDataTable cert = ObjHelper.GetCert.GetCertReestr(addrRow.CERTSERIAL, addrRow.CERTSERIAL, new List<DocSignState>(1) { DocSignState.OnServer }, true, CertAppointment.Encryption, false, true, rcvDEPT);
                    cert.Merge(ObjHelper.GetCert.GetCertReestr(null, addrRow.CERTSERIAL, new List<DocSignState>(1) { DocSignState.SignDoc }, true, CertAppointment.Encryption, false, true, rcvDEPT));
                    if (cert.Count > 0)
                    {
                        foreach (CertDS.CERTIFRow row in cert.Rows)
                        {
                            if (!row.IsCERTDATANull() && row.CERTDATA.Length > 0)
                            {
                                rcvCertsList.Add(row.CERTDATA);
                            }
                        }
                    }
                }
                // A NotAnRecipient document without certificates is switched to link-only on the
                // recipient object itself, and the caller sees the change.
                if (rcvCertsList.Count == 0 && signId.SendStt == DocSendStt.NotAnRecipient)
                {
                    signId.OnlyHref = true;
                }
                if (rcvCertsList.Count == 0 && !signId.OnlyHref)
                {
                    // GetRcvCertForSend may swap the row, but only this method's copy of addrRow
                    // changes. In the else branch the receiver code is the row's CERTSERIAL, or
                    // null when there is no row or serial.
                    CertDS.CERTIFRow rcvCertRW = GetRcvCertForSend(_SendContext, signId.EDRPOU, repsIntf, ref addrRow, out rcvEDRPOU);
                    if (rcvCertsList.Count == 0 && rcvCertRW != null && !rcvCertRW.IsCERTDATANull() && rcvCertRW.CERTDATA.Length > 0)
                        rcvCertsList.Add(rcvCertRW.CERTDATA);
                }
                else
                {
                    rcvEDRPOU = (addrRow == null || addrRow.IsCERTSERIALNull()) ? null : addrRow.CERTSERIAL;
                }
                if (sendToPartner && rcvCertsList.Count > 0)
                {
                    // The document's own encryption certificate is added only after at least one
                    // receiver certificate was found.
                    byte[] docCryptCert = ObjHelper.DocCryptCert.GetDocCryptCert(signId.CardCode);
                    if (docCryptCert != null && docCryptCert.Any())
                    {
                        rcvCertsList.Add(docCryptCert);
                    }
                }
                // && binds tighter than ||, so this runs for partner sends with certificates and
                // for any link-only recipient. For a link-only recipient that is not a partner,
                // AddSotaRcvCert returns at once and only the organisation certificate, when
                // present, is added.
                if (sendToPartner && rcvCertsList.Count > 0 || signId.OnlyHref)
                {
                    if (addSota)
                    {
                        AddSotaRcvCert(userId, rcvCertsList, sendToPartner);
                    }
                    if (_SendContext?.OrgCertSk?.Cert != null)
                    {
                        rcvCertsList.Add(_SendContext.OrgCertSk.Cert);
                    }
                }
            }
        }

        /// <summary>
        /// Appends every non-empty encryption certificate returned for the user. It does nothing
        /// for non-partner sends or when no certificate is returned.
        /// </summary>
        public void AddSotaRcvCert(long userId, List<byte[]> rcvCertsList, bool sendToPartner)
        {
            if (!sendToPartner)
                return;
            CertDS.CERTIFDataTable encrCert = ObjHelper.GetWebSupport.GetSotaEncryptCert(userId);
            if (encrCert.Count == 0)
                return;
            foreach (CertDS.CERTIFRow row in encrCert.Rows)
            {
                if (!row.IsCERTDATANull() && row.CERTDATA.Length > 0)
                {
                    rcvCertsList.Add(row.CERTDATA);
                }
            }
        }
        #endregion
    }
}
