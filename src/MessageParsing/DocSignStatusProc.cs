/*
 * Checks the electronic signatures in a document buffer and builds a readable report for each one.
 * CheckTotalDoc peels the layers one at a time: transport wrapper, LZMA packing, post-transport
 * header, timestamp, certificate or EDI envelope. Each signature layer goes to ProcessSign, and
 * CheckCertValid then checks the signer's certificate through CertVerify, optionally OCSP and then
 * CRL. ProcessP7sSign runs the same certificate checks for detached signatures stored in a
 * DataTable. Static fields hold the last OCSP and CRL result and its time, shared by all calls.
 * CanUseOCSP and CanUseCRL read those fields to hold back a retry for 300 seconds after a failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using DMF.Config;

namespace ZvitShared.MessageParsing
{
    public class DocSignStatusProc
    {
        /// <summary>
        /// Seconds CanUseOCSP waits after a failed OCSP call before it reports OK again.
        /// </summary>
        const int OCSP_RECALL_SEC = 300;
        const int CRL_RECALL_SEC = 300;
        /// <summary>
        /// Timeout passed to the OCSP request in CheckCertValidByOCSP.
        /// </summary>
        const uint OCSP_TIMEOUT = 10;

        /// <summary>
        /// Written by SetOCSPResult after every OCSP request and read by CanUseOCSP. Being static,
        /// it is shared by all threads and callers.
        /// </summary>
        static int _LastOSCPCallResult = 0;
        static DateTime _LastOSCPCallTime = DateTime.MinValue;
        static object _LastOSCPCallLock = new object();


        /// <summary>
        /// Written by SetCRLResult after every CRL check and read by CanUseCRL.
        /// </summary>
        static int _LastCRLLoadResult = 0;
        static DateTime _LastCRLLoadTime = DateTime.MinValue;
        static object _LastCRLLoadLock = new object();


        /// <summary>
        /// Перевіряє наявність цифрового підпису у документі для кореневих сетрифікатів КНЕДП
        /// </summary>
        /// <param name="data">Буфер документа з підписом</param>
        /// <param name="docDate">Дата документа - для перевірки чинності сертифікату або null</param>
        /// <param name="chkParams">Параметри перевірки</param>
        /// <param name="result">Результат перевірки у текстовому вигляді</param>
        /// <returns>Результат завершення перевірки</returns>
        public static bool CheckTotalDoc(byte[] data, DateTime? docDate, SignCheckParams chkParams, long userId, out StringBuilder result, out VerificationOfSignatures verification)
        {
            verification = VerificationOfSignatures.NotSign;
            bool retRes = true;
            int procRes = 0;
            result = new StringBuilder();
            // With no document date, certificates are checked against the current time. A
            // timestamp layer later replaces this date with the time it carries.
            DateTime curDate = !docDate.HasValue ? DateTime.Now : docDate.Value;
            byte[] buf = data;
            USCBuffType type = UniCryptWrapper.Buffer_GetType(buf);
            // Each pass replaces buf with the next inner layer and reads its type again. The loop
            // stops when no known layer is left (ucNone) or when a step returns a nonzero code.
            while (type != USCBuffType.ucNone && procRes == 0)
            {
                switch (type)
                {
                    case USCBuffType.ucTransportable:
                        procRes = SkipTransportable(ref buf);
                        break;
                    case USCBuffType.ucPacked:
                        procRes = Unpack(ref buf);
                        break;
                    case USCBuffType.ucPostTransportable:
                        procRes = SkipZPostTransportable(ref buf);
                        break;
                    case USCBuffType.ucPackedEnc:
                    case USCBuffType.ucCrypt:
                        result.AppendLine(DocSignSttRes.ErrCryptBlock);
                        // int.MaxValue marks encrypted data. The message is already added, so the
                        // generic error text at the end is skipped for this code.
                        procRes = int.MaxValue;
                        break;
                    case USCBuffType.ucP7_Sign:
                    case USCBuffType.ucCADES:
                    {
                        VerificationOfSignatures verif = VerificationOfSignatures.NotSign;
                        procRes = ProcessSign(type, ref buf, curDate, chkParams, userId, result, out verif);
                        // The merged verdict works like this. Once it is SignFaultWrongCert it
                        // stays that way. The first signature sets it. A later signature
                        // overwrites it unless that signature's result is SignedButCertFault.
                        // Example: results WrongCert then NotSign stay WrongCert.
                        if (procRes != 0) verif = VerificationOfSignatures.SignSignBad;
                        if (verification != VerificationOfSignatures.SignFaultWrongCert)
                        {
                            if (verification == VerificationOfSignatures.NotSign) verification = verif;
                            else if (verif != VerificationOfSignatures.SignedButCertFault) verification = verif;
                        }
                        break;
                    }

                    case USCBuffType.ucP7_TimeTag:
                        // The timestamp's time becomes the date used to check the signatures found
                        // below it.
                        procRes = SkipTimestamp(ref buf, out curDate);
                        break;
                    case USCBuffType.ucCERTIF:
                        {
                            byte[] certBuf = null;
                            // The certificate is taken out and buf becomes the data after it. The
                            // extracted certificate itself is not used here.
                            procRes = UniCryptWrapper.GetCryptCert(ref buf, ref certBuf);
                            break;
                        }
                    case USCBuffType.ucEDI:
                        {
                            EDIMessage msg = new EDIMessage(buf);
                            // Starts as an unpack error and changes to OK only when a nested
                            // MEDOC_XML, EDI_XML or GOV_XML item is found. Its body then becomes
                            // the next buffer.
                            procRes = (int)CryptErrors.ErrUnpack;
                            if (msg.MessageRoot != null && msg.MessageRoot.NestedItems.Count > 0)
                            {
                                foreach (EDIMessage.MsgItem item in msg.MessageRoot.NestedItems)
                                {
                                    if (item.Type == EDIMessage.MsgItemType.MEDOC_XML || item.Type == EDIMessage.MsgItemType.EDI_XML ||
                                        item.Type == EDIMessage.MsgItemType.GOV_XML)
                                    {
                                        buf = item.Body;
                                        procRes = (int)CryptErrors.OK;
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    default:
                        throw new Exception("Unknown buffer type: " + type.ToString());
                }
                type = UniCryptWrapper.Buffer_GetType(buf);
            }
            if (procRes != 0)
            {
                retRes = false;
                // Any nonzero code makes the result false, and except for the encrypted-data
                // marker its number is added to the report.
                if (procRes != int.MaxValue) result.AppendLine(string.Format(DocSignSttRes.ErrCryptErr, procRes));
            }
            return retRes;
        }

        private static int SkipTransportable(ref byte[] buf)
        {
            MailHeader objMailHeader = new MailHeader(false, false, 1);
            byte[] blockOut = null;
            // On success, buf is replaced by the block that the mail-header parser gets out of the
            // transport wrapper.
            if (!objMailHeader.ParseBlock(buf, out blockOut)) return (int)CryptErrors.ErrUnBase64Tra;
            
            buf = blockOut;
            return (int)CryptErrors.OK;
        }

        private static int Unpack(ref byte[] buf)
        {
            byte[] buf2 = null;
            // buf is replaced only when LZMA unpacking succeeds, so on failure the caller keeps
            // the packed data together with the error code.
            if (!ZipPacker.UnpackXmlLZMA(buf, out buf2)) return (int)CryptErrors.ErrUnpack;
            buf = buf2;
            return (int)CryptErrors.OK;
        }

        private static int SkipZPostTransportable(ref byte[] buf)
        {
            string tag = "ZPOSTTRANSPORTABLE";
            int pos;
            byte[] block = null;
            // The fixed part is the tag's 18 characters plus one byte, so the 4-byte value is read
            // at offset 19 and the data after it starts at offset 23.
            pos = tag.Length + 1;
            int crc32 = BitConverter.ToInt32(buf, pos);
            pos += 4; // 4 bytes
            // The value read is used as a number of bytes to skip after offset 23. Example: value
            // 100 in a 200-byte buffer keeps 77 bytes, copied from offset 123. A value larger than
            // the remaining length is reported as an unpack error.
            if (crc32 > buf.Length - pos) return (int)CryptErrors.ErrUnpack; // This is error
            block = new byte[buf.Length - pos - crc32];
            Array.Copy(buf, pos + crc32, block, 0, buf.Length - pos - crc32);
            buf = block;
            return (int)CryptErrors.OK;
        }

        /// <param name="curDate">Дата підпису</param>
        /// <param name="chkParams">Параметри перевірки</param>
        /// <param name="result">Результат перевірки у текстовому вигляді</param>
        private static int ProcessSign(USCBuffType bufType, ref byte[] buf, DateTime curDate, SignCheckParams chkParams, long userId, StringBuilder result, out VerificationOfSignatures verif)
        {
            byte[] insSignBuf = null;
            List<byte[]> certBufs = null;
            List<UATSInfo> gtmList = null;
            UACertInfo tmpCertInfo = new UACertInfo();
            UATSInfo tsInfo = new UATSInfo();
            List<UAOCSPCertInfo> ocspList = null;
            // This is the result when every certificate passes. It changes to SignFaultWrongCert
            // only when a certificate check fails.
            verif = VerificationOfSignatures.SignedButCertFault;

            if (bufType == USCBuffType.ucCADES)
            {
                // CAdES parsing returns the signer certificates and the inner signed data. A
                // failure is reported with the error name and returned, which ends CheckTotalDoc's
                // loop.
                int retCAdES = UniCryptWrapper.CadesCheckSign(buf, false, out certBufs, out tsInfo, out gtmList, out ocspList, out insSignBuf);

                if (retCAdES != (int)CryptErrors.OK)
                {
                    result.AppendLine("Помилка розбору підписів: " + (CryptErrors)retCAdES);
                    return retCAdES;
                }
            }
            else
            {
                UATSInfo tsInfoP7 = new UATSInfo();
                int retP7 = 0;
                byte[] data = null;
                // For a PKCS#7 signature, one certificate buffer comes from SignCheckValid. A
                // single time entry set to now stands in for the timestamp list.
                retP7 = UniCryptWrapper.SignCheckValid(buf, out insSignBuf, out data, out _);
                if (retP7 != (int)CryptErrors.OK) return retP7;
                certBufs = new List<byte[]>();
                certBufs.Add(data);
                gtmList = new List<UATSInfo>();
                tsInfoP7 = new UATSInfo { GetGenTime = DateTime.Now };
                gtmList.Add(tsInfoP7);
            }
            
            foreach (byte[] certBuf in certBufs)
            {
                int dretRes = 0;
                dretRes = UniCryptWrapper.UCL_Cert_GetStructB(certBuf, ref tmpCertInfo);
                // If one certificate cannot be read, the whole signature fails with that code and
                // the other certificates are not reported.
                if (dretRes != (int)CryptErrors.OK) return dretRes;
                string dongleType = "";
                UniCryptWrapper.UCL_Cert_GetDongleType(certBuf, out dongleType);
                result.AppendLine(string.Format(DocSignSttRes.SignInfo, tmpCertInfo.EDRPOU, tmpCertInfo.DRFO, tmpCertInfo.Name,
                    tmpCertInfo.Serial.Trim(), tmpCertInfo.Email, tmpCertInfo.Title,
                    tmpCertInfo.PostalCode, tmpCertInfo.Obl, tmpCertInfo.Rayon, tmpCertInfo.Adres, tmpCertInfo.GetDateBeg, tmpCertInfo.GetDateEnd,
                    tmpCertInfo.Issuer, tmpCertInfo.IssuerSN, tmpCertInfo.SN,
                    tmpCertInfo.IsQualified ? "Кваліфікований" : "Некваліфікований",
                    tmpCertInfo.isKeyInDevice ? "Кваліфікований" : "Удосконалений",
                    !string.IsNullOrEmpty(dongleType) ? dongleType : "Незахищений"));
                // buf becomes the content inside the signature, so CheckTotalDoc's loop goes on
                // with the signed data.
                buf = insSignBuf;
                StringBuilder resultReason = new StringBuilder();
                bool skipCert = false;
                // A failed certificate check is reported and sets the verdict to
                // SignFaultWrongCert, but the method still returns OK. The document walk goes on,
                // and only the verdict carries the failure.
                int procRes = CheckCertValid(certBuf, chkParams, curDate, userId, resultReason);
                switch (procRes)
                {
                    case 0:
                        break;
                    case (int)CryptErrors.ErrCAStateInvalid:
                        result.AppendLine(string.Format(DocSignSttRes.ChkResult, resultReason.ToString()));
                        verif = VerificationOfSignatures.SignFaultWrongCert;
                        skipCert = true;
                        break;
                    default:
                        result.AppendLine(string.Format(DocSignSttRes.ErrChkResult, procRes, resultReason.ToString()));
                        verif = VerificationOfSignatures.SignFaultWrongCert;
                        skipCert = true;
                        break;
                }
                if (!skipCert)
                {
                    // A passing certificate with no remarks gets the CertOK text, so every
                    // certificate ends with a result line.
                    if (string.IsNullOrEmpty(resultReason.ToString())) resultReason.Append(DocSignSttRes.CertOK);
                    result.AppendLine(string.Format(DocSignSttRes.ChkResult, resultReason.ToString()));
                }
                result.AppendLine("");
            }

            return (int)CryptErrors.OK;
        }

        /// <summary>
        /// Обробляє електронний цифровий підпис.
        /// </summary>
        /// <param name="p7s">Підписи даних.</param>
        /// <param name="buf">Дані на основі яких побудований підпис.</param>
        /// <param name="docDate">Дата документа.</param>
        /// <param name="chkParams">Параметри перевірки.</param>
        /// <param name="userId">Unique USER IdentSes.</param>
        /// <param name="result">Результат перевірки у текстовому вигляді.</param>
        /// <param name="verif">Результат перевірки.</param>
        /// <returns>Булеве значення, що вказує чи всі підписи успішно перевірені.</returns>
        public static bool ProcessP7sSign(DataTable p7s, byte[] buf, DateTime? docDate, SignCheckParams chkParams,
            long userId, out StringBuilder result, out VerificationOfSignatures verif)
        {
            // Each row's SIGNDATA blob is a detached signature over buf. If a signature, its
            // certificate or its CAdES info fails, the method returns false at once. Failed
            // certificate checks only change verif and the report.
            verif = VerificationOfSignatures.SignedButCertFault;
            bool retRes = true;
            result = new StringBuilder();
            DateTime curDate = !docDate.HasValue ? DateTime.Now : docDate.Value;

            byte[] certBuf = null;
            UACertInfo certInfo = new UACertInfo();
            foreach (DataRow p7sRow in p7s.Rows)
            {
                // The row value is cast to a byte array, so the SIGNDATA column must hold a
                // non-null byte array.
                byte[] p7sBlob = (byte[])p7sRow["SIGNDATA"];
                // Перевірка підпису
                int retValidSign = UniCryptWrapper.SignCheckValidExt(buf, p7sBlob, ref certBuf);
                if (retValidSign != (int)CryptErrors.OK)
                {
                    return false;
                }

                int retCertInfo = UniCryptWrapper.UCL_Cert_GetStructB(certBuf, ref certInfo);
                if (retCertInfo != (int)CryptErrors.OK)
                    return false;

                result.AppendLine(string.Format(DocSignSttRes.SignInfo,
                    certInfo.EDRPOU,
                    certInfo.DRFO,
                    certInfo.Name,
                    certInfo.Serial.Trim(),
                    certInfo.Email,
                    certInfo.Title,
                    certInfo.PostalCode,
                    certInfo.Obl,
                    certInfo.Rayon,
                    certInfo.Adres,
                    certInfo.GetDateBeg,
                    certInfo.GetDateEnd,
                    certInfo.Issuer,
                    certInfo.IssuerSN,
                    certInfo.SN));

                var resultReason = new StringBuilder();
                bool skipCert = false;

                int procRes = CheckCertValid(certBuf, chkParams, curDate, userId, resultReason);

                switch (procRes)
                {
                    case 0:
                        break;
                    case (int)CryptErrors.ErrCAStateInvalid:
                        result.AppendLine(string.Format(DocSignSttRes.ChkResult, resultReason.ToString()));
                        verif = VerificationOfSignatures.SignFaultWrongCert;
                        skipCert = true;
                        break;
                    default:
                        result.AppendLine(string.Format(DocSignSttRes.ErrChkResult, procRes, resultReason.ToString()));
                        verif = VerificationOfSignatures.SignFaultWrongCert;
                        skipCert = true;
                        break;
                }

                if (!skipCert)
                {
                    if (string.IsNullOrEmpty(resultReason.ToString()))
                        resultReason.Append(DocSignSttRes.CertOK);

                    result.AppendLine(string.Format(DocSignSttRes.ChkResult, resultReason.ToString()));
                }

                UACADESInfo info;
                UATSInfo ctsi = new UATSInfo();

                UACADESInfoWrapper w = new UACADESInfoWrapper();
                if ((procRes = UniCryptWrapper.CadesGetInfo(p7sBlob, out w)) != (int)CryptErrors.OK)
                    return false;

                // The signing time is reported only when the first CAdES info has a timestamp with
                // data and a nonzero length.
                if (w.infos != null && w.infos.Length != 0 && (info = w.infos[0]).signatureTS.data != IntPtr.Zero && info.signatureTS.datalen != 0)
                {
                    if ((procRes = UniCryptWrapper.CadesGetTimestampInfoPtr(info.signatureTS.data, info.signatureTS.datalen, ref ctsi)) != (int)CryptErrors.OK)
                        return false;

                    result.AppendLine("Час підпису (підтверджено позначкою часу від КНЕДП): " + ctsi.GetGenTime.ToString("dd.MM.yyyy HH:mm:ss"));
                }

                // Frees the unmanaged buffer that CadesGetInfo filled in the wrapper.
                if (w.comBuf.data != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(w.comBuf.data);
                }

                result.AppendLine("");

            }
            return retRes;
        }

        private static int SkipTimestamp(ref byte[] buf, out DateTime dt)
        {
            int ret;
            byte[] outBuf;
            // On success, buf becomes the data without the timestamp, and dt carries the time from
            // the timestamp.
            ret = UniCryptWrapper.Timestamp_RemoveP(buf, out outBuf, out dt);
            if (ret != (int)CryptErrors.OK)
            {
                return ret;
            }
            buf = outBuf;
            return (int)CryptErrors.OK;
        }


        /// <summary>
        /// Checks a certificate in this order: the chain check through CertVerify, then OCSP if
        /// enabled, then CRL if enabled and everything before it returned OK. Returns 0 when it
        /// passes and the first failing code otherwise. All text goes into result.
        /// </summary>
        public static int CheckCertValid(byte[] certBuf, SignCheckParams chkParams, DateTime curDate, long userId, StringBuilder result)
        {
            int procRes = 0;
            bool isRootCert = false;
            SignCheckParams updChkParams = null;

            // Провярка кореневых сертфиікаів КНЕДП.
            if (chkParams.CheckByCRL)
            {
                // Parameters for the certificate's authority are loaded into updChkParams only
                // when CRL checking is on. Otherwise updChkParams stays null, and that null value
                // is what the OCSP step receives.
                IDocSignStatus docSignStatus = DMFEnvironment.GetObject<IDocSignStatus>();
                int acskKey = UniCryptWrapper.GetCertACSK(certBuf);
                docSignStatus.LoadChkParams(acskKey, ref updChkParams);
            }
            procRes = UniCryptWrapper.CertVerify(certBuf, ref isRootCert);

            // When the chain check fails, the owner and certificate dates are reported if the
            // certificate can be read, and that failure code is returned at once.
            if (procRes != (int)CryptErrors.OK)
            {
                UACertInfo certInfo = new UACertInfo();
                if (UniCryptWrapper.UCL_Cert_GetStructB(certBuf, ref certInfo) == (int)CryptErrors.OK)
                {
                    string certOwnerInfo = "" + certInfo.DRFO + ", " + certInfo.Name;
                    string certifData = string.Format(DocSignSttRes.CertifInfo, certOwnerInfo, certInfo.SN, certInfo.GetDateBeg.ToString("dd.MM.yyyy"), certInfo.GetDateEnd.ToString("dd.MM.yyyy"));
                    result.AppendLine(certifData + "\r\n" + DocSignSttRes.CertifErrorROOT);
                }
                return procRes;
            }

            if (!isRootCert)
                result.AppendLine("\r\nВідсутні кореневі сертифікати КНЕДП.\r\n");

            // Перевірка сертифіката по OCSP
            if (chkParams.CheckByOCSP)
                procRes = CheckCertValidByOCSP(certBuf, updChkParams, curDate, userId, result);

            // Перевірка Public Key Certificate по ServiceCRL
            if (chkParams.CheckByCRL && procRes == (int)CryptErrors.OK)
                procRes = CheckCertValidByCRL(certBuf, updChkParams, curDate, userId, result);

            return procRes;
        }

        private static int CheckCertValidByOCSP(byte[] certBuf, SignCheckParams chkParams, DateTime curDate, long userId, StringBuilder result)
        {
            int procRes = 0;
            OcspCertInfo info;
            // Calls the OCSP service for this user with the certificate and OCSP_TIMEOUT. The
            // result code and call time are stored for CanUseOCSP.
            procRes = DMFEnvironment.GetObject<IUniCryptSrvReq>().OCSP_CheckUnsigned(userId, certBuf, null, 80, OCSP_TIMEOUT, out info);
            SetOCSPResult(procRes);

            if (procRes != (int)CryptErrors.OK)
            {
                result.AppendLine(string.Format(DocSignSttRes.ErrOCSPConnect, procRes));
                // A failed OCSP request does not fail the check. It is noted in the report and
                // turned into OK, so CheckCertValid still goes on to the CRL check.
                procRes = (int)CryptErrors.OK;
            }
            else
            {
                // The certificate is rejected when a revocation date earlier than the check date
                // is given, or when the status is unknown. A revocation dated after the document
                // date does not fail the check.
                if ((info.RevokationDate != null && info.RevokationDate < curDate) || info.Status == OcspCertStatus.CertStatusUnknown)
                {
                    // Only the owner and validity text is used in the report. The authority value
                    // read here is not used later.
                    int acsk = UniCryptWrapper.GetCertACSK(certBuf);
                    UACertInfo certInfo = new UACertInfo();
                    if (UniCryptWrapper.UCL_Cert_GetStructB(certBuf, ref certInfo) == (int)CryptErrors.OK)
                    {
                        string certOwnerInfo = "" + certInfo.DRFO + ", " + certInfo.Name;
                        string certifData = string.Format(DocSignSttRes.CertifInfo, certOwnerInfo, certInfo.SN, certInfo.GetDateBeg.ToString("dd.MM.yyyy"), certInfo.GetDateEnd.ToString("dd.MM.yyyy"));
                        result.AppendLine(certifData);
                    }

                    // Revoked and unknown statuses both give ErrCAStateInvalid, each with its own
                    // message. Any other status keeps the OK code.
                    switch (info.Status)
                    {
                        case OcspCertStatus.CertStatusRevoked:
                            result.AppendLine(string.Format(DocSignSttRes.OSCPCertInvalid2, info.RevokationDate));
                            procRes = (int)CryptErrors.ErrCAStateInvalid;
                            break;
                        case OcspCertStatus.CertStatusUnknown:
                            result.AppendLine(DocSignSttRes.OSCPCertUnknown);
                            procRes = (int)CryptErrors.ErrCAStateInvalid;
                            break;
                    }
                }
            }
            return procRes;
        }

        private static int CheckCertValidByCRL(byte[] certBuf, SignCheckParams chkParams, DateTime curDate, long userId, StringBuilder result)
        {
            int procRes = 0;
            var ispErrMessage = string.Empty;

            // Перевіряємо по CRL
            UARevCert certRev = new UARevCert();
            DateTime CRLThisUpdate = DateTime.MinValue;
            DateTime CRLLoadTs = DateTime.MinValue;
            // The CRL check fills in the revocation details, the CRL's ThisUpdate time and the
            // time it was loaded. Both times stay DateTime.MinValue if they are not set.
            procRes = (DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ICert)) as ICert).CertVerifyCRL(certBuf, (int)userId, chkParams, ref certRev, ref CRLThisUpdate, ref CRLLoadTs);
            // For a certificate found invalid, the owner message is built now but added only after
            // the CRL-freshness notes.
            if (procRes == (int)CryptErrors.ErrCAStateInvalid)
            {
                int acsk = UniCryptWrapper.GetCertACSK(certBuf);
                UACertInfo certInfo = new UACertInfo();
                if (UniCryptWrapper.UCL_Cert_GetStructB(certBuf, ref certInfo) == (int)CryptErrors.OK)
                {
                    string certOwnerInfo = "" + certInfo.DRFO + ", " + certInfo.Name;
                    string certifData = string.Format(DocSignSttRes.CertifInfo, certOwnerInfo, certInfo.SN, certInfo.GetDateBeg.ToString("dd.MM.yyyy"), certInfo.GetDateEnd.ToString("dd.MM.yyyy"));
                    ispErrMessage = $"{certifData}\r\n{DocSignSttRes.CertifErrorCRL}";
                }
            }
            // A ThisUpdate time later than now skips these notes. An unset ThisUpdate is not
            // printed as a date, but an unset load time still adds the connection and proxy hints.
            if (CRLThisUpdate < DateTime.Now)
            {
                if (CRLThisUpdate > DateTime.MinValue)
                    result.AppendLine("CRL неактуальний [" + CRLThisUpdate.ToString("dd.MM.yyyy  HH:mm", CultureInfo.InvariantCulture) + "].");
                if (CRLLoadTs == DateTime.MinValue)
                {
                    result.AppendLine("Не вдалося завантажити актуальний CRL."); 
                    result.AppendLine("Перевірте наявність підключення до Інтернету.");
                    result.AppendLine("Перевірте налаштування у меню: ");
                    result.AppendLine("Адміністрування - Параметри системи - Налаштування проксі.");
                }
            }
            // The code is stored together with the current time for CanUseCRL.
            SetCRLResult(procRes);
            if (!string.IsNullOrEmpty(ispErrMessage))
                result.AppendLine(ispErrMessage);
            return procRes;
        }

        /// <summary>
        /// Returns OK when the last OCSP call succeeded or when at least 300 seconds have passed
        /// since it failed. Otherwise it returns the stored failure code. Example: a failure at
        /// 12:00:00 is returned at 12:03:00, and OK is returned from 12:05:00.
        /// </summary>
        private static int CanUseOCSP(SignCheckParams chkParams)
        {
            int lastCallResult = _LastOSCPCallResult;
            if (lastCallResult != (int)CryptErrors.OK)
            {
                lock (_LastOSCPCallLock)
                {
                    var recalldate = _LastOSCPCallTime.AddSeconds(OCSP_RECALL_SEC);
                    if (DateTime.Now >= recalldate)
                        lastCallResult = (int)CryptErrors.OK;
                    else
                        return lastCallResult;
                }
            }

            return lastCallResult;
        }

        private static void SetOCSPResult(int result)
        {
            // Both fields are written without the lock that CanUseOCSP takes when it reads them.
            _LastOSCPCallResult = result;
            _LastOSCPCallTime = DateTime.Now;
        }

        /// <summary>
        /// Turns a revocation reason code into "(code) text". A code that is not in the list gives
        /// the code with empty text, for example "(99) ".
        /// </summary>
        private static string OSCPCertSttToString(int stt)
        {
            string sttStr;
            switch (stt)
            {
                case (int)ReasonFlags.Unspecified: sttStr = "причина не визначена"; break;
                case (int)ReasonFlags.KeyCompromise: sttStr = "компрометація особистого ключа"; break;
                case (int)ReasonFlags.CACompromise: sttStr = "компрометація особистого ключа акредитованого центру"; break;
                case (int)ReasonFlags.AffiliationChanged: sttStr = "зміна даних про власника сертифіката"; break;
                case (int)ReasonFlags.Superseded: sttStr = "сертифікат ключа замінений"; break;
                case (int)ReasonFlags.CessationOfOperation: sttStr = "припинення операцій"; break;
                case (int)ReasonFlags.CertificateHold: sttStr = "сертифікат ключа блоковано"; break;
                case (int)ReasonFlags.RemoveFromCRL: sttStr = "сертифікат ключа поновлено"; break;
                case (int)ReasonFlags.PrivilegeWithdrawn: sttStr = "повноваження скасовано"; break;
                default: sttStr = string.Empty; break;
            }
            return "(" + stt.ToString() + ") " + sttStr;
        }

        /// <summary>
        /// Works like CanUseOCSP, but with the CRL load result and CRL_RECALL_SEC.
        /// </summary>
        private static int CanUseCRL(SignCheckParams chkParams)
        {
            int lastCallResult = _LastCRLLoadResult;
            if (lastCallResult != (int)CryptErrors.OK)
            {
                lock (_LastCRLLoadLock)
                {
                    var recalldate = _LastCRLLoadTime.AddSeconds(CRL_RECALL_SEC);
                    if (DateTime.Now >= recalldate)
                        lastCallResult = (int)CryptErrors.OK;
                    else
                        return lastCallResult;
                }
            }

            return lastCallResult;
        }

        private static void SetCRLResult(int result)
        {
            // Both fields are written without _LastCRLLoadLock, which CanUseCRL takes when it
            // reads them.
            _LastCRLLoadResult = result;
            _LastCRLLoadTime = DateTime.Now;
        }
    }
}
