/*
 * Sends signed documents to mail recipients and returns a per-document result map. SendMailDirect
 * sends stored signing data, SendMailToPdr sends payloads supplied by the caller and can sign and
 * encrypt them, and SendPackets sends the stored portions of one signed document through
 * SendBlock. The two public methods share the same steps. They resolve an address-book row, load
 * the mail settings and pick folder or connection mode. They then fill a MailHeader with sender
 * and recipient fields and wrap the payload in a message block, except for Private. Next they
 * write the message to the outgoing folder or run SendThProc on a worker thread, and on success
 * they record a journal operation and call AfterSendMessage. Every result is first set to SendNo,
 * so any document that is skipped keeps that value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using DMF.Config;
using ZvitInterface;
using ZvitData;
using ZvitInterface.Mail;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitShared.GUIDispatchers;

namespace ZvitShared.Mechanics
{
    public partial class Mailer
    {
        /// <summary>
        /// Sends each portion listed for the parent's card code as its own block, in the order
        /// GetPortionCodeList returns. It stops at the first block that fails. It returns SendNo
        /// when the parent has no card code or no portions, SendErr after a failed block, and
        /// SendOk when every portion went out.
        /// </summary>
        internal SendResult SendPackets(SendContext sendParams, IZMail mailIntf, ref SpecOpUse specOpUse, MailHeader mailHdr, string answerID, MailAddrBookDS.ADDRBOOKRow addrRow,
                                        string rcvEDRPOU, string rcvDEPT, List<byte[]> rcvCertifLst,
                                        RepDS.DOCSIGNRow parentSignRow, bool isSOAnsw, bool isFinalAnsw, 
                                        IReps repsIntf, out string errMessage,
                                        out ExchangeMsgWay sendWay, SendRecipient signId = default, ZFormPart part = ZFormPart.FormPart0)
        {
            // Both out parameters are set before any early return, so callers always get defined
            // values. SendBlock overwrites them for each portion it sends.
            errMessage = string.Empty; sendWay = ExchangeMsgWay.UsualMessage;
            int cnt = 1;
            RepDS.PACKETDOCSIGNDataTable packetsDocSignTbl;
            RepDS.PACKETDOCSIGNRow packet;
            if (parentSignRow.IsCARDCODENull())
                return SendResult.SendNo;
            // A card without portions is treated like a card with no code: the header is left
            // untouched and nothing is sent.
            List<long> portionCodes = repsIntf.GetPortionCodeList(parentSignRow.CARDCODE);
            if (portionCodes.Count == 0)
                return SendResult.SendNo;
            SendResult rslt = SendResult.SendOk;
            byte[] data = null;
            foreach (long portionCode in portionCodes)
            {
                // The payload comes back through data by reference. The same variable is passed
                // for every portion.
                packetsDocSignTbl = repsIntf.GetPacketDocSign(null, portionCode, ref data);
                // The first row of the returned table is taken as the packet, so each portion code
                // must yield at least one row.
                packet = (RepDS.PACKETDOCSIGNRow)packetsDocSignTbl[0];
                // When a payload was returned, it replaces the row's DATA. AcceptChanges then
                // clears the row's modified state, so the swap is not left as a pending edit.
                if (data != null)
                {
                    packet.DATA = data;
                    packet.AcceptChanges();
                }
                // The header's DocCode is set to the current packet's file name before the send,
                // so each block is labelled with its own portion.
                mailHdr.Add(MailHeader.HeaderKeys.DocCode, packet.FILENAME);
                // SendBlock returning 0 is the only case treated as success. Any other value ends
                // the loop with SendErr.
                if (SendBlock(sendParams, mailIntf, ref specOpUse, null, mailHdr, packet.FILENAME, answerID, 0, addrRow, rcvEDRPOU, rcvDEPT,
                              rcvCertifLst, packet.DATA, isSOAnsw, isFinalAnsw, out errMessage, out sendWay, signId, part, signId) == 0)
                {
						// The sent state is recorded twice: on the in-memory row and through the
						// repository for the portion code.
						packet.STATE = (int)DocSendStt.SttSend;
                    repsIntf.SetPortionSendStt(portionCode, null, DocSendStt.SttSend);
                }
                else
                {
                    // Portions after the failed one are not attempted.
                    rslt = SendResult.SendErr;
                    break;
                }
                if (packetsDocSignTbl != null)
                {
                    packetsDocSignTbl.Dispose(); packetsDocSignTbl = null;
                }
                cnt++;
            }
            // DocCode is set back to the parent's file name on both the success and the error
            // path, so the caller's header again names the parent document.
            mailHdr.Add(MailHeader.HeaderKeys.DocCode, parentSignRow.FILENAME);
            return rslt;
        }

        /// <summary>
        /// Sends every listed signing id to recipients chosen by addrType. For SingleAddr the user
        /// picks one address in a dialog. For ToPerson the address is the address-book row with
        /// code rcvId. For other types each document's EDRPOU is looked up in the address book.
        /// Returns the result for each id.
        /// </summary>
        public SendResultList SendMailDirect(SendRecipientList docSignIds, MailAddrType addrType, long rcvId)
        {
            IGlobalConfig glConfig = ZvitInterface.ObjHelper.GetGlobalConfig;
            MailAddrBookDS.ADDRBOOKRow addrBookRow = null;
            MailAddrBookDS.MAILSERVERSRow mailSettRow = null;
            long docCode = -1;
            SendResultList sendResults = new SendResultList();

            // Every id starts as SendNo. docCode ends up as the last id in the list's current
            // order, before the sort below, and is only used to find the form part for the
            // SingleAddr dialog.
            foreach (SendRecipient item in docSignIds)
            {
                sendResults.Add(item.DocSignId, SendResult.SendNo);
                docCode = item.DocSignId;
            }
            // NotDefined sends nothing: no dialog, no wait indicator and no view refresh.
            if (addrType == MailAddrType.NotDefined)
                return sendResults;
            int okCnt;
            if (addrType == MailAddrType.SingleAddr)
            {
                // If no IReps is available, part becomes -1 and the address dialog opens without a
                // part filter.
                int part = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) is IReps repsIntf ? repsIntf.GetPartByDocSign(docCode) : -1;
                if (part >= 0)
                    addrBookRow = _Ctx.ShowSelAddr(addrType, part);
                else
                    addrBookRow = _Ctx.ShowSelAddr(addrType);
                // A cancelled dialog returns every id as SendNo.
                if (addrBookRow == null)
                    return sendResults;
            }
            else if (addrType == MailAddrType.ToPerson)
            {
                MailAddrBookDS.ADDRBOOKDataTable tabl = DMFEnvironment.GetObject<IZMail>().GetAddrByCode(rcvId);
                // A null table from GetAddrByCode leaves no recipient, and the method returns
                // before anything is sent.
                addrBookRow = tabl == null ? null : tabl[0];
                if (addrBookRow == null)
                    return sendResults;
            }
            // The wait indicator is shown before the try, so the finally hides it on every path,
            // including the early returns inside the try.
            object waitDlgAfterSignGrp = _Ctx.ShowWait(MailResource.WaitSend);
            try
            {
                // Without an IOrg implementation the whole send block is skipped, all ids stay
                // SendNo, and the view is still refreshed.
                if (DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IOrg)) is IOrg orgIntf)
                {
                    OrgDS.ORGRow orgRow = ((OrgDS.ORGDataTable)orgIntf.GetOrgInfo(_Ctx.FirmCode, _Ctx.FirmEDRPOU)).Rows[0] as OrgDS.ORGRow;
                    // errDone is set for the whole batch and is never reset. After the first
                    // failure, AfterSendMessage is skipped for every later document, and the final
                    // success box is not shown.
                    bool errDone = false;
                    MailXchgMode mailXchgMode = MailXchgMode.ByKonekt;
                    // Missing mail settings or failed folder settings end the send. Because these
                    // returns happen inside the try, RefreshView at the end is not reached.
                    mailSettRow = GetMailSettings();
                    if (mailSettRow == null)
                    {
                        MsgBox.Show(MailResource.ErrNoMailSettings, glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return sendResults;
                    }
                    if (!CheckMailFoldeSettings(mailSettRow))
                        return sendResults;
                    // Only USEFOLDERS equal to 1 selects folder exchange. A null or any other
                    // value keeps connection mode.
                    mailXchgMode = mailSettRow.IsUSEFOLDERSNull() || mailSettRow.USEFOLDERS != 1 ? MailXchgMode.ByKonekt : MailXchgMode.ByFolders;
                    IncomingMailFilters incomingMailFilters = new IncomingMailFilters(_Ctx);
                    // ediprpou holds the EDRPOU of the last resolved recipient. A document with
                    // the same code as the previous one reuses the address row instead of a new
                    // lookup. The sort below uses the list's own ordering, so this only helps when
                    // equal codes end up next to each other.
                    string ediprpou = string.Empty;
                    docSignIds.Sort();
                    byte[] dataForExp = null;
                    foreach (SendRecipient elt in docSignIds)
                    {
                        IReps repsIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps;
                        IZMail mailIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail;
                        // dataForExp is filled by reference with the document's data. It is shared
                        // across iterations and overwritten for each document.
                        RepDS.DOCSIGNDataTable docSingTable = repsIntf.GetDocumentSigningData(null, elt.DocSignId, ref dataForExp);
                        RepDS.DOCSIGNRow docSignRow = docSingTable.Count > 0 ? docSingTable[0] : null;
                        if (docSignRow != null)
                        {
							// The data is converted according to addrType and stored as SIGNFILE.
							// AcceptChanges keeps the row from counting as edited.
							dataForExp = GetDocSignNativeForPrivate(addrType, dataForExp, docSignRow);
							docSignRow.SIGNFILE = dataForExp;
                            docSignRow.AcceptChanges();
                            // A document without a signed file is skipped and stays SendNo.
                            if (!docSignRow.IsSIGNFILENull())
                            {
                                if (addrType != MailAddrType.SingleAddr)
                                { // пробуем подобрать адресата
                                    // The lookup runs when no row is cached or the code changed.
                                    // Example with ToPerson: the row chosen by rcvId is kept while
                                    // elt.EDRPOU is empty, because the empty code equals the
                                    // initial empty ediprpou. A document with code 12345678
                                    // replaces that row with the first address of that type for
                                    // the firm and code.
                                    if (addrBookRow == null || ediprpou != elt.EDRPOU)
                                    {
                                        if (string.IsNullOrEmpty(elt.EDRPOU))
                                            addrBookRow = null;
                                        else
                                        {
                                            MailAddrBookDS.ADDRBOOKDataTable rcvTable = mailIntf.GetAddrListByType(addrType, _Ctx.FirmCode, elt.EDRPOU);
                                            if (rcvTable != null && rcvTable.Rows.Count > 0)
                                                addrBookRow = rcvTable.Rows[0] as MailAddrBookDS.ADDRBOOKRow;
                                            else
                                                addrBookRow = null;
                                        }
                                    }
                                }
                                // When no address was found, the user is asked to pick one. The
                                // EDRPOU is passed as an int: "0012345" becomes 12345, and an
                                // empty, non-numeric or out-of-range value becomes 0.
                                if (addrBookRow == null)
                                {
                                    int rcvEDRPOU;
                                    try
                                    {
                                        if (string.IsNullOrEmpty(elt.EDRPOU))
                                            rcvEDRPOU = 0;
                                        else
                                            rcvEDRPOU = Convert.ToInt32(elt.EDRPOU);
                                    }
                                    catch
                                    {
                                        rcvEDRPOU = 0;
                                    }
                                    addrBookRow = _Ctx.ShowSelAddr(addrType, rcvEDRPOU);
                                }
                                // A cancelled dialog skips the document, which stays SendNo.
                                // addrBookRow stays null, so the next document triggers a new
                                // lookup or dialog.
                                if (addrBookRow != null)
                                {
                                    ediprpou = elt.EDRPOU;
                                    // The second constructor argument is true only when the
                                    // program runs in Konekt interop mode.
                                    MailHeader mailHdr = new MailHeader(false, glConfig.InteropMode == PrgInteropMode.Konekt);
                                    mailHdr.Add(MailHeader.HeaderKeys.DocCode, docSignRow.FILENAME);
                                    mailHdr.Add(MailHeader.HeaderKeys.SendEDRPOU, orgRow.EDRPOU);
                                    // The sender's EDRPOU is written both as the sender code and
                                    // as the unit code. The department, when present, is also
                                    // written twice below.
                                    mailHdr.Add(MailHeader.HeaderKeys.SendUnitCode, orgRow.EDRPOU);
                                    if (!orgRow.IsDEPTNull())
                                    {
                                        mailHdr.Add(MailHeader.HeaderKeys.SendDEPT, orgRow.DEPT);
                                        mailHdr.Add(MailHeader.HeaderKeys.SendPeer, orgRow.DEPT);
                                    }
                                    mailHdr.Add(MailHeader.HeaderKeys.SendOrgName, orgRow.NAME);
                                    mailHdr.Add(MailHeader.HeaderKeys.SendMail, mailSettRow == null ? string.Empty : mailSettRow.EMAIL);
                                    mailHdr.Add(MailHeader.HeaderKeys.RcvOrgName, addrBookRow.IsRCVNAMENull() ? string.Empty : addrBookRow.RCVNAME);
                                    mailHdr.Add(MailHeader.HeaderKeys.RcvMail, addrBookRow.RCVEMAIL);
                                    // The exchange time is local time as a 14-digit string, year
                                    // first and seconds last.
                                    mailHdr.Add(MailHeader.HeaderKeys.ExchTime, DateTime.Now.ToString("yyyyMMddHHmmss"));

                                    byte[] sendData;
                                    // For Private the raw signed file is sent without a message
                                    // block. The header is then used only for the AfterSendMessage
                                    // call.
                                    if (addrType == MailAddrType.Private)
                                    {
                                        sendData = docSignRow.SIGNFILE;
                                    }
                                    else
                                        sendData = MailMsgBlock.MakeBlock(_Ctx.IdUser, mailHdr, docSignRow.SIGNFILE);

                                    // If MakeBlock returns null, nothing is sent and the document
                                    // stays SendNo.
                                    if (sendData != null)
                                    {
                                        Logger.LogInfo(className + nameof(SendMailDirect), "Відправка файла: " + docSignRow.FILENAME);
                                        try
                                        {
                                            SendThParams sendThParams = new SendThParams(glConfig.CheckWebGtInterval);
                                            string eMail = addrBookRow.RCVEMAIL;
                                            // Writing to the outgoing folder is synchronous and
                                            // counts as success unless it throws.
                                            if (mailXchgMode == MailXchgMode.ByFolders)
                                            { // через папки
                                                WriteMessageToFolder(docSignRow.FILENAME, eMail, sendData, mailSettRow.FOLDEROUT);
                                                sendThParams.Error = false;
                                            }
                                            else
                                            { // через Конект
                                                // SendThProc runs on a worker thread and reports its
                                                // outcome through sendThParams. The UI thread joins
                                                // in 100 ms steps and calls DoEvents between them,
                                                // so the window and the wait indicator keep
                                                // processing messages, and other UI events can run
                                                // meanwhile.
                                                Thread thrd = new Thread(SendThProc);
                                                sendThParams.MailIntf = mailIntf;
                                                sendThParams.Data = sendData;
                                                sendThParams.EMail = eMail;
                                                sendThParams.FileName = docSignRow.FILENAME;
                                                sendThParams.WaitObject = waitDlgAfterSignGrp;
                                                thrd.Start(sendThParams);
                                                while (!thrd.Join(100))
                                                { // подождать завершения нити
                                                    Application.DoEvents();
                                                }
                                            }
                                            // Error and ErrMessage are read only after the thread
                                            // has ended, so no synchronisation is needed for them.
                                            if (sendThParams.Error)
                                            {
                                                sendResults[elt.DocSignId] = SendResult.SendErr;
                                                errDone = true;
                                                Logger.LogError(className + nameof(SendMailDirect), sendThParams.ErrMessage);
                                                MsgBox.Show(string.Format(MailResource.ErrSendMail, sendThParams.ErrMessage), glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                            }
                                            else
                                            {
                                                // A successful send adds a journal operation with
                                                // the sent state. It records the signed file, the
                                                // recipient type, the certificate serial when
                                                // present and the recipient e-mail.
                                                repsIntf.AddCardJournalOperWithSendStt(docSignRow.CARDCODE, docSignRow.FILENAME, OperFileType.OperFileNormal,
                                                                        DocSendStt.SttSend, "", docSignRow.SIGNFILE, null, addrBookRow.RCVTYPE, 
                                                                        addrBookRow.IsCERTSERIALNull() ? null : addrBookRow.CERTSERIAL,
                                                                        addrBookRow.RCVEMAIL, _Ctx.UserLogin);
                                                // The last address type is stored per card. ToPerson
                                                // is kept as is, and every other type is recorded as
                                                // SingleAddr.
                                                ZvitInterface.ObjHelper.GetReps.SetSNDLASTADRType(docSignRow.CARDCODE, addrType == MailAddrType.ToPerson ? MailAddrType.ToPerson : MailAddrType.SingleAddr);
                                                sendResults[elt.DocSignId] = SendResult.SendOk;
                                            }
                                        }
#pragma warning disable CS0168 // Але лог
                                        catch (Exception ex)
                                        {
                                            sendResults[elt.DocSignId] = SendResult.SendErr;
                                            errDone = true;
                                            Logger.LogException(className + nameof(SendMailDirect), ex);
                                            MsgBox.Show(string.Format(MailResource.ErrSendMail, ex.Message), glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                        }
#pragma warning restore CS0168
                                        // The post-send filter hook runs only while no document in
                                        // the batch has failed yet.
                                        if (!errDone)
                                        {
                                            incomingMailFilters.AfterSendMessage(addrType, mailHdr, elt.DocSignId, _Ctx.FirmCode);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The success box needs every id to be SendOk. Example: three ids with one
                    // skipped as SendNo give okCnt 2 against a count of 3, so no box is shown even
                    // though nothing failed.
                    okCnt = 0;
                    foreach (long key in sendResults.Keys)
                    {
                        if (sendResults[key] == SendResult.SendOk)
                            okCnt++;
                    }
                    if (!errDone && sendResults.Count == okCnt)
                    {
                        MsgBox.Show(MailResource.SendOk, glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

                    }
                }
            }
            finally
            {
                _Ctx.HideWait(waitDlgAfterSignGrp);
            }
            // The view is refreshed only when the try block finishes normally. Early returns and
            // exceptions leave it unrefreshed.
            _Ctx.RefreshView(true);
            return sendResults;
        }

        /// <summary>
        /// Sends each caller-supplied payload to the chosen recipient, signing and encrypting it
        /// with exchange certificates. The OK message and the wait indicator appear only when
        /// enableOkMsg is true. Returns the result for each item id.
        /// </summary>
        public SendResultList SendMailToPdr(SendToPdrParams sendParams, MailAddrType addrType, long rcvId, bool enableOkMsg)
        {
            MailAddrBookDS.ADDRBOOKRow addrBookRow = null;
            MailAddrBookDS.MAILSERVERSRow mailSettRow = null;
            SendResultList docCodes = new SendResultList();
            IGlobalConfig glConfig = ZvitInterface.ObjHelper.GetGlobalConfig;
            // In NonConnect mode the result is returned empty, without even SendNo entries.
            if (glConfig.InteropMode == PrgInteropMode.NonConnect)
                return docCodes;
            object waitDlgAfterSignGrp;
            bool errDone;
            int okCnt;
            // Every item id starts as SendNo, so items that are never reached report SendNo.
            foreach (var item in sendParams)			
            {
                docCodes.Add(item.Id, SendResult.SendNo);
            }

            if (addrType == MailAddrType.NotDefined)
                return docCodes;
            if (addrType == MailAddrType.SingleAddr)
            {
                // Unlike SendMailDirect, the single-address dialog is opened without a form part.
                addrBookRow = _Ctx.ShowSelAddr(addrType);
                if (addrBookRow == null)
                    return docCodes;
            }
            else if (addrType == MailAddrType.ToPerson || addrType == MailAddrType.Authority)
            {
                MailAddrBookDS.ADDRBOOKDataTable tabl = DMFEnvironment.GetObject<IZMail>().GetAddrByCode(rcvId);
                addrBookRow = tabl == null ? null : tabl[0];
                if (addrBookRow == null)
                    return docCodes;
            }
            errDone = false;
            // The wait handle is also passed to the send thread, which gets null when the
            // indicator is disabled.
            if (enableOkMsg)
                waitDlgAfterSignGrp = _Ctx.ShowWait(MailResource.WaitSend);
            else
                waitDlgAfterSignGrp = null;
            try
            {
                // signQuery lists the signing states configured for the firm. Its last entry
                // selects the firm's exchange certificates when no main-organisation certificate
                // is set.
                SignInfo[] signQuery = DocSignHelper.CreateSignQueueList(_Ctx.FirmCode);
                ICert certIntf = DMFEnvironment.GetObject<ICert>();
                CertDS certTbl;
                CertDS.CERTIFDataTable certForCryptTable;
                CertDS.CERTIFRow certForCrypt;
                CertDS.CERTIFRow certForSing = null;
                List<CertDS.CERTIFRow> xchgPDVCerts = new List<CertDS.CERTIFRow>();
                // Encryption for the recipient applies only when USECRYPT is set to a nonzero
                // value and a certificate serial is stored. Every registry entry with that serial
                // that is valid today is collected. Validity is checked by date: an entry whose
                // DTEND is today still counts, and a missing DTFROM counts as already valid.
                if (!addrBookRow.IsUSECRYPTNull() && addrBookRow.USECRYPT != 0 && !addrBookRow.IsCERTSERIALNull())
                {
                    // При шифровании берем сертификат получателя
                    certTbl = certIntf.GetSertReestr(0, addrBookRow.CERTSERIAL, CertAppointment.ForSertif);
                    foreach (CertDS.CERTIFRow cert in certTbl.CERTIF)
                    {
                        if (!cert.IsDTENDNull() && cert.DTEND >= DateTime.Now.Date &&
                            (cert.IsDTFROMNull() || cert.DTFROM <= DateTime.Now.Date))
                        {
                            xchgPDVCerts.Add(cert);   
                        }
                    }

                    // With encryption requested but no valid recipient certificate, the method
                    // stops after an error box. The finally block hides the wait indicator, and
                    // the view is not refreshed.
                    if (xchgPDVCerts.Count == 0)
                    {
                        MsgBox.Show(MailResource.ErrNoRcvCertif, System.Windows.Forms.MessageBoxIcon.Error);
                        return docCodes;
                    }

                    foreach (var cert in xchgPDVCerts)
                    {
                        // Certificate bytes are loaded separately for each collected entry.
                        // AcceptChanges keeps the rows unmodified.
                        cert.CERTDATA = certIntf.GetCertData(cert.CODE);
                        cert.AcceptChanges();
                    }
                }
                // The sender certificate comes from the main-organisation exchange serial when one
                // is set. Otherwise it comes from the firm's registry for the last sign state in
                // signQuery.
                certForCrypt = null;
                if (!string.IsNullOrEmpty(_Ctx.MainOrgXchgCert))
                {
                    certTbl = certIntf.GetSertReestr(0, _Ctx.MainOrgXchgCert, CertAppointment.ForSertif);
                    certForCryptTable = certTbl?.CERTIF;
                }
                else
                {
                    certForCryptTable = certIntf.GetSertReestr(_Ctx.FirmEDRPOU, _Ctx.FirmEDRPOU, signQuery[signQuery.Length - 1].SignState, true);
                }
                if (certForCryptTable != null)
                { // Выбираем сертификат отправителя
                    foreach (CertDS.CERTIFRow cert in certForCryptTable)
                    {
                        // The sender certificate is checked against the current time with strict
                        // comparisons, unlike the date-only check for the recipient. The first
                        // valid entry in table order wins.
                        if (!cert.IsDTENDNull() && cert.DTEND > DateTime.Now && (cert.IsDTFROMNull() || cert.DTFROM < DateTime.Now))
                        {
                            certForCrypt = cert;
                            break;
                        }
                    }
                }
                if (certForCrypt == null)
                {
                    MsgBox.Show(MailResource.ErrNoXchgCert, System.Windows.Forms.MessageBoxIcon.Error);
                    return docCodes;
                }
                certForCrypt.CERTDATA = certIntf.GetCertData(certForCrypt.CODE);
                certForCrypt.AcceptChanges();

                // The certificate's SIGNLEVEL is read as a sign state, and its position in
                // signQuery is searched. A state not in the queue leaves the index at -1.
                DocSignState docSignState = (DocSignState)certForCrypt.SIGNLEVEL;
                int appSignerIndex = -1;
                for (int i = 0; i < signQuery.Length; i++)
                {
                    if (signQuery[i].SignState == docSignState)
                    {
                        appSignerIndex = i;
                        break;
                    }
                }
                // With a main-organisation certificate and an empty sign queue, position 0 is
                // accepted even though nothing matched.
                if (!string.IsNullOrEmpty(_Ctx.MainOrgXchgCert) && signQuery.Length == 0)
                    appSignerIndex = 0;
                if (appSignerIndex < 0)
                {
                    MsgBox.Show(MailResource.ErrXchgCertNoSigner, System.Windows.Forms.MessageBoxIcon.Error);
                    return docCodes;
                }
                // The index is mirrored to count from the end. Example: a queue of 3 with a match
                // at 0 gives 2.
                appSignerIndex = signQuery.Length - appSignerIndex - 1;
                // The key is looked up in the cache by serial, sign state and the Stamp
                // appointment. When it is missing, the handler is asked to supply one, and
                // declining ends the send. The sender certificate is then replaced by the Stamp
                // certificate for the key's serial, when one is found.
                CertSk sertifKey = _Ctx.KeysCache.Get3(certForCrypt.SERIAL, docSignState, CertAppointment.Stamp);
                if (sertifKey == null)
                {
                    sertifKey = _Ctx.QueryAdditionalKeysWithCertHandler(certForCryptTable, docSignState);
                    if (sertifKey == null)
                        return docCodes;
                    CertDS.CERTIFDataTable certDt = ObjHelper.GetCert.GetCertBySerial(sertifKey.Serial, CertAppointment.Stamp);
                    if (certDt != null && certDt.Rows.Count > 0)
                        certForCrypt = certDt[0];
                }
                else if (_Ctx.DeclareCertNeedHandler != null)
                {
                    // When the key was already cached, the handler, if set, is told which
                    // certificate is in use.
                    _Ctx.DeclareCertNeedHandler(certForCrypt);
                }
                IOrg orgIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IOrg)) as IOrg;
                // The first organisation row for the firm code and EDRPOU supplies the sender
                // fields of every header.
                OrgDS.ORGRow orgRow = ((OrgDS.ORGDataTable)orgIntf.GetOrgInfo(_Ctx.FirmCode, _Ctx.FirmEDRPOU)).Rows[0] as OrgDS.ORGRow;
                MailXchgMode mailXchgMode = MailXchgMode.ByKonekt;
                mailSettRow = GetMailSettings();
                if (mailSettRow == null)
                {
                    MsgBox.Show(MailResource.ErrNoMailSettings, glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return docCodes;
                }
                if (!CheckMailFoldeSettings(mailSettRow))
                    return docCodes;
                // Only USEFOLDERS equal to 1 selects folder exchange. The repository and mail
                // interfaces below are fetched once for the whole batch.
                mailXchgMode = mailSettRow.IsUSEFOLDERSNull() || mailSettRow.USEFOLDERS != 1 ? MailXchgMode.ByKonekt : MailXchgMode.ByFolders;
                IncomingMailFilters incomingMailFilters = new IncomingMailFilters(_Ctx);
                IReps repsIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps;
                IZMail mailIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail;
                foreach (SendToPdrParam item in sendParams)
                {
                    MailHeader mailHdr = new MailHeader(false, glConfig.InteropMode == PrgInteropMode.Konekt);
                    mailHdr.Add(MailHeader.HeaderKeys.DocCode, item.FileName);
                    mailHdr.Add(MailHeader.HeaderKeys.SendEDRPOU, orgRow.EDRPOU);
                    mailHdr.Add(MailHeader.HeaderKeys.SendUnitCode, orgRow.EDRPOU);
                    if (!orgRow.IsDEPTNull())
                    {
                        mailHdr.Add(MailHeader.HeaderKeys.SendDEPT, orgRow.DEPT);
                        mailHdr.Add(MailHeader.HeaderKeys.SendPeer, orgRow.DEPT);
                    }
                    mailHdr.Add(MailHeader.HeaderKeys.SendOrgName, orgRow.NAME);
                    mailHdr.Add(MailHeader.HeaderKeys.SendMail, mailSettRow == null ? string.Empty : mailSettRow.EMAIL);
                    mailHdr.Add(MailHeader.HeaderKeys.RcvOrgName, addrBookRow.IsRCVNAMENull() ? string.Empty : addrBookRow.RCVNAME);
                    mailHdr.Add(MailHeader.HeaderKeys.RcvMail, addrBookRow.RCVEMAIL);
                    mailHdr.Add(MailHeader.HeaderKeys.ExchTime, DateTime.Now.ToString("yyyyMMddHHmmss"));
                    // SendType carries the item's document type as its numeric value.
                    mailHdr.Add(MailHeader.HeaderKeys.SendType, ((int)item.DocType).ToString());
                    // When DeptPdr is given, the name and DRFO keys are always added, as empty
                    // strings when unset, so the header always has all three keys.
                    if (!string.IsNullOrEmpty(sendParams.DeptPdr))
                    {
                        // Если нужно не своему ПДВ, а ПДВ этой ГОД
                        mailHdr.Add(MailHeader.HeaderKeys.DeptPdr, sendParams.DeptPdr);
                        if (!string.IsNullOrEmpty(sendParams.DeptPdrName))
                            mailHdr.Add(MailHeader.HeaderKeys.DeptPdrName, sendParams.DeptPdrName);
                        else
                            mailHdr.Add(MailHeader.HeaderKeys.DeptPdrName, string.Empty);
                        if (!string.IsNullOrEmpty(sendParams.DeptRepsDRFO))
                            mailHdr.Add(MailHeader.HeaderKeys.DeptRepsDRFO, sendParams.DeptRepsDRFO);
                        else
                            mailHdr.Add(MailHeader.HeaderKeys.DeptRepsDRFO, string.Empty);
                    }
                    // An extra signature with a timestamp is applied only when reports go to the
                    // main organisation and a main exchange certificate is set. A return value of
                    // 0 replaces item.Data, so the journal below also stores the signed data.
                    // Otherwise the original data is sent.
                    if (_Ctx.SendRepsToMain && 
                        !string.IsNullOrEmpty(_Ctx.MainOrgXchgCert) && 
                        SignHelper.MakeSignWithTSP(_Ctx, item.Data, out byte[] sign, sertifKey.Sk, sertifKey.Token, certForCrypt.CERTDATA, sertifKey.Pwd, true,
                                                   ZFormPart.NotDefined, false, false, _Ctx.FirmCode, SubSystems.Mail) == 0)
                    {
                        item.Data = sign;
                    }
                    byte[] sendData;
                    // For Private the payload is sent raw, without a block or encryption.
                    if (addrType == MailAddrType.Private)
                    {
                        sendData = item.Data;
                    }
                    else if (xchgPDVCerts.Count <= 1)
                    {
                        certForSing = xchgPDVCerts.Count == 1 ? xchgPDVCerts[0] : null;
                        sendData = MailMsgBlock.MakeBlock(_Ctx.IdUser, mailHdr, item.Data,
                        certForSing?.CERTDATA, certForCrypt.CERTDATA, sertifKey.Sk, sertifKey.Token, sertifKey.Pwd, certForSing != null);
                    }
                    else
                    {
                        // With several valid recipient certificates, all of their data is passed
                        // to MakeMULTIBlock.
                        List<byte[]> certsForCrypt = new List<byte[]>();

                        foreach (var cert in xchgPDVCerts)
                        {
                            certsForCrypt.Add(cert.CERTDATA);
                        }
                        sendData = MailMsgBlock.MakeMULTIBlock(_Ctx.IdUser, mailHdr, item.Data,
                            certsForCrypt, certForCrypt.CERTDATA, sertifKey.Sk, sertifKey.Token, sertifKey.Pwd);
                    }
                    // A null block leaves the item as SendNo without any message.
                    if (sendData != null)
                    {
                        Logger.LogInfo(className + nameof(SendMailToPdr), "Відправка файла: " + item.FileName);
                        try
                        {
                            SendThParams sendThParams = new SendThParams(glConfig.CheckWebGtInterval);
                            string eMail = addrBookRow.RCVEMAIL;
                            if (mailXchgMode == MailXchgMode.ByFolders)
                            { // через папки
                                WriteMessageToFolder(item.FileName, eMail, sendData, mailSettRow.FOLDEROUT);
                                sendThParams.Error = false;
                            }
                            else
                            { // через Конект
                                // The send runs on a worker thread. The UI thread joins in 100 ms
                                // steps and calls DoEvents, so the interface keeps processing
                                // messages until SendThProc finishes.
                                Thread thrd = new Thread(SendThProc);
                                Logger.LogInfo(className + nameof(SendMailToPdr), "По електронній пошті: " + addrBookRow.RCVEMAIL);
                                sendThParams.MailIntf = mailIntf;
                                sendThParams.Data = sendData;
                                sendThParams.EMail = eMail;
                                sendThParams.FileName = item.FileName;
                                sendThParams.WaitObject = waitDlgAfterSignGrp;
                                thrd.Start(sendThParams);
                                while (!thrd.Join(100))
                                { // подождать завершения нити
                                    Application.DoEvents();
                                }
                            }
                            if (sendThParams.Error)
                            {
                                docCodes[item.Id] = SendResult.SendErr;
                                errDone = true;
                                Logger.LogError(className + nameof(SendMailToPdr), sendThParams.ErrMessage);
                                MsgBox.Show(string.Format(MailResource.ErrSendMail, sendThParams.ErrMessage), glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            }
                            else
                            {
                                // The journal entry uses the item id as the card code. It records
                                // the recipient's parent instead of a certificate serial, and
                                // passes no e-mail.
                                repsIntf.AddCardJournalOperWithSendStt(item.Id, item.FileName, OperFileType.OperFileNormal,
                                                                       DocSendStt.SttSend, "", item.Data, null, addrBookRow.RCVTYPE,
                                                                       addrBookRow.IsRCVPARENTNull() ? string.Empty : addrBookRow.RCVPARENT,
                                                                       null, _Ctx.UserLogin);
                                docCodes[item.Id] = SendResult.SendOk;
                            }
                        }

#pragma warning disable CS0168 // Але лог
                        catch (Exception ex)
                        {
                            // An exception marks only this item SendErr. The loop continues with
                            // the next item, and errDone blocks the filter hook for the rest of
                            // the batch.
                            docCodes[item.Id] = SendResult.SendErr;
                            errDone = true;
                            Logger.LogException(className + nameof(SendMailToPdr), ex);
                            MsgBox.Show(string.Format(MailResource.ErrSendMail, ex.Message), glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
#pragma warning restore CS0168
                        if (!errDone)
                        {
                            incomingMailFilters.AfterSendMessage(addrType, mailHdr, item.Id, _Ctx.FirmCode);
                        }
                    }
                }
            }
            finally
            {
                // The indicator is hidden only if it was shown.
                if (enableOkMsg && waitDlgAfterSignGrp != null)
                    _Ctx.HideWait(waitDlgAfterSignGrp);
            }
            // The count and the refresh run after the finally, so early returns inside the try
            // skip them. The success box needs every item to be SendOk, no failure, and
            // enableOkMsg.
            okCnt = 0;
            foreach (long key in docCodes.Keys)
            {
                if (docCodes[key] == SendResult.SendOk)
                    okCnt++;
            }
            if (!errDone && docCodes.Count == okCnt && enableOkMsg)
            {
                MsgBox.Show(MailResource.SendOk, glConfig.PrgName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            _Ctx.RefreshView(true);
            return docCodes;
        }
    }

}
