/*
 * Sends primary documents to partners and builds the mail headers and recipient lookups used for
 * that sending. SendDocPartner chooses a signing key, pushes the RTF template and builds a header
 * through MakeHeaderForSend. It then gathers the partner's certificates plus Sota and own
 * certificates, packs an encrypted block with MakeBlockForSend and sends it through
 * SendBlockBySODirect. The two Send overloads wrap a single signed document into a recipient list
 * for the general Send pipeline. SeekAddr, GetAddrById and GetRcvCertForSend resolve the
 * address-book row and certificate for a recipient, and can ask the user to pick an address unless
 * HideMsgBoxes is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using DMF.Config;
using Newtonsoft.Json;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitShared.Services;
using static ZvitData.MailAddrBookDS;

namespace ZvitShared.Mechanics
{
    public partial class Mailer
    {
        /// <summary>
        /// Sends one signed document to a partner over the ScProvider route and returns SendOk, or
        /// throws on any failure. On success it stores the document link and contacts on docInfo
        /// and saves the send date as the last SDO version, which GetDocSignVer reads back on the
        /// next send.
        /// </summary>
        public SendResult SendDocPartner(RepDS.DOCSIGNDataTable docSign, byte[] data, PartnerInfo pInfo, PrimaryDocInfo docInfo)
        {
            // Organisation keys are not loaded by Init; the signing certificate is taken from the
            // keys cache just below.
            var sendParams = new SendContext(_Ctx);
            sendParams.NeedInitOrgKeys = false;
            sendParams.Init(null, MailAddrType.ScProvider, true);

            // The director's certificate is tried first and the seal certificate second; with
            // neither cached the send stops with the message below.
            sendParams.OrgCertSk = _Ctx.KeysCache.Get(DocSignState.DirectCert, CertAppointment.Sign);
            if (sendParams.OrgCertSk == null)
            {
                sendParams.OrgCertSk = _Ctx.KeysCache.Get(DocSignState.PropertyCert, CertAppointment.Sign);
            }
            if (sendParams.OrgCertSk == null)
            {
                throw new System.Exception("Оберіть сертифікат шифрування печатки або директора під час запуску автоматичної відправки");
            }

            // The template is pushed before the header and block are built, so the server already
            // holds it when the document arrives.
            PushRTFTemplateToServer(docInfo, docInfo.Code, sendParams);
            MailHeader hdr = new MailHeader() { HdrKvtDocType = MailHeader.KvtDocType.Infodoc };

            var fileName = docSign[0].FILENAME;
            // docInfo is passed as the ISendRecipient, so its CharCode, Guid, PortalCode and
            // similar fields end up in the header; kvtNum -1 leaves KvtNum out.
            MailHeader partnHdr = MakeHeaderForSend(sendParams, docSign[0].CARDCODE, 0, fileName,
                sendParams.MailSettings == null ? string.Empty : sendParams.MailSettings.EMAIL,
                pInfo.EDRPOU, pInfo.Dept, null, pInfo.ShotName, -1, hdr, DocSendStt.TYPESELECTOPER, null, null, docInfo);
            partnHdr.Add(MailHeader.HeaderKeys.SIDESIGN, docInfo.SideSign);

            var repsIntf = DMFEnvironment.GetObject<IReps>();
            var sdoLastVer = repsIntf.GetDocSignVer(docInfo.Code);
            // A value of -1 means no version is recorded, so SotaSdoLastVersion is added only when
            // GetDocSignVer returns 0 or more.
            if (sdoLastVer > -1)
            {
                partnHdr.Add(MailHeader.HeaderKeys.SotaSdoLastVersion, sdoLastVer.ToString());
            }

            List<byte[]> certs = new List<byte[]>();
            var certIntf = ObjHelper.GetCert;
            // Fetches the partner's signing certificates by EDRPOU; each row contributes its
            // stored CERTDATA, or the data fetched by row code when that column is null.
            var reestr = certIntf.GetCertReestr(null, pInfo.EDRPOU, null, true, CertAppointment.Sign);
            foreach (CertDS.CERTIFRow row in reestr)
            {
                if (row.IsCERTDATANull())
                {
                    certs.Add(certIntf.GetCertData(row.CODE));
                }
                else
                {
                    certs.Add(row.CERTDATA);
                }
            }

            // Партнер не використовує ЕДО FREDO/M.E.Doc

            if (certs.Count == 0 && !docInfo.OnlyHref)
            {
                // Without a partner certificate only a link-only send can go ahead. The message
                // names FREDO or M.E.Doc by interop mode when the partner check failed, and is a
                // generic English error otherwise.
                string nameEDO = ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.Fredo ? "FREDO" : "M.E.Doc";
                throw new InvalidOperationException(
                    pInfo.FriendOrFoeVerifFailed
                    ? $"'{pInfo[PartnerField.Name]}' ({pInfo.EDRPOU}) не використовує ЕДО {nameEDO}. Для відправки документа скористайтесь посиланням на документ."
                    : $"Couldn't get any certificate for partner: {pInfo.EDRPOU}");
            }

            // After the throw above this branch is always taken. The block's certificate list ends
            // up holding the partner certificates, Sota receiver certificates and, when present,
            // the organisation's own certificate.
            if (certs.Count > 0 || docInfo.OnlyHref)
            {
                //добавляем сертификаты организаций для шифрования для протестики сота
                AddSotaRcvCert(sendParams.Ctx.IdUser, certs, true);
                if (sendParams?.OrgCertSk?.Cert != null)
                {
                    certs.Add(sendParams.OrgCertSk.Cert); //добавляем свой сертификат
                }
            }

            byte[] message; //тут будет наше сообщение
            // Packs the header, data and certificate list into the binary envelope; a false return
            // is turned into an exception naming the file.
            if (!MakeBlockForSend(sendParams, SpecOpUse.YesUseDirect, partnHdr, docSign[0].FILENAME, null, pInfo.EDRPOU, pInfo.Dept, certs, data, false, false, out message, ZFormPart.Envelope, docSign[0].FILENAME,
                 false, docInfo.CharCode, multisided: docInfo.Multisided, onlyHref: docInfo.OnlyHref, cardCode: docInfo.Code))
            {
                throw new System.Exception("Couldn't create binary message for send document: " + docSign[0].FILENAME);
            }

            List<SpecOpWebDocContact> sendContacts;
            // Contacts already set on docInfo win; otherwise the partner's contacts are loaded for
            // the current firm, EDRPOU and department.
            if (docInfo.DocSendContacts != null && docInfo.DocSendContacts.Count > 0)
            {
                sendContacts = docInfo.DocSendContacts;
            }
            else
            {
                sendContacts = ObjHelper.GetPartner.GetPartnerContacts(_Ctx.FirmCode, pInfo.EDRPOU, pInfo.Dept, true);
            }

            string result;
            string err;
            ExchangeMsgWay spoResult;
            long sendDate;
            string docLink;
            var spoCode = SendBlockBySODirect(sendParams, message, sendContacts, out result, out err, out spoResult, out sendDate, out docLink);
            // Only the low byte of the code is compared. For example, a non-zero code whose low 8
            // bits equal NotInterestedOperation counts as success, and 0 is success. Any other
            // code is logged and thrown with the result text.
            if (spoCode != 0 && ((spoCode & 0xff) != (int)DMF.Client.LinkError.NotInterestedOperation))
            {
                Logger.LogError(className + "SendDocPartner", "SpecOpCode = " + spoCode.ToString());
                throw new System.Exception("SpecOp error: " + result);
            }
            
            docInfo.DocUrl = docLink;
            docInfo.DocSendContacts = sendContacts;
            repsIntf.SetSdoLastVer(docInfo.Code, sendDate);
            return SendResult.SendOk;
        }

        /// <summary>
        /// Wraps one signed document, with an empty EDRPOU, into a recipient list. It returns true
        /// only when the result map holds SendOk for that docSignId.
        /// </summary>
        public bool Send(long docSignId, MailAddrType addrType, string rcvId, MailHeader addHdr)
        {
            SendRecipientList recipientIds = new SendRecipientList();
            recipientIds.Add(new SendRecipient(docSignId, string.Empty));
            return this.Send(new SendParams(recipientIds, addrType) { RcvId = rcvId, AddHdr = addHdr })[docSignId] == SendResult.SendOk;
        }

        /// <summary>
        /// Same as the overload above, but it passes the recipient EDRPOU and sets SoEnabled.
        /// </summary>
        public bool Send(long docSignId, string edprou, MailAddrType addrType, string rcvId, MailHeader addHdr)
        {
            SendRecipientList recipientIds = new SendRecipientList();
            recipientIds.Add(new SendRecipient(docSignId, edprou));
            return this.Send(new SendParams(recipientIds, addrType) { RcvId = rcvId, SoEnabled = true, AddHdr = addHdr })[docSignId] == SendResult.SendOk;
        }

        /// <summary>
        /// Turns addrId into a number for preselection in the address picker. Empty text gives 0,
        /// and so does any conversion failure, such as "abc" or a value too large for int. In
        /// silent mode (HideMsgBoxes) no dialog is shown and null is returned.
        /// </summary>
        private static ADDRBOOKRow GetAddrById(SendContext sendParams, string addrId)
        {
            int numAddrId;
            try
            {
                if (string.IsNullOrEmpty(addrId))
                {
                    numAddrId = 0;
                }
                else
                {
                    numAddrId = Convert.ToInt32(addrId);
                }
            }
            catch
            {
                numAddrId = 0;
            }
            if (!sendParams.HideMsgBoxes)
            {
                return sendParams.Ctx.ShowSelAddr(sendParams.AddrType, numAddrId, false);
            }

            return null;
        }

        /// <summary>
        /// Finds the recipient's address-book row. An explicit addrBookId is used as it stands.
        /// Otherwise the EDRPOU is searched in the current firm and then in the other bundled
        /// organisations, and the first non-empty list wins. Empty EDRPOU with no id gives null.
        /// </summary>
        private ADDRBOOKRow SeekAddr(SendContext sendParams, string edrpou, long? addrBookId, IZMail mailIntf, string dept)
        {
            ADDRBOOKDataTable addr;
            if (addrBookId.HasValue)
            {
                addr = mailIntf.GetAddrByCode(addrBookId.Value);
            }
            else
            {
                if (string.IsNullOrEmpty(edrpou)) return null;
                addr = mailIntf.GetAddrListByType(sendParams.AddrType, _Ctx.FirmCode, edrpou, true, dept);
                if (addr.Count == 0 && _Ctx.BundledOrgCodes.Count > 1)
                {
                    foreach (var item in _Ctx.BundledOrgCodes)
                    {
                        if (item != _Ctx.FirmCode)
                        {
                            addr = mailIntf.GetAddrListByType(sendParams.AddrType, item, edrpou, true, dept);
                            if (addr != null && addr.Count > 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            if (addr != null && addr.Rows.Count > 0)
            {
                // Only the first matching row is used, passed through ProcessMailTest before it is
                // returned.
                return _Ctx.ProcessMailTest(addr.Rows[0] as ADDRBOOKRow, false);
            }

            return null;
        }

        /// <summary>
        /// Builds the mail header for one part of a document. The fields depend on the address type
        /// (Gov, Bank/BankD, ScProvider), the document send state and the recipient's optional
        /// fields. sendRecipient is dereferenced without a null check, so callers must supply one.
        /// </summary>
        private MailHeader MakeHeaderForSend(SendContext sendParams, long cardCode, int part, string fileName, string senderAddr, string rcvEDRPOU, string rcvDEPT, string rcvAddr, string rcvName, int kvtNum, MailHeader addHdr, DocSendStt sendStt, string govFileName, string origPartnerFileName, ISendRecipient sendRecipient)
        {
            var globalConfig = ObjHelper.GetGlobalConfig;
            // The first flag marks receipt parts (Kvt or KvtExt) and the second marks Fredo
            // interop mode.
            MailHeader hdr = new MailHeader(part == (int)ZFormPart.KvtExt || part == (int)ZFormPart.Kvt, globalConfig.InteropMode == PrgInteropMode.Fredo, 1);
            try
            {
                // Documents in multiside signing get SIDESIGN 2. Any error reading the state is
                // swallowed, so the header is still built without that key.
                var curSendStt = (DocSendStt)ObjHelper.GetReps.GetDocSendStt(cardCode);
                if (curSendStt == DocSendStt.MultisideSigning || curSendStt == DocSendStt.MultisideSigned)
                {
                    hdr.Add(MailHeader.HeaderKeys.SIDESIGN, 2);
                }
            }
            catch
            {
            }

            hdr.Add(MailHeader.HeaderKeys.FileName, fileName);
            if (!string.IsNullOrEmpty(govFileName))
            {
                hdr.Add(MailHeader.HeaderKeys.GovFileName, govFileName);
            }
            hdr.Add(MailHeader.HeaderKeys.Edrpou, sendParams.OrgRow.EDRPOU);

            // For Gov the part number is mapped back to its StType through PARTSTTYPE. If no entry
            // matches, the default StType stays.
            if (sendParams.AddrType == MailAddrType.Gov)
            {
                MailHeader.StType stType = default(MailHeader.StType);
                foreach (KeyValuePair<MailHeader.StType, ZFormPart> pair in MailHeader.PARTSTTYPE)
                {
                    if ((int)pair.Value == part)
                    {
                        stType = pair.Key;
                        break;
                    }
                }
                hdr.HdrStType = stType;
            }

            hdr.Add(MailHeader.HeaderKeys.RcvName, rcvName);
            hdr.Add(MailHeader.HeaderKeys.RcvAddr, rcvAddr);

            // Sender and receiver identity fields go only to non-Gov recipients. Dept and
            // SenderDept are added only when the firm has a department.
            if (sendParams.AddrType != MailAddrType.Gov)
            {
                hdr.Add(MailHeader.HeaderKeys.SenderEdrpou, sendParams.OrgRow.EDRPOU);
                if (!string.IsNullOrEmpty(_Ctx.FirmDept))
                {
                    hdr.Add(MailHeader.HeaderKeys.Dept, _Ctx.FirmDept);
                    hdr.Add(MailHeader.HeaderKeys.SenderDept, _Ctx.FirmDept);
                }
                hdr.Add(MailHeader.HeaderKeys.SenderName, sendParams.OrgRow.NAME);
                hdr.Add(MailHeader.HeaderKeys.SenderAddr, senderAddr);
                hdr.Add(MailHeader.HeaderKeys.SendDate, DateTime.Now.ToString("yyyyMMddHHmmss"));
                hdr.Add(MailHeader.HeaderKeys.RCV_EDRPOU, rcvEDRPOU);
                if (!string.IsNullOrEmpty(rcvDEPT))
                {
                    hdr.Add(MailHeader.HeaderKeys.RCV_DEPT, rcvDEPT);
                }
            }

            // SignedByPartner gets the Accepted subject here and DocStatus 0 in the next switch.
            // Received gets a subject but no status code.
            switch (sendStt)
            {
                case DocSendStt.Received:
                case DocSendStt.AcceptedByPartner:
                case DocSendStt.AcceptedWithSign:
                    hdr.Add(MailHeader.HeaderKeys.SUBJECT, "Документ прийнято.");
                    break;
                case DocSendStt.Returned:
                    hdr.Add(MailHeader.HeaderKeys.SUBJECT, ZvitSharedResource.SubjectReturned);
                    break;
                case DocSendStt.SignedByPartner:
                    hdr.Add(MailHeader.HeaderKeys.SUBJECT, ZvitSharedResource.SubjectAccepted);
                    break;
            }

            switch (sendStt)
            {
                case DocSendStt.SendToPartner:
                case DocSendStt.SignedByPartner:
                case DocSendStt.RejectedByPartner:
                    hdr.Add(MailHeader.HeaderKeys.DocStatus, 0);
                    break;
                case DocSendStt.Returned:
                    hdr.Add(MailHeader.HeaderKeys.DocStatus, 1);
                    break;
                case DocSendStt.AcceptedByPartner:
                case DocSendStt.AcceptedWithSign:
                    hdr.Add(MailHeader.HeaderKeys.DocStatus, 2);
                    break;
                case DocSendStt.Annulled:
                    hdr.Add(MailHeader.HeaderKeys.DocStatus, 6);
                    break;
                // Unlisted states get DocStatus 100 only for ScProvider recipients; other address
                // types get no DocStatus.
                default:
                    if (sendParams.AddrType == MailAddrType.ScProvider)
                    {
                        hdr.Add(MailHeader.HeaderKeys.DocStatus, 100);
                    }
                    break;
            }

            // The type check is exact, so a subclass of SpecOpHandler does not get the
            // direct-route addresses.
            if (globalConfig.UseDirectRoute && sendParams.SpecOp.GetType() == typeof(SpecOpHandler))
            {
                hdr.Add(MailHeader.HeaderKeys.DirectRcvAddr, rcvAddr);
                hdr.Add(MailHeader.HeaderKeys.DirectSenderAddr, sendParams.MailSettings == null ? string.Empty : sendParams.MailSettings.EMAIL);
            }

            if (kvtNum >= 0)
            {
                hdr.Add(MailHeader.HeaderKeys.KvtNum, kvtNum.ToString());
            }

            if (sendParams.AddrType == MailAddrType.Bank || sendParams.AddrType == MailAddrType.BankD)
            {
                hdr.Add(MailHeader.HeaderKeys.DocFlag, "1");
                hdr.Add(MailHeader.HeaderKeys.DocKind, "DOCUMENT");
            }

            if (!string.IsNullOrEmpty(origPartnerFileName))
            {
                hdr.Add(MailHeader.HeaderKeys.OrigPartnerFileName, origPartnerFileName);
            }
            if (!string.IsNullOrEmpty(sendRecipient.CharCode))
            {
                hdr.Add(MailHeader.HeaderKeys.CharCode, sendRecipient.CharCode);
            }
            if (!string.IsNullOrEmpty(sendRecipient.GUID))
            {
                hdr.Add(MailHeader.HeaderKeys.Guid, sendRecipient.GUID);
            }
            if (!string.IsNullOrEmpty(sendRecipient.ContactEmail))
            {
                hdr.Add(MailHeader.HeaderKeys.ContactEmail, sendRecipient.ContactEmail);
            }
            if (sendRecipient.ExpressNotif)
            {
                hdr.Add(MailHeader.HeaderKeys.ExpressNotif, "1");
            }
            if (!string.IsNullOrEmpty(sendRecipient.DocName))
            {
                hdr.Add(MailHeader.HeaderKeys.DocName, sendRecipient.DocName);
            }
            if (!string.IsNullOrEmpty(sendRecipient.DocNum))
            {
                hdr.Add(MailHeader.HeaderKeys.DocNum, sendRecipient.DocNum);
            }
            if (sendRecipient.DocDate.HasValue)
            {
                hdr.Add(MailHeader.HeaderKeys.DocDate, sendRecipient.DocDate.Value.ToString("dd.MM.yyyy"));
            }

            // For ScProvider a missing portal code is looked up by card code and written back onto
            // sendRecipient, so the caller's object changes as a side effect.
            if (sendParams.AddrType == MailAddrType.ScProvider && string.IsNullOrEmpty(sendRecipient.PortalCode))
            {
                var reps = ObjHelper.GetReps;
                sendRecipient.PortalCode = reps.GetPortalCode(cardCode);
            }
            if (!string.IsNullOrEmpty(sendRecipient.PortalCode))
            {
                hdr.Add(MailHeader.HeaderKeys.PortalCode, sendRecipient.PortalCode);
            }

            if (sendRecipient.SDoc != 0)
            {
                hdr.Add(MailHeader.HeaderKeys.SDoc, sendRecipient.SDoc.ToString());
            }
            if (sendRecipient.SendMain != 0)
            {
                hdr.Add(MailHeader.HeaderKeys.SendMain, sendRecipient.SendMain.ToString());
            }

            // Extra header entries are copied in through the indexer, so they overwrite same-named
            // keys already set above. Gov sends ignore addHdr entirely.
            if (sendParams.AddrType != MailAddrType.Gov && addHdr != null)
            {
                Dictionary<string, string> hdrDict = hdr;
                foreach (KeyValuePair<string, string> item in (Dictionary<string, string>)addHdr)
                {
                    hdrDict[item.Key] = item.Value;
                }
            }

            if (sendRecipient.Multisided && sendRecipient.CurrentPosition > -1)
            {
                hdr.Add(MailHeader.HeaderKeys.CurrentPosition, sendRecipient.CurrentPosition.ToString());
            }

            // Routes are attached only for cards whose form code is 0, as indented JSON encoded in
            // UTF-8 and then base64.
            if (ObjHelper.GetReps.GetFormCodeByCardCode(cardCode) == 0)
            {
                List<DocRoute> routes = ObjHelper.GetRTFs.GetDocRoutes(cardCode);
                if (routes != null && routes.Count > 0)
                {
                    string routesJson = JsonConvert.SerializeObject(routes, Formatting.Indented);
                    hdr.Add(MailHeader.HeaderKeys.DocRoutes, Convert.ToBase64String(Encoding.UTF8.GetBytes(routesJson)));
                }
            }

            return hdr;
        }

        /// <summary>
        /// Finds the receiver certificate for encrypted mail and reports the receiver EDRPOU
        /// through rcvEDRPOU. When CryptMail is off it always returns null and sets rcvEDRPOU from
        /// the row's CERTSERIAL.
        /// </summary>
        private static CertDS.CERTIFRow GetRcvCertForSend(SendContext sendParams, string addrEDRPOU, IReps repsIntf, ref ADDRBOOKRow addrRow, out string rcvEDRPOU)
        {
            CertDS.CERTIFRow certRow = null;
            bool certFound = false;
            rcvEDRPOU = null;

            if (sendParams.CryptMail)
            {
                certRow = GetSertByAddr(sendParams.AddrType, addrRow, out rcvEDRPOU, ZFormPartSubSys.None);
            }
            else
            {
                rcvEDRPOU = addrRow.CERTSERIAL;
            }

            // A certificate row with empty CERTDATA is not accepted; it shows an error unless in
            // silent mode and falls through to the retry below.
            if (certRow != null)
            {
                byte[] certData = certRow.CERTDATA;
                if (certData != null && certData.Length != 0)
                {
                    certFound = true;
                }
                else if (!sendParams.HideMsgBoxes)
                {
                    MsgBox.Show(MailResource.ErrCertNotExists, MessageBoxIcon.Error);
                }
            }
            else if (sendParams.CryptMail)
            {
                if (!sendParams.HideMsgBoxes)
                {
                    MsgBox.Show(MailResource.ErrCertNotExists, MessageBoxIcon.Error);
                }
                return null;
            }

            // Retry: the user picks an address (preselected by addrEDRPOU read as a number),
            // addrRow is replaced through ref, and the certificate lookup runs once more.
            // Cancelling the picker, or silent mode, returns null.
            if (!certFound && sendParams.CryptMail)
            {
                addrRow = GetAddrById(sendParams, addrEDRPOU);
                if (addrRow == null)
                {
                    return null;
                }
                certRow = GetSertByAddr(sendParams.AddrType, addrRow, out rcvEDRPOU, ZFormPartSubSys.None);
            }

            return certRow;
        }
    }
}
