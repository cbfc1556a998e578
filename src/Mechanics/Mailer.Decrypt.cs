/*
 * Unwraps and decrypts incoming mail payloads for Mailer, and reads and writes message files in
 * exchange folders. Decrypt picks a decryption key by matching the envelope's recipient info
 * against the caller's keys, the shared _Ctx.KeysCache and the certificate database. It then calls
 * CadesDecrypt or CryptDecrypt according to the buffer type. A password or token-login failure
 * drops the key from the caller's list and from the cache through RemoveKeyFromDecrypt, which may
 * record the certificate in the receive protocol through AddCertInfoToProto. The Skip* and
 * UnpackBlock methods each peel one layer and return a CryptErrors code, while the folder helpers
 * create, list, read and delete message files and check the configured folders.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.MessageParsing;
using ZvitShared.Resource;

namespace ZvitShared.Mechanics
{
    public partial class Mailer
    {
        /// <summary>
        /// Reads the OperFormat header as an integer and returns -1 when the header is missing or
        /// empty, or when conversion throws (for example "12a", or a number beyond Int32 range),
        /// because the empty catch swallows the error.
        /// </summary>
        [Obsolete]
        private static Int32 TryGetHeaderSIDESIGN(MailHeader mailHdr)
        {
            Int32 nSIDESIGN = -1;
            try
            {
                String sSIDESIGN = mailHdr.GetValue(MailHeader.HeaderKeys.OperFormat);
                if (!String.IsNullOrEmpty(sSIDESIGN))
                {
                    nSIDESIGN = Convert.ToInt32(sSIDESIGN);
                }
            }
            catch
            {
            }
            return nSIDESIGN;
        }

        /// <summary>
        /// Добавление сообщения о сертификатах к сообщению
        /// </summary>
        /// <param name="rcvPrt"></param>
        /// <param name="certs"></param>
        /// <param name="mf"></param>
        private static void AddCertInfoToProto(IMailReceivePrt rcvPrt, List<UACertInfo> certs, ZMailFile mf)
        {
            // A null or empty list leaves the protocol untouched, including the final pass that
            // writes text for existing items.
            if (certs == null || certs.Count == 0)
            {
                return;
            }
            foreach (UACertInfo cert in certs)
            {
                // The item key is SerialUSC if present, else Serial, else SN. For example, an
                // empty SerialUSC and a Serial of "AB" give "AB". A certificate with all three
                // empty is skipped by the check below.
                String strKey = !String.IsNullOrEmpty(cert.SerialUSC) ? cert.SerialUSC : !String.IsNullOrEmpty(cert.Serial) ? cert.Serial : cert.SN;
                if (!String.IsNullOrEmpty(strKey))
                {
                    MailRcvPrtCertItem item;
                    // One protocol item exists per key, so a certificate that reappears for
                    // another file reuses the item created the first time and keeps its original
                    // CertInfo.
                    if (!rcvPrt.CertProtoItems.TryGetValue(strKey, out item))
                    {
                        item = new MailRcvPrtCertItem() { CertInfo = cert };
                        rcvPrt.CertProtoItems.Add(strKey, item);
                    }
                    // A file is attached to an item only once. Identity is name, folder (null
                    // treated as empty) and receive method, compared with culture-sensitive,
                    // case-sensitive String.Compare.
                    if (!item.Files.Exists(m => String.Compare(m.Name, mf.Name) == 0 && String.Compare(m.Folder ?? String.Empty, mf.Folder ?? String.Empty) == 0 && m.Method == mf.Method))
                    {
                        // Stores a new ZMailFile constructed from mf rather than mf itself.
                        item.Files.Add(new ZMailFile(mf));
                    }
                }
            }
            // Text is written for every item in CertProtoItems, including items added by earlier
            // calls, not only those touched in this call. The item key goes as the third AddText
            // argument.
            foreach (KeyValuePair<string, MailRcvPrtCertItem> item in rcvPrt.CertProtoItems)
            {
                rcvPrt.AddText(String.Empty, item.Value.Text, item.Key, false);
            }
        }

        /// <summary>
        /// Добавление сообщения о подвержении получения ЭД
        /// </summary>
        /// <param name="data">Двоичный блок со статусом операции</param>
        private void AddSOMsgToProto(IMailReceivePrt rcvPrt, byte[] data)
        {
            // Only FORM2009 interop mode produces a message; in every other mode, and for null
            // data, nothing is added.
            if (ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.FORM2009)
            {
                if (data != null)
                {
                    // Декодируем сообщение об операции
                    string msg = DocOpParser.ParseOpBlock(data);

                    // Выводим сообщение
                    if (string.IsNullOrEmpty(msg))
                    {
                        // When the parser yields no text, the raw block is shown decoded as
                        // Windows-1251 so the user still sees something.
                        rcvPrt.AddText(MailResource.SEDMsgCaption, Encoding.GetEncoding(1251).GetString(data).ToString());
                    }
                    else
                    {
                        rcvPrt.AddText(MailResource.SEDMsgCaption, msg);
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that wraps the single key into a list and calls the full Decrypt
        /// with checkCurOrg and askKeys false. That sends it straight to the branch that uses the
        /// first key without reading the recipients. lastSignerCert is bound to the local CertBuf
        /// parameter, so the caller's array reference is not changed, and the recipient info output
        /// is discarded.
        /// </summary>
        public int Decrypt(byte[] bufIn, out byte[] bufOut, byte[] CertBuf, byte[] SKBuf, UADongleId Token, string Pwd, MessageTargetSubsystem subSystems)
        {
            
            List<CertSk> certs = new List<CertSk>();

            certs.Add(CertSk.CreateAsCryptKey(CertBuf, SKBuf, Token, Pwd));
            List<UACertInfo> infoCert;
            int i_ret = Decrypt(bufIn, out bufOut, certs, ref CertBuf, false, false, true, out infoCert, null, subSystems, null, null);
            return i_ret;
        }

        /// <summary>
        /// Chooses a decryption key for bufIn and decrypts into bufOut, returning a CryptErrors
        /// value as int. certs is shared with the caller: matching keys may be appended, and a key
        /// that fails on its password is removed. bufOut and cryptInfoLst stay null on every early
        /// exit before the decrypt call, except the path where the recipient list is returned.
        /// </summary>
        public int Decrypt(byte[] bufIn, out byte[] bufOut, List<CertSk> certs, ref byte[] lastSignerCert, bool checkCurOrg, bool askKeys, bool isBackground,
                       out List<UACertInfo> cryptInfoLst, RejectedCertificates rejectedCertificates, MessageTargetSubsystem subSystems, ZMailFile mf, IMailReceivePrt rcvPrt)
        {
            CertSk CertSk = null;

            bufOut = null;
            cryptInfoLst = null;
            // With no keys and no permission to search further there is nothing to try. If askKeys
            // is true, execution continues even with an empty or null list.
            if ((certs == null || certs.Count == 0) && !askKeys)
            {
                return (int)(CryptErrors.NOCERTIFICATE);
            }
            int ret;
            List<byte[]> bufLst = null;
            // Fast path: with no organization check and no key search, the first key is used
            // without reading the envelope. askKeys is false here, so the check above guarantees
            // certs[0] exists.
            if (!checkCurOrg && !askKeys)
            {
                CertSk = CertSk.CreateAsCryptKey(certs[0].Cert, certs[0].Sk, certs[0].Token, certs[0].Pwd);
            }
            else
            {
                List<UACertInfo> cryptInfos;
                // Reads the recipient certificate descriptions stored in the encrypted envelope;
                // every later match is done against these.
                ret = UniCryptWrapper.GetCryptInfo(bufIn, out cryptInfos);
                if (ret == (int)CryptErrors.OK)
                {
                    ICert cert = DMFEnvironment.GetObject<ICert>();

                    // The outer loop runs over the caller's keys, so key order sets priority. A
                    // key is taken when any recipient has the same non-empty SerialUSC, or the
                    // same IssuerSN (ordinal) and SN.
                    foreach (CertSk item in certs)
                    {
                        // Выбор первого подходящего сертификата из списка ключей по серийному номеру ЦСК либо по издателю и серийному номеру
                        foreach (UACertInfo iCryptInfo in cryptInfos)
                        {
                            if ((!String.IsNullOrEmpty(iCryptInfo.SerialUSC) && iCryptInfo.SerialUSC == item.CertInfo.SerialUSC) || (String.Compare(iCryptInfo.IssuerSN, item.CertInfo.IssuerSN, StringComparison.Ordinal) == 0 && String.Compare(iCryptInfo.SN, item.CertInfo.SN) == 0))
                            {
                                CertSk = item;
                                break;
                            }
                        }
                        if (CertSk != null)
                        {
                            break;
                        }
                    }
                    // сначала проверка ключа на находимость в базе по серийнику из криптоинфо
                    if (CertSk == null)
                    {
                        // Falls back to the key cache by each recipient's Serial and type. The
                        // loop does not break, so every recipient with a cached key appends a key
                        // to certs, and CertSk ends as the last one found.
                        foreach (UACertInfo infoCert in cryptInfos)
                        {
                            if (!String.IsNullOrEmpty(infoCert.Serial))
                            {
                                CertSk sk = _Ctx.KeysCache.Get3(infoCert.Serial, (DocSignState)infoCert.Type, CertAppointment.CRYPT_CERTIFICATE);
                                if (sk != null)
                                {
                                    CertSk = CertSk.CreateAsCryptKey(sk.Cert, sk.Sk, sk.Token, sk.Pwd);
                                    certs.Add(CertSk);
                                }
                            }
                        }
                    }

                    if (CertSk == null)
                    {
                        // Asks the certificate service for recipient certificates. bufLst and
                        // cryptInfoLst are filled by reference and used by the recipient checks
                        // further down.
                        cert.GetCertByCryptInfo(cryptInfos, ref bufLst, ref cryptInfoLst);
                        // None of the recipients is known locally. The recipient list is returned
                        // to the caller, and the first available key is tried blindly rather than
                        // failing at once.
                        if (bufLst.Count == 0)
                        {
                            foreach (UACertInfo item in cryptInfos)
                            {
                                Logger.LogDebug("Mailer.Decrypt", "Сертификат отсутствует в базе: " + item.Serial);
                            }
                            cryptInfoLst = cryptInfos;
                            if (certs.Count > 0)
                            {
                                CertSk = CertSk.CreateAsCryptKey(certs[0].Cert, certs[0].Sk, certs[0].Token, certs[0].Pwd);
                                // CAdES enveloped data goes to CadesDecrypt, which can also fill
                                // lastSignerCert; any other buffer type goes to CryptDecrypt.
                                if (UniCryptWrapper.Buffer_GetType(bufIn) == USCBuffType.UAKI_BT_CADES_ENV_ENCRYPTED)
                                {
                                    ret = UniCryptWrapper.CadesDecrypt(_Ctx.IdUser, bufIn, ref bufOut, ref lastSignerCert, CertSk.Sk, CertSk.Token, CertSk.Pwd, CertSk.Cert);
                                }
                                else
                                {
                                    ret = UniCryptWrapper.CryptDecrypt(_Ctx.IdUser, bufIn, ref bufOut, CertSk.Cert, CertSk.Sk, CertSk.Token, CertSk.Pwd, CertSk.Cert);
                                }
                                // A wrong password or token login error removes the key so the
                                // next call does not retry it.
                                if (IsBadPassCryptError(ret))
                                {
                                    RemoveKeyFromDecrypt(certs, CertSk, mf, rcvPrt);
                                }
                                return ret;
                            }
                            // No recipient is known and the caller has no keys, so nothing can be
                            // tried.
                            return (int)CryptErrors.NOCERTIFICATE;
                        }
                    }
                }

                // If the recipient list could not be read, the last key in the list is tried; with
                // no keys in the list the read error is returned.
                if (ret != (int)CryptErrors.OK)
                {
                    Logger.LogError("Mailer.Decrypt", "Ошибка GetCryptInfo " + ret);
                    if (certs.Count == 0)
                    {
                        return ret;
                    }
                    CertSk CrSk = certs[certs.Count - 1];

                    CertSk = CertSk.CreateAsCryptKey(CrSk.Cert, CrSk.Sk, CrSk.Token, CrSk.Pwd);
                }
                else
                {
                    // Set lazily the first time any recipient carries the current firm's EDRPOU.
                    // It then lets non-matching recipients be skipped instead of failing the whole
                    // message.
                    Boolean isExistEDRPOU_Only = false;
                    // cryptInfoLst is set only by the GetCertByCryptInfo call above, so this block
                    // runs only when the earlier searches found no key.
                    if (cryptInfoLst != null)
                    {
                        foreach (UACertInfo iCryptInfo in cryptInfoLst)
                        {
                            Boolean patched = false;
                            // Organization check. A recipient of another firm passes if one of the
                            // keys has its Serial, or if its type is ALIEN. Otherwise it is
                            // skipped when some recipient belongs to the firm, and the call fails
                            // with BADRECIPIENTCERT when none does. For example, recipients A
                            // (other firm, no key) and B (current firm) skip A and go on to B.
                            if (checkCurOrg && iCryptInfo.EDRPOU != _Ctx.FirmEDRPOU)
                            {
                                foreach (CertSk item in certs)
                                {
                                    if (item.CertInfo.Serial == iCryptInfo.Serial)
                                    {
                                        patched = true;
                                        break;
                                    }
                                }
                                if (!patched)
                                {
                                    if (iCryptInfo.Type == (int)DocSignState.ALIEN)
                                    {
                                        patched = true;
                                    }
                                }
                                if (!patched)
                                {
                                    if (!isExistEDRPOU_Only)
                                    {
                                        if (cryptInfoLst.Exists(e => e.EDRPOU == _Ctx.FirmEDRPOU))
                                        {
                                            isExistEDRPOU_Only = true;
                                        }
                                    }
                                    // continue also skips the SerialUSC match below for that
                                    // recipient, so a skipped recipient can never supply the key.
                                    if (isExistEDRPOU_Only) continue;
                                    return (int)(CryptErrors.BADRECIPIENTCERT);
                                }
                            }

                            // The first key whose SerialUSC equals this recipient's is used, and
                            // the outer loop stops at the first recipient that yields a key.
                            foreach (CertSk item in certs)
                            {
                                if (item.CertInfo.SerialUSC == iCryptInfo.SerialUSC)
                                {
                                    CertSk = CertSk.CreateAsCryptKey(item.Cert, item.Sk, item.Token, item.Pwd);
                                    break;
                                }
                            }
                            if (CertSk != null)
                            {
                                break;
                            }
                        }
                        if (CertSk == null)
                        {
                            //попробуем найти
                            CertSk CSk = null;
                            // Takes the first recipient whose Serial has a cached crypt key.
                            foreach (UACertInfo iCryptInfo in cryptInfoLst)
                            {
                                CSk = _Ctx.KeysCache.Get(iCryptInfo.Serial, CertAppointment.CRYPT_CERTIFICATE);
                                if (CSk != null)
                                {
                                    break;
                                }
                            }

                            if (CSk != null)
                            {
                                // Each certificate buffer from GetCertByCryptInfo is checked
                                // against the cached secret key. Every match sets CertSk and is
                                // added to certs, and a password error on a token key removes that
                                // key.
                                foreach (byte[] cInfo in bufLst)
                                {
                                    ret = UniCryptWrapper.CheckSKMatchCert(CSk.Sk, CSk.Token, cInfo, CSk.Pwd);
                                    if (ret == (int)CryptErrors.OK)
                                    {
                                        CertSk = CSk;
                                        AddToSKList(certs, CSk);
                                    }
                                    else if (CSk.Token != null && IsBadPassCryptError(ret))
                                    {
                                        RemoveKeyFromDecrypt(certs, CSk, mf, rcvPrt);
                                    }
                                }
                            }
                        }
                    }

                    // Background processing never prompts for keys, so a missing key ends here
                    // with NOPRIVATEKEY.
                    if (isBackground && CertSk == null)
                    {
                        Logger.LogError("Mailer.Decrypt", "Сертификат не найден " + cryptInfoLst[0].Serial);
                        return (int)(CryptErrors.NOPRIVATEKEY);
                    }

                    // A key of type ALIEN may decrypt only for the Сlearance subsystem; for any
                    // other subsystem it counts as no private key.
                    if (subSystems != MessageTargetSubsystem.Сlearance && CertSk != null && CertSk.CertInfo.Type == (int)DocSignState.ALIEN)
                    {
                        return (int)(CryptErrors.NOPRIVATEKEY);
                    }
                    if (CertSk == null)
                    {
                        // Collects candidate certificate rows from the database for all eligible
                        // recipients.
                        CertDS.CERTIFDataTable dtbl = new CertDS.CERTIFDataTable();

                        // Without askKeys the database search below is not attempted.
                        if (!askKeys)
                        {
                            return (int)(CryptErrors.NOPRIVATEKEY);
                        }
                        ICert cert = DMFEnvironment.GetObject<ICert>();


                        #region --- Проверка отклонённых сертификатов ---
                        // Recipients already rejected in this session end the call at once. Serial
                        // is checked as is and SN with an "@" prefix, the same format the
                        // rejection step below stores.
                        if (rejectedCertificates != null)
                        {
                            foreach (UACertInfo item in cryptInfoLst)
                            {
                                // проверяем серийник
                                if (!String.IsNullOrEmpty(item.Serial) && rejectedCertificates.Check(item.Serial))
                                {
                                    return (int)(CryptErrors.NOPRIVATEKEY);
                                }

                                // проверяем серийник пользователя
                                if (!String.IsNullOrEmpty(item.SN) && rejectedCertificates.Check(String.Format("@{0}", item.SN)))
                                {
                                    return (int)(CryptErrors.NOPRIVATEKEY);
                                }
                            }
                        }
                        #endregion

                        //серийники из Unicrypt-хранилища
                        foreach (UACertInfo item in cryptInfoLst)
                        {
                            // A recipient is searched only if its type is not ALIEN, or if the
                            // target subsystem is Сlearance.
                            if ((Int32)item.Type != (Int32)DocSignState.ALIEN || (Int32)subSystems == (Int32)MessageTargetSubsystem.Сlearance)
                            {
                                // Recipients with this fixed EDRPOU are searched only when the
                                // current firm has the same EDRPOU; all other EDRPOU values are
                                // always searched.
                                if (item.EDRPOU != "39121103" || (item.EDRPOU == "39121103" && _Ctx.FirmEDRPOU == "39121103"))
                                {
                                    // Looks up by both Serial and SerialUSC and merges the
                                    // results, so a certificate stored under either form is found.
                                    dtbl.Merge(cert.GetCertBySerial(item.Serial, CertAppointment.CRYPT_CERTIFICATE));
                                    dtbl.Merge(cert.GetCertBySerial(item.SerialUSC, CertAppointment.CRYPT_CERTIFICATE));
                                }
                            }
                        }

                        // No candidate row at all, so there is no local key to offer.
                        if (dtbl.Count == 0)
                        {
                            // ключ сертификата отсутствует в базе
                            Logger.LogError("Mailer.Decrypt", "Сертификат отсутствует в базе: " + cryptInfoLst[0].Serial);
                            return (int)(CryptErrors.NOPRIVATEKEY);
                        }

                        CertDS.CERTIFDataTable dtblCRT = new CertDS.CERTIFDataTable();

                        foreach (CertDS.CERTIFRow item in dtbl)
                        {
                            // Rows may arrive without certificate data; it is loaded by row CODE
                            // so the certificate can be parsed.
                            if (item.IsCERTDATANull())
                            {
                                item.CERTDATA = cert.GetCertData(item.CODE);
                            }

                            UACertInfo certInfo = default(UACertInfo);
                            // выбираем нужный
                            if (!item.IsCERTDATANull() && UniCryptWrapper.UCL_Cert_GetStructB(item.CERTDATA, ref certInfo) == (int)CryptErrors.OK)
                            {
                                for (Int32 i = 0; i < cryptInfoLst.Count; i++)
                                {
                                    if (certInfo.SerialUSC == cryptInfoLst[i].SerialUSC)
                                    {
                                        dtblCRT.ImportRow(item);
                                        break;
                                    }
                                }
                            }
                        }

                        // None of the candidate certificates is actually addressed by the
                        // envelope.
                        if (dtblCRT == null || dtblCRT.Count == 0)
                        {
                            // ключ сертификата отсутствует в базе
                            Logger.LogError("Mailer.Decrypt", "Ни один из сертификатов в базе не соответствует " + cryptInfoLst[0].Serial);
                            return (int)(CryptErrors.NOPRIVATEKEY);
                        }

                        // выбираем первый сертификат, секретные ключи которого есть в КK-архиве
                        CertSk subCertSk = null;

                        // Serializes the cache lookup and the pruning of candidates across threads
                        // sharing _SyncCertQry.
                        lock (_SyncCertQry)
                        {
                            #region --- Учитываем отклонённые сертификаты ---
                            if (rejectedCertificates != null)
                            {
                                // Walks rows from last to first so that RemoveAt(i) never shifts a
                                // row not yet visited. It stops at the first row whose Serial has
                                // a cached key. For example, with rows R0, R1, R2, where R2 is
                                // rejected and R1 has no key, R2 is removed and a cached R0 is
                                // chosen.
                                for (Int32 i = dtblCRT.Rows.Count - 1; i >= 0; i--)
                                {
                                    if (!dtblCRT[i].IsSERIALNull())
                                    {
                                        // проверяем серийник
                                        if (rejectedCertificates.Check(dtblCRT[i].SERIAL))
                                        {
                                            dtblCRT.Rows.RemoveAt(i);
                                        }
                                        else
                                        {
                                            subCertSk = _Ctx.KeysCache.Get(dtblCRT[i].SERIAL, CertAppointment.CRYPT_CERTIFICATE);
                                            if (subCertSk != null)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                // All candidates were rejected earlier, so none can be offered.
                                if (dtblCRT.Count == 0)
                                {
                                    return (int)(CryptErrors.NOPRIVATEKEY);
                                }
                            }
                            else
                            {
                                // Same reverse scan as above, without rejection filtering.
                                for (Int32 i = dtblCRT.Rows.Count - 1; i >= 0; i--)
                                {
                                    if (!dtblCRT[i].IsSERIALNull())
                                    {
                                        subCertSk = _Ctx.KeysCache.Get(dtblCRT[i].SERIAL, CertAppointment.CRYPT_CERTIFICATE);
                                        if (subCertSk != null)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                        // No candidate has a cached key. Every remaining candidate's Serial and
                        // "@"-prefixed SN go into the rejection list, so a later call with the
                        // same list returns early at the rejection check above.
                        if (subCertSk == null)
                        {
                            if (rejectedCertificates != null)
                            {
                                foreach (var item in dtblCRT)
                                {
                                    String serial = item["SERIAL"].ToString();
                                    String sn = item["SN"].ToString();
                                    if (!String.IsNullOrEmpty(serial))
                                    {
                                        rejectedCertificates.Add(serial);
                                    }
                                    if (!String.IsNullOrEmpty(sn))
                                    {
                                        rejectedCertificates.Add("@" + sn);
                                    }
                                }
                            }
                            return (int)(CryptErrors.NOPRIVATEKEY);
                        }
                        else
                        {
                            // The found key is kept in certs so later messages addressed to it
                            // match directly.
                            CertSk = subCertSk;
                            AddToSKList(certs, CertSk);
                        }
                    }
                }
            }

            // Only reachable when no branch above produced a key.
            if (CertSk == null)
            {
                return (int)CryptErrors.NOCERTIFICATE;
            }

            UACertInfo extCert = default(UACertInfo);
            // The same buffer-type split as the blind attempt: CAdES enveloped data uses
            // CadesDecrypt, anything else CryptDecrypt.
            if (UniCryptWrapper.Buffer_GetType(bufIn) == USCBuffType.UAKI_BT_CADES_ENV_ENCRYPTED)
            {
                ret = UniCryptWrapper.CadesDecrypt(_Ctx.IdUser, bufIn, ref bufOut, ref lastSignerCert, CertSk.Sk, CertSk.Token, CertSk.Pwd, CertSk.Cert);
                // On NOCERTIFICATE the key's certificate is parsed for its Serial, the fixed
                // suffix is appended, and the first database row found is passed as the
                // certificate argument. Any exception, such as no row, is swallowed and the first
                // result kept.
                if (ret == (int)CryptErrors.NOCERTIFICATE)
                {
                    //Если отсутствует 4444, то принудительно применить
                    try
                    {
                        ICert cert = DMFEnvironment.GetObject<ICert>();
                        if (UniCryptWrapper.UCL_Cert_GetStructB(CertSk.Cert, ref extCert) == (int)CryptErrors.OK)
                        {
                            ret = UniCryptWrapper.CadesDecrypt(_Ctx.IdUser, bufIn, ref bufOut, ref lastSignerCert, CertSk.Sk, CertSk.Token, CertSk.Pwd, cert.GetCertData(cert.GetCertBySerial(extCert.Serial + "4444", CertAppointment.CRYPT_CERTIFICATE)[0].CODE));
                        }
                    }
                    catch { }
                }
                // Password errors are checked after the retry so a bad key is dropped whichever
                // attempt reported it.
                if (IsBadPassCryptError(ret))
                {
                    RemoveKeyFromDecrypt(certs, CertSk, mf, rcvPrt);
                }
            }
            else
            {
                // lastSignerCert is passed through as given by the caller.
                ret = UniCryptWrapper.CryptDecrypt(_Ctx.IdUser, bufIn, ref bufOut, CertSk.Cert, CertSk.Sk, CertSk.Token, CertSk.Pwd, lastSignerCert);
                if (IsBadPassCryptError(ret))
                {
                    RemoveKeyFromDecrypt(certs, CertSk, mf, rcvPrt);
                }
            }

            // Failures are logged here, but the code is still returned unchanged to the caller.
            if (ret != (int)CryptErrors.OK)
            {
                Logger.LogError("Mailer.Decrypt", "Ошибка расшифрования " + ret);
            }

            return ret;
        }

        /// <summary>
        /// Проверка ошибки пароля
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        private static Boolean IsBadPassCryptError(Int32 err)
        {
            // Treats the four password and token-login codes as a bad password; every other code,
            // including OK, gives false.
            switch ((CryptErrors)err)
            {
                case CryptErrors.ERR_KEYPASSWORD:
                case CryptErrors.ERR_BADKEYPASSWORD:
                case CryptErrors.ERR_TOKEN_PASSINITLOGIN:
                case CryptErrors.ERR_EMPTY_TOKEN_PASSWORD:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Удаление ключа из списка разрешённых
        /// </summary>
        /// <param name="certs"></param>
        /// <param name="appropriateCertSk"></param>
        /// <param name="mf"></param>
        /// <param name="rcvPrt"></param>
        private void RemoveKeyFromDecrypt(List<CertSk> certs, CertSk appropriateCertSk, ZMailFile mf, IMailReceivePrt rcvPrt)
        {
            // Matches by Serial ignoring case, since the chosen key is often a new object built by
            // CreateAsCryptKey rather than the list entry itself. Only the first match is removed.
            for (Int32 i = 0; i < certs.Count; i++)
            {
                if (String.Compare(certs[i].Serial, appropriateCertSk.Serial, true) == 0)
                {
                    // Clears secret key, token and password on the list entry before removing it,
                    // so the entry no longer carries key material for anyone still holding it.
                    certs[i].Sk = null;
                    certs[i].Token = null;
                    certs[i].Pwd = null;
                    certs.RemoveAt(i);
                    // Also evicts the key from the shared cache so cache lookups in later Decrypt
                    // calls do not return it again.
                    _Ctx.KeysCache.RemoveBySerial(appropriateCertSk.Serial);
                    // Once the last key is gone, and only when both protocol and file are given,
                    // the certificate is noted in the receive protocol against this file.
                    if (certs.Count == 0 && rcvPrt != null && mf != null)
                    {
                        AddCertInfoToProto(rcvPrt, new List<UACertInfo>() { appropriateCertSk.CertInfo }, mf);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Пропуск пакета ЭП
        /// </summary>
        /// <param name="bufIn">Пакет с ЭП</param>
        /// <param name="bufOut">Содержимое пакета</param>
        /// <returns>0 - в случае успеха, иначе, код ошибки</returns>
        public static Int32 SkipSign(byte[] bufIn, out byte[] bufOut, out String signerInn, out byte[] signerCert)
        {
            // Same as the full overload, discarding the parsed certificate info.
            UAExtCertInfo? certInfo;
            return SkipSign(bufIn, out bufOut, out signerInn, out signerCert, out certInfo);
        }

        /// <summary>
        /// Пропуск пакета ЭП
        /// </summary>
        /// <param name="bufIn">Пакет с ЭП</param>
        /// <param name="bufOut">Содержимое пакета</param>
        /// <param name="certInfo">Информация об сертификате на основании которого была проверенна подпись</param>
        /// <returns>0 - в случае успеха, иначе, код ошибки</returns>
        public static Int32 SkipSign(byte[] bufIn, out byte[] bufOut, out String signerInn, out byte[] signerCert, out UAExtCertInfo? certInfo)
        {
            // certInfo stays null whenever signature validation fails.
            certInfo = null;
            UAExtCertInfo extCert = new UAExtCertInfo();
            #region --- Проверяем целостность подписи ---
            Byte[] cleardata = new Byte[] { };
            Int32 signed;
            // Validates the signature and extracts the signed content and the signer's certificate
            // in one call.
            Int32 ret = UniCryptWrapper.SignCheckValid(bufIn, out cleardata, out signerCert, out signed);
            #endregion

            #region --- Разбор сертификата владельца подписи ---
            if (ret == (Int32)CryptErrors.OK)
            {
                ret = UniCryptWrapper.UCL_Cert_GetExtStructB(signerCert, ref extCert);
                if (ret == (Int32)CryptErrors.OK)
                {
                    // The signer id is DRFO unless it equals the empty string, in which case
                    // EDRPOU is used. A failed certificate parse gives an empty id.
                    signerInn = extCert.DRFO == String.Empty ? extCert.EDRPOU : extCert.DRFO;
                }
                else
                {
                    signerInn = String.Empty;
                }
                // Set after a successful signature check even if the certificate parse failed, in
                // which case it holds whatever the parse left in extCert.
                certInfo = extCert;
                bufOut = cleardata;
            }
            else
            {
                // On a validation failure all outputs are reset, so callers can test bufOut for
                // null.
                signerInn = String.Empty;
                bufOut = null;
                signerCert = null;
            }
            return ret;
            #endregion
        }

        /// <summary>
        /// Пропуск пакета Cades ЭП
        /// </summary>
        /// <param name="bufIn">Пакет с Cades ЭП</param>
        /// <param name="bufOut">Содержимое пакета</param>
        /// <returns>0 - в случае успеха, иначе, код ошибки</returns>
        public static Int32 CadesSkipSign(byte[] bufIn, out byte[] bufOut, out List<byte[]> signerCerts, out List<UAExtCertInfo> certInfos)
        {
            // Outputs start null so early returns leave nothing half-set apart from certInfos.
            bufOut = null;
            signerCerts = null;
            certInfos = null;

            #region --- Проверяем целостность подписи ---
            Int32 ret;
            List<UATSInfo> TSInfoLst = null;// информация о штампе(ах) времени
            UAExtCertInfo extCert = new UAExtCertInfo();   // информация о сертификате подписчика
            UATSInfo TSInfo = default(UATSInfo);         // информация о первом найденном штампе времени
            List<UAOCSPCertInfo> ACertInfoLst = null; //информация о сертификате аутентификации

            // Checks the CAdES signature and returns signer certificates, timestamp and OCSP data,
            // and the content. Only the certificates and content are used here.
            ret = UniCryptWrapper.CadesCheckSign(bufIn, true, out signerCerts, out TSInfo, out TSInfoLst, out ACertInfoLst, out bufOut);
            #endregion

            if (ret != (int)CryptErrors.OK)
            {
                Logger.LogError("Помилка перевірки підпісу під час обробки вхідних документів: " + (CryptErrors)ret);
                return ret;
            }

            #region --- Разбор сертификата владельца подписи ---

            // Each signer certificate is parsed in order. The first parse error returns at once,
            // leaving certInfos with only the certificates parsed so far.
            certInfos = new List<UAExtCertInfo>(signerCerts.Count);

            foreach (Byte[] bCert in signerCerts)
            {
                ret = UniCryptWrapper.UCL_Cert_GetExtStructB(bCert, ref extCert);
                if (ret != (Int32)CryptErrors.OK)
                {
                    return ret;
                }
                // UAExtCertInfo is a struct (it is used as a nullable above), so Add stores a copy
                // and reusing extCert for the next certificate does not overwrite earlier entries.
                certInfos.Add(extCert);
            }
            #endregion

            return ret;
        }

        /// <summary>
        /// Пропуск пакета zPostTrans
        /// </summary>
        /// <param name="bufIn">Пакет с zPostTrans</param>
        /// <param name="bufOut">Содержимое пакета</param>
        /// <returns>0 - в случае успеха, иначе, код ошибки</returns>
        static Int32 SkipZPostTrans(byte[] bufIn, out byte[] bufOut)
        {
            // Expected layout: the header text, one more byte, a 4-byte Int32 length in machine
            // byte order, a block of that length that is skipped, then the payload. With the
            // 18-character header the length sits at bytes 19 to 22.
            const String Header = "ZPOSTTRANSPORTABLE";

            bufOut = null;
            Int32 startIndex = Header.Length + 1;
            // A null buffer, or one too short to hold the length field, is rejected before
            // reading.
            if (bufIn == null || bufIn.Length - startIndex < 4)
            {
                return (int)(CryptErrors.BADUNPACK);
            }
            Int32 len = BitConverter.ToInt32(bufIn, startIndex);

            startIndex += 4;
            // The bound is written as a subtraction so a huge len cannot overflow. For example, a
            // 100-byte buffer with len 10 yields 67 payload bytes copied from offset 33.
            if (len < 0 || len > bufIn.Length - startIndex)
            {
                return (int)(CryptErrors.BADUNPACK);
            }
            bufOut = new Byte[bufIn.Length - startIndex - len];

            Array.Copy(bufIn, startIndex + len, bufOut, 0, bufIn.Length - startIndex - len);

            return (int)CryptErrors.OK;
        }

        /// <summary>
        /// Пропуск пакета TimeStamp
        /// </summary>
        /// <param name="bufIn"></param>
        /// <param name="bufOut"></param>
        /// <returns></returns>
        public static Int32 SkipTimestamp(byte[] bufIn, out byte[] bufOut)
        {
            // Delegates timestamp removal and casts the library result to the shared error code
            // type.
            return (Int32)UniCryptWrapper.Timestamp_RemoveP(bufIn, out bufOut);
        }

        /// <summary>
        /// Распаковка пакета xml lzma
        /// </summary>
        /// <param name="bufIn"></param>
        /// <param name="bufOut"></param>
        /// <returns></returns>
        public static Int32 UnpackBlock(byte[] bufIn, out byte[] bufOut)
        {
            // Returns OK whenever UnpackXmlLZMA returns; no status from the unpacker is examined.
            ZipPacker.UnpackXmlLZMA(bufIn, out bufOut); 
            return (int)CryptErrors.OK;
        }

        /// <summary>
        /// Walks records of a zero-terminated name, a 4-byte length and that many certificate
        /// bytes, stopping on any truncated or inconsistent record. For example, "A", 0, length 3,
        /// then 3 bytes makes 9 bytes parsed as one record.
        /// </summary>
        private static void ParseCmdCrU(Byte[] data)
        {
            if (data == null)
            {
                return;
            }

            Int32 n = 0;
            while (n < data.Length)
            {
                // Skip name
                while (n < data.Length && data[n] != 0)
                {
                    n++;
                }
                // Steps over the terminator; a name with no terminator runs n past the end and the
                // length check stops the loop.
                n++;
                if (n + 4 > data.Length)
                {
                    break;
                }

                // Cert size
                Int32 len = BitConverter.ToInt32(data, n);
                n += 4;
                // A negative length or one beyond the remaining bytes ends the walk rather than
                // reading out of range.
                if (len < 0 || len > data.Length - n)
                {
                    break;
                }

                Byte[] oCertBuf = new Byte[len];
                Array.Copy(data, n, oCertBuf, 0, len);
                n += len;
            }
        }

        /// <summary>
        /// Finds journal operations by file name and marks the first card whose CARDCODE converts
        /// to Int64 as an unread incoming document. A missing service or table returns silently.
        /// </summary>
        public static void MarkCardUnreaded(string operFileName, DocSendStt sendStt, string header_subject)
        {
            IReps objreps = DMFEnvironment.GetObject<ZvitInterface.IReps>();

            if (objreps == null)
            {
                return;
            }

            DocJournalDS.CARDJOURNALOPERDataTable dtbl = objreps.GetJournalOperByNameWithOutData(operFileName, null);

            if (dtbl == null)
            {
                return;
            }

            foreach (DocJournalDS.CARDJOURNALOPERRow row in dtbl)
            {
                if (!row.IsNull("CARDCODE"))
                {
                    try
                    {
                        Int64 code = Convert.ToInt64(row["CARDCODE"]);
                        // If conversion or marking throws, the catch moves on to the next row; the
                        // break stops after the first success.
                        objreps.MarkDocOpUnreaded(UreadDocType.In, code, sendStt, header_subject);
                        break;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes a file made of the sender e-mail in Windows-1251, a zero byte, then the body.
        /// With counters, files are spread over numbered subfolders of 100000 files each.
        /// </summary>
        internal static void WriteMessageToFolder(String fileName, String eMail, Byte[] body, String folder, FolderExportCounters counters = null)
        {
            String filename = null;
            FileStream file = null;
            Int32 nameCount = 0;

            // распределение файлов по папкам по счетчикам
            if (counters != null)
            {
                // For example, Count 250000 and FirstFolder 1 give subfolder "(3)" and a starting
                // name index of 50000.
                Int32 fldNumber = counters.Count / 100000 + counters.FirstFolder;
                folder = Path.Combine(folder, String.Format("({0})", fldNumber));   // создание пути к папке
                nameCount = counters.Count % 100000;                                // посчитать смещение по номеру файла

                // Folder creation is tried only when the number exceeds LastFolder;
                // Interlocked.Exchange publishes the new number to other threads, and creation
                // errors are ignored.
                if (fldNumber > counters.LastFolder) // пытаемся создать папку для следующего входящего файла
                {
                    Interlocked.Exchange(ref counters.LastFolder, fldNumber);
                    if (!Directory.Exists(folder))
                    {
                        try
                        {
                            Directory.CreateDirectory(folder);
                        }
                        catch { }
                    }
                }
            }

            // The name is used bare only for index 0; later indices append "(i+1)". A name that
            // already exists moves on to the next index; any other create failure is raised.
            for (Int32 i = nameCount; i < Int32.MaxValue; i++)
            {
                // For example, "a.xml" is used bare only at index 0, and index 1 gives "a(2).xml".
                if (i == 0)
                {
                    filename = Path.Combine(folder, fileName);
                }
                else
                {
                    filename = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + "(" + (i + 1).ToString() + ")" + Path.GetExtension(fileName));
                }
                if (!File.Exists(filename))
                {
                    try
                    {
                        file = new FileStream(filename, FileMode.CreateNew, FileAccess.Write);
                    }
                    catch
                    {
                        if (file != null)
                        {
                            file.Close();
                            file.Dispose();
                            file = null;
                        }
                        if (!File.Exists(filename))
                        {
                            throw;
                        }
                        continue;
                    }
                    break;
                }
            }

            // The e-mail is optional, but the zero byte is always written so readers can split
            // header from body.
            if (eMail != null && eMail.Length > 0)
            {
                byte[] b = Encoding.GetEncoding(1251).GetBytes(eMail);
                file.Write(b, 0, b.Length);
            }

            file.WriteByte(0);
            file.Write(body, 0, body.Length);

            if (counters != null)
            {
                // Both counters are updated atomically. Size grows by the whole file length,
                // including the e-mail prefix and separator.
                Interlocked.Increment(ref counters.Count);
                Interlocked.Add(ref counters.Size, file.Length);
            }

            file.Close();
            file.Dispose();
        }

        /// <summary>
        /// Lists every file in the folder as a FOLDER-method message holding only its name. A
        /// missing folder gives an empty list.
        /// </summary>
        private static List<ZMailFile> GetFolderMessages(String folder)
        {
            List<ZMailFile> dataFiles = new List<ZMailFile>();

            if (Directory.Exists(folder))
            {
                foreach (String accountName in Directory.GetFiles(folder, "*.*"))
                {
                    ZMailFile datafile = new ZMailFile();
                    datafile.Name = Path.GetFileName(accountName);
                    datafile.Method = RcvMethod.FOLDER;
                    dataFiles.Add(datafile);
                }
            }

            return dataFiles;
        }

        private static Boolean IsFolderMessageExists(String dataFileName, String folder)
        {
            // Path.GetFileName drops any directory part, so only files directly inside folder are
            // addressed; the read and delete helpers do the same.
            dataFileName = Path.Combine(folder, Path.GetFileName(dataFileName));
            return File.Exists(dataFileName);
        }

        /// <summary>
        /// Returns the whole file, including the e-mail prefix and zero separator, or null when the
        /// file is missing. senderEMail is always returned empty here.
        /// </summary>
        private static Byte[] GetFolderMessage(String dataFileName, String folder, out String senderEMail)
        {
            MemoryStream ms = new MemoryStream();
            dataFileName = Path.Combine(folder, Path.GetFileName(dataFileName));
            senderEMail = String.Empty;
            if (!File.Exists(dataFileName))
            {
                return null;
            }

            using (FileStream fs = new FileStream(dataFileName, FileMode.Open, FileAccess.Read))
            {
                Byte[] buffer = new Byte[fs.Length];
                fs.Read(buffer, 0, (Int32)fs.Length);
                ms.Write(buffer, 0, buffer.Length);

                ms.Position = 0;
            }
            return ms.ToArray();
        }

        private static void DeleteFolderMessage(String dataFileName, String folder)
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(Path.Combine(folder, Path.GetFileName(dataFileName)));
        }

        /// <summary>
        /// Проверка корректности настроек файлового сервера
        /// </summary>
        /// <param name="mailSettings"></param>
        /// <returns></returns>
        internal static Boolean CheckMailFoldeSettings(MailAddrBookDS.MAILSERVERSRow mailSettings)
        {
            // File exchange disabled, or the flag unset, means there is nothing to check.
            if (mailSettings.IsUSEFOLDERSNull() || mailSettings.USEFOLDERS == 0)
                return true;

            // Both the incoming and outgoing paths must be present and non-empty.
            Boolean status = !mailSettings.IsFOLDERINNull() && !String.IsNullOrEmpty(mailSettings.FOLDERIN) && !mailSettings.IsFOLDEROUTNull() && !String.IsNullOrEmpty(mailSettings.FOLDEROUT);

            if (status)
            {
                // A missing folder is created; if creation fails, the error is shown and false
                // returned without checking the other folder.
                if (!Directory.Exists(mailSettings.FOLDERIN))
                {
                    try
                    {
                        Directory.CreateDirectory(mailSettings.FOLDERIN);
                    }
                    catch (Exception ex)
                    {
                        MsgBox.Show(MailResource.ErrAccessInFolder + ex.Message, MessageBoxIcon.Stop);
                        return false;
                    }
                }
                if (!Directory.Exists(mailSettings.FOLDEROUT))
                {
                    try
                    {
                        Directory.CreateDirectory(mailSettings.FOLDEROUT);
                    }
                    catch (Exception ex)
                    {
                        MsgBox.Show(MailResource.ErrAccessOutFolder + ex.Message, MessageBoxIcon.Stop);
                        return false;
                    }
                }
            }
            else
            {
                // A missing path is reported to the user and status returns false.
                MsgBox.Show(MailResource.ErrNoMailSettings, MessageBoxIcon.Stop);
            }

            return status;
        }
    }
}
