/*
 * Unwraps one received exchange message layer by layer and passes the result to the incoming mail
 * filters. The raw bytes come from msgStream; composite files first lose a zero-terminated prefix.
 * A loop then keeps detecting the buffer type and removing one layer per pass: spec-op transport
 * block, encryption, signatures, packed header block, compression, timestamp, certificate or a
 * single-entry zip. Later steps pick a receive channel and check the addressee. Some spec-op
 * messages are answered with a receipt, or deleted after their status is logged; the rest get a
 * mail header, which is prefixed to the payload for mailFilters.ProcessMessage, with a
 * MailAnswTransport for any reply.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using DMF.Config;
using ZvitInterface;
using UniCrypt = ZvitInterface.UniCrypt;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.Utl;
using ZvitShared.EDI;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using static ZvitShared.MailFiltering.IsolatedProcessing;
using ZvitShared.Properties;
using ZvitShared.Services;

namespace ZvitShared.Mechanics
{
    public partial class Mailer
    {
        /// <param name="mfSize">Full message size is assigned to this variable</param>
        /// <param name="msg">Optional parameter to colllect errors and result of message processing</param>
        public long ProcessMessage(CertSk orgCertSk, IncomingMailFilters mailFilters, ZMailFile mf,
            string senderEMail, MemoryStream msgStream, IMailReceivePrt rcvPrt, RcvThParams rcvThParams,
            bool canSendSpecOp, MailXchgMode mailXchgMode,
            string xchgFolderOut, string xchgFolderIn, bool compositeFile, bool isBackground,
            List<CertSk> certsList,
            bool processReceived,
            RejectedCertificates rejectedCertificates,
            MessageTargetSubsystem subSystems,
            Dictionary<string, System.Threading.ManualResetEvent> syncEvents, System.Threading.ManualResetEvent threadSyncEvent,
            out long mfSize,
            Message msg = null)
        {
            // Receives the certificate taken out of a Cert-type layer; when that succeeds it
            // becomes the encipher key eKey.
            byte[] certBuf = null;
            IGlobalConfig gcfg = global::ZvitInterface.ObjHelper.GetGlobalConfig;
            byte[] fbuf;
            UniCrypt.USCBuffType fbufType;
            int rt;
            bool isST = false;
            // Stays null unless a PKCS7AndCert spec-op block was parsed. A non-null value is one
            // of the conditions for sending a receipt back to the spec-op side further down.
            byte[] transportableBuf = null;
            string senderDRFO;
            // Signer data from SkipSign. Only the first signed layer's value is copied into
            // curEDIPkcs7.
            byte[] Signletter = null;
            // Encipher certificate for decryption and for the reply transport. It comes from msg
            // when given, from a Cert layer, or falls back to curEDIPkcs7 just before each
            // decryption.
            byte[] eKey = null;
            // Signature block from the signed layers, used as the key fallback when eKey is still
            // null. A plain signed layer sets it only while it is null, so the outermost wins; a
            // CAdES layer overwrites it with its last signature item.
            byte[] curEDIPkcs7 = null;
            DateTime dtTimestamp;
            // Starts as the first signer DRFO found in the layers. A non-empty SDO_EDRPOU in the
            // spec-op header replaces it later; it is then matched against gcfg.SDOCertInn and
            // copied into receipt headers.
            string radInfo = string.Empty;
            // Signer info whose type resolves to SignedBank, SignedSDO or SignedIDD; it is handed
            // to MailAnswTransport.
            UniCrypt.UAExtCertInfo? svBankd = null;
            // True when a header came with msg or a PackedBlock layer was parsed. Without it, a
            // failed unwrap ends processing, and a non-spec-op message cannot reach the filters.
            bool headerExist = false;
            mfSize = 0;
            // Later code adds org keys to this list and passes it to Decrypt, so null becomes an
            // empty list.
            if (certsList == null)
            {
                certsList = new List<CertSk>();
            }
            // Channel the message arrived by. It is set by the spec-op block parse, or after the
            // unwrap loop from the receive method or rcvThParams. It controls proto entries and
            // whether a receipt is sent.
            ExchangeMsgWay pt = ExchangeMsgWay.Unspecified;
            ISpecOp specOpsLikeProvider = DMFEnvironment.GetObject<ISpecOp>();

            if (mf != null)
            {
                // Traces the file name, its receive method and whether an earlier attempt failed
                // to decrypt it ("так" / "ні").
                Logger.LogTrace(MailerProcessMsg, String.Format("Початок обробки файлу {0}, отримано від {1}, раніше не розшифровано {2}", mf.Name, mf.Method, mf.NotDecrypted ? "так" : "ні"));
            }
            // Collects certificate info from every signature layer, in the order met except where
            // a CAdES layer reverses it. It is passed to MailAnswTransport.
            List<UniCrypt.UAExtCertInfo> signItems = new List<UniCrypt.UAExtCertInfo>();
            MailHeader header;
            TTransHd specOpHeader;
            string lowercaseFileName = String.Empty;
            RcvMethod method;
            // Value handed back from the filters. The finally block reads this, not the value a
            // return statement gives, so any early return leaves it at -1 and is logged as a
            // processing error.
            long rez = -1;
            try
            {
                // A Message supplies what was already known about the item (header, spec-op
                // header, name, method, sender key). Without it, the values come from the mail
                // file mf, with an empty header.
                if (msg != null)
                {
                    eKey = msg.SenderEncipherCert;

                    if (msg.Header != null)
                        header = msg.Header;
                    else
                        header = new MailHeader(false, gcfg.InteropMode == PrgInteropMode.Caldavan, 1);

                    // A spec-op header supplied with msg marks the message as spec-op (isST)
                    // before any layer is parsed.
                    if (msg.SpecOpHeader.HasValue)
                    {
                        specOpHeader = msg.SpecOpHeader.Value;
                        isST = true;
                    }
                    else
                        specOpHeader = default(TTransHd);

                    lowercaseFileName = msg.FileName;

                    method = msg.Method;

                    headerExist = true;
                }
                else
                {
                    header = new MailHeader(false, gcfg.InteropMode == PrgInteropMode.Caldavan, 1);
                    specOpHeader = default(TTransHd);

                    lowercaseFileName = mf.Name;
                    method = mf.Method;
                }

                // The organisation's certificate joins the decryption candidates only when it has
                // a secret key or a token.
                if (orgCertSk?.Sk != null || orgCertSk?.Token != null)
                    AddToSKList(certsList, orgCertSk);

                IZMail zMail = global::ZvitInterface.ObjHelper.GetIMail;

                byte[] buffer;
                // A composite stream starts with a zero-terminated ASCII prefix. The loop copies
                // bytes until it reads a zero byte or reaches the end, counting them in count.
                if (compositeFile)
                {
                    int count = 0;
                    string datePartInFront;
                    using (MemoryStream part = new MemoryStream())
                    {
                        for (int nextByte = msgStream.ReadByte(); nextByte > 0; nextByte = msgStream.ReadByte())
                        {
                            part.WriteByte((byte)nextByte);
                            count++;
                        }
                        // count equal to the stream length means no zero terminator was found, so
                        // the stream has no payload part.
                        if (count == msgStream.Length)
                        {
                            return -1;
                        }

                        datePartInFront = System.Text.Encoding.ASCII.GetString(part.ToArray());
                    }
                    if (datePartInFront.Contains("@"))
                    {
                        senderEMail = datePartInFront;
                        buffer = new byte[msgStream.Length - count - 1];
                        msgStream.Read(buffer, 0, buffer.Length);
                    }
                    else
                    {
                        // ByteCounter starts at 1 because the for loop above already consumed the
                        // first zero byte.
                        int ByteCounter = 1;
                        // A non-empty prefix that is not an address is treated as part of the
                        // payload, so the whole stream is used; ToArray returns all bytes
                        // regardless of position.
                        if (count > 0)
                        {
                            msgStream.Seek(0, System.IO.SeekOrigin.Begin);
                            buffer = msgStream.ToArray();
                        }
                        else
                        {
                            // The stream begins with zero bytes: each further zero is counted and
                            // the first non-zero byte read is stepped back over. For example
                            // "\0\0\0XYZ" gives ByteCounter 3, and 6 - 3 = 3 bytes "XYZ" are read.
                            while (msgStream.ReadByte() == 0)
                                ByteCounter++;
                            msgStream.Seek(-1, SeekOrigin.Current);
                            buffer = new byte[msgStream.Length - ByteCounter];
                            msgStream.Read(buffer, 0, buffer.Length);
                        }
                    }
                }
                else
                {
                    // Messages picked up from a file have no sender, so an address is looked up
                    // through IReps with one of two fixed codes, chosen by _Ctx.InZvit.
                    if ((senderEMail == string.Empty) && (mf.Method == RcvMethod.File))
                    {
                        IReps r = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReps)) as IReps;
                        if (_Ctx.InZvit)
                        {
                            senderEMail = r.GetRcvEmail("11111111");
                        }
                        else
                        {
                            senderEMail = r.GetRcvEmail("19355711");
                        }
                    }

                    buffer = msgStream.ToArray();
                }

                // The reported size is the payload after the composite prefix has been removed,
                // before any unwrapping.
                mfSize = buffer.Length;

                byte[] encrypted, decipheredBuf;

                encrypted = buffer;

                // fbuf is only advanced by spec-op block parsing, decryption, header block parsing
                // and zip unpacking. Signature, packing and timestamp layers move only encrypted,
                // so fbuf keeps them while encrypted ends as the innermost content.
                fbuf = encrypted;

                List<UniCrypt.UACertInfo> decryptedInfoList = null;

                // Each pass removes one layer and detects the next type. The loop ends on a
                // detection error, on an Undefined type or on one of the breaks below.
                rt = GetBufType(encrypted, out fbufType);
                while ((rt == 0) && (fbufType != UniCrypt.USCBuffType.Undefined))
                {
                    // A Packed layer is unwrapped only when CanUnpackMessage accepts the current
                    // header; otherwise the loop stops and the packed bytes stay as they are.
                    if (fbufType == UniCrypt.USCBuffType.Packed)
                    {
                        if (!CanUnpackMessage(header))
                        {
                            break;
                        }
                    }
                    switch (fbufType)
                    {
                        case UniCrypt.USCBuffType.PKCS7AndCert:
                            // Parses the spec-op transport block from the received buffer with the
                            // organisation's certificate, key and password. This fills
                            // specOpHeader and returns the inner content.
                            if (SpecOpLikeHandler.ParseBlock(buffer, out specOpHeader, orgCertSk?.Cert, orgCertSk?.Sk, orgCertSk?.Pwd, out decipheredBuf, out dtTimestamp) == 0 && decipheredBuf != null)
                            {
                                encrypted = decipheredBuf;
                                fbuf = encrypted;
                                isST = true;
                                rt = UniCrypt.UniCryptWrapper.Buffer_GetTypeEx(encrypted, ref fbufType);
                                if (rt == 0)
                                {
                                    // Encrypted inner content needs the organisation's key. With
                                    // no key, a msg-driven call records an error and stops;
                                    // otherwise rt is set to PrivateKey and the switch is left.
                                    if (fbufType == UniCrypt.USCBuffType.PKCS7EncryptedData
                                        || fbufType == UniCrypt.USCBuffType.PKCS7EncrDataAndZip
                                        || fbufType == UniCrypt.USCBuffType.Zip
                                        || (int)fbufType == 1001)
                                    {
                                        if (orgCertSk == null)
                                        {
                                            if (msg != null)
                                            {
                                                msg.AddError(ErrorKind.Internal, "Помилка. Подано зашифроване повідомлення");
                                                return -1;
                                            }
                                            else
                                            {
                                                rt = (int)UniCrypt.CryptErrors.PrivateKey;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // The sender's encipher certificate is needed for
                                            // decryption; when none was supplied, the signer block
                                            // captured from an earlier signed layer is used.
                                            eKey = eKey ?? curEDIPkcs7;
                                            rt = Decrypt(encrypted, out decipheredBuf, certsList, ref eKey, true, true, isBackground, out decryptedInfoList, rejectedCertificates, subSystems, mf, rcvPrt);
                                            encrypted = decipheredBuf;
                                            fbuf = encrypted;
                                        }
                                    }
                                }
                                // Marker buffer, encoded as windows-1251 with a trailing zero. Its
                                // presence later allows the receipt to be sent.
                                transportableBuf = Encoding.GetEncoding("windows-1251").GetBytes("TRANSPORTABLE\0");
                                // The transport block sets the channel only if nothing else has:
                                // FTP for FTP reception, Mail otherwise.
                                if (pt == ExchangeMsgWay.Unspecified)
                                {
                                    if (method == RcvMethod.FTP)
                                        pt = ExchangeMsgWay.FTP;
                                    else
                                        pt = ExchangeMsgWay.Mail;
                                }
                            }
                            else
                            {
                                // A spec-op block that does not parse is discarded: removed from
                                // the exchange folder or from the mailbox, depending on the
                                // exchange mode.
                                if (mf != null)
                                {
                                    if (mailXchgMode == MailXchgMode.FolderBased)
                                        DeleteFolderMessage(mf.Name, xchgFolderIn);
                                    else
                                        zMail.DeleteMailMessage(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
                                }
                                return -1;
                            }
                            break;
                        case UniCrypt.USCBuffType.PKCS7EncryptedData:
                        case UniCrypt.USCBuffType.Zip:
                        case UniCrypt.USCBuffType.PKCS7EncrDataAndZip:
                        case (UniCrypt.USCBuffType)1001:
                            // Encrypted content without an organisation certificate is rejected
                            // only in background runs. Interactively, decryption still goes ahead
                            // with whatever certsList holds.
                            if (orgCertSk == null && isBackground)
                            {
                                if (msg != null)
                                {
                                    msg.AddError(ErrorKind.Internal, "Помилка. Подано зашифроване повідомлення");
                                    return -1;
                                }
                                else
                                    rt = (int)UniCrypt.CryptErrors.PrivateKey;
                            }
                            else
                            {
                                eKey = eKey ?? curEDIPkcs7;
                                rt = Decrypt(encrypted, out decipheredBuf, certsList, ref eKey, true, true, isBackground, out decryptedInfoList, rejectedCertificates, subSystems, mf, rcvPrt);
                                encrypted = decipheredBuf;
                                fbuf = encrypted;
                            }
                            break;
                        case UniCrypt.USCBuffType.PKCS7SignedData:
                        case UniCrypt.USCBuffType.Enveloped:
                        case UniCrypt.USCBuffType.PKCS7SignDataAndZip:
                            UniCrypt.UAExtCertInfo? signInfo;
                            // Strips one signature and returns the signed content, the signer
                            // DRFO, the signer block and the signer info.
                            rt = SkipSign(encrypted, out decipheredBuf, out senderDRFO, out Signletter, out signInfo);
                            if (rt == 0 && signInfo != null)
                            {
                                signItems.Add(signInfo.Value);

                            }
                            // Both the DRFO and the signer block are kept from the first signed
                            // layer only; inner layers do not replace them.
                            if (radInfo == string.Empty)
                            {
                                radInfo = senderDRFO;
                            }
                            if (curEDIPkcs7 == null)
                            {
                                curEDIPkcs7 = Signletter;
                            }
                            if (signInfo != null)
                            {
                                // The stored type falls back to a type derived from the
                                // certificate title when the signature reports NotSigned. A bank,
                                // SDO or IDD type makes this signer the svBankd passed to the
                                // reply transport.
                                DocSignState storeSignType = (DocSignState)signInfo.Value.Type;

                                if (storeSignType == DocSignState.NotSigned)
                                {
                                    storeSignType = CertUtils.GetIDDCertType(signInfo.Value.Title, null);
                                }

                                if (storeSignType == DocSignState.SignedBank || storeSignType == DocSignState.SignedSDO || storeSignType == DocSignState.SignedIDD)
                                {
                                    svBankd = signInfo;
                                }
                            }
                            encrypted = decipheredBuf;
                            break;
                        case UniCrypt.USCBuffType.PKCS7CAdESBesSignedData:
                            List<byte[]> allSignItems;
                            List<UniCrypt.UAExtCertInfo> extCertInfos;
                            // A CAdES container may hold several signatures; all signer blocks and
                            // certificate infos are returned as lists.
                            rt = CadesSkipSign(encrypted, out decipheredBuf, out allSignItems, out extCertInfos);
                            if (extCertInfos != null && extCertInfos.Count > 0)
                            {
                                // After AddRange the whole list is reversed, so [A] plus [B, C]
                                // becomes [C, B, A], and senderDRFO is read from C.
                                signItems.AddRange(extCertInfos);
                                signItems.Reverse();
                                senderDRFO = signItems[0].DRFO;

                                // Only the first bank, SDO or IDD signer of this layer becomes
                                // svBankd; the break stops the search.
                                foreach (UniCrypt.UAExtCertInfo item in extCertInfos)
                                {
                                    DocSignState storeSignType = (DocSignState)item.Type;

                                    if (storeSignType == DocSignState.NotSigned)
                                    {
                                        storeSignType = CertUtils.GetIDDCertType(item.Title, null);
                                    }

                                    if (storeSignType == DocSignState.SignedBank || storeSignType == DocSignState.SignedSDO || storeSignType == DocSignState.SignedIDD)
                                    {
                                        svBankd = item;
                                        break;
                                    }
                                }
                            }

                            if (allSignItems != null && allSignItems.Count > 0)
                            {
                                curEDIPkcs7 = allSignItems[allSignItems.Count - 1];
                            }

                            encrypted = decipheredBuf;

                            break;
                        case UniCrypt.USCBuffType.PackedBlock:
                            MailHeader eh = null;
                            // For doc type 774 with entries already in the header, a copy is
                            // taken. After the block is parsed, any key the parsed header lacks is
                            // added back from it, so earlier values the block does not carry
                            // survive.
                            if (header.Count > 0 && (int)header.HdrKvtDocType == 774)
                            {
                                eh = new MailHeader(false, gcfg.InteropMode == PrgInteropMode.Caldavan, 1);
                                foreach (var kv in header)
                                {
                                    eh[kv.Key] = kv.Value;
                                }
                            }
                            // A block that fails to parse sets InvalidData, which ends the loop at
                            // its next check.
                            if (!header.ParseBlock(encrypted, out decipheredBuf))
                            {
                                rt = (int)UniCrypt.CryptErrors.InvalidData;
                            }
                            else if (eh != null)
                            {
                                foreach (var entry in eh)
                                {
                                    if (!header.ContainsKey(entry.Key))
                                    {
                                        header.Add(entry.Key, entry.Value);
                                    }
                                }
                            }
                            encrypted = decipheredBuf;
                            fbuf = encrypted;
                            headerExist = true;
                            break;
                        case UniCrypt.USCBuffType.Packed:
                            rt = UnpackBlock(encrypted, out decipheredBuf);
                            encrypted = decipheredBuf;
                            break;
                        case UniCrypt.USCBuffType.UATimestamp:
                        case UniCrypt.USCBuffType.UATimestampRequest:
                        case UniCrypt.USCBuffType.UATimestampRequestResponse:
                            rt = SkipTimestamp(encrypted, out decipheredBuf);
                            encrypted = decipheredBuf;
                            break;
                        case UniCrypt.USCBuffType.Cert:
                            // Extracts the certificate from this layer into certBuf and advances
                            // encrypted past it.
                            rt = UniCrypt.UniCryptWrapper.GetCryptCert(ref encrypted, ref certBuf);
                            if (certBuf != null && rt == 0)
                            {
                                eKey = certBuf;
                            }
                            break;
                    }

                    // Only spec-op request and license-request messages go on being unwrapped; any
                    // other spec-op type keeps its content after the first layer.
                    if (isST && specOpHeader.REQ_DCTP != (byte)EDIDocumentType.LicenseRequest && specOpHeader.REQ_DCTP != (byte)EDIDocumentType.Request)
                    {
                        break;
                    }

                    if (rt == 0)
                    {
                        rt = GetBufType(encrypted, out fbufType);
                    }

                    // Content of Undefined type that is not doc type 1280, is longer than the zip
                    // signature and checks as a zip is tried as an archive. .CRF and .CRFKVT files
                    // are left packed.
                    if ((int)header.HdrKvtDocType != 1280 && encrypted != null && rt == 0 && fbufType == UniCrypt.USCBuffType.Undefined && encrypted.Length > ZIP_SIGNATURE.Length && GovMailFilterHelper.CheckIfBlobZip(ref encrypted))
                    {
                        string ext = System.IO.Path.GetExtension(lowercaseFileName).ToUpper();
                        if (ext != ".CRF" && ext != ".CRFKVT")
                        {
                            byte[] unpacked = null;
                            using (MemoryStream zipStream = new MemoryStream(encrypted))
                            {
                                ICSharpCode.SharpZipLib.Zip.ZipFile zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipStream);
                                // Only an archive with exactly one entry and no archive comment is
                                // opened; its single entry becomes the new content and the loop
                                // continues on it.
                                if (zf.Count == 1)
                                {
                                    if (zf.ZipFileComment == null || zf.ZipFileComment.Length == 0)
                                    {
                                        foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry e in zf)
                                        {
                                            unpacked = GovMailFilterHelper.UnpackZip(zf, e);
                                        }
                                    }
                                }
                            }
                            if (unpacked != null)
                            {
                                decipheredBuf = unpacked;
                                fbuf = decipheredBuf;
                                encrypted = decipheredBuf;
                                rt = UniCrypt.UniCryptWrapper.Buffer_GetTypeEx(encrypted, ref fbufType);
                            }
                        }
                    }
                }

                if (rt != 0)
                {
                    Logger.LogTrace(MailerProcessMsg, String.Format("Помилка розбору файлу {0}: {1}, тип останнього блоку {2}", lowercaseFileName, rt, fbufType));
                }

                // No channel was set by a spec-op block: PTN reception selects MailPTN, otherwise
                // rcvThParams derives the channel from the file.
                if (pt == ExchangeMsgWay.Unspecified)
                {
                    if (method == RcvMethod.PTN)
                    { // ПТН-повідомлення
                        pt = ExchangeMsgWay.MailPTN;
                    }
                    else if (rcvThParams != null)
                    {
                        pt = rcvThParams.GetReceiveWayByFileName(mf);
                    }
                }

                // A failed unwrap without any header cannot be routed, so the message is marked
                // Failed. This path returns 0, not -1.
                if (headerExist == false && rt != 0)
                {
                    if (msg != null)
                    {
                        msg.Result = MessageProcessResult.Failed;
                    }
                    return 0;
                }

                if (!isST)
                {
                    // Content still of encrypted type means decryption did not complete. The
                    // certificate info gathered during the attempt is written to the protocol only
                    // for mail-delivered, previously undecrypted or file-received messages whose
                    // LM_EDRPOU is the current firm.
                    if (fbufType == UniCrypt.USCBuffType.PKCS7EncryptedData || (int)fbufType == 1001)
                    {
                        if (certsList != null && certsList.Count > 0)
                        {
                            ExchangeMsgWay receiveWay = pt;
                            if (receiveWay == ExchangeMsgWay.Unspecified)
                            {
                                // Channel still Unspecified: a message without an earlier
                                // decryption failure counts as mail when there are no receive
                                // parameters, or when the mail interface reports it as received by
                                // mail.
                                if (!mf.NotDecrypted)
                                {
                                    if (rcvThParams == null || rcvThParams.MailIntf.IsReceivedByMail(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept))
                                    {
                                        receiveWay = ExchangeMsgWay.Mail;
                                    }
                                }
                            }
                            if (receiveWay == ExchangeMsgWay.Mail || mf.NotDecrypted || mf.Method == RcvMethod.File)
                            {
                                if (headerExist && header.GetValue(MailHeader.HeaderKeys.LM_EDRPOU) == _Ctx.FirmEDRPOU)
                                {
                                    AddCertInfoToProto(rcvPrt, decryptedInfoList, mf);
                                }
                            }
                        }
                    }

                    // A non-spec-op message with nothing left after unwrapping is marked Failed.
                    if (fbuf == null || fbuf.Length == 0)
                    {
                        if (msg != null)
                        {
                            msg.Result = MessageProcessResult.Failed;
                        }
                        return -1;
                    }
                }

                // Crypto errors are reported in the protocol, with the code in hex, except for
                // content left encrypted; that case is handled by the certificate info and
                // SaveNotDecrypted paths.
                if (rt != 0 && fbufType != UniCrypt.USCBuffType.PKCS7EncryptedData && (int)fbufType != 1001 && rcvPrt != null)
                {
                    rcvPrt.AddText("Помилка", String.Format("Помилка виклику криптобібліотеки 0x{0}, тип блоку {1}", rt.ToString("X"), fbufType));
                }

                // In Caldavan mode a BadChain error shows a message box about root certificates.
                if (gcfg.InteropMode == PrgInteropMode.Caldavan)
                {
                    if (rt == (int)UniCrypt.CryptErrors.BadChain)
                    {
                        MsgBox.Show("Помилка розшифрування: перевірте наявність корневих сертифікатів.");
                    }
                    string ServerEDRPOU = header.GetValue(MailHeader.HeaderKeys.PP_EDRPOU);
                    if ((ServerEDRPOU == "36865753" || ServerEDRPOU == "33406510") && header.GetValue(MailHeader.HeaderKeys.FP_DEPT) == "3")
                    {
                        // повідомлення від цих серверів не перевіряються
                    }
                    else
                    {
                        // A message with a spec-op header is kept only if the firm and department
                        // match its receiver or its sender pair; a null department counts as
                        // empty.
                        if (specOpHeader.FILENAME != null)
                        {
                            if (!(specOpHeader.RCV_EDRPOU == _Ctx.FirmEDRPOU && (specOpHeader.RCV_DEPT ?? string.Empty) == (_Ctx.FirmDept ?? string.Empty)))
                            {
                                if (!(specOpHeader.EDRPOU == _Ctx.FirmEDRPOU && (specOpHeader.DEPT ?? string.Empty) == (_Ctx.FirmDept ?? string.Empty)))
                                {
                                    return -1;
                                }
                            }
                        }
                    }
                }
                if (rt != 0)
                {
                    ZvitInterface.Utl.RcvSOPrmsMgr.AddLogMessage("Decrypt error! (FILENAME: " + lowercaseFileName + "), Buffer type: " + fbufType.ToString() + ", Error type: " + ((UniCrypt.CryptErrors)rt).ToString());
                }
                if (!String.IsNullOrEmpty(senderEMail))
                {
                    int pos = senderEMail.IndexOf('#');
                    if (pos > 0)
                        senderEMail = senderEMail.Remove(pos);
                }
                // PP_DRFO is filled with the sender address when the key is missing or empty; an
                // existing value is kept.
                if (!header.ContainsKey(MailHeader.GetHeaderKeyName(MailHeader.HeaderKeys.PP_DRFO)))
                {
                    header.Add(MailHeader.HeaderKeys.PP_DRFO, senderEMail);
                }
                else if (string.IsNullOrEmpty(header.GetValue(MailHeader.HeaderKeys.PP_DRFO)))
                {
                    header[MailHeader.GetHeaderKeyName(MailHeader.HeaderKeys.PP_DRFO)] = senderEMail;
                }

                if (!String.IsNullOrEmpty(specOpHeader.SDO_EDRPOU))
                {
                    radInfo = specOpHeader.SDO_EDRPOU;
                }

                string oldName = null;
                int specOpIx = -1;

                // A failed spec-op message still encrypted is logged to the protocol. Unless it
                // had already failed before, it is saved as not decrypted under the receiver code
                // from the spec-op header, or under the current firm when that code is empty.
                if ((rcvThParams != null) && isST && (rt != 0))
                {
                    if (fbufType == UniCrypt.USCBuffType.PKCS7EncryptedData
                        || fbufType == UniCrypt.USCBuffType.Zip
                        || fbufType == UniCrypt.USCBuffType.PKCS7EncrDataAndZip
                        || (int)fbufType == 1001)
                    {
                        if (certsList != null && certsList.Count > 0)
                        {
                            AddCertInfoToProto(rcvPrt, decryptedInfoList, mf);
                        }
                        if (!mf.NotDecrypted)
                        {
                            string eKeyEDRPOU;
                            string eKeyDept;
                            if (isST && !String.IsNullOrEmpty(specOpHeader.RCV_EDRPOU))
                            {
                                eKeyEDRPOU = specOpHeader.RCV_EDRPOU;
                                eKeyDept = specOpHeader.RCV_DEPT;
                            }
                            else
                            {
                                eKeyEDRPOU = _Ctx.FirmEDRPOU;
                                eKeyDept = _Ctx.FirmDept;
                            }
                            rcvThParams.MailIntf.SaveNotDecrypted(mf, eKeyEDRPOU, eKeyDept);
                        }
                    }
                }

                if (isST && rcvThParams != null)
                {
                    // The condition does not depend on i. specOpIx becomes 0 when SpecOps is
                    // non-empty and radInfo equals gcfg.SDOCertInn, and stays -1 otherwise.
                    for (int i = 0; i < rcvThParams.SpecOps.Count; i++)
                    {
                        if (radInfo == gcfg.SDOCertInn)
                        {
                            specOpIx = i;
                            break;
                        }
                    }

                    if (specOpIx < 0)
                        Logger.LogInfo(className + "ProcessMessage", "Сообщения от неизвестного СДО " + radInfo);

                    if (specOpHeader.REQ_DCTP == (byte)EDIDocumentType.Request || specOpHeader.REQ_DCTP == (byte)EDIDocumentType.Answer || specOpHeader.REQ_DCTP == (byte)EDIDocumentType.LicenseRequest)
                    {
                        if (specOpIx > -1)
                        {
                            bool isDeclarationRequest;

                            // License requests, and answers without ANSWERID, are checked against
                            // the sender pair EDRPOU/DEPT; other messages against the receiver
                            // pair RCV_EDRPOU/RCV_DEPT.
                            if ((specOpHeader.REQ_DCTP == (byte)EDIDocumentType.LicenseRequest) || (specOpHeader.REQ_DCTP == (byte)EDIDocumentType.Answer && string.IsNullOrEmpty(specOpHeader.ANSWERID)))
                            {
                                isDeclarationRequest = specOpHeader.EDRPOU == _Ctx.FirmEDRPOU && (specOpHeader.DEPT ?? string.Empty) == (_Ctx.FirmDept ?? string.Empty);
                            }
                            else
                            {
                                isDeclarationRequest = specOpHeader.RCV_EDRPOU == _Ctx.FirmEDRPOU && (specOpHeader.RCV_DEPT ?? string.Empty) == (_Ctx.FirmDept ?? string.Empty);
                            }

                            // A message that does not concern this firm is dropped unless it came
                            // over FTP.
                            if (mf.Method != RcvMethod.FTP && !isDeclarationRequest)
                            {
                                return -1;
                            }

                            // Outside Caldavan mode, the LicDemo status flag sets the matching
                            // document card, found by FILENAME, to NoLic.
                            if (gcfg.InteropMode != PrgInteropMode.Caldavan && specOpHeader.RCV_STATUS != 0)
                            {
                                if ((specOpHeader.RCV_STATUS & ZvitInterface.Mail.RcvStatusFlags.LicDemo) != 0)
                                {
                                    DMFEnvironment.GetObject<IReps>();

                                    IReps rep = DMFEnvironment.GetObject<IReps>();
                                    long cardCode = rep.GetCardCodeByFileName(specOpHeader.FILENAME);
                                    rep.SaveDocSTT(cardCode, (int)DocSendStt.NoLic);
                                }
                            }

                            // A receipt is sent only in mailbox-driven runs (no msg), for
                            // mail-delivered or processReceived messages, when sending is allowed,
                            // a transport marker exists, the message was decrypted and the
                            // organisation has a key or token.
                            if ((msg == null && (pt == ExchangeMsgWay.Mail || processReceived)) && canSendSpecOp && (transportableBuf != null) && !mf.NotDecrypted)
                            {
                                if (orgCertSk?.Sk != null || orgCertSk?.Token != null)
                                {
                                    decipheredBuf = new byte[0];
                                    fbufType = UniCrypt.UniCryptWrapper.Buffer_GetType(transportableBuf);
                                    int l;
                                    byte[] sendEncipheredBuf;

                                    // The receipt is an Answer header carrying the original
                                    // FILENAME and ANSWERID, this firm as receiver and the SDO
                                    // code when known. MakeBlock wraps it with an empty payload
                                    // using the organisation's credentials.
                                    TTransHd pHd = GetDefaultTransHd(_Ctx, (byte)EDIDocumentType.Answer);
                                    pHd.FILENAME = specOpHeader.FILENAME;
                                    pHd.ANSWERID = specOpHeader.ANSWERID;
                                    pHd.RCV_EDRPOU = _Ctx.FirmEDRPOU;
                                    if (!String.IsNullOrEmpty(radInfo))
                                    {
                                        pHd.SDO_EDRPOU = radInfo;
                                    }
                                    l = (int)SpecOpLikeHandler.MakeBlock(_Ctx.IdUser,
                                        _Ctx.DemoMode, _Ctx.ProcPtaxMessages,
                                        pHd,
                                        orgCertSk?.Cert, orgCertSk?.Sk, orgCertSk?.Token,
                                        orgCertSk?.Pwd, decipheredBuf, null, out sendEncipheredBuf);
                                    if (l == 0)
                                    {
                                        if (mailXchgMode == MailXchgMode.FolderBased)
                                        {
                                            WriteMessageToFolder(mf.Name, gcfg.SDOEMail, sendEncipheredBuf, xchgFolderOut, null);
                                        }
                                        else
                                        {
                                            // Mailbox mode sends through the matched spec-op
                                            // handler. FTP-received messages use the PtnTransport
                                            // address type, others SpecialOp.
                                            rcvThParams.SpecOps[specOpIx].Handler.Send(rcvThParams.SpecOpIntf, rcvThParams.SpecOps[specOpIx].Use, zMail,
                                                mf.Name, orgCertSk?.Cert, orgCertSk?.Sk, orgCertSk?.Token,
                                                orgCertSk?.Pwd, sendEncipheredBuf, (mf.Method == RcvMethod.FTP
                                                    ? MailAddrType.PtnTransport
                                                    : MailAddrType.SpecialOp));
                                        }
                                    }
                                    else
                                    {
                                        Logger.LogError(className + "ProcessMessage", "Отправка квитанции на СДО отменена, ошибка создания блока для отправки " + l);
                                    }
                                }
                            }
                            else
                            {
                                if (!canSendSpecOp)
                                {
                                    Logger.LogWarning(className + "ProcessMessage", "Запрещена отправка на СДО");
                                }
                            }
                            if (transportableBuf == null)
                            {
                                Logger.LogWarning(className + "ProcessMessage", "Отправка квитанции на СДО отменена, пустая квитанция");
                            }

                            // An Answer ends here after its receipt: it is marked Unprocessable
                            // for msg callers, or removed from the folder or mailbox.
                            if (specOpHeader.REQ_DCTP == (byte)EDIDocumentType.Answer)
                            {
                                if (msg != null)
                                {
                                    msg.Result = MessageProcessResult.Unprocessable;
                                }
                                else if (mailXchgMode == MailXchgMode.FolderBased)
                                    DeleteFolderMessage(mf.Name, xchgFolderIn);
                                else
                                    zMail.DeleteMailMessage(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
                                return -1;
                            }
                        }
                    }
                }
                if (isST && rcvThParams != null)
                {
                    if (isST)
                    {
                        // The print-query document type and type 121 are turned into requests,
                        // with DogRequest and CrRequest header types, so they go through the
                        // request path below.
                        if (specOpHeader.DOC_TYPE == DOC_TYPE_PRINT_QUERY)
                        {
                            specOpHeader.REQ_DCTP = (byte)EDIDocumentType.Request;
                            header.HdrKvtDocType = MailHeader.KvtDocType.DogRequest;
                        }
                        else if (specOpHeader.DOC_TYPE == 121)
                        {
                            specOpHeader.REQ_DCTP = (byte)EDIDocumentType.Request;
                            header.HdrKvtDocType = MailHeader.KvtDocType.CrRequest;
                        }
                    }

                    // Any other spec-op type (status, command, answer) is consumed here and never
                    // reaches the filters.
                    if (specOpHeader.REQ_DCTP != (byte)EDIDocumentType.LicenseRequest && specOpHeader.REQ_DCTP != (byte)EDIDocumentType.Request)
                    {
                        // A Status with a non-zero RESULT is shown as an error in the protocol.
                        // The text comes from the update notice or from GetRegErrMessage, plus
                        // RESADD, and the file name for codes other than AppBankInteropErr and
                        // AppNeedUpdate.
                        if (specOpHeader.REQ_DCTP == (byte)EDIDocumentType.Status && specOpHeader.RESULT != 0)
                        {
                            StringBuilder strErrMsg = new StringBuilder();
                            strErrMsg.Append("Помилка обробки повідомлення на сервері документів:\r\n");
                            strErrMsg.Append(specOpHeader.RESULT);
                            strErrMsg.Append(" - ");

                            if (specOpHeader.RESULT == (int)BankErrorCodes.AppNeedUpdate)
                            {
                                strErrMsg.Append("Для відправлення документів та отримання повідомлень Вам потрібно оновити програму до останньої версії");
                            }
                            else
                            {
                                strErrMsg.Append(specOpsLikeProvider.GetRegErrMessage(specOpHeader.RESULT));
                            }

                            if (!string.IsNullOrEmpty(specOpHeader.RESADD))
                            {
                                strErrMsg.Append("\r\n");
                                strErrMsg.Append(specOpHeader.RESADD);
                            }
                            if (specOpHeader.RESULT != (int)BankErrorCodes.AppBankInteropErr
                                        && specOpHeader.RESULT != (int)BankErrorCodes.AppNeedUpdate)
                            {
                                strErrMsg.Append("\r\nІм'я файла:");
                                strErrMsg.Append(specOpHeader.FILENAME);
                            }
                            rcvPrt.AddText("Помилка!", strErrMsg.ToString());
                            // In Caldavan mode an AnotheDigitalSign result adds a journal entry
                            // asking for the document to be sent again; the comment is stored as
                            // windows-1251 bytes.
                            if (gcfg.InteropMode == PrgInteropMode.Caldavan)
                            {
                                long cardCode = 0;
                                if (specOpHeader.RESULT == (int)BankErrorCodes.AnotheDigitalSign)
                                {
                                    string strCommt = "Документ не був оброблений сервером платформи ПТАХ - відправте документ повторно.";
                                    ObjHelper.GetReps.AddCardJournalOper(cardCode, specOpHeader.FILENAME, OperFileType.Unknown, DocSendStt.Error,
                                        null, System.Text.Encoding.GetEncoding("windows-1251").GetBytes(strCommt), null, null, null, null, null);
                                }
                            }
                            if (gcfg.InteropMode != PrgInteropMode.Caldavan)
                            {
                                // Outside Caldavan mode, NoDataFound marks the document card found
                                // by FILENAME as DeclineOnBank and adds a journal entry with
                                // RESADD as comment.
                                if (specOpHeader.RESULT == (int)BankErrorCodes.NoDataFound)
                                {
                                    long cardCode = ObjHelper.GetReps.GetCardCodeByFileName(specOpHeader.FILENAME);
                                    ObjHelper.GetReps.SaveDocSTT(cardCode, (int)DocSendStt.DeclineOnBank);
                                    ObjHelper.GetReps.AddCardJournalOper(null, specOpHeader.FILENAME, OperFileType.Unknown, DocSendStt.DeclineOnBank,
                                        null, System.Text.Encoding.GetEncoding("windows-1251").GetBytes(specOpHeader.RESADD ?? string.Empty), null, null, null, null, _Ctx.UserLogin);
                                }
                            }
                        }

                        // License activation commands are handed to ParseCmdCrU with the innermost
                        // content.
                        if (specOpHeader.DOC_TYPE == (int)TTransHdDocType.CommandOnLicenseActivation)
                        {
                            ParseCmdCrU(encrypted);
                        }

                        if (msg != null)
                        {
                            msg.Result = MessageProcessResult.Unprocessable;
                        }
                        else if (mailXchgMode == MailXchgMode.FolderBased)
                            DeleteFolderMessage(mf.Name, xchgFolderIn);
                        else
                            zMail.DeleteMailMessage(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
                        return -1;
                    }
                    else
                    {
                        // Requests and license requests continue. The old name is kept so it can
                        // be restored after filtering while the filters see a derived name.
                        if (mf != null)
                            oldName = mf.Name;
                        if (specOpHeader.REQ_DCTP == (byte)EDIDocumentType.Request)
                        {
                            lowercaseFileName = specOpHeader.FILENAME;
                            if (mf != null)
                                mf.Name = lowercaseFileName;
                        }
                        else if (header.HdrKvtDocType == MailHeader.KvtDocType.Dog)
                        {
                            // Receipt names reuse the base file name with an extension chosen by
                            // header type, for example "ABC.XML" becomes "ABC.DOGKVT",
                            // "ABC.RTFKVT" or "ABC.KVT".
                            lowercaseFileName = System.IO.Path.GetFileNameWithoutExtension(mf.Name) + ".DOGKVT";
                            if (mf != null)
                                mf.Name = lowercaseFileName;
                        }
                        else if (header.HdrKvtDocType == MailHeader.KvtDocType.Rtf || header.HdrKvtDocType == MailHeader.KvtDocType.RtfCryptRequest || header.HdrKvtDocType == MailHeader.KvtDocType.RtfSignRequest)
                        {
                            lowercaseFileName = System.IO.Path.GetFileNameWithoutExtension(mf.Name) + ".RTFKVT";
                            if (mf != null)
                                mf.Name = lowercaseFileName;
                        }
                        else
                        {
                            lowercaseFileName = System.IO.Path.GetFileNameWithoutExtension(mf.Name) + ".KVT";
                            if (mf != null)
                                mf.Name = lowercaseFileName;
                        }
                    }
                }

                if (fbuf != null && rt == 0)
                {
                    // Filtering needs a header naming the firm. Type 121 spec-op messages store
                    // FILENAME as FP_EDRPOU and become CrRequest.
                    bool haveFirmEDRPOU = headerExist && !String.IsNullOrEmpty(header.GetValue(MailHeader.HeaderKeys.FP_EDRPOU));

                    if (!haveFirmEDRPOU)
                    {
                        if (isST && specOpHeader.DOC_TYPE == 121)
                        {
                            header[MailHeader.HeaderKeys.FP_EDRPOU.ToString()] = specOpHeader.FILENAME;
                            header.HdrKvtDocType = MailHeader.KvtDocType.CrRequest;
                            headerExist = true;
                            haveFirmEDRPOU = true;
                        }
                    }

                    if (!haveFirmEDRPOU)
                    {
                        // Other spec-op messages get a PosKvt header built from the spec-op
                        // header: LM fields from the receiver pair, LB fields from the sender
                        // pair, FILENAME in FP_EDRPOU.
                        if (isST)
                        {
                            haveFirmEDRPOU = true;
                            header[MailHeader.HeaderKeys.FP_EDRPOU.ToString()] = specOpHeader.FILENAME;
                            header.HdrKvtDocType = MailHeader.KvtDocType.PosKvt;
                            header[MailHeader.HeaderKeys.LM_EDRPOU.ToString()] = specOpHeader.RCV_EDRPOU;
                            header[MailHeader.HeaderKeys.LM_DEPT.ToString()] = specOpHeader.RCV_DEPT;
                            header[MailHeader.HeaderKeys.LB_EDRPOU.ToString()] = specOpHeader.EDRPOU;
                            header[MailHeader.HeaderKeys.LB_DEPT.ToString()] = specOpHeader.DEPT;
                        }
                        else
                        {
                            // A non-spec-op message with no header naming a firm is rejected as
                            // having no transport header.
                            if (msg != null)
                            {
                                msg.Result = MessageProcessResult.Unprocessable;
                                msg.AddError(ErrorKind.Regular, "Відсутній транспортний заголовок");
                            }
                            return -1;
                        }
                    }
                }

                if (fbuf != null && rt == 0)
                {
                    if (headerExist || header.HdrKvtDocType == MailHeader.KvtDocType.DogRequest || header.HdrKvtDocType == MailHeader.KvtDocType.PosKvt)
                    {
                        SpecOpUse specOpUse;
                        string bankEmail, bankAddr;
                        // The reply transport gets the SDO address and email when a spec op was
                        // matched, or for msg-driven spec-op messages. Otherwise it gets NoUseMail
                        // and empty addresses.
                        if (specOpIx > -1 && rcvThParams != null)
                        {
                            // Тут передаем инфу о нашем отправителе
                            specOpUse = rcvThParams.SpecOps[specOpIx].Use;
                            bankAddr = gcfg.SDOAddr;
                            bankEmail = gcfg.SDOEMail;
                        }
                        else if (msg != null && isST)
                        {
                            specOpUse = SpecOpUse.YesUseDirect;
                            bankAddr = gcfg.SDOAddr;
                            bankEmail = gcfg.SDOEMail;
                        }
                        else
                        {
                            // Тут ничего не передаем отправителю, не знаем кто он
                            specOpUse = SpecOpUse.NoUseMail;
                            bankAddr = string.Empty;
                            bankEmail = string.Empty;
                        }

                        if (!string.IsNullOrEmpty(specOpHeader.PortalCode))
                        {
                            header.Add(MailHeader.HeaderKeys.PortalCode, specOpHeader.PortalCode);
                        }

                        // The reply transport bundles the context, keys, signer list and sync
                        // events that the filters use to answer this message.
                        MailAnswTransport af = new MailAnswTransport(_Ctx, zMail, specOpUse, bankAddr, bankEmail, rcvThParams?.SpecOpIntf, specOpHeader, isST, orgCertSk, eKey ?? curEDIPkcs7, mailXchgMode, xchgFolderOut, svBankd, syncEvents, threadSyncEvent, signItems, isBackground, msg);
                        if (isST)
                        {
                            // A license request carrying ANSWERID is filed under that id. The name
                            // set before is kept as oldName only when none was saved earlier.
                            if (specOpHeader.REQ_DCTP == (int)EDIDocumentType.LicenseRequest && !string.IsNullOrEmpty(specOpHeader.ANSWERID))
                            {
                                lowercaseFileName = specOpHeader.ANSWERID;
                                if (mf != null)
                                {
                                    if (oldName == null)
                                        oldName = mf.Name;
                                    mf.Name = lowercaseFileName;
                                }
                            }
                        }

                        if (specOpHeader.DOC_TYPE == 121 && string.IsNullOrEmpty(mf.Name))
                            return -1;

                        // The serialized header is put in front of the payload: for example a
                        // 40-byte header and 1000-byte fbuf give 1040 bytes with the header first.
                        // Header changes below come after this, so they reach the filters only
                        // through the header object.
                        byte[] buf2 = header.GetBlock();
                        byte[] applied = new byte[buf2.Length + fbuf.Length];
                        buf2.CopyTo(applied, 0);
                        fbuf.CopyTo(applied, buf2.Length);
                        fbuf = applied;
                        EDIMessage edi = null;

                        // EDIFACT content is parsed so the filters get the EDI message; a parse
                        // failure is ignored and filtering goes on without it.
                        if (UniCrypt.UniCryptWrapper.Buffer_GetType(encrypted) == UniCrypt.USCBuffType.EDIFACT_UNB)
                        {
                            try
                            {
                                edi = new EDIMessage(encrypted);
                                // An undefined header type becomes Gov, and becomes GovXmlAndZip
                                // when any nested item is a GOV_XML or GOV_KVT part.
                                if (header.HdrKvtDocType == MailHeader.KvtDocType.Undefined)
                                {
                                    header.HdrKvtDocType = MailHeader.KvtDocType.Gov;
                                }
                                foreach (var item in edi.MessageRoot.NestedItems)
                                {
                                    if (item.Type == EDIMessage.MsgItemType.GOV_XML || item.Type == EDIMessage.MsgItemType.GOV_KVT)
                                    {
                                        header.HdrKvtDocType = MailHeader.KvtDocType.GovXmlAndZip;
                                    }
                                }
                            }
                            catch
                            {
                                edi = null;
                            }
                        }

                        // A spec-op header with a template and GUID registers that template
                        // globally when no template with this GUID exists yet.
                        if (!string.IsNullOrEmpty(specOpHeader.TEMPLATE) && !string.IsNullOrEmpty(specOpHeader.GUID))
                        {
                            try
                            {
                                string gUID = specOpHeader.GUID;
                                if (!ObjHelper.GetRTFTmpl.CheckIfTemplateExistsByGUID(gUID))
                                {
                                    GlobalTemplateItem sdoTemplate = new GlobalTemplateItem(gUID)
                                    {
                                        Charcode = header.GetValue(MailHeader.HeaderKeys.CharCode),
                                        Access = specOpHeader.TMPLGB_ACCESS,
                                        Doctype = specOpHeader.TMPLSDOCTYPE,
                                        Name = specOpHeader.TMPLNAME,
                                        ModDate = specOpHeader.TMPLMODDATE,
                                        Published = 1,
                                        EDRPOU = specOpHeader.TMPLOWNEREDRPOU,
                                        Archived = specOpHeader.TMPLARCH
                                    };

                                    byte[] content = null;
                                    string companyName = specOpHeader.TMPLCOMPANYNAME;

                                    if (!string.IsNullOrEmpty(specOpHeader.TEMPLATE))
                                    {
                                        // The template text is base64. Packed data is
                                        // LZMA-unpacked; when it is not packed or does not unpack,
                                        // the base64 text itself is stored as code page 1251
                                        // bytes.
                                        byte[] d = Convert.FromBase64String(specOpHeader.TEMPLATE);
                                        if (UniCrypt.UniCryptWrapper.Buffer_GetType(d) == UniCrypt.USCBuffType.Packed)
                                        {
                                            byte[] unpackedData;
                                            if (UniCrypt.ZipPacker.UnpackXmlLZMA(d, out unpackedData))
                                            {
                                                content = unpackedData;
                                            }
                                            else
                                            {
                                                content = Encoding.GetEncoding(1251).GetBytes(specOpHeader.TEMPLATE);
                                            }
                                        }
                                        else
                                        {
                                            content = Encoding.GetEncoding(1251).GetBytes(specOpHeader.TEMPLATE);
                                        }
                                    }

                                    sdoTemplate.RtfBlob = content;

                                    ObjHelper.GetRTFTmpl.UpdateGlobalRTFTemplate(sdoTemplate, companyName);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.LogException(className + "ProcessMessage", e);
                            }
                        }

                        // Spec-op queue id and database id go into POSTQUEUEID and FP_POINT when
                        // non-zero.
                        if (isST && specOpHeader.VER_DATA != null && specOpHeader.VER_DATA.Value != 0)
                        {
                            header.Add(MailHeader.HeaderKeys.POSTQUEUEID, String.Format("{0}", specOpHeader.VER_DATA.Value));
                        }

                        if (isST && specOpHeader.DBID != 0)
                        {
                            header.Add(MailHeader.HeaderKeys.FP_POINT, String.Format("{0}", specOpHeader.DBID));
                        }
                        // PP_TIME takes KVRTIM, or KVSTIM when KVRTIM is empty.
                        if (!string.IsNullOrEmpty(specOpHeader.KVRTIM))
                        {
                            header.Add(MailHeader.HeaderKeys.PP_TIME, specOpHeader.KVRTIM);
                        }
                        else if (!string.IsNullOrEmpty(specOpHeader.KVSTIM))
                        {
                            header.Add(MailHeader.HeaderKeys.PP_TIME, specOpHeader.KVSTIM);
                        }

                        // The filters get the name the message is filed under, the header bytes
                        // joined with the payload, the innermost content, the reply transport and
                        // any parsed EDI message; their result becomes the method result.
                        rez = mailFilters.ProcessMessage(mf, lowercaseFileName, pt, header, fbuf, encrypted, rcvPrt, af, edi);
                        // The file name is restored after filtering, undoing the receipt or
                        // ANSWERID name used while filtering.
                        if (oldName != null && mf != null)
                            mf.Name = oldName;
                    }
                    else
                        rez = -1;
                }
                else
                    rez = -1;
            }
            catch (Exception ex)
            {
                // Outside the Rest program subtype the message text says the file was moved to the
                // not_parssed folder, and SaveNotParssedFile does that; in Rest mode a msg caller
                // instead gets NotParsed.
                string formatBad = gcfg.PrgSubType != GlobalCfgPrgSubType.Rest ? $"Некоректний формат файлу {lowercaseFileName}. Файл переміщено до каталогу not_parssed" : $"Некоректний формат файлу {lowercaseFileName}";
                Logger.LogTrace(MailerProcessMsg, $"{formatBad}. {Environment.NewLine}Помилка: {ex.StackTrace}");
                rcvPrt.AddText("Помилка", formatBad);
                if (gcfg.PrgSubType != GlobalCfgPrgSubType.Rest)
                {
                    rcvThParams?.MailIntf.SaveNotParssedFile(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
                }
                else if (msg != null)
                {
                    msg.Result = MessageProcessResult.NotParsed;
                }
                return -1;
            }
            finally
            {
                if (mf != null)
                {
                    // Reports completion only when the filters returned 0.
                    string l = rez == 0 ? "Завершено обробку файлу" : "Помилка обробки файлу";

                    Logger.LogTrace(MailerProcessMsg, $"{l} {mf.Name}");
                }
            }

            return rez;
        }
    }
}
