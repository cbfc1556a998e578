using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using DMF.Config;
using DMF.Document;
using ZvitData;
using ZvitDocFlowInterface.Rst;
using ZvitInterface;
using ZvitInterface.Adm;
using ZvitInterface.Doc;
using ZvitInterface.DocFlow;
using ZvitInterface.ExeCryptor;
using ZvitInterface.RTFDoc;
using ZvitShared;
using ZvitShared.Mechanics;
using ZvitShared.Resource;
namespace ZvitShared.Helpers
{
    /// <summary>
    /// Static helper with no instance state; the only shared data are the lookup lists and the
    /// default filter array at the end, plus the menu state carried by the Ctx passed to each call.
    /// </summary>
    public static class PossibleActionsPreparer
    {
        /// <summary>
        /// Column name of the RD card field read in UpdateMenuStatus; when it holds a send status,
        /// that value decides the ri status before the document-params service is asked.
        /// </summary>
        private const string NEXTSIGNSTT = "NEXTSIGNSTT";
        /// <summary>
        /// Dispatches on FormCode: 0 means an RTF document, Gnau Kvt and risk-answer forms get
        /// default labels from DocPropsHelperCom, forms whose form part is ETTN go to
        /// DocPropsHelperETtn, and every other code goes to the nakl path. docOperFilter is used
        /// only by the RTF path and ERPAvailable only by the nakl path.
        /// </summary>
        public static void FillTabAction(Ctx context,
                                           ZDocumentImplData propDocData,
                                           RTFDocRoute route,
                                           IRTFDocOperFilter docOperFilter,
                                           bool ERPAvailable,
                                           bool forOpenedDoc,
                                           ActionTextReceiveDelegate receiveActionText)
        {
            if (propDocData.FormCode == 0)
                FillTabActionRTF(context, propDocData, route, docOperFilter, receiveActionText);
            else if (NaklFunction.isGnauKvtDoc(propDocData.FormCode) || NaklFunction.IsGnauRiskAnswerDoc(propDocData.FormCode))
            {
                string actionText;
                string labelState;
                string actionCaption;

                // Default labels are built with the route forced to In, no enabled operations and
                // delegates that always answer true, so the result depends on the card's send
                // status, status and trash flag. In trash here means INTRASH is non-null and
                // non-zero, while the RTF and nakl paths use INTRASH of at least 1.
                DocPropsHelperCom.SetDefaultActionLabels(context.FirmCode, propDocData.FCardCode, propDocData.FormCode, propDocData.FDocSendStt,
                                                  propDocData.FStatus, EnableOperations.None, true, false, false, false, false,
                                                  !propDocData.FCardData.IsINTRASHNull() && propDocData.FCardData.INTRASH != 0,
                                                  -1, (int)RTFDocRoute.In, true, forOpenedDoc, out actionText, out labelState, out actionCaption,
                                                  SubSystems.ZManagerRevision | SubSystems.ZMessages | SubSystems.Templates, context.IdUser,
                                                  context.DemoMode, false, false, false, 
                                                  (ss, st, showMsg) => true,
                                                  (ss) => true
                                                  );

                // An empty caption is replaced by a fixed Ukrainian text, so these forms never
                // show a blank action area.
                if (string.IsNullOrEmpty(actionCaption))
                    actionCaption = "Відсутні";
                // The callback is optional in this branch and in the e-TTN branch below; when it
                // is null the labels are built and then dropped.
                if (receiveActionText != null)
                    receiveActionText(labelState, actionCaption);
            }
            else if (propDocData.FormCode.GetFormPartByFormCode() == ZFormPartSubSys.ETTN)
            {
                // An e-TTN's links come from its sending and document-flow states.
                DocPropsHelperETtn.SetDefaultActionLabels(context.FirmCode, propDocData.FCardCode, propDocData.FormCode, propDocData.FDocSendStt,
                                                  propDocData.FStatus, EnableOperations.None, false, false, false, false, false,
                                                  !propDocData.FCardData.IsINTRASHNull() && propDocData.FCardData.INTRASH != 0,
                                                  -1, (int)route, true, forOpenedDoc, out string actionText, out string labelState, out string actionCaption,
                                                  SubSystems.ZManagerRevision | SubSystems.ZMessages | SubSystems.Templates, context.IdUser,
                                                  context.DemoMode, false, false, false, null, null, null);
                // Same optional-callback rule; unlike the branch above, the e-TTN helper receives
                // the real route and null delegates.
                if (receiveActionText != null)
                    receiveActionText(labelState, actionCaption);
            }
            else
                FillTabActionNakl(context, propDocData, route, receiveActionText, ERPAvailable, forOpenedDoc);
        }
        /// <summary>
        /// FillNaklTabAction's first out is the link list and its second the state caption, so the
        /// local actionCaption holds links and actionText holds the state; the callback therefore
        /// receives the state first, as in the RTF path.
        /// </summary>
        public static void FillTabActionNakl(Ctx context,
                                                ZDocumentImplData propDocData,
                                                RTFDocRoute route,
                                                ActionTextReceiveDelegate receiveActionText,
                                                bool ERPAvailable,
                                                bool forOpenedDoc)
        {
            StringBuilder actionCaption;
            StringBuilder actionText;

            FillNaklTabAction(context, propDocData, route, ERPAvailable, forOpenedDoc, out actionCaption, out actionText);

            receiveActionText(actionText.ToString(), actionCaption.ToString());
        }
        /// <summary>
        /// Works out an RTF document's state and links. A blocked document gets only a message and
        /// an archived one only its archive caption; otherwise statuses are reread from the
        /// repository, the signing queue is loaded for in-progress statuses, and the work goes to
        /// UpdatePctMenuStatus for PCT-part templates or UpdateMenuStatus for all others. Operation
        /// filters may then override both strings before the callback is invoked.
        /// </summary>
        public static void FillTabActionRTF(Ctx context,
                                              ZDocumentImplData propDocData,
                                              RTFDocRoute route,
                                              IRTFDocOperFilter docOperFilter,
                                              ActionTextReceiveDelegate receiveActionText)
        {
            if (propDocData.IsBlocked)
            {
                // Blocked by another user's edit: a fixed caption, an empty link list and no menu
                // changes.
                receiveActionText("Документ редагується іншим користувачем", string.Empty);
            }
            else
            {
                string actionCaption = string.Empty;
                string actionText = string.Empty;
                // Archived documents stop here, before any repository status lookup, so no menu is
                // touched for them.
                if (propDocData.IsArchivedDoc)
                {
                    // The callee's parameters are (actionText, actionCaption): it fills
                    // actionCaption with the archive caption and actionText with NDLimited, so the
                    // callback below receives caption then links like the other branches.
                    SetArchivesActionIfNeeded(propDocData.FCardCode, ref actionText, ref actionCaption);
                    receiveActionText(actionCaption, actionText);
                    return;
                }
                int sendSttValue, docStatusValue;
                // Statuses come from the repository rather than propDocData.FDocSendStt or
                // FStatus, so a document whose status changed after it was loaded is shown with
                // its current status.
                ObjHelper.GetReps.GetDocStatuses(propDocData.FCardCode, out sendSttValue, out docStatusValue);
                DocSendStt sendStt = (DocSendStt)sendSttValue;
                DocStatus docStatus = (DocStatus)docStatusValue;
                // In trash means INTRASH is set and at least 1; null, 0 or a negative value count
                // as not in trash.
                bool inTrash = !propDocData.FCardData.IsINTRASHNull() && !(propDocData.FCardData.INTRASH < 1);
                // Stays null for statuses outside the list below; GetNextSign then returns Unknown
                // and UpdateMenuStatus treats the document as having no pending signers.
                IList<SignInfo> signQueueList = null;
                if (sendStt == DocSendStt.None ||
                    sendStt == DocSendStt.Unsigned ||
                    sendStt == DocSendStt.Confirmation ||
                    sendStt == DocSendStt.SignStart ||
                    sendStt == DocSendStt.Negotiation ||
                    sendStt == DocSendStt.SnSign ||
                    sendStt == DocSendStt.ReceivedForApproval ||
                    sendStt == DocSendStt.Academy ||
                    sendStt == DocSendStt.AgreementManual ||
                    sendStt == DocSendStt.SAgreementManual ||
                    sendStt == DocSendStt.DMSignManual ||
                    sendStt == DocSendStt.BuhSignManual ||
                    sendStt == DocSendStt.StampSignManual ||
                    sendStt == DocSendStt.NegotationResponsible ||
                    sendStt == DocSendStt.AcademyResponsible ||
                    sendStt == DocSendStt.WaitReception ||
                    sendStt == DocSendStt.SignSended)
                {
                    // Outgoing documents read the left-hand signer side, incoming ones the
                    // right-hand side.
                    signQueueList = ObjHelper.GetReps.GetDocSignInfoQueue(propDocData.FCardCode, context.FirmCode, route == RTFDocRoute.Out ? RTFDocumentSignersSide.Lhs : RTFDocumentSignersSide.Rhs);
                }
                bool pctDoc = false;
                string charCode = null;
                // The template card is read only for an RTF template with a loaded data set
                // holding at least one RDCARD row; otherwise pctDoc stays false and charCode null,
                // which also makes is1C false further down.
                if (propDocData.FTmpl is ZRTFTemplateImplData zDocData && zDocData.TmplDS != null && zDocData.TmplDS.RDCARD.Count > 0)
                {
                    ZRTFTemplateImplData zRTFTemplateImplData = propDocData.FTmpl as ZRTFTemplateImplData;
                    if (!zRTFTemplateImplData.TmplDS.RDCARD[0].IsPARTCODENull())
                    {
                        // A null PARTCODE counts as not PCT.
                        pctDoc = (zRTFTemplateImplData.TmplDS.RDCARD[0].PARTCODE == (int)RTFDocSpecPartCodes.PCT);
                    }
                    // CHARCODE is read through the indexer and ToString, so a DBNull value becomes
                    // an empty string rather than null, and the read-only check below still runs
                    // for it.
                    charCode = zRTFTemplateImplData.TmplDS.RDCARD[0]["CHARCODE"].ToString();
                }
                if (pctDoc)
                {
                    // PCT templates use the contract-style variant, which takes neither the
                    // read-only template flag nor propDocData.
                    UpdatePctMenuStatus(context, sendStt, docStatus, signQueueList, route, ref actionCaption, ref actionText, true, inTrash);
                }
                else
                {
                    // Manual signing statuses are translated into the plain signing status of
                    // whoever is awaited, so UpdateMenuStatus shows its normal signing links and
                    // titles for them.
                    if (sendStt == DocSendStt.StampSignManual || sendStt == DocSendStt.DMSignManual || sendStt == DocSendStt.BuhSignManual || sendStt == DocSendStt.AgreementManual || sendStt == DocSendStt.SAgreementManual)
                    {
                        if ((propDocData) != null)
                        {
                            DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ISignSettings));
                            int end_stt, current_num;
                            // current_num is the repository's signature counter, used below as an
                            // index into the queue; -1 is mapped to None.
                            ObjHelper.GetReps.GetDocSendSttAndSignNum(propDocData.FCardCode, out end_stt, out current_num);
                            DocSignState signWaitFor = DocSignState.None;
                            // Chooses the awaited entry: a counter at or past the end of a
                            // non-empty queue selects the last entry, a counter inside the queue
                            // selects that entry. Example: queue [Buh, Chief, Stamp] with
                            // current_num 1 waits for Chief; with current_num 3 it waits for
                            // Stamp.
                            if (current_num >= signQueueList.Count && signQueueList.Count > 0)
                                signWaitFor = signQueueList[signQueueList.Count - 1].SignState;
                            else if (current_num != -1 && current_num < signQueueList.Count)
                                signWaitFor = signQueueList[current_num].SignState;
                            // Mapping: -1 gives None, Chief gives Confirmation, Buh gives
                            // Unsigned, Stamp gives SignStart, Employee gives SnSign. Any other
                            // awaited state keeps the manual status, which UpdateMenuStatus
                            // handles in its signing case anyway. Continuing the example, Chief
                            // turns the status into Confirmation.
                            if (current_num == -1)
                                sendStt = DocSendStt.None;
                            else if (signWaitFor == DocSignState.Chief)
                                sendStt = DocSendStt.Confirmation;
                            else if (signWaitFor == DocSignState.Buh)
                                sendStt = DocSendStt.Unsigned;
                            else if (signWaitFor == DocSignState.Stamp)
                                sendStt = DocSendStt.SignStart;
                            else if (signWaitFor == DocSignState.Employee)
                                sendStt = DocSendStt.SnSign;
                        }
                    }
                    // Read-only template check on the card's charcode with the RTFDoc option; when
                    // true, UpdateMenuStatus withholds edit, send and trash rights.
                    bool is1C = (charCode != null) && ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, charCode, NaklOpt.RTFDoc);
                    // showOpenAction is true, so an open link is put first when viewing is allowed
                    // and the document is not in trash; partner sending is not disabled here.
                    UpdateMenuStatus(context, sendStt, docStatus, signQueueList, route, ref actionCaption, ref actionText, true, inTrash, is1C, false, propDocData);
                }
                // Runs after the menu helpers, so a filter that reports handling overwrites
                // whatever links and caption they produced; it sees the possibly remapped sendStt.
                SetSpecialActionIfNeeded(propDocData, sendStt, docStatus, docOperFilter, ref actionText, ref actionCaption);
                receiveActionText(actionCaption, actionText);
            }
        }
        /// <summary>
        /// Read on every use, so a change of the global interop mode takes effect at once.
        /// </summary>
        private static bool IsProg1C => ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.Prog1C;
        /// <summary>
        /// Templates whose charcode is in this list get their send menus disabled and their link
        /// list replaced by NDLimited at the end of UpdateMenuStatus, whatever their status.
        /// </summary>
        private static readonly List<string> RTFCharcodeWithBlockedActions = new List<string> {"PD010125"}; 
        /// <summary>
        /// Builds an RTF document's state caption (stLabel) and link list (actionTextBr) and
        /// toggles menus in stages: access flags, a switch on the send status that sets menus,
        /// links and a title, a block that appends signer and delivery details from the ri status,
        /// and final steps for print queries, Cancel, the open link, bank-document sign settings
        /// and blocked charcodes. An exception inside the first try block ends that stage but keeps
        /// what was appended so far, and the later stages still run. actionCaption receives the
        /// caption and actionText the links.
        /// </summary>
        public static void UpdateMenuStatus(Ctx context, DocSendStt docSendStt, DocStatus docStatus, IList<SignInfo> signQueueList, RTFDocRoute route, ref string actionCaption, ref string actionText, bool showOpenAction, bool inTrash, bool isReadOnlyTmpl, bool disableSendPartner, ZDocumentImplData propDocData)
        {
            bool hasSettingForBankDoc = false;
            bool seeAlso = false;
            // Only templates with charcode SEVOVV count as educational; for them the purpose type
            // is read from the ISevOvv service and later gates answer links and the copy menu.
            bool isPurposeEducational = (propDocData.FTmpl is ZRTFTemplateImplData ZRTFTmpl) && ZRTFTmpl.CharCode == "SEVOVV";
            var purpType = isPurposeEducational ? DMFEnvironment.GetObject<ISevOvv>().GetPurpTypeByCardCode(propDocData.FCardCode) : SEVOVV_PurpType.Unknown;
            // May be null; most template-dependent links below require a non-null template.
            var template = propDocData.GetRTFTemplate(context.IdUser);
            // True only for a single-sided template whose charcode is not MULTIDOC; required for
            // the first-sign send link.
            bool noMultiSignSidesAndDocType = template != null && !string.Equals(template.Charcode, "MULTIDOC") && !template.HasMultiSides;
            // False for the two SDoc types excluded in IsShow1stSignBySDOCTYPE.
            bool firstSignBySDocType = IsShow1stSignBySDOCTYPE(propDocData.FCardCode);
            StringBuilder stLabel = new StringBuilder();
            StringBuilder actionTextBr = new StringBuilder();

            // Appends one link line as DOT, text, BR. Every link in this method goes through this
            // helper or the open-link prefix, so clearing actionTextBr removes all links built so
            // far.
            void AddActionTextAsDotItem(string sAction)
            {
                actionTextBr.Append(DocEditAction.DOT);
                actionTextBr.Append(sAction);
                actionTextBr.Append(DocEditAction.BR);
            }

            // The left-hand queue is read here whatever the route; it feeds the list of
            // outstanding signers and the all-signed check after the switch.
            SignInfo[] signList = (ObjHelper.GetReps.GetDocSignInfoQueue(propDocData.FCardCode, context.FirmCode, RTFDocumentSignersSide.Lhs));
            // Sub-system set used for every access check in this method.
            SubSystems ss = SubSystems.ZManagerRevision | SubSystems.ZMessages | SubSystems.Templates;
            bool allowDoc;
            bool allowSent;
            bool allowMoveToTrash;
            // Documents with the REF_SIGNED_STATE flag bit never get the edit-revision link; a
            // null FLAGS counts as unset.
            bool isSignedByReference = propDocData.FCardData.IsFLAGSNull() ? false : (propDocData.FCardData.FLAGS & (int)RepDocFlags.REF_SIGNED_STATE) != 0;
            // Index of the next signer in the queue; GetNextSign uses it directly, so a value
            // equal to the queue length means nobody is left.
            int signNum = ObjHelper.GetReps.GetSignNum(propDocData.FCardCode);
            // Outgoing documents need ViewOut and incoming ones ViewIn, both for sending and for
            // viewing.
            SettingsType sentSettingsType = (route == RTFDocRoute.Out) ? SettingsType.ViewOut : SettingsType.ViewIn;
            // A read-only template removes editing, sending and trash rights; otherwise demo mode
            // alone is enough for allowDoc.
            if (!isReadOnlyTmpl)
            {
                allowDoc = context.DemoMode || SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMain, false);
                allowSent = SubSystemAccessShared.IsAccess(context, ss, sentSettingsType, false);
                allowMoveToTrash = SubSystemAccessShared.IsAccess(context, ss, SettingsType.SendOut, false);
            }
            else
            {
                allowDoc = false;
                allowSent = false;
                allowMoveToTrash = false;
            }
            // Viewing is checked even for read-only templates; without it no open link is offered
            // and read-only form menus may be hidden further down.
            bool allowView = SubSystemAccessShared.IsAccess(context, ss, sentSettingsType, false);
            if (!allowView)
                showOpenAction = false;
            // Note-adding gates the edit link in draft and signing states and, for returned
            // outgoing documents, the edit and copy menus.
            bool allowAddNote = !isReadOnlyTmpl && SubSystemAccessShared.IsAccess(context, ss, SettingsType.IncomeAddNote, false);

            // The caller can forbid partner sending; this drops allowDoc and with it every sign,
            // send and accept link that depends on it.
            if (disableSendPartner)
            {
                allowDoc = false;
            }

            if (allowDoc)
            {
                if (docSendStt != DocSendStt.SentToWatch && route == RTFDocRoute.In && seeAlso)
                    AddActionTextAsDotItem(RTFDocRes.SendToAnyAddress);
            }
            bool oldShowMenu;
            bool docIsIncompletedClosingDocument;
            try
            {
                // First-sign condition from the mail filter: in signing states it swaps the sign
                // link for the accept link and withholds the send link, and in drafts it allows
                // the edit link for a read-only document.
                bool firstSign = RTFDocMailFilterHelper.IsFirstSignCondition(propDocData.FCardCode);
                // Keeps the sign or response hyperlink to at most one even when several branches
                // could add it.
                bool hrefAdded = false;

                // The caption starts with a bullet; the title chosen in the switch follows
                // directly after it.
                stLabel.Append(DocEditAction.DOT);
                // In 1C interop mode, any document that has left the None status loses the FS send
                // menus: they are disabled, hidden and marked invisible.
                if (IsProg1C && docSendStt != DocSendStt.None)
                {
                    RTFDocMenusShared.DisableMenu(context, new string[] { "sendFS", "btSendFS" });
                    RTFDocMenusShared.HideMenu(context, new string[] { "sendFS", "btSendFS" });
                    RTFDocMenusShared.UpdateMenuStatusVisible(context, false, new string[] { "sendFS", "btSendFS" });
                }
                SignInfo nextSign;
                switch (docSendStt)
                {
                    // Not yet in signing; the next signer is found by signNum, except in
                    // Negotiation-type lookups inside GetNextSign.
                    case DocSendStt.None:
                    case DocSendStt.DraftNegotationRes:
                        {
                            nextSign = GetNextSign(docSendStt, signQueueList, signNum);
                            // Draft menus: copy, signing and sending are enabled; accept, reject,
                            // discuss, edit and resend are disabled.
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_2", "RtfOp_7", "btDiscuss", "RtfOp_5", "btAccept", "RtfOp_6", "btEdit", "btReject", "btSendAgain" });
                            RTFDocMenusShared.EnableMenu(context, new string[] { "copy", "RtfOp_1", "RtfOp_3", "RtfOp_4", "btSign" });
                            RTFDocMenusShared.EnableMenu(context, new string[] { "btSend" });
                            // The edit link is offered only for a read-only document that meets
                            // the first-sign condition and when notes may be added.
                            if (allowAddNote && firstSign && propDocData.ReadOnly)
                            {
                                AddActionTextAsDotItem(DocResource.EditAction);
                            }

                            // addDocCheck means the document must pass a check before it can be
                            // signed; linkConfirm keeps the two blocks below from adding the
                            // approve link twice.
                            bool addDocCheck = false;
                            bool linkConfirm = false;
                            if (allowSent && !seeAlso)
                            {
                                if ((propDocData) != null )
                                {             
                                    var cs = CtxDetached.GetMainOrgInstance(context).RTFSignerChecker;
                                    if (template != null)
                                    {
                                        // A check is needed for bank-document templates, templates
                                        // with a check script, templates with signer-check fields
                                        // when a signer checker exists for the main organisation,
                                        // or incoming documents with partner signer-check fields.
                                        addDocCheck = NaklFunction.IsBankDoc(template.Charcode) || template.HasCheckScript
                                            || (cs != null && template.SignChekerFields.Count > 0)
                                            || (route == RTFDocRoute.In && template.PartnerSignChekerFields.Count > 0);
                                    }
                                }
                                // The check link itself needs only allowSent and a template that
                                // calls for a check.
                                if (addDocCheck)
                                    AddActionTextAsDotItem(DocEditAction.DocCheck);
                            }
                            if (allowDoc)
                            {
                                // For-signing links appear when no check is needed or the check
                                // has run, with errors or not. Example: addDocCheck true and
                                // status Error gives only the for-sign link and a sign hyperlink;
                                // status Checked also reaches the second block and adds sign and
                                // send.
                                if (!addDocCheck || docStatus == DocStatus.Error || docStatus == DocStatus.Checked)
                                {
                                    // When the next signer is ApprovedBySignatoryAndFormerHead the
                                    // approve link replaces for-sign, and the hyperlink becomes a
                                    // response hyperlink.
                                    if (nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead)
                                    {
                                        if (!linkConfirm)
                                            AddActionTextAsDotItem(DocResource.ApproveAction);
                                        linkConfirm = true;
                                    }
                                    else
                                        AddActionTextAsDotItem(DocResource.ForSignAction);
                                    // The hyperlink needs SignHRefEnabled, a template and a
                                    // non-educational document; hrefAdded limits it to one.
                                    if (context.SignHRefEnabled && !hrefAdded && template != null && !isPurposeEducational)
                                    {
                                        hrefAdded = true;
                                        AddActionTextAsDotItem(nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead? DocResource.RespHrefAction : DocResource.SignHrefAction);
                                    }
                                }
                                // Signing and sending need a passed check or no check at all; an
                                // Error status stops before this block.
                                if (!addDocCheck || docStatus == DocStatus.Checked)
                                {
                                    if (nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead)
                                    {
                                        if (!linkConfirm)
                                            AddActionTextAsDotItem(DocResource.ApproveAction);
                                        linkConfirm = true;
                                    }
                                    else
                                        AddActionTextAsDotItem(DocResource.SignAction);
                                    if (context.SignHRefEnabled && !hrefAdded && template != null && !isPurposeEducational && nextSign.SignState != DocSignState.ApprovedBySignatoryAndFormerHead)
                                    {
                                        hrefAdded = true;
                                        AddActionTextAsDotItem(DocResource.SignHrefAction);
                                    }
                                    // Send follows sign in the same pass, so a checked draft shows
                                    // sign and send together.
                                    AddActionTextAsDotItem(DocResource.SendAction);
                                }
                            }
                            // The first-sign send link is limited to new outgoing single-sided
                            // documents whose SDoc type allows it.
                            if (allowDoc && docSendStt == DocSendStt.None && route == RTFDocRoute.Out && noMultiSignSidesAndDocType && firstSignBySDocType)
                            {
                                AddActionTextAsDotItem(DocResource.SendDocForTheFirstSignAction);
                            }

                            // The title follows the check status; New and Exported share one
                            // title, and statuses not listed add none.
                            switch (docStatus)
                            {
                                case DocStatus.New:
                                case DocStatus.Exported:
                                    stLabel.Append(DocResource.TitleNew);
                                    break;
                                case DocStatus.Imported:
                                    stLabel.Append(DocResource.TitleImported);
                                    break;
                                case DocStatus.Checked:
                                    stLabel.Append(DocResource.TitleChecked);
                                    break;
                                case DocStatus.Error:
                                    stLabel.Append(DocEditAction.TitleError);
                                    break;
                            }
                            break;
                        }
                    // Signing in progress, including the manual statuses remapped by
                    // FillTabActionRTF and documents imported for signing.
                    case DocSendStt.Unsigned:
                    case DocSendStt.Confirmation:
                    case DocSendStt.SignStart:
                    case DocSendStt.Negotiation:
                    case DocSendStt.SnSign:
                    case DocSendStt.AgreementManual:
                    case DocSendStt.SAgreementManual:
                    case DocSendStt.DMSignManual:
                    case DocSendStt.BuhSignManual:
                    case DocSendStt.StampSignManual:
                    case DocSendStt.ImportedForSign:
                    case DocSendStt.Academy:
                    case DocSendStt.NegotationResponsible:
                    case DocSendStt.AcademyResponsible:
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_6", "RtfOp_5", "btAccept", "btReject", "RtfOp_7", "btDiscuss", "btSendAgain" });
                            if (IsProg1C)
                            {
                                RTFDocMenusShared.DisableMenu(context, new string[] { "sendFS", "btSendFS" });
                            }
                            // Edit and signing menus are enabled; new-document, accept, reject,
                            // discuss and resend menus are disabled.
                            RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "btEdit" });

                            nextSign = GetNextSign(docSendStt, signQueueList, signNum);
                            // Guard and ApprovedBySignatoryAndFormerHead signers respond rather
                            // than sign, which changes both the link and the title.
                            bool isResponse = nextSign.SignState == DocSignState.Guard || nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead;

                            // A sign, accept or response link needs a known next signer, a
                            // non-empty queue and allowDoc; otherwise the sign menus are disabled.
                            // With signNum equal to the queue length GetNextSign returns Unknown
                            // (Negotiation aside, which takes the first entry), so a fully signed
                            // document loses its sign menu here.
                            if (nextSign.SignState != DocSignState.Unknown && signQueueList != null && signQueueList.Count > 0 && allowDoc)
                            {
                                string actionText1;
                                // Response wins over first-sign, which wins over the plain sign
                                // link.
                                if (isResponse)
                                    actionText1 = DocResource.RespAction;
                                else if (firstSign)
                                    actionText1 = DocResource.AcceptAction;
                                else
                                    actionText1 = DocResource.SignAction;
                                AddActionTextAsDotItem(actionText1);
                                
                                if (context.SignHRefEnabled && !hrefAdded && !isPurposeEducational)
                                {
                                    hrefAdded = true;
                                    AddActionTextAsDotItem(isResponse ? DocResource.RespHrefAction : DocResource.SignHrefAction);
                                }
                            }
                            else
                            {
                                RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_3", "btSign" });
                            }
                            // In 1C interop mode, templates with charcode 16 cannot be signed,
                            // sent or edited from these buttons.
                            if (IsProg1C && template.Charcode == "16")
                            {
                                RTFDocMenusShared.DisableMenu(context, new string[] { "btSign", "btSend", "btSendFS", "btEdit" });
                            }
                            // Documents imported for signing get a sign or response link without
                            // the allowDoc check, plus one hyperlink if none was added yet.
                            if (docSendStt == DocSendStt.ImportedForSign)
                            {
                                AddActionTextAsDotItem(isResponse ? DocResource.RespAction : DocResource.SignAction);
                                if (context.SignHRefEnabled && !hrefAdded)
                                {
                                    hrefAdded = true;
                                    AddActionTextAsDotItem(isResponse ? DocResource.RespHrefAction : DocResource.SignHrefAction);
                                }
                            }
                            // The send link is withheld while the first-sign condition holds.
                            if (allowDoc && !firstSign)
                            {
                                AddActionTextAsDotItem(DocResource.SendAction);
                            }
                            // SetToBeSignedByReference is called for its result here; the edit
                            // link appears only when it returns false.
                            if (allowAddNote && !ObjHelper.GetReps.SetToBeSignedByReference(propDocData.FCardCode))
                            {
                                AddActionTextAsDotItem(DocResource.EditAction);
                            }

                            // Imported-for-sign has its own title; other states are titled by who
                            // signs next, and a finished queue (Unknown with entries) gets the
                            // signed title.
                            if (docSendStt == DocSendStt.ImportedForSign)
                            {
                                stLabel.Append(ZvitSharedResource.SignDocImported);
                            }
                            else
                            {
                                switch (nextSign.SignState)
                                {
                                    case DocSignState.Employee:
                                        stLabel.Append(DocResource.TitleForEmplSign);
                                        break;
                                    case DocSignState.Buh:
                                        stLabel.Append(DocResource.TitleForBuhSign);
                                        break;
                                    case DocSignState.Chief:
                                        stLabel.Append(DocResource.TitleForDirSign);
                                        break;
                                    case DocSignState.ApprovedBySignaturyMan:
                                        stLabel.Append(DocResource.TitleForAnybodyNotStampSign);
                                        break;
                                    case DocSignState.Stamp:
                                        stLabel.Append(DocResource.TitleForStampSign);
                                        break;
                                    case DocSignState.Guard:
                                    case DocSignState.ApprovedBySignatoryAndFormerHead:
                                        stLabel.Append(DocResource.TitleForResponse);
                                        break;
                                    case DocSignState.Unknown:
                                        if (signQueueList != null && signQueueList.Count != 0)
                                            stLabel.Append(DocResource.TitleSigned);
                                        break;
                                }
                            }
                            break;
                        }
                    // Rejected by the converting side: outgoing documents may only be edited,
                    // incoming ones may be revised and discussed.
                    case DocSendStt.DenidedConvertor:
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_6", "RtfOp_5", "btAccept", "btReject", "RtfOp_7", "btDiscuss", "btSendAgain" });
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend" });
                            RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy", "btEdit" });

                            if (route == RTFDocRoute.Out)
                            {
                                AddActionTextAsDotItem(DocResource.EditAction);
                            }
                            else
                            {
                                // Revision of an incoming document is allowed outside OldREGGate
                                // for templates that do not forbid editing and are single-sided.
                                if (ObjHelper.GetGlobalConfig.PrgSubType != GlobalCfgPrgSubType.OldREGGate && template != null && !template.HasForbidEdition && !template.HasMultiSides)
                                {
                                    RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy" });
                                    if (allowView && allowDoc && !seeAlso && !isSignedByReference && !isPurposeEducational)
                                    {
                                        AddActionTextAsDotItem(DocResource.EditRevisionAction);
                                    }
                                }
                                // Discussion needs allowDoc or demo mode plus the
                                // EditMessRecepTmpl right.
                                if (allowDoc || context.DemoMode)
                                {
                                    if (!seeAlso && SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMessRecepTmpl, false))
                                    {
                                        AddActionTextAsDotItem(DocResource.DiscussAction);
                                    }
                                }
                            }
                            // A fixed Ukrainian title is used here instead of a resource text.
                            stLabel.Append("Візування відхилено");
                        }
                        break;
                    // Sent or finished exchange: only copy stays enabled, and further links depend
                    // on the sub-status.
                    case DocSendStt.Sent:
                    case DocSendStt.Delivered:
                    case DocSendStt.Errors:
                    case DocSendStt.Success:
                    case DocSendStt.Returned:
                    case DocSendStt.DeliveredByMail:
                    case DocSendStt.SentAgain:
                    case DocSendStt.SentForFirstSign:
                    {
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_5", "btAccept", "btReject", "RtfOp_6", "RtfOp_7", "btDiscuss", "btEdit", "btSendAgain" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "copy" });

                        // Users with receive-all access can check for replies.
                        if (SubSystemAccessShared.IsAccessReceiveAll(context))
                        {
                            AddActionTextAsDotItem(DocEditAction.CheckRpl);
                        }
                        switch (docSendStt)
                        {
                            case DocSendStt.Sent:
                            case DocSendStt.SentAgain:
                            case DocSendStt.SentForFirstSign:
                                {
                                    var titleText = docSendStt == DocSendStt.SentForFirstSign
                                        ? DocResource.TitleSentForTheFirstSignature
                                        : DocResource.TitleSent;
                                    stLabel.Append(titleText);
                                    // Resend and the URL link are not offered for educational
                                    // documents or read-only templates; resend also needs a
                                    // single-sided template and allowDoc, while the URL link needs
                                    // neither. A null template counts as single-sided.
                                    if (!isPurposeEducational && !isReadOnlyTmpl)
                                    {
                                        if (!(template?.HasMultiSides == true) && allowDoc)
                                        {
                                            RTFDocMenusShared.EnableMenu(context, new string[] { "btSendAgain" });
                                            AddActionTextAsDotItem(DocEditAction.DocSendSent);
                                        }
                                        AddActionTextAsDotItem(DocEditAction.DocSendUrl);
                                    }
                                    break;
                                }
                            case DocSendStt.Delivered:
                            case DocSendStt.Errors:
                            case DocSendStt.Success:
                            case DocSendStt.DeliveredByMail:
                                {
                                    stLabel.Append(DocResource.TitleDelivered);
                                    // Delivered-type statuses allow resend only, with the same
                                    // limits; a null template again counts as single-sided.
                                    if (!isPurposeEducational && !isReadOnlyTmpl && template?.HasMultiSides != true && allowDoc)
                                    {
                                        RTFDocMenusShared.EnableMenu(context, new string[] { "btSendAgain" });
                                        AddActionTextAsDotItem(DocEditAction.DocSendSent);
                                    }
                                    break;
                                }
                            case DocSendStt.Returned:
                                {
                                    stLabel.Append(DocResource.TitleReturned);
                                    break;
                                }
                        }
                        // Outgoing sent documents can be revoked unless educational or on a
                        // read-only template.
                        if (route == RTFDocRoute.Out && !isPurposeEducational && !isReadOnlyTmpl)
                        {
                            AddActionTextAsDotItem(RTFDocRes.LnkRevoke);
                        }
                        break;
                    }
                    // Accepted, or waiting for the counterparty: only copy and RtfOp_6 stay
                    // enabled and no link is added here, though Cancel may be added later for
                    // Accepted.
                    case DocSendStt.Accepted:
                    case DocSendStt.WaitForReception:
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "btSendFS", "RtfOp_5", "btAccept", "btReject", "RtfOp_7", "btDiscuss", "btEdit", "btSendAgain" });
                            RTFDocMenusShared.EnableMenu(context, new string[] { "copy", "RtfOp_6" });

                            var titleText = docSendStt == DocSendStt.WaitForReception
                                        ? DocResource.TitleWaitingForTheSenderCounterpartyToSign
                                        : DocResource.TitleAccepted;

                            stLabel.Append(titleText);
                            break;
                        }
                    // Received for first signature: the accept, reject and discuss menus follow
                    // allowDoc, while the links also need the EditMessRecepTmpl right.
                    case DocSendStt.WaitReception:
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_6", "btEdit", "btSendAgain" });
                            if (allowDoc)
                            {
                                RTFDocMenusShared.EnableMenu(context, new string[] { "RtfOp_5", "btAccept", "btReject", "RtfOp_7", "btDiscuss" });
                            }
                            if (allowDoc || context.DemoMode)
                            {
                                if (!seeAlso)
                                {
                                    nextSign = GetNextSign(docSendStt, signQueueList, signNum);

                                    if (SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMessRecepTmpl, false))
                                    {
                                        // Response-type signers get an extra approve-incoming link
                                        // ahead of accept.
                                        if (nextSign.SignState == DocSignState.Guard || nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead)
                                            AddActionTextAsDotItem(DocResource.ApproveIncoming);
                                        AddActionTextAsDotItem(isPurposeEducational ? DocResource.AcceptActionSev : DocResource.AcceptAction);
                                        if (route == RTFDocRoute.In)
                                        {
                                            AddActionTextAsDotItem(isPurposeEducational ? DocResource.DiscussActionSev : DocResource.DiscussAction);
                                            // Educational documents whose purpose type is below
                                            // Documentation can also be answered; the comparison
                                            // relies on the enum's order.
                                            if (isPurposeEducational && purpType < SEVOVV_PurpType.Documentation)
                                                AddActionTextAsDotItem(DocResource.CreateAnswerSev);
                                        }
                                    }
                                    if (context.SignHRefEnabled && !hrefAdded && template != null && !isPurposeEducational)
                                    {
                                        hrefAdded = true;
                                        AddActionTextAsDotItem(nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead
                                        ? DocResource.RespHrefAction
                                        : DocResource.SignHrefAction);
                                    }
                                }
                            }
                            stLabel.Append(DocResource.TitleReceivedForTheFirstSignature);
                            break;
                        }
                    // Received for approval or signed by the counterparty: same link rules as
                    // WaitReception, plus the edit-revision link for ReceivedForApproval on
                    // editable single-sided templates outside OldREGGate.
                    case DocSendStt.ReceivedForApproval:
                    case DocSendStt.SignSended:
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "btSendFS", "sendFS", "RtfOp_6", "btEdit", "btSendAgain" });
                            if (allowDoc)
                            {
                                RTFDocMenusShared.EnableMenu(context, new string[] { "RtfOp_5", "btAccept", "btReject", "RtfOp_7", "btDiscuss" });
                            }
                            if (docSendStt != DocSendStt.SignSended && ObjHelper.GetGlobalConfig.PrgSubType != GlobalCfgPrgSubType.OldREGGate && template != null && !template.HasForbidEdition && !template.HasMultiSides)
                            {
                                RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy" });
                                if (allowView && allowDoc && !seeAlso && !isSignedByReference && !isPurposeEducational)
                                {
                                    AddActionTextAsDotItem(DocResource.EditRevisionAction);
                                }
                            }
                            if (allowDoc || context.DemoMode)
                            {
                                if (!seeAlso)
                                {
                                    nextSign = GetNextSign(docSendStt, signQueueList, signNum);
                                    if (SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMessRecepTmpl, false))
                                    {
                                        if (nextSign.SignState == DocSignState.Guard || nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead)
                                            AddActionTextAsDotItem(DocResource.ApproveIncoming);
                                        AddActionTextAsDotItem(isPurposeEducational ? DocResource.AcceptActionSev : DocResource.AcceptAction);
                                        if (route == RTFDocRoute.In)
                                        {
                                            AddActionTextAsDotItem(isPurposeEducational ? DocResource.DiscussActionSev : DocResource.DiscussAction);
                                            if (isPurposeEducational && purpType < SEVOVV_PurpType.Documentation)
                                                AddActionTextAsDotItem(DocResource.CreateAnswerSev);
                                        }
                                    }
                                    if (context.SignHRefEnabled && !hrefAdded && template != null && !isPurposeEducational)
                                    {
                                        hrefAdded = true;
                                        AddActionTextAsDotItem(nextSign.SignState == DocSignState.ApprovedBySignatoryAndFormerHead
                                        ? DocResource.RespHrefAction
                                        : DocResource.SignHrefAction);
                                    }
                                }
                            }
                            var titleText = docSendStt == DocSendStt.SignSended
                                        ? DocResource.TitleSignedByCounterparty
                                        : DocResource.TitleReceived;
                            stLabel.Append(titleText);
                            break;
                        }
                    // Rejected: incoming documents lose every menu including copy; outgoing ones
                    // keep copy and may be revised outside OldREGGate.
                    case DocSendStt.Rejected:
                        if (route == RTFDocRoute.In)
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "copy", "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "RtfOp_5", "RtfOp_6", "RtfOp_7", "btEdit", "btAccept", "btReject", "btSend", "btSign", "btSendAgain" });
                            stLabel.Append(DocResource.TitleRejected);
                        }
                        else
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "RtfOp_5", "RtfOp_6", "RtfOp_7", "btEdit", "btAccept", "btReject", "btSend", "btSign", "btSendAgain" });
                            if (ObjHelper.GetGlobalConfig.PrgSubType != GlobalCfgPrgSubType.OldREGGate)
                            {
                                if (allowAddNote)
                                {
                                    RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy" });
                                }
                                // Unlike the other revision checks, this one needs viewing but not
                                // allowDoc.
                                if (allowView && !isSignedByReference && template != null && !template.HasMultiSides && !isPurposeEducational)
                                {
                                    AddActionTextAsDotItem(DocResource.EditRevisionAction);
                                }
                            }
                            stLabel.Append(DocResource.TitleReturned);
                        }
                        break;
                    // Revoked, 1C export states and any other status disable all working menus;
                    // revoked documents lose copy too, the others keep it and get an export or
                    // archive title.
                    default:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_5", "btAccept", "btReject", "RtfOp_6", "RtfOp_7", "btDiscuss", "btEdit", "btSendAgain" });
                        if (docSendStt == DocSendStt.Revoked)
                        {
                            stLabel.Append(DocResource.DocRevoked);
                            RTFDocMenusShared.DisableMenu(context, new string[] { "copy" });
                        }
                        else if (docSendStt == DocSendStt.Exported1CInError)
                        {
                            stLabel.Append(DocResource.TitleCanceled);
                            RTFDocMenusShared.EnableMenu(context, new string[] { "copy" });
                        }
                        else if (docSendStt == DocSendStt.Exported1CInReviewProcess)
                        {
                            stLabel.Append(DocResource.TitleTryCancel);
                            RTFDocMenusShared.EnableMenu(context, new string[] { "copy" });                        
                        }
                        else
                        {
                            stLabel.Append(DocResource.TitleArchive);
                            RTFDocMenusShared.EnableMenu(context, new string[] { "copy" });
                        }
                        break;
                }
                // Archive link: needs a writable template, the isGlobalFB flag, the PreArchDoc
                // right, a non-educational document and the repository's archive check.
                if (!isReadOnlyTmpl && !seeAlso && DMFEnvironment.GetObject<IStartupConnect>().isGlobalFB && SubSystemAccessShared.IsAccess(context, ss, SettingsType.PreArchDoc, false) && !isPurposeEducational && propDocData != null && ObjHelper.GetRTFs.CheckCanArchiveDoc(propDocData.FCardCode))
                {
                    AddActionTextAsDotItem(DocEditAction.MoveDocToArchive);
                }
                // A document in trash loses every link built so far and keeps only restore;
                // otherwise move-to-trash is added when allowed. Links appended after this point,
                // such as print-query links, still follow restore.
                if (inTrash)
                {
                    actionTextBr.Length = 0;
                    AddActionTextAsDotItem(DocResource.RestoreFromTrashAction);
                }
                else if (allowMoveToTrash)
                {
                    AddActionTextAsDotItem(DocResource.MoveToTrashAction);
                }
            }
            catch
            {
            }
            // Second stage: signer and delivery details appended to the caption.
            if (propDocData != null)
            {
                // The cast and RDCARD[0] need an RTF template with a loaded first card row. The
                // local CharCode holds the card's PNAME (empty when null) and fills the
                // partner-related messages below.
                ZRTFTemplateImplData Tm = (ZRTFTemplateImplData)propDocData.FTmpl;
                string CharCode = (Tm.TmplDS.RDCARD[0].IsPNAMENull() ? string.Empty : Tm.TmplDS.RDCARD[0].PNAME);
                IDFDocParams obj = DMFEnvironment.GetObject<IDFDocParams>();
                RIStatus riStatus = RIStatus.Unknown;
                // A stored NEXTSIGNSTT value takes precedence: known signing and reception
                // statuses map to ri statuses, and any other value, or none, leaves Unknown for
                // the service below to decide.
                var nextSignFields = (Dictionary<string, object>)ObjHelper.GetRTFs.GetRDCardFieldsData(propDocData.FCardCode, new string[] { NEXTSIGNSTT });
                if (nextSignFields.TryGetValue(NEXTSIGNSTT, out object nextSignStt) && nextSignStt != null && nextSignStt != DBNull.Value)
                {
                    // Convert.ToInt64 accepts whatever numeric type the field comes back as before
                    // the cast to DocSendStt.
                    switch ((DocSendStt)Convert.ToInt64(nextSignStt))
                    {
                        case DocSendStt.Unsigned:
                            riStatus = RIStatus.NotSignedByAccount;
                            break;
                        case DocSendStt.Confirmation:
                            riStatus = RIStatus.NotSignedByDirector;
                            break;
                        case DocSendStt.SnSign:
                            riStatus = RIStatus.NotSignedByEmployee;
                            break;
                        case DocSendStt.SignStart:
                            riStatus = RIStatus.NotSignedByStamp;
                            break;
                        case DocSendStt.AcademyResponsible:
                            riStatus = RIStatus.NotSignedByResponsible;
                            break;
                        case DocSendStt.SentForFirstSign:
                            riStatus = RIStatus.SentForFirstSign;
                            break;
                        case DocSendStt.WaitReception:
                            riStatus = RIStatus.ReceivedForFirstSign;
                            break;
                        case DocSendStt.WaitForReception:
                            riStatus = RIStatus.WaitingCounterpartySign;
                            break;
                        case DocSendStt.SignSended:
                            riStatus = RIStatus.SignedByCounterparty;
                            break;
                    }
                }
                if (riStatus == RIStatus.Unknown)
                {
                    riStatus = obj.GetDocRiStatus(propDocData.FCardCode);
                }
                // sb1 lists outstanding signers from signNum onward (a negative signNum starts at
                // 0) and sb2 collects approver names. Example: queue [Buh, Chief, Stamp], signNum
                // 1, no names and no prefix gives the Chief and Stamp phrases from SignerName
                // joined by a comma.
                StringBuilder sb1 = new StringBuilder();
                if (signList != null)
                {
                    StringBuilder sb2 = new StringBuilder();
                    for (int i = Math.Max(signNum, 0); i < signList.Length; i++)
                    {
                        if (sb1.Length > 0)
                        {
                            sb1.Append(", ");
                        }
                        // Under the new exchange rules each signer gets its state prefix.
                        if (ObjHelper.GetGlobalConfig.NewDocExchangeRules)
                        {
                            sb1.Append(SignInfo.GetStatePfx(signList[i].SignState));
                        }
                        // A named entry is shown by name, an unnamed one by its role phrase.
                        if (string.IsNullOrEmpty(signList[i].Name))
                        {
                            sb1.Append(SignerName(signList[i].SignState));
                            // In OldREGGate, approver entries list their signers' person names,
                            // looked up by INN among the firm's persons; skipped for rejected
                            // documents and those rejected by the converting side.
                            if (ObjHelper.GetGlobalConfig.PrgSubType == GlobalCfgPrgSubType.OldREGGate && signList[i].SignState == DocSignState.ApprovedBySignatoryAndFormerHead)
                            {
                                if (signList[i].Signers != null && signList[i].Signers.Length > 0 && docSendStt != DocSendStt.DenidedConvertor && docSendStt != DocSendStt.Rejected)
                                {
                                    for (int j = 0; j < signList[i].Signers.Length; j++)
                                    {
                                        string persIpn = signList[i].Signers[j];
                                        if (!string.IsNullOrEmpty(persIpn))
                                        {
                                            ZvitData.PersonDS.PHYSPERSONSDataTable persDt = ObjHelper.GetPersons.GetPersonByINNAndIDORG(context.FirmCode, persIpn);
                                            if (persDt.Count > 0)
                                            {
                                                PersonDS.PHYSPERSONSRow persRow = persDt[0];
                                                if (!persRow.IsNAMENull())
                                                {
                                                    if (sb2.Length > 0)
                                                        sb2.Append(", ");
                                                    sb2.Append(persRow.NAME);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            sb1.Append(signList[i].Name);
                        }
                    }
                    // Approver names go on their own line.
                    if (sb2.Length > 0)
                    {
                        stLabel.Append(DocEditAction.BR);
                        stLabel.Append($"{DocFlowRes.DocNeedApprove}: {sb2.ToString()}. ");
                    }
                }
                // For RTF documents (form 0), a not-signed ri status with every queue entry
                // signed, meaning signNum equals a non-zero queue length, becomes
                // NotSignedStampOrOther, so the caption says the document still has to be sent
                // instead of naming signers. Example: a queue of 3 and signNum 3.
                if (propDocData.FormCode == 0 && (riStatus == RIStatus.NotSignedByAccount || riStatus == RIStatus.NotSignedByDirector || riStatus == RIStatus.NotSignedByEmployee || riStatus == RIStatus.NotSignedBySignature))
                {
                    if (signNum == signList.Length && signNum != 0)
                    {
                        riStatus = RIStatus.NotSignedStampOrOther;
                    }
                }
                // Documents in None or Undefined get the not-yet-signed wording, all others the
                // not-signed-by wording; both list sb1.
                if (riStatus == RIStatus.NotSignedByAccount || riStatus == RIStatus.NotSignedByDirector || riStatus == RIStatus.NotSignedByEmployee || riStatus == RIStatus.NotSignedBySignature)
                {
                    stLabel.Append(DocEditAction.BR);
                    if (docSendStt == DocSendStt.None || docSendStt == DocSendStt.Undefined)
                    {
                        stLabel.Append(string.Format(DocFlowRes.OUTDocNotSisnedByPre, sb1.ToString()));
                    }
                    else
                    {
                        stLabel.Append(string.Format(DocFlowRes.OUTDocNotSignedBy, sb1.ToString()));
                    }
                }
                else if (riStatus == RIStatus.NotSignedByStamp)
                {
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(DocFlowRes.OUTDocNotSignedByStamp);
                }
                else if (riStatus == RIStatus.NotSignedStampOrOther)
                {
                    // Lists every queue role, not only outstanding ones; an empty list means there
                    // are no signers and the must-send message is used.
                    stLabel.Append(DocEditAction.BR);
                    StringBuilder sb = new StringBuilder();
                    if (signList != null)
                    {
                        for (int j = 0; j < signList.Length; j++)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(", ");
                            }
                            sb.Append(SignerName(signList[j].SignState));
                        }
                    }
                    if (sb.Length == 0)
                    {
                        stLabel.Append(DocFlowRes.DocMustBeSendPartner);
                    }
                    else
                    {
                        stLabel.Append(string.Format(DocFlowRes.DOCNotSent, sb.ToString()));
                    }
                }
                else if (riStatus == RIStatus.Delivered)
                {
                    // Delivery, certificate and licence problems format the template PNAME into
                    // their messages.
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(string.Format(DocFlowRes.OUTDelivered, CharCode));
                }
                else if (riStatus == RIStatus.NotDelivered)
                {
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(DocFlowRes.OUTNotDelivered);
                }
                else if (riStatus == RIStatus.NotValidSert1)
                {
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(string.Format(DocFlowRes.OUTPartnerCertAbs, CharCode));
                }
                else if (riStatus == RIStatus.NotValidSert2)
                {
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(string.Format(DocFlowRes.OUTPartnerCertOutd, CharCode));
                }
                else if (riStatus == RIStatus.LicenseAbsentSender)
                {
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(string.Format(DocFlowRes.OUTPartnerLicAbs, CharCode));
                }
                else if (riStatus == RIStatus.LicenseOutdatedSender)
                {
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(string.Format(DocFlowRes.OUTPartnerLicOutdated, CharCode));
                }
                else if (riStatus == RIStatus.DFDenied)
                {
                    stLabel.Append(DocEditAction.BR);
                    stLabel.Append(string.Format(DocFlowRes.OUTDFDenied, CharCode));
                }
            }

            ObjHelper.GetReps.GetDocSendStt(propDocData.FCardCode);
            // Print-query section for incoming documents that carry an outgoing id, in accepted or
            // awaiting-signature states.
            if (route == RTFDocRoute.In && (propDocData?.FCardData != null) && !propDocData.FCardData.IsDOC_OUTIDNull())
            {
                switch (docSendStt)
                {
                    case DocSendStt.Accepted:
                    case DocSendStt.WaitReception:
                    case DocSendStt.SignSended:
                    case DocSendStt.WaitForReception:
                        {
                            PrnQryStt cStatus = (PrnQryStt)ObjHelper.GetRTFs.GetDocPrnStt(propDocData.FCardCode);
                            DateTime? status_change_time = ObjHelper.GetRTFs.GetPQStatusChangeTime(propDocData.FCardCode);
                            // Writes the print-query status back onto propDocData as a side
                            // effect.
                            propDocData.FDocPrnQryStt = (int)cStatus;
                            if (cStatus != PrnQryStt.None)
                            {
                                stLabel.Append(DocEditAction.BR);
                                stLabel.Append(RTFDocRes.PQStatusCapt);
                                stLabel.Append(DocEditAction.BR);
                                switch (cStatus)
                                {
                                    case PrnQryStt.Sent:
                                        stLabel.Append(RTFDocRes.PQSttSent2);
                                        break;
                                    case PrnQryStt.Delivered:
                                        stLabel.Append(RTFDocRes.PQSttDelivered2);
                                        break;
                                    case PrnQryStt.InProcess:
                                        stLabel.Append(RTFDocRes.PQSttInproc2);
                                        break;
                                    case PrnQryStt.WaitingForDoc:
                                        // The waiting status shows the deadline 14 days after the
                                        // status change: a change on day D shows D plus 14 in
                                        // dd.MM.yyyy form; without a change time nothing is
                                        // appended.
                                        if (status_change_time != null)
                                            stLabel.Append(string.Format(RTFDocRes.PQSttWaitingForDoc2, status_change_time.Value.AddDays(14).ToString("dd.MM.yyyy")));
                                        break;
                                }
                                // Any non-waiting status offers a status query; the waiting status
                                // offers a re-query only when no change time exists or from day D
                                // plus 14 onward.
                                if (cStatus != PrnQryStt.WaitingForDoc)
                                {
                                    AddActionTextAsDotItem(ZvitSharedResource.PQSendStatusQuery);
                                }
                                else
                                {
                                    if (status_change_time == null || status_change_time.Value.AddDays(14) <= DateTime.Today)
                                        AddActionTextAsDotItem(ZvitSharedResource.PQSendQueryAgain);
                                }
                                // A trailing BR separates the print-query links from later ones.
                                actionTextBr.Append(DocEditAction.BR);
                            }
                            else
                            {
                                // No print query yet: offer to send one.
                                AddActionTextAsDotItem(ZvitSharedResource.PQSendQuery);
                            }
                        }
                        break;
                }
            }
            // Without the open action, because the caller passed false or viewing is denied, a
            // read-only form hides the save, copy, export, print, sendDPA, NaklOp_5 and del menus.
            if (!showOpenAction && propDocData != null && AccessChecksHelper.IsFormReadOnly(((ZRTFTemplateImplData)propDocData.FTmpl).TmplDS.RDCARD[0]["CHARCODE"].ToString(), (int)context.IdUser, false))
            {
                RTFDocMenusShared.HideMenu(context, new string[] { "save", "save_crypt_doc", "copy", "exportPDF", "exportAll", "export", "print", "print_doc", "sendDPA", "NaklOp_5", "del", "copy" });
            }
            // Revoked documents cannot be exported or printed.
            if (docSendStt == DocSendStt.Revoked)
            {
                RTFDocMenusShared.HideMenu(context, new string[] { "export", "exportAll", "save_crypt_doc", "print", "print_doc", "exportPDF" });
                RTFDocMenusShared.DisableMenu(context, new string[] { "export", "exportAll", "save_crypt_doc", "print", "print_doc", "exportPDF" });
            }
            else if (docSendStt == DocSendStt.SentToWatch)
            {
                stLabel.Append(DocEditAction.BR);
                stLabel.Append("Отримано документ для ознайомлення");
                stLabel.Append(DocEditAction.BR);
            }
            // Menu updates are forced on for the Cancel and copy changes below, then the caller's
            // setting is restored.
            oldShowMenu = context.MenuUpdateDisabled;
            context.MenuUpdateDisabled = false;
            // Documents of SDoc type _10138_Непідписаний_Первинний_Документ get neither Cancel nor
            // copy.
            docIsIncompletedClosingDocument = (int)ObjHelper.GetRtfDoc.GetSDocType(propDocData.FCardCode) == (int)SDoc._10138_Непідписаний_Первинний_Документ;
            // Cancel is offered only for accepted documents that are not in trash and not of that
            // type; educational documents then get neither the link nor a menu change.
            if (docSendStt == DocSendStt.Accepted && !inTrash && !docIsIncompletedClosingDocument)
            {
                if (!isPurposeEducational)
                {
                    AddActionTextAsDotItem(DocResource.CancelAction);
                    RTFDocMenusShared.ShowMenu(context, new string[] { "Cancel" });
                    RTFDocMenusShared.EnableMenu(context, new string[] { "Cancel" });
                }
            }
            else
            {
                RTFDocMenusShared.HideMenu(context, new string[] { "Cancel" });
                RTFDocMenusShared.DisableMenu(context, new string[] { "Cancel" });
            }
            if(docIsIncompletedClosingDocument)
                RTFDocMenusShared.DisableMenu(context, new string[] { "copy" });

            context.MenuUpdateDisabled = oldShowMenu;
            // The open link goes first, in front of everything gathered so far, and needs viewing
            // rights and a document outside trash.
            if ((showOpenAction && !inTrash) && allowView)
            {
                StringBuilder tmp = new StringBuilder();
                tmp.Append(DocEditAction.DOT);
                tmp.Append(DocResource.OpenAction);
                tmp.Append(DocEditAction.BR);
                actionText = tmp.ToString() + actionTextBr.ToString();
            }
            else
            {
                actionText = actionTextBr.ToString();
            }
            // For incoming documents the right-hand queue reports through hasSettingForBankDoc
            // whether the template author fixed a signature set; if so, and the document is
            // neither accepted nor rejected, the caption lists that set. Example: entries Buh then
            // Chief give their localized names joined by a hyphen.
            if (route == RTFDocRoute.In)
            {
                if ((propDocData) != null)
                {
                    SignInfo[] inSignList = (ObjHelper.GetReps.GetDocSignInfoQueue(propDocData.FCardCode, context.FirmCode, RTFDocumentSignersSide.Rhs, ref hasSettingForBankDoc));
                    if (hasSettingForBankDoc && inSignList != null && inSignList.Length > 0 &&
                        propDocData.FDocSendStt != DocSendStt.Accepted && propDocData.FDocSendStt != DocSendStt.Rejected)
                    {
                        var signStates = EnumLocalization.ToDictonary(typeof(DocSignState));
                        StringBuilder sbSigns = new StringBuilder();
                        for (int i = 0; i < inSignList.Length; i++)
                        {
                            if (i > 0)
                                sbSigns.Append("-");
                            sbSigns.Append(signStates[inSignList[i].SignState]);
                        }
                        stLabel.Append(DocEditAction.BR);
                        stLabel.AppendLine($"Автор шаблону первинного документа налаштував погодження даного документа наступним комплектом підписів:");
                        stLabel.AppendLine($"{sbSigns.ToString()}.");
                        stLabel.Append($"Перед погодженням документа переконайтесь, що сертифікати необхідного типу присутні в програмі.");
                    }
                }
            }

            actionCaption = stLabel.ToString();
            // An empty link list becomes NDLimited so the tab always shows some text.
            if (actionText.Length == 0)
            {
                actionText = DocEditAction.NDLimited;
            }
            if (propDocData != null && propDocData.FTmpl != null)
            {
                ZRTFTemplateImplData tmpl = propDocData.FTmpl as ZRTFTemplateImplData;
                // Blocked charcodes lose the send menus and all links, even ones built above.
                if (tmpl != null && RTFCharcodeWithBlockedActions.Contains(tmpl.CharCode))
                {
                    RTFDocMenusShared.DisableMenu(context, new string[] { "btSend", "sendPrimary" });
                    actionText = DocEditAction.NDLimited;
                }
            }
            // Educational documents with a purpose type of Documentation or higher cannot be
            // copied.
            if (isPurposeEducational && (purpType >= SEVOVV_PurpType.Documentation))
            {
                RTFDocMenusShared.DisableMenu(context, new string[] { "copy" });
            }
        }
        /// <summary>
        /// Returns false for the SDoc types _10140_Первинний_Закриваючий_Документ and
        /// _10138_Непідписаний_Первинний_Документ, true for any other type, and true when the type
        /// lookup throws.
        /// </summary>
        private static bool IsShow1stSignBySDOCTYPE(long lCardCode)
        {
            bool result = true;
            try
            {
                int sdocType = (int)ObjHelper.GetRtfDoc.GetSDocType(lCardCode);
                if (sdocType == (int)SDoc._10140_Первинний_Закриваючий_Документ || sdocType == (int)SDoc._10138_Непідписаний_Первинний_Документ)
                {
                    result = false;
                }
            }
            catch
            {
            }
            return result;
        }
        /// <summary>
        /// Maps a not-signed ri status to the Ukrainian phrase for the missing signer; any other
        /// status gives an empty string.
        /// </summary>
        public static string SignerNameExt(RIStatus riStatus)
        {
            if (riStatus == RIStatus.NotSignedByAccount)
                return "бухгалтера";
            if (riStatus == RIStatus.NotSignedByDirector)
                return "директора";
            if (riStatus == RIStatus.NotSignedByStamp)
                return "печаткою піприємства";
            if (riStatus == RIStatus.NotSignedBySignature)
                return "відповідальної особи";
            if (riStatus == RIStatus.NotSignedByEmployee)
                return "співробітника";
            return string.Empty;
        }
        /// <summary>
        /// Same idea keyed by the send status in which each signer is awaited; only four statuses
        /// have a phrase.
        /// </summary>
        public static string SignerName(DocSendStt stt)
        {
            if (stt == DocSendStt.Unsigned)
                return "бухгалтера";
            if (stt == DocSendStt.Confirmation)
                return "директора";
            if (stt == DocSendStt.SnSign)
                return "співробітника";
            if (stt == DocSendStt.SignStart)
                return "печаткою підприємства";
            return string.Empty;
        }
        /// <summary>
        /// Role phrase for a queue entry; ApprovedBySignaturyMan and Guard share one phrase, while
        /// ApprovedBySignatoryAndFormerHead, Unknown and any other state give an empty string.
        /// </summary>
        public static string SignerName(DocSignState stt)
        {
            if (stt == DocSignState.Chief)
                return "директора";
            if (stt == DocSignState.Buh)
                return "бухгалтера";
            if (stt == DocSignState.Stamp)
                return "печаткою підприємства";
            if (stt == DocSignState.ApprovedBySignaturyMan || stt == DocSignState.Guard)
                return "відповідальною особою";
            if (stt == DocSignState.Employee)
                return "співробітника";
            return string.Empty;
        }
        /// <summary>
        /// Sets the PCT menus and link list for one internal RtfDocStatus stage. It always replaces
        /// actionText, never touches actionCaption, and is driven by the DocSendStt overload below,
        /// which maps send statuses onto these stages.
        /// </summary>
        public static void UpdatePctMenuStatus(Ctx context, RtfDocStatus docStatus, RTFDocRoute route, ref string actionCaption, ref string actionText, bool showOpenAction)
        {
            StringBuilder actionTextBr = new StringBuilder();

            void AddActionTextAsDotItem(string sAction)
            {
                actionTextBr.Append(DocEditAction.DOT);
                actionTextBr.Append(sAction);
                actionTextBr.Append(DocEditAction.BR);
            }

            // Send links need EditMain; edit and revision links need EditExchInput.
            SubSystems ss = SubSystems.ZManagerRevision | SubSystems.ZMessages | SubSystems.Templates;
            bool allowEdit = SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditExchInput, false);
            bool allowDoc = SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMain, false);
            try
            {
                switch (docStatus)
                {
                    case RtfDocStatus.New:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_6", "RtfOp_7", "btDiscuss" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "copy", "RtfOp_5", "btAccept" });
                        break;
                    // CheckOk is the draft stage: prepare, sign and, with EditMain, send; outgoing
                    // documents may also be accepted and get the accept menu enabled.
                    case RtfDocStatus.CheckOk:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_2", "RtfOp_7", "btDiscuss", "RtfOp_5", "btAccept", "RtfOp_6" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "copy", "RtfOp_1", "RtfOp_3", "RtfOp_4", "btSign", "btSend" });
                        AddActionTextAsDotItem(DocResource.ForSignPctAction);
                        AddActionTextAsDotItem(DocResource.SignPctAction);
                        if (allowDoc)
                        {
                            AddActionTextAsDotItem(DocResource.SendPctAction);
                        }
                        if (route == RTFDocRoute.Out)
                        {
                            AddActionTextAsDotItem(DocResource.AcceptAction);
                            RTFDocMenusShared.EnableMenu(context, new string[] { "RtfOp_5", "btAccept" });
                        }
                        break;
                    // The edit link appears only when the caller adds no open link and editing is
                    // allowed; sign links follow regardless.
                    case RtfDocStatus.CheckErrorOrExported:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_6", "RtfOp_7", "btDiscuss", "RtfOp_5", "btAccept" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend" });
                        if (!showOpenAction && allowEdit)
                        {
                            AddActionTextAsDotItem(DocResource.EditAction);
                        }
                        AddActionTextAsDotItem(DocResource.SignAction);
                        if (context.SignHRefEnabled)
                        {
                            AddActionTextAsDotItem(DocResource.SignHrefAction);
                        }
                        if (allowDoc)
                        {
                            AddActionTextAsDotItem(DocResource.SendAction);
                        }
                        break;
                    // Sent-type stage: only copy and, with receive-all access, the reply check.
                    case RtfDocStatus.CheckRplError:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_5", "btAccept", "RtfOp_6", "RtfOp_7", "btDiscuss" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "copy" });
                        if (SubSystemAccessShared.IsAccessReceiveAll(context))
                        {
                            AddActionTextAsDotItem(DocEditAction.CheckRpl);
                        }
                        break;
                    // Accepted stage: links to mark the PCT document executed, revoked or
                    // terminated.
                    case RtfDocStatus.Signed:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_5", "btAccept", "RtfOp_7", "btDiscuss" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "copy", "RtfOp_6" });
                        AddActionTextAsDotItem(DocResource.ExecutedPctAction);
                        AddActionTextAsDotItem(DocResource.RevokedPctAction);
                        AddActionTextAsDotItem(DocResource.TerminatedPctAction);
                        break;
                    // Finished stages only offer archiving.
                    case RtfDocStatus.Completed:
                    case RtfDocStatus.Revoked:
                    case RtfDocStatus.Terminated:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_5", "btAccept", "RtfOp_7", "btDiscuss" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "copy", "RtfOp_6" });
                        AddActionTextAsDotItem(DocResource.ArchivePctAction);
                        break;
                    case RtfDocStatus.Archived:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_5", "btAccept", "RtfOp_6", "RtfOp_7", "btDiscuss" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "copy" });
                        break;
                    // Received-for-approval stage: revise, accept and, for incoming documents,
                    // discuss.
                    case RtfDocStatus.CheckError:
                        if (allowEdit)
                        {
                            AddActionTextAsDotItem(DocResource.EditRevisionPctAction);
                        }
                        AddActionTextAsDotItem(DocResource.AcceptPctAction);
                        if (route == RTFDocRoute.In)
                        {
                            AddActionTextAsDotItem(DocResource.DiscussPctAction);
                        }
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_6", "RtfOp_7", "btDiscuss" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy", "RtfOp_5", "btAccept" });
                        break;
                }
            }
            catch
            {
            }
            actionText = actionTextBr.ToString();
        }
        /// <summary>
        /// Maps a PCT document's send status to a stage of the overload above for menus and links,
        /// then writes its own caption, which starts with a bullet. In the signing statuses it
        /// builds the links itself, and for outgoing rejected documents it sets a single revision
        /// link. An open link is inserted at the front when showOpenAction is set.
        /// </summary>
        public static void UpdatePctMenuStatus(Ctx context, DocSendStt docSendStt, DocStatus docStatus, IList<SignInfo> signQueueList, RTFDocRoute route, ref string actionCaption, ref string actionText, bool showOpenAction, bool inTrash)
        {
            SubSystems ss = (SubSystems.ZManagerRevision | SubSystems.ZMessages | SubSystems.Templates);
            bool allowEdit = SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditExchInput, false);
            bool allowDoc = SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMain, false);
            StringBuilder actionCaption1 = new StringBuilder();
            try
            {
                actionCaption1.Append(DocEditAction.DOT);
                switch (docSendStt)
                {
                    case DocSendStt.None:
                        // Draft: the CheckOk stage supplies menus and links; the caption follows
                        // the check status.
                        UpdatePctMenuStatus(context, RtfDocStatus.CheckOk, route, ref actionCaption, ref actionText, showOpenAction);
                        switch (docStatus)
                        {
                            case DocStatus.New:
                            case DocStatus.Exported:
                                actionCaption1.Append("Проект договора знаходиться на стадії підготовки");
                                break;
                            case DocStatus.Checked:
                                actionCaption1.Append("Документ договору не містить помилок");
                                break;
                            case DocStatus.Error:
                                actionCaption1.Append("Документ договору містить помилки");
                                break;
                            case DocStatus.Imported:
                                actionCaption1.Append("Документ договору імпортований");
                                break;
                        }
                        break;
                    // Signing in progress: links are built here rather than by a stage and
                    // overwrite actionText.
                    case DocSendStt.Unsigned:
                    case DocSendStt.Confirmation:
                    case DocSendStt.SignStart:
                    case DocSendStt.Negotiation:
                    case DocSendStt.SnSign:
                        RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_6", "RtfOp_7", "btDiscuss" });
                        RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy", "RtfOp_2", "RtfOp_3", "RtfOp_4", "btSign", "btSend", "RtfOp_5", "btAccept" });
                        StringBuilder actionText1 = new StringBuilder();

                        // No signNum is passed, so the signer is found by the status's awaited
                        // role and the entry after it is taken; Negotiation takes the first entry.
                        DocSignState signState = GetNextSign(docSendStt, signQueueList, null).SignState;
                        if (!showOpenAction && allowEdit)
                        {
                            AddActionTextAsDotItem(actionText1, DocResource.EditPctAction);
                        }
                        if (signState != DocSignState.Unknown && signQueueList != null && signQueueList.Count > 0)
                        {
                            AddActionTextAsDotItem(actionText1, DocResource.SignPctAction);
                        }
                        if (allowDoc)
                        {
                            AddActionTextAsDotItem(actionText1, DocResource.SendPctAction);
                        }
                        // When the queue is done (Unknown with entries), an outgoing PCT document
                        // can be accepted.
                        if (signState == DocSignState.Unknown && signQueueList != null && signQueueList.Count > 0 && route == RTFDocRoute.Out)
                            AddActionTextAsDotItem(actionText1, DocResource.AcceptPctAction1);
                        actionText = actionText1.ToString();

                        switch (signState)
                        {
                            case DocSignState.Unknown:
                                if (signQueueList != null && signQueueList.Count > 0)
                                {
                                    actionCaption1.Append("Документ договору узгоджено і підписано усіма необхідними підписами");
                                }
                                break;
                            case DocSignState.Chief:
                                actionCaption1.Append("Договір знаходиться на узгодженні у директора");
                                break;
                            case DocSignState.Buh:
                                actionCaption1.Append("Договір знаходиться на узгодженні у бухгалтера");
                                break;
                            case DocSignState.Stamp:
                                actionCaption1.Append("Договір потрібно підписати ЕП печатки підприємства");
                                break;
                            case DocSignState.Employee:
                                actionCaption1.Append("Договір знаходиться на узгодженні у співробітника");
                                break;
                        }
                        break;
                    case DocSendStt.Sent:
                    case DocSendStt.Delivered:
                    case DocSendStt.Errors:
                    case DocSendStt.Success:
                    case DocSendStt.Returned:
                    case DocSendStt.DeliveredByMail:
                    case DocSendStt.SentAgain:
                        // Sent, delivered and returned documents use the CheckRplError stage for
                        // menus and links.
                        UpdatePctMenuStatus(context, RtfDocStatus.CheckRplError, route, ref actionCaption, ref actionText, showOpenAction);
                        switch (docSendStt)
                        {
                            case DocSendStt.Sent:
                            case DocSendStt.SentAgain:
                                actionCaption1.Append("Договір відправлено на погодження контрагенту");
                                break;
                            case DocSendStt.Delivered:
                            case DocSendStt.Errors:
                            case DocSendStt.Success:
                            case DocSendStt.DeliveredByMail:
                                actionCaption1.Append("Договір погоджується контрагентом");
                                break;
                            case DocSendStt.Returned:
                                actionCaption1.Append("Контрагент відмовив у прийомі договору");
                                break;
                        }
                        break;
                    case DocSendStt.ReceivedForApproval:
                        UpdatePctMenuStatus(context, RtfDocStatus.CheckError, route, ref actionCaption, ref actionText, showOpenAction);
                        actionCaption1.Append("Договір отримано від контрагента на узгодження");
                        break;
                    // Rejected: the incoming branch disables copy and then enables it, so copy
                    // ends enabled, and actionText is left as the caller passed it; the outgoing
                    // branch offers revision only.
                    case DocSendStt.Rejected:
                        if (route == RTFDocRoute.In)
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "copy", "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "RtfOp_5", "RtfOp_6", "RtfOp_7" });
                            RTFDocMenusShared.EnableMenu(context, new string[] { "copy" });
                            actionCaption1.Append("Договір не погоджено");
                        }
                        else
                        {
                            RTFDocMenusShared.DisableMenu(context, new string[] { "RtfOp_1", "RtfOp_2", "RtfOp_3", "RtfOp_4", "RtfOp_5", "RtfOp_6", "RtfOp_7" });
                            RTFDocMenusShared.EnableMenu(context, new string[] { "edit", "copy" });
                            actionText = DocEditAction.DOT + DocResource.EditRevisionPctAction + DocEditAction.BR;
                            actionCaption1.Append("Контрагент не згодний з договором");
                        }
                        break;
                    case DocSendStt.Accepted:
                        // Accepted maps to the Signed stage, Executed to Completed, Annulled to
                        // Revoked, Terminated to Terminated, and every other status to Archived.
                        UpdatePctMenuStatus(context, RtfDocStatus.Signed, route, ref actionCaption, ref actionText, showOpenAction);
                        actionCaption1.Append("Документ договору знаходиться на стадії виконання");
                        break;
                    case DocSendStt.Executed:
                        UpdatePctMenuStatus(context, RtfDocStatus.Completed, route, ref actionCaption, ref actionText, showOpenAction);
                        actionCaption1.Append("Договір виконано");
                        break;
                    case DocSendStt.Annulled:
                        UpdatePctMenuStatus(context, RtfDocStatus.Revoked, route, ref actionCaption, ref actionText, showOpenAction);
                        actionCaption1.Append("Договір анульовано");
                        break;
                    case DocSendStt.Terminated:
                        UpdatePctMenuStatus(context, RtfDocStatus.Terminated, route, ref actionCaption, ref actionText, showOpenAction);
                        actionCaption1.Append("Договір розірвано");
                        break;
                    default:
                        UpdatePctMenuStatus(context, RtfDocStatus.Archived, route, ref actionCaption, ref actionText, showOpenAction);
                        actionCaption1.Append("Договір знаходиться в архіві");
                        break;
                }
                actionCaption = actionCaption1.ToString();
                // The open link is inserted at position 0 so it precedes the stage links.
                if (showOpenAction)
                {
                    StringBuilder tmp = new StringBuilder();
                    AddActionTextAsDotItem(tmp, DocResource.OpenPctAction);
                    actionText = actionText.Insert(0, tmp.ToString());
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Same line format as the local helpers, for a builder passed in.
        /// </summary>
        private static void AddActionTextAsDotItem(StringBuilder actionTextBr, string sActionText)
        {
            actionTextBr.Append(DocEditAction.DOT);
            actionTextBr.Append(sActionText);
            actionTextBr.Append(DocEditAction.BR);
        }
        /// <summary>
        /// Returns the queue entry expected to act next, or a new Unknown entry. Rules in order: a
        /// null or empty queue gives Unknown; Negotiation gives the first entry; a given signNum is
        /// used as an index; otherwise the status names an awaited role and the entry after the
        /// first matching one is returned.
        /// </summary>
        public static SignInfo GetNextSign(DocSendStt sendStt, IList<SignInfo> signQueueList, int? signNum = null)
        {
            if (signQueueList == null || signQueueList.Count == 0)
            {
                return new SignInfo(DocSignState.Unknown);
            }
            if (sendStt == DocSendStt.Negotiation)
            {
                return signQueueList[0];
            }
            if (signNum != null)
            {
                // Example for queue [Buh, Chief, Stamp]: signNum 1 gives Chief, 3 gives Unknown
                // and -1 gives Buh.
                if (signNum >= signQueueList.Count)
                {
                    return new SignInfo(DocSignState.Unknown);
                }
                if (signNum >= 0)
                {
                    return signQueueList[signNum.Value];
                }
                return signQueueList[0];
            }
            // Role looked for: Confirmation gives Chief, Unsigned gives Buh, SignStart gives
            // Stamp, SnSign gives Employee; any other status keeps Unknown, which matches only
            // Unknown entries.
            DocSignState signWaitFor = DocSignState.Unknown;
            if (sendStt == DocSendStt.Confirmation)
            {
                signWaitFor = DocSignState.Chief;
            }
            if (sendStt == DocSendStt.Unsigned)
            {
                signWaitFor = DocSignState.Buh;
            }
            if (sendStt == DocSendStt.SignStart)
            {
                signWaitFor = DocSignState.Stamp;
            }
            if (sendStt == DocSendStt.SnSign)
            {
                signWaitFor = DocSignState.Employee;
            }
            for (int i = 0; i < signQueueList.Count; i++)
            {
                SignInfo si =(signQueueList[i]);
                // An ApprovedBySignaturyMan entry also matches when Buh, Chief or Employee is
                // awaited. The entry after the match is returned; a match in the last place is
                // passed over and the scan goes on. Example: queue [Buh, Chief, Stamp] with
                // Unsigned returns Chief; with SignStart the Stamp match is last, so Unknown is
                // returned.
                if (si.SignState == signWaitFor || (si.SignState == DocSignState.ApprovedBySignaturyMan &&
                    (signWaitFor == DocSignState.Buh || signWaitFor == DocSignState.Chief || signWaitFor == DocSignState.Employee)))
                {
                    if (i + 1 < signQueueList.Count)
                    {
                        return (signQueueList[i + 1]);
                    }

                }
            }
            return new SignInfo(DocSignState.Unknown);
        }
        /// <summary>
        /// Has no condition of its own: it writes the archive caption (DocArchived, BR and the
        /// archive identifier from the history service) and sets the links to NDLimited; callers
        /// decide when to use it.
        /// </summary>
        public static void SetArchivesActionIfNeeded(long docCode, ref string actionText, ref string actionCaption)
        {
            actionCaption = DocEditAction.DocArchived + DocEditAction.BR + ObjHelper.GetRDHistory.GetARCH_IDENTForDocument(docCode);
            actionText = DocEditAction.NDLimited;
        }
        /// <summary>
        /// Lets operation filters override an RTF document's strings. The caller's filter goes
        /// first and, if it reports handling, ends the call; otherwise the default filters run in
        /// order until one reports handling. Documents whose template is not an RTF template are
        /// left alone.
        /// </summary>
        public static void SetSpecialActionIfNeeded(ZDocumentImplData docData, DocSendStt sendStt, DocStatus docStatus, IRTFDocOperFilter docOperFilter, ref string actionText, ref string actionCaption)
        {
            if (!(docData.FTmpl is ZRTFTemplateImplData))
                return;
            if (docOperFilter != null && docOperFilter.SetSpecialActionIfNeeded(docData, sendStt, docStatus, ref actionText, ref actionCaption))
                return;
            foreach (IRTFDocOperFilter filter in DEF_OP_FILTERS)
            {
                if (filter.SetSpecialActionIfNeeded(docData, sendStt, docStatus, ref actionText, ref actionCaption))
                    break;
            }
        }
        /// <summary>
        /// Builds the link list (labelSrc) and state caption (labelState) for nakl-type forms. Both
        /// builders are created first, so callers get empty text rather than null when it returns
        /// early in 1C interop mode or without card data. After the route-specific method runs,
        /// shared links follow: extraction, trash, signed-document save and run-script; then an
        /// empty list gets NDLimited and documents from another organisation may be cut to
        /// NDLimited.
        /// </summary>
        public static void FillNaklTabAction(Ctx context,
                                               ZDocumentImplData propDocData,
                                               RTFDocRoute route,
                                               bool ERPAvailable,
                                               bool forOpenedDoc,
                                               out StringBuilder labelSrc,
                                               out StringBuilder labelState)
        {
            IGlobalConfig cfg = ObjHelper.GetGlobalConfig;
            labelSrc = new StringBuilder();
            labelState = new StringBuilder();

            if (cfg.InteropMode == PrgInteropMode.Prog1C)
            {
                return;
            }
            SubSystems ss = NaklFunction.GetSubSystem(propDocData.FormCode);
            // allowView here is the SendOut right, later cleared for read-only templates of PN, D2
            // and export-provision forms; it gates only the trash links below.
            bool allowView = SubSystemAccessShared.IsAccess(context, ss, SettingsType.SendOut, false);
            if (allowView)
            {
                bool isPOperFlow = NaklFunction.IsPNForm(propDocData.FormCode);
                bool isD2Form = NaklFunction.IsD2Form(propDocData.FormCode);
                bool isExpPNForm = NaklFunction.IsExpProvisionPNForm(propDocData.FormCode);
                bool isExpD2Form = NaklFunction.IsExpProvisionDod2Form(propDocData.FormCode);

                // JUR or NONJUR joins the form kind in the read-only template check.
                NaklOpt tmplOpt = 0;
                if (NaklFunction.IsNaklJurForm(propDocData.FormCode))
                    tmplOpt |= NaklOpt.JUR;
                else
                    tmplOpt |= NaklOpt.NONJUR;

                if ((isPOperFlow && ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, null, tmplOpt | NaklOpt.PN)) ||
                    (isD2Form && ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, null, tmplOpt | NaklOpt.NAKL)) ||
                    (isExpPNForm && ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, null, tmplOpt | NaklOpt.EXPPN)) ||
                    (isExpD2Form && ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, null, tmplOpt | NaklOpt.EXPDOD2)))
                {
                    allowView = false;
                }
            }
            if (propDocData.FCardData == null) return;
            bool inTrash = !propDocData.FCardData.IsINTRASHNull() && !(propDocData.FCardData.INTRASH < 1);
            // Any route other than Out is handled as incoming.
            if (route == RTFDocRoute.Out)
            {
                FillNaklTabActionOut(context, propDocData, route, ERPAvailable, forOpenedDoc, labelSrc, labelState);
            }
            else
            {
                FillNaklTabActionIn(context, propDocData, route, ERPAvailable, forOpenedDoc, labelSrc, labelState);
            }

            int extrRegId = -1;
            // A positive result means an extraction exists for the card, so an open-extraction
            // link is added; a BR is inserted first when the list does not already end with one.
            if (ObjHelper.GetReps.GetURExtraction(propDocData.FCardCode, propDocData.FormCode, NaklFunction.IsCoveringForm(propDocData.FormCode), ref extrRegId) > 0)
            {
                if (!labelSrc.ToString().EndsWith(DocEditAction.BR))
                {
                    labelSrc.Append(DocEditAction.BR);
                }
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.OpenERPNExtraction);
            }
            // Trash links need merged editing and a document created by the current firm. In trash
            // all links are replaced by a new builder holding only the restore link; since
            // labelSrc is an out parameter, the caller receives that new builder.
            if (cfg.MergedDocumentsEditAllow && propDocData.InitIdOrg == context.FirmCode)
            {
                if (inTrash && allowView)
                {
                    labelSrc = new StringBuilder();
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(DocResource.RestoreFromTrashAction);
                }
                else if (allowView)
                {
                    if (labelSrc.Length > 0 && !labelSrc.ToString().EndsWith(DocEditAction.BR))
                    {
                        labelSrc.Append(DocEditAction.BR);
                    }
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(DocResource.MoveToTrashAction);
                }
            }

            bool allowAddNote = SubSystemAccessShared.IsAccess(context, ss, SettingsType.SaveCrypt, false);

            bool isD2 = NaklFunction.IsD2Form(propDocData.FormCode);

            bool isExciseUpdate = NaklFunction.IsExciseUpdate(propDocData.FormCode);
            bool isExciseWaybill = NaklFunction.IsFuelExciseInvoice(propDocData.FormCode) || NaklFunction.IsAlcoExciseInvoice(propDocData.FormCode);

            // The save-signed-document link needs SaveCrypt outside demo mode, a D2 form or an
            // outgoing excise form, every configured signature made (signNum equal to a non-zero
            // list length), a header status other than Registered, and the instrumental or
            // printed-only type. Example: 2 configured signatures and signNum 2 qualify; signNum 1
            // does not.
            if (allowAddNote && !context.DemoMode)
            {
                if (isD2 || ((isExciseUpdate || isExciseWaybill) && route == RTFDocRoute.Out))
                {
                    SignInfo[] signList = (ObjHelper.SignSettings.GetSignInfoList(propDocData.InitIdOrg, isD2 ? ZFormPartSubSys.DOD2 : isExciseWaybill ? ZFormPartSubSys.EXCISEINVOICEWAYBILL : ZFormPartSubSys.EXCISEINVOICEUPDATE));
                    int signNum = ObjHelper.GetReps.GetSignNum(propDocData.FCardCode);

                    if (signNum > 0 && signList.Length == signNum)
                    {
                        NaklProcSpeciality procType = ObjHelper.GetNakl.GetProcSpeciality(propDocData.FCardCode);

                        int hdrStatus, exlusStatus;
                        ObjHelper.GetNakl.GetNaklSendStatuses(propDocData.FCardCode, propDocData.FormCode, out hdrStatus, out exlusStatus);

                        if (hdrStatus != (int)NaklStatus.Registered)
                        {
                            if (procType == NaklProcSpeciality.InstrumentalPS ||
                                 procType == NaklProcSpeciality.OnlyPrintedPS)
                            {
                                if (!labelSrc.ToString().EndsWith(DocEditAction.BR))
                                {
                                    labelSrc.Append(DocEditAction.BR);
                                }
                                labelSrc.Append(DocEditAction.DOT);
                                labelSrc.Append(NaklResource.ActSaveSignedDocGov);
                            }
                        }
                    }
                }
            }

            // Opened inventory acts and cons-data forms get a run-script link.
            if (forOpenedDoc)
            {
                if (NaklFunction.IsInventoryAct(propDocData.FCardData.FORM) ||
                       NaklFunction.IsConsDataInfo(propDocData.FCardData.FORM))
                {
                    if (labelSrc.Length > 0 && !labelSrc.ToString().EndsWith(DocEditAction.BR))
                    {
                        labelSrc.Append(DocEditAction.BR);
                    }
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(DocEditAction.RunScript);
                    labelSrc.Append(DocEditAction.BR);
                }
            }
            // When the links are empty or consist only of '<br/>' breaks, NDLimited is appended
            // after them.
            if (labelSrc.ToString().Replace("<br/>", string.Empty).Length == 0)
            {
                labelSrc.Append(DocEditAction.NDLimited);
            }
            // For incoming documents, or unsent ones when merged editing is off, a document
            // created by another organisation shows only NDLimited, whatever was built.
            if (route == RTFDocRoute.In || (propDocData.FDocSendStt == DocSendStt.None && !cfg.MergedDocumentsEditAllow))
            {
                if (propDocData.InitIdOrg != context.FirmCode)
                {
                    labelSrc.Length = 0;
                    labelSrc.Append(DocEditAction.NDLimited);
                }
            }
        }
        /// <summary>
        /// Returns the nakl's sender address type; FillNaklTabActionIn compares it with
        /// DirectConnect to decide whether the document came by mail.
        /// </summary>
        private static MailAddrType GetAddrType(ZDocumentImplData zDoc) 
            => ObjHelper.GetNakl.GetNaklSender(zDoc.FCardCode, zDoc.FormCode);

        /// <summary>
        /// Appends links and state text for an incoming nakl. Rights come from the sub-system and
        /// are cleared by a read-only template or, for the nakl and TTN registries, by demo mode or
        /// an unlicensed module. A switch on the repository send status adds status-specific text;
        /// the ri status from the document-params service then adds partner, registration or
        /// signing details, and shared links follow: save crypt, archive, operation notes, print
        /// queries, risk answer and excise send.
        /// </summary>
        public static void FillNaklTabActionIn(Ctx context,
                                                 ZDocumentImplData propDocData,
                                                 RTFDocRoute route,
                                                 bool ERPAvailable,
                                                 bool forOpenedDoc,
                                                 StringBuilder labelSrc,
                                                 StringBuilder labelState)
        {
            IReps reps = ObjHelper.GetReps;
            IDFDocs docService = DMFEnvironment.GetObject<IDFDocs>();
            long cardCode = (propDocData.FCardCode);
            int docSendStt, docStatus;
            DFXchgCode? exchCode;
            try
            {
                // Any failure while reading the exchange code is treated as Unique.
                exchCode = docService.GetCurXchgCode(propDocData.InitIdOrg, cardCode, SDoc._10100_Торгово_Накладна, route);
            }
            catch { exchCode = DFXchgCode.Unique; }
            reps.GetDocStatuses(cardCode, out docSendStt, out docStatus);
            bool isExciseForm = NaklFunction.IsExciseForm(propDocData.FormCode);
            SubSystems ss = NaklFunction.GetSubSystem(propDocData.FormCode);
            bool allowAddNote = false;
            bool allowSetMarks = false;
            bool allowEditMain = false;
            bool allowSaveCrypt = false;

            // Template option: export-provision PN, export-provision D2, PN, or NAKL for
            // everything else, plus JUR or NONJUR.
            NaklOpt tmplOpt = 0;
            if (NaklFunction.IsExpProvisionPNForm(propDocData.FormCode))
                tmplOpt |= NaklOpt.EXPPN;
            else if (NaklFunction.IsExpProvisionDod2Form(propDocData.FormCode))
                tmplOpt |= NaklOpt.EXPDOD2;
            else if (NaklFunction.IsPNForm(propDocData.FormCode))
                tmplOpt |= NaklOpt.PN;
            else
                tmplOpt |= NaklOpt.NAKL;
            if (NaklFunction.IsNaklJurForm(propDocData.FormCode))
                tmplOpt |= NaklOpt.JUR;
            else
                tmplOpt |= NaklOpt.NONJUR;

            // A read-only template leaves all four edit rights false; view and receive rights are
            // checked regardless.
            if (!ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, null, tmplOpt))
            {
                allowAddNote = SubSystemAccessShared.IsAccess(context, ss, SettingsType.IncomeAddNote, false);
                allowSetMarks = SubSystemAccessShared.IsAccess(context, ss, SettingsType.SetMarks, false);
                allowEditMain = SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMain, false);
                allowSaveCrypt = SubSystemAccessShared.IsAccess(context, ss, SettingsType.SaveCrypt, false);
            }
            bool allowView = SubSystemAccessShared.IsAccess(context, ss, SettingsType.ViewIn, false);
            // Captured before the protection check, so the receipt link for unprocessed documents
            // honours the template flag and EditMain but not module licensing or demo mode.
            bool allowEditMainBeforeProtect = allowEditMain;
            bool allowReceive = SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMessRecepTmpl, false);

            // Outside OldREGGate, the nakl and TTN registries lose save-crypt, edit and mark
            // rights in demo mode or when their module cannot run; note-adding is not affected.
            if (ObjHelper.GetGlobalConfig.PrgSubType != GlobalCfgPrgSubType.OldREGGate)
            {
                if (ss == SubSystems.NaklRegistry)
                {
                    IProtect prot = DMFEnvironment.GetObject<IProtect>();
                    if (context.DemoMode || !prot.CanRunModule(context.FirmCode, SubSystems.NaklRegistry))
                    {
                        allowSaveCrypt = allowEditMain = allowSetMarks = false;
                    }
                }
                else if (ss == SubSystems.TR_TTNRegistry)
                {
                    IProtect prot = DMFEnvironment.GetObject<IProtect>();
                    if (context.DemoMode || !prot.CanRunModule(context.FirmCode, SubSystems.TR_TTNRegistry))
                    {
                        allowSaveCrypt = allowEditMain = allowSetMarks = false;
                    }
                }
            }

            // Open link: the card is not resource-blocked, viewing is allowed and the document is
            // not already open.
            if (!(ObjHelper.GetBlockedResource.IsResourceBlocking(propDocData.FCardCode)) && allowView && !forOpenedDoc)
            {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.OpenZvit);
                labelSrc.Append(DocEditAction.BR);
            }
            int docStT = -1, docStF = -1;
            ObjHelper.GetNakl.GetNaklSendStatuses(cardCode, propDocData.FormCode, out docStT, out docStF);
            // A repository value of -1 means no status and is mapped to None for both sides.
            NaklStatus dpaStatus = (NaklStatus)(docStT == -1 ? (int)NaklStatus.None : docStT);
            NaklStatus perStatus = (NaklStatus)(docStF == -1 ? (int)NaklStatus.None : docStF);
            // ActSent2 needs a defined exchange code, mark rights and a dpaStatus other than None,
            // Registered or GovRejected, while the document is neither waiting for a receipt nor
            // in broken registration.
            if (exchCode.HasValue && exchCode.Value != DFXchgCode.NotDefined && allowSetMarks &&
                dpaStatus != NaklStatus.None && docSendStt != (int)DocSendStt.WaitingForKvt && dpaStatus != NaklStatus.GovRejected && dpaStatus != NaklStatus.Registered
                && docSendStt != (int)DocSendStt.RegistrationBroken)
            {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSent2);
                labelSrc.Append(DocEditAction.BR);
            }
            NaklProcSpeciality procType;
            if (forOpenedDoc)
            {
                procType = NaklFunction.GetNaklProcSpec(propDocData.FormCode, propDocData.GetDocumentInstance());
            }
            else
            {
                procType = ObjHelper.GetNakl.GetProcSpeciality(propDocData.FCardCode);
            }

            // An instrumental incoming document with no exchange code is handled as DFSignedByDate
            // from here on.
            if (procType == NaklProcSpeciality.InstrumentalPS && route == RTFDocRoute.In && exchCode == null)
            {
                exchCode = DFXchgCode.DFSignedByDate;
            }

            switch ((DocSendStt)docSendStt)
            {
                // Signing and received-for-approval statuses share one branch.
                case DocSendStt.Unsigned:
                case DocSendStt.Confirmation:
                case DocSendStt.SignStart:
                case DocSendStt.Signed:
                case DocSendStt.Negotiation:
                case DocSendStt.ReceivedForApproval:
                case DocSendStt.SnSign:
                    if (perStatus == NaklStatus.Accepted || perStatus == NaklStatus.Rejected
                        || dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActAcepted);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    if (dpaStatus == NaklStatus.Registered)
                    {
                        if (isExciseForm)
                            labelState.Append(NaklResource.ActRegisteredGovExcise);
                        else
                            labelState.Append(NaklResource.ActRegisteredGov);
                        labelState.Append(DocEditAction.BR);
                    }
                    labelState.Append(NaklResource.ActReceived2);
                    // Any sender other than a direct connection counts as delivered by mail.
                    bool sendByMail = !(GetAddrType(propDocData) == MailAddrType.DirectConnect);
                    // True when the card journal holds at least one Ejm_Imp operation.
                    bool hasImportJournal = reps.GetMinCardJournal(propDocData.FCardCode).Select(String.Format("OPERTYPE = {0}", (int)CardJournalOperKind.Ejm_Imp), "CODE DESC").Length != 0;

                    // With a processing type and an exchange code, links depend on edit or mark
                    // rights; without them, the else branch offers receipt links to users with the
                    // pre-protection edit right and the receive right.
                    if (procType != NaklProcSpeciality.None && exchCode.HasValue)
                    {
                        if (allowEditMain || allowSetMarks)
                        {
                            if (exchCode.Value == DFXchgCode.DFSignedByDate)
                            {
                                labelSrc.Append(DocEditAction.DOT);
                                labelSrc.Append(NaklResource.ActSigned3);
                                labelSrc.Append(DocEditAction.BR);
                            }
                            else if (exchCode.Value == DFXchgCode.AbsenceLicExtendedBySupplement && docSendStt != (int)DocSendStt.ReceivedForApproval)
                            {
                                labelSrc.Append(DocEditAction.DOT);
                                labelSrc.Append(NaklResource.ActSigned);
                                labelSrc.Append(DocEditAction.BR);
                            }
                            // Outside ReceivedForApproval, the receipt links below are reached
                            // only for incoming NAKL templates in Negotiation, Confirmation,
                            // Unsigned, SignStart or SnSign; otherwise break leaves the switch.
                            if (docSendStt != (int)DocSendStt.ReceivedForApproval)
                            {
                                if (route != RTFDocRoute.In || (tmplOpt & NaklOpt.NAKL) == 0)
                                    break;
                                if (!(new List<DocSendStt>() { DocSendStt.Negotiation, DocSendStt.Confirmation, DocSendStt.Unsigned,
                                                                DocSendStt.SignStart, DocSendStt.SnSign, DocSendStt.Received_Considerat }).Contains((DocSendStt)docSendStt))
                                {
                                    break;
                                }
                            }
                            // ActionReceived needs mail delivery, an import journal entry and an
                            // exchange code other than DFSignedByDate, unless the type is
                            // printed-only.
                            if (sendByMail &&
                                (exchCode.GetValueOrDefault() != DFXchgCode.DFSignedByDate || procType == NaklProcSpeciality.OnlyPrintedPS) &&
                                hasImportJournal)
                            {
                                labelSrc.Append(DocEditAction.DOT);
                                labelSrc.Append(NaklResource.ActionReceived);
                                labelSrc.Append(DocEditAction.BR);
                            }

                            // ActionReceived2 is withheld only for printed-only documents whose
                            // dpa status, read afresh, is Registered or GovRejected.
                            if (sendByMail && hasImportJournal)
                            {
                                NaklStatus dpaStatus1 = ObjHelper.GetNakl.GetNaklSendDPAStatus(propDocData.FCardCode, propDocData.FormCode);
                                if ((dpaStatus1 != NaklStatus.Registered && dpaStatus1 != NaklStatus.GovRejected) ||
                                    procType != NaklProcSpeciality.OnlyPrintedPS)
                                {
                                    labelSrc.Append(DocEditAction.DOT);
                                    labelSrc.Append(NaklResource.ActionReceived2);
                                    labelSrc.Append(DocEditAction.BR);
                                }
                            }
                        }
                    }
                    else if (sendByMail && allowEditMainBeforeProtect && hasImportJournal && allowReceive)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActionReceived);
                        labelSrc.Append(DocEditAction.BR);
                        if (docSendStt == (int)DocSendStt.ReceivedForApproval)
                        {
                            labelSrc.Append(DocEditAction.DOT);
                            labelSrc.Append(NaklResource.ActionReceived2);
                            labelSrc.Append(DocEditAction.BR);
                        }
                    }
                    break;
                // Unprocessed: a check link for users who can edit or set marks.
                case DocSendStt.None:
                    if (allowEditMain || allowSetMarks)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActChecked2);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    break;
                // Imported: registration notes, a need-to-check note except for TTN or registered
                // documents, and an ERP link when ERP is available or an accept link otherwise.
                case DocSendStt.Imported:
                    if (dpaStatus == NaklStatus.Registered)
                    {
                        labelState.Append(NaklResource.ActProcessingEnded);
                        labelState.Append(DocEditAction.BR);
                        if (isExciseForm)
                            labelState.Append(NaklResource.ActRegisteredGovExcise);
                        else
                            labelState.Append(NaklResource.ActRegisteredGov);
                        labelState.Append(DocEditAction.BR);
                    }
                    labelState.Append(NaklResource.ActionImported2);
                    if (ss != SubSystems.TR_TTNRegistry && dpaStatus != NaklStatus.Registered)
                    {
                        labelState.Append(DocEditAction.BR);
                        if (isExciseForm)
                            labelState.Append(NaklResource.ActNeedToCheckWithGovExcise);
                        else
                            labelState.Append(NaklResource.ActNeedToCheckWithGov);
                    }
                    if (ERPAvailable)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActionImportedCanERP);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    else
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActAcepted);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    break;
                // Rejected incoming: registration and returned texts, a returned link, and for
                // non-PN forms with a processing type a mark link for users who may set marks.
                case DocSendStt.Rejected:
                    if (dpaStatus == NaklStatus.Registered)
                    {
                        if (isExciseForm)
                            labelState.Append(NaklResource.ActRegisteredGovExcise);
                        else
                            labelState.AppendLine(NaklResource.ActRegisteredGov);
                        labelState.Append(DocEditAction.BR);
                    }
                    labelState.Append(NaklResource.ActReturnedPartnerIncoming);
                    if (dpaStatus == NaklStatus.Registered)
                    {
                        labelState.Append(NaklResource.ActReturnedExplanationIncoming);
                    }
                    else
                    {
                        labelState.Append(NaklResource.ActReturnedExplanationIncoming);
                    }
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(NaklResource.ActionReturned);
                    labelSrc.Append(DocEditAction.BR);
                    if (!NaklFunction.IsPNForm(propDocData.FormCode) && procType != NaklProcSpeciality.None && route == RTFDocRoute.In)
                    {
                        if (allowSetMarks)
                        {
                            labelSrc.Append(DocEditAction.DOT);
                            labelSrc.Append(NaklResource.ActSigned3);
                            labelSrc.Append(DocEditAction.BR);
                        }
                    }
                    break;
                // Originals, with no COPY flag or no FLAGS value, get the archive caption and
                // link; copies get a fixed caption only.
                case DocSendStt.Archived:
                    if ((propDocData.FCardData == null) || propDocData.FCardData.IsFLAGSNull() || ((propDocData.FCardData.FLAGS & (int)RepDocFlags.COPY) == 0))
                    {
                        labelState.Append(NaklResource.ActionArchive);
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActionArchive2);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    else
                    {
                        labelState.Append("Документ архівовано");
                    }
                    break;
                // The send way comes from IsSentByMail; a Sent dpaStatus switches the text to
                // ActSent1ToGov.
                case DocSendStt.Sent:
                    string strSendWay = IsSentByMail(cardCode) ? "електронною поштою" : "прямим з’єднанням";
                    if (dpaStatus == NaklStatus.Registered)
                    {
                        if (isExciseForm)
                            labelState.Append(NaklResource.ActRegisteredGovExcise);
                        else
                            labelState.Append(NaklResource.ActRegisteredGov);
                        labelState.Append(DocEditAction.BR);
                    }
                    if (perStatus == NaklStatus.Accepted)
                    {
                        labelState.Append(NaklResource.ActAcceptedByPartner);
                        labelState.Append(DocEditAction.BR);
                    }
                    if (dpaStatus == NaklStatus.Sent)
                    {
                        labelState.Append(string.Format(NaklResource.ActSent1ToGov, strSendWay));
                    }
                    else
                    {
                        labelState.Append(string.Format(NaklResource.ActSent1, strSendWay));
                    }
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(NaklResource.ActSent);
                    labelSrc.Append(DocEditAction.BR);
                    break;
                case DocSendStt.Delivered:
                case DocSendStt.Errors:
                case DocSendStt.Success:
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(NaklResource.ActDelivered);
                    labelSrc.Append(DocEditAction.BR);
                    // The second delivered link needs an exchange code and a document not marked
                    // NotSended.
                    if (exchCode.HasValue && propDocData.FDocSendStt != DocSendStt.NotSended)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActDelivered2);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    break;
                case DocSendStt.Received:
                    labelState.Append(NaklResource.ActAcepted1);
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(NaklResource.ActionReturned);
                    labelSrc.Append(DocEditAction.BR);
                    // DFSignedByDate with EditMain adds a sign link unless the partner accepted a
                    // NAKL template; Unique or AbsenceLicExtendedBySupplement codes add it for any
                    // EditMain user.
                    if (exchCode.HasValue && exchCode.Value == DFXchgCode.DFSignedByDate && allowEditMain)
                    {
                        if (perStatus != NaklStatus.Accepted || (tmplOpt & NaklOpt.NAKL) != NaklOpt.NAKL)
                        {
                            labelSrc.Append(DocEditAction.DOT);
                            labelSrc.Append(NaklResource.ActSigned);
                            labelSrc.Append(DocEditAction.BR);
                        }
                    }
                    else if (exchCode.HasValue && (exchCode.Value == DFXchgCode.Unique || exchCode.Value == DFXchgCode.AbsenceLicExtendedBySupplement) && allowEditMain)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActSigned);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    break;
                // Returned: GovRejected and partner-accepted notes, an accept link, and a sign
                // link for DFSignedByDate editors or for Unique and AbsenceLicExtendedBySupplement
                // codes without a rights check.
                case DocSendStt.Returned:
                    if (dpaStatus == NaklStatus.GovRejected)
                    {
                        labelState.Append(NaklResource.ActRejectedByGov);
                    }
                    if (perStatus == NaklStatus.Accepted)
                    {
                        labelState.Append(NaklResource.ActAcceptedByPartner);
                    }
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(NaklResource.ActAcepted);
                    labelSrc.Append(DocEditAction.BR);
                    if (exchCode.HasValue && exchCode.Value == DFXchgCode.DFSignedByDate && allowEditMain)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActSigned);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    else if (exchCode == DFXchgCode.Unique || exchCode == DFXchgCode.AbsenceLicExtendedBySupplement)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActSigned);
                        labelSrc.Append(DocEditAction.BR);
                    }
                    break;
                case DocSendStt.Duplicate:
                    labelState.Append("Документ являється дублікатом вихідного документа. \r\n                    Створений копіюванням в реєстрі виданих та отриманих податкових накладних");
                    break;
                case DocSendStt.DuplicateInIPFlow:
                    labelState.Append("Документ є дублікатом вихідного документа.");
                    labelState.Append(DocEditAction.BR);
                    labelState.Append("Створений копіюванням в реєстрі первинних документів.");
                    break;
                default:
                    break;
            }
            // AbsenceLicExtendedBySupplement documents that were sent or delivered can be resent
            // to the partner by EditMain users.
            if (exchCode.GetValueOrDefault() == DFXchgCode.AbsenceLicExtendedBySupplement)
            {
                if (docSendStt == (int)DocSendStt.Sent || docSendStt == (int)DocSendStt.Delivered)
                {
                    if (allowEditMain)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(NaklResource.ActSendPartnerAgain);
                        labelSrc.Append(DocEditAction.BR);
                    }
                }
            }
            if (propDocData != null)
            {
                // Partner data for this one card; the code reads the first item of the returned
                // list.
                List<NaklMainTableItem> item = ObjHelper.GetNakl.GetMainTableDataList(new List<long>() { propDocData.FCardCode });
                string partner_name = item[0].PartnerName;
                RIStatus flow2flag = (DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IDFDocParams)) as IDFDocParams).GetDocRiStatus(propDocData.FCardCode);
                DocStatus cdocStt = propDocData.FStatus;
                // Ri-status details are checked in this order and the first match wins; the final
                // branch applies only with a defined exchange code.
                if (flow2flag == RIStatus.Returned)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(string.Format(DocFlowRes.INRet, partner_name));
                }
                else if (flow2flag == RIStatus.NonAcceptApplyUS)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(DocFlowRes.INAccNN);
                }
                else if (flow2flag == RIStatus.PreAccept)
                {
                    // PreAccept over a direct connection means the document came from another
                    // system; PN forms and non-instrumental types use one caption, the rest
                    // another. Otherwise the caption depends on whether the exchange code is
                    // DFSignedByDate.
                    if (item[0].Sender == MailAddrType.DirectConnect)
                    {
                        labelState.Append(DocEditAction.BR);
                        if (NaklFunction.IsPNForm(item[0].FormCode) || item[0].ProcType != NaklProcSpeciality.InstrumentalPS)
                            labelState.Append(NaklResource.CptPNDocFromOtherSystem);
                        else
                            labelState.Append(NaklResource.CptAdd2DocFromOtherSystem);
                    }
                    else
                    {
                        labelState.Append(DocEditAction.BR);
                        if (exchCode.GetValueOrDefault() == DFXchgCode.DFSignedByDate)
                        {
                            if (isExciseForm)
                                labelState.Append(DocFlowRes.InReceivedForRegExcise);
                            else
                                labelState.Append(DocFlowRes.InReceivedForReg);
                        }
                        else
                        {
                            labelState.Append(DocFlowRes.INReceived);
                        }
                    }
                }
                else if (flow2flag == RIStatus.NotValidSert1)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(string.Format(DocFlowRes.OUTPartnerCertAbs, partner_name));
                }
                else if (flow2flag == RIStatus.NotValidSert2)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(string.Format(DocFlowRes.OUTPartnerCertOutd, partner_name));
                }
                else if (flow2flag == RIStatus.LicenseAbsentSender)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(string.Format(DocFlowRes.OUTPartnerLicAbs, partner_name));
                }
                else if (flow2flag == RIStatus.LicenseOutdatedSender)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(string.Format(DocFlowRes.OUTPartnerLicOutdated, partner_name));
                }
                else if (flow2flag == RIStatus.DFDenied)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(string.Format(DocFlowRes.OUTDFDenied, partner_name));
                }
                else if (flow2flag == RIStatus.RecipientNotReady)
                {
                    // A BR is always added, but the message only when the document is neither
                    // delivered nor sent.
                    labelState.Append(DocEditAction.BR);
                    if (propDocData.FDocSendStt != DocSendStt.Delivered && propDocData.FDocSendStt != DocSendStt.Sent)
                    {
                        labelState.Append(string.Format(DocFlowRes.NotAcceptedByDPA, partner_name));
                    }
                }
                else if (flow2flag == RIStatus.NotAcceptedDPA)
                {
                    // Rejection text, a single BR, then a resend suggestion that also names the
                    // partner when the partner accepted.
                    labelState.Append(DocEditAction.BR);
                    if (isExciseForm)
                        labelState.Append(DocFlowRes.OUTNotAcceptedDPAExcise);
                    else
                        labelState.Append(DocFlowRes.OUTNotAcceptedDPA);
                    labelState.Append(DocEditAction.SingleBR);
                    if (perStatus == NaklStatus.Accepted)
                        labelState.Append(DocFlowRes.OUTSendDocumentAgainToGovAndPartner);
                    else
                        labelState.Append(DocFlowRes.OUTSendDocumentAgainToGov);
                }
                else if (exchCode.HasValue && exchCode.Value != DFXchgCode.NotDefined)
                {
                    SignInfo[] signQueue;
                    // PN forms use the PN signature settings, all other forms DOD2.
                    if (NaklFunction.IsPNForm(propDocData.FormCode))
                        signQueue = ObjHelper.SignSettings.GetSignInfoList(propDocData.InitIdOrg, ZFormPartSubSys.PN);
                    else
                        signQueue = ObjHelper.SignSettings.GetSignInfoList(propDocData.InitIdOrg, ZFormPartSubSys.DOD2);
                    SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMain, false);
                    int documentStatus, signNum;
                    ObjHelper.GetReps.GetDocSendSttAndSignNum(propDocData.FCardCode, out documentStatus, out signNum);
                    StringBuilder sbPreSignState = new StringBuilder();
                    // Lists roles from the current signature index onward. Example: 3 configured
                    // entries and signNum 1 give the phrases for entries 1 and 2, joined by a
                    // comma.
                    for (int i = 0; i < signQueue.Length; i++)
                    {
                        if (signNum <= i)
                        {
                            if (sbPreSignState.Length > 0)
                                sbPreSignState.Append(", ");
                            sbPreSignState.Append(DocSignHelper.SignerName(signQueue[i].SignState));
                        }
                    }
                    if (flow2flag == RIStatus.NotSignedByAccount || flow2flag == RIStatus.NotSignedByDirector || flow2flag == RIStatus.NotSignedByEmployee || flow2flag == RIStatus.NotSignedBySignature)
                    {
                        // Send status 0 or -1 with a not-signed ri status picks a caption by check
                        // status (imported, erroneous, checked or default); any other send status
                        // uses the ready caption.
                        if (documentStatus == 0 || documentStatus == -1)
                        {
                            if (cdocStt == DocStatus.Imported)
                                labelState.Append(string.Format(DocFlowRes.OUTDocNotSignedByPreImported, "документ", sbPreSignState.ToString()));
                            else if (cdocStt == DocStatus.Error)
                                labelState.Append(DocFlowRes.OUTDocNotSignedByPreErrorneoous);
                            else if (cdocStt == DocStatus.Checked)
                                labelState.Append(string.Format(DocFlowRes.OUTDocNotSignedByReady, "документ", sbPreSignState.ToString()));
                            else
                                labelState.Append(string.Format(DocFlowRes.OUTDocNotSisnedByPre, sbPreSignState.ToString()));
                        }
                        else
                        {
                            labelState.Append(string.Format(DocFlowRes.OUTDocNotSignedByReady, "документ", sbPreSignState.ToString()));
                        }
                    }
                    else if (flow2flag == RIStatus.NotSignedByStamp)
                    {
                        labelState.Append(DocFlowRes.OUTDocNotSignedByStamp);
                    }
                    else if (flow2flag == RIStatus.NotSignedStampOrOther)
                    {
                        StringBuilder sbSignState = new StringBuilder();
                        for (int i = 0; i < signQueue.Length; i++)
                        {
                            if (sbSignState.Length > 0)
                                sbSignState.Append(", ");
                            sbSignState.Append(DocSignHelper.SignerName(signQueue[i].SignState));
                        }
                        if (sbSignState.Length == 0)
                            labelState.Append(DocFlowRes.DocMustBeSendPartner);
                        else
                            labelState.Append(string.Format(DocFlowRes.DOCNotSent, sbSignState.ToString()));
                    }
                    else if (flow2flag == RIStatus.NSPP_NotSigned)
                    {
                        // NSPP_NotSigned: no configured signers gives must-send; a
                        // partner-accepted document with no dpaStatus gives need-to-send-to-gov;
                        // otherwise the not-sent caption lists every role.
                        StringBuilder sbSignState = new StringBuilder();
                        for (int i = 0; i < signQueue.Length; i++)
                        {
                            if (sbSignState.Length > 0)
                                sbSignState.Append(", ");
                            sbSignState.Append(DocSignHelper.SignerName(signQueue[i].SignState));
                        }
                        if (sbSignState.Length == 0)
                        {
                            labelState.Append(DocFlowRes.DocMustBeSendPartner);
                        }
                        else if (dpaStatus == NaklStatus.None && perStatus == NaklStatus.Accepted)
                        {
                            if (isExciseForm)
                                labelState.Append(NaklResource.ActNeedSendToGovExcise);
                            else
                                labelState.Append(NaklResource.ActNeedSendToGov);
                        }
                        else
                        {
                            labelState.Append(string.Format(DocFlowRes.OUTDocNotSentDPA, sbSignState.ToString()));
                        }
                    }
                    else if (flow2flag == RIStatus.Delivered)
                    {
                        if (dpaStatus == NaklStatus.Registered)
                        {
                            if (isExciseForm)
                                labelState.Append(NaklResource.ActRegisteredGovExcise);
                            else
                                labelState.AppendLine(NaklResource.ActRegisteredGov);
                            labelState.Append(DocEditAction.BR);
                        }
                        labelState.Append(DocFlowRes.OUTDeliveredNew);
                    }
                }
            }
            // Instrumental documents not yet registered can be saved encrypted by users with
            // SaveCrypt.
            if (procType == NaklProcSpeciality.InstrumentalPS && allowSaveCrypt && dpaStatus != NaklStatus.Registered)
            {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(DocEditAction.SaveCryptDoc);
                labelSrc.Append(DocEditAction.BR);
            }
            // The archive link needs note and pre-archive rights, a writable template for this
            // charcode, a non-excise, non-TTN form, the isGlobalFB flag and the repository's
            // archive check.
            if (allowAddNote && SubSystemAccessShared.IsAccess(context, ss, SettingsType.PreArchDoc, false) &&
                !ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, propDocData.FTmpl.FTmplData.CHARCODE, tmplOpt) &&
                !isExciseForm && ss != SubSystems.TR_TTNRegistry &&
                DMFEnvironment.GetObject<IStartupConnect>().isGlobalFB && ObjHelper.GetRTFs.CheckCanArchiveDoc(propDocData.FCardCode))
            {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(DocEditAction.MoveDocToArchive);
                labelSrc.Append(DocEditAction.BR);
            }
            // Notes stored with the ReceivedForApproval operation are parsed, and their text, if
            // any, is appended to the state.
            string operNotes = reps.GetCardOperNotes(propDocData.FCardCode, DocSendStt.ReceivedForApproval);
            if (!string.IsNullOrEmpty(operNotes))
            {
                DocPropsHelperCom.CheckParseOperNotes(operNotes, out string noteStatus, out string noteType, out operNotes);
                if (!string.IsNullOrEmpty(operNotes))
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(operNotes);
                }
            }
            // Print queries for imported incoming documents with an outgoing id follow the same
            // 14-day rule as the RTF path; here a BR follows the query links even when the waiting
            // period added none.
            if (route == RTFDocRoute.In && propDocData.FCardData != null && docSendStt == (int)DocSendStt.Imported && !propDocData.FCardData.IsDOC_OUTIDNull())
            {
                var cStatus = (PrnQryStt)ObjHelper.GetRTFs.GetDocPrnStt(propDocData.FCardCode);
                var status_change_time = ObjHelper.GetRTFs.GetPQStatusChangeTime(propDocData.FCardCode);
                propDocData.FDocPrnQryStt = (int)cStatus;

                if (cStatus != PrnQryStt.None)
                {
                    labelState.Append(DocEditAction.BR);
                    labelState.Append(RTFDocRes.PQStatusCapt);
                    labelState.Append(DocEditAction.BR);
                    switch (cStatus)
                    {
                        case PrnQryStt.Sent:
                            labelState.Append(RTFDocRes.PQSttSent2);
                            break;
                        case PrnQryStt.Delivered:
                            labelState.Append(RTFDocRes.PQSttDelivered2);
                            break;
                        case PrnQryStt.InProcess:
                            labelState.Append(RTFDocRes.PQSttInproc2);
                            break;
                        case PrnQryStt.WaitingForDoc:
                            if (status_change_time != null)
                                labelState.Append(string.Format(RTFDocRes.PQSttWaitingForDoc2, status_change_time.Value.AddDays(14).ToString("dd.MM.yyyy")));
                            break;
                    }
                    if (cStatus != PrnQryStt.WaitingForDoc)
                    {
                        labelSrc.Append(DocEditAction.DOT);
                        labelSrc.Append(ZvitSharedResource.PQSendStatusQuery);
                    }
                    else
                    {
                        if (status_change_time == null || status_change_time.Value.AddDays(14) <= DateTime.Today)
                        {
                            labelSrc.Append(DocEditAction.DOT);
                            labelSrc.Append(ZvitSharedResource.PQSendQueryAgain);
                        }
                    }
                    labelSrc.Append(DocEditAction.BR);
                }
                else
                {
                    labelSrc.Append(DocEditAction.DOT);
                    labelSrc.Append(ZvitSharedResource.PQSendQuery);
                    labelSrc.Append(DocEditAction.BR);
                }
            }
            // A linked risk-answer card gets an open link with its code formatted into the link
            // text.
            long kvtCard = ObjHelper.GetNakl.SeekRiskAnswerByNakl(cardCode, context.FirmCode);
            if (kvtCard > 0)
            {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(string.Format(DocEditAction.OpenGnauRiskAnswer, Convert.ToInt64(kvtCard)));
                labelSrc.Append(DocEditAction.BR);
            }
            // Fuel excise invoices that the nakl service reports as sendable get a send link.
            if (NaklFunction.IsFuelExciseInvoice(propDocData.FormCode) && ObjHelper.GetNakl.CanSendDPAIncomingExciseInvoice(propDocData.FCardCode))
            {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActUnarchiveSendDpa);
                labelSrc.Append(DocEditAction.BR);
            }
        }
    /// <summary>
    /// Appends the state text and link for whoever must sign next and reports whether signing
    /// applies. With no configured signers, only Unsigned, Confirmation, Negotiation, SnSign and
    /// SnReceived get the ActForVOSign option; a signature index outside the queue returns false;
    /// otherwise the entry at signNum picks the option, and true is returned even for roles without
    /// one.
    /// </summary>
    public static bool CreateSignOption(SignInfo[] signQueue, StringBuilder labelState, StringBuilder labelSrc, ZDocumentImplData docData, DocSendStt sendStt)
    {
      int signNum = ObjHelper.GetReps.GetSignNum(docData.FCardCode);
      if (signQueue == null || signQueue.Length == 0)
      {
        if (sendStt == DocSendStt.Unsigned || sendStt == DocSendStt.Confirmation || sendStt == DocSendStt.Negotiation
            || sendStt == DocSendStt.SnSign || sendStt == DocSendStt.SnReceived)
        {
          labelState.Append(NaklResource.ActForVOSign1);
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActForVOSign);
          labelSrc.Append(DocEditAction.BR);
          return true;
        }
        else
        {
          return false;
        }
      }
      // Example: a queue of 2 with signNum 2 returns false, so FillNaklTabActionOut falls back to
      // its accept and sign links.
      if (signNum < 0 || signNum >= signQueue.Length)
      {
        return false;
      }
      switch (signQueue[signNum].SignState)
      {
        case DocSignState.ApprovedBySignaturyMan:
          labelState.Append(NaklResource.ActForVOSign1);
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActForVOSign);
          labelSrc.Append(DocEditAction.BR);
          break;
        case DocSignState.Employee:
          labelState.Append(NaklResource.ActForEmployeeSign1);
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActForEmployeeSign);
          labelSrc.Append(DocEditAction.BR);
          break;
        case DocSignState.Buh:
          labelState.Append(NaklResource.ActForBuhSign1);
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActForBuhSign);
          labelSrc.Append(DocEditAction.BR);
          break;
        case DocSignState.Chief:
          labelState.Append(NaklResource.ActForDirSign1);
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActForDirSign);
          labelSrc.Append(DocEditAction.BR);
          break;
        case DocSignState.Stamp:
          labelState.Append(NaklResource.ActForStampSign1);
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActForStampSign);
          labelSrc.Append(DocEditAction.BR);
          break;
      }
      return true;
    }
    /// <summary>
    /// True when the first DFP_Send row of the card journal has EXCHANGEWAY equal to 3; no such
    /// row, or a null value, gives false.
    /// </summary>
    private static bool IsSentByMail(long cardCode)
    {
      var res = false;
      var arr = ObjHelper.GetReps.GetMinCardJournal(cardCode).Select(String.Format("OPERTYPE = {0}", (int)CardJournalOperKind.DFP_Send));
      if (arr.Length > 0 && !arr[0].IsNull("EXCHANGEWAY"))
      {
        res = Convert.ToInt32(arr[0]["EXCHANGEWAY"].ToString()) == 3;
      }
      return res;
    }
    /// <summary>
    /// Appends state text and links for an outgoing nakl in three steps: a ri-status message built
    /// into labelState and then set aside, status-specific text and links chosen by whether an
    /// exchange code exists, and shared links at the end. Without an exchange code a history of
    /// partner and dpa stages is shown; with one, the repository send status drives a switch. The
    /// set-aside ri message is appended last, after a BR.
    /// </summary>
    public static void FillNaklTabActionOut(Ctx context,
                                          ZDocumentImplData propDocData,
                                          RTFDocRoute route,
                                          bool ERPAvailable,
                                          bool forOpenedDoc,
                                          StringBuilder labelSrc,
                                          StringBuilder labelState)
    {
      IGlobalConfig cfg = ObjHelper.GetGlobalConfig;
      IReps reps = ObjHelper.GetReps;
      IDFDocs docService = DMFEnvironment.GetObject<IDFDocs>();
      long cardCode = (propDocData.FCardCode);

      bool isPn = NaklFunction.IsPNForm(propDocData.FormCode) ||  NaklFunction.IsExciseInvoice(propDocData.FormCode);
      bool isD2 = NaklFunction.IsD2Form(propDocData.FormCode) || NaklFunction.IsExciseUpdate(propDocData.FormCode);
      bool isExcise = NaklFunction.IsExciseForm(propDocData.FormCode);

      // Template option for the read-only check; the first matching form kind wins, and a form
      // matching none gets only JUR or NONJUR.
      NaklOpt tmplOpt1 = 0;
      if (NaklFunction.IsExpProvisionPNForm(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.EXPPN;
      else if (NaklFunction.IsExpProvisionDod2Form(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.EXPDOD2;
      else if (NaklFunction.IsPNForm(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.PN;
      else if (NaklFunction.IsD2Form(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.NAKL;
      else if(NaklFunction.IsExciseInvoice(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.EXCISE;
      else if (NaklFunction.IsExciseUpdate(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.UPDATE;
      else if (NaklFunction.IsInventoryAct(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.INVENTORY;
      else if(NaklFunction.IsRefillRequest(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.REFILL_REQUEST;
      if (NaklFunction.IsNaklJurForm(propDocData.FormCode))
        tmplOpt1 |= NaklOpt.JUR;
      else
        tmplOpt1 |= NaklOpt.NONJUR;
      // Template1C marks a read-only template; it removes every edit, mark, sign and crypt right
      // below.
      bool Template1C = ObjHelper.GetRTFs.CheckIsTemplateReadOnly(context.IdUser, null, tmplOpt1);
      NaklProcSpeciality procType = NaklProcSpeciality.None;
      string strIpn = ObjHelper.GetNakl.GetIPN(propDocData.FCardCode, propDocData.FormCode);
      bool isEstatus = IsEstatus(cardCode, reps);
      // Processing type from the opened document or from the repository; any failure leaves None.
      try
      {
        if (forOpenedDoc)
        {
          VisualDocument doc = propDocData.GetDocumentInstance();
          procType = NaklFunction.GetNaklProcSpec(propDocData.FormCode, doc);
        } else
        {
          procType = ObjHelper.GetNakl.GetProcSpeciality(propDocData.FCardCode);
        }
      }
      catch { }
      // Signature settings of the card's organisation for the form's part.
      SignInfo[] signQueue = (ObjHelper.SignSettings.GetSignInfoList(propDocData.FCardData.IDORG, SignSettHelper.GetFormPartByFormCode(propDocData.FormCode)));

      SubSystems ss = NaklFunction.GetSubSystem(propDocData.FormCode);

      int stat, statF;
      ObjHelper.GetNakl.GetNaklSendStatuses(cardCode, propDocData.FormCode, out stat, out statF);

      // Statuses are cast as they come; statF stays available because -1 is tested directly in the
      // sign-link conditions.
      NaklStatus dpaStatus = (NaklStatus)stat;
      NaklStatus perStatus = (NaklStatus)statF;
      bool allowMarkSet = SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMain, false);
      string stLabel = null;
      DFXchgCode? exchCode = docService.GetCurXchgCode(propDocData.InitIdOrg, propDocData.FCardCode, SDoc._10100_Торгово_Накладна, RTFDocRoute.Out);

      // Editing needs merged editing or a document created by the current firm.
      bool allowEdit = (cfg.MergedDocumentsEditAllow || (propDocData.InitIdOrg == context.FirmCode));

      // Starts as the loaded status; in the exchange-code branch it is reread from the repository.
      int docSenstStt = (int)propDocData.FDocSendStt;

      if ((propDocData != null))
      {
        DocStatus status = propDocData.FStatus;
        // RegistrationBroken is not chained to the checks below, so after its message the final
        // else branch still adds the ri-status text.
        if (propDocData.FDocSendStt == DocSendStt.RegistrationBroken)
        {
          labelState.Append(DocFlowRes.RegBreak);
        }
        if (propDocData.FDocSendStt == DocSendStt.RegistrationCanceled)
        {
          labelState.Append(DocFlowRes.RegCancel);
        }
        else if (propDocData.FDocSendStt == DocSendStt.Revoked)
        {
          labelState.Append(ZvitSharedResource.DocIsBlocked);
        }
        else
        {
          string partnerNm = ObjHelper.GetNakl.GetNaklPartnerName(cardCode);
          RIStatus riStatus = (DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IDFDocParams)) as IDFDocParams).GetDocRiStatus(propDocData.FCardCode);

          int DocumentStatus, signNum;
          ObjHelper.GetReps.GetDocSendSttAndSignNum(propDocData.FCardCode, out DocumentStatus, out signNum);
          StringBuilder sbPreSignState = new StringBuilder();
          // Outstanding roles from signNum onward, as in the incoming path.
          for (int i = 0; i < signQueue.Length; i++)
          {
            if ((signNum <= i))
            {
              if (sbPreSignState.Length > 0)
              {
                sbPreSignState.Append(", ");
              }
              sbPreSignState.Append(DocSignHelper.SignerName(signQueue[i].SignState));
            }
          }
          // The not-signed caption applies when the ri status says not signed or any role is still
          // outstanding, and only while dpaStatus is None.
          if (((riStatus == RIStatus.NotSignedByAccount || riStatus == RIStatus.NotSignedByDirector ||
              riStatus == RIStatus.NotSignedByEmployee || riStatus == RIStatus.NotSignedBySignature) ||
              sbPreSignState.Length > 0) && dpaStatus == NaklStatus.None)
          {
            if (DocumentStatus == 0 || DocumentStatus == -1)
            {
              if (status == DocStatus.Imported)
              {
                labelState.Append(string.Format(DocFlowRes.OUTDocNotSignedByPreImported, "документ", sbPreSignState.ToString()));
              }
              else if (status == DocStatus.Error)
              {
                labelState.Append(DocFlowRes.OUTDocNotSignedByPreErrorneoous);
              }
              else if (status == DocStatus.Checked)
              {
                labelState.Append(string.Format(DocFlowRes.OUTDocNotSignedByReady, "документ", sbPreSignState.ToString()));
              }
              else
              {
                labelState.Append(string.Format(DocFlowRes.OUTDocNotSisnedByPre, sbPreSignState.ToString()));
              }
            }
            else
            {
              labelState.Append(string.Format(DocFlowRes.OUTDocNotSignedByReady, "документ", sbPreSignState.ToString()));
            }
          }
          else if (riStatus == RIStatus.NotSignedByStamp)
          {
            labelState.Append(DocFlowRes.OUTDocNotSignedByStamp);
          }
          else if (riStatus == RIStatus.NotSignedStampOrOther)
          {
            StringBuilder sbSignState = new StringBuilder();
            for (int i = 0; i < signQueue.Length; i++)
            {
              if (sbSignState.Length > 0)
              {
                sbSignState.Append(", ");
              }
              sbSignState.Append(DocSignHelper.SignerName(signQueue[i].SignState));
            }
            if (sbSignState.Length == 0)
            {
              labelState.Append(DocFlowRes.DocMustBeSendPartner);
            }
            else
            {
              // A partner suggestion is shown unless the partner already has the document or the
              // type has no partner; registered and instrumental documents get their own texts,
              // and others only when their IPN is not in NonVATIpn.
              if (!partnerSentStatuses.Contains(perStatus) && procType != NaklProcSpeciality.NoPartnerPS)
              {
                if (dpaStatus == NaklStatus.Registered)
                {
                  labelState.Append(NaklResource.ActNeedSentToPartnerRegistered);
                }
                else if (procType == NaklProcSpeciality.InstrumentalPS)
                {
                  labelState.Append(NaklResource.ActNeedSentToPartnerForRegister);
                }
                else if (!NonVATIpn.Contains(strIpn))
                {
                  labelState.Append(NaklResource.ActSuggestionToSendToPartner);
                }
              }
              // Sending to the tax side is suggested unless dpaStatus shows it already went there
              // or the type is instrumental.
              if (!DpaSentStatuses.Contains(dpaStatus) && procType != NaklProcSpeciality.InstrumentalPS)
              {
                if (isExcise)
                {
                  labelState.Append(NaklResource.ActNeedSendToGovExcise);
                }
                else
                {
                  labelState.Append(NaklResource.ActNeedSendToGov);
                }
              }
            }
          }
          else if (riStatus == RIStatus.NSPP_NotSigned)
          {
            StringBuilder sbSignState = new StringBuilder();
            for (int i = 0; i < signQueue.Length; i++)
            {
              if (sbSignState.Length > 0)
              {
                sbSignState.Append(", ");
              }
              sbSignState.Append(DocSignHelper.SignerName(signQueue[i].SignState));
            }
            if (sbSignState.Length == 0)
            {
              labelState.Append(DocFlowRes.DocMustBeSendPartner);
            }
            else
            {
              if (!partnerSentStatuses.Contains(perStatus) && !NonVATIpn.Contains(strIpn) &&
                 procType != NaklProcSpeciality.NoPartnerPS)
              {
                labelState.Append(NaklResource.ActSuggestionToSendToPartner);
              }
              if (!DpaSentStatuses.Contains(dpaStatus) && procType != NaklProcSpeciality.InstrumentalPS)
              {
                if (isExcise)
                {
                  labelState.Append(NaklResource.ActNeedSendToGovExcise);
                }
                else
                {
                  labelState.Append(NaklResource.ActNeedSendToGov);
                }
              }
            }
          }
          else if (riStatus == RIStatus.NotAcceptedDPA)
          {
            if (isExcise)
            {
              labelState.Append(DocFlowRes.OUTNotAcceptedDPAExcise);
            }
            else if (ss == SubSystems.TR_TTNRegistry)
            {
              labelState.Append(DocFlowRes.OUTNotAcceptedDPAWaybill);
            }
            else
            {
              labelState.Append(DocFlowRes.OUTNotAcceptedDPA);
            }
            labelState.Append(DocEditAction.SingleBR);
            if (perStatus == NaklStatus.Accepted)
            {
              labelState.Append(DocFlowRes.OUTSendDocumentAgainToGovAndPartner);
            }
            else
            {
              labelState.Append(DocFlowRes.OUTSendDocumentAgainToGov);
            }
          }
          else if (riStatus == RIStatus.Delivered)
          {
            // Delivered: registration notes and, when IsEstatus holds, the ERPN text instead of
            // the delivered text.
            if (dpaStatus == NaklStatus.Registered)
            {
              if (isEstatus)
              {
                labelState.Append(NaklResource.ActProcessingEnded);
                labelState.Append(DocEditAction.BR);
              }
              if (isExcise)
              {
                labelState.Append(NaklResource.ActRegisteredGovExcise);
              }
              else
              {
                labelState.AppendLine(NaklResource.ActRegisteredGov);
              }
              labelState.Append(DocEditAction.BR);
            }
            if (isEstatus)
            {
              labelState.Append(DocEditAction.DocRegisteredInERPN2);
            }
            else
            {
              labelState.Append(DocFlowRes.OUTDeliveredNew);
            }
          }
          else if (riStatus != RIStatus.NotDelivered && riStatus != RIStatus.InProcess)
          {
            // NotDelivered and InProcess add nothing; other statuses give a specific message, and
            // WaitingForKvt is used only when none of them matched.
            if (riStatus == RIStatus.RecipientNotReady)
            {
              if (isExcise)
              {
                labelState.Append(string.Format(DocFlowRes.OUTNotDeliveredDPAExcise));
              }
              else
              {
                labelState.Append(string.Format(DocFlowRes.OUTNotDeliveredDPA));
              }
            }
            else if (riStatus == RIStatus.NotValidSert1)
            {
              labelState.Append(string.Format(DocFlowRes.OUTPartnerCertAbs, partnerNm));
            }
            else if (riStatus == RIStatus.NotValidSert2)
            {
              labelState.Append(string.Format(DocFlowRes.OUTPartnerCertOutd, partnerNm));
            }
            else if (riStatus == RIStatus.LicenseAbsentSender)
            {
              labelState.Append(string.Format(DocFlowRes.OUTPartnerLicAbs, partnerNm));
            }
            else if (riStatus == RIStatus.LicenseOutdatedSender)
            {
              labelState.Append(string.Format(DocFlowRes.OUTPartnerLicOutdated, partnerNm));
            }
            else if (riStatus == RIStatus.DFDenied)
            {
              labelState.Append(string.Format(DocFlowRes.OUTDFDenied, partnerNm));
            }
            else if (propDocData.FDocSendStt == DocSendStt.WaitingForKvt)
            {
              labelState.Append(DocEdit.CaptWaitingForKvt2);
            }
          }
        }
      }
      // The ri-status text is set aside and the builder emptied, so status-specific text comes
      // first and this text is appended after a BR at the end.
      stLabel = labelState.ToString();
      labelState.Length = 0;
      // Saving encrypted needs SaveCrypt and a writable template.
      bool allowSaveCrypt = SubSystemAccessShared.IsAccess(context, ss, SettingsType.SaveCrypt, false) && !Template1C;
      bool allowSignAddAnybody = true;
      // No exchange code: show the processing history from the nakl's stored partner and dpa
      // stages.
      if (!exchCode.HasValue)
      {
        NaklInfo2 naklInfo = ObjHelper.GetNakl.GetNaklDocProps(propDocData.FCardCode, propDocData.FormCode);
        NaklStatus sendDpaStt = (NaklStatus)(naklInfo == null ? (int)NaklStatus.None : naklInfo.SendDPA);
        NaklStatus sendPersonStt = (NaklStatus)(naklInfo == null ? (int)NaklStatus.None : naklInfo.SendPerson);
        IgnoreRouteType ignoreRoute;
        // An opened, editable document reads the ignore-route flag from its own field (N21 for PN
        // forms, N23 otherwise), so unsaved edits count; otherwise the stored value is used, or
        // None without props.
        if (forOpenedDoc && !propDocData.ReadOnly)
        {
          VisualDocument doc = propDocData.GetDocumentInstance();
          if (NaklFunction.IsPNForm(propDocData.FormCode))
            ignoreRoute = (IgnoreRouteType)doc.GetLongValue("N21");
          else
            ignoreRoute = (IgnoreRouteType)doc.GetLongValue("N23");
        }
        else
        {
          ignoreRoute = naklInfo != null ? naklInfo.IgnoreRoute : IgnoreRouteType.None;
        }
        // The history starts with the processing-ended line, and each stage reached adds a line.
        StringBuilder sbHistory = new StringBuilder();
        sbHistory.Append(NaklResource.ActProcessingEnded);
        sbHistory.Append(DocEditAction.BR);
        if (sendPersonStt == NaklStatus.PartnerSent)
        {
          sbHistory.Append("Документ відправлявся контрагенту");
          sbHistory.Append(DocEditAction.BR);
        }
        if (sendPersonStt == NaklStatus.PartnerDelivered)
        {
          sbHistory.Append("Документ був доставлений контрагенту");
          sbHistory.Append(DocEditAction.BR);
        }
        if (sendPersonStt == NaklStatus.Accepted)
        {
          sbHistory.Append("Документ був затверджений контрагентом");
          sbHistory.Append(DocEditAction.BR);
        }
        if (sendPersonStt == NaklStatus.Rejected)
        {
          sbHistory.Append("Документ був відхилений контрагентом");
          sbHistory.Append(DocEditAction.BR);
        }
        if (sendDpaStt == NaklStatus.Sent)
        {
          sbHistory.Append("Документ відправлявся в ДПС");
          sbHistory.Append(DocEditAction.BR);
        }
        if (sendDpaStt == NaklStatus.Delivered)
        {
          sbHistory.Append("Документ був доставлений в ДПС");
          sbHistory.Append(DocEditAction.BR);
        }
        if (sendDpaStt == NaklStatus.Registered)
        {
          if (isExcise)
            sbHistory.Append(NaklResource.ActRegisteredGovExcise);
          else
            sbHistory.Append(NaklResource.ActRegisteredGov);
          sbHistory.Append(DocEditAction.BR);
        }
        if (sendDpaStt == NaklStatus.GovRejected)
        {
          sbHistory.Append("Документ був відхилений в ДПС");
          sbHistory.Append(DocEditAction.BR);
        }
        // An accept link once either the partner or the tax side has answered.
        if (perStatus == NaklStatus.Accepted || perStatus == NaklStatus.Rejected || dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected)
        {
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActAcepted);
          labelSrc.Append(DocEditAction.BR);
        }
        // Unless routing is ignored: a registered or GovRejected document not yet sent to the
        // partner can be sent to it, and one answered by the partner with no dpaStatus can be sent
        // to dpa, except for instrumental types.
        if (ignoreRoute != IgnoreRouteType.Ignore)
        {
          if (sendPersonStt == NaklStatus.None && (dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected))
          {
            if (SubSystemAccessShared.IsAccess(context, ss, SettingsType.EditMain, false) && !Template1C)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSendPartner);
              labelSrc.Append(DocEditAction.BR);
            }
          }
          else if (dpaStatus == NaklStatus.None && (perStatus == NaklStatus.Accepted || perStatus == NaklStatus.Rejected))
          {
            if (procType != NaklProcSpeciality.InstrumentalPS && SubSystemAccessShared.IsAccess(context, ss, SettingsType.SetMarks, false) && !Template1C)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActUnarchiveSendDpa);
              labelSrc.Append(DocEditAction.BR);
            }
          }
        }
        if (!forOpenedDoc)
        {
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.OpenZvit);
          labelSrc.Append(DocEditAction.BR);
        }
        // The history follows a BR.
        labelState.Append(DocEditAction.BR);
        labelState.Append(sbHistory.ToString());
      }
      else
      {
        int docStatusValue;
        reps.GetDocStatuses(cardCode, out docSenstStt, out docStatusValue);
        // A checked document with no recorded errors counts as Checked, whatever the stored status
        // says.
        if (propDocData.FDocState == DocState.Checked)
        {
          if (propDocData.ErrorInfo == null || ((List<ErorrInfoImpl>)propDocData.ErrorInfo).Count == 0)
          {
            docStatusValue = (int)DocStatus.Checked;
          }
        }
        bool allowAddNote, allowSetMarks, allowSign, allowSetMarksAccess, allowCheck;
        bool protectDenied = false;
        // Outside OldREGGate, demo mode or an unlicensed registry module denies signing and
        // marking; for excise requests the Excise module licence then decides instead.
        if (ObjHelper.GetGlobalConfig.PrgSubType != GlobalCfgPrgSubType.OldREGGate)
        {
          IProtect prot = DMFEnvironment.GetObject<IProtect>();
          protectDenied = context.DemoMode
                          || (ss == SubSystems.NaklRegistry && !prot.CanRunModule(context.FirmCode, SubSystems.NaklRegistry))
                          || (ss == SubSystems.TR_TTNRegistry && !prot.CanRunModule(context.FirmCode, SubSystems.TR_TTNRegistry));
          if (NaklFunction.IsExciseRequest(propDocData.FormCode) && protectDenied)
          {
            protectDenied = !prot.CanRunModule(context.FirmCode, SubSystems.Excise);
          }
        }
        // Note-adding also needs editing; marks need SetMarks and no protection denial; signing
        // needs EditMain, no denial and a partner-capable type; checking equals note-adding. A
        // read-only template clears all of them, including allowMarkSet and allowSaveCrypt.
        if (!Template1C)
        {
          allowAddNote = allowEdit && SubSystemAccessShared.IsAccess(context, ss, SettingsType.IncomeAddNote, false);
          allowSetMarksAccess = SubSystemAccessShared.IsAccess(context, ss, SettingsType.SetMarks, false);
          allowSetMarks = !protectDenied && allowSetMarksAccess;
          allowSign = !protectDenied && allowMarkSet && procType != NaklProcSpeciality.NoPartnerPS;
          allowCheck = allowAddNote;
        }
        else
        {
          allowMarkSet = false;
          allowSetMarksAccess = false;
          allowCheck = false;
          allowSaveCrypt = false;
          allowSign = false;
          allowSetMarks = false;
          allowAddNote = false;
        }
        bool allowView = SubSystemAccessShared.IsAccess(context, ss, SettingsType.ViewOut, false);
        bool allSignsMade = false;
        // Manual signing statuses load the signing data once, cache the first record on
        // propDocData, and ask whether all NAKL signatures are made.
        if (docSenstStt == (int)DocSendStt.DMSignManual || docSenstStt == (int)DocSendStt.BuhSignManual ||
            docSenstStt == (int)DocSendStt.AgreementManual || docSenstStt == (int)DocSendStt.SAgreementManual ||
            docSenstStt == (int)DocSendStt.StampSignManual)
        {
          if (propDocData.FDocSignData == null)
          {
            var signData = reps.GetDocumentSigningData(propDocData.FCardCode, null);
            if (signData != null && signData.Count > 0)
            {
              propDocData.FDocSignData = signData[0];
            }
          }
          allSignsMade = DocSignHelper.IsAllSignMake(propDocData.InitIdOrg, propDocData.FDocSignData, ZFormPartSubSys.NAKL);
        }
        // Already sent when the partner status lies between PartnerSent and Accepted or dpaStatus
        // between Sent and Registered, which relies on the enum order; ActSigned2 links are then
        // withheld in signing states.
        bool notSentYet = true;
        if ((perStatus >= NaklStatus.PartnerSent && perStatus <= NaklStatus.Accepted) || (dpaStatus >= NaklStatus.Sent && dpaStatus <= NaklStatus.Registered))
        {
          notSentYet = false;
        }
        // Same ActSent2 rule as in the incoming path, using the mark right after protection.
        if (allowSetMarks && dpaStatus != NaklStatus.None && docSenstStt != (int)DocSendStt.WaitingForKvt && dpaStatus != NaklStatus.GovRejected && dpaStatus != NaklStatus.Registered && docSenstStt != (int)DocSendStt.RegistrationBroken)
        {
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(NaklResource.ActSent2);
          labelSrc.Append(DocEditAction.BR);
        }
        string strSendWay;
        switch ((DocSendStt)docSenstStt)
        {
          // Unsent: caption and links by check status; only Checked gets the mark link, and only
          // Checked and Error get the send-to-main link.
          case DocSendStt.None:
            switch ((DocStatus)docStatusValue)
            {
              case DocStatus.New:
              case DocStatus.Exported:
                labelState.Append(NaklResource.ActNew1);
                if (!forOpenedDoc && allowView)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.OpenZvit);
                  labelSrc.Append(DocEditAction.BR);
                }
                if (allowCheck)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.ActChecked2);
                  labelSrc.Append(DocEditAction.BR);
                }
                break;
              case DocStatus.Imported:
                labelState.Append(NaklResource.ActImported1);
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActImported);
                labelSrc.Append(DocEditAction.BR);
                if (!forOpenedDoc && allowView)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.OpenZvit);
                  labelSrc.Append(DocEditAction.BR);
                }
                if (allowSign || allowSetMarks)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(DocEditAction.ErrorForSign);
                  labelSrc.Append(DocEditAction.BR);
                }
                break;
              case DocStatus.Checked:
                labelState.Append(NaklResource.ActChecked1);
                if (!forOpenedDoc && allowView)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.OpenZvit);
                  labelSrc.Append(DocEditAction.BR);
                }
                if (allowCheck)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.ActChecked2);
                  labelSrc.Append(DocEditAction.BR);
                }
                if (allowMarkSet || allowSetMarksAccess)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.ActChecked);
                  labelSrc.Append(DocEditAction.BR);
                }
                if (context.SendRepsToMain)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(DocEditAction.SendToPdr);
                  labelSrc.Append(DocEditAction.BR);
                }
                break;
              case DocStatus.Error:
                labelState.Append(NaklResource.ActError1);
                if (allowCheck)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.ActError);
                  labelSrc.Append(DocEditAction.BR);
                }
                if (!forOpenedDoc)
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.OpenZvit);
                  labelSrc.Append(DocEditAction.BR);
                }
                if (context.SendRepsToMain)
                {
                  labelSrc.Append(DocEditAction.BR);
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(DocEditAction.SendToPdr);
                  labelSrc.Append(DocEditAction.BR);
                }
                break;
            }
            break;
          // Negotiation: open link, sign option for markers, and ActSigned2 unless the nakl
          // already has a sign-add-anybody action.
          case DocSendStt.Negotiation:
            if (allowView && !forOpenedDoc)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.OpenZvit);
              labelSrc.Append(DocEditAction.BR);
            }
            if (allowMarkSet || allowSetMarksAccess)
            {
              CreateSignOption(signQueue, labelState, labelSrc, propDocData, (DocSendStt)docSenstStt);
            }
            if (allowCheck && !ObjHelper.GetNakl.HasSignAddAnybodyAction(cardCode))
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned2);
              labelSrc.Append(DocEditAction.BR);
            }
            if (context.SendRepsToMain)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.SendToPdr);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          case DocSendStt.Unsigned:
          case DocSendStt.Confirmation:
          case DocSendStt.SnSign:
            if (allowView && !forOpenedDoc)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.OpenZvit);
              labelSrc.Append(DocEditAction.BR);
            }
            // When no sign option applies, fall back on accept, registration notes and sign links;
            // ActSigned needs a missing partner status (statF -1) outside DFOperFlow, or a
            // Registered or GovRejected dpaStatus.
            if (!CreateSignOption(signQueue, labelState, labelSrc, propDocData, (DocSendStt)docSenstStt))
            {
              if (perStatus == NaklStatus.Accepted || perStatus == NaklStatus.Rejected || dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActAcepted);
                labelSrc.Append(DocEditAction.BR);
              }
              if (perStatus == NaklStatus.Accepted || dpaStatus == NaklStatus.Registered)
              {
                if (dpaStatus == NaklStatus.Registered)
                {
                  labelState.Append(NaklResource.ActProcessingEnded);
                  labelState.Append(DocEditAction.BR);
                  if (isExcise)
                  {
                    labelState.Append(NaklResource.ActRegisteredGovExcise);
                  }
                  else
                  {
                    labelState.Append(NaklResource.ActRegisteredGov);
                  }
                  labelState.Append(DocEditAction.BR);
                }
                if (perStatus == NaklStatus.Accepted)
                {
                  labelState.Append(NaklResource.ActAcceptedByPartner);
                }
              }
              else
              {
                labelState.Append(NaklResource.ActSigned1);
              }
              if (procType != NaklProcSpeciality.InstrumentalPS && dpaStatus == NaklStatus.None && allowSetMarks)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSigned3);
                labelSrc.Append(DocEditAction.BR);
              }
              if (allowSign && procType != NaklProcSpeciality.NoPartnerPS)
              {
                if ((statF == -1 && procType != NaklProcSpeciality.DFOperFlow) || (dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected))
                {
                  labelSrc.Append(DocEditAction.DOT);
                  labelSrc.Append(NaklResource.ActSigned);
                  labelSrc.Append(DocEditAction.BR);
                }
              }
            }
            if (allowCheck && notSentYet && !ObjHelper.GetNakl.HasSignAddAnybodyAction(cardCode))
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned2);
              labelSrc.Append(DocEditAction.BR);
            }
            if (context.SendRepsToMain)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.SendToPdr);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          // SignStart and Signed: the same rules as the fallback above, plus a waybill send note
          // for TTN forms and child-send and ActSigned2 links.
          case DocSendStt.SignStart:
          case DocSendStt.Signed:
            if (allowView && !forOpenedDoc)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.OpenZvit);
              labelSrc.Append(DocEditAction.BR);
            }
            if (perStatus == NaklStatus.Accepted || perStatus == NaklStatus.Rejected || dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActAcepted);
              labelSrc.Append(DocEditAction.BR);
            }
            if (perStatus == NaklStatus.Accepted || dpaStatus == NaklStatus.Registered)
            {
              if (dpaStatus == NaklStatus.Registered)
              {
                labelState.Append(NaklResource.ActProcessingEnded);
                labelState.Append(DocEditAction.BR);
                if (isExcise)
                {
                  labelState.Append(NaklResource.ActRegisteredGovExcise);
                }
                else
                {
                  labelState.Append(NaklResource.ActRegisteredGov);
                }
                labelState.Append(DocEditAction.BR);
              }
              if (perStatus == NaklStatus.Accepted)
              {
                labelState.Append(NaklResource.ActAcceptedByPartner);
                if (dpaStatus != NaklStatus.Registered && ss == SubSystems.TR_TTNRegistry)
                {
                  labelState.Append(DocEditAction.BR);
                  labelState.Append(NaklResource.ActNeedSendToGovWaybill);
                }
              }
            }
            else
            {
              labelState.Append(NaklResource.ActSigned1);
            }
            if (procType != NaklProcSpeciality.InstrumentalPS && dpaStatus == NaklStatus.None && allowSetMarks)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned3);
              labelSrc.Append(DocEditAction.BR);
            }
            if (allowSign && procType != NaklProcSpeciality.NoPartnerPS)
            {
              if ((statF == -1 && procType != NaklProcSpeciality.DFOperFlow) || (dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected))
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSigned);
                labelSrc.Append(DocEditAction.BR);
              }
            }
            if (context.SendRepsToMain)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.SendToPdr);
              labelSrc.Append(DocEditAction.BR);
            }
            if (context.RcvRepsFromChild)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.SendToChild);
              labelSrc.Append(DocEditAction.BR);
            }
            if (dpaStatus != NaklStatus.Registered && allowCheck && notSentYet && !ObjHelper.GetNakl.HasSignAddAnybodyAction(cardCode))
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned2);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          // NotSended: a fixed caption that the document cannot be sent.
          case DocSendStt.NotSended:
            if (allowView && !forOpenedDoc)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.OpenZvit);
              labelSrc.Append(DocEditAction.BR);
            }
            labelState.Append("Документ не може бути відправлено");
            if (allowCheck)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned2);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          case DocSendStt.Sent:
          case DocSendStt.SentAgain:
            // While the partner copy is in transit, a linked Dod1 document that is neither Sent
            // nor DeliveredByMail gets the ActSent3 link.
            if (perStatus == NaklStatus.PartnerSent || perStatus == NaklStatus.PartnerDelivered)
            {
              long corrDod1 = ObjHelper.GetNakl.GetCorrespDod1(propDocData.FCardCode);
              if (corrDod1 > -1 && ObjHelper.GetReps.GetDocSTT(corrDod1) != DocSendStt.Sent && ObjHelper.GetReps.GetDocSTT(corrDod1) != DocSendStt.DeliveredByMail)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSent3);
                labelSrc.Append(DocEditAction.BR);
              }
            }
            strSendWay = IsSentByMail(cardCode) ? "електронною поштою" : "прямим з’єднанням";
            if (dpaStatus == NaklStatus.Registered)
            {
              if (isExcise)
              {
                labelState.Append(NaklResource.ActRegisteredGovExcise);
              }
              else
              {
                labelState.Append(NaklResource.ActRegisteredGov);
              }
              labelState.Append(DocEditAction.BR);
            }
            if (perStatus == NaklStatus.Accepted)
            {
              labelState.Append(NaklResource.ActAcceptedByPartner);
              labelState.Append(DocEditAction.BR);
            }
            if (dpaStatus == NaklStatus.Sent)
            {
              labelState.Append(string.Format(NaklResource.ActSent1ToGov, strSendWay));
            }
            else
            {
              labelState.Append(string.Format(NaklResource.ActSent1, strSendWay));
            }
            if (SubSystemAccessShared.IsAccessReceiveAll(context))
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSent);
              labelSrc.Append(DocEditAction.BR);
            }
            if (allowSetMarks && procType != NaklProcSpeciality.InstrumentalPS && dpaStatus == NaklStatus.None)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned3);
              labelSrc.Append(DocEditAction.BR);
            }
            // D2 documents with MinusDod2 and no journal row having EXCHANGEWAY 5 can be revoked.
            if (isD2)
            {
              NaklInfo2 nakl = ObjHelper.GetNakl.GetNaklDocProps(propDocData.FCardCode, propDocData.FormCode);
              bool showLnk = (ObjHelper.GetReps.GetMinCardJournal(cardCode).Select("EXCHANGEWAY = 5").Length > 0);
              if (nakl.MinusDod2 && !showLnk)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(RTFDocRes.LnkRevoke);
                labelSrc.Append(DocEditAction.BR);
              }
            }
            break;
          case DocSendStt.Delivered:
            labelSrc.Append(DocEditAction.DOT);
            labelSrc.Append(NaklResource.ActDelivered);
            labelSrc.Append(DocEditAction.BR);
            if (procType != NaklProcSpeciality.InstrumentalPS && dpaStatus == NaklStatus.None)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned3);
              labelSrc.Append(DocEditAction.BR);
            }
            labelSrc.Append(DocEditAction.DOT);
            labelSrc.Append(NaklResource.ActDelivered2);
            labelSrc.Append(DocEditAction.BR);
            if (isD2)
            {
              NaklInfo2 nakl = ObjHelper.GetNakl.GetNaklDocProps(propDocData.FCardCode, propDocData.FormCode);
              bool showLnk = (ObjHelper.GetReps.GetMinCardJournal(cardCode).Select("EXCHANGEWAY = 5").Length > 0);
              if (nakl.MinusDod2 && !showLnk)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(RTFDocRes.LnkRevoke);
                labelSrc.Append(DocEditAction.BR);
              }
            }
            break;
          // Errors: processing-ended and ERPN texts when IsEstatus holds, otherwise the receipt
          // title; a read-receipt link always, and check-mail only when IsEstatus is false.
          case DocSendStt.Errors:
            ObjHelper.GetNakl.GetNaklDocProps(propDocData.FCardCode, reps.GetFormCodeByCardCode(propDocData.FCardCode));
            isEstatus = IsEstatus(cardCode, reps);
            if (isEstatus)
            {
              labelState.Append(NaklResource.ActProcessingEnded);
              labelState.Append(DocEditAction.BR);
              labelState.Append(DocEditAction.DocRegisteredInERPN1);
              labelState.Append(DocEditAction.BR);
              labelState.Append(DocEditAction.DocRegisteredInERPN2);
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.OpenZvit);
              labelSrc.Append(DocEditAction.BR);
            }
            else
            {
              labelState.Append(DocEditAction.TitleHasKvt1);
            }
            labelState.Append(DocEditAction.BR);
            labelSrc.Append(DocEditAction.DOT);
            labelSrc.Append(DocEditAction.ReadKvt2);
            labelSrc.Append(DocEditAction.BR);
            if (!isEstatus)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.CheckMail);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          case DocSendStt.Imported:
            labelState.Append(NaklResource.ActAcepted1);
            labelSrc.Append(DocEditAction.DOT);
            labelSrc.Append(NaklResource.ActAcepted);
            labelSrc.Append(DocEditAction.BR);
            if (allowSetMarks)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned3);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          // Rejected outgoing: registration and returned texts, and while dpaStatus is None the
          // new-version, re-edit and mark links.
          case DocSendStt.Rejected:
            if (dpaStatus == NaklStatus.Registered)
            {
              if (isExcise)
              {
                labelState.Append(NaklResource.ActRegisteredGovExcise);
              }
              else
              {
                labelState.AppendLine(NaklResource.ActRegisteredGov);
              }
              labelState.Append(DocEditAction.BR);
            }
            labelState.Append(NaklResource.ActReturnedPartner);
            if (dpaStatus == NaklStatus.Registered)
            {
              labelState.AppendLine(NaklResource.ActReturnedPartnerWithRegGov);
            }
            else
            {
              labelState.AppendLine(NaklResource.ActReturnedPartnerWithoutRegGov);
            }
            labelSrc.Append(DocEditAction.DOT);
            labelSrc.Append(NaklResource.ActionReturned);
            labelSrc.Append(DocEditAction.BR);
            // A partner-rejected document offers the licence-absent action and suppresses the
            // later sign-add-anybody link.
            if (perStatus == NaklStatus.Rejected && allowSetMarks)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.PartnerLicAbsentAction);
              labelSrc.Append(DocEditAction.BR);
              allowSignAddAnybody = false;
            }
            if (dpaStatus == NaklStatus.None)
            {
              if (allowCheck)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(DocEditAction.CreateNewVerNakl);
                labelSrc.Append(DocEditAction.BR);
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSetNaklEditForReSend);
                labelSrc.Append(DocEditAction.BR);
              }
              if (allowSetMarks)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSigned3);
                labelSrc.Append(DocEditAction.BR);
              }
            }
            break;
          case DocSendStt.Received:
            labelState.Append(NaklResource.ActAcepted1);
            labelSrc.Append(DocEditAction.DOT);
            labelSrc.Append(NaklResource.ActionReturned);
            labelSrc.Append(DocEditAction.BR);
            // Received: the sign link needs signing rights and either a missing partner status or
            // a send status that is early, SnSign or a manual signing status.
            if (statF == -1 || docSenstStt < (int)DocSendStt.Sent || docSenstStt == (int)DocSendStt.SnSign ||
                (docSenstStt >= (int)DocSendStt.AgreementManual && docSenstStt <= (int)DocSendStt.StampSignManual))
            {
              if (allowSign)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSigned);
                labelSrc.Append(DocEditAction.BR);
              }
            }
            break;
          case DocSendStt.Returned:
            if (dpaStatus == NaklStatus.GovRejected)
            {
              labelState.Append(NaklResource.ActRejectedByGov);
            }
            if (perStatus == NaklStatus.Accepted)
            {
              labelState.Append(NaklResource.ActAcceptedByPartner);
            }
            labelSrc.Append(DocEditAction.DOT);
            labelSrc.Append(NaklResource.ActAcepted);
            labelSrc.Append(DocEditAction.BR);
            if (dpaStatus == NaklStatus.GovRejected && allowSign && procType != NaklProcSpeciality.InstrumentalPS)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.PartnerLicAbsentAction);
              labelSrc.Append(DocEditAction.BR);
              allowSignAddAnybody = false;
            }
            if (context.InZvit)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSigned3);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          // Manual signing: the licence-absent action for signers or markers; when all signatures
          // are made, mark and sign links, otherwise a plain sign link.
          case DocSendStt.AgreementManual:
          case DocSendStt.SAgreementManual:
          case DocSendStt.DMSignManual:
          case DocSendStt.BuhSignManual:
          case DocSendStt.StampSignManual:
            if (allowSign || allowSetMarks)
            {
              labelState.Append(DocEditAction.PartnerLicAbsent);
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.PartnerLicAbsentAction);
              labelSrc.Append(DocEditAction.BR);
              allowSignAddAnybody = false;
            }
            if (allowView && !forOpenedDoc)
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.OpenZvit);
              labelSrc.Append(DocEditAction.BR);
            }
            if (allSignsMade)
            {
              if (allowSetMarks && dpaStatus == NaklStatus.None)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSigned3);
                labelSrc.Append(DocEditAction.BR);
              }
              if (allowSign)
              {
                labelSrc.Append(DocEditAction.DOT);
                labelSrc.Append(NaklResource.ActSigned);
                labelSrc.Append(DocEditAction.BR);
              }
            }
            else
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(DocEditAction.Sign);
              labelSrc.Append(DocEditAction.BR);
            }
            break;
          // Waiting for approval: partner note, send-way note and a fixed Ukrainian reminder.
          case DocSendStt.WaitingForApproval:
            if (perStatus == NaklStatus.Accepted)
            {
              labelState.Append(NaklResource.ActAcceptedByPartner);
              labelState.Append(DocEditAction.BR);
            }
            strSendWay = IsSentByMail(cardCode) ? "електронною поштою" : "прямим з’єднанням";
            labelState.Append(string.Format(NaklResource.ActSent1ToGov, strSendWay));
            labelState.Append(DocEditAction.BR);
            labelState.Append("Подбайте про отримання погодження Постового.");
            break;
        }
        // Resend to partner: the partner status lies between PartnerSent and Accepted, the send
        // status is at or after Sent but not SnSign or Returned, IsEstatus is false, and dpaStatus
        // is None or final; instrumental types qualify only while dpaStatus is None.
        if (allowMarkSet && perStatus >= NaklStatus.PartnerSent && perStatus <= NaklStatus.Accepted &&
            docSenstStt >= (int)DocSendStt.Sent && docSenstStt != (int)DocSendStt.SnSign && docSenstStt != (int)DocSendStt.Returned && !isEstatus)
        {
          if (dpaStatus == NaklStatus.None || dpaStatus == NaklStatus.Registered || dpaStatus == NaklStatus.GovRejected)
          {
            if (procType != NaklProcSpeciality.InstrumentalPS || (dpaStatus != NaklStatus.Registered && dpaStatus != NaklStatus.GovRejected))
            {
              labelSrc.Append(DocEditAction.DOT);
              labelSrc.Append(NaklResource.ActSendPartnerAgain);
              labelSrc.Append(DocEditAction.BR);
            }
          }
        }
      }
      // PN and D2 forms with GovRejected get the sign-add-anybody link when no branch above
      // suppressed it and the nakl has that action.
      if ((NaklFunction.IsPNForm(propDocData.FormCode) || NaklFunction.IsD2Form(propDocData.FormCode)) &&
        dpaStatus == NaklStatus.GovRejected &&
        allowSignAddAnybody &&
        ObjHelper.GetNakl.HasSignAddAnybodyAction(cardCode))
      {
        labelSrc.Append(DocEditAction.DOT);
        labelSrc.Append(NaklResource.ActSignAddAnybody);
        labelSrc.Append(DocEditAction.BR);
      }

      // Saving encrypted is offered before registration, and after GovRejected only while the
      // partner has not answered.
      if (allowSaveCrypt && dpaStatus != NaklStatus.Registered)
      {
        if (dpaStatus != NaklStatus.GovRejected || (perStatus != NaklStatus.Accepted && perStatus != NaklStatus.Rejected))
        {
          labelSrc.Append(DocEditAction.DOT);
          labelSrc.Append(DocEditAction.SaveCryptDoc);
          labelSrc.Append(DocEditAction.BR);
        }
      }

      // Archive link: editable, writable, non-excise and non-TTN document with pre-archive rights,
      // the repository's archive check and the isGlobalFB flag.
      if (allowEdit && !Template1C && SubSystemAccessShared.IsAccess(context, ss, SettingsType.PreArchDoc, false) &&
          !isExcise && ss != SubSystems.TR_TTNRegistry &&
          ObjHelper.GetRTFs.CheckCanArchiveDoc(propDocData.FCardCode) && DMFEnvironment.GetObject<IStartupConnect>().isGlobalFB)
      {
        labelSrc.Append(DocEditAction.DOT);
        labelSrc.Append(DocEditAction.MoveDocToArchive);
        labelSrc.Append(DocEditAction.BR);
      }

      // The ri-status text set aside earlier is appended last.
      if (!string.IsNullOrEmpty(stLabel))
      {
        labelState.Append(DocEditAction.BR);
        labelState.Append(stLabel);
      }

      // A linked risk-answer card gets an open link with its code formatted into the text.
      long kvtCard = ObjHelper.GetNakl.SeekRiskAnswerByNakl(cardCode, context.FirmCode);
      if (kvtCard > 0)
      {
        labelSrc.Append(DocEditAction.DOT);
        labelSrc.Append(string.Format(DocEditAction.OpenGnauRiskAnswer, Convert.ToInt64(kvtCard)));
        labelSrc.Append(DocEditAction.BR);
      }
    }
    /// <summary>
    /// True when the journal holds more than one Ejs_Imp row and more than one Ejs_Exp row and its
    /// last two rows are one of each, in either order. Example: Imp, Exp, Imp, Exp gives true; a
    /// single Imp and Exp pair gives false. Row order is that of the returned table.
    /// </summary>
    private static bool IsEstatus(long cardCode, IReps repsIntf)
    {
      DocJournalDS.CARDJOURNALOPERDataTable tb = repsIntf.GetMinCardJournal(cardCode);
      int iCount = tb.Count;
      return tb.Select(String.Format("OPERTYPE = {0}", (int)CardJournalOperKind.Ejs_Imp)).Length > 1 && tb.Select(String.Format("OPERTYPE = {0}", (int)CardJournalOperKind.Ejs_Exp)).Length > 1 &&
      ((Convert.ToInt32(tb[iCount - 1]["OPERTYPE"]) == (int)CardJournalOperKind.Ejs_Exp && Convert.ToInt32(tb[iCount - 2]["OPERTYPE"]) == (int)CardJournalOperKind.Ejs_Imp) ||
      Convert.ToInt32(tb[iCount - 1]["OPERTYPE"]) == (int)CardJournalOperKind.Ejs_Imp && Convert.ToInt32(tb[iCount - 2]["OPERTYPE"]) == (int)CardJournalOperKind.Ejs_Exp);
    }
    /// <summary>
    /// Default operation filters tried by SetSpecialActionIfNeeded after the caller's own filter.
    /// </summary>
    private static IRTFDocOperFilter[] DEF_OP_FILTERS = new IRTFDocOperFilter[] { new DocOpFilterLetter() };
    /// <summary>
    /// IPN values for which the send-to-partner suggestion is not shown.
    /// </summary>
    private static List<string> NonVATIpn = new List<string>() { "100000000000", "200000000000", "300000000000", "400000000000", "600000000000", "1000000000" };
    /// <summary>
    /// Partner statuses meaning the partner has already been sent the document or has answered.
    /// </summary>
    private static List<NaklStatus> partnerSentStatuses = new List<NaklStatus>() { NaklStatus.Accepted, NaklStatus.Rejected, NaklStatus.PartnerDelivered, NaklStatus.PartnerSent };
    /// <summary>
    /// Dpa statuses meaning the document has already been sent on that side.
    /// </summary>
    private static List<NaklStatus> DpaSentStatuses = new List<NaklStatus>() { NaklStatus.Sent, NaklStatus.GovRejected, NaklStatus.Registered, NaklStatus.Delivered };
  }
}
