/*
 * Parses an incoming document that arrives either as an EDI message (possibly packed and signed)
 * or as a plain XML card, and fills Doc, Signers, Actions, DocHrefProto, RtfTmpl, FinalDocState
 * and VisualDoc on the instance. Import is the entry point: it tries the receipt block first,
 * falls back to the document block, and derives FinalDocState from the embedded receipt status or
 * from mail headers. ImportFromEDIMessage finds the signed document body in the message tree and
 * unwraps it. It hands the XML to ImportFromXml, then builds signers, loads the RTF template and
 * decides acceptance and reply actions. Later steps read Doc and RtfTmpl set by earlier ones, so
 * LoadVisualDoc must run after the import methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using ZvitInterface.Mail;
using ZvitShared.EDI;
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.UniCrypt;
using System.Globalization;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitShared;
using ZvitShared.MessageParsing;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Разбор ЕДИ-сообщения с документом
    /// </summary>
    public class DocHrefImport
    {
        /// <summary>
        /// Reset to CH_WRITE_OK at the start of each Import. Afterwards it is replaced only by a
        /// receipt status found in Doc or by a state mapped from the receipt header BODY_TYPE.
        /// </summary>
        public DocSendStt FinalDocState { get; private set; } = DocSendStt.CH_WRITE_OK;
        public DocHrefDoc Doc { get; private set; }
        /// <summary>
        /// Receipt body taken from the EDI tree. ImportFromEDIMessage moves it into Doc.DocKvt and
        /// clears this property when IsForSignKvt recognises it, so a value left here after import
        /// is a receipt that was not recognised.
        /// </summary>
        public byte[] DocKvt { get; set; }
        public byte[] VisualDoc { get; private set; }
        public RTFDocument RtfTmpl { get; private set; }
        public List<DocHrefSignIfo> Signers { get; private set; }
        public DocHrefActions Actions { get; private set; }
        public DocHrefProto DocHrefProto { get; private set; }
        /// <summary>
        /// Route position of the file, from the FILE_POSITION header (0 when absent or not
        /// numeric). For multi-side documents it is re-read from the receipt header, and
        /// LoadVisualDoc passes it to the PDF export.
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// Unwrapped XML bytes last passed to ImportFromXml. After an EDI import this is the
        /// content extracted from the signed block, not the container itself.
        /// </summary>
        public byte[] Text { get; set; }

        /// <summary>
        /// Разобрать входящий документ
        /// </summary>
        /// <param name="uniXmlData">EDI или XML-данные документа</param>
        /// <param name="mhdr">Заголовок транспортного файла, в котором содержался документ</param>
        /// <param name="sdohdr">Заголовок, прилагающийся к uniXmlData, для формата M.E.DOC</param>
        /// <param name="uniXmlDataKvt">Данные квитанции в формате UnixmlKVT</param>
        public void Import(byte[] uniXmlData, MailHeader mhdr, TTransHd? sdohdr, byte[] uniXmlDataKvt, MailHeader mhdrKvt, TTransHd? sdohdrKvt)
        {
            // One message object is shared by the receipt and document paths; the catch below
            // replaces it so a partly filled tree from a failed receipt is not reused.
            var emsg = new EDIMessage();
            int pos = -1;
            FinalDocState = DocSendStt.CH_WRITE_OK;
            // mhdr is null when called from FromStream; the null-conditional call then yields
            // null, TryParse fails, and the position becomes 0.
            if (!int.TryParse(mhdr?.GetValue(MailHeader.HeaderKeys.FILE_POSITION), out pos))
                pos = 0;

            Position = pos;

            // Receipt path: when receipt data is supplied and parses as EDI, the receipt message
            // becomes the source of Doc, and the document block is used only to add signature
            // images. If it is not EDI, or anything inside throws, control falls through to the
            // plain document path below.
            if (uniXmlDataKvt != null)
            {
                // A packed block must be unpacked first, otherwise FromBlock would see the packed
                // bytes instead of an EDI message.
                if (UniCryptWrapper.Buffer_GetType(uniXmlDataKvt) == USCBuffType.PUBLIC_PACK_BLOCK)
                {
                    DocOpParser.UnpackBlock(uniXmlDataKvt, out byte[] unpacked);
                    uniXmlDataKvt = unpacked;
                }

                try
                {
                    if (emsg.FromBlock(uniXmlDataKvt))
                    {
                        this.ImportFromEDIMessage(emsg, mhdrKvt, sdohdrKvt);

                        // Doc was set by ImportFromEDIMessage just above. For multi-side documents
                        // the receipt header's FILE_POSITION overrides the position taken from
                        // mhdr.
                        if (Doc.IsMultiside)
                        {
                            // для многосторонних документов в mhdr лежит информация о последнем накладывающем
                            // подписи в формате ЕДИ
                            if (!int.TryParse(mhdrKvt.GetValue(MailHeader.HeaderKeys.FILE_POSITION), out pos))
                                pos = 0;
                            Position = pos;
                        }

                        // Priority: a status recognised inside the receipt wins. Only when there
                        // is none is the receipt header BODY_TYPE mapped to a final state. Values
                        // not listed in the mapping leave FinalDocState at CH_WRITE_OK.
                        if (Doc.DocKvt != null && Doc.DocKvtStatus != null)
                            FinalDocState = Doc.DocKvtStatus.Value;
                        else if (mhdrKvt != null && int.TryParse(mhdrKvt.GetValue(MailHeader.HeaderKeys.BODY_TYPE), out var iFinalState))
                        {
                            // For multi-side documents the mapping depends on whether Position has
                            // reached the end of the route table; a null table counts as 0
                            // records. Example: with 3 route records, Position 3 with CH_READ_OK
                            // gives MEDOC_DOC_FINAL_SIGNED, while Position 1 with MEDOC_ACTION
                            // gives MEDOC_DOCKVT_FOR_SIGN.
                            if (Doc.IsMultiside)
                            {
                                // определяем по положению документа в маршруте со стороны получателя
                                if (Position >= (Doc.DocRouteTable?.Count ?? 0))
                                {
                                    if (iFinalState == (int)DocSendStt.CH_READ_OK)
                                        FinalDocState = DocSendStt.MEDOC_DOC_FINAL_SIGNED;
                                    else if (iFinalState == (int)DocSendStt.CH_IMP_OK)
                                        FinalDocState = DocSendStt.MEDOC_DOC_IMPORTED;
                                }
                                else
                                {
                                    // Sides still remain in the route, so only the action and
                                    // signed states are mapped here; read and import codes leave
                                    // the state unchanged.
                                    if (iFinalState == (int)DocSendStt.MEDOC_ACTION)
                                        FinalDocState = DocSendStt.MEDOC_DOCKVT_FOR_SIGN;
                                    else if (iFinalState == (int)DocSendStt.CH_SIGN_OK)
                                        FinalDocState = DocSendStt.MEDOC_DOCKVT_EXPORTED;
                                }
                            }
                            else
                            {
                                // для обычных документов
                                if (iFinalState == (int)DocSendStt.CH_READ_OK)
                                    FinalDocState = DocSendStt.MEDOC_DOC_FINAL_SIGNED;
                                else if (iFinalState == (int)DocSendStt.CH_IMP_OK)
                                    FinalDocState = DocSendStt.MEDOC_DOC_IMPORTED;
                                else if (iFinalState == (int)DocSendStt.CH_FPAY_OK)
                                    FinalDocState = DocSendStt.MEDOC_DOC_REJECTED;
                                else if (iFinalState == (int)DocSendStt.MEDOC_ACTION)
                                    FinalDocState = DocSendStt.MEDOC_DOCKVT_FOR_SIGN;
                                else if (iFinalState == (int)DocSendStt.CH_SIGN_OK)
                                    FinalDocState = DocSendStt.MEDOC_DOCKVT_EXPORTED;
                            }
                        }

                        // The document block is parsed into the same emsg object. This happens
                        // after the receipt import, so Doc stays the one built from the receipt
                        // and only gains extra images.
                        if (UniCryptWrapper.Buffer_GetType(uniXmlData) == USCBuffType.PUBLIC_PACK_BLOCK)
                        {
                            byte[] unpacked;
                            DocOpParser.UnpackBlock(uniXmlData, out unpacked);
                            uniXmlData = unpacked;
                        }

                        // When the document block is not an EDI message, no images are merged and
                        // no error is raised.
                        if (emsg.FromBlock(uniXmlData))
                            ImportSignImagesFromEDIMessage(emsg);

                        LoadVisualDoc();
                        // Returning here skips the plain document path, so the FinalDocState
                        // chosen from the receipt is kept.
                        return;
                    }
                }
                catch
                {
                    // Any exception in the receipt path lands here, including those from
                    // ImportSignImagesFromEDIMessage and LoadVisualDoc. Properties other than Doc,
                    // such as FinalDocState, Position, Signers and Actions, keep whatever the
                    // failed attempt assigned.
                    emsg = new EDIMessage();
                    Doc = null; // иначе Doc не будет перезаполнен и VisualDoc будет переделан под КВТ
                }
            }

            // Plain path: after the same unpacking, the data is tried as an EDI message and
            // otherwise parsed as an XML card.
            if (UniCryptWrapper.Buffer_GetType(uniXmlData) == USCBuffType.PUBLIC_PACK_BLOCK)
            {
                DocOpParser.UnpackBlock(uniXmlData, out byte[] unpacked);
                uniXmlData = unpacked;
            }

            if (emsg.FromBlock(uniXmlData))
            {
                this.ImportFromEDIMessage(emsg, mhdr, sdohdr);
            }
            else
                this.ImportFromXml(uniXmlData, mhdr, sdohdr);

            // On this path only a receipt status embedded in the document changes FinalDocState;
            // header BODY_TYPE values are not consulted.
            if (Doc.DocKvt != null && Doc.DocKvtStatus != null)
                FinalDocState = Doc.DocKvtStatus.Value;

            LoadVisualDoc();
        }

        /// <summary>
        /// Reads a whole file and imports it with no headers and no receipt, returning only Doc and
        /// dropping the other results.
        /// </summary>
        public static DocHrefDoc FromFile(string fileName)
        {
            using (var fs = File.OpenRead(fileName))
            {
                return DocHrefImport.FromStream(fs);
            }
        }

        /// <summary>
        /// Imports from the stream's current position to its end. The buffer is sized from Length
        /// minus Position, so the stream must support Length.
        /// </summary>
        public static DocHrefDoc FromStream(Stream uniXmlStream)
        {
            var imp = new DocHrefImport();
            var data = new byte[uniXmlStream.Length - uniXmlStream.Position];
            uniXmlStream.Read(data, 0, data.Length);
            imp.Import(data, null, null, null, null, null);
            return imp.Doc;
        }

        /// <summary>
        /// Imports a document block with its headers but without a receipt, and returns only the
        /// resulting Doc.
        /// </summary>
        public static DocHrefDoc FromBytes(byte[] uniXmlData, MailHeader mhdr, TTransHd? sdohdr)
        {

            var imp = new DocHrefImport();
            imp.Import(uniXmlData, mhdr, sdohdr, null, null, null);
            return imp.Doc;
        }

        /// <summary>
        /// Import doc data from UNI-XML, and store contents in XmlNode
        /// </summary>
        /// <param name="uniXmlData">XML with draft doc data</param>
        /// <param name="mhdr">Mail header</param>
        /// <param name="sdohdr">M.E.DOC file header</param>
        public void ImportFromXml(byte[] uniXmlData, MailHeader mhdr, TTransHd? sdohdr)
        {
            // Doc is cleared first, so an exception while parsing leaves Doc null rather than
            // holding the previous document.
            Doc = null;

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities referenced by
            // the incoming XML.
            xmlDoc.XmlResolver = null;
            using (var ms = new MemoryStream(uniXmlData))
            {
                xmlDoc.Load(ms);
            }

            // The card must have the path /ZVIT/ORG/CARD with FIELDS and DOCUMENT children. Each
            // missing element throws ArgumentException with its own message.
            XmlNode orgNode = xmlDoc.SelectSingleNode("/ZVIT/ORG");
            if (orgNode == null)
                throw new ArgumentException("Відсутній елемент /ZVIT/ORG");

            var cardNode = orgNode.SelectSingleNode("CARD");
            if (cardNode == null)
                throw new ArgumentException("Відсутній елемент CARD");

            var fieldsNode = cardNode.SelectSingleNode("FIELDS");
            if (fieldsNode == null)
                throw new ArgumentException("Відсутній елемент FIELDS");

            var docNode = cardNode.SelectSingleNode("DOCUMENT");
            if (docNode == null)
                throw new ArgumentException("Відсутній елемент DOCUMENT");

            // Loaders run in a fixed order, and each one writes only its own fields on doc.
            // LoadSendStt sets CanAcceptDoc, and the EDI import may later override it.
            var doc = new DocHrefDoc();

            // загрузка полей документа
            LoadDocFields(doc, fieldsNode, docNode);
            // загрузка колоники состояния отправки
            LoadSendStt(doc, cardNode);
            // загрузка подписи документа
            LoadDocSign(doc, cardNode, mhdr, sdohdr);
            // загрузка приложений
            LoadAppendixes(doc, cardNode);

            // данные импорта
            this.Doc = doc;
            // Doc and Text are assigned only after every loader has succeeded.
            this.Text = uniXmlData;
        }

        /// <summary>
        /// Импорт документа из данных, записанных в формате ЕДИ
        /// </summary>
        public void ImportFromEDIMessage(EDIMessage emsg, MailHeader mhdr, TTransHd? sdohdr)
        {
            // The message must have at least one top-level item; otherwise this throws before Doc
            // is touched.
            if (emsg.MessageRoot == null || emsg.MessageRoot.NestedItems == null || emsg.MessageRoot.NestedItems.Count == 0)
                throw new ArgumentException("Відсутній кореневий елемент");

            // root becomes the item whose nested items later supply attachments and whose headers
            // supply OUTID. docBody is the signed document block that gets unwrapped.
            EDIMessage.MsgItem root = null;
            byte[] docBody = null;

            // Items are scanned in order. The first MEDOC_XML, MEDOC_KVT or PROTO item stops the
            // scan. An ACTIONS item stops it only when it carries a receipt; otherwise scanning
            // goes on. Example: [ACTIONS holding MEDOC_XML, MEDOC_XML] ends with root and docBody
            // taken from the second item.
            foreach (EDIMessage.MsgItem it in emsg.MessageRoot.NestedItems)
            {
                if (it.Type == EDIMessage.MsgItemType.MEDOC_XML)
                {
                    root = it;
                    docBody = root.Body;
                    break;
                }

                // In a receipt container, the container body is the receipt. The document, actions
                // and proto are nested inside, and a later nested MEDOC_XML or ACTIONS document
                // replaces an earlier docBody.
                if (it.Type == EDIMessage.MsgItemType.MEDOC_KVT)
                {
                    root = it;
                    this.DocKvt = root.Body;
                    if (root.NestedItems != null)
                    {
                        foreach (var nit in root.NestedItems)
                        {
                            // A receipt found inside a nested ACTIONS item replaces the container
                            // body as DocKvt.
                            if (nit.Type == EDIMessage.MsgItemType.MEDOC_XML)
                                docBody = nit.Body;
                            else if (nit.Type == EDIMessage.MsgItemType.ACTIONS)
                            {
                                byte[] actionsDoc, actionsDocKvt;
                                this.ImportActionsNode(nit, out actionsDoc, out actionsDocKvt);
                                if (actionsDoc != null) docBody = actionsDoc;
                                if (actionsDocKvt != null) this.DocKvt = actionsDocKvt;
                            }
                            else if (nit.Type == EDIMessage.MsgItemType.PROTO)
                                this.ImportProtoNode(nit);
                        }
                    }

                    break;
                }

                // Besides returning a document and receipt, ImportActionsNode replaces
                // this.Actions with the pending actions from this item.
                if (it.Type == EDIMessage.MsgItemType.ACTIONS)
                {
                    root = it;
                    byte[] actionsDoc, actionsDocKvt;
                    this.ImportActionsNode(root, out actionsDoc, out actionsDocKvt);
                    if (actionsDoc != null) docBody = actionsDoc;
                    if (actionsDocKvt != null)
                    {
                        this.DocKvt = actionsDocKvt;
                        break;
                    }
                }

                // A top-level PROTO item sets root but has no body of its own to import. Unless an
                // earlier ACTIONS item supplied docBody, the check below throws.
                if (it.Type == EDIMessage.MsgItemType.PROTO)
                {
                    root = it;
                    this.ImportProtoNode(root);
                    break;
                }
            }

            // Both a document body and a root item are required, whichever branch found them.
            if (docBody == null || root == null)
                throw new ArgumentException("Відсутній елемент " + EDIMessage.MsgItemType.MEDOC_XML.ToString());

            // Extracts the content from the signed block. docOpInfo receives the signer
            // certificates, timestamps and OCSP results used further down.
            byte[] caDocument = DocOpParser.ParseOpBlock(docBody, false, new SignCheckParams(), -1, out OpInfo docOpInfo, false, false);
            if (caDocument == null || caDocument.Length == 0)
                throw new ArgumentException("Помилка розбору блоку " + EDIMessage.MsgItemType.MEDOC_XML.ToString());


            // ImportFromXml replaces Doc, so every Doc property below must be set after this call.
            this.ImportFromXml(caDocument, mhdr, sdohdr);
            // Signature file name comes from the R_U mail header, or else from the transport
            // header FILENAME. Signature data is the whole signed block. Both override what
            // LoadDocSign read from the XML.
            Doc.DocSignFileName = null;
            if (mhdr != null)
                Doc.DocSignFileName = mhdr.GetValue(MailHeader.HeaderKeys.R_U);
            if (String.IsNullOrEmpty(Doc.DocSignFileName) && sdohdr != null)
                Doc.DocSignFileName = sdohdr.GetValueOrDefault().FILENAME;

            Doc.DocSignData = docBody;

            // Only a receipt recognised by IsForSignKvt is attached to Doc with its text and
            // status; the property is then cleared.
            if (IsForSignKvt(this.DocKvt, out string kvtText, out DocSendStt? kvtStatus))
            {
                Doc.DocKvt = this.DocKvt;
                Doc.DocKvtText = kvtText;
                Doc.DocKvtStatus = kvtStatus;
                this.DocKvt = null;
            }

            // если перед нами вложенные элементы
            if (root.NestedItems != null)
            {
                // Attachments and images are rebuilt only when root has nested items; otherwise
                // the appendixes loaded from the XML card remain.
                var apps = new List<DocHrefDocAppendix>();
                var imgs = new List<SignImageInfo>();
                foreach (var it in root.NestedItems)
                {
                    // DOC_IMAGE items are flagged as visual; LoadVisualDoc falls back to the first
                    // such appendix when no PDF is rendered.
                    if (it.Type == EDIMessage.MsgItemType.DOC_IMAGE || it.Type == EDIMessage.MsgItemType.DOC_ATTACHMENT)
                    {
                        // вложение
                        DocHrefDocAppendix appx = new DocHrefDocAppendix();
                        if (it.HeaderItems.TryGetValue("FILENAME", out string hdrVal))
                            appx.FileName = hdrVal;
                        appx.IsDocVisual = (it.Type == EDIMessage.MsgItemType.DOC_IMAGE);
                        appx.Value = it.Body;
                        apps.Add(appx);
                    }
                    else if(it.Type == EDIMessage.MsgItemType.DOC_SIGN_IMAGE)
                    {
                        // приложение с изображением подпи
                        DocSignState ds = (DocSignState)Convert.ToInt32(it.HeaderItems["SIGNSTATE"]);
                        // SIGNSTATE, read just above, must hold an integer. The other headers are
                        // optional and stay null when absent. A blank SIDE becomes -1, which the
                        // merge in ImportSignImagesFromEDIMessage treats as matching any side.
                        it.HeaderItems.TryGetValue("DRFO", out string sdrfo);
                        it.HeaderItems.TryGetValue("SIGNERNAME", out string name);
                        it.HeaderItems.TryGetValue("SIGNERPOSNAME", out string posName);
                        it.HeaderItems.TryGetValue("SIDE", out string side);
                        imgs.Add(new SignImageInfo() {
                            Data = it.Body,
                            Drfo = sdrfo,
                            PosName = posName,
                            SignState = ds,
                            Name = name,
                            Side = (!string.IsNullOrWhiteSpace(side) ? Int32.Parse(side) : -1)
                        });
                    }
                }

                // Both lists replace any earlier values, even when they are empty.
                Doc.Appendixes = apps;
                Doc.Images = imgs;
            }

            // Основной рабочий процесс с загруженным документом
            // Создание подписантов
            var signers = new List<DocHrefSignIfo>();
            // One signer entry per certificate. Timestamps and OCSP results are matched to signers
            // by list index, so shorter lists simply leave later signers without them.
            if (docOpInfo != null && docOpInfo.Signers != null)
            {
                UAExtCertInfo cert = new UAExtCertInfo();
                for (int i = 0; i < docOpInfo.Signers.Count; i++)
                {
                    UniCryptWrapper.UCL_Cert_GetExtStructB(docOpInfo.Signers[i].Cert, ref cert);
                    // An empty dongle type is shown as "незахищений" (unprotected).
                    UniCryptWrapper.UCL_Cert_GetDongleType(docOpInfo.Signers[i].Cert, out string donType);
                    var signer = new DocHrefSignIfo()
                    {
                        Title = docOpInfo.Signers[i].Title,
                        Cert = docOpInfo.Signers[i].Cert,
                        CertInfo = cert,
                        DongleTypeName = string.IsNullOrEmpty(donType) ? "незахищений" : donType
                    };
                    // A DateTime.MinValue timestamp counts as absent. TSPStatus and TSPTime are
                    // set only when a real time exists.
                    if (docOpInfo.TimeStamps != null
                        && docOpInfo.TimeStamps.Count > i
                        && docOpInfo.TimeStamps[i] != DateTime.MinValue)
                    {
                        signer.TSPStatus = 0;
                        signer.TSPTime = docOpInfo.TimeStamps[i];
                    }
                    // The revocation time is kept only for REVOKED status; every other status
                    // stores DateTime.MinValue.
                    if (docOpInfo.OCSP != null
                        && docOpInfo.OCSP.Count > i)
                    {
                        var ocsp = docOpInfo.OCSP[i];
                        signer.OCSPStatus = ocsp.certStatus;
                        if (ocsp.certStatus == (int)UcsOCSPStatus.REVOKED)
                            signer.OCSPRevokeTime = ocsp.GetRevocationDate;
                        else
                            signer.OCSPRevokeTime = DateTime.MinValue;
                    }
                    signers.Add(signer);
                }
            }
            // Signers are replaced even when empty, so a block without signatures clears signers
            // left from an earlier import.
            this.Signers = signers;

            // загрузка шаблона
            int recvPosition;
            // recvPosition is read from mhdr alone and can differ from the Position property,
            // which Import may take from the receipt header.
            if (!int.TryParse(mhdr?.GetValue(MailHeader.HeaderKeys.FILE_POSITION), out recvPosition))
                recvPosition = 0;

            // Header values from the XML are written into the template only when
            // NaklFunction.IsEveryDoc is false for the charcode.
            RtfTmpl = LoadTemplateFromXml(caDocument, !NaklFunction.IsEveryDoc(Doc.Charcode));
            // OUTID comes from the root item's headers. Auto-edit is required only when the
            // template attribute doc_autoedition is "1" and OUTID is empty. BODY_TYPE must also be
            // missing, non-numeric or other than MEDOC_ACTION, unless the receipt status is
            // CH_READ_OK. Example: doc_autoedition "1", no OUTID, BODY_TYPE MEDOC_ACTION and no
            // receipt gives false.
            root.HeaderItems.TryGetValue("OUTID", out string OutID);

            // при автоправке должно быть поле "doc_autoedition" в RTF-шаблони
            Doc.NeedAutoEdition = RtfTmpl?.GetAttribute("doc_autoedition") == "1"
                && String.IsNullOrEmpty(OutID)
                && ( !int.TryParse(mhdr?.GetValue(MailHeader.HeaderKeys.BODY_TYPE), out var iFileState)
                    || iFileState != (int)DocSendStt.MEDOC_ACTION
                    || Doc.DocKvtStatus == DocSendStt.CH_READ_OK
                );

            // имеем ли мы право подписать документ
            int iSidesign = -1;
            // SideSign changes only when the SIDESIGN header parses. Acceptance is then decided in
            // order: a read-verified or final-signed receipt refuses; needed auto-edit refuses;
            // multi-side with recvPosition inside the route table allows; otherwise
            // SetCanAcceptBySigns decides.
            if (mhdr != null && mhdr.ContainsKey("SIDESIGN") && Int32.TryParse(mhdr["SIDESIGN"], out iSidesign))
            {
                Doc.SideSign = iSidesign;
            }
            // документ из которого не разрешен импорт НЕ может быть подписан из системы M.E. Doc
            if (Doc.DocKvtStatus != null
                && (Doc.DocKvtStatus.Value == DocSendStt.DSTT_READVERIFIED
                    || Doc.DocKvtStatus.Value == DocSendStt.MEDOC_DOC_FINAL_SIGNED))
                Doc.CanAcceptDoc = false;
            // еще проверка на автоправку
            else if(Doc.NeedAutoEdition)
                Doc.CanAcceptDoc = false;
            else if (Doc.IsMultiside && recvPosition < (Doc.DocRouteTable?.Count ?? 0))
                Doc.CanAcceptDoc = true;
            else
                SetCanAcceptBySigns(Doc, docOpInfo, sdohdr?.EDRPOU);


            // если документ должен прийти обратно отправителю на подпись партнера, то Actions будет пустой
            bool afterSignPartner = int.TryParse(mhdr?.GetValue(MailHeader.HeaderKeys.BODY_TYPE), out var iFileSt)
                && iFileSt == (int)DocSendStt.MEDOC_ACTION_FOR_SIGN_YOUR;

            // если в M.E. Doc не было действий, то создаем исходящее действие
            if (this.Actions == null || afterSignPartner)
            {
                // Создание действия отправки документа в M.E.Doc
                this.Actions = new DocHrefActions();

                // в зависимости, нужна ли подпись, действие может включать в себя режим отправки М.Е.Doc
                if (Doc.CanAcceptDoc)
                {
                    // Reply actions are rebuilt when no ACTIONS item was imported or BODY_TYPE is
                    // MEDOC_ACTION_FOR_SIGN_YOUR, but only for acceptable documents. After partner
                    // signing the target is the document's own firm. Otherwise it is the transport
                    // header receiver, falling back to the document's partner fields when those
                    // are empty.
                    string actEdrpou = String.Empty;
                    string actDept = String.Empty;

                    if (afterSignPartner)
                    {
                        actEdrpou = Doc.Edrpou;
                        actDept = Doc.Dept;
                    }
                    else
                    {
                        // Each field falls back on its own, so EDRPOU can come from the header
                        // while the department comes from the document.
                        actEdrpou = String.IsNullOrEmpty(sdohdr?.RCV_EDRPOU) ? Doc.PEdrpou : sdohdr.Value.RCV_EDRPOU;
                        actDept = String.IsNullOrEmpty(sdohdr?.RCV_DEPT) ? Doc.PDept : sdohdr.Value.RCV_DEPT;
                    }

                    // заполнить один Action
                    Func<string, string, string, Queue<int>, DocHrefActionReply> fillAction = (edrpou, dept, name, tmplQueue) =>
                    {
                        // Builds one reply action for a party. Each number in the template sign
                        // queue becomes a signer with that sign state. A null or empty queue
                        // yields a single Signer1 signer. AcceptOnly mirrors afterSignPartner.
                        var act = new DocHrefActionReply();
                        act.Edrpou = edrpou;
                        act.Dept = dept;
                        act.FirmName = name;
                        act.AcceptOnly = afterSignPartner;

                        if (tmplQueue != null && tmplQueue.Any())
                        {
                            foreach (var rtfSign in tmplQueue)
                            {
                                // тут может быть DocSignState.NtNoSign
                                var s1 = new DocHrefActionSign();
                                s1.Edrpou = edrpou;
                                s1.Dept = dept;
                                s1.FirmName = name;
                                // Queue entries are cast straight to DocSignState, so the
                                // template's numbers must match the enum values.
                                s1.SignState = (DocSignState)rtfSign;
                                act.AddSigner(s1);
                            }
                        }
                        else
                        {
                            // если нет шаблона подписантов, то он прислал в открытом виде подписать его ключем
                            var s = new DocHrefActionSign();
                            s.Edrpou = edrpou;
                            s.Dept = dept;
                            s.FirmName = name;
                            s.SignState = DocSignState.Signer1;
                            act.AddSigner(s);
                        }
                        return act;
                    };


                    // не готовим ответ на документы в формате Электроной Накладной
                    if (!Doc.IsMultiside)
                        Actions.Actions.Add(fillAction(actEdrpou, actDept, afterSignPartner ? Doc.Name : Doc.PName, RtfTmpl?.SignQueueListReciever));
                    // для многосторонних документов действие формируется при ответном подписании
                    if (Doc.IsMultiside && Doc.DocRouteTable != null)
                    {
                        // для многосторонних документов претендененты на подпись есть в списке
                        for (int i = recvPosition + 1; i < Doc.DocRouteTable.Count; i++)
                        {
                            // Single-sided documents get one action with the template's receiver
                            // queue. Multi-side documents get one action per route record after
                            // the receiver's list index, each with a default Signer1 signer.
                            // Example: 4 route records and recvPosition 1 give actions for records
                            // 2 and 3.
                            var record = Doc.DocRouteTable[i];

                            // No sign queue is passed, so fillAction adds its single default
                            // signer.
                            Actions.Actions.Add(fillAction(
                                record.Edrpou,
                                record.Dept,
                                record.Name,
                                null // многосторонние не принимают действия в таблице подписантов, но может быть ссылка на приложения
                                ));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges signature images from a document message into the existing Doc.Images, so Doc
        /// must already be set. Only the first top-level MEDOC_XML or MEDOC_KVT item is examined.
        /// </summary>
        public void ImportSignImagesFromEDIMessage(EDIMessage emsg)
        {
            if (emsg.MessageRoot == null || emsg.MessageRoot.NestedItems == null || emsg.MessageRoot.NestedItems.Count == 0)
                throw new ArgumentException("Відсутній кореневий елемент");

            // Images imported with the receipt are kept; new ones are only appended.
            if (Doc.Images == null)
                Doc.Images = new List<SignImageInfo>();

            foreach (EDIMessage.MsgItem it in emsg.MessageRoot.NestedItems)
            {
                if (it.Type == EDIMessage.MsgItemType.MEDOC_XML || it.Type == EDIMessage.MsgItemType.MEDOC_KVT)
                {
                    if (it.NestedItems != null)
                    {
                        foreach (var nit in it.NestedItems)
                        {
                            if (nit.Type == EDIMessage.MsgItemType.DOC_SIGN_IMAGE)
                            {
                                DocSignState ds = (DocSignState)Convert.ToInt32(nit.HeaderItems["SIGNSTATE"]);
                                nit.HeaderItems.TryGetValue("DRFO", out string sdrfo);
                                nit.HeaderItems.TryGetValue("SIGNERNAME", out string name);
                                nit.HeaderItems.TryGetValue("SIGNERPOSNAME", out string posName);
                                nit.HeaderItems.TryGetValue("SIDE", out string side);

                                bool bfound = false;
                                foreach (var i in this.Doc.Images)
                                {
                                    // Duplicate test: same DRFO and sign state, and sides equal or
                                    // either side unknown. Example: an existing image with Side -1
                                    // matches an incoming one with SIDE "2", so the incoming image
                                    // is skipped.
                                    if (sdrfo == i.Drfo && ds == i.SignState && (side == null || i.Side == -1 || side == i.Side.ToString()))
                                    {
                                        bfound = true;
                                        break;
                                    }
                                }

                                if (!bfound)
                                {
                                    Doc.Images.Add(new SignImageInfo()
                                    {
                                        Data = nit.Body,
                                        Drfo = sdrfo,
                                        PosName = posName,
                                        SignState = ds,
                                        Name = name,
                                        Side = (!string.IsNullOrWhiteSpace(side) ? Int32.Parse(side) : -1)
                                    });
                                }
                            }
                        }
                    }

                    // The scan stops after the first MEDOC_XML or MEDOC_KVT item, whether or not
                    // it held images.
                    break;
                }
            }
        }

        /// <summary>
        /// Produces the visual copy for every charcode outside the excluded groups. A PDF is
        /// rendered from the template when one was loaded. If there is no template or rendering
        /// returns null, the first appendix marked visual is used. For excluded charcodes VisualDoc
        /// is not assigned.
        /// </summary>
        private void LoadVisualDoc()
        {
            if (!NaklFunction.IsEveryDoc(Doc.Charcode) && !NaklFunction.IsBankDoc(Doc.Charcode) && Doc.Charcode != "NDT_MLT1" && Doc.Charcode != "NP_CRM2" && Doc.Charcode != "WinCoC" && Doc.Charcode != "2SIDEDOC")
            {
                if (RtfTmpl != null)
                {
                    DocHrefPdfCnv cnv = new DocHrefPdfCnv();

                    // The image records passed to the export are new objects, but their Data
                    // arrays are shared with Doc.Images.
                    var images = new List<SignImageInfo>();
                    if (Doc.Images != null)
                        foreach (var img in Doc.Images)
                            images.Add(new SignImageInfo() { Data = img.Data, SignState = img.SignState, Drfo = img.Drfo, Name = img.Name, PosName = img.PosName, Side = img.Side });

                    // Rendering uses FinalDocState and Position, so Import must set both before
                    // calling this method.
                    VisualDoc = cnv.ExportToPdf(Doc.Charcode,
                                                RtfTmpl,
                                                FinalDocState,
                                                Doc.Edrpou,
                                                Signers,
                                                images,
                                                true,
                                                Doc?.DocRouteTable,
                                                Position);
                }

                // The fallback runs only after a null render or a missing template, and it takes
                // the first visual appendix in list order.
                if (VisualDoc == null)
                {
                    if (Doc.Appendixes != null)
                    {
                        foreach (var app in Doc.Appendixes)
                        {
                            if (app.IsDocVisual)
                            {
                                VisualDoc = app.Value;
                                return;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Tried in order, and the first format that parses exactly wins.
        /// </summary>
        private static readonly string[] DATE_FORMATS = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "dd.MM.yyyy H:mm:ss" };

        /// <summary>
        /// Gets the RTF template from the card's TEMPLATE element (base64, LZMA-packed, code page
        /// 1251). Without that element it uses the template store, keyed by Doc.TmplId,
        /// TmplOwnerEdrpou and Charcode, so Doc must already be set. Scripts are switched off on
        /// the loaded template. With loadXmlVals, DOCUMENT rows are written into it.
        /// </summary>
        private RTFDocument LoadTemplateFromXml(byte[] xml, bool loadXmlVals = false)
        {
            if (xml == null)
                return null;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            using (var ms = new MemoryStream(xml))
            {
                xmlDoc.Load(ms);
            }

            var cardNode = xmlDoc.SelectSingleNode("//ZVIT/ORG/CARD");
            if (cardNode == null)
            {
                // Не должно быть, потому как сначала грузится XML с документом, потом шаблоном
                return null;
            }

            RTFDocument resRtfTmpl = null;

            // A present TEMPLATE element takes priority; the template store is queried only when
            // the element is absent.
            var tNode = cardNode.SelectSingleNode("TEMPLATE");
            if (tNode != null)
            {
                // Non-empty CDATA is preferred; otherwise the first child's value is used. An
                // empty result returns null without falling back to the store.
                string tmplBase64 = (tNode.FirstChild is XmlCDataSection cdataNode && !String.IsNullOrEmpty(cdataNode.Data))
                    ? cdataNode.Data
                    : tNode.FirstChild?.Value;

                if (String.IsNullOrEmpty(tmplBase64))
                    return null;

                // Invalid base64 or packed data throws out of this method and out of
                // ImportFromEDIMessage.
                byte[] tmplData = Convert.FromBase64String(tmplBase64);
                tmplData = ZipPacker.UnpackRawLZMA(tmplData);
                resRtfTmpl = RTFDocument.FromBinaryRTFString(Encoding.GetEncoding(1251).GetString(tmplData));
                resRtfTmpl.Script.isScriptAllow = false;
            }
            else
            {
                // Only the first row returned by the store is used.
                ZvitData.RTFTmplDS.RDTEMPLATEDataTable tmplTable = DMFEnvironment.GetObject<IRTFs>().GetRTFDocumentTemplate(Doc.TmplId, Doc.TmplOwnerEdrpou, Doc.Charcode, 0, 0);
                if (tmplTable != null && tmplTable.Any())
                {
                    // A row with a null RTFDOC means no template at all.
                    if (tmplTable[0].IsRTFDOCNull())
                        return null;

                    string rTmpl = Encoding.GetEncoding(1251).GetString(tmplTable[0].RTFDOC);
                    if (!String.IsNullOrEmpty(rTmpl))
                    {
                        resRtfTmpl = RTFDocument.FromBinaryRTFString(rTmpl);
                        resRtfTmpl.Script.isScriptAllow = false;
                    }
                }
            }

            // When no template was loaded, LoadNativeXmlVals receives null and does nothing.
            if (loadXmlVals)
            {
                tNode = cardNode.SelectSingleNode("DOCUMENT");
                if (tNode != null)
                    LoadNativeXmlVals(resRtfTmpl, tNode);
            }

            return resRtfTmpl;
        }

        /// <summary>
        /// Template values are cleared before the ROW elements are applied, so fields missing from
        /// the XML end up empty rather than keeping template defaults. The script's Import runs
        /// last, after all values are set.
        /// </summary>
        private void LoadNativeXmlVals(RTFDocument doc, XmlNode documentNode)
        {
            if (doc != null)
            {
                // This attribute is set before Clear and before any rows are added.
                doc.SetAttribute("doc_ban_creation_first_row", "1");
                doc.Clear();
                foreach (XmlNode n in documentNode.ChildNodes)
                {
                    if (n.NodeType == XmlNodeType.Element && n.Name == "ROW")
                        SetValueFromXmlRow(doc, n);
                }

                if (doc.Script != null)
                    doc.Script.Import();
            }
        }

        /// <summary>
        /// A ROW needs an integer LINE, an integer TAB and a non-empty NAME, otherwise it is
        /// skipped silently. The text of the first VALUE element becomes the value; a missing VALUE
        /// or empty element gives null.
        /// </summary>
        private void SetValueFromXmlRow(RTFDocument doc, XmlNode xmlRow)
        {
            int iTable, iLine;

            // LINE is checked before TAB and NAME; a failure on any of them returns at once.
            var node = xmlRow.Attributes.GetNamedItem("LINE");
            if (node == null || !Int32.TryParse(node.Value, out iLine))
                return;

            node = xmlRow.Attributes.GetNamedItem("TAB");
            if (node == null || !Int32.TryParse(node.Value, out iTable))
                return;


            node = xmlRow.Attributes.GetNamedItem("NAME");
            if (node == null || String.IsNullOrEmpty(node.Value))
                return;

            string name = node.Value;

            // Only the first VALUE child counts; later VALUE elements are ignored.
            string valStr = null;
            foreach (XmlNode n in xmlRow.ChildNodes)
            {
                if (n.NodeType == XmlNodeType.Element && n.Name == "VALUE")
                {
                    if (n.FirstChild == null)
                        break;
                    valStr = n.FirstChild.Value;
                    break;
                }
            }

            // Шапка
            if (iTable == 0)
            {
                // TAB 0 holds header properties. They are set only when the template defines a
                // property of that name.
                PropertyInfo propInfo = doc.GetPropertyInfoByName(name);
                if (propInfo != null)
                    doc.SetValue(name, ConvertValueWithSpecFormat(valStr, propInfo));
            }

            // Табличные свойства
            else
            {
                // Other TAB numbers map to the table named "TAB" plus the number, for example TAB
                // 5 to "TAB5". Unknown tables are skipped.
                IDocumentTable table = doc.GetTable("TAB" + iTable.ToString());
                if (table != null)
                {
                    PropertyInfo propInfo = table.GetPropertyByName(name);
                    // номер строки не может превышать количество строк в самом документе
                    int rowCount = xmlRow.ParentNode?.ChildNodes.Count ?? 0;
                    if (propInfo != null && iLine >= 0 && iLine <= rowCount)
                    {
                        IDocumentRow row = null;
                        // Rows are appended until the requested index exists, so a high LINE fills
                        // the gap with empty rows.
                        while ((row = table.GetRow(iLine)) == null)
                            table.NewRow();

                        row.SetValue(name, ConvertValueWithSpecFormat(valStr, propInfo));
                    }
                }
            }
        }

        /// <summary>
        /// Converts row text to a typed value according to the template property type. Empty text
        /// gives null, and any exception during conversion also gives null.
        /// </summary>
        private object ConvertValueWithSpecFormat(string value, PropertyInfo p_info)
        {
            try
            {
                if (String.IsNullOrEmpty(value))
                    return null;

                // These named properties have surrounding whitespace trimmed before conversion.
                if (p_info.Name == "CREATEDATE" || p_info.Name == "VERSION" || p_info.Name == "EDRPOU" || p_info.Name == "FIRM_EDRPOU" || p_info.Name == "PERDATE" || p_info.Name == "DOCID" || p_info.Name == "N11" || p_info.Name == "N2_11" || p_info.Name == "N2_1" || p_info.Name == "N2_13")
                {
                    value = value.Trim();
                }
                //в обычных номерах документов ТАБ5 также может присутствовать перенос строк
                if (p_info.Type == TypeProperty.Объектная || p_info.Type == TypeProperty.Double || (p_info.Type == TypeProperty.Dictionary && p_info.DicType == TypeProperty.Double))
                {
                    // Object and double values have line breaks removed as well as being trimmed,
                    // so wrapped numbers still parse.
                    value = value.Replace("\n", "").Replace("\r", "").Trim();
                }
                if (p_info.Type == TypeProperty.Double || (p_info.Type == TypeProperty.Dictionary && p_info.DicType == TypeProperty.Double))
                {
                    // Only dictionary-of-double values have commas turned into dots before
                    // parsing. Example: "12,5" becomes 12.5. Plain Double properties are parsed as
                    // given with the invariant culture.
                    if (p_info.Type == TypeProperty.Dictionary && value != null)
                        value = value.Replace(",", ".");
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                else if (p_info.Type == TypeProperty.Date ||
                        p_info.Type == TypeProperty.DateTime ||
                        p_info.Type == TypeProperty.Timestamp)
                {
                    // Text with a dot is parsed against DATE_FORMATS. If no format matches, the
                    // failed TryParseExact leaves DateTime.MinValue, and that value is returned.
                    if (value.Contains("."))
                    {
                        var field_value = DateTime.MinValue;

                        foreach (var format in DATE_FORMATS)
                        {
                            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out field_value))
                                break;
                        }

                        return field_value;
                    }
                    else
                    {
                        // Dot-free text is taken as a number and shifted by DateOLEConst before
                        // conversion as an OLE date; text equal to DateOLEConst maps to OLE day 0.
                        return DateTime.FromOADate(Convert.ToDouble(value) - DateOLEConst);
                    }
                }
                else if (p_info.Type == TypeProperty.Объектная)
                {
                    // Object properties are stored as 64-bit integers parsed with the invariant
                    // culture.
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                else
                {
                    return value;
                }
            }
            catch (InvalidCastException) { }
            catch (Exception) { }

            // Reached only after a caught exception; the property is then left without a value.
            return null;
        }

        /// <summary>
        /// Offset subtracted from numeric date text in ConvertValueWithSpecFormat before
        /// DateTime.FromOADate.
        /// </summary>
        private const double DateOLEConst = 8707;

        /// <summary>
        /// Replaces this.Actions with the actions from the item body that are not done. It returns
        /// the nested MEDOC_XML and MEDOC_KVT bodies, the last of each winning, and imports any
        /// nested PROTO.
        /// </summary>
        private void ImportActionsNode(EDIMessage.MsgItem root, out byte[] docBody, out byte[] docKvt)
        {
            docBody = null;
            docKvt = null;

            // this.Actions is replaced before the body is read, so an empty or all-done list still
            // overrides earlier actions.
            this.Actions = new DocHrefActions();
            using (var ms = new System.IO.MemoryStream(root.Body))
            {
                var actions = new DocHrefActions();
                actions.FromStream(ms);
                if (actions.Actions != null)
                {
                    foreach (var act in actions.Actions)
                    {
                        // Actions already marked done are dropped, so only pending ones stay
                        // available for a reply.
                        if (!act.Done)
                            this.Actions.Actions.Add(act);
                    }
                }
            }

            // Items of other types nested here are ignored.
            if (root.NestedItems != null)
            {
                foreach (EDIMessage.MsgItem nit in root.NestedItems)
                {
                    switch (nit.Type)
                    {
                        case EDIMessage.MsgItemType.MEDOC_XML:
                            docBody = nit.Body;
                            break;

                        case EDIMessage.MsgItemType.MEDOC_KVT:
                            docKvt = nit.Body;
                            break;

                        case EDIMessage.MsgItemType.PROTO:
                            this.ImportProtoNode(nit);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Each call replaces DocHrefProto, so with several PROTO items the last one imported wins.
        /// </summary>
        private void ImportProtoNode(EDIMessage.MsgItem root)
        {
            this.DocHrefProto = new DocHrefProto();
            using (var ms = new System.IO.MemoryStream(root.Body))
            {
                this.DocHrefProto.FromStream(ms);
            }
        }

        /// <summary>
        /// Unwraps a signed receipt and reads its reply status. "A", "R" and "REVOKED" attach the
        /// receipt (returns true). "D" sets a delivered status but returns false, so the caller
        /// does not attach it. Unknown codes or load failures return false with a null status.
        /// </summary>
        private bool IsForSignKvt(byte[] data, out string kvtText, out DocSendStt? kvtStatus)
        {
            kvtStatus = null;
            kvtText = null;
            if (data == null || data.Length == 0)
                return false;

            XmlDocument xmlDoc = new XmlDocument();

            // Unwrapping happens before the try block; only loading and reading the reply are
            // guarded.
            byte[] caDocument = DocOpParser.ParseOpBlock(data, false, new SignCheckParams(), -1, out OpInfo docOpInfo, false, false);
            try
            {
                EDILikeRpl rpl = new EDILikeRpl();
                if (!rpl.Load(caDocument)) return false;
                kvtText = rpl.RplMessage;
                // Status is trimmed and upper-cased first. Example: " r " becomes "R" and maps to
                // MEDOC_DOC_FINAL_SIGNED.
                switch (rpl.Status.Trim().ToUpper())
                {
                    case "A": kvtStatus = DocSendStt.MEDOC_DOC_IMPORTED; return true;
                    case "R": kvtStatus = DocSendStt.MEDOC_DOC_FINAL_SIGNED; return true;
                    // The status is set here, but false tells ImportFromEDIMessage to leave
                    // Doc.DocKvt unset.
                    case "D": kvtStatus = DocSendStt.MEDOC_DOCKVT_DELIVERED; return false;
                    case "REVOKED": kvtStatus = DocSendStt.MEDOC_DOC_REVOKE_INFO_SRC; return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Decides acceptance from the signatures. With no parse result, or no signers while
        /// SideSign is not 2, acceptance is refused. Otherwise every signer's EDRPOU (or DRFO when
        /// EDRPOU is empty) must match, ignoring case, the firm's EDRPOU. When SideSign is 2 it
        /// must match the partner's EDRPOU instead.
        /// </summary>
        private void SetCanAcceptBySigns(DocHrefDoc doc, OpInfo parseResult, string sndEdrpou)
        {
            if (parseResult == null
                || (doc.SideSign != 2 // не подпись стороны
                    && (parseResult.Signers == null || parseResult.Signers.Count == 0)))
            {
                doc.CanAcceptDoc = false;
                return;
            }

            if (string.IsNullOrEmpty(sndEdrpou))
            {
                sndEdrpou = doc.Edrpou;
            }

            // Starts as accepted; one mismatching signer turns it off. Example: SideSign 2 with no
            // signers leaves the loop empty, so the document stays acceptable.
            doc.CanAcceptDoc = true;
            var srcSigners = parseResult.Signers;
            foreach (var psign in srcSigners ?? Enumerable.Empty<OpSigner>())
            {
                // Example: a signer with EDRPOU "123" against a firm EDRPOU "123" matches; a
                // signer with only DRFO "456" compares that value instead and fails.
                if (String.Compare(String.IsNullOrEmpty(psign.EDRPOU) ? psign.DRFO : psign.EDRPOU,
                                   doc.SideSign != 2 ? doc.Edrpou : doc.PEdrpou,
                                   true) != 0)
                {
                    doc.CanAcceptDoc = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the template and identity fields, then the parties, number and date from the
        /// header rows. When neither template ID nor owner is given, the form code is looked up
        /// from the charcode. A non-zero form code uses the EDR_POK/N3 field layout with
        /// form-specific number and date fields; otherwise the SIDE_* layout is read together with
        /// sum, comment and route table.
        /// </summary>
        private void LoadDocFields(DocHrefDoc doc, XmlNode fieldsNode, XmlNode docNode)
        {
            var reps = DMFEnvironment.GetObject<IReps>();

            // Missing FIELDS children give null values instead of errors.
            doc.TmplId = GetTextValue(fieldsNode, "GLOBALTMPLID");
            doc.TmplOwnerEdrpou = GetTextValue(fieldsNode, "TMPLEDRPOUOWNER");

            doc.TmplName = GetTextValue(fieldsNode, "DOCNAME");
            doc.Charcode = GetTextValue(fieldsNode, "CHARCODE");
            doc.DocId = GetTextValue(fieldsNode, "DOCID");
            doc.OutId = GetTextValue(fieldsNode, "OUTID");
            doc.GrpId = GetTextValue(fieldsNode, "GRPID");

            // Если шаблон не указан, то пробуем определить его системный (до появления возможности пересылки по гуидам)
            if (string.IsNullOrEmpty(doc.TmplId) && string.IsNullOrEmpty(doc.TmplOwnerEdrpou))
            {
                // Шаблон может быть в едином регистре документов
                doc.FormCode = reps.GetFormCodeByCHARCODE(doc.Charcode);
            }

            // сгенерированное на стороннем органе если здесь есть код формы, то документ был изготовлен из правщика
            if (doc.FormCode != 0)
            {
                // для электронной накладной нет полей
                doc.PEdrpou = GetMainTextValue(docNode, "EDR_POK");
                // These party fields are read from TAB 0 rows of the DOCUMENT element.
                doc.PDept = GetMainTextValue(docNode, "DEPT_POK");
                doc.PName = GetMainTextValue(docNode, "N3");

                doc.Edrpou = GetMainTextValue(docNode, "FIRM_EDRPOU");
                doc.Dept = GetMainTextValue(docNode, "FIRM_DEPT");
                doc.Name = GetMainTextValue(docNode, "FIRM_NAME");

                doc.DocName = doc.TmplName; // для электронной накладной нет поля DOCNAME;
                doc.DocNum = GetMainTextValue(docNode, NaklFunction.GetNumFieldName(doc.FormCode));
                doc.DocDate = DateFromXml(GetMainTextValue(docNode, NaklFunction.GetDateFieldName(doc.FormCode)));
            }
            else
            {
                // Внешнее создание документа
                doc.PEdrpou = GetMainTextValue(docNode, "SIDE_EDRPOU_K");
                doc.PDept = GetMainTextValue(docNode, "SIDE_DEPT_K");
                doc.PName = GetMainTextValue(docNode, "SIDE_SHORTNAME_K");

                doc.Edrpou = GetMainTextValue(docNode, "FIRM_EDRPOU");
                doc.Dept = GetMainTextValue(docNode, "FIRM_DEPT");
                doc.Name = GetMainTextValue(docNode, "FIRM_NAME");

                // An empty DOCNAME falls back to the template name.
                doc.DocName = GetMainTextValue(docNode, "DOCNAME");
                if (String.IsNullOrEmpty(doc.DocName))
                    doc.DocName = doc.TmplName;

                doc.DocNum = GetMainTextValue(docNode, "NUM");
                doc.DocDate = DateFromXml(GetMainTextValue(docNode, "DOCDATE"));
                doc.DocEmail = GetMainTextValue(docNode, "EMAIL");
                doc.DocComment = GetMainTextValue(docNode, "COMMENT");

                doc.DocOrderNum = GetMainTextValue(docNode, "ORDER_NUM");
                decimal dSum;
                // DOCSUM is parsed with any number style and the invariant culture; invalid text
                // leaves DocSum unchanged.
                if (decimal.TryParse(GetMainTextValue(docNode, "DOCSUM"), NumberStyles.Any, CultureInfo.InvariantCulture, out dSum))
                    doc.DocSum = dSum;


                // получить таблицу внешних подписантов
                XmlNodeList nl = docNode.SelectNodes("ROW[@TAB=\"9000\"]");
                // Route table rows are ROW elements with TAB 9000. Consecutive rows sharing a LINE
                // form one record, and NAME selects its field. With no such rows the table stays
                // null.
                doc.DocRouteTable = null;
                if (nl != null && nl.Count > 0)
                {
                    List<DocHrefRouteRecord> routeTable = new List<DocHrefRouteRecord>();
                    DocHrefRouteRecord current = null;
                    int iPos = -1;
                    foreach (XmlNode dr in nl)
                    {
                        int iLine;
                        if (int.TryParse(dr.Attributes?.GetNamedItem("LINE")?.Value, out iLine))
                        {
                            // A new record starts whenever LINE differs from the previous row's.
                            // Example: LINE values 1, 1, 2, 1 give three records (1, 2, 1), sorted
                            // afterwards to 1, 1, 2.
                            if (current == null || iPos != iLine)
                            {
                                current = new DocHrefRouteRecord() { Position = iLine };
                                routeTable.Add(current);
                                iPos = iLine;
                            }

                            // NAME is compared upper-cased; unrecognised names leave the record
                            // unchanged.
                            switch (dr.Attributes?.GetNamedItem("NAME")?.Value?.ToUpper())
                            {
                                case "DOCROUTE_EDRPOU":
                                    current.Edrpou = dr.SelectSingleNode("VALUE")?.FirstChild?.Value;
                                    break;

                                case "DOCROUTE_DEPT":
                                    current.Dept = dr.SelectSingleNode("VALUE")?.FirstChild?.Value;
                                    break;

                                case "DOCROUTE_NAME":
                                    current.Name = dr.SelectSingleNode("VALUE")?.FirstChild?.Value;
                                    break;

                                case "DOCROUTE_INN":
                                    current.Inn = dr.SelectSingleNode("VALUE")?.FirstChild?.Value;
                                    break;
                            }
                        }
                    }

                    // Records are ordered by position, so list indexes follow route order for the
                    // recvPosition and Position checks.
                    routeTable.Sort((x, y) => x.Position.CompareTo(y.Position));
                    doc.DocRouteTable = routeTable;
                }


            }
        }

        /// <summary>
        /// CanAcceptDoc starts false. It becomes true only when DOCKVT/FIELDS holds a send status,
        /// given as an enum name or number, equal to one of the three listed states.
        /// </summary>
        private void LoadSendStt(DocHrefDoc doc, XmlNode cardNode)
        {
            var fieldsNode = cardNode.SelectSingleNode("DOCKVT")?.SelectSingleNode("FIELDS");
            doc.CanAcceptDoc = false;
            if (fieldsNode == null)
                return;

            // A missing or unparsable status leaves acceptance false.
            if (Enum.TryParse(GetTextValue(fieldsNode, ZDocImpItem.UNIXML_SENDSTT), out DocSendStt sndstt))
            {
                switch (sndstt)
                {
                    case DocSendStt.MEDOC_DOCKVT_FOR_SIGN:
                    case DocSendStt.CH_WRITE_FAILED:
                    case DocSendStt.MEDOC_DOCKVT_DELIVERED:
                        doc.CanAcceptDoc = true;
                        break;

                    default:
                        doc.CanAcceptDoc = false;
                        break;
                }
            }

        }

        /// <summary>
        /// Signature data comes from the base64 DOCSIGN element. The file name is chosen in order:
        /// R_U mail header, transport header FILENAME, then the FILENAME in the XML. Without
        /// DOCSIGN both values stay null. ImportFromEDIMessage overwrites both afterwards.
        /// </summary>
        private void LoadDocSign(DocHrefDoc doc, XmlNode cardNode, MailHeader mhdr, TTransHd? sdohdr)
        {
            var docSignNode = cardNode.SelectSingleNode("DOCKVT")?.SelectSingleNode("DOCSIGN");
            doc.DocSignFileName = null;
            doc.DocSignData = null;
            if (docSignNode != null)
            {
                doc.DocSignFileName = null;
                if (mhdr != null)
                    doc.DocSignFileName = mhdr.GetValue(MailHeader.HeaderKeys.R_U);
                if (String.IsNullOrEmpty(doc.DocSignFileName) && sdohdr != null)
                    doc.DocSignFileName = sdohdr.GetValueOrDefault().FILENAME;

                // The XML file name is used only when both headers give nothing.
                if (String.IsNullOrEmpty(doc.DocSignFileName))
                    doc.DocSignFileName = GetTextValue(docSignNode, ZDocImpItem.UNIXML_FILENAME);

                doc.DocSignData = GetBase64Value(docSignNode, ZDocImpItem.UNIXML_SIGNFILE);
            }
        }

        /// <summary>
        /// Builds the appendix list from DOCKVT/APPENDIXES/APPENDIX. When the APPENDIXES element is
        /// absent the list is null; when it is present but empty the list is empty.
        /// </summary>
        private void LoadAppendixes(DocHrefDoc doc, XmlNode cardNode)
        {
            // Приложения к документу
            XmlNodeList appNl = cardNode.SelectSingleNode("DOCKVT")?.SelectSingleNode("APPENDIXES")?.SelectNodes("APPENDIX");
            // A null list comes from a missing DOCKVT or APPENDIXES element.
            if (appNl == null)
            {
                doc.Appendixes = null;
            }
            else
            {
                var apxs = new List<DocHrefDocAppendix>();
                foreach (XmlNode appxNode in appNl)
                {
                    var appx = new DocHrefDocAppendix();
                    appx.FileName = appxNode.Attributes?.GetNamedItem(ZDocImpItem.UNIXML_FILENAME)?.Value;
                    // An ISPDF attribute equal to "true" in any letter case marks the appendix as
                    // the visual copy.
                    appx.IsDocVisual = (String.Compare(appxNode.Attributes?.GetNamedItem(ZDocImpItem.UNIXML_ISPDF)?.Value, "true", true) == 0);
                    // CADES content takes priority; VALUE is read only when CADES is missing or
                    // empty, and IsCades records which one was used.
                    var strVal = GetTextValue(appxNode, ZDocImpItem.UNIXML_CADES);
                    if (String.IsNullOrEmpty(strVal))
                    {
                        appx.IsCades = false;
                        strVal = GetTextValue(appxNode, ZDocImpItem.UNIXML_VALUE);
                    }
                    else
                        appx.IsCades = true;

                    // An empty value gives a null byte array; invalid base64 throws.
                    appx.Value = String.IsNullOrEmpty(strVal) ? null : Convert.FromBase64String(strVal);
                    apxs.Add(appx);
                }

                doc.Appendixes = apxs;
            }
        }

        /// <summary>
        /// Takes a leading day, month and four-digit year and ignores the rest, such as a time. The
        /// day may have one or two digits and the month two. Empty input returns null.
        /// </summary>
        private static DateTime? DateFromXml(string xmlVal)
        {
            Regex DateRegExp = new Regex("^(\\d{1,2}.\\d{2}.\\d{4}).*");
            if (String.IsNullOrEmpty(xmlVal)) return null;
            Match dateMatch = DateRegExp.Match(xmlVal);
            // When the pattern doesn't match, group 1 is empty, the exact parse below fails, and
            // null is returned.
            if (dateMatch == null || dateMatch.Groups.Count != 2) return null;
            DateTime date;
            if (DateTime.TryParseExact(dateMatch.Groups[1].Value, "d\\.MM\\.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;

            return null;
        }

        /// <summary>
        /// Returns the Value of the first child of the matched node: the text for a text child,
        /// null for an element child, and null when either node is missing.
        /// </summary>
        private static string GetTextValue(XmlNode node, string xpath)
        {
            return node.SelectSingleNode(xpath)?.FirstChild?.Value;
        }

        /// <summary>
        /// Empty or missing text gives null; invalid base64 throws.
        /// </summary>
        private static byte[] GetBase64Value(XmlNode node, string xpath)
        {
            var t = node.SelectSingleNode(xpath)?.FirstChild?.Value;
            if (!String.IsNullOrEmpty(t))
                return Convert.FromBase64String(t);

            return null;
        }

        /// <summary>
        /// Reads a header value: the first ROW with TAB 0 and the given NAME, then the text inside
        /// its VALUE.
        /// </summary>
        private static string GetMainTextValue(XmlNode docNode, string propName)
        {
            return docNode.SelectSingleNode("ROW[@TAB=\"0\"][@NAME=\"" + propName + "\"]/VALUE")?.FirstChild?.Value;
        }
    }
}
