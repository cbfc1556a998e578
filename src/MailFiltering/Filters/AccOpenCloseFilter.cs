/*
 * Screens incoming mail for one kind of account open/close notice, imports it, marks its card for
 * automatic sending, and can then export the file and send back a signed receipt. ProcessMessage
 * runs a chain of header and file-name checks and returns -1 at the first one that fails, so only
 * a narrow set of messages reaches the import. AutoExport and SendDPI21502Kvt each read their own
 * switch from the same "ZvitBankDoc.AccOpenClose.AutoSendSett" settings group, so each optional
 * step runs only when its key is set. The receipt XML is built in memory, signed by every key in
 * the firm's sign queue in turn, sent back to the original sender and journaled against the
 * imported card. Init must run before ProcessMessage because every path reads _Ctx.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using DMF.Config;
using System.Xml;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.EDI;
using ZvitShared.Helpers;  
using ZvitInterface.UniCrypt;
using ZvitData;

namespace ZvitShared.MailFiltering.Filters
{
    /// <summary>
    /// All the work happens in ProcessMessage and its two private helpers; the begin, end,
    /// after-send and processor-list hooks have empty bodies.
    /// </summary>
    public class AccOpenCloseFilter : IMailProcessor
    {
        /// <summary>
        /// Context given by Init: firm codes, user, settings lookup and key cache. It stays null
        /// until Init is called.
        /// </summary>
        Ctx _Ctx;
        public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
        {
        }

        public void BeginProcess(IMailReceivePrt mailProto)
        {
        }

        public void EndProcess(IMailReceivePrt mailProto)
        {
        }

        public void Init(Ctx context)
        {
            _Ctx = context;
        }

        /// <summary>
        /// Returns -1 when the message is not taken. Otherwise it returns the result of the journal
        /// call, which is also the case when import gives a card and the later steps are skipped.
        /// </summary>
        public long ProcessMessage(ZMailFile mf, string dataFileName, ExchangeMsgWay exchangeMsgWay, MailHeader header, byte[] body, byte[] docBody, IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport, EDIMessage EDIMessage)
        {
            long res = -1;
            // The checks run from cheapest to costliest: header type and keys first, then the file
            // name, and only then the import.
            if (header.HdrStType != MailHeader.StType.Vid)
            {
                return res;
            }

            // A missing DocType or FormType falls back to "0", so a message without these keys is
            // rejected rather than treated as a match.
            if (header.GetValue(MailHeader.HeaderKeys.DocType, "0") != "1")
            {
                return res;
            }

            if (header.GetValue(MailHeader.HeaderKeys.FormType, "0") != "1")
            {
                return res;
            }

            // Only messages whose recipient code equals this firm's EDRPOU pass, so notices for
            // other firms on the same mailbox are left to other processors.
            if (header.GetValue(MailHeader.HeaderKeys.AccToCode, "") != _Ctx.FirmEDRPOU)
            {
                return res;
            }

            // When the header has no file name, the data file name is used as a fallback.
            string hdrFileName = header.GetValue(MailHeader.HeaderKeys.FileName, dataFileName);

            if (!ZDocImpItem.IsNBU2GNAUXmlFileName(hdrFileName))
            {
                return res;
            }

            // The second character of the name decides the variant: a name with 'U' in position 1
            // continues, and any other letter returns -1.
            if (hdrFileName[1] != 'U')
            {
                return res;
            }

            
            IReps iReps = DMFEnvironment.GetObject<IReps>();
            // A null result means the import produced nothing, and res stays -1.
            ZDocImpItem doc = iReps.ImportNBU2GNAUDoc(hdrFileName, docBody, _Ctx.FirmCode, _Ctx.IdUser);

            if (doc != null)
            {
                // Journaling and every later step need a real card. A non-positive card code skips
                // them all and returns -1.
                if (doc.pImpFilesCardCode > 0)
                {
                    res = iReps.AddCardJournalOperWithSendStt(doc.pImpFilesCardCode, hdrFileName, OperFileType.Receive, DocSendStt.AnswRecvGetResultAndSend, string.Empty ,
                                                              body, null, null, null, null, _Ctx.UserLogin, exchangeMsgWay);
                    
                    // The card is read again so the SendAutomatically bit can be ORed into its
                    // current FLAGS and every other bit is kept. A null FLAGS column leaves the
                    // card's flags unchanged.
                    RepDS.CARDDataTable dt = ObjHelper.GetReps.GetCardData(doc.pImpFilesCardCode, false);
                    if ((dt != null) && (dt.Rows.Count > 0))
                    {
                        if (!dt[0].IsFLAGSNull())
                        {
                            int flags = dt[0].FLAGS;
                            flags |= (int)DocSendFlags.SendAutomatically;
                            Dictionary<string, Object> fieldsData = new Dictionary<string, Object>();
                            fieldsData.Add("FLAGS", flags);
                            iReps.SaveCardFieldsData(doc.pImpFilesCardCode, fieldsData);
                        }
                    }
                    // Adds a line to the receive protocol naming the form code and document name
                    // of the imported card.
                    mailProto.AddText("Відкриття/закриття рахунків", "Отримано документ: [" + doc.pImpFilesFormCharCode + "] " + doc.pImpFilesDocName);

                    // The journal event is written only when the export really wrote the file. On
                    // failure AutoExport has already logged the exception.
                    if (AutoExport(docBody, hdrFileName))
                    {
                        ObjHelper.GetJournalEvents.SaveUserEvent(_Ctx.FirmCode, _Ctx.IdUser, 
                                LogEnum.Import, null, "Файл " + hdrFileName + " – експортовано успішно." +
                                        "\r\nКод документа: " + doc.pImpFilesFormCharCode +
                                        "\r\nНайменування документа: " + "Інформаційне повідомлення про припинення (зняття з обліку) платника податків (Інформаційний файл U)" +
                                        "\r\nПеріод документа: " + PeriodInfo.GetPeriodAnsiName(doc.pImpFilesPerDate, (EPeriodType)doc.pImpFilesPerType, true), null,
                                        doc.pImpFilesCardCode, null, null, Environment.MachineName);
                    }

                    // The receipt goes back only for names whose third character is '4'; all other
                    // 'U' names stop after import and export.
                    if (hdrFileName[2] == '4')
                    {
                        SendDPI21502Kvt(doc.pImpFilesCardCode, header, docBody, mailAnswTransport);
                    }
                }
            }
            return res;
        }
        public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
        {

        }
        /// <summary>
        /// Returns true only after the file is written. A null settings result, a missing key, a
        /// disabled switch, an empty path or any I/O exception gives false.
        /// </summary>
        private bool AutoExport(Byte[] docBody, String fileName)
        {
            Dictionary<string, string> autoSettings = _Ctx.QueryAutoProcParams("ZvitBankDoc", "ZvitBankDoc.AccOpenClose.AutoSendSett", new string[] { "AutoExportResponse", "AutoExportPath", "AutoExportFormat" });

            if (autoSettings == null)
            {
                return false;
            }

            if (!autoSettings.ContainsKey("AutoExportResponse") || !autoSettings.ContainsKey("AutoExportPath"))
            {
                return false;
            }

            object autoExportResponse = autoSettings["AutoExportResponse"];
            object autoExportPath = autoSettings["AutoExportPath"];

            //Экспортировать файлы
            if ((autoExportResponse != null) && (autoExportResponse.ToString().ToUpper() != "FALSE") && (autoExportPath != null) && !String.IsNullOrEmpty(autoExportPath.ToString()))
            {
                // AutoExportResponse disables export only when its text is "false" in any letter
                // case. Any other value, such as "true" or "1", enables it.
                try
                {
                    // The target folder is created on demand, so a configured path that does not
                    // exist yet does not stop the export.
                    if (!Directory.Exists(autoExportPath.ToString()))
                    {
                        Directory.CreateDirectory(autoExportPath.ToString());
                    }

                    // The file keeps the header file name, and File.WriteAllBytes overwrites an
                    // earlier file of the same name in that folder.
                    File.WriteAllBytes(Path.Combine(autoExportPath.ToString(), fileName), docBody);
                    return true;
                }
                catch (Exception e)
                {
                    Logger.LogException("AccOpenCloseFilter.AutoExport", e);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the receipt only when all of these hold: AutoSendKvtU is not "false", the header
        /// file name has at least 8 characters without its extension, the sign queue is not empty
        /// and every signer has a cached key. If any of them fails, the method returns without
        /// sending or journaling.
        /// </summary>
        private void SendDPI21502Kvt(long cardCode, MailHeader header, byte[] docBody, IMailAnswTransport mailAnswTransport)
        {
            IGlobalConfig _cfg = ObjHelper.GetGlobalConfig;
            IReps iReps = DMFEnvironment.GetObject<IReps>();

            Dictionary<string, string> autoSettings = _Ctx.QueryAutoProcParams("ZvitBankDoc", "ZvitBankDoc.AccOpenClose.AutoSendSett", new string[] { "AutoSendKvtU" });
            if (autoSettings == null)
                return;

            if (!autoSettings.ContainsKey("AutoSendKvtU"))
            {
                return;
            }
            object autoSend1Resp = autoSettings["AutoSendKvtU"];

            if (autoSend1Resp == null || autoSend1Resp.ToString().ToUpper() == "FALSE")
            {
                return;
            }

            // Unlike ProcessMessage, this reads the header FileName directly, with no fallback to
            // the data file name.
            string imFileName = header.GetValue(MailHeader.HeaderKeys.FileName);
            if (string.IsNullOrEmpty(imFileName))
                return;
            imFileName = Path.GetFileNameWithoutExtension(imFileName).ToUpper();
            if (string.IsNullOrEmpty(imFileName) || imFileName.Length < 8)
                return;

            // The sign queue fixes both which keys sign the receipt and the order in which they
            // sign.
            SignInfo[] signs = DocSignHelper.CreateSignQueueList(_Ctx.FirmCode, ZFormPartSubSys.ParentRestrForms);
            if (signs == null || signs.Length == 0)
                return;

            CertSk[] SKs = new CertSk[signs.Length];
            for (int i = 0; i < signs.Length; i++)
            {
                // If any signer's key is missing, the whole receipt is abandoned, so a receipt
                // with only some of its signatures is never sent.
                SKs[i] = _Ctx.KeysCache.Get(signs[i].SignState, CertAppointment.Director, signs[i].Signers);
                if (SKs[i] == null)
                    return;
            }

            //Загружаем полученый документ
            XmlDocument docRequest = XmlUtils.Load(docBody);
            // The receipt name is the received name with its third character replaced by '1', so
            // "AB4CD..." becomes "AB1CD...". C_DOC_FNAME keeps its own extension. The header-name
            // fallback has no extension and is upper-cased, so ".XML" is appended to it.
            XmlNode node = docRequest.SelectSingleNode("/DECLAR/DECLARBODY/C_DOC_FNAME");

            string docName;
            if (node != null && node.FirstChild != null && node.FirstChild.Value != null)
            {
                docName = node.FirstChild.Value.Remove(2, 1).Insert(2, "1");
            }
            else
            {
                docName = imFileName.Remove(2, 1).Insert(2, "1");
                docName += ".XML";
            }

            //Список того что просто копируем с полученного документа
            List<string> ListTag = new List<string>() { "C_DPI_NAME", "TIN_DPI", "DPI_REG", "C_ORG_NAME", "TIN", "C_FIN" };

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.GetEncoding(1251);
            settings.Indent = true;

            byte[] body;
            using (MemoryStream docMemStream = new MemoryStream())
            {
                using (XmlTextWriter writer = new XmlTextWriter(docMemStream, System.Text.Encoding.GetEncoding(1251)))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();

                    writer.WriteStartElement("DECLAR");
                        writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        writer.WriteAttributeString("xsi:noNamespaceSchemaLocation", "DPI21502.XSD");

                        writer.WriteStartElement("DECLARHEAD");
                        foreach (string StrTag in ListTag)
                        {
                            node = docRequest.SelectSingleNode("/DECLAR/DECLARHEAD/" + StrTag);
                            if (node != null && node.FirstChild != null)
                            {
                                writer.WriteElementString(StrTag, node.FirstChild.Value);
                            }
                            else
                            {
                                // A tag missing from the received head is still written, as an
                                // element with xsi:nil="true", so the receipt head always holds
                                // all six elements.
                                writer.WriteStartElement(StrTag);
                                writer.WriteAttributeString("xsi:nil", "true");
                                writer.WriteEndElement();
                            }
                        }
                        writer.WriteEndElement();   // DECLARHEAD

                        writer.WriteStartElement("DECLARBODY");
                        // C_DOC_FNAME holds the new receipt name. PROC_FILE_NAME echoes the
                        // received C_DOC_FNAME, or is empty when that node is absent.
                        writer.WriteElementString("C_DOC_FNAME", docName);

                        node = docRequest.SelectSingleNode("/DECLAR/DECLARBODY/C_DOC_FNAME");
                        if (node != null && node.FirstChild != null)
                        {
                            writer.WriteElementString("PROC_FILE_NAME", node.FirstChild.Value);
                        }
                        else
                        {
                            writer.WriteElementString("PROC_FILE_NAME", "");
                        }
                        // The creation date uses a two-digit year, month and day, and the time
                        // uses hours and minutes, both from the local clock at build time.
                        writer.WriteElementString("C_DOC_CRTDATE", DateTime.Now.ToString("yyMMdd"));
                        writer.WriteElementString("C_DOC_CRTTIME", DateTime.Now.ToString("HHmm"));
                        writer.WriteElementString("PROC_FILE_ERROR_CODE", "0000");
                        writer.WriteElementString("RESPONSE_TEXT", "Рахунки узято на облік");
                        writer.WriteEndElement();   // DECLARBODY
                    writer.WriteEndElement();   // DECLAR

                    writer.WriteEndDocument();
                }
                // The array is taken after the writer is disposed, so all of its buffered output
                // is in the stream by then.
                body = docMemStream.ToArray();
            }

            // Each signature wraps the output of the one before it, and the loop stops at the
            // first nonzero result. With two keys, body is signed by the first key and that result
            // is signed by the second, and outData ends as the final signed block.
            byte[] outData = null;
            int res = 0;
            //расчет подписей 

            for (int i = 0; i < SKs.Length && res == 0; i++)
            {
                res = UniCryptWrapper.MakeSign(body, out outData, SKs[i].Sk, SKs[i].Token, SKs[i].Cert, SKs[i].Pwd, _Ctx.UseOCSP_TSP, _Ctx.IdUser, true, false, _cfg.InteropMode);
                body = outData;
            }

            // A nonzero signing result leaves the method without sending, journaling or logging
            // anything.
            if (res == 0)
			{
                MailHeader mailHead = new MailHeader(false, _cfg.InteropMode == PrgInteropMode.NoMono, 1);

                // The reply goes to the original sender's address, cut at the first '#', so
                // "a@b#x" becomes "a@b". An empty result falls back to the last SMTP address whose
                // RCVPARENT is '0'.
                string toName = header.GetValue(MailHeader.HeaderKeys.AccFromAddr);
                int pos = toName.IndexOf('#');
                if (pos > 0)
                {
                    toName = toName.Remove(pos);
                }
                if (string.IsNullOrEmpty(toName))
                {
                    DataRow[] addr = ObjHelper.GetIMail.GetAddrListByType(MailAddrType.Smtp, _Ctx.FirmCode, string.Empty).Select("RCVPARENT = '0'");
                    toName = addr[addr.Length - 1]["RCVEMAIL"].ToString();
                }

                // The sender and recipient fields are swapped from the received header: this firm
                // becomes the sender, and the original sender's code, name and address become the
                // recipient.
                mailHead.HdrKvtDocType = MailHeader.KvtDocType.Recv2ACC_Kvt;
                mailHead.Add(MailHeader.HeaderKeys.FileName, docName);
                mailHead.Add(MailHeader.HeaderKeys.FirmCode, _Ctx.FirmEDRPOU);
                mailHead.Add(MailHeader.HeaderKeys.AccFromCode, _Ctx.FirmEDRPOU);
                mailHead.Add(MailHeader.HeaderKeys.AccFromName, _Ctx.FirmName);
                mailHead.Add(MailHeader.HeaderKeys.AccFromAddr, header.GetValue(MailHeader.HeaderKeys.AccToAddr));
                mailHead.Add(MailHeader.HeaderKeys.AccToCode, header.GetValue(MailHeader.HeaderKeys.AccFromCode));
                mailHead.Add(MailHeader.HeaderKeys.AccToName, header.GetValue(MailHeader.HeaderKeys.AccFromName));
                mailHead.Add(MailHeader.HeaderKeys.AccToAddr, toName);
                mailHead.Add(MailHeader.HeaderKeys.CratedDate, DateTime.Now.ToShortDateString());
                mailHead.Add(MailHeader.HeaderKeys.KvtDocType, MailHeader.KvtDocType.Kv_KVT_NAKL.ToString());
                mailHead.Add(MailHeader.HeaderKeys.Version, "WIN");

                // The signed receipt is packed and encrypted with the transport's encipher
                // certificate and the organisation key. It is then sent as an FTP address-type
                // answer.
                mailAnswTransport.SendAnswKvt(toName, docName, MailMsgBlock.MakeBlock(_Ctx.IdUser, mailHead, outData,
                    mailAnswTransport.EncipherCert, mailAnswTransport.OrgEncipherCertSk.Cert, mailAnswTransport.OrgEncipherCertSk.Sk,
                    mailAnswTransport.OrgEncipherCertSk.Token, mailAnswTransport.OrgEncipherCertSk.Pwd), MailAddrType.Ftp, false, 0);

                // The journal copy is the header block followed by the signed data. A 100-byte
                // header and 900 bytes of data give a 1000-byte array with the data starting at
                // offset 100.
                byte[] hdrBin = mailHead.GetBlock();
                int size = hdrBin.Length;
                Array.Resize(ref hdrBin, outData.Length + size);
                outData.CopyTo(hdrBin, size);

                // The journal entry uses the upper-cased receipt name with status SendToSrv and
                // records the original sender code and reply address.
                iReps.AddCardJournalOper(cardCode, docName.ToUpper(), OperFileType.Receive, DocSendStt.SendToSrv, string.Empty,
                    hdrBin, 2, null, header.GetValue(MailHeader.HeaderKeys.AccFromCode), toName, _Ctx.UserLogin);

                ObjHelper.GetJournalEvents.SaveUserEvent(_Ctx.FirmCode, _Ctx.IdUser, 
                    LogEnum.REveSend, null, "Відправлено документ: DPI21502 Квитанція про одержання фінансовою установою інформаційного файла(перша квитанція) від " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"), null, null, null, null,
                           Environment.MachineName);
			}
        }
    }
}
