/*
 * Builds the receipts ("href" replies) exchanged about a document between an author, a partner
 * and, in multi-sided mode, a route of further sides. MakeKvt maps a send status to a serialized
 * receipt and resolves the certificates of each exchange side. MakeCryptBlock takes that HrefKvt
 * and has MakeResponse pack the receipt, actions, signature images, appendixes, protocol and
 * signed document into one EDI block. It then returns one encryption-ready item per recipient,
 * with certificates from GetPtnCerts. PrepareDocToPublish instead turns a stored card's signing
 * data into pending actions and packs the signed file with its images and appendixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using Newtonsoft.Json;
using static ZvitData.DocJournalDS;
using static ZvitData.PersonDS;
using static ZvitData.RepDS;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.EDI;
using static ZvitData.CertDS;
using ZvitInterface.Utl;
using ZvitShared.Helpers;
using static ZvitShared.EDI.EDIMessage;
using static ZvitInterface.ObjHelper;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Has no instance fields, only a constant, so calls share no state through the instance.
    /// MakeCryptBlock depends on MakeKvt only through the HrefKvt passed to it.
    /// </summary>
    public class DocHref
    {
        public const string FAKE_RCV_EDRPOU = "********";

        /// <summary>
        /// Picks an outgoing status code and a text template from status, fills the template with
        /// String.Format and serializes an EDILikeRpl into Kvt. Two-sided templates get ten
        /// arguments: {0} Edrpou, {1} Name, {2} PEdrpou, {3} PName, {4} date, {5} time, {6}
        /// Charcode, {7} DocName, {8} number line, {9} document date. Multi-sided templates get the
        /// eight arguments from PEdrpou on, so there {0} is PEdrpou and {7} is the date. Statuses
        /// not listed throw ArgumentException, and XchangeSides is filled only when inHdr is
        /// non-null.
        /// </summary>
        public HrefKvt MakeKvt(DocHrefDoc hrefDoc, DocSendStt status, string rplMessage, MailHeader inHdr, IEnumerable<byte[]> existsPtnCerts)
        {
            String outStatus, resultText;
            switch (status)
            {
                // Own authorization gives status "A" with the accepted template, using the
                // multi-sided wording when the document has a route.
                case DocSendStt.cAuthorized:
                case DocSendStt.cAuthorizedSigned:
                case DocSendStt.cAuthorizedCryptSrv:
                    outStatus = "A";
                    resultText = hrefDoc.IsMultiside ? Resource.RTFDocRes.RTFDocAcceptedMutliSided : Resource.RTFDocRes.RTFDocAccepted;
                    break;
                // Візованно
                case DocSendStt.cAuthorizedCladr:
                // These statuses also give "A", but the word ЗАТВЕРДЖЕНИЙ in the template is
                // swapped for wording saying the counterparty signed it. The swap runs on template
                // text before formatting, so argument values are not touched.
                case DocSendStt.cAuthorizedCrypt:
                case DocSendStt.cAuthorizedKMU955:
                    outStatus = "A";
                    resultText = hrefDoc.IsMultiside ? Resource.RTFDocRes.RTFDocAcceptedMutliSided : Resource.RTFDocRes.RTFDocAccepted;
                    resultText = resultText.Replace("ЗАТВЕРДЖЕНИЙ", "ПІДПИСАНИЙ КОНТРАГЕНТОМ");
                    break;
                // A return gives "R". The template is followed by a line break, a reason heading
                // and the reason text, which is empty when rplMessage is null.
                case DocSendStt.cReturned:
                case DocSendStt.cReturnedAuthorized:
                    outStatus = "R";
                    // The return reason is appended to the template before formatting. Any braces
                    // inside rplMessage are doubled so they stay literal text.
                    resultText = (hrefDoc.IsMultiside ? Resource.RTFDocRes.RTFDocReturnedMultiSided : Resource.RTFDocRes.RTFDocReturned) + "\r\n" +
                        $"ПРИЧИНА ВІДМОВИ:\r\n{rplMessage?.Replace("{", "{{").Replace("}", "}}")}";
                    break;
                // Visa outcomes carry the reply message itself as the text, and a null message
                // becomes empty. Braces are doubled because the text still passes through
                // String.Format: "a{b}" becomes "a{{b}}" and is printed back as "a{b}", instead of
                // Format throwing on a placeholder that is not an index.
                case DocSendStt.cHrefApproved:
                    outStatus = "HrefApproved";
                    resultText = (rplMessage ?? string.Empty).Replace("{", "{{").Replace("}", "}}");
                    break;
                case DocSendStt.cHrefDenied:
                    outStatus = "HrefNotApproved";
                    resultText = (rplMessage ?? string.Empty).Replace("{", "{{").Replace("}", "}}");
                    break;
                // Ready and signed statuses send "SignHref" with no text, so RplMessage formats to
                // an empty string.
                case DocSendStt.cReady:
                case DocSendStt.cSigned:
                case DocSendStt.cSignedAuthorized:
                case DocSendStt.cSignedKeyValid:
                case DocSendStt.cSignedCryptSrv:
                    outStatus = "SignHref";
                    resultText = "";
                    break;
                // A sent document gets the accepted text only when this reply closes the exchange.
                // For two sides that means the incoming header is addressed to the partner's
                // EDRPOU and department. For several sides it means the header's route step is the
                // route's last index.
                case DocSendStt.cSended:
                    outStatus = "SendHref";
                    // && binds tighter than ||, so the department test passes when RCV_DEPT is
                    // found and equals PDept, or when the header department and PDept are both
                    // empty. The EDRPOU test must pass in either case.
                    if (!hrefDoc.IsMultiside && inHdr is not null &&
                        inHdr.TryGetValue(nameof(MailHeader.HeaderKeys.RCV_EDRPOU), out String hrefPartnerEdrpou) &&
                        hrefPartnerEdrpou == hrefDoc.PEdrpou &&
                        (inHdr.TryGetValue(nameof(MailHeader.HeaderKeys.RCV_DEPT), out string hrefPartnerDept) &&
                        hrefPartnerDept == hrefDoc.PDept || String.IsNullOrEmpty(hrefPartnerDept) && String.IsNullOrEmpty(hrefDoc.PDept)))
                    {
                        resultText = Resource.RTFDocRes.RTFDocAccepted;
                    }
                    else if (hrefDoc.IsMultiside && hrefDoc.DocRouteTable is not null &&
                        int.TryParse(inHdr.GetValue(MailHeader.HeaderKeys.CURRENT_ROUTE_STEP, "0"), out int curStep) &&
                        curStep == (hrefDoc.DocRouteTable.Count - 1))
                    {
                        // CURRENT_ROUTE_STEP is read with "0" as the default when absent. With a
                        // route of three sides, a header step of "2" equals Count - 1 and selects
                        // this text, while "1" falls through to an empty text.
                        resultText = Resource.RTFDocRes.RTFDocAcceptedMutliSided;
                    }
                    else
                    {
                        resultText = "";
                    }
                    break;
                // Statuses that MakeCryptBlock also handles, such as cAccepted, cQEAccepted and
                // cKeyExportAccepted, are not listed here and end in this exception.
                default:
                    throw new ArgumentException("Unknown status: " + status);
            }

            // The number line carries its own trailing newline so a template can place it
            // directly. Both it and the date are empty strings when DocNum or DocDate is missing,
            // and the date uses the current culture's short format.
            String hrefDesc = String.IsNullOrEmpty(hrefDoc.DocNum) ? "" : "Номер документа: " + hrefDoc.DocNum + Environment.NewLine;
            String docDate = hrefDoc.DocDate == null ? "" : $"{hrefDoc.DocDate.Value.ToShortDateString()}";

            // Worked example for two sides: the template "{1} ({0}) -> {3}" with Name "Alpha",
            // Edrpou "111" and PName "Beta" gives "Alpha (111) -> Beta". The same template on a
            // multi-sided document would read {0} as PEdrpou and {1} as PName.
            EDILikeRpl rpl = new EDILikeRpl()
            {
                Status = outStatus,
                RplMessage = hrefDoc.IsMultiside ? String.Format(resultText, hrefDoc.PEdrpou, hrefDoc.PName, DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(),
                    hrefDoc.Charcode, hrefDoc.DocName, hrefDesc, docDate) :
                    String.Format(resultText, hrefDoc.Edrpou, hrefDoc.Name, hrefDoc.PEdrpou, hrefDoc.PName, DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(),
                    hrefDoc.Charcode, hrefDoc.DocName, hrefDesc, docDate),
                FileName = hrefDoc.DocSignFileName,
                OutId = hrefDoc.OutId,
                CreateDate = DateTime.Now,
                Charcode = hrefDoc.Charcode,
                Num = hrefDoc.DocNum
            };

            // Kvt holds the serialized receipt bytes, which MakeCryptBlock later passes to
            // MakeResponse as the root item's body.
            HrefKvt result = new HrefKvt() { Kvt = rpl.ToArray() };

            // GetExchangeSides returns null only when inHdr is null, which leaves XchangeSides
            // unset. GetPtnCerts then finds no side and falls back to its update and registry
            // lookup.
            IEnumerable<HrefPartners> sides = GetExchangeSides(hrefDoc, status, inHdr);

            if (sides is not null)
            {
                result.XchangeSides = GetUpdatePartnerCerts(sides, existsPtnCerts);
            }

            return result;
        }

        /// <summary>
        /// Lists the sides whose certificates the receipt should carry. Two-sided documents give
        /// only the author, without a name. Multi-sided documents give every route entry up to and
        /// including the one after the header's step. For the three authorized statuses they also
        /// give the entry after that, so the next side to act is included.
        /// </summary>
        private IEnumerable<HrefPartners> GetExchangeSides(DocHrefDoc hrefDoc, DocSendStt status, MailHeader inHdr)
        {
            // The header step is parsed next. Only a non-numeric value gives 0. An absent key
            // yields the default "0", which parses and is incremented to 1, the same as an
            // explicit "0".
            int curStep = -1;
            List<HrefPartners> result = new List<HrefPartners>();
            if (inHdr is null)
                return null;

            //Шлях
            if (!int.TryParse(inHdr.GetValue(MailHeader.HeaderKeys.CURRENT_ROUTE_STEP, "0"), out curStep))
                curStep = 0;
            else
                curStep++;

            // Two-sided: only the author's EDRPOU and department are listed, so the partner's
            // certificates are not resolved through this list.
            if (!hrefDoc.IsMultiside)
            {
                result.Add(new HrefPartners() { Edrpou = hrefDoc.Edrpou, Dept = hrefDoc.Dept });
                return result;
            }

            if (hrefDoc.IsMultiside)
            {
                // Example: a header step of "1" makes curStep 2, so entries 0, 1 and 2 are added
                // when the route is that long. The Count bound stops earlier for shorter routes.
                for (int i = 0; i <= curStep && i < hrefDoc.DocRouteTable.Count; i++)
                {
                    result.Add(new HrefPartners()
                    {
                        Edrpou = hrefDoc.DocRouteTable[i].Edrpou,
                        Dept = hrefDoc.DocRouteTable[i].Dept,
                        Name = hrefDoc.DocRouteTable[i].Name
                    });
                }
              
                // curStep now points one past the last entry added. In the example above it
                // becomes 3, and for an authorized status on a route of five, entry 3 is added as
                // the side to act next.
                curStep++;

                if ((status == DocSendStt.cAuthorized ||
                    status == DocSendStt.cAuthorizedCryptSrv ||
                    status == DocSendStt.cAuthorizedSigned) && curStep < hrefDoc.DocRouteTable.Count)
                {
                    result.Add(new HrefPartners()
                    {
                        Edrpou = hrefDoc.DocRouteTable[curStep].Edrpou,
                        Dept = hrefDoc.DocRouteTable[curStep].Dept,
                        Name = hrefDoc.DocRouteTable[curStep].Name
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns new HrefPartners objects and only reads the input ones. The given certificates
        /// are grouped by the EDRPOU read from each one. Each partner takes its group when present,
        /// else its registry certificates, else the registry again after an update request to the
        /// certificate service. Grouping uses EDRPOU alone, so departments of one company share a
        /// group.
        /// </summary>
        public IEnumerable<HrefPartners> GetUpdatePartnerCerts(IEnumerable<HrefPartners> partners, IEnumerable<byte[]> existsPtnCerts)
        {
            List<HrefPartners> result = new List<HrefPartners>();
            ICert certIntf = DMFEnvironment.GetObject<ICert>();

            // Maps each EDRPOU, as the exact string read from a certificate, to the given
            // certificates that carry it.
            Dictionary<String, List<byte[]>> ptnCertDict = new Dictionary<String, List<byte[]>>();

            if (existsPtnCerts is not null)
            {
                // One struct is passed by ref for every certificate. A certificate whose parse
                // call returns non-zero is skipped and adds nothing to the map.
                UAExtCertInfo certData = default;
                foreach (var cert in existsPtnCerts)
                {
                    if (UniCryptWrapper.UCL_Cert_GetExtStructB(cert, ref certData) == 0)
                    {
                        if (!ptnCertDict.ContainsKey(certData.EDRPOU))
                        {
                            ptnCertDict.Add(certData.EDRPOU, new List<byte[]>() { cert });
                        }
                        else
                        {
                            ptnCertDict[certData.EDRPOU].Add(cert);
                        }
                    }
                }
            }

            foreach (HrefPartners ptn in partners)
            {
                HrefPartners item = new HrefPartners()
                {
                    Edrpou = ptn.Edrpou,
                    Dept = ptn.Dept,
                    Name = ptn.Name
                };

                if (ptnCertDict.TryGetValue(item.Edrpou, out List<byte[]> existCerts))
                {
                    item.Certs = existCerts;
                }
                else
                {
                    // Only reached when no passed-in certificate names this EDRPOU.
                    // GetPtnCertsFromDb returns null, never an empty list, when nothing is stored.
                    item.Certs = GetPtnCertsFromDb(certIntf, item.Edrpou);
                }

                // Null here means neither source had certificates. An update is requested, and
                // only if it reports cUpdReceived is the registry read once more; any other result
                // leaves Certs null.
                if (item.Certs is null)
                {
                    PartnerInfo ptnInfo = new PartnerInfo() { EDRPOU = item.Edrpou };
                    PartnerCertState state = certIntf.UpdatePartnerCert(0, 0, ptnInfo);
                    if (state == PartnerCertState.cUpdReceived)
                    {
                        item.Certs = GetPtnCertsFromDb(certIntf, item.Edrpou);
                    }
                }

                // CertState records only whether certificates ended up present. It is cUpdReceived
                // even when they came from the passed-in set or the first registry read, and
                // cCertNotFound otherwise.
                item.CertState = item.Certs == null ? PartnerCertState.cCertNotFound : PartnerCertState.cUpdReceived;

                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Reads main-appointment certificates for the EDRPOU from the registry. A row's stored
        /// CERTDATA is used when present; otherwise the bytes are fetched by the row's CODE and
        /// skipped if that returns null. Example: two rows, one with data and one whose fetch
        /// returns null, give a list of one. No rows, or rows whose fetches all return null, give
        /// null.
        /// </summary>
        private IEnumerable<byte[]> GetPtnCertsFromDb(ICert certIntf, String edrpou)
        {
            var existCert = certIntf.GetCertReestr(null, edrpou, null, true, CertAppointment.cCertMain);
            if (existCert == null || existCert.Count == 0)
            {
                return null;
            }

            List<Byte[]> existCerts = new List<Byte[]>();

            foreach (CERTIFRow cerifItem in existCert)
            {
                if (cerifItem.IsCERTDATANull())
                {
                    var certData = certIntf.GetCertData(cerifItem.CODE);
                    if (certData != null)
                    {
                        existCerts.Add(certData);
                    }
                }
                else
                {
                    existCerts.Add(cerifItem.CERTDATA);
                }
            }

            // Callers test for null rather than for an empty list, so a run where every fetch
            // returned null must also yield null.
            if (existCerts.Count == 0)
            {
                return null;
            }

            return existCerts;
        }

        /// <summary>
        /// Assembles one EDI block with the receipt as the root item (MEDOC_KVT, named by
        /// fileName). Actions and the signed document are nested in the root. Signature images,
        /// appendixes and the protocol are added as message items that point back to the root
        /// through ParentID. Every part except the receipt is omitted when its source is null or
        /// empty.
        /// </summary>
        public byte[] MakeResponse(DocHrefDoc hrefDoc, DocHrefActions leftDocActions, DocHrefActions doneDocActions, Byte[] kvtData, String fileName, DocHrefProto proto)
        {
            var kvtItem = new MsgItem(MsgItemType.MEDOC_KVT)
            {
                FileName = fileName,
                HeaderItems = new Dictionary<string, string>(),
                Body = kvtData
            };
            EDIMessage msg = new EDIMessage(kvtItem);

            // An ACTIONS item is created only if at least one of the two action sets has entries.
            // Pending actions are written first and done ones after them, so the last done action
            // stays last in the serialized list.
            if ((leftDocActions?.Actions?.Count ?? 0) > 0 || (doneDocActions?.Actions?.Count ?? 0) > 0)
            {
                DocHrefActions resultActions = new DocHrefActions();

                if ((leftDocActions?.Actions?.Count ?? 0) > 0)
                    foreach (var act in leftDocActions?.Actions)
                        resultActions.Actions.Add(act);

                // Done actions are marked done and stamped with the current time when they have no
                // date; an existing DoneDate is kept. These are the caller's objects, since a
                // foreach variable of struct type could not be changed, so the marks remain
                // visible after the call.
                if ((doneDocActions?.Actions?.Count ?? 0) > 0)
                    foreach (var act in doneDocActions?.Actions)
                    {
                        act.Done = true;
                        if (act.DoneDate == null)
                            act.DoneDate = DateTime.Now;
                        resultActions.Actions.Add(act);
                    }

                var item = new MsgItem(MsgItemType.ACTIONS);
                kvtItem.AddNested(item);

                // The nested item is attached before its body is set. The body is the combined
                // actions serialized with ToStream.
                using (MemoryStream stream = new MemoryStream())
                {
                    resultActions.ToStream(stream);
                    item.Body = stream.ToArray();
                }
            }

            // Each image with data becomes a DOC_SIGN_IMAGE item, and images without data are
            // dropped. SIGNSTATE is the numeric sign state and the optional headers are written
            // only when non-null. SIDE is written only when Side is 0 or more, so -1 leaves it
            // out.
            if (hrefDoc.Images is not null)
            {
                foreach (var sign in hrefDoc.Images)
                {
                    if (sign.Data is not null)
                    {
                        MsgItem item = new MsgItem(MsgItemType.DOC_SIGN_IMAGE);
                        item.HeaderItems = new Dictionary<string, string>();
                        item.HeaderItems.Add("SIGNSTATE", ((int)sign.SignState).ToString());
                        if (sign.Name is not null)
                            item.HeaderItems.Add("SIGNERNAME", sign.Name);
                        if (sign.Drfo is not null)
                            item.HeaderItems.Add("DRFO", sign.Drfo);
                        if (sign.PosName is not null)
                            item.HeaderItems.Add("SIGNERPOSNAME", sign.PosName);
                        if (sign.Side > -1)
                            item.HeaderItems.Add("SIDE", sign.Side.ToString());
                        item.Body = sign.Data;
                        item.ParentID = kvtItem.ID;
                        msg.AddItem(item);
                    }
                }
            }

            if (hrefDoc.Appendixes is not null)
            {
                foreach (var app in hrefDoc.Appendixes)
                {
                    // Visual appendixes become DOC_IMAGE items and all others DOC_ATTACHMENT. Both
                    // carry FILENAME, CADES as "1" or "0", and the appendix bytes as body.
                    if (app.IsDocVisual)
                    {
                        var appItem = new MsgItem(MsgItemType.DOC_IMAGE) { ParentID = kvtItem.ID };
                        appItem.HeaderItems = new System.Collections.Generic.Dictionary<string, string>();
                        appItem.HeaderItems["FILENAME"] = app.FileName;
                        appItem.HeaderItems["CADES"] = app.IsCades ? "1" : "0";
                        appItem.Body = app.Value;
                        msg.AddItem(appItem);
                    }
                    else
                    {
                        MsgItem item = new MsgItem(MsgItemType.DOC_ATTACHMENT);
                        item.HeaderItems = new System.Collections.Generic.Dictionary<string, string>();
                        item.HeaderItems["FILENAME"] = app.FileName;
                        item.HeaderItems["CADES"] = app.IsCades ? "1" : "0";
                        item.Body = app.Value;
                        item.ParentID = kvtItem.ID;
                        msg.AddItem(item);
                    }
                }
            }

            // A protocol with no operations, or with null Operations, adds no item.
            if (proto is not null)
            {
                if (proto.Operations?.Count > 0)
                {
                    var item = new MsgItem(MsgItemType.PROTO);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        proto.ToStream(stream);
                        item.Body = stream.ToArray();
                    }
                    item.ParentID = kvtItem.ID;
                    msg.AddItem(item);
                }
            }

            // The signed document travels nested inside the receipt item, whereas images and
            // appendixes are linked only through ParentID.
            if (hrefDoc.DocSignData is not null)
            {
                MsgItem item = new MsgItem(MsgItemType.MEDOC_XML);
                kvtItem.AddNested(item);
                item.Body = hrefDoc.DocSignData;
            }

            return msg.ToBlock();
        }

        /// <summary>
        /// Returns the encryption-ready replies for one processed document. It builds a header
        /// aimed back at the incoming sender and sets RESP_STATE from sendStt. It builds the block
        /// once with MakeResponse and takes the acting side from the last done action. Replies to
        /// the author, or on two-sided documents, go to one recipient, plus a possible second item
        /// for cSended. Replies within a multi-sided route go to earlier route sides and, after
        /// authorization, forward to the next side with the document container.
        /// </summary>
        public IList<DocHrefReadyForCryptDoc> MakeCryptBlock(long idUser, DocHrefDoc hrefDoc, DocHrefActions leftDocActions, DocHrefActions doneDocActions, HrefKvt kvtData, DocSendStt sendStt, MailHeader inHdr, DocHrefProto proto)
        {
            MailHeader nextHeader = new MailHeader(false, false, 1);
            int curStep = -1;
            List<DocHrefReadyForCryptDoc> result = new List<DocHrefReadyForCryptDoc>();

            // Задання адреси для розсилання ПР- объекта
            if (inHdr is not null)
            {
                // The incoming MSGID is kept and later names the receipt item inside the block.
                nextHeader.Add(MailHeader.HeaderKeys.MSGID, inHdr.GetValue(MailHeader.HeaderKeys.MSGID));
                // Sender and receiver are swapped. The incoming SND becomes both RCV and SRC, and
                // the incoming RCV, or SRC when RCV is empty, becomes SND. Example: incoming SND
                // A, empty RCV and SRC B give RCV A, SRC A and SND B.
                nextHeader.Add(MailHeader.HeaderKeys.RCV_EDRPOU, inHdr.GetValue(MailHeader.HeaderKeys.SND_EDRPOU));
                nextHeader.Add(MailHeader.HeaderKeys.SRC_EDRPOU, inHdr.GetValue(MailHeader.HeaderKeys.SND_EDRPOU));
                nextHeader.Add(MailHeader.HeaderKeys.RCV_DEPT, inHdr.GetValue(MailHeader.HeaderKeys.SND_DEPT));
                nextHeader.Add(MailHeader.HeaderKeys.SRC_DEPT, inHdr.GetValue(MailHeader.HeaderKeys.SND_DEPT));
                var rcvEdrpou = inHdr.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU);
                if (String.IsNullOrEmpty(rcvEdrpou))
                    rcvEdrpou = inHdr.GetValue(MailHeader.HeaderKeys.SRC_EDRPOU);
                nextHeader.Add(MailHeader.HeaderKeys.SND_EDRPOU, rcvEdrpou);
                var rcvDept = inHdr.GetValue(MailHeader.HeaderKeys.RCV_DEPT);
                if (String.IsNullOrEmpty(rcvDept))
                    rcvDept = inHdr.GetValue(MailHeader.HeaderKeys.SRC_DEPT);
                nextHeader.Add(MailHeader.HeaderKeys.SND_DEPT, rcvDept);
                var rcvName = inHdr.GetValue(MailHeader.HeaderKeys.SND_ORGNAME);
                if (!String.IsNullOrEmpty(rcvName))
                    nextHeader.Add(MailHeader.HeaderKeys.SND_ORGNAME, rcvName);
                
                // Same step rule as in GetExchangeSides: a missing key counts as "0" and becomes
                // 1, and a non-numeric value becomes 0. Without inHdr, curStep stays -1.
                if (!int.TryParse(inHdr.GetValue(MailHeader.HeaderKeys.CURRENT_ROUTE_STEP, "0"), out curStep))
                    curStep = 0;
                else
                    curStep++;

            }            

            // passToAuthor is cleared for the returned, authorized and sent statuses. All others,
            // including unlisted ones, keep it and go through the single-recipient path below.
            bool passToAuthor = true;
            nextHeader.HdrKvtDocType = MailHeader.KvtDocType.cKVTHref;
            switch (sendStt)
            {
                case DocSendStt.cAccepted:
                case DocSendStt.cQEAccepted:
                case DocSendStt.cKeyExportAccepted:
                    // RESP_STATE codes set in this switch: 0 accepted, 1 returned, 101 or 2
                    // authorized, 3 ready or signed, 4 approved, 5 denied, 100 sent. Unlisted
                    // statuses set none.
                    nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 0);
                    break;
                case DocSendStt.cReturned:
                case DocSendStt.cReturnedAuthorized:
                    nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 1);
                    nextHeader.Add(MailHeader.HeaderKeys.SUBJECT, Resource.ZvitSharedResource.SubjectReturned);

                    // A returned document ends the flow, so pending actions are dropped and do not
                    // go into the block.
                    passToAuthor = false;
                    leftDocActions = null;
                    break;
                case DocSendStt.cAuthorized:
                case DocSendStt.cAuthorizedSigned:
                case DocSendStt.cAuthorizedCryptSrv:
                    int prevRespState = 0;
                    // For two-signature documents, the first authorization answers with 101. A
                    // later one, whose incoming RESP_STATE is already 101, answers with 2 and the
                    // accepted subject. Example: an incoming "2" or a missing value gives 101, and
                    // an incoming "101" gives 2. Other SideSign values send 2 directly.
                    if (hrefDoc.SideSign == 2 && (!int.TryParse(inHdr.GetValue(MailHeader.HeaderKeys.RESP_STATE), out prevRespState) || prevRespState != 101))
                    {
                        nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 101);
                    }
                    else
                    {
                        nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 2);
                        nextHeader.Add(MailHeader.HeaderKeys.SUBJECT, Resource.ZvitSharedResource.SubjectAccepted);
                    }
                    passToAuthor = false;
                    break;
                case DocSendStt.cReady:
                case DocSendStt.cSigned:
                case DocSendStt.cSignedAuthorized:
                case DocSendStt.cSignedKeyValid:
                case DocSendStt.cSignedCryptSrv:
                    nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 3);
                    break;
                case DocSendStt.cHrefApproved:
                    nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 4);
                    break;
                case DocSendStt.cHrefDenied:
                    nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 5);
                    break;
                case DocSendStt.cSended:
                    nextHeader.Add(MailHeader.HeaderKeys.RESP_STATE, 100);
                    // A sent document uses a different receipt kind, cHrefSended; later branches
                    // reset it to cKVTHref for some copies.
                    nextHeader.HdrKvtDocType = MailHeader.KvtDocType.cHrefSended;
                    passToAuthor = false;
                    break;
                default:
                    break;
            }

            nextHeader.Add(MailHeader.HeaderKeys.WORK_MODE, "WIN");

            // This one block serves every reply that uses msgBlock. The forward and SOTA items
            // below build their own document containers instead.
            var msgBlock = MakeResponse(hrefDoc, leftDocActions, doneDocActions, kvtData.Kvt, nextHeader.GetValue(MailHeader.HeaderKeys.MSGID), proto);

            // The last done action identifies who acted, so doneDocActions must be non-null and
            // hold at least one action.
            var lastAct = doneDocActions.Actions.ElementAt(doneDocActions.Actions.Count - 1);

            String sndEdrpou = lastAct.Edrpou;
            String sndDept = lastAct.Dept;
            String sndName = lastAct.FirmName;

            // Single-path replies cover both replies back to the author and any reply on a
            // two-sided document. Multi-sided replies that are not passed to the author take the
            // route branch further down.
            if (passToAuthor || !hrefDoc.IsMultiside)
            {
                String rcvEdrpou, rcvDept;

                // The recipient is the last action's RcvEdrpou when set. Otherwise it is the
                // partner on a two-signature document whose header now says RESP_STATE 2 on a
                // non-author path, and else the author. The RESP_STATE test compares strings, so
                // it matches only the text "2" written above.
                if (String.IsNullOrEmpty(lastAct.RcvEdrpou))
                {
                    if (!passToAuthor && hrefDoc.SideSign == 2 && nextHeader.GetValue(MailHeader.HeaderKeys.RESP_STATE) == 2.ToString())
                    {
                        rcvEdrpou = hrefDoc.PEdrpou;
                        rcvDept = hrefDoc.PDept;
                    }
                    else
                    {
                        rcvEdrpou = hrefDoc.Edrpou;
                        rcvDept = hrefDoc.Dept;
                    }
                }
                else
                {
                    rcvEdrpou = lastAct.RcvEdrpou;
                    rcvDept = lastAct.RcvDept;
                }

                List<byte[]> rcpCerts;
                List<SpecOpWebDocContact> contacts;
                bool onlyHref;
                
                // Back to the author: certificates and contacts are fetched for the chosen
                // recipient. After a sign or approve step, the first pending action may ask to
                // notify signers by e-mail and not be automatic. In that case its addresses are
                // added as extra contacts, and the list is created when GetPtnCerts left it null.
                if (passToAuthor)
                {
                    rcpCerts = GetPtnCerts(idUser, kvtData, rcvEdrpou, rcvDept, out onlyHref, out contacts);

                    if (lastAct.Action == DocHrefActionType.Sign || lastAct.Action == DocHrefActionType.Approve)
                    {
                        DocHrefActionSignDrfoMatrix actionSign = leftDocActions.Actions?.FirstOrDefault() as DocHrefActionSignDrfoMatrix;
                        if (actionSign is not null && actionSign.SendEmail
                            && actionSign.Emails is not null
                            && actionSign.Emails.Count > 0 && !actionSign.IsAutoProcessing)
                        {
                            contacts = contacts ?? new List<SpecOpWebDocContact>();
                            contacts.AddRange(actionSign.Emails.Select(a => new SpecOpWebDocContact() { EMail = a }));
                        }
                    }
                }
                else if (lastAct.Action == DocHrefActionType.Send)
                {
                    // A send action looks up certificates for the acting side's own EDRPOU and
                    // department.
                    rcpCerts = GetPtnCerts(idUser, kvtData, lastAct.Edrpou, lastAct.Dept, out onlyHref, out contacts);
                }
                else
                {
                    // Other cases take the partner's certificates and, when the recipient is a
                    // different company, append the recipient's. onlyHref and contacts then come
                    // from the second lookup only.
                    rcpCerts = GetPtnCerts(idUser, kvtData, hrefDoc.PEdrpou, hrefDoc.PDept, out onlyHref, out contacts);

                    if (hrefDoc.PEdrpou != rcvEdrpou)
                    {
                        rcpCerts.AddRange(GetPtnCerts(idUser, kvtData, rcvEdrpou, rcvDept, out onlyHref, out contacts));
                    }
                }

                if (hrefDoc.IsMultiside)
                {
                    // Multi-sided replies reach this point only when passed to the author, and
                    // they keep the incoming step. curStep was incremented once, so curStep - 1
                    // restores it: an incoming "2" stays 2. SRC is set to the acting side.
                    nextHeader.SetValue(MailHeader.HeaderKeys.CURRENT_ROUTE_STEP, curStep - 1);
                    nextHeader.SetValue(MailHeader.HeaderKeys.SRC_EDRPOU, sndEdrpou);
                    nextHeader.SetValue(MailHeader.HeaderKeys.SRC_DEPT, sndDept);
                }

                // Копія порядного без підписів, для себе
                if (sendStt == DocSendStt.cSended)
                {
                    // Two-signature documents compare both EDRPOU and department. A send by the
                    // partner is marked 101 and a send by the author 2, while a sender matching
                    // neither keeps RESP_STATE 100.
                    if (hrefDoc.SideSign == 2)
                    {
                        if (lastAct.Edrpou == hrefDoc.PEdrpou && lastAct.Dept == hrefDoc.PDept)
                        {
                            nextHeader.SetValue(MailHeader.HeaderKeys.RESP_STATE, 101);
                        }
                        else if (lastAct.Edrpou == hrefDoc.Edrpou && lastAct.Dept == hrefDoc.Dept)
                        {
                            nextHeader.SetValue(MailHeader.HeaderKeys.RESP_STATE, 2);
                        }
                    }
                    else
                    {
                        //Відсилання копії Порядного відправнику
                        if (lastAct.Edrpou == hrefDoc.PEdrpou && lastAct.Dept == hrefDoc.PDept)
                        {
                            // Other documents: a send by the partner becomes an ordinary accepted
                            // receipt with the cKVTHref kind.
                            nextHeader.SetValue(MailHeader.HeaderKeys.RESP_STATE, 2);
                            nextHeader.HdrKvtDocType = MailHeader.KvtDocType.cKVTHref;
                        }
                        else
                        {
                            // A send by anyone else keeps the sent kind, records the sender as SRC
                            // and writes null sender fields.
                            nextHeader.Add(MailHeader.HeaderKeys.SRC_EDRPOU, lastAct.Edrpou);
                            nextHeader.Add(MailHeader.HeaderKeys.SRC_DEPT, lastAct.Dept);
                            nextHeader.Add(MailHeader.HeaderKeys.SND_EDRPOU, null);
                            nextHeader.Add(MailHeader.HeaderKeys.SND_DEPT, null);
                        }
                    }
                }

                // AnswerId is a fresh GUID as 32 uppercase hex digits plus ".RPL", so every item,
                // including the copies below, gets its own id. FinalAnsw is true for this item.
                result.Add(new DocHrefReadyForCryptDoc()
                {
                    Data = msgBlock,
                    Header = nextHeader,
                    RcpCertList = rcpCerts,
                    OnlyHref = onlyHref,
                    Contacts = contacts,
                    FileName = hrefDoc.DocSignFileName,
                    SpecOpFileName = hrefDoc.DocSignFileName,
                    RcvEDRPOU = rcvEdrpou,
                    RcvDept = rcvDept,
                    SndEdrpou = sndEdrpou,
                    SndDept = sndDept,
                    SndName = sndName,
                    AddrType = MailAddrType.cVPNDoc,
                    UseCades = true,
                    FinalAnsw = true,
                    CharCode = hrefDoc.Charcode,
                    GUID = hrefDoc.DocId,
                    DocDate = hrefDoc.DocDate,
                    DocNum = hrefDoc.DocNum,
                    DocName = hrefDoc.DocName,
                    AnswerId = Guid.NewGuid().ToString("N").ToUpper() + ".RPL",
                    SdoPrgType = "HREF"
                });

                // A sent document whose recipient is not link-only gets one more item. If SideSign
                // is 2 and the author sent it, a copy goes to the author addressed from the
                // partner. If the partner sent it, a copy goes to the partner addressed from the
                // author. Otherwise a SOTA item carries the document itself.
                if (!onlyHref && sendStt == DocSendStt.cSended)
                {
                    // result[0] is the item just added. The copy starts from it and gets a header
                    // built from the clone's, which is assigned back only in the first two
                    // branches.
                    DocHrefReadyForCryptDoc answerDoc = (DocHrefReadyForCryptDoc)result[0].Clone();
                    var nextHdr = new MailHeader(answerDoc.Header);
                    nextHdr.HdrKvtDocType = MailHeader.KvtDocType.cKVTHref;
                    if (hrefDoc.SideSign == 2 && lastAct.Edrpou == hrefDoc.Edrpou && lastAct.Dept == hrefDoc.Dept)
                    {
                        nextHdr.SetValue(MailHeader.HeaderKeys.RCV_EDRPOU, hrefDoc.Edrpou);
                        nextHdr.SetValue(MailHeader.HeaderKeys.RCV_DEPT, hrefDoc.Dept);

                        nextHdr.SetValue(MailHeader.HeaderKeys.SND_EDRPOU, hrefDoc.PEdrpou);
                        nextHdr.SetValue(MailHeader.HeaderKeys.SND_DEPT, hrefDoc.PDept);

                        nextHdr.SetValue(MailHeader.HeaderKeys.SUBJECT, Resource.ZvitSharedResource.SubjectAccepted);

                        answerDoc.Header = nextHdr;

                        answerDoc.RcvEDRPOU = lastAct.Edrpou;
                        answerDoc.RcvDept = lastAct.Dept;
                        answerDoc.SndEdrpou = hrefDoc.PEdrpou;
                        answerDoc.SndDept = hrefDoc.PDept;

                        answerDoc.SndName = hrefDoc.Name;

                        answerDoc.AnswerId = Guid.NewGuid().ToString("N").ToUpper() + ".RPL";

                        // Certificates here are looked up for PEdrpou, the side written as SND in
                        // this copy's header.
                        rcpCerts = GetPtnCerts(idUser, kvtData, hrefDoc.PEdrpou, hrefDoc.PDept, out onlyHref, out contacts);

                        answerDoc.RcpCertList = rcpCerts;
                        answerDoc.OnlyHref = onlyHref;

                        result.Add(answerDoc);
                    }
                    else if (lastAct.Edrpou == hrefDoc.PEdrpou && lastAct.Dept == hrefDoc.PDept)
                    {
                        nextHdr.SetValue(MailHeader.HeaderKeys.RCV_EDRPOU, hrefDoc.PEdrpou);
                        nextHdr.SetValue(MailHeader.HeaderKeys.RCV_DEPT, hrefDoc.PDept);

                        nextHdr.SetValue(MailHeader.HeaderKeys.SND_EDRPOU, hrefDoc.Edrpou);
                        nextHdr.SetValue(MailHeader.HeaderKeys.SND_DEPT, hrefDoc.Dept);

                        nextHdr.SetValue(MailHeader.HeaderKeys.SUBJECT, Resource.ZvitSharedResource.SubjectAccepted);

                        answerDoc.Header = nextHdr;

                        answerDoc.RcvEDRPOU = lastAct.Edrpou;
                        answerDoc.RcvDept = lastAct.Dept;
                        answerDoc.SndEdrpou = hrefDoc.Edrpou;
                        answerDoc.SndDept = hrefDoc.Dept;

                        answerDoc.SndName = hrefDoc.Name;

                        answerDoc.AnswerId = Guid.NewGuid().ToString("N").ToUpper() + ".RPL";

                        rcpCerts = GetPtnCerts(idUser, kvtData, hrefDoc.Edrpou, hrefDoc.Dept, out onlyHref, out contacts);

                        answerDoc.RcpCertList = rcpCerts;
                        answerDoc.OnlyHref = onlyHref;

                        result.Add(answerDoc);
                    }
                    else
                    {
                        // Third-side sender: the header names the first item's recipient as SND
                        // and carries a fixed subject, and certificates are fetched for that
                        // recipient. The item sends the document container rather than the receipt
                        // block.
                        nextHdr.SetValue(MailHeader.HeaderKeys.SND_EDRPOU, answerDoc.RcvEDRPOU);
                        nextHdr.SetValue(MailHeader.HeaderKeys.SND_DEPT, answerDoc.RcvDept);

                        nextHdr.SetValue(MailHeader.HeaderKeys.SUBJECT, "Відправлено документ");

                        rcpCerts = GetPtnCerts(idUser, kvtData, answerDoc.RcvEDRPOU, answerDoc.RcvDept, out onlyHref, out contacts);

                        // Створюємо EDI контейнер
                        var sotaBlock = new MsgItem(MsgItemType.MEDOC_XML);
                        sotaBlock.FileName = hrefDoc.DocSignFileName;
                        sotaBlock.HeaderItems = new Dictionary<String, String>();
                        var msg = new EDIMessage(sotaBlock);
                        sotaBlock.Body = hrefDoc.DocSignData;
                        // Вкладення додаються безпосередньо в APIL блок для доставки її отримувачу
                        msg.CreateEDIContainer(sotaBlock.ID, hrefDoc.Images,
                            hrefDoc.Appendixes?.Select(ha => new RtfAppendixe()
                            {
                                FileName = ha.FileName,
                                Data = ha.Value,
                                CadesUsed = ha.IsCades,
                                IsPDF = ha.IsDocVisual
                            }) ?? Enumerable.Empty<RtfAppendixe>());

                        // The item is neither final nor multi-sided, and its SndName is empty.
                        // answerDoc itself is not added in this branch; only its addresses are
                        // reused.
                        result.Add(new DocHrefReadyForCryptDoc()
                        {
                            Data = msg.ToBlock(),
                            Header = nextHdr,
                            RcpCertList = rcpCerts,
                            OnlyHref = onlyHref,
                            Contacts = contacts,
                            FileName = hrefDoc.DocSignFileName,
                            SpecOpFileName = hrefDoc.DocSignFileName,
                            RcvEDRPOU = answerDoc.RcvEDRPOU,
                            RcvDept = answerDoc.RcvDept,
                            SndEdrpou = answerDoc.SndEdrpou,
                            SndDept = answerDoc.SndDept,
                            SndName = string.Empty,
                            AddrType = MailAddrType.cVPNDoc,
                            UseCades = true,
                            FinalAnsw = false,
                            CharCode = hrefDoc.Charcode,
                            GUID = hrefDoc.DocId,
                            DocDate = hrefDoc.DocDate,
                            DocNum = hrefDoc.DocNum,
                            DocName = hrefDoc.DocName,
                            AnswerId = Guid.NewGuid().ToString("N").ToUpper() + ".RPL",
                            SdoPrgType = "SOTA",
                            Multisided = false
                        });
                    }
                }

                return result;
            }
            else if (hrefDoc.IsMultiside)
            {
                // Makes a reverse copy of a route item. It clones the item, addresses it to the
                // header's SRC side, takes sender and name from the header's SND fields, and looks
                // up that recipient's certificates. It is called only when the original recipient
                // is not link-only.
                Func<DocHrefReadyForCryptDoc, DocHrefReadyForCryptDoc> sended = (rd) =>
                {
                    DocHrefReadyForCryptDoc res = (DocHrefReadyForCryptDoc)rd.Clone();
                    res.RcvEDRPOU = res.Header.GetValue(MailHeader.HeaderKeys.SRC_EDRPOU);
                    res.RcvDept = res.Header.GetValue(MailHeader.HeaderKeys.SRC_DEPT);
                    res.SndEdrpou = res.Header.GetValue(MailHeader.HeaderKeys.SND_EDRPOU);
                    res.SndDept = res.Header.GetValue(MailHeader.HeaderKeys.SND_DEPT);
                    res.SndName = res.Header.GetValue(MailHeader.HeaderKeys.SND_NAME);
                    res.Header.HdrKvtDocType = MailHeader.KvtDocType.cKVTHref;
                    res.AnswerId = Guid.NewGuid().ToString("N").ToUpper() + ".RPL";
                    List<byte[]> rcpCerts = GetPtnCerts(idUser, kvtData, res.RcvEDRPOU, res.RcvDept, out bool onlyHref, out List<SpecOpWebDocContact> contacts);
                    res.RcpCertList = rcpCerts;
                    res.OnlyHref = onlyHref;
                    res.Contacts = contacts;

                    return res;
                };

                // The route step is written to the shared header. After a send it stays at the
                // incoming value (curStep - 1); after other actions it advances by one. Example:
                // an incoming "1" gives 1 after a send and 2 after a sign.
                nextHeader.Add(MailHeader.HeaderKeys.CURRENT_ROUTE_STEP, lastAct.Action == DocHrefActionType.Send ? curStep - 1 : curStep);

                // Every route entry before curStep gets a copy of the block. After a send, the
                // entry equal to the sender is skipped while curStep is inside the route, and it
                // sets the shared step to curStep for every later copy. Example: route A, B, C,
                // incoming "1", B sends. curStep is 2, A gets a copy with step 1, then B sets the
                // step to 2 and is skipped.
                for (int i = 0; i < curStep && i < hrefDoc.DocRouteTable.Count; i++)
                {
                    bool shouldPass = true;
                    if (lastAct.Action == DocHrefActionType.Send && hrefDoc.DocRouteTable[i].Edrpou == sndEdrpou && hrefDoc.DocRouteTable[i].Dept == sndDept)
                    {
                        nextHeader.SetValue(MailHeader.HeaderKeys.CURRENT_ROUTE_STEP, curStep);
                        if (curStep < hrefDoc.DocRouteTable.Count)
                            shouldPass = false;
                    }

                    if (shouldPass)
                    {
                        // Each entry gets its own header copy naming that entry as SND. SRC falls
                        // back to the acting side only when the shared header has none, and
                        // SRC_DEPT only when the acting department is non-empty.
                        var nextHdr = new MailHeader(nextHeader);
                        nextHdr.Add(MailHeader.HeaderKeys.SND_EDRPOU, hrefDoc.DocRouteTable[i].Edrpou);
                        nextHdr.Add(MailHeader.HeaderKeys.SND_DEPT, hrefDoc.DocRouteTable[i].Dept);

                        if (String.IsNullOrEmpty(nextHdr.GetValue(MailHeader.HeaderKeys.SRC_EDRPOU, null)))
                            nextHdr.Add(MailHeader.HeaderKeys.SRC_EDRPOU, sndEdrpou);

                        if (!String.IsNullOrEmpty(sndDept) && String.IsNullOrEmpty(nextHdr.GetValue(MailHeader.HeaderKeys.SRC_DEPT, null)))
                            nextHdr.Add(MailHeader.HeaderKeys.SRC_DEPT, sndDept);

                        nextHdr.HdrKvtDocType = MailHeader.KvtDocType.cKVTHref;

                        List<byte[]> rcpCerts;
                        List<SpecOpWebDocContact> contacts;
                        bool onlyHref;
                        
                        rcpCerts = GetPtnCerts(idUser, kvtData, hrefDoc.DocRouteTable[i].Edrpou, hrefDoc.DocRouteTable[i].Dept, out onlyHref, out contacts);

                        DocHrefReadyForCryptDoc rd = new DocHrefReadyForCryptDoc()
                        {
                            Data = msgBlock,
                            Header = nextHdr,
                            RcpCertList = rcpCerts,
                            OnlyHref = onlyHref,
                            Contacts = contacts,
                            FileName = hrefDoc.DocSignFileName,
                            SpecOpFileName = hrefDoc.DocSignFileName,
                            RcvEDRPOU = hrefDoc.DocRouteTable[i].Edrpou,
                            RcvDept = hrefDoc.DocRouteTable[i].Dept,
                            SndEdrpou = sndEdrpou,
                            SndDept = sndDept,
                            SndName = sndName,
                            AddrType = MailAddrType.cVPNDoc,
                            UseCades = true,
                            FinalAnsw = true,
                            CharCode = hrefDoc.Charcode,
                            GUID = hrefDoc.DocId,
                            DocDate = hrefDoc.DocDate,
                            DocNum = hrefDoc.DocNum,
                            DocName = hrefDoc.DocName,
                            AnswerId = Guid.NewGuid().ToString("N").ToUpper() + ".RPL",
                            SdoPrgType = "HREF",
                            Multisided = true
                        };

                        // After a sign or approve, a reverse copy from the sended lambda is added
                        // before the item, unless the recipient is link-only.
                        if (!onlyHref && lastAct.Action != DocHrefActionType.Send)
                        {
                            result.Add(sended(rd));
                        }

                        result.Add(rd);
                    }
                }

                // After a non-send action, curStep moves to the next route side. Example: an
                // incoming "1" made curStep 2 and now 3. DocRouteTable[3] is then forwarded to
                // when the route has at least four entries and the status is an authorization.
                if (lastAct.Action != DocHrefActionType.Send)
                    curStep++;

                if ((sendStt == DocSendStt.cAuthorized ||
                    sendStt == DocSendStt.cAuthorizedCryptSrv ||
                    sendStt == DocSendStt.cAuthorizedSigned) && curStep < hrefDoc.DocRouteTable.Count)
                {
                    // The forward item names the next side as SND, marks RESP_STATE 100 and sets
                    // the step to curStep - 1. It carries a fresh document container instead of
                    // msgBlock and sets PassForward.
                    var nextHdr = new MailHeader(nextHeader);
                    nextHdr.Add(MailHeader.HeaderKeys.SND_EDRPOU, hrefDoc.DocRouteTable[curStep].Edrpou);
                    nextHdr.Add(MailHeader.HeaderKeys.SND_DEPT, hrefDoc.DocRouteTable[curStep].Dept);

                    if (String.IsNullOrEmpty(nextHdr.GetValue(MailHeader.HeaderKeys.SRC_EDRPOU, null)))
                        nextHdr.Add(MailHeader.HeaderKeys.SRC_EDRPOU, sndEdrpou);

                    if (!String.IsNullOrEmpty(sndDept) && String.IsNullOrEmpty(nextHdr.GetValue(MailHeader.HeaderKeys.SRC_DEPT, null)))
                        nextHdr.Add(MailHeader.HeaderKeys.SRC_DEPT, sndDept);

                    nextHdr.Add(MailHeader.HeaderKeys.RESP_STATE, 100);
                    nextHdr.SetValue(MailHeader.HeaderKeys.CURRENT_ROUTE_STEP, curStep - 1);
                    nextHdr.HdrKvtDocType = MailHeader.KvtDocType.cKVTHref;
                    // Створюємо EDI контейнер
                    var sotaBlock = new MsgItem(MsgItemType.MEDOC_XML);
                    sotaBlock.FileName = hrefDoc.DocSignFileName;
                    sotaBlock.HeaderItems = new Dictionary<String, String>();
                    var msg = new EDIMessage(sotaBlock);
                    sotaBlock.Body = hrefDoc.DocSignData;
                    // Вкладення додаються безпосередньо в APIL блок для доставки її отримувачу
                    msg.CreateEDIContainer(sotaBlock.ID, hrefDoc.Images, hrefDoc.Appendixes?.Select(ha => new RtfAppendixe()
                    {
                        FileName = ha.FileName,
                        Data = ha.Value,
                        CadesUsed = ha.IsCades,
                        IsPDF = ha.IsDocVisual
                    }) ?? Enumerable.Empty<RtfAppendixe>());

                    List<byte[]> rcpCerts;
                    List<SpecOpWebDocContact> contacts;
                    bool onlyHref;
                    
                    rcpCerts = GetPtnCerts(idUser, kvtData, hrefDoc.DocRouteTable[curStep].Edrpou, hrefDoc.DocRouteTable[curStep].Dept, out onlyHref, out contacts);

                    DocHrefReadyForCryptDoc rd = new DocHrefReadyForCryptDoc()
                    {
                        Data = msg.ToBlock(),
                        Header = nextHdr,
                        RcpCertList = rcpCerts,
                        OnlyHref = onlyHref,
                        Contacts = contacts,
                        FileName = hrefDoc.DocSignFileName,
                        SpecOpFileName = hrefDoc.DocSignFileName,
                        RcvEDRPOU = hrefDoc.DocRouteTable[curStep].Edrpou,
                        RcvDept = hrefDoc.DocRouteTable[curStep].Dept,
                        SndEdrpou = sndEdrpou,
                        SndDept = sndDept,
                        SndName = sndName,
                        AddrType = MailAddrType.cVPNDoc,
                        UseCades = true,
                        FinalAnsw = true,
                        CharCode = hrefDoc.Charcode,
                        GUID = hrefDoc.DocId,
                        DocDate = hrefDoc.DocDate,
                        DocNum = hrefDoc.DocNum,
                        DocName = hrefDoc.DocName,
                        AnswerId = Guid.NewGuid().ToString("N").ToUpper() + ".RPL",
                        SdoPrgType = "HREF",
                        PassForward = true,
                        Multisided = true
                    };

                    if (!onlyHref)
                    {
                        result.Add(sended((DocHrefReadyForCryptDoc)rd.Clone()));
                    }

                    result.Add(rd);

                }
                return result;
            }

            return result;
        }

        /// <summary>
        /// Collects the certificates that a reply for one side is encrypted to. These are the
        /// service's own encryption certificates, a certificate downloaded for the EDRPOU when one
        /// suitable for exchange is found, and the side's known certificates. A side marked SendUrl
        /// stops there with onlyHref set, and a side with certificates adds them and stops.
        /// Otherwise a partner update runs and the registry is read. kvtData must be non-null.
        /// </summary>
        private List<byte[]> GetPtnCerts(long idUser, HrefKvt kvtData, string edrpou, string dept, out bool onlyHref, out List<SpecOpWebDocContact> contacts)
        {
            var result = new List<byte[]>();
            var encCerts = DMFEnvironment.GetObject<IWebSupport>().GetSotaEncryptCert(0);

            HrefPartners currentPtn = null;

            onlyHref = false;
            contacts = null;

            // A side matches when its EDRPOU is equal and the departments are equal or both empty;
            // the first match wins.
            if (kvtData.XchangeSides is not null)
            {
                foreach (var ptn in kvtData.XchangeSides)
                {
                    if (ptn.Edrpou == edrpou)
                    {
                        if (ptn.Dept == dept || string.IsNullOrEmpty(ptn.Dept) && String.IsNullOrEmpty(dept))
                        {
                            currentPtn = ptn;
                            break;
                        }
                    }
                }
            }

            // The service's encryption certificates come first; rows without CERTDATA are skipped.
            if (encCerts is not null)
            {
                foreach (CERTIFRow cert in encCerts.Rows)
                    if (!cert.IsCERTDATANull())
                        result.Add(cert.CERTDATA);
            }

            // Сертифікат відправника
            if (DMFEnvironment.GetObject<ICert>().LoadCertFromInternet(idUser, edrpou, out List<byte[]> sndPtnCert, false) == LoadCertResult.cOk
                && sndPtnCert != null && CertUtils.GetCertForExchange(sndPtnCert, edrpou, out string issuerCN, out string serialNum, out byte[] validCert))
            {
                // The downloaded certificate is added only when the download returns cOk and
                // GetCertForExchange picks one for this EDRPOU. Otherwise nothing is added and the
                // lookup continues.
                result.Add(validCert);
            }

            if (currentPtn is not null)
            {
                // Link-only sides return without the side's stored certificates. Contacts then
                // hold one entry with the side's e-mail and phone.
                if (currentPtn.SendUrl)
                {
                    onlyHref = true;
                    contacts = new List<SpecOpWebDocContact>()
                {
                    new SpecOpWebDocContact(){ EMail = currentPtn.EMail, Phone = currentPtn.Phone }
                };
                    return result;
                }
                else if (currentPtn.Certs is not null)
                {
                    result.AddRange(currentPtn.Certs);
                    return result;
                }
            }

            // Reached when the side is unknown or has no certificates. A protocol-mode partner
            // update runs for this EDRPOU and department, with PtnUpdateCtx as its context, before
            // the registry is read.
            new RefBookUpdaterAutoProc(new PtnUpdateCtx()) { ProtocolMode = true, PartnersInfo = new List<PartnerInfo>() { new PartnerInfo() { EDRPOU = edrpou, Dept = dept } } }.Update();

            // Two registry reads are merged: one for chain-valid and one for added main
            // certificates, both filtered by department. Rows without CERTDATA are skipped, the
            // result may end with only the earlier certificates, and onlyHref stays false.
            var certs = ZvitInterface.ObjHelper.GetCert.GetCertReestr(edrpou, edrpou, new List<DocSignState> { DocSignState.cCertChainValid }, true, CertAppointment.cCertMain, false, true, dept);
            certs.Merge(ZvitInterface.ObjHelper.GetCert.GetCertReestr(null, edrpou, new List<DocSignState> { DocSignState.cCertWasAdded }, true, CertAppointment.cCertMain, false, true, dept));

            if (certs.Count > 0)
            {
                foreach (var cert in certs.Rows)
                    if (!((CERTIFRow)cert).IsCERTDATANull())
                        result.Add(((CERTIFRow)cert).CERTDATA);
            }

            return result;
        }

        /// <summary>
        /// Turns the signing table into one action per sign-queue record. A record needing a
        /// resolution becomes an approve action already set to cResolutionMade; any other record
        /// becomes a sign action with its own state. Every action carries the context's firm, the
        /// record's signer codes and their contacts. An empty signer list throws
        /// DocHrefSignSettingsException, and a list with no queue records gives null.
        /// </summary>
        private ICollection<DocHrefActionSignDrfoMatrix> GetHrefSignMatrixActions(Ctx ctx, DOCSIGNDataTable signTable, RTFDocRoute route, bool forResponse, bool isAutoProcessing = false)
        {
            List<DocHrefActionSignDrfoMatrix> result = new List<DocHrefActionSignDrfoMatrix>();

            // Костыль для того, щоб не було видимих елементів (ну тільки задля цього передаємо потрібний предек)
            // (ZFormPartSubSys)(-1) - для несуществующего SubSys
            Signer signer = new Signer(ctx, (ZFormPartSubSys)(-1));

            // Runs in background mode with the cache bypassed; for responses the signer queue is
            // forced.
            signer.IsBackground = true;
            signer.ForResponse = forResponse;
            signer.IgnoreCache = true; //Обхід кешу із збереженими регламентами підписання

            if (forResponse) //При візуванні або при вимаганні візування
                signer.ForceUseSignerQueue = true;

            // The right signer side is used for cRouteExtRight and the left side for every other
            // route.
            List<Signer.SignInfoItem> sigsItems = signer.MakeSignList(signTable, null, SubSystems.cZov, route == RTFDocRoute.cRouteExtRight ? RTFDocumentSignersSide.cRight : RTFDocumentSignersSide.cLeft);

            if (sigsItems is not null && sigsItems.Count > 0)
            {
                int index = 0;
                foreach (var sigsItem in sigsItems)
                {
                    if (sigsItem.SignQueue is not null)
                    {
                        foreach (var record in sigsItem.SignQueue)
                        {
                            DocHrefActionSignDrfoMatrix signDrfo = null;

                            if (record.SignState == DocSignState.cResolutionNeeded)
                            {
                                signDrfo = new DocHrefActionApprove() { SignState = DocSignState.cResolutionMade };
                            }
                            else
                            {
                                signDrfo = new DocHrefActionSign() { SignState = record.SignState };
                            }

                            if (signDrfo is not null)
                            {
                                signDrfo.Edrpou = ctx.FirmEDRPOU;
                                signDrfo.Dept = ctx.FirmDept;
                                signDrfo.FirmName = ctx.FirmName;
                                signDrfo.Drfo = record.Signers;
                                // Each signer code looks up its name and phone through
                                // GetPersonContacts. E-mail addresses are looked up again, one
                                // call per code, only when the record asks for e-mail.
                                signDrfo.ExtendedSignersInformation = record.Signers?.Select(drfo =>
                                {
                                    var conacts = DocHref.GetPersonContacts(ctx.FirmEDRPOU, drfo);
                                    var phone = conacts.Item3;
                                    return new HrefSignerInfo()
                                    {
                                        Drfo = drfo,
                                        Name = conacts.Item1,
                                        Phone = phone
                                    };
                                }).ToList();

                                signDrfo.IsAutoProcessing = isAutoProcessing;
                                if (record.SendEmail)
                                {
                                    signDrfo.SendEmail = record.SendEmail;

                                    signDrfo.Emails = record.Signers?.Select(drfo =>
                                    {
                                        return DocHref.GetPersonContacts(ctx.FirmEDRPOU, drfo).Item2;
                                    }).ToList();
                                }

                                // index is shared across all items, so SignNum increases through
                                // the whole list. Example: two items with two and one records give
                                // 0, 1, 2.
                                signDrfo.SignNum = index++;
                                result.Add(signDrfo);
                            }
                        }
                    }
                }
            }
            else
            {
                throw new DocHrefSignSettingsException();
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Returns the name, e-mail and phone for a signer code within an organization, each an
        /// empty string when not found. An empty code returns all three empty without lookups. The
        /// sign matrix supplies name and e-mail. Only when that e-mail is empty is the person
        /// record read, and its non-blank name, e-mail and phone then overwrite. So a matrix row
        /// with an e-mail leaves the phone empty.
        /// </summary>
        public static (String name, String email, String phone) GetPersonContacts(String edrpou, String drfo)
        {
            var result = (string.Empty, string.Empty, string.Empty);

            if (string.IsNullOrEmpty(drfo))
                return result;

            long orgCode = GetOrg.GetOrgCode(edrpou);

            var personInfo = GetPersons.GetPersonsSignDrfoMatrix(orgCode, drfo);
            if (personInfo.Rows.Count > 0)
            {
                // Only the first matrix row is read, and its values are trimmed.
                result.Item1 = personInfo.Rows[0]["SIGNERNAME"]?.ToString().Trim();
                result.Item2 = personInfo.Rows[0]["EMAIL"]?.ToString().Trim();
            }
            
            if (string.IsNullOrEmpty(result.Item2))
            {
                var pc = GetPersons.GetPersonByINNAndIDORG(orgCode, drfo);
                if (pc != null && pc.Count > 0)
                {
                    PHYSPERSONSRow ph = (PHYSPERSONSRow)pc.Rows[0];
                    if (!ph.IsNAMENull() && !string.IsNullOrWhiteSpace(ph.NAME))
                    {
                        result.Item1 = ph.NAME;
                    }

                    if (!ph.IsEMAILNull() && !string.IsNullOrWhiteSpace(ph.EMAIL))
                    {
                        result.Item2 = ph.EMAIL;
                    }

                    if (!ph.IsNUMTELNull() && !string.IsNullOrWhiteSpace(ph.NUMTEL))
                    {
                        result.Item3 = ph.NUMTEL;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Packs the sender's own card for publishing. The root ACTIONS item holds the remaining
        /// sign actions, plus a send action for IsOnlySign statuses, and the signed file is nested
        /// in it. An approval protocol is added when operations exist, and CreateEDIContainer
        /// attaches images and appendixes. The signing data must end with at least one row, because
        /// its first row supplies SIGNNUM, SIGNFILE and FILENAME.
        /// </summary>
        public byte[] PrepareDocToPublish(long userId, long cardCode, DocSendStt sendStt, long firmCode, String firmEdrpou, String ptnEdrpou, String ptnDept, out String fileName, out DocHrefActions actions, bool isAutoProcessing = false)
        {
            CtxDetached ctx = new CtxDetached(firmCode, userId, false, false, false);

            var reps = DMFEnvironment.GetObject<IReps>();

            var signBlock = new MsgItem(MsgItemType.ACTIONS);
            var msg = new EDIMessage(signBlock);
            actions = new DocHrefActions();

            // Only cQEAccepted and cAuthorizedCladr use the right route; every other status uses
            // cRouteExtFin.
            RTFDocRoute docRoute = sendStt == DocSendStt.cQEAccepted ||
                sendStt == DocSendStt.cAuthorizedCladr ? RTFDocRoute.cRouteExtRight : RTFDocRoute.cRouteExtFin;

            var signDt = reps.GetDocumentSigningData(cardCode, null);

            if (docRoute == RTFDocRoute.cRouteExtRight)
            {

                if (signDt == null || signDt.Count == 0)
                {
                    // On the right route, when the card has no signing data, the incoming
                    // document's signatures are used instead. AcceptChanges marks their rows as
                    // unchanged.
                    signDt = Signer.GetIncomingDocSign(cardCode, null);
                    signDt.AcceptChanges();
                }
            }


            if (signDt == null || signDt.Count == 0)
            {
                // As a last resort the document is opened without blocking and registered for
                // signing. It is closed in finally, even when registration throws, and then the
                // signing data is read again.
                var doc = reps.OpenDocumentWithoutBlocking(cardCode, true);
                try
                {
                    RtfDocManagerShared.SetDocumentsToSigningReestr(firmCode, doc, false, false, false);
                }
                finally
                {
                    reps.CloseDocument(cardCode);
                }

                signDt = reps.GetDocumentSigningData(cardCode, null);
            }

            // On the right route this branch runs for both of its statuses. Actions are built in
            // response mode, and each gets the own firm as receiver.
            if (docRoute == RTFDocRoute.cRouteExtRight && (sendStt == DocSendStt.cAuthRefresh ||
                sendStt == DocSendStt.cAuthorizedCladr ||
                sendStt == DocSendStt.cQEAccepted ||
                sendStt == DocSendStt.cAuthorizing ||
                sendStt == DocSendStt.cReady ||
                sendStt == DocSendStt.cSigned ||
                sendStt == DocSendStt.cSignedCryptSrv ||
                sendStt == DocSendStt.cSignedAuthorized ||
                sendStt == DocSendStt.cHrefApproving ||
                sendStt == DocSendStt.cHrefApproved ||
                sendStt == DocSendStt.cHrefDenied))
            {
                var sigActions = GetHrefSignMatrixActions(ctx, signDt, docRoute, true);

                if (sigActions is not null)
                {
                    int skipped = 0;
                    foreach (var hrefAct in sigActions)
                    {
                        // The first SIGNNUM actions are skipped. Example: SIGNNUM 2 with four
                        // actions keeps the last two, and SIGNNUM 0 keeps all of them.
                        if (skipped >= signDt[0].SIGNNUM)
                        {
                            hrefAct.RcvEdrpou = ctx.FirmEDRPOU;
                            hrefAct.RcvDept = ctx.FirmDept;
                            actions.Actions.Add(hrefAct);
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                }
            }
            else if (docRoute == RTFDocRoute.cRouteExtFin && (sendStt == DocSendStt.cAuthorizedCrypt ||
                sendStt == DocSendStt.cAuthRefresh ||
                sendStt == DocSendStt.cAuthorizedCladr ||
                sendStt == DocSendStt.cAuthorizing ||
                sendStt == DocSendStt.cReady ||
                sendStt == DocSendStt.cSigned ||
                sendStt == DocSendStt.cSignedCryptSrv ||
                sendStt == DocSendStt.cSignedAuthorized ||
                sendStt == DocSendStt.cHrefApproving ||
                sendStt == DocSendStt.cHrefApproved ||
                sendStt == DocSendStt.cHrefDenied))
            {
                // On cRouteExtFin, actions are built in non-response mode with isAutoProcessing
                // passed through, and no receiver is assigned here.
                var sigActions = GetHrefSignMatrixActions(ctx, signDt, docRoute, false, isAutoProcessing);

                if (sigActions is not null)
                {
                    int skipped = 0;
                    foreach (var hrefAct in sigActions)
                    {
                        if (skipped >= signDt[0].SIGNNUM)
                        {
                            actions.Actions.Add(hrefAct);
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                }
            }

            // For statuses where IsOnlySign holds, a send action from the own firm to the given
            // partner closes the list, after any sign actions.
            if (IsOnlySign(sendStt))
            {
                var action = new DocHrefActionSend();
                action.Edrpou = ctx.FirmEDRPOU;
                action.Dept = ctx.FirmDept;
                action.FirmName = ctx.FirmName;
                action.RcvEdrpou = ptnEdrpou;
                action.RcvDept = ptnDept;
                actions.Actions.Add(action);
            }

            // The actions are serialized once the list is complete, so later changes to the
            // returned actions do not reach the block.
            using (MemoryStream stream = new MemoryStream())
            {
                actions.ToStream(stream);
                signBlock.Body = stream.ToArray();
            }

            var docBlock = new MsgItem(MsgItemType.MEDOC_XML);
            signBlock.AddNested(docBlock);
            // The stored signed file from the first signing row is nested under the actions item.
            docBlock.Body = signDt[0].SIGNFILE;

            var images = SignHelper.CollectDocImages(cardCode, GetRTFs.GetCurrentPosition(cardCode));
            var appendixes = SignHelper.GetAppendixesDataByDoc(cardCode);

            // The approval protocol is added only for IsOnlySign statuses, and only when approval
            // operations exist for the file.
            if (IsOnlySign(sendStt)
                && GetRTFs.TryGetApproveOps(signDt[0].FILENAME, firmCode, out CARDJOURNALOPERDataTable operations))
            {
                var proto = CreateApproveProto(operations);
                var item = new MsgItem(MsgItemType.PROTO);
                using (MemoryStream stream = new MemoryStream())
                {
                    proto.ToStream(stream);
                    item.Body = stream.ToArray();
                }
                item.ParentID = signBlock.ID;
                msg.AddItem(item);
            }

            //Додавання контейнерів
            msg.CreateEDIContainer(signBlock.ID, images, appendixes);

            fileName = signDt[0].FILENAME;

            return msg.ToBlock();
        }

        /// <summary>
        /// Returns true for every status except the two returned and three authorized ones. All
        /// other statuses, listed or not, share the default branch and stay true.
        /// </summary>
        public static bool IsOnlySign(DocSendStt sendStt)
        {
            bool result = true;
            switch (sendStt)
            {
                case DocSendStt.cReturned:
                case DocSendStt.cReturnedAuthorized:
                    result = false;
                    break;
                case DocSendStt.cAuthorized:
                case DocSendStt.cAuthorizedSigned:
                case DocSendStt.cAuthorizedCryptSrv:
                    result = false;
                    break;
                case DocSendStt.cReady:
                case DocSendStt.cSigned:
                case DocSendStt.cSignedCryptSrv:
                case DocSendStt.cSignedKeyValid:
                case DocSendStt.cSignedAuthorized:
                case DocSendStt.cAuthRefresh:
                case DocSendStt.cAuthorizedCrypt:
                case DocSendStt.cAuthorizedCladr:
                case DocSendStt.cSended:
                case DocSendStt.cKeyForceKmu:
                case DocSendStt.cEncrationKmu:
                case DocSendStt.cDecryptKmu:
                case DocSendStt.cKeyExportAccepted:
                case DocSendStt.cKeyExportPartial:
                case DocSendStt.cQEAccepted:
                case DocSendStt.cHrefApproving:
                default:
                    break;
            }

            return result;
        }


        /// <summary>
        /// Процедура утворення протоколу з візуваннь для передачі по каналах вперед
        /// </summary>
        /// <param name="operations">Операції візування</param>
        /// <returns>Протокол</returns>
        private DocHrefProto CreateApproveProto(CARDJOURNALOPERDataTable operations)
        {
            var result = new DocHrefProto();
            // только на этапе послания вперед, поэтому можно не разделять по автору
            for (int i = 0; i < operations.Count; i++)
            {
                CARDJOURNALOPERRow row = operations[i];
                // Missing dates become DateTime.MinValue, and other dates are converted to UTC. A
                // missing type takes the fixed fallback code. The title is DATAFILE decoded as
                // code page 1251.
                var op = new DocHrefProtoOp()
                {
                    OperDate = row.IsOPERDATENull() ? DateTime.MinValue : row.OPERDATE.ToUniversalTime(),
                    OperType = (DocSendStt)(row.IsOPERTYPENull() ? 0x7fff : row.OPERTYPE),
                    Notes = row.IsNOTESNull() ? string.Empty : row.NOTES,
                    Title = row.IsDATAFILENull() ? string.Empty : Encoding.GetEncoding(1251).GetString(row.DATAFILE)
                };

                // In the Cladr program subtype, approved and denied titles get a fixed prefix,
                // added only once. Example: an approved title "ok" becomes "Документ завізовано:
                // ok", and a title already starting with the prefix is left as is.
                if (GetGlobalConfig.PrgSubType == GlobalCfgPrgSubType.cCladr)
                {
                    switch (op.OperType)
                    {
                        case DocSendStt.cHrefApproved:
                            {
                                op.Title = op.Title.StartsWith("Документ завізовано:") ? op.Title : "Документ завізовано: " + op.Title;
                                break;
                            }
                        case DocSendStt.cHrefDenied:
                            {
                                op.Title = op.Title.StartsWith("Візування відхилено:") ? op.Title : "Візування відхилено: " + op.Title;
                                break;
                            }
                    }
                }
                result.Operations.Add(op);
            }

            return result;
        }
        #region Принудительное обновление сертификатов через хреф
        /// <summary>
        /// Minimal CtxBase passed to the partner update in GetPtnCerts. FirmEDRPOU, an empty
        /// FirmDept, FirmCode and IdUser of -1, and CanAlterEDK and EDKChecksEnabled of false
        /// return fixed values and ignore writes. ChildOrgCodes is an ordinary list property. Every
        /// other member throws NotSupportedException on get and set, so code that reaches them
        /// through this context fails.
        /// </summary>
        private class PtnUpdateCtx : CtxBase
        {
            /// <summary>
            /// The only member that keeps what is written to it: a normal auto-property starting as
            /// an empty list.
            /// </summary>
            public override List<long> ChildOrgCodes
            {
                get;
                set;
            } = new List<long>();

            /// <summary>
            /// Fixed value; the setter discards writes, so assignments leave it unchanged.
            /// </summary>
            public override string FirmEDRPOU
            {
                get
                {
                    return "00000000";
                }

                set
                {
                }
            }

            public override string FirmDept
            {
                get
                {
                    return String.Empty;
                }

                set
                {
                }
            }

            /// <summary>
            /// Throws on read and write, unlike the identity members above, so the firm name cannot
            /// be used from this context.
            /// </summary>
            public override string FirmName
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Always -1, and writes are ignored.
            /// </summary>
            public override long FirmCode
            {
                get
                {
                    return -1;
                }

                set
                {
                }
            }

            public override List<long> BundledOrgCodes
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool CanAlterEDK
            {
                get
                {
                    return false;
                }

                set
                {
                }
            }

            public override bool IsFirmJur
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool IsNet
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override string UserLogin
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Always -1 like FirmCode, and assignments are ignored.
            /// </summary>
            public override long IdUser
            {
                get
                {
                    return -1;
                }

                set
                {
                }
            }

            public override bool RcvRepsFromChild
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool SendRepsToMain
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool SendKvtToMain
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override string CurDeptPdr
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override string CurDeptPdrName
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override string MainOrgXchgCert
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override SignCheckParams SignCheckParams
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool DemoMode
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override string DirINN
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override string BuhINN
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override Guid BlockUserID
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool InZvit
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool UseOCSP_TSP
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool UseGovTSP
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool DelayedRefreshing
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool InRcvMail
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool InAutoRcvMail
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool NeedStopAutoRcvMail
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override PdfExportStatus PdfExportState
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool NeedStopRcvMail
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Fixed false with writes ignored, like CanAlterEDK.
            /// </summary>
            public override bool EDKChecksEnabled
            {
                get
                {
                    return false;
                }

                set
                {
                }
            }

            public override bool OrgHistoryDataReceived
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool StartRcvMail
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool PrintDocRek
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool UseShortCurrency
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool PrintSignImages
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool PrintStampImages
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override long MainOrg
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool ProcPtaxMessages
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool FillSignerInfo
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool ShowSignersInQR
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public override bool PrintNamePartner
            {
                get
                {
                    throw new NotSupportedException();
                }

                set
                {
                    throw new NotSupportedException();
                }
            }
        }
        #endregion
    }
}
