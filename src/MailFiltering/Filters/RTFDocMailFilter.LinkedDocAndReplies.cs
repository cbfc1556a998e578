/*
 * Imports linked RTF documents received by mail, turns queued reply records into card journal
 * operations, and sends a rejection reply for a received document. BeginProcess clears the
 * per-pass lists. EndProcess sorts the ReplyData records, writes one journal operation per record,
 * raises unread notices and ends routes where the status requires it, then hands the collected
 * operation codes to the mail protocol. ImportLinkedDoc rebuilds a document from header, data and
 * template XML nodes, finds or creates its template, imports it and links it to an earlier card
 * named by OUTID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using DMF.Config;
using DMF.Document;
using DMF.Report;
using ZvitInterface;
using ZvitInterface.ExeCryptor;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitData;
using ZvitShared.Client;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.MessageParsing;
using ZvitShared.Mechanics;
using static ZvitShared.Mechanics.Mailer;
using ZvitShared.Resource;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class RTFDocMailFilter : IMailProcessor
    {
        private static readonly string className = "RTFDocMailFilter.";
        #region private members
        /// <summary>
        /// EndProcess clears this set under a lock on the set itself, so any other user of it must
        /// lock the same object.
        /// </summary>
        private HashSet<string> _LockedFileNames = new HashSet<string>();
        /// <summary>
        /// Reply records for the current pass; both BeginProcess and EndProcess clear the list.
        /// </summary>
        private List<ReplyData> _replyData = new List<ReplyData>();

        private List<DocSendStt> statSequence = new List<DocSendStt>()
        {
            DocSendStt.Confirmed, DocSendStt.WarningError, DocSendStt.Error,
            DocSendStt.Warning, DocSendStt.Annulled, DocSendStt.Reject
        };

        /// <summary>
        /// Journal operation codes gathered in EndProcess and passed to mailProto.AddOperation in
        /// the order they were added.
        /// </summary>
        private readonly List<long> _protData = new List<long>();
        #endregion

        /// <summary>
        /// Структура хранения информации об обработанных документах - формирование отчета
        /// о получении
        /// </summary>
        private class ReplyData
        {
            /// <summary>
            /// Код карточки для которой формируется протокол
            /// </summary>
            public long CardCode;
            /// <summary>
            /// Имя файла протокола
            /// </summary>
            public string FileName;
            /// <summary>
            /// Статус документа
            /// </summary>
            public DocSendStt SendStt;
            /// <summary>
            /// Комментарий
            /// </summary>
            public string Comment;
            /// <summary>
            /// Stored as the body of the journal operation that EndProcess creates.
            /// </summary>
            public byte[] Body;
            /// <summary>
            /// Supplies SenderEdrpou, OwnerEdrpou, TextPlain and SenderName in EndProcess, which
            /// reads it without a null check, so it must be set.
            /// </summary>
            public MailHeader MailHeader;
            /// <summary>
            /// Признак необходимости изменения состояния документа
            /// </summary>
            public bool CanChangeDocState = true;
            /// <summary>
            /// Дата отправления сообщения
            /// </summary>
            public DateTime DateTimeSend;
            /// <summary>
            /// Способ отправки сообщения
            /// </summary>
            public ExchangeMsgWay ExchangeMsgWay;
        }


        #region private methods

        /// <summary>
        /// Reassigns every appendix to CardCode, deletes the appendixes already stored for that
        /// card, then adds each given one back through AddFile.
        /// </summary>
        private void RewriteAttachments(List<RtfAppendixe> appendixes, long CardCode)
        {
            foreach (var appendix in appendixes)
            {
                appendix.CardCode = CardCode;
            }

            IAppendixRD appendixRD = DMFEnvironment.GetObject<IAppendixRD>();
            appendixRD.DeleteAllApendixes(CardCode, false);
            foreach (var appendix in appendixes)
            {
                if (appendix.Sign != null)
                {
                    // Only eCAdES_X_1 signature buffers are probed. CadesUsed becomes true when
                    // SkipCadesSign returns 0 with a non-empty p7s and false otherwise; for other
                    // buffer types it is left untouched.
                    if (UniCryptWrapper.Buffer_GetType(appendix.Sign.DataWithSign) == (USCBuffType)UniCryptTypeData.eCAdES_X_1)
                    {
                        byte[] p7s;
                        int ret = DocOpParser.SkipCadesSign(appendix.Sign.DataWithSign,
                            out p7s, new OpInfo(), new SignCheckParams(), _Ctx.IdUser, false, false);
                        appendix.CadesUsed = (ret == 0 && p7s != null && p7s.Any());
                    }
                }
                appendixRD.AddFile(appendix.IdOrg, appendix, FileStatuses.None);
            }
        }

        /// <summary>
        /// Чтение списка провираний из набора байтов раскодированных  из PPacked обертки (реализует функционал Cl_LocalFile.ReadAppendixes)
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private List<RtfAppendixe> ReadAppendixes(XmlDocument doc)
        {
            List<RtfAppendixe> res = new List<RtfAppendixe>();
            var nds = doc.SelectNodes("//RTFKVTPACKED/APPENDIXES/APPENDIX");
            if (nds != null)
            {
                foreach (XmlNode nd in nds)
                {
                    var app = new RtfAppendixe();
                    // FILENAME, base64 DATA and IDORG are required: a missing attribute throws a
                    // NullReferenceException and stops the whole read.
                    app.FileName = nd.Attributes["FILENAME"].Value;
                    app.Data = Convert.FromBase64String(nd.Attributes["DATA"].Value);
                    try
                    {
                        // IMPDATE is optional, and a missing or unparsable value is swallowed,
                        // leaving ImpDate unchanged.
                        app.ImpDate = Convert.ToDateTime(nd.Attributes["IMPDATE"].Value);
                    }
                    catch
                    {

                    }
                    app.IdOrg = Convert.ToInt64(nd.Attributes["IDORG"].Value);
                    

                    // The signature is read from the SIGNDATA attribute of the first child node;
                    // an APPENDIX with no children gets an empty signature array.
                    app.Sign.DataWithSign = nd.ChildNodes.Count > 0
                        ? Convert.FromBase64String(nd.ChildNodes.Item(0).Attributes["SIGNDATA"].Value)
                        : new byte[] { };

                    res.Add(app);
                }

            }
            // Returns an empty list when no APPENDIX nodes match.
            return res;
        }

        /// <summary>
        /// Раскомпрессию шаблона RTF
        /// </summary>
        /// <param name="tmplData"></param>
        public static void UnCompressTemplate(ref string tmplData)
        {
            // Base64 text is decoded to bytes, raw-LZMA unpacked, read as windows-1251 text and
            // written back through the ref parameter.
            byte[] tmpTpl = ZipPacker.UnpackRawLZMA(Convert.FromBase64String(tmplData));
            tmplData = Encoding.GetEncoding("windows-1251").GetString(tmpTpl);
        }

        #region SendReply не страдающий зависимости от PRM-a
        /// <summary>
        /// Выполняет такие же операции что и старый PRM (по мотивам Cl_Prm.PMR03BProc2_4 и Cl_Prm.PMR03BProc2_4_Call)
        /// </summary>
        /// <param name="cardCode"></param>
        /// <param name="sDocType"></param>
        private void AddIncomingToInproc(long cardCode, SDoc sDocType)
        {
            // Forwards to DFAddIncomingToInProc with the current firm code taken from _Ctx.
            ObjHelper.GetReps.DFAddIncomingToInProc(sDocType, _Ctx.FirmCode, cardCode);
        }
        #endregion

        /// <summary>
        /// Процедура разбора линкованного документа реализующая функционал Cl_LocalFile.ImportLinkedDoc + то что передавали в него Grid
        /// </summary>
        /// <param name="headerNode"></param>
        /// <param name="dataNode"></param>
        /// <param name="templateNode"></param>
        /// <returns></returns>
        private ZDocumentImplData ImportLinkedDoc(XmlNode headerNode, XmlNode dataNode, XmlNode templateNode, IMailAnswTransport mailAnswTransport)
        {
            //находим кдата в шаблоне
            XmlNode cdata = null;
            // Picks the first CDATA child of the template node; without one, the method skips all
            // import work and returns null.
            foreach (XmlNode nd in templateNode.ChildNodes)
            {
                if (cdata != null)
                    break;
                if (nd.NodeType == XmlNodeType.CDATA)
                    cdata = nd;
            }
            //формируем бинарный документ
            MemoryStream binDoc = new MemoryStream();
            // The data node's inner XML is written raw, without escaping, inside a DOCUMENT root
            // as windows-1251 bytes, then decoded back with the same code page to form tmpl.
            XmlTextWriter writer = new XmlTextWriter(binDoc, Encoding.GetEncoding("windows-1251"));
            writer.Formatting = Formatting.Indented;
            writer.Indentation = 2;

            writer.WriteStartDocument();
            writer.WriteStartElement("DOCUMENT");

            writer.WriteRaw(dataNode.InnerXml);

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();



            //собираем остальные элементы хедера
            ZDocumentImplData result = null;
            string docName = string.Empty;
            string charCode = string.Empty;
            Dictionary<string, string> hdr = new Dictionary<string, string>();

            string tmpl = Encoding.GetEncoding(1251).GetString(binDoc.ToArray());
            string gtmpl = null;
            string tmplOwner = null;

            // Each header child becomes a name-to-text entry taken from its last child's value.
            // The first occurrence of a repeated name wins, and an element without children maps
            // to an empty string.
            foreach (XmlNode nd in headerNode.ChildNodes)
            {
                if (!hdr.ContainsKey(nd.Name))
                {
                    string value = string.Empty;
                    if (nd.LastChild != null)
                        value = nd.LastChild.Value;
                    hdr.Add(nd.Name, value);
                }
            }

            bool isTplCreated = false;
            if (cdata != null)
            {
                string untmpl = cdata.Value;

                string docId = string.Empty;
                string outid = string.Empty;
                // -1 means the header did not give the value. short.TryParse sets its out value to
                // 0 on failure, so a malformed SDOCTYPE or PCTTYPE ends as 0; only positive values
                // are written to a new template.
                short doctype = -1, pct = -1;
                string grp = null;

                if (hdr.ContainsKey("DOCNAME"))
                    docName = hdr["DOCNAME"];
                if (hdr.ContainsKey("DOCID"))
                    docId = hdr["DOCID"];
                if (hdr.ContainsKey("OUTID"))
                    outid = hdr["OUTID"];
                if (hdr.ContainsKey("CHARCODE"))
                    charCode = hdr["CHARCODE"];
                if (hdr.ContainsKey("SDOCTYPE"))
                    short.TryParse(hdr["SDOCTYPE"].ToString(), out doctype);
                if (hdr.ContainsKey("PCTTYPE"))
                    short.TryParse(hdr["PCTTYPE"].ToString(), out pct);
                if (hdr.ContainsKey("GRPID"))
                    grp = hdr["GRPID"];
                if (hdr.ContainsKey("GLOBALTMPLID"))
                    gtmpl = hdr["GLOBALTMPLID"];
                if (hdr.ContainsKey("TMPLEDRPOUOWNER"))
                    tmplOwner = hdr["TMPLEDRPOUOWNER"];

                // An empty GRPID is passed to the import as null.
                if (grp != null && grp.Length == 0)
                    grp = null;

                RTFDocCrtParam param = new RTFDocCrtParam();
                param.IDOrg = _Ctx.FirmCode;
                param.OrgEDRPOU = _Ctx.FirmEDRPOU;
                param.CrtUserId = _Ctx.IdUser;
                param.CtrlSum = 1;
                param.CharCode = charCode;
                param.Guid = gtmpl;
                param.GlobalEdrpou = tmplOwner;

                int ptCode = -1;
                if (hdr.ContainsKey("PARTCODE"))
                {
                    // Convert.ToInt32 throws on a non-numeric PARTCODE; without that header the
                    // part code is 6.
                    ptCode = Convert.ToInt32(hdr["PARTCODE"]);
                }
                else
                {
                    ptCode = 6;
                }

                //ищим шаблон
                RTFTmplDS.RDTEMPLATEDataTable tbl = ObjHelper.GetRTFTmpl.GetRTFTemplate(param.IDOrg, param.CharCode, param.Guid);
                // The template is looked up by firm, char code and global template id. A found
                // template must have the document's part code: a stored PARTCODE of 6 against a
                // header PARTCODE of 7 throws, and nothing is imported.
                if(tbl.Count > 0)
                {
                    if(tbl[0].PARTCODE != ptCode)
                        throw new Exception("Не співпадають значення підрозділів в документі і в базі даних");
                }
                else
                {
                    
                    // не нашло - создаем

                    ZRTFTemplateImplData templateDoc = ObjHelper.GetRTFTmpl.CreateRTFTemplate(
                        ptCode, _Ctx.FirmCode, (int)_Ctx.IdUser, 1000);

                    // The new template's RTF comes from the CDATA text. The template is saved
                    // before the import, and isTplCreated tells ImportRTFDocument that it is new.
                    templateDoc.RtfDocTmpl = RTFDocument.FromBinaryRTFString(untmpl);
                    templateDoc.TmplDS.RDTEMPLATE[0].CHARCODE = charCode;
                    templateDoc.TmplDS.RDTEMPLATE[0].NAME = docName;
                    if (pct > 0)
                        templateDoc.TmplDS.RDTEMPLATE[0]["PCTTYPE"] = pct;
                    if (doctype > 0)
                        templateDoc.TmplDS.RDTEMPLATE[0]["SDOCTYPE"] = doctype;

                    ObjHelper.GetRTFTmpl.SaveRTFTemplate(templateDoc);
                    isTplCreated = true;

                }
                // When the import returns null, no certificate, route or link is saved.
                result = ObjHelper.GetRtfDoc.ImportRTFDocument(param, untmpl, tmpl, docName, ptCode, doctype, pct
                    , isTplCreated, grp);
                if(result == null)
                    return result;

                if (result != null)
                {
                    // Stores the transport's encipher certificate against the new card.
                    ObjHelper.DocCryptCert.SaveDocCryptCert(result.FCardCode, mailAnswTransport.EncipherCert);
                }
                
                long crd = result.FCardData.CODE;

                // The route starts as the template card's ROUTE. When OUTID names a card found
                // among the bundled organisations, that card's route replaces it; for example, a
                // found card with route 2 gives the new document route 2.
                short route = ((ZRTFTemplateImplData)result.FTmpl).TmplDS.RDCARD[0].ROUTE;
                if (!string.IsNullOrEmpty(outid))
                {
                    long slaveCard = ObjHelper.GetRTFs.GetCardCodeByGuid(outid, _Ctx.BundledOrgCodes);
                    if (slaveCard > 0)
                        route = (short)ObjHelper.GetRtfDoc.GetDocRouteByCardCode(slaveCard);
                }
                var doc = (RTFDocument)result.GetDocumentInstance();
                var oldval = doc.Script.isScriptAllow;
                // Scripts are switched off while OUTID and ROUTE are set and the document is
                // saved, and the finally block restores the previous flag even if saving throws.
                try
                {
                    doc.Script.isScriptAllow = false;
                    // The sender's DOCID becomes this document's OUTID. Each property is set only
                    // when the template defines it.
                    if (doc.GetPropertyInfoByName("OUTID") != null)
                        doc.SetValue("OUTID", docId);
                    if (doc.GetPropertyInfoByName("ROUTE") != null)
                        doc.SetValue("ROUTE", route);
                    if (result.FTmpl is ZRTFTemplateImplData)
                        ((ZRTFTemplateImplData)result.FTmpl).TmplDS.RDCARD[0].ROUTE = route;

                    result.SaveDocument(ObjHelper.GetReps);
                }

                finally
                {
                    doc.Script.isScriptAllow = oldval;
                }

                if (!string.IsNullOrEmpty(outid))
                {
                    // Looked up again after saving; when the earlier card exists, CreateVerRef
                    // links it to the new card code crd.
                    long slaveCard = ObjHelper.GetRTFs.GetCardCodeByGuid(outid, _Ctx.BundledOrgCodes);
                    if (slaveCard > 0)
                        ObjHelper.GetRtfDoc.CreateVerRef(slaveCard, crd, true);
                }
            }

            return result;
        }
        #endregion

        #region IMailProcessor Members

        void IMailProcessor.BeginProcess(IMailReceivePrt mailProto)
        {
            // Starts a pass with empty reply and operation lists.
            _replyData.Clear();
            _protData.Clear();
        }

        void IMailProcessor.EndProcess(IMailReceivePrt mailProto)
        {
            lock (_LockedFileNames)
            {
                _LockedFileNames.Clear();
            }
            // Records are processed in the order given by CompareRplData, not in the order they
            // were added.
            _replyData.Sort(CompareRplData);
            foreach (ReplyData rplData in _replyData)
            {
                long opCode;
                // Records that must not change document state get a plain journal entry, and their
                // operation code is reported without a positive check.
                if (rplData.CanChangeDocState == false)
                {
                    opCode = ObjHelper.GetReps.AddCardJournalOper(rplData.CardCode, rplData.FileName,
                        OperFileType.PDocRTF, rplData.SendStt, rplData.Comment,
                        rplData.Body, null, (int)DocDirection.Incoming,
                        rplData.MailHeader.GetValue(MailHeader.HeaderKeys.SenderEdrpou), null, _Ctx.UserLogin,
                        rplData.ExchangeMsgWay);
                    _protData.Add(opCode);
                }
                else
                {
                    // Otherwise the journal operation also applies SendStt to the document.
                    opCode = ObjHelper.GetReps.AddCardJournalOperWithSendStt(rplData.CardCode, rplData.FileName,
                        OperFileType.PDocRTF, rplData.SendStt, rplData.Comment,
                        rplData.Body, null, (int)DocDirection.Incoming,
                        rplData.MailHeader.GetValue(MailHeader.HeaderKeys.SenderEdrpou), null, _Ctx.UserLogin,
                        rplData.ExchangeMsgWay);

                    // Required for callback address adress broadcasting
                    if (rplData.SendStt == DocSendStt.Confirmed || rplData.SendStt == DocSendStt.Canceled) // Подтверждение // Отмена
                    {
                        // For confirmations and cancellations, the owner and sender EDRPOU from
                        // the header are stored on the operation.
                        ObjHelper.GetReps.UpdateCardJrnOperPartnerData(opCode, rplData.MailHeader.GetValue(MailHeader.HeaderKeys.OwnerEdrpou), rplData.MailHeader.GetValue(MailHeader.HeaderKeys.SenderEdrpou));
                    }

                    // Withdrawn records and failed inserts, meaning an opCode of 0 or less, get no
                    // unread notice and are not reported.
                    if (rplData.SendStt != DocSendStt.Withdrawn && opCode > 0)
                    {
                        StringBuilder sbui = new StringBuilder();
                        // The notice text is the TextPlain header, or RcvDocTxtRplc when that
                        // header is empty, with SndTxtRplc replaced by RcvTxtRplc and followed by
                        // FromTxtRplc and the sender name when one is present.
                        string cmmt = rplData.MailHeader.GetValue(MailHeader.HeaderKeys.TextPlain, string.Empty);
                        if (string.IsNullOrEmpty(cmmt))
                            cmmt = ZvitSharedResource.RcvDocTxtRplc;
                        sbui.Append(cmmt.Replace(ZvitSharedResource.SndTxtRplc, ZvitSharedResource.RcvTxtRplc));
                        cmmt = rplData.MailHeader.GetValue(MailHeader.HeaderKeys.SenderName, string.Empty);
                        if (!string.IsNullOrEmpty(cmmt))
                        {
                            sbui.Append(ZvitSharedResource.FromTxtRplc);
                            sbui.Append(cmmt);
                        }
                        // In automatic receiving mode the document is not marked unread, but the
                        // operation code is still reported.
                        if (!_Ctx.AutoProcMailReceiving)
                            ObjHelper.GetReps.MarkDocOpUnreaded(UreadDocType.CustomMailFilter, rplData.CardCode, rplData.SendStt, sbui.ToString());

                        sbui.Length = 0;
                        _protData.Add(opCode);
                    }

                    // Кейс, що реалізований у старому ПРМ-і. ЗакриттяРТС та Вилучення. Відмінен від Закрыта по для пошо PMR04Proc.
                    // статус, що потрібно видалити зі шляху
                    if (rplData.SendStt == DocSendStt.Reject ||
                        rplData.SendStt == DocSendStt.Annulled ||
                        rplData.SendStt == DocSendStt.Withdrawn) // Вилучення)
                    {
                        // Reject, Annulled and Withdrawn end the document's route and then trigger
                        // a PDF export, both after the journal entry has been written.
                        ObjHelper.GetReps.DFSetRouteEnded(rplData.CardCode);

                        // Після видалення - вивантаження.
                        ZvitShared.Mechanics.PDFExport.ExportDocumentFromMailFilter(_Ctx, rplData.CardCode);
                    }
                }
            }
            _replyData.Clear();
            // Operation codes reach mailProto only after every record is written, and both lists
            // are empty on return.
            foreach (long opCode in _protData)
            {
                mailProto.AddOperation(opCode);
            }
            _protData.Clear();
        }

        public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId,long idOrg)
        {

        }
        #endregion

        #region static
        /// <summary>
        /// Выпиливание заголовков ZPostTransportable
        /// </summary>
        /// <param name="bufIn"></param>
        /// <param name="bufOut"></param>
        /// <returns></returns>
        private static int SkipZPostTrans(byte[] bufIn, out byte[] bufOut)
        {
            const string stamp = "ZPOSTTRANSPORTABLE";
            bufOut = null;

            // The expected layout is the stamp text, one more byte, a 4-byte length in machine
            // byte order, that many header bytes, then the payload; the stamp bytes are only
            // skipped by length. curStart starts at 19, so at least 23 bytes are needed; a
            // 100-byte buffer with a length of 10 yields the 67 payload bytes starting at offset
            // 33.
            int curStart = stamp.Length + 1;//1 - длина текстового представления

            if (bufIn == null || bufIn.Length - curStart < 4)
                return (int)DocSignServerErrors.DataExtractError;

            int fltLen = BitConverter.ToInt32(bufIn, curStart);
            curStart += 4;

            // Rejects negative lengths and lengths past the buffer end, which also keeps the
            // output size non-negative.
            if (fltLen < 0 || fltLen > bufIn.Length - curStart)
                return (int)DocSignServerErrors.DataExtractError;

            bufOut = new byte[bufIn.Length - curStart - fltLen];
            Array.Copy(bufIn, curStart + fltLen, bufOut, 0, bufIn.Length - curStart - fltLen);

            return 0;
        }
        /// <summary>
        /// Выпиливание таймштампов
        /// </summary>
        /// <param name="bufIn"></param>
        /// <param name="bufOut"></param>
        /// <returns></returns>
        private static int SkipTimestamp(byte[] bufIn, out byte[] bufOut)
        {
            // Returns whatever Timestamp_RemoveP returns.
            return UniCryptWrapper.Timestamp_RemoveP(bufIn, out bufOut);
        }
        /// <summary>
        /// Выпиливание заголовков транспортного конверта
        /// </summary>
        /// <param name="bufIn"></param>
        /// <param name="bufOut"></param>
        /// <returns></returns>
        private static int UnpackBlock(byte[] bufIn, out byte[] bufOut)
        {
            // A failed LZMA XML unpack becomes DataExtractError; 0 means success.
            if (!ZipPacker.UnpackXmlLZMA(bufIn, out bufOut))
                return (int)DocSignServerErrors.DataExtractError;
            return 0;
        }
        #endregion

        /// <summary>
        /// Построение ответа на полученный документ
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="docImplData">Карточка, по которой пришло сообщение</param>
        /// <param name="replyComment"></param>
        public static void SendReply(Ctx ctx, ZDocumentImplData docImplData, out string replyComment)
        {
            // replyComment stays empty on every return that happens before the prompt, and a card
            // code of 0 does nothing.
            replyComment = string.Empty;
            long cardCode = docImplData.FCardCode;
            if (cardCode == 0)
                return;

            ZvitData.DocJournalDS docJournal = null;

            string edrpou = null;

            var tmpl = (ZRTFTemplateImplData)docImplData.FTmpl;
            RTFDocRoute r1 = RTFDocRoute.DfExchange;
            RTFTmplDS.RDCARDRow drow = tmpl.TmplDS.RDCARD[0];

            // The sender EDRPOU and the route come from the template's card row; a null ROUTE
            // counts as DfExchange.
            edrpou = drow["PSNDEDRPOU"].ToString();
            if (!drow.IsROUTENull())
                r1 = (RTFDocRoute)drow.ROUTE;

            // Режим демонстрации
            if (!ctx.DemoMode)
            {
                // Outside demo mode, the protection check applies to exchange routes and to
                // senders not in USCOrgEdrpou. A failed check shows a message, with its own text
                // for InvalidCompl, and sends nothing.
                if (r1 == RTFDocRoute.DfExchange || !RTFDocCrtParam.USCOrgEdrpou.Contains(edrpou))
                {
                    var state = DMFEnvironment.GetObject<IProtect>().CanProcess(ctx.FirmCode, ResourceLifeTimeManager.IsNetRealization);
                    
                    if (state != KeyChkResult.NoError)
                    {
                        MsgBox.Show((state == KeyChkResult.InvalidCompl
                            ? ZvitSharedResource.CmplInvalid
                            : ctx.GetWarnMessage()), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
            }

            docJournal = ObjHelper.GetReps.GetDocFileJournal(cardCode, false);

            // No reply is offered when the card has no journal operations.
            if (docJournal.CARDJOURNALOPER.Count > 0)
            {
                // The first RcvSender or RsvTubox operation supplies the partner EDRPOU shown in
                // the prompt, or an empty string if there is none.
                DataRow[] rows = docJournal.CARDJOURNALOPER.Select("OPERTYPE=" + (int)OpType.RcvSender + " or OPERTYPE=" + (int)OpType.RsvTubox);

                replyComment = ctx.QueryComment("Первинний документ"
                                     , DocResource.ReturnCommentCaption, true, rows.Length > 0 ? rows[0]["PEDRPOU"].ToString() : string.Empty);
                
                // A null comment means the user cancelled the prompt; a blank comment is replaced
                // by NotSet.
                if (replyComment == null)
                    return;
                if (replyComment.Trim() == string.Empty)
                    replyComment = DocResource.NotSet;                    

                SendProto proto = new SendProto();

                RtfRpl rr = new RtfRpl(ctx);

                // The reply is sent as a Reject for this single card; on failure, the first
                // protocol message is shown if there is one, and the method stops.
                bool success = rr.SendRTFRpl(new List<long>() { docImplData.FCardCode}
                    , DocSendStt.Reject,
                                                 replyComment, proto);

                if (!success && proto.Count > 0) 
                {
                    MsgBox.Show(proto[0].Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                if (!success)
                    return;

                //
                // Для Скасування (СРТС) рассылока по шлюзам
                IRTFs remoteObject = ObjHelper.GetRtfDoc;
                
                // For cards of SDoc type ccdc, SetInitialDocStatusFromCancelationDoc is also
                // called with Reject.
                if (remoteObject.GetSDocType(cardCode) == SDoc.ccdc)
                    remoteObject.SetInitialDocStatusFromCancelationDoc(docImplData, DocSendStt.Reject, ctx.FirmCode, ctx.UserLogin);

                // Flags the card for automatic PDF export, which happens only after a successful
                // send.
                ObjHelper.GetReps.SetPrmAutoExportPDFFlag(cardCode, PdfExportState.Begin);
            }
        }

    }
}
