/*
 * Sends signed documents to the recipients listed in SendParams and returns a SendResultList keyed
 * by DocSignId. For each recipient it loads the signed file, resolves an address-book row and the
 * recipient's encryption certificates, builds a MailHeader, and sends through SendPackets. When
 * that returns SendNo, it retries through SendBlock over other channels. The address row,
 * certificates, last EDRPOU, department and address-book id are kept between loop iterations, so
 * consecutive recipients with the same values reuse one lookup. Recipients marked for delayed
 * sending are sent after the loop as grouped e-mails, and their journal statuses are written only
 * then. While _Ctx collects ready-for-crypt blocks, journal writes are replaced by filling the
 * ContinuationProps of the matching ReadyForCryptDoc.
 */
using System;
using System.Collections.Generic;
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
using static ZvitData.CertDS;
using static ZvitData.RepDS;
using static ZvitInterface.ObjHelper;

namespace ZvitShared.Mechanics
{
    public partial class Mailer
    {
        /// <summary>
        /// Відправлення документів
        /// </summary>
        /// <param name="par">Параметри відправки</param>
        public SendResultList Send(SendParams par)
        {
            // Read once and used later for the SDO address, the SDO certificate serial and the
            // title of the final success box.
            IGlobalConfig globalConfig = GetGlobalConfig;
            // The context is stored in a field, so later calls reuse it. The settings for this
            // call are copied onto it below and by Init.
            if (_SendContext == null) _SendContext = new SendContext(_Ctx);

            // Collecting ready-for-crypt blocks forces DontSetStatuses. Both status-writing
            // branches then take the ContinuationProps path instead of writing to the journal.
            if (_Ctx.CollectReadyForCryptBlocks) par.DontSetStatuses = true;

            // Copied onto the context because SendPackets and SendBlock receive the context rather
            // than par.
            _SendContext.UseCadesCrypt = par.UseCadesCrypt;

            // Either preset by the address-type switch below or resolved per recipient in the main
            // loop. It survives between iterations so a matching recipient reuses it.
            MailAddrBookDS.ADDRBOOKRow addrRow = null;
            // Encryption certificates of the current recipient address. They are cleared only when
            // a new address row is looked up, so recipients sharing an address also share
            // certificates.
            List<byte[]> certs = new List<byte[]>();
            string ownerCert = null, dept = null, rcvName = null;
            // -1 means no document part was resolved. It is passed cast to ZFormPart into
            // SendPackets, so for address types other than DPGroup that call receives -1.
            int dips = -1;
            byte[] signBuff = null;

            SendResultList result = new SendResultList();

            // Stays true only if every recipient already carries an AddrBookId. In that case the
            // DPGroup case skips the interactive address selection.
            bool useForceAddrBook = true;

            long docSignId = -1;
            // Заготовка результатів відправлення
            foreach (SendRecipient sr in par.SendRecipients) {
                // Every recipient starts as SendNo. Recipients skipped later (no signing row, no
                // address, no certificate) keep that value or get a specific failure code.
                result.Add(sr.DocSignId, SendResult.SendNo);

                // After the loop this holds the DocSignId of the last recipient. For recipients
                // 11, 12 and 13 it ends as 13, and that document decides the part used for DPGroup
                // selection.
                docSignId = sr.DocSignId;
                if (!sr.AddrBookId.HasValue) 
                    useForceAddrBook = false;
            }

            string rcvKvedp = string.Empty;
            string dept2 = string.Empty;

            switch (par.AddrType)
            {
                // Призначений оператору системи
                case MailAddrType.SDO:
                    // For SDO the address is an in-memory row that is not added to the address
                    // book. It is built from the global config with USESPECOP set to 1.
                    addrRow = new MailAddrBookDS.ADDRBOOKDataTable().NewADDRBOOKRow();
                    ZvitShared.Services.SpecOpHandler specOp = new ZvitShared.Services.SpecOpHandler(_Ctx);
                    addrRow.USESPECOP = 1;
                    addrRow.RCVEMAIL = globalConfig.SDOEMail;
                    addrRow.CERTSERIAL = globalConfig.SDOCertInn;
                    specOp.Dispose();
                    break;
                // Призначений державній установі
                // Вибираємо потрібну установу, якщо не вибран адрес-генератор (заміна певного призначення установи)
                case MailAddrType.DPGroup:
                    // With every recipient bound to an address-book entry, no selection dialog is
                    // shown and addrRow stays null until the loop resolves it.
                    if (!useForceAddrBook)
                    {
                        if (par.RcvId == "27")
                        {
                            dips = 27;
                        }
                        // The part comes from the last recipient's document. If it gives -1 and
                        // RcvId is present, RcvId is parsed as an integer, and Convert.ToInt32
                        // throws on non-numeric text.
                        dips = (DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps).GetPartByDocSign(docSignId);
                        if (dips == -1 && !string.IsNullOrEmpty(par.RcvId))
                        {
                            dips = Convert.ToInt32(par.RcvId);
                        }
                        if (dips >= 0)
                        {
                            // For the Firms part, the selection is additionally narrowed by the
                            // form part group of the same document.
                            if (dips == (int)ZFormPart.Firms)
                            {
                                int dipsgr = ObjHelper.GetReps.GetFormPrtGrpByDocSign(docSignId);
                                addrRow = _Ctx.ShowSelAddr(new[] { par.AddrType }, dips, false, dipsgr);
                            }
                            else
                            {
                                addrRow = _Ctx.ShowSelAddr(par.AddrType, dips, false);
                            }
                            // Seeding rcvKvedp with the first recipient's EDRPOU lets that
                            // recipient keep the address just chosen. This happens only if the
                            // recipient has no AddrBookId and no department, because dept2 and
                            // prevAddrBookID start empty.
                            if (addrRow != null && par.SendRecipients.Count > 0)
                                rcvKvedp = par.SendRecipients[0].EDRPOU;
                        }
                        else
                        {
                            // With no part known, the selection dialog is shown for the address
                            // type alone.
                            addrRow = _Ctx.ShowSelAddr(par.AddrType);
                        }
                        // A null row (selection cancelled) returns every result as SendNo before
                        // any wait window is shown.
                        if (addrRow == null) return result;
                    }
                    break;
                default:
                    break;
            }

            object hideWait = null;
            // The wait window is shown only when message boxes are allowed and a view refresh was
            // requested. The finally block hides it on every path out of the try, including the
            // early returns.
            if (!par.HideMsgBoxes && par.RefreshView) hideWait = _Ctx.ShowWait(MailResource.WaitSend);

            // These are captured before the try. envelopeSender is what AfterSendMessage receives
            // for both immediate and batched sends.
            long envelopeSender = _Ctx.FirmCode;
            string envelopeSenderDept = _Ctx.FirmEDRPOU;
            string envelopeSenderCompanyDept = _Ctx.FirmDept;

            try
            {
                bool delayedSend;

                bool sendError = false;
                // Defaults to true. Only the first recipient's document is examined to change it,
                // and the result is copied onto the context for the whole call.
                bool messageSignedByUser = true;
                bool isCoveringFormIncluded = false;

                if (par.SendRecipients.Count > 0)
                {
                    if (par.Counters != null)
                        par.Counters.AllMsgCnt = par.SendRecipients.Count;

                    // The first recipient's document also decides the card code, the form code and
                    // whether a covering form is included.
                    long currDocSignId = par.SendRecipients[0].DocSignId;

                    if (currDocSignId > 0)
                    {
                        var docData = ObjHelper.GetReps.GetDocSignRowWithOutData(null, currDocSignId);
                        if (docData != null && docData.Rows.Count > 0 &&
                            !docData[0].IsCARDCODENull())
                        {
                            // A document in the UserRead state is treated as not signed by the
                            // user. A TTN file type overrides this back to true.
                            if (!docData[0].IsSTATENull())
                                messageSignedByUser = docData[0].STATE != (decimal)ZvitInterface.DocSignState.UserRead;

                            if (!messageSignedByUser && // При передачі додаткової інформації при передачі ТТН не беремо до уваги статус підписання вкладу
                                !docData[0].IsFILETYPENull() && docData[0].FILETYPE == (decimal)DOCSIGNRow.FileType.TTN)
                            {
                                messageSignedByUser = true;
                            }

                            // CardCode and formcode are stored on the context before Init. A
                            // covering form here disables batched sending for the whole call.
                            long cardCode = Convert.ToInt64(docData[0].CARDCODE);
                            long formCode = ObjHelper.GetReps.GetFormCodeByCardCode(cardCode);
                            _SendContext.CardCode = cardCode;
                            if (formCode > 0)
                            {
                                if (NaklFunction.IsCoveringForm(formCode))
                                {
                                    isCoveringFormIncluded = true;
                                }
                                _SendContext.formcode = formCode;
                                NaklFunction.IsPDVbyMain((int)formCode);
                            }
                        }
                    }
                }

                // The signed-by-user flag must be on the context before Init, which receives the
                // context's state.
                _SendContext.MessageSignedByUser = messageSignedByUser;

                SendResult sendResult;
                // On failure, every prepared result is overwritten with the single code Init
                // returned. The wait window is closed by finally, but the view refresh at the end
                // is skipped.
                if (!_SendContext.Init(hideWait, par.AddrType,
                      par.SoEnabled, par.HideMsgBoxes, false, par.MailSettings, out sendResult))
                {
                    foreach (long key in result.Keys.ToList())
                    {
                        result[key] = sendResult;
                    }

                    return result;
                }

                // A false return leaves every result as SendNo, and the refresh at the end is
                // skipped in this case too.
                if (!_SendContext.CheckMailSettings()) return result;

                // Пачка ще не введена в ел пошту - просто зберігаємо результат операції - для відправлення пакету в кінці
                delayedSend = !isCoveringFormIncluded && SendPachka(par.AddrType, par.SendRecipients);

                // Maps DocSignId to the signed file of each recipient going into the batch.
                // Entries are removed when a recipient is skipped, so the post-loop status pass
                // covers only recipients that got through the main loop.
                Dictionary<long, byte[]> ExportedSignFiles = new Dictionary<long, byte[]>();
                IncomingMailFilters incomingFilters = new IncomingMailFilters(_Ctx);

                // сортуємо одержувачів
                par.SendRecipients.Sort();

                // 0 means no previous address-book id. It is reset to 0 for recipients without an
                // AddrBookId, so such a recipient never matches on id alone.
                long prevAddrBookID = 0;
                IReps Zv = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps;
                IZMail Mail = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail;
                // Headers of batched recipients are kept here for AfterSendMessage after the
                // batch. Recipients missing here fall back to par.AddHdr.
                Dictionary<long, MailHeader> delayedSendHeaders = new Dictionary<long, MailHeader>();

                foreach (SendRecipient sr in par.SendRecipients)
                {
                    // Получаем необходимую информацию о подписанном документе
                    DOCSIGNDataTable dTable = Zv.GetDocumentSigningData(null, sr.DocSignId, ref signBuff);
                    // signBuff is filled through ref by the call. Without a signing row the
                    // recipient is skipped and keeps SendNo without an error message.
                    DOCSIGNRow signRow = dTable.Count > 0 ? dTable[0] : null;

                    SpecOpUse recipientSpecOpUse = _SendContext.SpecOpUse;   // Спец приинимає сторона
                    if (signRow != null)
                    {
                        // The form code is used only at the end of the iteration, for the cargo
                        // flag on the waybill.
                        long formcode = GetReps.GetFormCodeByCardCode(signRow.CARDCODE);
                        // The buffer is prepared for this address type and stored back into the
                        // row. AcceptChanges then clears the row's modified state, so the row does
                        // not show up as pending changes.
                        signBuff = GetDocSignNativeForPrivate(par.AddrType, signBuff, signRow);
                        signRow.SIGNFILE = signBuff;

                        signRow.AcceptChanges();

                        if (!signRow.IsSIGNFILENull())
                        {
                            // Если делается передача в би через пачку - то подложить откр информацию чисто для пачки
                            if (delayedSend && sr.DelayedSending)
                                ExportedSignFiles.Add(sr.DocSignId, signRow.SIGNFILE);

                            if (!sr.AddrBookId.HasValue)
                                prevAddrBookID = 0;
                            // For these four address types the cached row is checked against the
                            // current recipient. A change in EDRPOU, address-book id or department
                            // forces a new lookup.
                            if (par.AddrType == MailAddrType.DPGroup ||
                                par.AddrType == MailAddrType.EMail ||
                                par.AddrType == MailAddrType.fileExchng ||
                                par.AddrType == MailAddrType.Bank)
                            {
                                // Если KVED не совпадает ищем нового адресата и очищаем сертификаты
                                // Дополнительно проверяем адрес записи в адресной книге даже если E-DRPOU совпадает
                                // поскольку такие адреса могут быть в группе или если это адреса фирмы-отправителя

                                if (addrRow == null ||                                  // не розабрались с адресною книгою
                                  ((rcvKvedp ?? string.Empty) != (sr.EDRPOU ?? string.Empty) || // окремо сверяємо ЄДРПОУ
                                   (sr.AddrBookId.HasValue && sr.AddrBookId.Value != prevAddrBookID) || // сверяємо АБ Ід
                                    (sr.Dept ?? string.Empty) != (dept2 ?? string.Empty))) // сверяємо підрозділ!
                                {
                                    // The old certificates belong to the previous address, so they
                                    // are cleared together with the new lookup.
                                    addrRow = SeekAddr(_SendContext, sr.EDRPOU, sr.AddrBookId, Mail, sr.Dept);

                                    certs.Clear();
                                }
                            }

                            if (addrRow == null)
                            {
                                // Second chance for every address type: look the address up by
                                // EDRPOU alone.
                                addrRow = GetAddrById(_SendContext, sr.EDRPOU);
                            }

                            if (addrRow == null)
                            {
                                // Without an address the recipient is skipped, marked SendNo with
                                // a message, and removed from the batch.
                                result[sr.DocSignId] = SendResult.SendNo;
                                sr.ErrorMessage = MailResource.ErrorNoAddrBookRecord;
                                ExportedSignFiles.Remove(sr.DocSignId);

                                continue;
                            }
                            else
                            {
                                // The resolved code is written back to the recipient and becomes
                                // prevAddrBookID below. If a recipient without an id resolves to
                                // 5, the next recipient with id 5 reuses the row.
                                sr.AddrBookId = (long)addrRow.CODE;
                            }

                            // Для цих типів адрес встановлюємо підрозділ
                            if (par.AddrType == MailAddrType.EMail || 
                                par.AddrType == MailAddrType.DocFlow ||
                                par.AddrType == MailAddrType.Bank)
                            {
                                // dept is declared outside the loop. For other address types it
                                // keeps the value of an earlier iteration, or null.
                                dept = sr.Dept;
                            }

                            // Если это не письмо "Отказ от получения документов" - берем сертификат почтового пользователя
                            if (!_SendContext.IsCertRevokeSignedByUser)
                            {
                                // For encrypted e-mail, the registry is queried by the address
                                // serial. Signed certificates are merged with unconfirmed ones,
                                // and only rows with certificate data are kept.
                                if (certs.Count == 0 && _SendContext.CryptMail && par.AddrType == MailAddrType.EMail)
                                {
                                    CERTIFDataTable certif = GetCert.GetCertReestr(
                                        addrRow.CERTSERIAL,
                                        addrRow.CERTSERIAL,
                                        new List<DocSignState>() { DocSignState.Signed },
                                        true,
                                        CertAppointment.eMail,
                                        false,
                                        true, dept);

                                    certif.Merge(GetCert.GetCertReestr(null,
                                        addrRow.CERTSERIAL,
                                        new List<DocSignState>() { DocSignState.Unconfirmed },
                                        true, CertAppointment.eMail, false,
                                        true, dept));

                                    if (certif.Count > 0)
                                    {
                                        foreach (CERTIFRow row in certif.Rows)
                                            if (!row.IsCERTDATANull())
                                                certs.Add(row.CERTDATA);
                                    }
                                }

                                if (certs.Count == 0)
                                {
                                    // The fallback can also replace addrRow through ref and
                                    // returns the certificate owner through out.
                                    CERTIFRow rcvCertRow = GetRcvCertForSend(_SendContext, sr.EDRPOU, Zv, ref addrRow, out ownerCert);
                                    if (rcvCertRow != null && !rcvCertRow.IsCERTDATANull())
                                        certs.Add(rcvCertRow.CERTDATA);
                                }
                                else
                                {
                                    // When certificates came from the registry, the owner is the
                                    // address row's serial.
                                    ownerCert = addrRow.IsCERTSERIALNull() ? null : addrRow.CERTSERIAL;
                                }
                                
                                // Encryption is required but no certificate exists, so the
                                // recipient gets SendNoCiferCert and is dropped from the batch.
                                if (_SendContext.CryptMail && certs.Count == 0)
                                {
                                    Logger.LogWarning($"{className}GetRcvCertForSend", $"Couldn't find certificate for receiver {sr.AddrBookId}, {sr.EDRPOU}");
                                    result[sr.DocSignId] = SendResult.SendNoCiferCert;
                                    ExportedSignFiles.Remove(sr.DocSignId);
                                    continue;
                                }
                            }

                            // These values are remembered for the comparison at the next
                            // recipient.
                            rcvName = addrRow.IsRCVNAMENull() ? null : addrRow.RCVNAME;
                            rcvKvedp = sr.EDRPOU; dept2 = sr.Dept;
                            prevAddrBookID = sr.AddrBookId ?? prevAddrBookID;
                            // Own mailbox from the mail settings, or empty when the context has no
                            // settings.
                            string emailRcver = _SendContext.MailSettings == null ? string.Empty : _SendContext.MailSettings.EMAIL;

                            sendError = false;

                            // Пробуем определить использовать ли контрольный сервер для данного адресата
                            if (par.AddrType == MailAddrType.DPGroup && (addrRow.IsUSESPECOPNull() || addrRow.USESPECOP == 0))
                            {
                                recipientSpecOpUse = SpecOpUse.NoUseMail;
                            }

                            // The part is looked up again from the row's own code. It drives the
                            // header and the fallback sends, while SendPackets receives dips.
                            int docPart = Zv.GetPartByDocSign((long)signRow.CODE);
                            MailHeader Header = MakeHeaderForSend(_SendContext, signRow.CARDCODE, docPart, signRow.FILENAME, emailRcver,
                                ownerCert, dept, addrRow["RCVEMAIL"].ToString(),
                                rcvName,
                                sr.KvtNum, par.AddHdr, sr.SendStt, null, null, sr);

                            // -1 means no document version, and then no header key is added.
                            if (sr.DocVer > -1)
                                Header.Add(MailHeader.HeaderKeys.DocVer, sr.DocVer.ToString());

                            // для пачки складаємо хедери
                            if (delayedSend && sr.DelayedSending) delayedSendHeaders[sr.DocSignId] = Header;

                            // Primary attempt. SendPackets can change recipientSpecOpUse through
                            // ref, and also returns the error text and the channel used.
                            result[sr.DocSignId] = SendPackets(_SendContext, Mail,
                                ref recipientSpecOpUse, Header, sr.AnswerID, addrRow, ownerCert, dept,
                                certs, signRow, par.IsSOAnsw, par.IsFinalAnsw, Zv,
                                out var Err, out ExchangeMsgWay msgWay, sr, (ZFormPart)dips);
                            // The channel decision is copied back to the context. The next
                            // recipient starts from it, because recipientSpecOpUse is re-read from
                            // the context at the top of each iteration.
                            if (_SendContext.SpecOpUse != recipientSpecOpUse)
                                _SendContext.SpecOpUse = recipientSpecOpUse;

                            // Only SendNo leads to fallback attempts. Any other non-OK result goes
                            // to the final else and counts as a send error.
                            if (result[sr.DocSignId] == SendResult.SendOk) sendError = false;
                            else if (result[sr.DocSignId] == SendResult.SendNo)
                            {
                                // Пытаемся отправить не по основному каналу
                                byte[] expSigFie = signRow.IsSIGNFILENull() ? null : signRow.SIGNFILE;

                                // With guaranteed delivery, the fallback depends on the address
                                // type. Without it, a single SendBlock is tried in the else below.
                                if (UseGuaranteedDelivery())
                                {
                                    // DPGroup: the control server is switched off for the context
                                    // and mail is forced. This attempt gets FolderExportCounters,
                                    // unlike the other guaranteed-delivery attempts.
                                    if (_SendContext.AddrType == MailAddrType.DPGroup)
                                    {
                                        // отправка по почте через сервер контоля
                                        _SendContext.SoEnabled = false;
                                        recipientSpecOpUse = SpecOpUse.NoUseMail;

                                        sendError = SendBlock(_SendContext, Mail, ref recipientSpecOpUse, sr.CharCode, Header,
                                            signRow.FILENAME, sr.AnswerID,
                                            signRow.IsCARDCODENull() ? 0 : signRow.CARDCODE, 
                                            addrRow, ownerCert, dept, certs,
                                            expSigFie,
                                            par.IsSOAnsw, par.IsFinalAnsw, out Err, out msgWay, sr, (ZFormPart)docPart,
                                            sr, true, null, par.FolderExportCounters, false, false, null, false) != SendResult.SendOk;

                                        if (_SendContext.SpecOpUse != recipientSpecOpUse)
                                            _SendContext.SpecOpUse = recipientSpecOpUse;
                                    }
                                    else
                                    {
                                        // In silent mode, a non-bank send that was not direct is
                                        // marked failed with a fixed message. The condition below
                                        // then skips the further attempts.
                                        if (_SendContext.AddrType != MailAddrType.Bank &&
                                            recipientSpecOpUse != SpecOpUse.YesUseDirect &&
                                            _SendContext._HideMsgBoxes)
                                        {
                                            sendError = true;
                                            Err = "Помилка відправки документа по прямому з'єднанню. Перевірте налаштування з'єднання в параметрах системи.";
                                        }

                                        // Any error text from the attempts so far is shown in a
                                        // sub-panel rather than a message box.
                                        if (UseGuaranteedDelivery() && !string.IsNullOrEmpty(Err))
                                        {
                                            _Ctx.AddSubPanelWithText(Err);
                                        }

                                        // Пытаемся отправить не по основному каналу
                                        if (!sendError || !_SendContext._HideMsgBoxes)
                                        {
                                            sendError = SendBlock(_SendContext, Mail, ref recipientSpecOpUse, sr.CharCode, Header,
                                                signRow.FILENAME, sr.AnswerID,
                                                signRow.IsCARDCODENull() ? 0 : signRow.CARDCODE, 
                                                addrRow, ownerCert, dept, certs,
                                                expSigFie,
                                                par.IsSOAnsw, par.IsFinalAnsw, out Err, out msgWay, sr, (ZFormPart)docPart,
                                                sr, true, null, null, false, false, null, false) != SendResult.SendOk;

                                            if (_SendContext.SpecOpUse != recipientSpecOpUse)
                                                _SendContext.SpecOpUse = recipientSpecOpUse;

                                            // Если опять ничего не вышло, то пытаемся отправить через альтернативный механизм
                                            if (sendError && !_SendContext._HideMsgBoxes)
                                            {
                                                // Third attempt, only in interactive mode. The
                                                // SpecOp decides the channel again, and this
                                                // SendBlock call passes false where the earlier ones
                                                // pass true.
                                                recipientSpecOpUse = _SendContext.SpecOp.CanUseSpecOp(_SendContext.AddrType);

                                                if (recipientSpecOpUse == SpecOpUse.YesUseDirect ||
                                                    !UseGuaranteedDelivery())
                                                {
                                                    sendError = SendBlock(_SendContext, Mail, ref recipientSpecOpUse, sr.CharCode, Header,
                                                        signRow.FILENAME, sr.AnswerID,
                                                        signRow.IsCARDCODENull() ? 0 : signRow.CARDCODE,
                                                        addrRow, ownerCert, dept, certs,
                                                        expSigFie,
                                                        par.IsSOAnsw, par.IsFinalAnsw, out Err, out msgWay, sr, (ZFormPart)docPart,
                                                        sr, false, null, null, false, false, null, false) != SendResult.SendOk;
                                                    if (_SendContext.SpecOpUse != recipientSpecOpUse)
                                                        _SendContext.SpecOpUse = recipientSpecOpUse;
                                                }
                                            }

                                        }

                                    }
                                }
                                else
                                {
                                    // Without guaranteed delivery there is one SendBlock attempt
                                    // with the unmodified signed file and FolderExportCounters.
                                    sendError = SendBlock(_SendContext, Mail, ref recipientSpecOpUse, sr.CharCode, Header,
                                        signRow.FILENAME, sr.AnswerID,
                                        signRow.IsCARDCODENull() ? 0 : signRow.CARDCODE, 
                                        addrRow, ownerCert, dept, certs, signRow.SIGNFILE,
                                        par.IsSOAnsw, par.IsFinalAnsw, out Err, out msgWay, sr, (ZFormPart)docPart,
                                        sr, true, null, par.FolderExportCounters, false, false, null, false) != SendResult.SendOk;

                                    if (_SendContext.SpecOpUse != recipientSpecOpUse)
                                        _SendContext.SpecOpUse = recipientSpecOpUse;
                                }

                            }
                            else
                            {
                                sendError = true;
                            }

                            // Holds the channel of the last attempt made for this recipient.
                            sr.MsgWay = msgWay;

                            // Batched recipients skip status handling here; their statuses are
                            // written after the batch is sent.
                            if (!sr.DelayedSending)
                            {
                                if (!sendError)
                                {
                                    // A SpecOper header records the document as ReadyForCript
                                    // instead of SendPostTo.
                                    DocSendStt docSendStt = DocSendStt.SendPostTo;
                                    if (par.AddHdr != null && par.AddHdr.HdrKvtDocType == ExchangeHeader.KvtDocType.SpecOper)
                                    {
                                        docSendStt = DocSendStt.ReadyForCript;
                                    }
                                    
                                    // Writes a journal operation with the signed file, the partner
                                    // department and owner, the portion status, and the last
                                    // address type. The last address type is stored as Bank for
                                    // bank sends and DPGroup for all others.
                                    if (!par.DontSetStatuses)
                                    {
                                        result[sr.DocSignId] = SendResult.SendOk;
                                        long operCode =
                                            Zv.AddCardJournalOperWithSendStt(signRow.CARDCODE, signRow.FILENAME, OperFileType.Packet, docSendStt, "",
                                            signRow.SIGNFILE, null, addrRow.RCVTYPE, addrRow.CERTSERIAL, null, _Ctx.UserLogin, msgWay);
                                        Zv.UpdateCardJrnOperPartnerData(operCode, dept, ownerCert);
                                        Zv.SetPortionSendStt(null, signRow.FILENAME, docSendStt);
                                        ObjHelper.GetReps.SetSNDLASTADRType(Convert.ToInt64(signRow.CARDCODE), (par.AddrType == MailAddrType.Bank ? MailAddrType.Bank : MailAddrType.DPGroup));
                                    }
                                    else
                                    {
                                        // If DontSetStatuses came from the caller without
                                        // collection, rdc is null and the result keeps the value
                                        // SendPackets returned. For example, it stays SendNo even
                                        // if a fallback SendBlock succeeded.
                                        ReadyForCryptDoc rdc = _Ctx.CollectReadyForCryptBlocks
                                            ? _Ctx.ReadyForCryptDocs.FindByFileName(signRow.FILENAME, (MailAddrType)addrRow.RCVTYPE)
                                            : null;
                                        if (rdc != null)
                                        {
                                            result[sr.DocSignId] = SendResult.SendOk;
                                            rdc.ContinuationProps.DocSignCode = (long)signRow.CODE;
                                            rdc.ContinuationProps.FileName = signRow.FILENAME;
                                            rdc.ContinuationProps.MsgWay = msgWay;
                                            rdc.ContinuationProps.SetSendStt = docSendStt;
                                            rdc.ContinuationProps.Operations.Add(new ContinuationProps.Operation(
                                                signRow.SIGNFILE, 
                                                docSendStt,
                                                (MailAddrType)addrRow.RCVTYPE,
                                                addrRow.CERTSERIAL,
                                                OperFileType.Packet));
                                        }
                                    }
                                }
                                else
                                {
                                    // The error is logged, stored on the recipient, and shown in a
                                    // box unless boxes are hidden.
                                    result[sr.DocSignId] = SendResult.SendErr;
                                    sr.ErrorMessage = Err;
                                    Logger.LogError($"{className}Send", Err);
                                    if (!_SendContext.HideMsgBoxes)
                                        MsgBox.Show(Err, MessageBoxIcon.Error);
                                }

                                // The detailed list replaces SendOk with SendOKSODirect or
                                // SendOKMail, depending on the channel of the last attempt.
                                if (result[sr.DocSignId] == SendResult.SendOk && par.SendOkDetailedList)
                                {
                                    result[sr.DocSignId] = recipientSpecOpUse == SpecOpUse.YesUseDirect ? SendResult.SendOKSODirect : SendResult.SendOKMail;
                                }

                                // Counters advance only for recipients handled immediately,
                                // whether they succeeded or failed.
                                if (par.Counters != null) par.Counters.Inc();
                                if (!sendError)
                                {
                                    // если не было ошибок посылки при необходимости закроем сообщение
                                    incomingFilters.AfterSendMessage(par.AddrType, Header, sr.DocSignId, envelopeSender);
                                }
                            }

                            // Установим признак, что в накладной есть груз
                            if (NaklFunction.IsGnauRiskInfoDoc(formcode))
                            {
                                // The cargo flag is set for every recipient that reaches this
                                // point, including batched ones and failed sends.
                                GetNakl.SaveNaklSmkor1Field(_Ctx.FirmCode, signRow.CARDCODE);
                            }

                            // A static handler returning true stops the loop. Recipients after
                            // this one keep SendNo.
                            if (result.TryGetValue(sr.DocSignId, out var rv) && 
                                SendRecipientList.SendMessageHandler != null && 
                                SendRecipientList.SendMessageHandler(rv)) break;
                        }
                    }
                }

                // Если отправка пакетом
                if (delayedSend)
                {
                    bool sendErr = false;
                    string errMsg = "";
                    try
                    {
                        // docSignCode sums the block lengths of the current e-mail. fileName holds
                        // that e-mail's recipient, taken from sr.eMail.
                        long docSignCode = 0;
                        string fileName = null;

                        // Добавили цикл по формированию пакетов для разных ящиков
                        List<ZMailAttachFile> ownAttaches = new List<ZMailAttachFile>();

                        // Batching relies on the earlier sort of SendRecipients: attachments for
                        // one address are grouped only while consecutive recipients share it. An
                        // unsorted list would send more, smaller messages. While ready-for-crypt
                        // blocks are collected, SendBlock only queues them, so nothing is mailed here.
                        foreach (SendRecipient sr in par.SendRecipients)
                        {
                            if (sr.DelayedSending && ExportedSignFiles.ContainsKey(sr.DocSignId) && !_Ctx.CollectReadyForCryptBlocks)
                            {
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    // The collected attachments are flushed when the address
                                    // changes or when adding the block would exceed 1048576 bytes.
                                    // With 600000 bytes collected and a 500000-byte block, the
                                    // first e-mail is sent and the block starts a new one. A
                                    // single block above the limit is still sent on its own.
                                    if (fileName != sr.eMail || docSignCode + sr.msgBlock.Length > 1048576)
                                    {
                                        Mail.SendEmail(new EmailSendOptions
                                        {
                                            IdOrg = _Ctx.FirmCode,
                                            Recipient = fileName,
                                            Subject = null,
                                            Text = null,
                                            IsHtml = false,
                                            Attachments = null,
                                            AttachFiles = ownAttaches,
                                            UserId = _Ctx.IdUser
                                        });
                                        ownAttaches.Clear();

                                        docSignCode = 0;
                                    }
                                }

                                ownAttaches.Add(new ZMailAttachFile(sr.fileName, sr.msgBlock));
                                fileName = sr.eMail;
                                docSignCode += sr.msgBlock.Length;
                            }
                        }

                        // Sends whatever remains after the loop, logging the recipient address.
                        if (!string.IsNullOrEmpty(fileName) && ownAttaches.Count > 0)
                        {
                            Logger.LogInfo($"{className}Send", $"По електронній пошті: {fileName}");
                            Mail.SendEmail(new EmailSendOptions
                            {
                                IdOrg = _Ctx.FirmCode,
                                Recipient = fileName,
                                Subject = null,
                                Text = null,
                                IsHtml = false,
                                Attachments = null,
                                AttachFiles = ownAttaches,
                                UserId = _Ctx.IdUser
                            });
                            ownAttaches.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception stops the rest of the batch, and no statuses are written
                        // for any batched recipient. Their results keep the values set in the main
                        // loop.
                        sendErr = true;
                        errMsg = string.Format(MailResource.ErrSendMail, ex.GetBaseException().Message);
                    }

                    if (sendErr)
                    {
                        Logger.LogError($"{className}Send", errMsg);
                        if (!_SendContext.HideMsgBoxes)
                            MsgBox.Show(errMsg, MessageBoxIcon.Error);
                    }
                    else
                    {
                        DocSendStt docSendStt = DocSendStt.SendPostTo;
                        byte[] tmpBuff = null;
                        foreach (SendRecipient sr in par.SendRecipients)
                        {
                            // Only recipients still in ExportedSignFiles get statuses. Their
                            // signing rows are reloaded into a separate buffer.
                            if (sr.DelayedSending && ExportedSignFiles.ContainsKey(sr.DocSignId))
                            {
                                // Добавляем статусы и изменяем состояния на отправку

                                DOCSIGNDataTable dTable =
                                    Zv.GetDocumentSigningData(null, sr.DocSignId, ref tmpBuff);
                                DOCSIGNRow signRow = dTable.Count > 0 ? dTable[0] : null;
                                if (signRow != null)
                                {
                                    ExchangeMsgWay msgWay = ExchangeMsgWay.Email;

                                    // Every batched recipient with a signing row is marked SendOk
                                    // and recorded with the e-mail channel.
                                    result[sr.DocSignId] = SendResult.SendOk;
                                    docSendStt = DocSendStt.SendPostTo;
                                    if (par.AddHdr != null && par.AddHdr.HdrKvtDocType == ExchangeHeader.KvtDocType.SpecOper)
                                    {
                                        docSendStt = DocSendStt.ReadyForCript;
                                    }

                                    if (incomingFilters != null)
                                    {
                                        // The header saved in the main loop is preferred. If there
                                        // is none, par.AddHdr is used, and a null header skips
                                        // AfterSendMessage.
                                        if (!delayedSendHeaders.TryGetValue(sr.DocSignId, out var hdr))
                                            hdr = par.AddHdr;

                                        if (hdr != null)
                                            incomingFilters.AfterSendMessage(par.AddrType, hdr, sr.DocSignId, envelopeSender);
                                    }

                                    // Проставим состояние в журнал
                                    if (!par.DontSetStatuses)
                                    {
                                        // The journal stores the exported file. addrRow, dept and
                                        // ownerCert here hold the values left by the last
                                        // recipient processed in the main loop.
                                        long operCode =
                                            Zv.AddCardJournalOperWithSendStt(signRow.CARDCODE, signRow.FILENAME, OperFileType.Packet, docSendStt, "",
                                            ExportedSignFiles[sr.DocSignId], null, addrRow.RCVTYPE, addrRow.CERTSERIAL, null, _Ctx.UserLogin, msgWay);
                                        Zv.UpdateCardJrnOperPartnerData(operCode, dept, ownerCert);
                                        Zv.SetPortionSendStt(null, signRow.FILENAME, docSendStt);
                                        ObjHelper.GetReps.SetSNDLASTADRType(Convert.ToInt64(signRow.CARDCODE), (par.AddrType == MailAddrType.Bank ? MailAddrType.Bank : MailAddrType.DPGroup));
                                    }
                                    else
                                    {
                                        // When collecting ready-for-crypt blocks, the continuation
                                        // is filled as in the main loop, without changing the
                                        // result.
                                        ReadyForCryptDoc rdc = _Ctx.CollectReadyForCryptBlocks
                                            ? _Ctx.ReadyForCryptDocs.FindByFileName(signRow.FILENAME, (MailAddrType)addrRow.RCVTYPE)
                                            : null;
                                        if (rdc != null)
                                        {
                                            rdc.ContinuationProps.DocSignCode = (long)signRow.CODE;
                                            rdc.ContinuationProps.FileName = signRow.FILENAME;
                                            rdc.ContinuationProps.MsgWay = msgWay;
                                            rdc.ContinuationProps.SetSendStt = docSendStt;
                                            rdc.ContinuationProps.Operations.Add(new ContinuationProps.Operation(
                                                ExportedSignFiles[sr.DocSignId],
                                                docSendStt,
                                                (MailAddrType)addrRow.RCVTYPE,
                                                addrRow.CERTSERIAL,
                                                OperFileType.Packet));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Only exact SendOk values are counted, so the detailed OK codes are not included.
                int countMsgs = 0;

                foreach (long key in result.Keys)
                {
                    if (result[key] == SendResult.SendOk)
                        countMsgs++;
                }

                // The success box needs every result to be exactly SendOk and no error on the last
                // recipient of the main loop. With SendOkDetailedList set, the detailed codes
                // therefore prevent the box from being shown.
                if (!sendError && result.Count == countMsgs && !par.HideMsgBoxes && !par.HideResultSendMsgBox)
                {
                    MsgBox.Show(MailResource.SendOk, globalConfig.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                // This runs on every exit from the try, including the early returns after Init and
                // after CheckMailSettings.
                if (hideWait != null)
                    _Ctx.HideWait(hideWait);
            }

            // The refresh happens only on the normal path, after the wait window is hidden, and
            // under the same conditions as the wait window.
            if (!par.HideMsgBoxes && par.RefreshView) _Ctx.RefreshView(true);

            return result;
        }

    }
}
