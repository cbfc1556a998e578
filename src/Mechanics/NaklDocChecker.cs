/*
 * Runs document checks and turns their results into a flat list of DocErrorInfo records, then
 * checks the counterparties collected from nakl forms against the central reference book.
 * CheckDocList opens each card through CheckDoc, which runs the document's CHECK script, XSD
 * validation and the signer check, and collects PartnerInfo entries into a shared list. That list
 * then goes to CheckDocPartners, which runs DocEDKCheckHelper, writes a reference-book flag per
 * card through ObjHelper.GetRTFs and asks ctx.ResolvePartnerInfoMismatch how to settle mismatches.
 * CheckDoc also updates FDocData's status and ErrorInfo and may save both through IReps.
 */
using DMF.Document;
using DMF.Report.Document;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.Resource;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Stateless set of static checks; state passes between calls only through Ctx, the
    /// SignerChecker and the PartnerInfo list that callers hand in.
    /// </summary>
    public class NaklDocChecker
    {
        /// <summary>
        /// Повертає список помилок в документі
        /// </summary>
        public static List<ZvitInterface.DocErrorInfo> CheckDoc(Ctx ctx, long cardcode, SignerChecker signerChecker, bool isFirstDoc)
        {
            // Convenience overload that does not collect partner data and leaves informational
            // messages out of the result.
            return CheckDoc(ctx, cardcode, signerChecker, false, null, false, isFirstDoc);
        }

        /// <summary>
        /// Повертає список помилок в документі
        /// </summary>
        public static List<ZvitInterface.DocErrorInfo> CheckDoc(Ctx ctx, long cardCode, SignerChecker signerChecker, bool retPartnerInfo, List<PartnerInfo> pInfoList, bool showInfoMsg, bool isFirstDoc)
        {
            List<ZvitInterface.DocErrorInfo> errors = new List<ZvitInterface.DocErrorInfo>();
            ZvitInterface.IReps reps = ObjHelper.GetReps;
            // The card is opened here and, in the finally block, closed by its FCardCode and
            // disposed, even when the check throws.
            ZvitInterface.ZDocumentImplData docData = reps.OpenDocument(cardCode, false);
            try
            {
                return CheckDoc(ctx, docData, signerChecker, retPartnerInfo, pInfoList, showInfoMsg, isFirstDoc);
            }
            finally
            {
                reps.CloseDocument(docData.FCardCode);
                docData.Dispose();
            }
        }

        /// <summary>
        /// Повертає список помилок в документі
        /// </summary>
        public static List<ZvitInterface.DocErrorInfo> CheckDoc(Ctx ctx, ZvitInterface.ZDocumentImplData FDocData, SignerChecker signerChecker, bool retPartnerInfo, List<PartnerInfo> pInfoList, bool showInfoMsg, bool isFirstDoc)
        {
            List<ZvitInterface.DocErrorInfo> errors = new List<ZvitInterface.DocErrorInfo>();
            ZvitInterface.IReps reps = ObjHelper.GetReps;
            VisualDocument doc = FDocData.GetDocumentInstance();
            // Returns null, not an empty list, for a form with FormCode above zero whose document
            // has no script; CheckDocList replaces that null with an empty list.
            if (doc.Script == null && FDocData.FormCode > 0)//Для друкованої форми перевірка відбувається завжди
                return null;
            // Status from before this check, read again further down to decide whether the new
            // status and error list are saved.
            ZvitInterface.DocStatus oldDocStatus = FDocData.FStatus;

            //бухгалтер для друкованих форм перевіряє тільки помилки, попередження ігнорує
            int errorCount = 0;
            if (FDocData.ErrorInfo != null && FDocData.ErrorInfo.Count > 0)
                foreach (ZvitInterface.ErorrInfoImpl errorInfo in FDocData.ErrorInfo)
                {
                    if (errorInfo.Kind == ZvitInterface.ErrorInfoKind.Error)
                        errorCount++;
                }

            List<ErorrInfo> signErrList = new List<ErorrInfo>();

            bool checkCompositeNaklFailed = false;
            // The script's CHECK method fills the document's error, warning and info lists;
            // without it the three lists are emptied so no stale entries are reported, and the
            // flag later adds the missing-script error and affects the save decision.
            if (doc.Script != null && doc.Script.ScriptMethodList.ContainsKey("CHECK"))
                doc.Check();
            else
            {
                doc.ErrorInfoList.Clear();
                doc.InfoList.Clear();
                doc.WarningList.Clear();

                //признак того, что нет скрипта или нет метода Check()
                checkCompositeNaklFailed = true;
            }

            ZvitInterface.ZDocExpItem docExpItem = null;
            // Schema validation runs only for FormCode above zero; any exception is swallowed,
            // which leaves docExpItem null so no schema errors are added.
            try
            {
                //документ перевіряється і на відповідність XML схемі 
                if (FDocData.FormCode > 0)
                    docExpItem = reps.ValidateDocAccordingXSD(FDocData.FCardCode, doc);
            }
            catch
            { }
            ErorrInfo firstSignerError = null;
            if (docExpItem != null && docExpItem.ValidationException != null && docExpItem.ValidationException.ErrorCollection != null)
            {
                foreach (string err in docExpItem.ValidationException.ErrorCollection)
                {
                    string[] strParts = err.Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);
                    string propName = string.Empty;
                    int? line_no = null;
                    string error_msg = string.Empty;
                    if (strParts.Length == 3)
                    {
                        // The raw property name is replaced by the Name that doc.GetPropertyInfo
                        // returns for it.
                        propName = strParts[0];
                        //зініціалізовано property name з constraint node
                        propName = doc.GetPropertyInfo(propName).Name;
                        try
                        {
                            // A line part that is not a number leaves line_no null.
                            line_no = Convert.ToInt32(strParts[1]);
                        }
                        catch { }
                        error_msg = strParts[2];
                    }
                    else if (strParts.Length == 2)
                    {
                        propName = strParts[0];
                        //зініціалізовано property name з constraint node
                        propName = doc.GetPropertyInfo(propName).Name;
                        error_msg = strParts[1];
                    }
                    else
                        error_msg = strParts[0];

                    DMF.Report.Document.ErorrInfo err_msg = new ErorrInfo(propName, error_msg, line_no);

                    //error message mapping
                    if (err_msg.errorMessage.Contains("nillable") && err_msg.errorMessage.Contains("nil"))
                    {
                        err_msg.errorMessage = "Заповніть поле особи, яка склала податкову накладну";
                    }


                    // Schema errors join the script errors, so they count towards the
                    // Checking_Failed status below.
                    doc.ErrorInfoList.Add(err_msg);
                }
            }

            bool isNaklForm = NaklFunction.IsNaklForm(FDocData.FormCode);
            bool isExciseForm = NaklFunction.IsExciseForm(FDocData.FormCode);

            // The signer is checked for every nakl form, and for excise forms unless
            // NaklFunction.SkipSignerCheck exempts the form code.
            bool needSignerCheck = (isNaklForm || (isExciseForm && !NaklFunction.SkipSignerCheck(FDocData.FormCode)));
            // RTF documents (FormCode 0) get their own signer check further down, only when the
            // context enables it.
            bool needRTFSignerCheck = FDocData.FormCode == 0 && ctx.CheckRTFSigner;

            if (needSignerCheck && ctx.CheckNaklSigner)
            {
                // Excise forms keep the responsible person in a different field from other nakl
                // forms.
                string signerChkField = isExciseForm ? NaklFunction.RespPersonFieldExcise : NaklFunction.RespPersonField;

                //ищем ошибку подписанта накладной в общем списке ошибок документа
                foreach (ErorrInfo err in doc.ErrorInfoList)
                    if (err.filedName == signerChkField)
                        firstSignerError = err;

                // The SignerChecker is consulted only when no signer-field error exists yet, and a
                // failed check adds one error on the signer field.
                if (firstSignerError == null && signerChecker != null && !CheckNaklSigner(FDocData, signerChecker, isFirstDoc))//если нет ошибок и передан signerChecker, значит проверка подписанта обязательна 
                    doc.ErrorInfoList.Add(new ErorrInfo(signerChkField, DocRst.ErrNNSignerCheckFailed, null));
            }

            // Only errors set the status; warnings and info messages never make the status
            // Checking_Failed.
            if (doc.ErrorInfoList.Count > 0)
                FDocData.FStatus = ZvitInterface.DocStatus.Checking_Failed;
            else
                FDocData.FStatus = ZvitInterface.DocStatus.Checked;

            int localErrCount = 0;

            ZvitInterface.DocErrorInfoList legacyInfoList = new ZvitInterface.DocErrorInfoList();

            string docName = doc.Name;
            // Each error is written twice: as an ErorrInfoImpl for the stored legacy list and as a
            // DocErrorInfo for the caller, with a missing line becoming 0.
            foreach (ErorrInfo e in doc.ErrorInfoList)
            {
                legacyInfoList.Add(new ZvitInterface.ErorrInfoImpl(ZvitInterface.ErrorInfoKind.Error, e.filedName, e.errorMessage, e.line));
                ZvitInterface.DocErrorInfo err = new ZvitInterface.DocErrorInfo
                {
                    cardCode = FDocData.FCardCode,
                    docFieldName = e.filedName,
                    docName = docName,
                    errorMessage = e.errorMessage,
                    line = e.line.GetValueOrDefault()
                };
                errors.Add(err);
            }

            // Taken before warnings are appended, so localErrCount counts errors only and warnings
            // do not block partner collection below.
            localErrCount = legacyInfoList.Count;

            // Warnings are stored in the legacy list with the Error kind and also returned to the
            // caller.
            foreach (ErorrInfo warn in doc.WarningList)
            {
                legacyInfoList.Add(new ZvitInterface.ErorrInfoImpl(ZvitInterface.ErrorInfoKind.Error, warn.filedName, warn.errorMessage, warn.line));
                ZvitInterface.DocErrorInfo err = new ZvitInterface.DocErrorInfo
                {
                    cardCode = FDocData.FCardCode,
                    docFieldName = warn.filedName,
                    docName = docName,
                    errorMessage = warn.errorMessage,
                    line = warn.line.GetValueOrDefault()
                };
                errors.Add(err);
            }

            // Info messages are returned only on request and are never stored in the legacy list.
            if (showInfoMsg)
            {
                foreach (ErorrInfo inf in doc.InfoList)
                {
                    ZvitInterface.DocErrorInfo err = new ZvitInterface.DocErrorInfo
                    {
                        cardCode = FDocData.FCardCode,
                        docFieldName = inf.filedName,
                        docName = docName,
                        errorMessage = inf.errorMessage,
                        line = inf.line.GetValueOrDefault()
                    };
                    errors.Add(err);
                }
            }

            // With no errors and no warnings, ErrorInfo is set to null rather than to an empty
            // list.
            if (legacyInfoList.Count == 0) 
                legacyInfoList = null;

            FDocData.ErrorInfo = legacyInfoList;
            // The document's error list is emptied once its entries have been copied out.
            if (doc.ErrorInfoList != null)
                doc.ErrorInfoList.Clear();


            //Проверка подписанта прямо в документе
            if (needRTFSignerCheck && FDocData.FDocSendStt != ZvitInterface.DocSendStt.Sended && FDocData.FDocSendStt != ZvitInterface.DocSendStt.Responed && FDocData.FDocSendStt != ZvitInterface.DocSendStt.NeedAccept)
            {
                ZvitInterface.RTFDoc.ZRTFTemplateImplData tmpl = FDocData.FTmpl as ZvitInterface.RTFDoc.ZRTFTemplateImplData;
                if (tmpl != null && tmpl.Route == RTFDocRoute.ByBank)
                {
                    // Falls back to the context's RTF signer checker when no checker was passed
                    // in.
                    ZvitInterface.SignerChecker.CheckRTFSignerName(signerChecker ?? ctx.RTFSignerChecker, FDocData, ctx.IdUser);
                }
            }

            ZvitInterface.RTFDoc.ZRTFTemplateImplData bankRtfTemplate = FDocData.FTmpl as ZvitInterface.RTFDoc.ZRTFTemplateImplData;
            bool isBankDoc = bankRtfTemplate != null && NaklFunction.IsBankDoc(bankRtfTemplate.CharCode);

            // Status and errors are saved for excise forms, whenever the CHECK script ran, or when
            // the previous status was Checking_Failed on a non-bank document; otherwise the
            // changes stay only on FDocData.
            if (NaklFunction.IsExciseForm(FDocData.FormCode) || !checkCompositeNaklFailed || ( (oldDocStatus == ZvitInterface.DocStatus.Checking_Failed && !isBankDoc) ) )
            {
                //Зберігаємо результат перевірки документа
                reps.SaveDocStatus(FDocData.FCardCode, (int)FDocData.FStatus);

                reps.SaveDocErrorInfo(FDocData.FCardCode, FDocData.ErrorInfo);
            }

            // Partner data is collected only from nakl forms with no errors (warnings allowed),
            // and only when the caller asked for it and supplied a list.
            if (isNaklForm && localErrCount == 0 && retPartnerInfo && pInfoList != null && FDocData.FormCode > 0)
            {
                PartnerInfo pInfo = new PartnerInfo();
                pInfo.EDRPOU = doc.GetStringValue("EDR_POK");
                pInfo.Dept = doc.GetStringValue("DEPT_POK");
                pInfo.IPN = doc.GetStringValue("N4");
                pInfo[PartnerField.RecipientPersonType] = doc.GetStringValue("N3"); 
                pInfo[PartnerField.RecipientType] = doc.GetStringValue("N5"); 
                pInfo[PartnerField.AttrKTTG] = doc.GetStringValue("N6");
                // The document date is read from N11 for PN forms and from N15 for the other nakl
                // forms.
                pInfo.DocDate = NaklFunction.IsPNForm(FDocData.FormCode) ? doc.GetDateValue("N11") : doc.GetDateValue("N15");
                pInfo.FormCode = FDocData.FormCode;
                pInfo.CardCode = FDocData.FCardCode;

                pInfoList.Add(pInfo);
            }

            // A duplicate-procuratory result is added without a field name, and it does not change
            // the status already set.
            ZvitInterface.ErorrInfoImpl procDupErr = CheckProcuratoryDuplicate(ctx, FDocData);
            if (procDupErr != null)
            {
                errors.Add(new DocErrorInfo
                {
                    cardCode = FDocData.FCardCode,
                    errorMessage = procDupErr.errorMessage,
                    docName = docName
                });
            }

            // The missing-script error is reported for every form except excise forms and
            // waybills.
            if (checkCompositeNaklFailed && !ZvitInterface.NaklFunction.IsExciseForm(FDocData.FormCode) && !ZvitInterface.NaklFunction.IsWaybill(FDocData.FormCode))
            {
                errors.Add(new DocErrorInfo
                {
                    cardCode = FDocData.FCardCode,
                    errorMessage = ZvitSharedResource.DocCheckScriptMissing,
                    docName = docName
                });
            }

            return errors;
        }

        /// <summary>
        /// Checks an RTF document for a duplicate procuratory and returns null whenever the check
        /// does not apply or has too little data.
        /// </summary>
        public static ErorrInfoImpl CheckProcuratoryDuplicate(Ctx ctx, ZvitInterface.ZDocumentImplData docData)
        {
            if (docData.FormCode != 0)
                return null;

            ZRTFTemplateImplData rtfTemplate = docData.FTmpl as ZRTFTemplateImplData;
            // Applies only to FormCode 0 documents whose template's first RDCARD row has SDOCTYPE
            // 10108.
            if (rtfTemplate == null || rtfTemplate.TmplDS == null || rtfTemplate.TmplDS.RDCARD[0].SDOCTYPE != 10108)
                return null;

            ZvitInterface.RTFDoc.RTFDocRoute route = (ZvitInterface.RTFDoc.RTFDocRoute)rtfTemplate.TmplDS.RDCARD[0].ROUTE;
            string numDoc;
            string edrpou;
            VisualDocument doc = docData.GetDocumentInstance();

            numDoc = doc.GetStringValue("NUM");
            // The EDRPOU that is checked depends on the route: the counterparty's field for
            // ByBank, the firm's own field otherwise.
            if (route == ZvitInterface.RTFDoc.RTFDocRoute.ByBank)
                edrpou = doc.GetStringValue("SIDE_EDRPOU_K");
            else
                edrpou = doc.GetStringValue("FIRM_EDRPOU");

            // Without both a document number and an EDRPOU no duplicate lookup is made.
            if (string.IsNullOrEmpty(numDoc) || string.IsNullOrEmpty(edrpou))
                return null;

            return ObjHelper.GetRTFs.CheckProcuratoryDocDuplicate(docData.FCardCode, numDoc, edrpou, route, ctx.FirmCode);
        }

        /// <summary>
        /// Returns true when the signer needs no check, otherwise the result of adding the document
        /// to signerChecker.
        /// </summary>
        private static bool CheckNaklSigner(ZvitInterface.ZDocumentImplData docData, ZvitInterface.SignerChecker signerChecker, bool isFirstDoc)
        {
            // A null checker means no signer check is asked for, so the document passes.
            if (signerChecker == null)
                return true;

            int sendStatus;
            int skipSendStatus;
            // Send statuses in the ranges 3–6 and 9–12 pass without a check.
            ObjHelper.GetNakl.GetNaklSendStatuses(docData.FCardCode, null, out skipSendStatus, out sendStatus);
            //Накладная не проверяется, если она была отправлена получателю или самой себе.
            if ((sendStatus >= 3 && sendStatus <= 6) || (skipSendStatus >= 9 && skipSendStatus <= 12))
                return true;

            //если накладной нет в списке для проверки подписанта, её необходимо проверить и добавить туда
            VisualDocument doc = docData.GetDocumentInstance();
            // Builds the signer entry from the card's main-table row, with the responsible person
            // read from the form's signer field (empty when the value is null); AddItem's return
            // value becomes the check result.
            ZvitInterface.NaklMainTableItem ri = ZvitInterface.ObjHelper.GetNakl.GetMainTableDataList(new List<long>() { docData.FCardCode })[0];
            object respPersonName = doc.GetValue(ZvitInterface.NaklFunction.IsExciseForm(docData.FormCode) ? ZvitInterface.NaklFunction.RespPersonFieldExcise : ZvitInterface.NaklFunction.RespPersonField);
            ri.ResponsiblePerson = respPersonName == null ? string.Empty : respPersonName.ToString();
            return signerChecker.AddItem(new ZvitInterface.SignerInfo(ri));
        }

        /// <summary>
        /// Checks the cards with info messages left out and the network flag thrown away.
        /// </summary>
        public static List<ZvitInterface.DocErrorInfo> CheckDocList(
            Ctx ctx,
            List<long> card_code_list
        )
        {
            bool netError;
            return CheckDocList(ctx, card_code_list, false, out netError);
        }

        /// <summary>
        /// Checks each card in order and appends its errors, then checks the partners gathered from
        /// all of them; netError is true only when the partner check returns SendRestricted.
        /// </summary>
        public static List<ZvitInterface.DocErrorInfo> CheckDocList(
            Ctx ctx,
            List<long> card_code_list,
            bool showInfoMsg,
            out bool netError
        )
        {
            List<ZvitInterface.DocErrorInfo> errors = new List<ZvitInterface.DocErrorInfo>();

            // One SignerChecker is shared by every card, so each card's signer is added to the
            // same checker.
            ZvitInterface.SignerChecker signerChecker = ctx.SignerChecker;

            List<PartnerInfo> pInfoList = new List<PartnerInfo>();
            // Only the first card in the list is checked with isFirstDoc set to true.
            bool isFirstDoc = true;
            foreach (long cardCode in card_code_list)
            {
                List<ZvitInterface.DocErrorInfo> cardErrs = new List<ZvitInterface.DocErrorInfo>();
                // CheckDoc returns null for forms it skips, and the empty cardErrs list is used
                // instead.
                foreach (ZvitInterface.DocErrorInfo err in CheckDoc(ctx, cardCode, signerChecker, true, pInfoList, showInfoMsg, isFirstDoc) ?? cardErrs)
                {
                    errors.Add(err);
                }

                isFirstDoc = false;
            }

            //Проверка партнеров
            netError = CheckDocPartners(ctx, pInfoList) == PartnerCheckDocResult.SendRestricted;
            return errors;
        }

        /// <summary>
        /// Checks the collected partners against the central reference book, stores a result flag
        /// for each card and returns SendRestricted or Successful.
        /// </summary>
        public static PartnerCheckDocResult CheckDocPartners(
            Ctx ctx,
            List<PartnerInfo> pInfoList,
            bool canCancelSending = false
        )
        {
            // Partners whose IPN is one of these fixed values are flagged UpdateNotRequired and
            // removed from the list, which the caller sees shrink.
            string[] condIpnList = { "100000000000", "200000000000", "300000000000", "400000000000", "500000000000", "600000000000" };
            // сбрасываем флаг обновления с тех контрагентов, по которым в проверку не проводится
            foreach (PartnerInfo pi in pInfoList.Where(pi => pi.IPN != null && condIpnList.Contains(pi.IPN)).ToList())
            {
                ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pi.CardCode, pi.FormCode, PartnerCheckDocResult.UpdateNotRequired);
            }
            pInfoList.RemoveAll(pi => pi.IPN != null && condIpnList.Contains(pi.IPN));

            // The flags for excluded partners are written even when this early exit follows.
            if (pInfoList.Count == 0 || !ctx.EDKChecksEnabled || ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.ReadOnly)
                return PartnerCheckDocResult.Successful;

            DocEDKCheckHelper checkHelper = new DocEDKCheckHelper(ctx, createAddrBookRec: true);

            // Keeps each card's DocCheckResult from before CheckPartner runs; the first partner
            // seen for a card wins on duplicates.
            Dictionary<long, PartnerCheckDocResult> cardcodeMissingCatRefBook = new Dictionary<long, PartnerCheckDocResult>();
            foreach (PartnerInfo pi in pInfoList)
            {
                if (!cardcodeMissingCatRefBook.ContainsKey(pi.CardCode))
                    cardcodeMissingCatRefBook.Add(pi.CardCode, pi.DocCheckResult);
            }

            checkHelper.CheckPartner(pInfoList);

            //отдельный список документов, где несоответсвия только данных доки, чтобы можно вручную отредактировать данные
            List<PartnerInfo> pInfoMismatchEditableDoc = new List<PartnerInfo>();
            foreach (PartnerInfo pInfo in pInfoList)
            {
                // A partner with no resolved counterparty is flagged MissingCentralRefBookInfo and
                // takes no further part.
                if (pInfo.ResolvedPartner == null)
                {
                    ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pInfo.CardCode, pInfo.FormCode, PartnerCheckDocResult.MissingCentralRefBookInfo);
                    continue;
                }

                if (pInfo.IsFailed)
                {
                    // A failed partner is flagged only when it has an IPN.
                    if (!string.IsNullOrEmpty(pInfo.IPN)) //В случае ошибки подключения, мы не можем с точностью указать, найден ли контрагент в ШР ЕДРПОУ (регистр справок накладных) или он новый
                        ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pInfo.CardCode, pInfo.FormCode, PartnerCheckDocResult.MissingCentralRefBookInfo);
                    continue;
                }

                // The flag is left as it is only when canCancelSending is true, the card's earlier
                // result exists and is neither UpdateNotRequired nor SendRestricted, and the
                // partner is not one with a DateFrom that a connection error left un-updated; in
                // every other case the branches below run.
                if (!(!(pInfo.DateFrom.HasValue && pInfo.IsNotUpdated && checkHelper.SyncResult == PartnerSyncResult.ConnectionError) //Не затирали флаг, если при несостоявшемся обновлении данные актуальны (нет цели предупреждать о несоответствии)
                    && cardcodeMissingCatRefBook.TryGetValue(pInfo.CardCode, out PartnerCheckDocResult cardcodeCR) && cardcodeCR != PartnerCheckDocResult.UpdateNotRequired
                    && cardcodeCR != PartnerCheckDocResult.SendRestricted && canCancelSending))
                {
                    // Only MarkAsMissCatRefBook partners go to the editable list handled by the
                    // mismatch dialog; the other branches only write a flag.
                    if (pInfo.DocCheckResult == PartnerCheckDocResult.MarkAsMissCatRefBook)
                    {
                        pInfoMismatchEditableDoc.Add(pInfo);
                    }
                    else if (checkHelper.SyncResult == PartnerSyncResult.ConnectionError // Если вне зоны доступия ЕДР
                        && pInfo.IsNotUpdated)//Информация устарела, значит подключение было, но обновить не получилось.
                    {
                        ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pInfo.CardCode, pInfo.FormCode, PartnerCheckDocResult.SendRestricted);
                    }
                    else if (pInfo.IsMissingCentralRefBookInfo() || pInfo.DocCheckResult == PartnerCheckDocResult.MissingCentralRefBookInfo)
                    {
                        ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pInfo.CardCode, pInfo.FormCode, PartnerCheckDocResult.MissingCentralRefBookInfo);
                    }
                    else if (pInfo.DateFrom != null && pInfo.DocCheckResult == PartnerCheckDocResult.UpdateCompleted)
                    {//Т.е. обновился тот контрагент, по которому был зафиксирован флаг
                        ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pInfo.CardCode, pInfo.FormCode, PartnerCheckDocResult.UpdateCompleted);
                    }
                }
            }

            ResolvePartnerFormParams optResultArgs = new ResolvePartnerFormParams()
            {
                CanCancelSending = canCancelSending
            };

            // On a connection error the user gets one message that lists each un-updated IPN once,
            // and no partner list is sent with it.
            if (checkHelper.SyncResult == PartnerSyncResult.ConnectionError)
            {
                StringBuilder sbMsg = new StringBuilder();
                sbMsg.AppendLine("У зв'язку з відсутністю з'єднання з Єдиним довідником контрагентів дані наступних контрагентів не були перевірені:");
                Dictionary<string, bool> isIPNDuplicate = new Dictionary<string, bool>();
                foreach (PartnerInfo pi in pInfoList)
                {
                    if (pi.IsNotUpdated && pi.IPN != null && !isIPNDuplicate.ContainsKey(pi.IPN))
                    {
                        sbMsg.AppendLine($"\t({pi.IPN}) {pi[PartnerField.Name]}");
                        isIPNDuplicate.Add(pi.IPN, true);
                    }
                }
                optResultArgs.Message = sbMsg.ToString();
                optResultArgs.PartnersInfo = null;

                ctx.ResolvePartnerInfoMismatch(optResultArgs);
            }

            if (pInfoMismatchEditableDoc.Count > 0)
            {
                // The same parameter object is reused, so a message set by the connection-error
                // step above stays on it for this call.
                optResultArgs.PartnersInfo = pInfoMismatchEditableDoc;

                ctx.ResolvePartnerInfoMismatch(optResultArgs);

                // When the callback reports EditablePresent, partners with a DateFrom get
                // OutOptionsPresent and partners without one get OutOptionsAbsent; otherwise all
                // get OutOptionsPresent.
                if (optResultArgs.EditablePresent)
                {
                    //За умовчанням рішення з документом не редагованим
                    ResolveMismatchOptions optAbsentRes = optResultArgs.OutOptionsAbsent;

                    //За умовчанням рішення з документом редагованим
                    ResolveMismatchOptions optExistsRes = optResultArgs.OutOptionsPresent;

                    List<PartnerInfo> pInfosExists = new List<PartnerInfo>();
                    List<PartnerInfo> pInfosAbsent = new List<PartnerInfo>();

                    foreach (PartnerInfo pInfo in pInfoMismatchEditableDoc)
                    {
                        if (pInfo.DateFrom != null)
                            pInfosExists.Add(pInfo);
                        else
                            pInfosAbsent.Add(pInfo);
                    }

                    ActionResolvePartnerMismatch(checkHelper, optExistsRes, pInfosExists);

                    //Обробляємо документи, які відсутні в довіднику
                    ActionResolvePartnerMismatch(checkHelper, optAbsentRes, pInfosAbsent);
                }
                else
                {
                    //За умовчанням рішення
                    ResolveMismatchOptions optPresentRes = optResultArgs.OutOptionsPresent;

                    ActionResolvePartnerMismatch(checkHelper, optPresentRes, pInfoMismatchEditableDoc);
                }
            }

            // SendRestricted is returned only for a connection error with no editable mismatches;
            // every other outcome returns Successful.
            return checkHelper.SyncResult == PartnerSyncResult.ConnectionError && pInfoMismatchEditableDoc.Count == 0 ? PartnerCheckDocResult.SendRestricted : PartnerCheckDocResult.Successful;
        }

        /// <summary>
        /// Applies the option the user chose to a group of mismatched partners and writes a result
        /// flag for each card.
        /// </summary>
        private static void ActionResolvePartnerMismatch(DocEDKCheckHelper checkHelper, ResolveMismatchOptions optRes, List<PartnerInfo> pInfoMismatch)
        {
            PartnerCheckDocResult partnerCheckResult;

            // ReplaceDoc writes reference data into each document, and the resulting flag is also
            // stored back on pInfo.DocCheckResult.
            if (optRes == ResolveMismatchOptions.ReplaceDoc)
            {
                foreach (PartnerInfo pInfo in pInfoMismatch)
                {
                    checkHelper.UpdateDocument(pInfo);

                    // An un-updated partner after a connection error takes SendRestricted over the
                    // other results; a missing reference-book record comes next.
                    if (checkHelper.SyncResult == PartnerSyncResult.ConnectionError && pInfo.IsNotUpdated)
                        partnerCheckResult = PartnerCheckDocResult.SendRestricted;
                    else if (pInfo.IsMissingCentralRefBookInfo())
                        partnerCheckResult = PartnerCheckDocResult.MissingCentralRefBookInfo;
                    else
                        partnerCheckResult = PartnerCheckDocResult.UpdateCompleted;

                    ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pInfo.CardCode, pInfo.FormCode, partnerCheckResult);
                    pInfo.DocCheckResult = partnerCheckResult;
                }
            }
            else
            {
                // ReplaceRef updates the reference book only for partners that have no DateFrom.
                if (optRes == ResolveMismatchOptions.ReplaceRef)
                {
                    foreach (PartnerInfo pInfo in pInfoMismatch)
                    {
                        if (pInfo.DateFrom == null)  //В регистр информация для обновления отсутствует. Поиск двумя запросами (По IPN и по ЕДРПОУ) // Вообще в регистре должен быть обновленый контрагент т.е. это ошибка
                        {
                            checkHelper.UpdateRefBook(pInfo);
                        }
                    }
                }
                else if (optRes == ResolveMismatchOptions.Cancel)
                {
                    foreach (PartnerInfo pInfo in pInfoMismatch)
                    {
                        // Cancel marks only the in-memory PartnerInfo with AbortDocSending; the
                        // stored flag is written by the loop below.
                        pInfo.DocCheckResult = PartnerCheckDocResult.AbortDocSending;
                    }
                }

                // Every option except ReplaceDoc, including None, ends here, where the stored flag
                // becomes MissMatchCompleted unless a connection error or a missing reference-book
                // record decides otherwise.
                foreach (PartnerInfo pInfo in pInfoMismatch)
                {
                    if (checkHelper.SyncResult == PartnerSyncResult.ConnectionError && pInfo.IsNotUpdated)
                        partnerCheckResult = PartnerCheckDocResult.SendRestricted;
                    else if (pInfo.IsMissingCentralRefBookInfo())
                        partnerCheckResult = PartnerCheckDocResult.MissingCentralRefBookInfo;
                    else
                        partnerCheckResult = PartnerCheckDocResult.MissMatchCompleted;

                    ObjHelper.GetRTFs.UpdateCentralRefBookCheckFlag(pInfo.CardCode, pInfo.FormCode, partnerCheckResult);
                }
            }
        }
    }

    /// <summary>
    /// Carries the message and partner list to ctx.ResolvePartnerInfoMismatch and brings back the
    /// options chosen for partners with and without a reference-book date.
    /// </summary>
    public class ResolvePartnerFormParams
    {
        public List<PartnerInfo> PartnersInfo { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Starts as None, as do both output options.
        /// </summary>
        public ResolveMismatchOptions InOptions { get; set; } = ResolveMismatchOptions.None;

        /// <summary>
        /// Set from CheckDocPartners' canCancelSending argument before the callback is made.
        /// </summary>
        public bool CanCancelSending { get; set; }
        /// <summary>
        /// When true, CheckDocPartners splits partners by DateFrom and applies the two output
        /// options separately.
        /// </summary>
        public bool EditablePresent { get; set; }
        /// <summary>
        /// Applied to partners with a DateFrom, or to all partners when EditablePresent is false;
        /// if left at None only flags are written.
        /// </summary>
        public ResolveMismatchOptions OutOptionsPresent { get; set; } = ResolveMismatchOptions.None;
        /// <summary>
        /// Applied only to partners without a DateFrom, and only when EditablePresent is true.
        /// </summary>
        public ResolveMismatchOptions OutOptionsAbsent { get; set; } = ResolveMismatchOptions.None;
    }
}
