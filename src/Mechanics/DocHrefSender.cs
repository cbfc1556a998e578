/*
 * Publishes a stored document as a signed link and records who the link was sent to. Two entry
 * overloads open the document card and build publishable bytes with DocHref.PrepareDocToPublish,
 * then hand off to the core overload. The core signs an ID built from organisation data, wraps the
 * document and a set of certificates into a signed multi-block, adds a transport header and
 * uploads the result with SendBlockVer. After a successful upload it stores the returned version
 * on the card and calls SendHref, which requests the link and writes a journal entry listing the
 * recipients. Upload and link errors come back as items in the returned SendProto, and the entry
 * overloads also turn exceptions into a failed item.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitInterface.Mail;
using ZvitData;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Holds no state: every member is static, and each call fetches the repository, crypto and
    /// configuration services it needs.
    /// </summary>
    public class DocHrefSender
    {
        /// <summary>
        /// Entry point for a given user. It returns the prepared file name and the partner EDRPOU
        /// through out parameters so the caller has them even when publishing itself fails.
        /// </summary>
        public static SendProto SendSignHref(Int64 idUser, long idOrg, CertSk certSk, long cardCode, string empName
            , List<SpecOpWebDocContact> contacts, DocSendStt setDocSendStt, out DocHrefActions actions,
            bool isAutoProcessing, out string docUrl, out string docFileName, out string ptnEdrpou)
        {
            var reps = ZvitInterface.ObjHelper.GetReps;
            DocHref docHref = new DocHref();
            SendProto res = new SendProto();
            // The out values are set before the try so they are definitely assigned when the catch
            // block falls through to the return.
            actions = new DocHrefActions(null);
            docUrl = null;
            docFileName = null;

            ptnEdrpou = null;
            try
            {
                // The card is opened here and released in the finally block. The finally block
                // runs on every path, so the repository never keeps it open after this call.
                ZDocumentImplData docInfo = reps.OpenDocument(cardCode, true);
                ZRTFTemplateImplData rtfTmpl = (ZRTFTemplateImplData)docInfo.FTmpl;
                // Only the first RDCARD row is read. An empty table throws, and the catch below
                // turns that into the generic failure item.
                RTFTmplDS.RDCARDRow rRD = rtfTmpl.TmplDS.RDCARD[0];

                string orgName;
                string pDepartment;
                byte[] orgFirmData;
                string orgAddress;
                ZvitInterface.ObjHelper.GetOrg.GetFirmData(idOrg, out orgName, out pDepartment, out orgFirmData, out orgAddress);
                // Database nulls in PEDRPOU and PDEPT are passed on as empty strings. The file
                // name returned here is the name the block is uploaded and later requested under.
                byte[] docData = docHref.PrepareDocToPublish(idUser, cardCode, docInfo.FDocSendStt
                    , idOrg, orgName, rRD.IsPEDRPOUNull() ? string.Empty : rRD.PEDRPOU
                    , rRD.IsPDEPTNull() ? string.Empty : rRD.PDEPT, out string filename, out actions, isAutoProcessing);
                docFileName = filename;
                ptnEdrpou = rRD.IsPEDRPOUNull() ? string.Empty : rRD.PEDRPOU;

                // pEdrpou and pDept are passed as null, so SendHref writes its journal entry but
                // skips the partner-data update for this overload.
                res = SendSignHref(docInfo, docData, rtfTmpl, idUser, certSk, idOrg, filename, contacts, rRD.IsROUTEPOSITIONNull() ? null : (int?)rRD.ROUTEPOSITION
                    , setDocSendStt, null, null, out docUrl);
            }
            catch (Exception ex)
            {
                Logger.LogException("DocHrefSender.SendSignHref", ex);
                // This item is the only report of an exception. Out values assigned before the
                // failure keep those values, and the rest keep their initial nulls.
                res.Add(new SendMessageProtoItem()
                {
                    Failed = true,
                    Message = "Виникла помилка при відправці посилання"
                });
            }
            finally
            {
                reps.CloseDocument(cardCode);
            }
            return res;
        }

        /// <summary>
        /// Core send step. It assumes the card is already open and the document bytes are prepared;
        /// the entry overloads take care of both.
        /// </summary>
        public static SendProto SendSignHref(ZDocumentImplData docInfo, byte[] docData, ZRTFTemplateImplData rtfTmpl
            , long userId, CertSk certSk, long idOrg, string fileName, List<SpecOpWebDocContact> recipients, int? side
            , DocSendStt setDocSendStt, string pEdrpou, string pDept, out string url)
        {
            SendProto res = new SendProto();
            ISpecOp specOp = DMFEnvironment.GetObject<ISpecOp>();
            ZvitInterface.IReps reps = DMFEnvironment.GetObject<ZvitInterface.IReps>();
            IGlobalConfig cnf = DMFEnvironment.GetObject<IGlobalConfig>();
            string orgName;
            string pDepartment;
            byte[] orgFirmData;
            string orgAddress;
            ZvitInterface.ObjHelper.GetOrg.GetFirmData(idOrg, out orgName, out pDepartment, out orgFirmData, out orgAddress);
            // MakeSignedId is given the first two values from GetFirmData. It returns null when
            // signing fails, and that null is passed on to SendBlockVer unchanged.
            byte[] userId1 = MakeSignedId(orgName, pDepartment, specOp, certSk.Cert, certSk.Sk, certSk.Token, certSk.Pwd);
            // A card in the RcvToCryptInAnswer state is sent with an answer header from the start,
            // so the retry below is skipped for it.
            bool isAnswer = docInfo.FDocSendStt == DocSendStt.RcvToCryptInAnswer;
            // The signed block is built once and reused by both send attempts, so a retry changes
            // only the transport header.
            byte[] msgBlock = MakeSignHrefBlock(cnf, docData, userId, orgName, pDepartment, fileName
                , certSk, side);
            url = string.Empty;
            string answerId;
            string sdoUrl;
            long sdoLastVer;
            int code = specOp.SendBlockVer(userId, cnf.SDOAddr, userId1,
                AddSignHrefTransHd(isAnswer, docInfo.FDocumentName, fileName, rtfTmpl,
                    userId, orgName, pDepartment, msgBlock, out answerId), out sdoUrl, out sdoLastVer);
            // When a non-answer upload returns this specific code, the block is rebuilt with an
            // answer header (type 3) and sent once more. The answer ID from that retry goes into
            // answerId, so the link below is requested by that ID.
            if (!isAnswer && code == -2097151971)
                code = specOp.SendBlockVer(userId, cnf.SDOAddr, userId1,
                    AddSignHrefTransHd(true, docInfo.FDocumentName, fileName, rtfTmpl,
                        userId, orgName, pDepartment, msgBlock, out answerId), out sdoUrl, out sdoLastVer);
            // A nonzero upload code produces one failed item in the returned SendProto.
            if (code == 0)
            {
                ZvitInterface.ObjHelper.GetReps.SetSdoLastVer(docInfo.FCardCode, sdoLastVer);
                // The link is requested by answerId whenever an answer ID was produced, including
                // the retried send above. Every other case publishes under fileName.
                SendMessageProtoItem message = SendHref(rtfTmpl.CardCode, specOp, userId, 
                    !string.IsNullOrEmpty(answerId) ? answerId : fileName, recipients, 
                    setDocSendStt, pEdrpou, pDept, out url, out int resCode);
                // SendHref leaves Message empty when the link succeeded but there was nothing to
                // journal, so nothing is added to the result in that case.
                if (!string.IsNullOrEmpty(message.Message))
                {
                    res.Add(message);
                }
            }
            else
            {
                // X8 writes the code as eight uppercase hex digits; for example, a code of 1 is
                // logged as 00000001.
                Logger.LogError("SendSignHref", "Помилка публікації: " + code.ToString("X8"));
                res.Add(new SendMessageProtoItem()
                {
                    Failed = true,
                    Message = "Виникла помилка при відправці посилання"
                });
            }
            return res;
        }

        /// <summary>
        /// Entry point for automatic processing. It passes user 0 and isAutoProcessing true to
        /// preparation, and unlike the first overload it passes the partner EDRPOU and department
        /// on, so the journal entry gets partner data.
        /// </summary>
        public static SendProto SendSignHref(long idOrg, CertSk certSk, long cardCode, List<SpecOpWebDocContact> contacts, DocSendStt setDocSendStt, 
            out DocHrefActions actions, out string docUrl)
        {
            var reps = ZvitInterface.ObjHelper.GetReps;
            DocHref docHref = new DocHref();
            SendProto res = new SendProto();
            actions = new DocHrefActions(null);
            docUrl = null;
            try
            {
                ZDocumentImplData docInfo = reps.OpenDocument(cardCode, true);
                ZRTFTemplateImplData rtfTmpl = (ZRTFTemplateImplData)docInfo.FTmpl;
                RTFTmplDS.RDCARDRow rRD = rtfTmpl.TmplDS.RDCARD[0];

                string orgName;
                string pDepartment;
                byte[] orgFirmData;
                string orgAddress;
                ZvitInterface.ObjHelper.GetOrg.GetFirmData(idOrg, out orgName
                    , out pDepartment, out orgFirmData, out orgAddress);

                byte[] docData = docHref.PrepareDocToPublish(0, cardCode
                    , docInfo.FDocSendStt, idOrg, orgName, rRD.IsPEDRPOUNull() ? string.Empty : rRD.PEDRPOU
                    , rRD.IsPDEPTNull() ? string.Empty : rRD.PDEPT, out string filename, out actions, true);
                string pedrpou = rRD.IsPEDRPOUNull() ? string.Empty : rRD.PEDRPOU;
                string pdept = rRD.IsPDEPTNull() ? string.Empty : rRD.PDEPT;

                res = SendSignHref(docInfo, docData, rtfTmpl, 0, certSk, idOrg, filename
                    , contacts, rRD.IsROUTEPOSITIONNull() ? null : (int?)rRD.ROUTEPOSITION, setDocSendStt,
                    pedrpou, pdept, out docUrl);
            }
            catch (Exception ex)
            {
                Logger.LogException("DocHrefSender.SendSignHref", ex);
                res.Add(new SendMessageProtoItem()
                {
                    Failed = true,
                    Message = "Виникла помилка при відправці посилання"
                });
            }
            finally
            {
                reps.CloseDocument(cardCode);
            }
            return res;
        }

        /// <summary>
        /// Signs the ID that SpecOp builds from the two strings, using the given certificate, key,
        /// token and password. If MakeSign returns any nonzero code, this method returns null
        /// instead of partial data.
        /// </summary>
        public static byte[] MakeSignedId(string edrpou, string dept, ISpecOp spOp, byte[] postCrt
            , byte[] postKey, UADongleId pToken, string postPass)
        {
            // A null spOp is allowed, and the environment's ISpecOp is used in its place.
            if (spOp == null) spOp = DMFEnvironment.GetObject<ISpecOp>();
            byte[] edrpou1 = null;
            if (UniCryptWrapper.MakeSign(spOp.MakeUserId(edrpou, dept), out edrpou1,
                postKey, pToken, postCrt, postPass) != 0)
                return null;
            else
                return edrpou1;
        }

        /// <summary>
        /// Builds the signed multi-block that carries the document. Its certificate list holds the
        /// registry certificates, then the signer's certificate, then the optional receive
        /// certificate.
        /// </summary>
        private static byte[] MakeSignHrefBlock(IGlobalConfig cnf, byte[] docData, long userId, string edrpou
            , string dept, string fileName, CertSk certSk, int? side)
        {
            var certs = new List<byte[]>();
            ICert res = ZvitInterface.ObjHelper.GetCert;
            string pEdrpou = edrpou;
            string pEdrpou1 = edrpou;
            var stateList = new List<ZvitInterface.DocSignState>();
            stateList.Add(ZvitInterface.DocSignState.Confirmation);
            // Both bounds of the EDRPOU range are the same value, so only certificates for that
            // one code qualify. They are also limited to the Confirmation state, the
            // authentication appointment and the given department.
            foreach (ZvitData.CertDS.CERTIFRow obj in res.GetCertReestr(pEdrpou, pEdrpou1, stateList, true,
                ZvitInterface.CertAppointment.Authentifikatsiya, false, true, dept))
            {
                certs.Add(obj.CERTDATA);
            }
            certs.Add(certSk.Cert);
            byte[] additionalCert = GetSotaRcvCert(userId, true);
            if (additionalCert != null)
                certs.Add(additionalCert);
            // The second argument is true only in the DstuOld interop mode.
            var header = new MailHeader(false, cnf.InteropMode == PrgInteropMode.DstuOld	);
            header.Add(MailHeader.HeaderKeys.Title, fileName);
            header.Add(MailHeader.HeaderKeys.RCV_EDRPOU, edrpou);
            // Receiver and sender EDRPOU are set to the same value.
            header.Add(MailHeader.HeaderKeys.SND_EDRPOU, edrpou);
            // The route position is written only when it is greater than zero. A null
            // ROUTEPOSITION or a value of 0 leaves the header without it.
            if (side.HasValue && side.Value > 0)
                header.Add(MailHeader.HeaderKeys.ROUTEPosition, side.Value);
            return MailMsgBlock.MakeMULTIBlock(userId, header, docData, certs, certSk.Cert
                , certSk.Sk, certSk.Token, certSk.Pwd, true);
        }

        /// <summary>
        /// Wraps the signed block in a transport header of type 3 when isAnswer is true, or type 1
        /// otherwise. answerId stays empty for type 1.
        /// </summary>
        private static byte[] AddSignHrefTransHd(bool isAnswer, string docName, string fileName,
            ZRTFTemplateImplData rtfTmpl,
            long idUser, string edrpou, string dept, byte[] msgBlock, out string answerId)
        {
            TTransHd transHashHd = Mailer.GetDefaultTransHd(edrpou, dept, isAnswer ? (byte)3 : (byte)1);
            answerId = string.Empty;
            transHashHd.FILENAME = fileName;
            // The receiver EDRPOU is a fixed literal here and does not come from the card.
            transHashHd.RCV_EDRPOU = "********";
            transHashHd.CharCode = rtfTmpl.TmplDS.RDCARD[0].CHARCODE;
            transHashHd.DocName = docName;
            transHashHd.GUID = rtfTmpl.TmplDS.RDCARD[0].IsGUIDNull() ? string.Empty : rtfTmpl.TmplDS.RDCARD[0].GUID;
            // With the dd.MM.yyyy format, a document date of 5 March is written as 05.03 followed
            // by the four-digit year.
            transHashHd.DocDate = rtfTmpl.TmplDS.RDCARD[0].DOCDATE.ToString("dd.MM.yyyy");
            if (isAnswer)
            {
                // The N format gives 32 hex digits without hyphens. After uppercasing and adding
                // .XML, the ID is 36 characters long and is new on every call.
                transHashHd.ANSWERID = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
                answerId = transHashHd.ANSWERID;
            }
            byte[] bHd;
            // The header and the signed block are combined into bHd, which is what SendBlockVer
            // uploads.
            Services.SpecOpLikeHandler.MakeBlock(idUser, false, false, transHashHd, null, null, null, null, msgBlock, null, out bHd);
            return bHd;
        }

        /// <summary>
        /// Requests the web link for an uploaded file and mails it to the contacts. resCode returns
        /// the raw SendWebDoc code. Errors are reported only through Message, and Failed is never
        /// set here.
        /// </summary>
        public static SendMessageProtoItem SendHref(long cardCode, ISpecOp specOp
            , long userId, string fileName, List<SpecOpWebDocContact> contacts, DocSendStt setDocSendStt, string pEdrpou, string pDept
            , out string url, out int resCode)
        {
            var res = new SendMessageProtoItem();
            int code = specOp.SendWebDoc(userId, fileName, contacts, out url);
            resCode = code;
            // This one code gets its own message telling the user to copy the document and send
            // again. Any other nonzero code gets the generic message plus a log entry.
            if (code == -2097151999)
            {
                res.Message = "Неможливо відправити посилання. Скопіюйте документ та повторіть відправку.";
            }
            else if (code != 0)
            {
                res.Message = "Помилка публікації";
                Logger.LogError("SendHref", "Помилка публікації: " + code.ToString("X8"));
            }
            // The journal step runs only when the call succeeded, a URL came back and there is at
            // least one contact. Otherwise Message keeps whatever the error branches set.
            if (code == 0 && !string.IsNullOrEmpty(url) &&
                contacts != null && contacts.Count() > 0)
            {
                ZvitInterface.IReps reps1 = DMFEnvironment.GetObject<ZvitInterface.IReps>();
                var sb = new StringBuilder();
                sb.AppendLine("Відправлено посилання: " + url);
                sb.AppendLine("Відправлено на наступні адреси:");
                foreach (SpecOpWebDocContact c in contacts)
                {
                    sb.AppendLine(c.EMail);
                }
                // The journal text records the URL and one address per line, in the order of the
                // contacts list.
                var js = reps1.AddCardJournalOperWithSendStt(cardCode, fileName, (byte)0, setDocSendStt, sb.ToString(),
                    null, null, 2, pEdrpou, null, string.Empty);
                // The partner-data update uses the journal record returned just above, so it must
                // follow AddCardJournalOperWithSendStt.
                if (!string.IsNullOrEmpty(pEdrpou))
                {
                    reps1.UpdateCardJrnOperPartnerData(js, pDept, pEdrpou);
                }
                // On success, the same journal text is returned as the message, so the caller adds
                // it to SendProto.
                res.Message = sb.ToString();
            }
            return res;
        }

        /// <summary>
        /// Returns the receive certificate for the user, or null when sendToPartner is false or no
        /// row has certificate data.
        /// </summary>
        private static byte[] GetSotaRcvCert(long userId, bool sendToPartner)
        {
            byte[] encryptCert = null;
            if (!sendToPartner)
                return encryptCert;
            ZvitData.CertDS.CERTIFDataTable encryptCerts = ZvitInterface.ObjHelper.GetWebSupport.GetSotaEncryptCert(userId);
            if (encryptCerts.Count == 0)
            {
                return encryptCert;
            }
            // Every row is scanned and each non-empty CERTDATA overwrites the previous one, so the
            // last usable row wins.
            foreach (ZvitData.CertDS.CERTIFRow row in encryptCerts.Rows)
            {
                if (!row.IsCERTDATANull() && row.CERTDATA.Length > 0)
                {
                    encryptCert = row.CERTDATA;
                }
            }
            return encryptCert;
        }
    }
}
