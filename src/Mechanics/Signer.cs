/*
 * Runs the step-by-step electronic signing of rows in a document signing table, where each row's
 * sign queue is an ordered list of signer steps. MakeSignList looks up a queue for every row
 * through PrepareSignQueue, narrows it with CheckSignInfoByChecker, and groups rows that share a
 * queue, subsystem, RTF flag and current step into SignInfoItem groups. MakeAllSignsCryptStarted
 * then loops: it picks the next unfinished group, finds a key with FindSkForSign, and either
 * records a visa through SaveResponse or signs every matching group through SignBySk, which
 * advances SIGNNUM on each row. Queues are cached per subsystem in _DocSignQueues for the life of
 * the instance. SignReplies and SignRepliesAndDocs build temporary rows for reply objects, run the
 * same loop, and copy sign numbers, states and bodies back into the replies.
 */
using DMF.Config;
using DMF.Document;
using DMF.Report.Document;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using static ZvitData.CertDS;
using static ZvitData.PersonDS;
using static ZvitData.RepDS;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.ExeCryptor;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitInterface.Utl;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Properties;
using ZvitShared.Resource;

namespace ZvitShared.Mechanics {
    public class Signer {
        /// <summary>
        /// Value -1 means no subsystem is fixed, so PrepareSignQueue works out a subsystem for each
        /// row from its card; PrepareSignQueue can also set this field once when it finds an empty
        /// queue, and later rows then follow the fixed-subsystem branch.
        /// </summary>
        private ZFormPartSubSys _SubSys = (ZFormPartSubSys)(-1);
        private Ctx _Ctx;
        private List<DoneSignInfo> _DoneSignList;
        /// <summary>
        /// Cache of sign queues keyed by subsystem. The arrays stored here are the same objects
        /// that groups hold, so assigning to a step's Signers in SignBySk or SetKvtParamsForSign is
        /// seen by every later group that gets the same array.
        /// </summary>
        private Dictionary<ZFormPartSubSys, SignInfo[]> _DocSignQueues = new Dictionary<ZFormPartSubSys, SignInfo[]>();
        /// <summary>
        /// Message buffer passed in by the caller; crypto helpers append to it, and whenever it is
        /// non-empty its text is copied into SendProto as a failed item.
        /// </summary>
        private StringBuilder _SignProtoBuilder;
        /// <summary>
        /// Requests CAdES signing even when the form part is not Fns.
        /// </summary>
        private bool _UseCades;
        private SignerChecker _SignerChecker;
        /// <summary>
        /// Set only by SignReplies; when set, attachments are neither gathered in SignBySkDoc nor
        /// signed in SignBySk.
        /// </summary>
        private bool _SignReplies;

        /// <summary>
        /// Collects the messages of a run (missing keys, licence warnings, sign-set errors) so the
        /// caller can show them.
        /// </summary>
        public SendProto SendProto { get; set; }

        /// <summary>
        /// Passed to GetDocSignInfoQueue as "use the signer queue" together with !_ForResponse, so
        /// a response run still reads the configured queue when this is set.
        /// </summary>
        public bool ForceUseSignerQueue { get; set; }

        /// <summary>
        /// When set, the key cache is skipped only for groups with arbitrary signing; for other
        /// groups the cache is still read.
        /// </summary>
        public bool IgnoreCache { get; set; }

        /// <summary>
        /// Reset to a new list at the start of every MakeAllSignsCryptStarted call and stays null
        /// until the first call.
        /// </summary>
        public List<DoneSignInfo> DoneSignList
        {
            get { return _DoneSignList; }
        }

        /// <summary>
        /// When set, DocSignHelper gets false for saving the status, and RefreshImages returns
        /// without refreshing anything.
        /// </summary>
        private bool _CannotSaveStatus;
        private bool _IsBackground;
        /// <summary>
        /// Switches the signing loop to unattended rules: visas are accepted automatically, a
        /// send-email step ends the loop, the sign-set prompt is suppressed, and no message boxes
        /// are shown.
        /// </summary>
        public bool IsBackground
        {
            get { return _IsBackground; }
            set { _IsBackground = value; }
        }

        /// <summary>
        /// Set for reply signing; it skips the licence check and the sign image saving in SignBySk
        /// and is passed on to MakeSignWithTSP and RtfDocImages.
        /// </summary>
        private bool _ForResponse;
        public bool ForResponse
        {
            get { return _ForResponse; }
            set { _ForResponse = value; }
        }

        /// <summary>
        /// When set, a cached sessional key is dropped unless its serial was already used earlier
        /// in the same run, so the user is asked once and the key is then reused.
        /// </summary>
        public bool QuerySignKeysAgain { get; set; }

        /// <summary>
        /// Passed to the key cache lookup together with the step's state and signers.
        /// </summary>
        public Guid? CryptTrans { get; set; }

        /// <summary>
        /// The loop stops before a non-visa step while needPassOperContext is true; that flag
        /// starts true and is only ever set to true, so the loop stops at the first non-visa step
        /// it reaches.
        /// </summary>
        public bool StopAfterApprove { get; set; }

        #region конструкторы

        public Signer(Ctx context) {
            _Ctx = context;
            SendProto = new SendProto();
        }

        public Signer(Ctx context, SignerChecker signerChecker) {
            _Ctx = context;
            _SignerChecker = signerChecker;
            SendProto = new SendProto();
        }

        public Signer(Ctx context, SignerChecker signerChecker, StringBuilder signProto) {
            _Ctx = context;
            _SignerChecker = signerChecker;
            _SignProtoBuilder = signProto;
            SendProto = new SendProto();
        }

        /// <summary>
        /// Fixes the subsystem, so every row gets that subsystem's queue whatever its card; the
        /// constructors without a subsystem leave the -1 sentinel.
        /// </summary>
        public Signer(Ctx context, ZFormPartSubSys subSys) {
            _Ctx = context;
            _SubSys = subSys;
            SendProto = new SendProto();
        }

        /// <summary>
        /// Chains to the subsystem constructor and then sets the message buffer, the CAdES flag and
        /// the checker.
        /// </summary>
        public Signer(Ctx context, ZFormPartSubSys subSys, StringBuilder signProto, bool useCades, SignerChecker signerChecker)
            : this(context, subSys) {
            _SignProtoBuilder = signProto;
            _UseCades = useCades;
            _SignerChecker = signerChecker;
        }

        /// <summary>
        /// Passes a null checker up the chain, then records whether status saving is disabled.
        /// </summary>
        public Signer(Ctx context, ZFormPartSubSys subSys, StringBuilder signProto, bool useCades, bool cannotSaveStatus)
            : this(context, subSys, signProto, useCades, null) {
            _CannotSaveStatus = cannotSaveStatus;
        }

        public Signer(Ctx context, ZFormPartSubSys subSys, StringBuilder signProto, bool useCades, bool cannotSaveStatus,
            SignerChecker signerChecker)
            : this(context, subSys, signProto, useCades, signerChecker) {
            _CannotSaveStatus = cannotSaveStatus;
        }

        public Signer(Ctx context, ZFormPartSubSys subSys, StringBuilder signProto)
            : this(context, subSys, signProto, false, null) {
        }

        public Signer(Ctx context, ZFormPartSubSys subSys, StringBuilder signProto, SignerChecker signerChecker)
            : this(context, subSys, signProto) {
            _SignerChecker = signerChecker;
        }

        #endregion

        /// <summary>
        /// Builds one temporary signing row per reply, signs them all as the sender side, and
        /// writes the resulting sign number, send state and signed body back into the matching
        /// replies.
        /// </summary>
        public bool SignReplies(IEnumerable<UncompletedReply> replies, SubSystems subSys) {
            _ForResponse = true;
            _SignReplies = true;
            var signData = new DOCSIGNDataTable();
            // Each temporary row gets a distinct non-positive CODE: the first reply gets -1, the
            // second -2, and so on. Because CODE <= 0, SignBySk updates these rows only in memory
            // through UpdateDocSignRow and does not save them to the registry.
            var code = -1;
            foreach (var reply in replies) {
                var processDocOptionsBase64 = 0;

                // The OCSP/TSP requirement comes from the card's RTF template: its inline DATA is
                // LZMA-unpacked, decoded with code page 1251, and the attribute doc_tspocsp equal
                // to "1" sets the row's TSPOCSP to 1. Templates without inline DATA leave the flag
                // at 0.
                var cardData = ObjHelper.GetRTFs.GetRTFTemplate(reply.CardCode);
                if (cardData != null && cardData.Count > 0 && !cardData[0].IsDATANull()) {
                    var rtfDocData = ZipPacker.UnpackRawLZMA(cardData[0].DATA);
                    var resultRtfDocument = RTFDocument.FromBinaryRTFString(Encoding.GetEncoding(1251).GetString(rtfDocData));
                    if (resultRtfDocument.Attributes.ContainsKey("doc_tspocsp") && resultRtfDocument.Attributes["doc_tspocsp"] == "1") processDocOptionsBase64 = 1;
                }

                // The reply's body goes in as the sign file, so signing starts from that buffer
                // instead of loading a blob from the registry; the reply's current SignNum sets
                // the starting step.
                signData.AddDOCSIGNRow(code--, reply.CardCode, (decimal)reply.SendStt, reply.FileName, reply.Body, 0, null, reply.SignNum,
                    (int)reply.FileType, processDocOptionsBase64, null);
            }

            // Signing is run as the sender side; the result is false when the loop was cut short
            // by a missing key, a refused visa, a background email step or a crypto error.
            var result = MakeAllSigns(signData, subSys, RTFDocumentSignersSide.Sender);

            //Подготовка результатов
            foreach (DOCSIGNRow docSign in signData) {
                // Rows are matched back to replies by card code; only the first reply with that
                // card code receives a row's values.
                foreach (var reply in replies) {
                    if (reply.CardCode == docSign.CARDCODE) {
                        reply.SignNum = docSign.SIGNNUM;
                        reply.SendStt = (DocSendStt)docSign.STATE;
                        reply.Body = docSign.SIGNFILE;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the signing registry rows for a card. When the registry has none, it registers
        /// the latest form or incoming document from the card's journal and sets TSPOCSP on the new
        /// rows when the RTF template asks for it.
        /// </summary>
        public static DOCSIGNDataTable GetIncomingDocSign(long cardCode, string fileName) {
            var repsObj = ObjHelper.GetReps;
            var docSignTable = repsObj.GetDocumentSigningData(cardCode, null);
            if (docSignTable == null || docSignTable.Count == 0) {
                var journalDt = repsObj.GetCardJournalWithoutDataLite(cardCode);
                // DataTable.Select filter that keeps only journal entries of the form-document and
                // incoming-document operation types.
                var filterExpression = $"OPERTYPE = {(int)DocJournalOperTypes.FormDocument} or OPERTYPE = {(int)DocJournalOperTypes.IncomingDocument}";
                var filteredParts = journalDt.Select(filterExpression).OrderBy(x => Convert.ToDateTime(x["OPERDATE"])).ToList();
                // The fallback file name comes from the first journal row overall, not from the
                // filtered entries.
                if (string.IsNullOrEmpty(fileName) && journalDt.Count > 0)
                    fileName = journalDt[0].FILENAME;
                if (filteredParts.Count > 0) {
                    // The sort by OPERDATE is ascending, so Last() is the newest matching entry;
                    // its body is what gets registered.
                    var body = repsObj.GetCardJournalData(Convert.ToInt64(filteredParts.Last()["CODE"]));

                    byte[] data;
                    // When the body starts with a mail header, ParseBlock returns true with the
                    // inner payload, and only that payload is registered; otherwise the body is
                    // used as it is.
                    if (new MailHeader().ParseBlock(body, out data)) {
                        body = data;
                    }

                    // The journal body is written into the signing registry, and the returned
                    // table holds the new rows.
                    docSignTable = repsObj.SetDocumentToSigningReestr(cardCode, body, fileName, false);

                    var rtfCardData = ObjHelper.GetRTFs.GetRTFTemplate(cardCode);
                    if (rtfCardData != null && rtfCardData.Count > 0) {
                        byte[] rtfDocData = null;
                        // Inline template DATA is LZMA-packed and is unpacked here; when DATA is
                        // empty but a GUID exists, the blob is fetched with SelectRTFBlob and used
                        // without unpacking.
                        if (rtfCardData[0].IsDATANull() && !rtfCardData[0].IsGUIDNull()) {
                            rtfDocData = ObjHelper.GetRTFTmpl.SelectRTFBlob(rtfCardData[0].GUID);
                        } else if (!rtfCardData[0].IsDATANull()) {
                            rtfDocData = ZipPacker.UnpackRawLZMA(rtfCardData[0].DATA);
                        }

                        if (rtfDocData != null) {
                            var resultRtfDocument = RTFDocument.FromBinaryRTFString(Encoding.GetEncoding(1251).GetString(rtfDocData));
                            if (resultRtfDocument.Attributes.ContainsKey("doc_tspocsp") && resultRtfDocument.Attributes["doc_tspocsp"] == "1") {
                                foreach (var row in docSignTable)
                                    row.TSPOCSP = 1;
                                // The rows are saved back so the TSPOCSP flag is stored with the
                                // registry entry, not just in memory. When the journal has no
                                // matching entry, the table from the first lookup is returned
                                // unchanged.
                                repsObj.SaveDocSignRow(docSignTable);
                            }
                        }
                    }
                }
            }

            return docSignTable;
        }

        /// <summary>
        /// Checks each reply's document, then signs the reply rows together with the incoming
        /// documents' own registry rows on the recipient side. Replies that reach a step needing a
        /// link sent by email are put back into the uncompleted list and removed from replies.
        /// </summary>
        public bool SignRepliesAndDocs(List<UncompletedReply> replies, SubSystems subSys, out bool needSendHerf) {
            // Set on the instance, so every later queue lookup by this Signer also reads the
            // signer queue.
            ForceUseSignerQueue = true;
            var signData = new DOCSIGNDataTable();
            var repsObj = ObjHelper.GetReps;
            // A new checker replaces any checker given to a constructor; its partner flag is set
            // again for each reply below.
            _SignerChecker = new SignerChecker(_Ctx.FirmCode, _Ctx.FirmEDRPOU) { CheckSignerForPartner = true };
            foreach (var reply in replies) {
                var processDocOptionsBase64 = 0;

                var cardData = ObjHelper.GetRTFs.GetRTFTemplate(reply.CardCode);
                if (cardData != null && cardData.Count > 0 && !cardData[0].IsDATANull()) {
                    var rtfDocData = ZipPacker.UnpackRawLZMA(cardData[0].DATA);
                    var resultRtfDocument = RTFDocument.FromBinaryRTFString(Encoding.GetEncoding(1251).GetString(rtfDocData));
                    if (resultRtfDocument.Attributes.ContainsKey("doc_tspocsp") && resultRtfDocument.Attributes["doc_tspocsp"] == "1") processDocOptionsBase64 = 1;
                }

                // The document is closed in finally, so it is also closed when a failed check
                // skips the reply with continue.
                try {
                    ZDocumentImplData document = ObjHelper.GetReps.OpenDocument(reply.CardCode, false);
                    VisualDocument docImplData = document.GetDocumentInstance();
                    if (processDocOptionsBase64 == 0 && docImplData.Attributes.ContainsKey("doc_tspocsp") &&
                        docImplData.Attributes["doc_tspocsp"] == "1") processDocOptionsBase64 = 1;

                    // The document's firm code is its EDRPOU value joined with its department
                    // value; it is compared with the context's own pair after trimming.
                    string EDRPOU = (string)docImplData.GetValue("FIRM_EDRPOU") + (string)docImplData.GetValue("FIRM_DEPT");
                    // Documents of the firm itself skip the partner signer check. The flag is set
                    // again for each reply in this call.
                    _SignerChecker.CheckSignerForPartner = (_Ctx.FirmEDRPOU + _Ctx.FirmDept).Trim() != EDRPOU.Trim();

                    // On a failed signer check the first entry of the document's error list
                    // becomes the reply's error text, and the reply gets no signing row.
                    if (!SignerChecker.CheckRTFSignerName(_SignerChecker, document, _Ctx.IdUser)) {
                        reply.HasReplyError = true;
                        reply.ErrorText = document.ErrorInfo[0].errorMessage;
                        continue;
                    }

                    // Only user-routed RTF templates are checked for the auto-edition attribute; a
                    // reply that has it is marked as failed and skipped.
                    if (document.FTmpl is ZRTFTemplateImplData zRtfTemplateImplData &&
                        zRtfTemplateImplData.Route == RTFDocRoute.User &&
                        RTFDocMailFilterHelper.HasAutoEditionAttribute(document, reply)) {
                        reply.HasReplyError = true;
                        reply.ErrorText = DocResource.HasAutoEdition;
                        continue;
                    }
                } finally {
                    ObjHelper.GetReps.CloseDocument(reply.CardCode);
                }

                // The temporary row carries CODE = -CardCode and CARDCODE = 0. For card 512 that
                // is CODE -512: PrepareSignQueue takes the absolute value to find the card, and
                // the result loop below finds the reply again through CardCode == -CODE.
                signData.AddDOCSIGNRow(-reply.CardCode, 0, (decimal)reply.SendStt, reply.FileName, reply.Body, 0, null,
                    reply.SignNum, (int)reply.FileType, processDocOptionsBase64, null);
                // Only the first registry row of the incoming document is added, and it keeps its
                // positive CARDCODE, so SignBySk saves its signatures to the registry directly.
                var docSignTables = GetIncomingDocSign(reply.CardCode, reply.FileName);
                if (docSignTables.Count > 0)
                    signData.ImportRow(docSignTables[0]);
            }

            // The recipient side is passed down, and needSendHerf reports whether a background run
            // stopped at a step that sends a link by email.
            var result = MakeAllSigns(signData, subSys, out needSendHerf, RTFDocumentSignersSide.Recipient);
            //Подготовка результатов
            foreach (DOCSIGNRow docSignRow in signData) {
                // HREFWASSEND is set by MakeAllSignsCryptStarted when a send-email step was not
                // handled; the matching reply goes back to the uncompleted list with its new sign
                // number and state and leaves the list the caller works on.
                if (!docSignRow.IsHREFWASSENDNull()) {
                    var currentReply = replies.FirstOrDefault(r => r.CardCode == docSignRow.CARDCODE);
                    if (currentReply != null) {
                        currentReply.SignNum = docSignRow.SIGNNUM;
                        currentReply.SendStt = (DocSendStt)docSignRow.STATE;
                        ObjHelper.GetRTFs.AddUncompletedReply(currentReply);
                        replies.Remove(currentReply);
                    }
                } else {
                    foreach (var reply in replies) {
                        // Temporary reply rows are recognised by CARDCODE 0 and a CODE equal to
                        // the negated card code; they bring back the signed body as well.
                        if ((decimal)reply.CardCode == -docSignRow.CODE && docSignRow.CARDCODE == 0) {
                            reply.SignNum = docSignRow.SIGNNUM;
                            reply.SendStt = (DocSendStt)docSignRow.STATE;
                            reply.Body = docSignRow.SIGNFILE;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Every MakeAllSigns overload passes no appendices to MakeAllSignsCryptStarted; this one
        /// leaves the automatic-processing check off and returns whether a link must be sent.
        /// </summary>
        public bool MakeAllSigns(IEnumerable docSignTable, SubSystems subSys, out bool needSendHerf,
            RTFDocumentSignersSide side = RTFDocumentSignersSide.Sender) {
            return MakeAllSigns(docSignTable, subSys, side, false, out needSendHerf);
        }

        public bool MakeAllSigns(IEnumerable docSignTable, SubSystems subSys, RTFDocumentSignersSide side = RTFDocumentSignersSide.Sender) {
            return MakeAllSigns(docSignTable, subSys, side, false, out _);
        }

        public bool MakeAllSigns(IEnumerable docSignTable, SubSystems subSys, RTFDocumentSignersSide side, bool checkAutoprocSigns, out bool needSendHref) {
            return MakeAllSignsCryptStarted(docSignTable, null, subSys, side, checkAutoprocSigns, out needSendHref);
        }

        public bool MakeAllSigns(IEnumerable docSignTable, SubSystems subSys, RTFDocumentSignersSide side, bool checkAutoprocSigns) {
            return MakeAllSignsCryptStarted(docSignTable, null, subSys, side, checkAutoprocSigns, out _);
        }

        /// <summary>
        /// Gives each row its queue, filters the queue by the checker, and groups the rows into
        /// SignInfoItem entries. A single row without a queue makes the whole call return null, and
        /// MakeAllSignsCryptStarted then signs nothing.
        /// </summary>
        public List<SignInfoItem> MakeSignList(IEnumerable docSignTable, IEnumerable<IEnumerable<RtfAppendixe>> appendixies,
            SubSystems subSys, RTFDocumentSignersSide side) {
            var signsList = new SignInfoItems();
            var appendixIndex = 0;
            foreach (DOCSIGNRow signRow in docSignTable) {
                // PrepareSignQueue may show a prompt and open the sign settings in interactive
                // runs; a cancelled prompt returns null here.
                var signQueue = PrepareSignQueue(signRow, out var part1SubSys, out var isRTFDoc, out var arbitrarySigning, side);
                if (signQueue == null || signQueue.Length == 0)
                    return null;

                signQueue = CheckSignInfoByChecker(signQueue, signRow, _SignerChecker);
                if (signQueue == null || signQueue.Length == 0)
                    return null;

                IEnumerable<RtfAppendixe> appendixe = null;
                // Appendix sets are matched to rows by position: the n-th set belongs to the n-th
                // row. A null collection compares as false, so every row then gets no appendices.
                if (appendixies?.Count() > appendixIndex) {
                    appendixe = appendixies.ElementAt(appendixIndex);
                }

                signsList.AddItem(signQueue, part1SubSys, isRTFDoc, signRow, appendixe, _SignerChecker, arbitrarySigning);
                appendixIndex++;
            }

            // Groups with fewer steps left come first. A queue of 3 at SIGNNUM 1 has 2 left and
            // sorts before a queue of 3 at SIGNNUM 0 with 3 left.
            signsList.SortByQueue();
            return signsList;
        }

        /// <summary> 
        /// Проверка подписанта по подписанитам переданным в подписчик
        /// </summary>
        private SignInfo[] CheckSignInfoByChecker(SignInfo[] signQueue, DOCSIGNRow row, SignerChecker signerChecker) {
            // Only unsigned rows (SIGNNUM 0) are narrowed, and only when a checker exists. The
            // card comes from CARDCODE, or from a positive CODE when the partner check is on. Each
            // step is cloned before it is changed, so the cached queue keeps its signers. A step
            // whose signers overlap the acceptable list, or an AnyCorrect step without signers,
            // gets the full acceptable DRFO list: steps {A,B} and acceptable {B,C} give {B,C}.
            // Steps with no overlap keep their signers, and with no acceptable list the original
            // array is returned.
            SignInfo[] newQueue = signQueue;

            if (row.SIGNNUM == 0 && signerChecker != null) {
                if (row.CARDCODE > 0 || (signerChecker.CheckSignerForPartner && row.CODE > 0)) {
                    var cardcode = row.CARDCODE > 0 ? row.CARDCODE : (long)row.CODE;

                    //получаем подписантов для текущей подписываемой сущьности
                    var acceptableList = signerChecker.GetAcceptable(cardcode);
                    if (acceptableList != null && acceptableList.Count > 0) {
                        var drfoList = new List<string>(acceptableList.Count);

                        foreach (var item in acceptableList) {
                            drfoList.Add(item.CertDRFO);
                        }

                        //начинаем проверку.
                        newQueue = new SignInfo[signQueue.Length];
                        // A new array is built so the input array, which may be the cached one, is
                        // not written to.
                        for (var i = 0; i < signQueue.Length; i++) {
                            newQueue[i] = (SignInfo)signQueue[i].Clone();

                            if (newQueue[i].Signers != null) {
                                foreach (var signerDrfo in newQueue[i].Signers) {
                                    if (drfoList.Contains(signerDrfo)) {
                                        //найден допустимый подписант. перезаписываем подписантов переданными в обработчик.
                                        newQueue[i].Signers = drfoList.ToArray();
                                    }
                                }
                            } else if (newQueue[i].SignState == DocSignState.AnyCorrect) {
                                //там где null перезаписываем тоже!
                                newQueue[i].Signers = drfoList.ToArray();
                            }
                        }
                    }
                }
            }

            return newQueue;
        }

        /// <summary>
        /// Finds the key for the current step of a group, or returns null with an optional error
        /// text for the protocol. The order of the steps is: background permission checks, key
        /// cache, background handler fallback, token presence, sessional re-query, a repeat-signer
        /// rule and handler in interactive runs, and finally loading the certificate body.
        /// </summary>
        private CertSk FindSkForSign(SignInfoItem infoItem, List<string> localUsedSerials, out string error) {
            CertSk sk = null;
            error = null;

            // The group's current step is the first row's SIGNNUM, used as an index into the
            // queue; the caller guarantees it is below the queue length.
            var signNum = infoItem.Rows[0].SIGNNUM;
            var queue = infoItem.SignQueue[signNum];
            // In background runs a sign set can forbid automatic visas (ResponseDrawing steps) and
            // automatic signing (every other step) separately; either refusal returns at once with
            // an error.
            if (_IsBackground && queue.SettingsItem != null && !queue.SettingsItem.AutoVisa &&
                queue.SignState == DocSignState.ResponseDrawing) {
                error = "Користувацьким комплектом підписів заборонено візування автообробником";
                return null;
            }

            if (_IsBackground && queue.SettingsItem != null && !queue.SettingsItem.AutoSign &&
                queue.SignState != DocSignState.ResponseDrawing) {
                error = "Користувацьким комплектом підписів заборонено підписання автообробником";
                return null;
            }

            // Equivalent to !IgnoreCache || !ArrbitrarySigning: the cache is skipped only when
            // IgnoreCache is set and the group uses arbitrary signing.
            if (!IgnoreCache || (IgnoreCache && !infoItem.ArrbitrarySigning)) {
                //ищем ключ в кеше
                var skList = _Ctx.GetKeysFromCache(CryptTrans, queue.SignState, CertAppointment.Sign, queue.Signers);
                // With an empty cache a background run asks the additional-keys handler, passing
                // the card codes of the group's rows; without a handler, or when it finds nothing,
                // the step fails with the "certificate missing" message for that sign state.
                if (_IsBackground && skList.Count == 0) {
                    //Виправлення для автообробника. Для партнерських документів треба використати додаткові ключі, 
                    //що є доступними у поточного користувача
                    if (_Ctx.QueryAdditionalKeysHandler != null) {
                        var cardcodes = new List<long>();
                        // The card is CARDCODE when positive, otherwise the absolute CODE of a
                        // temporary row; CODE -512 gives 512, and CODE 0 is left out.
                        foreach (DOCSIGNRow docSignRow in infoItem.Rows) {
                            if (docSignRow.CARDCODE > 0)
                                cardcodes.Add(docSignRow.CARDCODE);
                            else if ((long)docSignRow.CODE != 0)
                                cardcodes.Add(Math.Abs((long)docSignRow.CODE));
                        }
                        sk = _Ctx.QueryAdditionalKeysHandler(_Ctx, infoItem.SignQueue[signNum], SubSystems.RTFView,
                            cardcodes);
                    }

                    if (sk == null) {
                        error = string.Format(
                            DocSigner.errorCertNotExistsInCERTIF,
                            GetStringBySignState(queue.SignState));
                        return null;
                    }
                }

                // Background runs also require the step to have defined signers, even when the
                // handler supplied a key.
                if (_IsBackground && queue.Signers == null) {
                    error = "Підписант не визначений для автообробника";
                    return null;
                }

                // The first cached key wins; with an empty list, a key from the background handler
                // is kept.
                if (skList.Count > 0) sk = skList[0];
            }

            // For connect-key tokens the key is kept only when a token with the same serial number
            // is currently enumerated; a failed enumeration also drops the key.
            if (sk != null && sk.Token != null && UniCryptWrapper.Dongles_UseConnectKey(sk.Token)) {
                if (UniCryptWrapper.Dongles_EnumTokens(out var tokens) == 0 && tokens != null) {
                    var foundToken = false;
                    foreach (var token in tokens) {
                        if (token.TokenSerialNumber == sk.Token.TokenSerialNumber) {
                            foundToken = true;
                            break;
                        }
                    }

                    if (!foundToken) {
                        sk = null;
                    }
                } else {
                    sk = null;
                }
            }

            // With QuerySignKeysAgain a sessional key is reused only once its serial is in the
            // list the loop keeps for this run; the first time it is dropped so that the handler
            // below asks for it.
            if (sk != null &&
                sk.Sessional &&
                QuerySignKeysAgain &&
                !localUsedSerials.Contains(sk.Serial)) {
                sk = null;
            }

            // Interactive runs with a handler may replace or supply the key; background runs skip
            // this block.
            if (!_IsBackground && _Ctx.QueryAdditionalKeysHandler != null) {
                if (sk != null) {
                    // Earlier steps with the same sign state are scanned: if the cached key's DRFO
                    // is among their signers, the key is dropped so the handler asks for someone
                    // else. For the queue [Director{X}, Director{X,Y}] at step 1 with cached key
                    // X, the key is dropped.
                    for (int i = 0; i < signNum; i++) {
                        var prevQueue = infoItem.SignQueue[i];
                        if (prevQueue.Signers != null && infoItem.SignQueue[signNum].SignState == prevQueue.SignState) {
                            foreach (var signerDRFO in prevQueue.Signers) {
                                if (signerDRFO == sk?.CertInfo.DRFO) {
                                    sk = null;
                                }
                            }
                        }
                    }
                }

                // Distinct non-zero card codes of the group, used for logging or for the handler
                // request.
                var cardcodes = new List<long>();
                foreach (DOCSIGNRow docSignRow in infoItem.Rows) {
                    var cardcode = 0L;
                    if (docSignRow.CARDCODE > 0)
                        cardcode = docSignRow.CARDCODE;
                    else if ((long)docSignRow.CODE != 0)
                        cardcode = Math.Abs((long)docSignRow.CODE);
                    if (cardcode != 0 && !cardcodes.Contains(cardcode))
                        cardcodes.Add(cardcode);
                }

                // A key that survived is logged against the cards; otherwise the handler is asked,
                // and a key without a token that it returns is put into the keys cache for later
                // steps.
                if (sk != null) {
                    _Ctx.AddLogEvents(cardcodes, infoItem.SignQueue[signNum]);
                } else {
                    //Если по каким-либо параметрам ЭП не нашлась - вызываем событие через интерфейс для дополнительных подписантов
                    sk = _Ctx.QueryAdditionalKeysHandler(_Ctx, infoItem.SignQueue[signNum], SubSystems.RTFView,
                        cardcodes);
                    if (sk != null && sk.Token == null)
                        _Ctx.KeysCache.Put(sk);
                }
            }

            if (sk == null) {
                if (_IsBackground) {
                    Logger.LogError("Signer.FindSkForSign", "sk is null");
                }

                return null;
            }

            // A key without a certificate body gets one from the signing certificate registry by
            // serial; the first match's CERTDATA is used, and a key without a serial or without a
            // match fails.
            if (sk.Cert == null) {
                if (sk.Serial == null) {
                    Logger.LogError("Signer.FindSkForSign", "sk.Serial is null");
                    return null;
                }

                var dt = ObjHelper.GetCert.GetCertBySerial(sk.Serial, CertAppointment.Sign);
                if (dt == null || dt.Count == 0) {
                    Logger.LogError("Signer.FindSkForSign", "Certif is empty");
                    return null;
                }

                sk.Cert = dt[0].CERTDATA;
                dt.Dispose();
                dt = null;
            }

            return sk;
        }

        #region transformation

        /// <summary>
        /// Gives the display text for a sign state, used in the missing-certificate error;
        /// AnyEmployee and AnyCorrect share one text, and states not listed give an empty string.
        /// </summary>
        public static string GetStringBySignState(DocSignState signState) {
            switch (signState) {
                case DocSignState.Director:
                    return DocSigner.Directors;
                case DocSignState.BookKeeper:
                    return DocSigner.Accountant;
                case DocSignState.Employee:
                    return DocSigner.Employee;
                case DocSignState.Person:
                    return DocSigner.Individual;
                case DocSignState.Recorder:
                    return DocSigner.Recorder;
                case DocSignState.Stamp:
                    return DocSigner.Stamp;
                case DocSignState.AnyEmployee:
                case DocSignState.AnyCorrect:
                    return DocSigner.Anybody;
                default:
                    return string.Empty;
            }
        }

        #endregion

        #region class - SignInfoItems

        /// <summary>
        /// A group of rows that share one queue, subsystem, RTF flag and current step, and are
        /// signed together with one key. All rows join at the same SIGNNUM and SignBySk advances
        /// them together, so Rows[0].SIGNNUM stands for the whole group.
        /// </summary>
        public class SignInfoItem : IComparable<SignInfoItem> {
            /// <summary>
            /// May be the same array as the queue cache and other groups, so changes to a step's
            /// Signers or SignState are shared.
            /// </summary>
            public SignInfo[] SignQueue;
            public List<DOCSIGNRow> Rows;
            /// <summary>
            /// Appendix sets keyed by CARDCODE; SignBySk fills or replaces them and the final pass
            /// of MakeAllSignsCryptStarted saves their signatures.
            /// </summary>
            public Dictionary<long, IEnumerable<RtfAppendixe>> Appendixies;
            public ZFormPartSubSys SubSys;
            public bool IsRTFDoc;
            /// <summary>
            /// A stopped group is no longer picked by the loop, even with steps left.
            /// </summary>
            public bool SignStopped;
            /// <summary>
            /// Set from PrepareSignQueue's automatic-choice result; with IgnoreCache it makes
            /// FindSkForSign skip the key cache.
            /// </summary>
            public bool ArrbitrarySigning;

            /// <summary>
            /// Orders by RTF flag, then subsystem, then current step, then queue contents; 0 means
            /// a row belongs in this group.
            /// </summary>
            public int CompareQueue(SignInfo[] signQueue, ZFormPartSubSys subSys, bool isRTFDoc, int signNum) {
                int compareResult;
                compareResult = IsRTFDoc.CompareTo(isRTFDoc);
                if (compareResult != 0) return compareResult;
                compareResult = SubSys.CompareTo(subSys);
                if (compareResult != 0) return compareResult;
                compareResult = Rows[0].SIGNNUM.CompareTo(signNum);
                if (compareResult != 0) return compareResult;
                compareResult = CompareSignerInfos(SignQueue, signQueue);
                return compareResult;
            }

            /// <summary>
            /// The latest sign per positive card code in this group, used by the final save pass
            /// and by RefreshImages.
            /// </summary>
            public Dictionary<long, DoneSignInfo> DoneSigns = new Dictionary<long, DoneSignInfo>();

            /// <summary>
            /// Compares this group with another through CompareQueue, using the other group's
            /// queue, subsystem, RTF flag and first row's step.
            /// </summary>
            public int CompareTo(SignInfoItem other) {
                int compareResult;
                if (Rows == null || Rows.Count == 0) {
                    compareResult = other.Rows == null || other.Rows.Count == 0 ? 0 : -1;
                    if (compareResult != 0) return compareResult;
                }

                if (other.Rows == null || other.Rows.Count == 0) {
                    compareResult = Rows == null || Rows.Count == 0 ? 0 : -1;
                    if (compareResult != 0) return compareResult;
                }

                compareResult = CompareQueue(other.SignQueue, other.SubSys, other.IsRTFDoc, other.Rows[0].SIGNNUM);
                return compareResult;
            }

            /// <summary>
            /// A longer queue sorts after a shorter one; queues of equal length are compared step
            /// by step with SignInfo.CompareTo, and the first difference decides.
            /// </summary>
            private int CompareSignerInfos(SignInfo[] a, SignInfo[] b) {
                int compareResult;
                if (a == null || a.Length == 0) {
                    compareResult = b == null || b.Length == 0 ? 0 : -1;
                    if (compareResult != 0) return compareResult;
                }

                if (b == null || b.Length == 0) {
                    compareResult = a == null || a.Length == 0 ? 0 : -1;
                    if (compareResult != 0) return compareResult;
                }

                compareResult = a.Length.CompareTo(b.Length);
                if (compareResult != 0) return compareResult;

                for (int i = 0; i < a.Length; i++) {
                    compareResult = a[i].CompareTo(b[i]);
                    if (compareResult != 0) {
                        break;
                    }
                }

                return compareResult;
            }
        }

        private class SignInfoItems : List<SignInfoItem> {
            /// <summary>
            /// Adds the row to the first existing group whose CompareQueue gives 0; a new group
            /// takes this row's queue and arbitrary-signing flag.
            /// </summary>
            public void AddItem(SignInfo[] signQueue, ZFormPartSubSys subSys, bool isRTFDoc, DOCSIGNRow row,
                IEnumerable<RtfAppendixe> appendixies, SignerChecker signerChecker, bool arbitrarySigning) {
                SignInfoItem infoItem = null;
                foreach (var signInfoItem in this) {
                    if (signInfoItem.CompareQueue(signQueue, subSys, isRTFDoc, row.SIGNNUM) == 0) {
                        infoItem = signInfoItem;
                        break;
                    }
                }

                if (infoItem == null) {
                    infoItem = new SignInfoItem {
                        SignQueue = signQueue,
                        Rows = new List<DOCSIGNRow>(),
                        SubSys = subSys,
                        IsRTFDoc = isRTFDoc,
                        ArrbitrarySigning = arbitrarySigning
                    };
                    Add(infoItem);
                }

                infoItem.Rows.Add(row);
                if (appendixies != null) {
                    if (infoItem.Appendixies == null)
                        infoItem.Appendixies = new Dictionary<long, IEnumerable<RtfAppendixe>>();
                    // Dictionary.Add throws when the same card code brings a second appendix set
                    // into one group.
                    infoItem.Appendixies.Add(row.CARDCODE, appendixies);
                }
            }

            public void SortByQueue() {
                Sort(
                    (a, b) => {
                        // Steps left is the queue length minus the current step; List.Sort is not
                        // stable, so groups with equal counts can come in any order.
                        var aQueueLeft = a.SignQueue.Length - a.Rows[0].SIGNNUM;
                        var bQueueLeft = b.SignQueue.Length - b.Rows[0].SIGNNUM;
                        return aQueueLeft.CompareTo(bQueueLeft);
                    }
                );
            }
        }

        #endregion

        #region SignBySk

        /// <summary>
        /// Signs with one key every group whose current step has the given state and lists the
        /// key's signer; this covers all groups in the list, not only the one the loop picked. For
        /// each row it checks the licence, loads the input, signs it, signs attachments, advances
        /// the step and saves. It returns false on a licence failure or a nonzero crypto result,
        /// which is passed out in cryptRes.
        /// </summary>
        private bool SignBySk(SubSystems subSys, List<SignInfoItem> signsList, DocSignState signState,
            CertSk sk, out int cryptRes) {
            cryptRes = 0;
            // When the certificate authority code returned here is 9, the licence check below is
            // skipped, as it is for response runs.
            int acsk = UniCryptWrapper.GetCertACSK(sk.Cert);
            var globalConfig = ObjHelper.GetGlobalConfig;

            foreach (var infoItem in signsList) {
                var rowIndex = infoItem.Rows[0].SIGNNUM;
                if (rowIndex >= infoItem.SignQueue.Length)
                    continue; //данные уже подписаны (скорее всего СЕП)

                // A sign counts as last when this is the final step, or when any step from the
                // current one onward sends email. For a queue of 3 at step 1 whose step 2 sends
                // email, this is true.
                var isLastSign = rowIndex == infoItem.SignQueue.Length - 1 ||
                                 infoItem.SignQueue.Skip(rowIndex).Any(q => q.SendEmail);

                var queue = infoItem.SignQueue[rowIndex];
                if (queue.SignState != signState)
                    continue;
                // A step without signers takes the key's DRFO; the step object may be shared, so
                // later groups with the same step accept only this signer.
                if (queue.Signers == null)
                    queue.Signers = new[] { sk.CertDRFO };
                // A key with an empty DRFO is matched against the step's signers by its EDRPOU
                // instead.
                if (!Array.Exists(queue.Signers,
                    s => string.Compare(s, string.IsNullOrEmpty(sk.CertDRFO) ? sk.CertEDRPOU : sk.CertDRFO) == 0))
                    //for firms s is edrpou.
                    continue;

                foreach (var signRow in infoItem.Rows) {
                    var cardCode = signRow.CARDCODE;

                    bool isNewSignFile;

                    byte[] inBuf = null;
                    byte[] makeSignResult = null;

                    var formCode = ObjHelper.GetReps.GetFormCodeByCardCode(cardCode);
                    var part2 = (ZFormPart)ObjHelper.GetReps.GetFormPart(formCode);
                    // For AnswerGovQry the subsystem adjusted for the form is checked first, then
                    // the plain subsystem; forms with code 0 always pass.
                    if (acsk != 9 && !_ForResponse) {
                        var testFlag2 = false;
                        if (subSys == SubSystems.AnswerGovQry) {
                            //Для ответа на запрос это систмный идентификатор где на входе GovQry
                            //так как там есть только ReqIsNaklGovQry контролы
                            //возможно стоит сделать отдельные системные идентификаторы для ReqIs - ...
                            var adjustedSubSys = CustomizedLicBehaviour.GetSubsystemForDoc(DocActions.Sign, subSys, formCode);
                            testFlag2 = IDDSubSys.Check(_Ctx.FirmCode, adjustedSubSys, globalConfig.InteropMode == PrgInteropMode.INTRAZET);
                        }

                        if (!testFlag2) {
                            testFlag2 = IDDSubSys.Check(_Ctx.FirmCode, subSys,
                                globalConfig.InteropMode == PrgInteropMode.INTRAZET) || formCode == 0;
                        }

                        // A failed licence check adds a warning to the message buffer and returns
                        // false, so the remaining rows and groups are not signed.
                        if (!testFlag2) {
                            if (_SignProtoBuilder != null) {
                                _SignProtoBuilder.AppendLine(ZvitInterface.Properties.Resources.CskLicWarning);
                            }

                            return false;
                        }
                    }

                    // An existing sign file is signed on top of. Otherwise the blob is loaded from
                    // the registry by CODE and marked new, so that after the final step it is
                    // cleared again below.
                    if (!signRow.IsSIGNFILENull()) {
                        isNewSignFile = false;
                        inBuf = signRow.SIGNFILE;
                    } else {
                        inBuf = ObjHelper.GetReps.GetDocumentSigningBlob(null, (long)signRow.CODE);
                        signRow.SIGNFILE = inBuf;
                        isNewSignFile = true;
                    }

                    // Depository and PUMB tokens sign the document and its attachments in one
                    // SignBySkDoc call, so the group's appendix entry is removed to keep
                    // SignAttachments from signing them again.
                    if (sk.Token?.IsDepository == true || sk.Token?.IsPUMB == true) {
                        cryptRes = (int)SignBySkDoc(cardCode, signRow, sk, _SignProtoBuilder, _IsBackground,
                            part2 == ZFormPart.Fns || _UseCades);
                        if (infoItem.Appendixies != null && infoItem.Appendixies.ContainsKey(cardCode)) {
                            infoItem.Appendixies.Remove(cardCode);
                        }
                    } else {
                        // Other keys sign through MakeSignWithTSP; CAdES is used for the Fns part
                        // or when _UseCades is set, and OCSP/TSP is required when the row's
                        // TSPOCSP is 1.
                        cryptRes = SignHelper.MakeSignWithTSP(_Ctx, inBuf, out makeSignResult,
                            sk.Sk, sk.Token, sk.Cert, sk.Pwd, false,
                            ZFormPart.None, false, false, _Ctx.FirmCode, subSys,
                            formCode == 0,
                            part2 == ZFormPart.Fns || _UseCades,
                            _ForResponse, _IsBackground,
                            !signRow.IsTSPOCSPNull() && signRow.TSPOCSP == 1, _SignProtoBuilder);
                    }

                    // The buffer text is added as a failed protocol item after each row whenever
                    // the buffer is non-empty.
                    if (_SignProtoBuilder != null && _SignProtoBuilder.Length > 0) {
                        SendProto.Add(
                            new SendMessageProtoItem {
                                Failed = true,
                                Message = _SignProtoBuilder.ToString()
                            });
                    }

                    // This particular crypto result throws TokenNotPresentException out of the
                    // signing loop to the caller.
                    if (cryptRes == 65760) {
                        throw new TokenNotPresentException();
                    }

                    if (cryptRes != 0) {
                        Logger.LogError("Signer.SignBySk", "cryptRes = " + cryptRes);
                        return false;
                    }

                    // A one-element list is built because SignAttachments and SaveSignImages take
                    // a list of signs.
                    var si = new DoneSignInfo(sk, queue.SignState);
                    var siList = new List<DoneSignInfo> { si };
                    if (sk.Token?.IsDepository != true && sk.Token?.IsPUMB != true) {
                        // Attachments are signed only for non-token keys outside reply runs; the
                        // group's current set, which may be null, is passed in and the returned
                        // set replaces it.
                        if (!_SignReplies) // если ответ то вложений быть не может
                        {
                            if (infoItem.Appendixies == null) {
                                infoItem.Appendixies = new Dictionary<long, IEnumerable<RtfAppendixe>>();
                            }

                            infoItem.Appendixies.TryGetValue(cardCode, out var appendixies);

                            var protoBuilder = new StringBuilder();
                            appendixies = SignHelper.SignAttachments(_Ctx, cardCode, siList, appendixies, true,
                                !signRow.IsTSPOCSPNull() && signRow.TSPOCSP == 1, protoBuilder, out cryptRes);
                            if (appendixies != null) {
                                infoItem.Appendixies[cardCode] = appendixies;
                            }

                            if (protoBuilder.Length > 0 && protoBuilder != null) {
                                SendProto.Add(
                                    new SendMessageProtoItem {
                                        Failed = true,
                                        Message = protoBuilder.ToString()
                                    });
                            }

                            if (cryptRes != 0) {
                                Logger.LogError("Signer.SignAttachments", "cryptRes = " + cryptRes);
                                return false;
                            }
                        }
                    }

                    // For non-token keys the signed packet becomes the row's sign file; the token
                    // path already wrote it in SignBySkDoc.
                    if (sk.Token?.IsDepository != true && sk.Token?.IsPUMB != true) {
                        inBuf = makeSignResult;
                        signRow.SIGNFILE = inBuf;
                    }

                    // The row moves past the step it just signed, and its state becomes the send
                    // state for the key's sign state.
                    signRow.SIGNNUM = rowIndex + 1;
                    signRow.SIGNTYPE = (int)sk.CertIssuer;
                    signRow.STATE = (int)sk.SignState.GetSendSttForSignState();
                    // Отдельной строкой, т.к. иначе AutoProc перетирает данные своими
                    si.LastSignInfo = _DoneSignList.LastOrDefault(x => !string.IsNullOrEmpty(x.GetSignerName()));
                    // Temporary rows (CODE <= 0 or CARDCODE 0) are updated only in memory;
                    // registry rows are saved with the last-sign flag, and with status saving
                    // unless _CannotSaveStatus is set.
                    if (signRow.CODE <= 0 || signRow.CARDCODE == 0) {
                        UpdateDocSignRow(signRow, si, rowIndex + 1);
                    } else {
                        DocSignHelper.SaveDocSignRow(signRow, si, rowIndex + 1, _Ctx.UserLogin, _Ctx.IsNet, isLastSign, !_CannotSaveStatus, true);

                    }

                    if (isLastSign) {
                        SaveNextStt(infoItem, signRow);
                    }

                    // Only the first row of the first group adds to DoneSignList, so each SignBySk
                    // call adds at most one entry there.
                    if (infoItem == signsList[0] && signRow == infoItem.Rows[0])
                        _DoneSignList.Add(si);

                    // DoneSigns keeps the latest sign for positive cards only; temporary rows
                    // never reach the final save or the image refresh.
                    if (cardCode > 0)
                        infoItem.DoneSigns[cardCode] = si;
                    // Sign images are saved here only for subsystems outside the RTF sign parts;
                    // RTF images are refreshed later by RefreshImages.
                    if (!IsRTFSignPart(infoItem.SubSys) && !_ForResponse)
                        DocSignHelper.SaveSignImages(cardCode, _Ctx.FirmCode, siList);

                    // A sign file loaded only for this call is cleared after the final step. The
                    // final pass of MakeAllSignsCryptStarted skips rows with a null sign file, so
                    // these rows are not saved a second time.
                    if (isNewSignFile && rowIndex == infoItem.SignQueue.Length - 1) {
                        signRow.SetSIGNFILENull();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Signs the document and its attachments in one MakeSignPacket call with a token key. On
        /// success it writes the signed document into the row and stores each attachment's new
        /// signature; on failure it reports the first failing item and returns its result.
        /// </summary>
        private CryptErrors SignBySkDoc(long cardCode, DOCSIGNRow docSignRow, CertSk certSk,
            StringBuilder signProtoBuilder, bool isBackground, bool useCadesSign) {
            var interopMode = ObjHelper.GetGlobalConfig.InteropMode;

            bool useOcspTsp;
            // TSPOCSP 1 both turns OCSP/TSP on and marks it as required; otherwise the context's
            // own setting decides and the check is optional.
            var needTSPForProccessingDoc = !docSignRow.IsTSPOCSPNull() && docSignRow.TSPOCSP == 1;
            if (needTSPForProccessingDoc)
                useOcspTsp = true;
            else
                useOcspTsp = _Ctx.UseOCSP_TSP;

            //Подготовка основного документа для простановки ЭЦП 
            var parameters = new List<UniCryptWrapper.MakeSignPacketParams>();
            List<UniCryptWrapper.MakeSignPacketParams> subParameters = null;

            UniCryptWrapper.MakeSignPacketParams mainParams = new UniCryptWrapper.MakeSignPacketParams {
                InBuf = docSignRow.SIGNFILE,
                SKBuf = certSk.Sk,
                Token = certSk.Token,
                CertBuf = certSk.Cert,
                Password = certSk.Pwd,
                UseOCSP_TSP = useOcspTsp,
                AllowOtherCSK = true,
                IsCertReq = false,
                CadesSign = useCadesSign,
                InteropMode = interopMode,
                LogErrors = true,
                RequiredOCSPTSP = needTSPForProccessingDoc
            };
            parameters.Add(mainParams);

            var appendixRd = DMFEnvironment.GetObject<IAppendixRD>();

            //Если подписываются не ответы, то нужно еще подготовить данные по вложениям на подпись
            string lastDepositoryError;
            // Reply runs sign only the main document; other runs add an item for each attachment.
            if (!_SignReplies) {
                //Вложения нужны только для основного документа, для ответа они пусты
                IEnumerable<RtfAppendixe> appendixes = appendixRd.GetAppendixesForDoc(new GetAppendixParam(cardCode) { WithData = true, WithSignData = true, WithUnsignedSignData = false });
                foreach (var appendix in appendixes) {
                    // Attachments with neither data nor signed data are skipped; an already signed
                    // payload is used as input in preference to the raw data.
                    if ((appendix.Data == null || !appendix.Data.Any()) &&
                        (appendix.Sign == null ||
                         !appendix.Sign.DataWithSign.Any()))
                        continue;
                    if (subParameters == null)
                        subParameters = new List<UniCryptWrapper.MakeSignPacketParams>();

                    subParameters.Add(new UniCryptWrapper.MakeSignPacketParams {
                        InBuf = appendix.Sign == null ? appendix.Data : appendix.Sign.DataWithSign,
                        SKBuf = certSk.Sk,
                        Token = certSk.Token,
                        CertBuf = certSk.Cert,
                        Password = certSk.Pwd,
                        UseOCSP_TSP = useOcspTsp,
                        AllowOtherCSK = true,
                        IsCertReq = false,
                        CadesSign = useCadesSign,
                        InteropMode = interopMode,
                        LogErrors = true,
                        RequiredOCSPTSP = needTSPForProccessingDoc,
                        UserData = appendix
                    });
                }

                if (subParameters != null)
                    parameters.AddRange(subParameters);
            }

            lastDepositoryError = string.Empty;
            // MakeSignPacket fills Result and OutBuf on each parameter item; the attachment items
            // carry their appendix in UserData so the results can be mapped back.
            UniCryptWrapper.MakeSignPacket(_Ctx.IdUser, parameters);

            // The depository error text is read right after the call, while it still belongs to
            // this packet.
            lastDepositoryError = UniCryptDepository.LastErrorStr;

            // The first non-OK item decides the returned error; when any item fails, nothing is
            // written back, not even the main document.
            var errorItem = parameters.FirstOrDefault(i => (i.Result != (int)CryptErrors.OK));
            if (errorItem != null) {
                ShowError(errorItem, useCadesSign, lastDepositoryError, signProtoBuilder, isBackground);
                return (CryptErrors)errorItem.Result;
            }

            docSignRow.SIGNFILE = mainParams.OutBuf;
            // Each attachment gets a new sign object built from its code and signed output, and it
            // is written through the appendix service.
            if (subParameters != null) {
                foreach (var subParam in subParameters) {
                    var appendix = subParam.UserData as RtfAppendixe;
                    appendix.Sign = new RtfSign(appendix.Code) { DataWithSign = subParam.OutBuf };
                    appendixRd.UpdateSignFile(appendix.Sign, appendix.IsPDF);
                }

            }

            return CryptErrors.OK;
        }

        private static void ShowError(UniCryptWrapper.MakeSignPacketParams errorItem, bool useCadesSign,
            string lastDepositoryError, StringBuilder proto, bool isBackground) {
            // Only three kinds of result get a message: TSP connection errors (worded for CAdES or
            // for the government TSP), an invalid OCSP answer, and results that have all the
            // depository bits set. The message goes to the buffer when one exists and to a message
            // box only in interactive runs; any other code is only returned by the caller.
            string message;
            if (UniCryptWrapper.IsTSPConnectError(errorItem.Result)) {
                if (useCadesSign) {
                    message = Resources.CadesTSPOCSPError;
                } else {
                    message = Resources.GovTSPError;
                }

                if (proto != null)
                    proto.AppendLine(message);

                if (!isBackground)
                    MsgBox.Show(message, MessageBoxIcon.Error);
            } else if (errorItem.Result == (int)CryptErrors.CRYPT_E_INVALID_OCSP) {
                message = "Підпис документа скасовано. Сертифікат не пройшов перевірку по OCSP-протоколу.";
                if (proto != null)
                    proto.AppendLine(message);
                if (!isBackground)
                    MsgBox.Show(message, MessageBoxIcon.Error);
            } else if ((errorItem.Result & (int)CryptErrors.ENCERR_DEPOSITORY) == (int)CryptErrors.ENCERR_DEPOSITORY) {
                message = "Підпис документа скасовано. " + lastDepositoryError;
                if (proto != null)
                    proto.AppendLine(message);
                if (!isBackground)
                    MsgBox.Show(message, MessageBoxIcon.Error);
            }
        }

        #region save response

        /// <summary>
        /// Records a visa answer without any cryptographic signature for every group whose current
        /// step is a ResponseDrawing step. An acceptance advances the step and the next status,
        /// while a refusal removes the registry entry and resets the card's status.
        /// </summary>
        private void SaveResponse(string fio, List<SignInfoItem> signsList, bool responseAccept,
            string responseText) {
            var status = responseAccept
                ? DocSendStt.FirmAccepted
                : DocSendStt.FirmResigned;
            // The signer's name is appended on a new line, so "OK" becomes "OK" plus
            // Environment.NewLine plus the name; a null text turns into just the line break and
            // the name.
            responseText = (responseText ?? string.Empty) + Environment.NewLine + fio;
            foreach (var infoItem in signsList) {
                // Groups already past their last step, or on a non-visa step, are left untouched.
                var rowIndex = infoItem.Rows[0].SIGNNUM;
                if (rowIndex >= infoItem.SignQueue.Length)
                    continue; //данные уже подписаны (скорее всего СЕП)

                var queue = infoItem.SignQueue[rowIndex];
                if (queue.SignState != DocSignState.ResponseDrawing)
                    continue;

                foreach (var signRow in infoItem.Rows) {
                    var cardCode = signRow.CARDCODE;

                    signRow.SIGNNUM = rowIndex + 1;
                    signRow.STATE = (int)status;
                    var si = new DoneSignInfo(queue.SignState, status, null, null, responseText);
                    si.LastSignInfo = _DoneSignList.LastOrDefault(x => !string.IsNullOrEmpty(x.GetSignerName()));
                    if (signRow.CODE <= 0 || signRow.CARDCODE == 0) {
                        UpdateDocSignRow(signRow, si, rowIndex + 1);
                    } else {
                        // Registry rows need a sign file for saving, so a missing one is loaded
                        // from the registry by CODE first.
                        if (signRow.IsSIGNFILENull()) {
                            signRow.SIGNFILE = ObjHelper.GetReps.GetDocumentSigningBlob(null, (long)signRow.CODE);
                        }

                        DocSignHelper.SaveDocSignRow(signRow, si, rowIndex + 1, _Ctx.UserLogin, _Ctx.IsNet, true, false, false);
                    }

                    // The journal entry stores the response text as code page 1251 bytes.
                    ObjHelper.GetReps.AddCardJournalOper(cardCode, signRow.FILENAME,
                        OperFileType.Document, status, null,
                        responseText == null ? null : Encoding.GetEncoding(1251).GetBytes(responseText),
                        null, null, null, null, _Ctx.UserLogin);


                    // On refusal the registry entry is deleted (positive CODE only), the card gets
                    // document status 153, and its next send status is cleared.
                    if (!responseAccept) {
                        if (signRow.CODE > 0) {
                            ObjHelper.GetReps.DeleteFromDocSigningReestr((long)signRow.CODE, null);
                        }

                        ObjHelper.GetReps.SaveDocSTT(signRow.CARDCODE, 153);
                        ObjHelper.GetRTFs.SaveNextSendStt(signRow.CARDCODE, null);
                    } else {
                        // On acceptance the next send status is derived from the queue, and the
                        // sign is recorded the same way as in SignBySk.
                        SaveNextStt(infoItem, signRow);

                        if (infoItem == signsList[0] && signRow == infoItem.Rows[0])
                            _DoneSignList.Add(si);

                        if (cardCode > 0)
                            infoItem.DoneSigns[cardCode] = si;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The main loop. It returns true when signing ran through, and false when the sign list
        /// could not be built, a step needs automatic processing that is disabled, or the loop was
        /// cut short by a missing key, a refused or pending visa, a background email step or a
        /// signing failure.
        /// </summary>
        private bool MakeAllSignsCryptStarted(IEnumerable docSignTable, IEnumerable<IEnumerable<RtfAppendixe>> appendixies,
            SubSystems subSys, RTFDocumentSignersSide side, bool checkAutoprocSigns, out bool needSendHref) {
            var result = false;
            // Serials of keys used so far in this run; FindSkForSign relies on it for the
            // sessional-key rule.
            var usedSerials = new List<string>();
            needSendHref = false;
            _DoneSignList = new List<DoneSignInfo>();
            var cryptRes = 0;
            var signsList = MakeSignList(docSignTable, appendixies, subSys, side);

            if (signsList == null)
                return false;

            // With checkAutoprocSigns, any step marked DisableAutoProc in any group aborts the
            // whole run before signing, with the sign set's name in the message.
            if (checkAutoprocSigns && signsList.Count > 0) {
                foreach (var si in signsList) {
                    if (si.SignQueue != null && si.SignQueue.Length > 0)
                        foreach (var itemSignQueue in si.SignQueue) {
                            if (itemSignQueue.DisableAutoProc) {
                                var errorMsg = "Підписант не визначений для автообробника";
                                if (itemSignQueue != null && itemSignQueue.SettingsItem != null) {
                                    errorMsg += ". Назва комплекту: \"" + itemSignQueue.SettingsItem.Name;
                                }

                                SendProto.Add(new SendMessageProtoItem { Failed = true, Message = errorMsg });
                                return false;
                            }
                        }
                }
            }

            var operContext = new SendProto();
            // Tells IncludeSignMatrixSettings whether the batch holds more than a reply and its
            // owner document. It is true for more than one group, for a group of more than two
            // rows, or for two rows that are not linked; rows with CODE -512 and CARDCODE 512
            // count as linked.
            var isContainsOwner = signsList.Count > 1;
            var needPassOperContext = true;
            while (true) {
                SignInfoItem signInfoItem = null;
                //выбираем подписант. нужно обработать все подписи очередным по порядку подписантом.
                foreach (var slItem in signsList) {
                    if (slItem.Rows[0].SIGNNUM < slItem.SignQueue.Length &&
                        !slItem.SignStopped &&
                        !IsKvtForUncompletedDoc(slItem, signsList)) {
                        signInfoItem = slItem;
                        break;
                    }
                }

                if (signInfoItem == null)
                    break;

                var signNum = signInfoItem.Rows[0].SIGNNUM;
                var queue = signInfoItem.SignQueue[signNum];
                var signQueue = signInfoItem.SignQueue[signNum];
                // Temporary rows have CARDCODE 0, so their card is the negated CODE.
                var cardCode = signInfoItem.Rows[0].CARDCODE > 0
                    ? signInfoItem.Rows[0].CARDCODE
                    : (long)-signInfoItem.Rows[0].CODE;

                isContainsOwner = isContainsOwner || signInfoItem.Rows.Count > 2;
                if (!isContainsOwner && signInfoItem.Rows.Count == 2)
                    if (signInfoItem.Rows[0].CARDCODE != -signInfoItem.Rows[1].CODE &&
                        signInfoItem.Rows[1].CARDCODE != -signInfoItem.Rows[0].CODE)
                        isContainsOwner = true;
                // проверяем обработан ли операционный контекст
                if (!IsBackground && signQueue.SendEmail &&
                    !_Ctx.IncludeSignMatrixSettings(signQueue, cardCode, ref operContext, isContainsOwner)) {
                    // An interactive email step whose operation context was not included marks
                    // every row with HREFWASSEND and includes the settings for the other cards
                    // once each. The group is then stopped and removed and the loop goes on; with
                    // a single group the loop ends. This branch does not set result, so by itself
                    // it does not make the method return false.
                    List<long> cardCodes = new List<long>();
                    cardCodes.Add(cardCode);
                    signInfoItem.Rows[0].HREFWASSEND = "1";
                    if (signInfoItem.Rows.Count > 1) {
                        for (int i = 1; i < signInfoItem.Rows.Count; i++) {
                            cardCode = signInfoItem.Rows[i].CARDCODE > 0
                                ? signInfoItem.Rows[i].CARDCODE
                                : (long)-signInfoItem.Rows[i].CODE;
                            signInfoItem.Rows[i].HREFWASSEND = "1";
                            if (!cardCodes.Contains(cardCode)) {
                                _Ctx.IncludeSignMatrixSettings(signQueue, cardCode, ref operContext, true);
                                cardCodes.Add(cardCode);
                            }
                        }
                    }

                    if (operContext.Count > 0)
                        SendProto.AddRange(operContext);
                    signInfoItem.SignStopped = true;
                    if (signsList.Count <= 1)
                        break; // если больше 1 док то продолжаем, есл 1 очевиден результат

                    signsList.Remove(signInfoItem);
                    continue;
                }

                // если операции нет, то стопаем обработку и ставим файл в очередь на отправку
                if (IsBackground && signQueue.SendEmail && !signQueue.DisableAutoProc) {
                    // In a background run an email step (one not marked DisableAutoProc) ends the
                    // whole loop and asks the caller to send the link.
                    needSendHref = true;
                    signInfoItem.SignStopped = true;
                    result = true;
                    break;
                }

                var accept = false;
                string responseText = null;
                // A visa step is accepted automatically with a fixed text in background runs.
                // Interactive runs ask QueryDocResponse; when there is no handler or it returns
                // false, the visa is left pending and the loop stops.
                if (queue.SignState == DocSignState.ResponseDrawing) {
                    needPassOperContext = true;
                    if (_IsBackground) {
                        accept = true;
                        responseText = "Було автоматично завізовано автообробником";
                    } else if (_Ctx.QueryDocResponse != null &&
                               _Ctx.QueryDocResponse(signQueue, out accept, out responseText)) {
                        //do nothing;
                    } else {
                        // Pending visas set the next send status of each positive card to
                        // FirmAccepted before the loop stops.
                        foreach (var docSignRow in signInfoItem.Rows) {
                            if (docSignRow.CARDCODE > 0) {
                                ObjHelper.GetRTFs.SaveNextSendStt(docSignRow.CARDCODE, DocSendStt.FirmAccepted);
                            }
                        }

                        signInfoItem.SignStopped = true;
                        result = true;
                        break;
                    }
                } else if (needPassOperContext && StopAfterApprove) {
                    // Stops before the first signing step without touching the rows.
                    signInfoItem.SignStopped = true;
                    result = true;
                    break;
                }

                string serviceError;
                // Any error text is reported with the sign set's name, even when a key was still
                // found.
                var sk = FindSkForSign(signInfoItem, usedSerials, out serviceError);
                if (serviceError != null) {
                    if (signInfoItem.SignQueue[signNum].SettingsItem != null) {
                        serviceError += ". Назва комплекту: \"" +
                                        signInfoItem.SignQueue[signNum].SettingsItem.Name +
                                        "\"";
                    }

                    SendProto.Add(
                        new SendMessageProtoItem(cardCode) {
                            Failed = true,
                            DocName = ObjHelper.GetRTFs.GetDocName(cardCode),
                            Message = serviceError
                        });
                }
                //если очередной подписант - не найден, то останавливаем подписание
                if (sk == null) {
                    // A group without a key stops on its own, and the loop goes on with the other
                    // groups; result marks the run as incomplete.
                    signInfoItem.SignStopped = true;
                    result = true;
                    continue;
                }

                if (!usedSerials.Contains(sk.Serial))
                    usedSerials.Add(sk.Serial);

                // For a main document (FILETYPE 0), dependent FILETYPE 4 groups are brought to the
                // same step and sign state so that SignBySk signs them with the same key.
                if (!signInfoItem.Rows[0].IsFILETYPENull() && signInfoItem.Rows[0].FILETYPE == 0) {
                    SetKvtParamsForSign(signInfoItem, signsList);
                }

                //..сохраняем ответ
                if (queue.SignState == DocSignState.ResponseDrawing) {
                    //сохраняем ответ
                    if (!signInfoItem.Rows[0].IsFILETYPENull() && signInfoItem.Rows[0].FILETYPE == 0) {
                        SetKvtParamsForSign(signInfoItem, signsList);
                    }

                    // The signer's name comes from the key even though no signature is made; an
                    // accepted visa continues the loop, a refusal ends it.
                    SaveResponse(sk.SignerName, signsList, accept, responseText);
                    if (accept)
                        continue; //подписание далее
                    //отказ от подписания
                    result = true;
                    break;
                }

                // The state passed is the picked group's current step state, and SignBySk signs
                // every group waiting at that state; a false result ends the loop.
                if (!SignBySk(subSys, signsList, signInfoItem.SignQueue[signInfoItem.Rows[0].SIGNNUM].SignState, sk,
                    out cryptRes)) { //подпись завершена ошибкой
                    result = true;
                    break;
                }
            }

            // Runs only after an interrupted loop with the last crypto result 0. Every done sign
            // is saved again for rows that still hold a sign file, this time as the last sign,
            // with its next status and attachment signatures. After a complete run this pass is
            // skipped, because SignBySk already saved each row.
            if (result && cryptRes == 0) {
                foreach (var signsListItem in signsList) {
                    foreach (var pair in signsListItem.DoneSigns) {
                        foreach (DOCSIGNRow docSignRow in docSignTable) {
                            if (pair.Key == docSignRow.CARDCODE && pair.Value != null &&
                                !docSignRow.IsSIGNFILENull()) {
                                // Отдельной строкой, т.к. иначе AutoProc перетирает данные своими
                                pair.Value.LastSignInfo = _DoneSignList.LastOrDefault(x => !string.IsNullOrEmpty(x.GetSignerName()));
                                DocSignHelper.SaveDocSignRow(docSignRow, pair.Value, docSignRow.SIGNNUM,
                                    _Ctx.UserLogin, _Ctx.IsNet, true, !_CannotSaveStatus, false);
                                SaveNextStt(signsListItem, docSignRow);
                            }
                        }

                        var appendixRd = DMFEnvironment.GetObject<IAppendixRD>();
                        IEnumerable<RtfAppendixe> appendixes = null;
                        if ((signsListItem.Appendixies?.TryGetValue(pair.Key, out appendixes) ?? false) && appendixes != null) {
                            foreach (var appendix in appendixes) {
                                if (appendix.Sign != null)
                                    appendixRd.UpdateSignFile(appendix.Sign, appendix.IsPDF);
                            }
                        }
                    }
                }
            }

            // Images are refreshed after every run, complete or not.
            RefreshImages(signsList);

            return !result;
        }

        /// <summary>
        /// A FILETYPE 4 group waits while its owner, a group whose first row has FILETYPE 0 and
        /// CARDCODE equal to this row's CODE, still has steps left. A FILETYPE 4 row with CODE 512
        /// waits for the FILETYPE 0 row with CARDCODE 512.
        /// </summary>
        private bool IsKvtForUncompletedDoc(SignInfoItem itemCheck, List<SignInfoItem> signsList) {
            if (itemCheck.Rows[0].IsFILETYPENull() || itemCheck.Rows[0].FILETYPE != 4) {
                return false;
            }

            // The codes are compared after a cast to int.
            var kvtOwnerCode = (int)(itemCheck.Rows[0].CODE);
            foreach (var signItem in signsList) {
                var signRow = signItem.Rows[0];
                if (!signRow.IsFILETYPENull() &&
                    (signRow.FILETYPE == 0 && signRow.CARDCODE == kvtOwnerCode) &&
                    signRow.SIGNNUM < signItem.SignQueue.Length)
                    return true;
            }

            return false;
        }

        private void SetKvtParamsForSign(SignInfoItem signedDoc, List<SignInfoItem> signsList) {
            // Each dependent FILETYPE 4 group whose first row's CODE equals this document's card
            // gets the document's current step number, and that step's sign state is copied into
            // the dependent queue at the same index; that index must exist in the dependent queue.
            var ownerCode = (int)(signedDoc.Rows[0].CARDCODE);
            foreach (var signItem in signsList) {
                var signRow = signItem.Rows[0];
                if (!signRow.IsFILETYPENull() &&
                    (signRow.FILETYPE == 4 && signRow.CODE == ownerCode)) {
                    var num = signedDoc.Rows[0].SIGNNUM;
                    signRow.SIGNNUM = num;
                    var queue = signedDoc.SignQueue[num];
                    // The dependent queue array may be shared through the cache, so this change is
                    // seen by every holder of that array.
                    signItem.SignQueue[num].SignState = queue.SignState;
                }
            }
        }

        /// <summary>
        /// Packs each row's signed file into an in-memory ZIP archive with maximum compression and
        /// without Zip64; every entry is named after the row's FILENAME.
        /// </summary>
        public static byte[] CreatePRZ(Ctx context, ZFormPart part, SubSystems subSys, List<DoneSignInfo> signInfoList, IEnumerable docSignTable) {
            byte[] result;
            using (var memStr = new MemoryStream()) {
                using (var zipOut = new ZipOutputStream(memStr)) {
                    zipOut.SetLevel(9);
                    zipOut.UseZip64 = UseZip64.Off;
                    foreach (DOCSIGNRow signRow in docSignTable) {
                        ZipEntry signEntry = new ZipEntry(signRow.FILENAME);
                        zipOut.PutNextEntry(signEntry);
                        byte[] packet;
                        // Rows without a sign file in memory are read from the signing registry by
                        // CODE.
                        if (signRow.IsSIGNFILENull()) {
                            packet = ObjHelper.GetReps.GetDocumentSigningBlob(null, (long)signRow.CODE);
                        } else
                            packet = signRow.SIGNFILE;

                        // Packets that unpack as LZMA XML are stored unpacked; any other packet is
                        // stored as it is.
                        if (ZipPacker.UnpackXmlLZMA(packet, out var data)) {
                            packet = data;
                        }

                        var signData = packet;
                        zipOut.Write(signData, 0, signData.Length);
                        zipOut.CloseEntry();
                    }
                }

                result = memStr.ToArray();
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Updates only the in-memory row: automatic signs keep the result state they carry, and
        /// every other sign gets the send state of its sign state.
        /// </summary>
        private void UpdateDocSignRow(DOCSIGNRow docSignRow, DoneSignInfo si, int signNum) {
            DocSendStt status;
            if (si.SignState == DocSignState.Auto) {
                status = si.ResultState;
            } else {
                status = si.SignState.GetSendSttForSignState();
            }

            docSignRow.SIGNNUM = signNum;
            docSignRow.STATE = (int)status;
        }

        #region queue

        /// <summary>
        /// Interactive runs may prompt for missing sign settings; background runs never do.
        /// </summary>
        private SignInfo[] PrepareSignQueue(DOCSIGNRow docSignRow, out ZFormPartSubSys subSys, out bool isRTFDoc, out bool arbitrarySigning, RTFDocumentSignersSide side = RTFDocumentSignersSide.Sender) {
            return PrepareSignQueue(docSignRow, out subSys, out isRTFDoc, !_IsBackground, out arbitrarySigning, side);
        }

        /// <summary>
        /// Returns the queue for a row and reports its subsystem, whether it is an RTF document,
        /// and whether signers were chosen automatically. Queues are cached by subsystem, except
        /// RTF documents without a document type or with automatic choice, which are loaded for
        /// each card.
        /// </summary>
        private SignInfo[] PrepareSignQueue(DOCSIGNRow docSignRow, out ZFormPartSubSys subSys, out bool isRTFDoc, bool queryFillCmpl, out bool arbitrarySigning, RTFDocumentSignersSide side = RTFDocumentSignersSide.Sender) {
            SignInfo[] signQueue = null;
            isRTFDoc = false;
            subSys = (ZFormPartSubSys)(-1);
            arbitrarySigning = false;
            if (_SubSys == (ZFormPartSubSys)(-1)) {
                // A temporary row's card comes from its CODE: CODE -512 gives card 512. A zero
                // card cannot be resolved and throws.
                long cardCode = docSignRow.CARDCODE > 0 ? docSignRow.CARDCODE : (long)docSignRow.CODE;
                if (cardCode < 0)
                    cardCode = -cardCode;
                if (cardCode <= 0)
                    throw new System.Exception("Couldn't determine a sign complect");
                var reps = ObjHelper.GetReps;
                long formCode = reps.GetFormCodeByCardCode(cardCode);
                // Form code 0 marks an RTF document, whose queue is read for the card and side; a
                // user-routed document reads the recipient side.
                if (formCode == 0) {
                    isRTFDoc = true;
                    var route = ObjHelper.GetRTFs.GetDocRoute(cardCode);
                    signQueue = reps.GetDocSignInfoQueue(cardCode, _Ctx.FirmCode,
                        !_ForResponse || ForceUseSignerQueue, route == RTFDocRoute.User ? RTFDocumentSignersSide.Recipient : RTFDocumentSignersSide.Sender, out var automaticChoice);
                    arbitrarySigning = automaticChoice;
                    // With automatic choice, LoadSignersForQueue builds a new queue with signers
                    // filled in.
                    if (automaticChoice)
                        signQueue = LoadSignersForQueue(signQueue);
                    var rtfSDocType = ObjHelper.GetRTFs.GetSDocType(cardCode);
                    // An RTF document with a document type is cached under that type's subsystem
                    // the first time; later documents of that subsystem still return their own
                    // card queue.
                    if (rtfSDocType != SDoc.None && !automaticChoice) {
                        subSys = rtfSDocType.GetFormPartForSDocType();
                        if (_DocSignQueues.ContainsKey(subSys))
                            return signQueue;
                    } else
                        return signQueue;
                } else {
                    // Forms without a document type use NaklGovQry for government query and answer
                    // forms and Akcept for everything else.
                    var sdocType = formCode.GetSDocTypeByFormCode();
                    if (sdocType == SDoc.None) {
                        if (NaklFunction.IsAnswerGovQryMainTypes(formCode, null) ||
                            NaklFunction.isRequestGovQryMainTypes(formCode, null)) {
                            subSys = ZFormPartSubSys.NaklGovQry;
                        } else {
                            subSys = ZFormPartSubSys.Akcept;
                        }
                    } else {
                        subSys = sdocType.GetFormPartForSDocType();
                    }

                    if (_DocSignQueues.TryGetValue(subSys, out signQueue))
                        return signQueue;
                    signQueue =
                        ObjHelper.SignSettings.GetSignInfoList(_Ctx.FirmCode, subSys);
                }
            } else {
                subSys = _SubSys;

                if (_DocSignQueues.TryGetValue(_SubSys, out signQueue))
                    return signQueue;

                signQueue =
                    ObjHelper.SignSettings.GetSignInfoList(_Ctx.FirmCode, _SubSys);
            }

            // An empty queue with no subsystem at all throws. The Refer subsystem gets a single
            // Recorder step, so it can be signed without configured signers.
            if (signQueue == null || signQueue.Length == 0) {
                if (subSys == (ZFormPartSubSys)(-1) && _SubSys == (ZFormPartSubSys)(-1))
                    throw new InvalidOperationException("#PrepareSignQueue: signQueue is empty");
                if (subSys == ZFormPartSubSys.Refer) // Доверенность представителя может быть без подписантов
                {
                    signQueue = new SignInfo[] { new SignInfo(DocSignState.Recorder) };
                    _DocSignQueues.Add(subSys, signQueue);
                    return signQueue;
                }

                // The subsystem found here becomes fixed for the whole instance, so later rows and
                // the retry use the fixed-subsystem branch.
                if (_SubSys == (ZFormPartSubSys)(-1))
                    _SubSys = subSys;
                // The user is told the sign set is missing; cancel, or any exception while
                // building the message, returns null and no signing happens.
                if (queryFillCmpl) {
                    try {
                        var signsName = DMFEnvironment.GetObject<IReps>()
                                                                               .GetSignsName((int)_SubSys);
                        signsName =
                            $"Відсутні налаштування комплекту підписів \"" + signsName +
                            "\"! \r\nПісля натиснення на кнопку \"Ок\" відбудеться перехід в параметри системи\r\nдля налаштування комплекту підписів.";
                        if (
                            MsgBox.Show(signsName, MessageBoxButtons.OKCancel,
                                   MessageBoxIcon.Error) !=
                            DialogResult.OK)
                            return null;
                    } catch {
                        return null;
                    }

                    _Ctx.ShowFirmParams(FirmParamsPage.SignSettings);
                    // The retry passes false for the prompt, so the user is asked at most once,
                    // and it uses the default sender side. An empty queue that is not prompted for
                    // is cached and returned as it is.
                    return PrepareSignQueue(docSignRow, out subSys, out isRTFDoc, false, out arbitrarySigning);
                }
            }

            _DocSignQueues.Add(subSys, signQueue);
            return signQueue;
        }

        /// <summary>
        /// Builds a new queue where each step without signers, except AnyCorrect, gets a candidate
        /// list. The list holds the firm EDRPOU for Stamp and Person, the director INN for
        /// Director, and the bookkeeper INN for BookKeeper, plus the DRFO of every firm certificate
        /// whose SIGNLEVEL equals the state's numeric value, without duplicates. An empty list
        /// leaves the step's signers null.
        /// </summary>
        private SignInfo[] LoadSignersForQueue(SignInfo[] signQueue) {
            if (signQueue == null || signQueue.Length == 0)
                return signQueue;

            CERTIFDataTable cert;
            var result = new SignInfo[signQueue.Length];
            // The certificate registry is read once for the firm's EDRPOU and reused for every
            // step.
            cert = DMFEnvironment.GetObject<ICert>().GetSertReestr(2, _Ctx.FirmEDRPOU).CERTIF;
            for (var i = 0; i < signQueue.Length; i++) {
                result[i] = new SignInfo(signQueue[i].SignState, signQueue[i].Signers);
                if (result[i].Signers == null || result[i].Signers.Length == 0) {
                    if (result[i].SignState != DocSignState.AnyCorrect) {
                        // The SIGNLEVEL filter uses the integer value of the step's sign state.
                        var certs = cert.Select(string.Format("SIGNLEVEL={0}",
                            (int)result[i].SignState));
                        var list = new List<string>();

                        switch (result[i].SignState) {
                            case DocSignState.Stamp:
                                list.Add(_Ctx.FirmEDRPOU);
                                break;
                            case DocSignState.Director:
                                list.Add(_Ctx.DirINN);
                                break;
                            case DocSignState.BookKeeper:
                                list.Add(_Ctx.BuhINN);
                                break;
                            case DocSignState.Employee:
                                result[i].Signers = null;
                                break;
                            case DocSignState.AnyCorrect:
                                if (_SubSys != ZFormPartSubSys.Payment)
                                    result[i].Signers = null;
                                break;
                            case DocSignState.Person:
                                list.Add(_Ctx.FirmEDRPOU);
                                break;
                        }

                        if (certs.Length != 0) {
                            foreach (var row in certs) {
                                var drfo = row["DRFO"].ToString();
                                if (!string.IsNullOrEmpty(drfo) &&
                                    !list.Contains(drfo))
                                    list.Add(drfo);
                            }
                        }

                        if (result[i].Signers != null) {
                            foreach (var signerDrfo in result[i].Signers) {
                                if (!string.IsNullOrEmpty(signerDrfo) &&
                                    !list.Contains(signerDrfo))
                                    list.Add(signerDrfo);
                            }
                        }

                        // When no candidate is found the step gets null signers; in SignBySk a
                        // null step accepts whatever key signs it first.
                        if (list.Count == 0) {
                            result[i].Signers = null;
                        } else {
                            result[i].Signers = list.ToArray();
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Rebuilds document images for each card in the RTF sign parts that got a sign in this
        /// run, each time passing only that card's latest sign; nothing happens when status saving
        /// is disabled.
        /// </summary>
        private void RefreshImages(List<SignInfoItem> signsList) {
            if (_CannotSaveStatus)
                return;
            // One list with a single slot is reused, and the slot is overwritten for each card.
            var doneSignList = new List<DoneSignInfo> { null };
            foreach (var infoItem in signsList) {
                if (IsRTFSignPart(infoItem.SubSys)) {
                    foreach (var cardCodeDonePair in infoItem.DoneSigns) {
                        doneSignList[0] = cardCodeDonePair.Value;
                        var images = new RtfDocImages(_Ctx, cardCodeDonePair.Key, null,
                            _ForResponse, doneSignList);
                        images.RefreshImages();
                    }
                }
            }
        }

        #region UpdateNextSignSttDetails

        /// <summary>
        /// The step just completed is SIGNNUM - 1, or 0 when SIGNNUM is null. For RTF documents
        /// with a positive card, the next send status comes from the following step's sign state;
        /// after the last step it is SuccessSign only when that step asks to save the next status
        /// and the global NewSignSetting is on. In any other case the largest short value is
        /// stored.
        /// </summary>
        public static void SaveNextStt(SignInfoItem signItem, DOCSIGNRow row) {
            var signNum = row.IsSIGNNUMNull() ? 0 : row.SIGNNUM - 1;
            if (signItem.IsRTFDoc || signItem.SubSys.IsRTFSubSys()) {
                if (row.CARDCODE > 0) {
                    var nextStatus = (DocSendStt)short.MaxValue;

                    // The group's subsystem is switched here, and later IsRTFSignPart checks on
                    // this group see the new value.
                    if (signItem.IsRTFDoc && signItem.SubSys == ZFormPartSubSys.Agreements)
                        signItem.SubSys = ZFormPartSubSys.RTF_CorespondenceControl;
                    // Queue [Director, BookKeeper] with SIGNNUM 1 gives step 0, so the next status
                    // comes from BookKeeper.
                    if (signNum < signItem.SignQueue.Length - 1) {
                        nextStatus = signItem.SignQueue[signNum + 1].SignState.GetSendSttForSignState();
                    } else if (signItem.SignQueue[signNum].SaveNextStt && ObjHelper.GetGlobalConfig.NewSignSetting) {
                        nextStatus = DocSendStt.SuccessSign;
                    }

                    ObjHelper.GetRTFs.SaveNextSendStt(row.CARDCODE, nextStatus);
                }
            }
        }

        /// <summary>
        /// Writes the names of the next signers and the send time into the card. Each DRFO is
        /// looked up among the organisation's persons, and only people who are found are counted.
        /// </summary>
        public static void UpdateNextSignSttDetails(long cardCode, long idOrg, IEnumerable<string> drfos,
            DateTime sendTime) {
            var personsTbl = ObjHelper.GetPersons;
            var personsCount = 0;
            var participants = string.Empty;
            if (drfos != null) {
                foreach (var drfo in drfos) {
                    var found = personsTbl.GetPersonByINNAndIDORG(idOrg, drfo);
                    if (found != null && found.Count > 0) {
                        // The names of the first seven people found are joined with ", "; a person
                        // without a name adds an empty entry.
                        if (personsCount < 7) {
                            if (participants.Count() > 0)
                                participants += ", ";
                            var person = found[0];
                            participants += person.IsNAMENull() ? string.Empty : person.NAME;
                        }
                        personsCount++;
                    }

                }
            }
            // With more than seven found, the seventh name is cut at the last comma and replaced
            // by a count of the rest: nine found leave six names and a suffix with the number 3.
            if (personsCount > 7) {
                participants = participants.Substring(0, participants.LastIndexOf(',')) +
                               $", та {personsCount - 6} інших";
            }

            ObjHelper.GetRTFs.UpdateRDCARDField(cardCode, "NEXTSIGNERFIO", participants);
            ObjHelper.GetRTFs.UpdateRDCARDField(cardCode, "NEXTSIGNERSENDTIME", sendTime);
        }

        #endregion

        /// <summary>
        /// Marks the four RTF sign parts; for these SignBySk does not save sign images, and
        /// RefreshImages rebuilds the document images instead.
        /// </summary>
        public static bool IsRTFSignPart(ZFormPartSubSys part) {
            switch (part) {
                case ZFormPartSubSys.RTFDocuments:
                case ZFormPartSubSys.RTF_Payment:
                case ZFormPartSubSys.RTF_PaymentRequest:
                case ZFormPartSubSys.RTF_CorespondenceControl:
                    return true;
                default:
                    return false;
            }
        }
    }
}
