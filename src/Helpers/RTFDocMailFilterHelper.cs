/*
 * Groups stateless helpers that mailing code uses for RTF primary documents. They resolve a
 * document's template, read the SIDESIGN and NEXTSIGNSTT card fields to decide whether a document
 * has reached a signing stage, and track and test positions along a route of DocRouteSide entries.
 * They also check counterparties through a RefBookUpdater and extract receiver requisites from the
 * document. Every call works through ObjHelper services keyed by the card code, and no state is
 * shared between calls. Route positions are indexes into the sides list, and IsRouteTerminated
 * treats -1 as a one-sided document.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using ZvitInterface;
using ZvitInterface.RTFDoc;
using static ZvitData.CertDS;
using DMF.Document.Data;
using DMF.Config;
using System.Linq;

using ZvitShared;
using ZvitShared.GUIDispatchers;
using ZvitInterface.Mail;
using ZvitInterface.Utl;
using ZvitShared.Services;

namespace ZvitShared.Helpers
{
    public class RTFDocMailFilterHelper
    {
        /// <summary>
        /// Card field names passed to GetRDCardFieldsData and used as keys in the returned
        /// dictionary.
        /// </summary>
        private const string NEXTSIGNSTT = "NEXTSIGNSTT";
        public const string SIDESIGN = "SIDESIGN";

        /// <summary>
        /// Tries the published template for the GUID first. Only if that returns null does it fall
        /// back to a template built from the card's DATA blob. An exception from the published
        /// lookup is logged with the card code and GUID and then rethrown, so the fallback is not
        /// reached on an error. When both sources give nothing, RTFBlobMissingException is thrown,
        /// so the method never returns null.
        /// </summary>
        public static RTFTemplate GetTemplalte(string guid, long cardCode, long idUser)
        {
            RTFTemplate template = null;
            try
            {
                template = ObjHelper.GetRTFTmpl.GetPublishedRTFTemplate(guid, idUser);
            }
            catch (Exception ex)
            {
                Logger.LogError(String.Format("The document cardcode={0} based on the template {1}", cardCode, guid));
                Logger.LogException(ex);
                throw ex;
            }
            if (template == null)
            {
                template = GetTemplateByCode(cardCode, guid);
            }
            if (template == null)
            {
                throw new RTFBlobMissingException("Відсутній шаблон первинного документа з GUID " + guid);
            }
            return template;
        }

        /// <summary>
        /// Builds a template from the card's DATA field. If that field is null or DBNull, no
        /// template is built and null is returned.
        /// </summary>
        public static RTFTemplate GetTemplateByCode(long cardCode, string guid = null)
        {

            RTFTemplate template = null;
            byte[] b = null;
            Dictionary<string, object> cardVals = ObjHelper.GetRTFs.GetRDCardFieldsData(cardCode, new string[] { "DATA" });
            if (cardVals["DATA"] != null && cardVals["DATA"] != DBNull.Value)
            {
                b = (byte[])cardVals["DATA"];
            }
            if (b != null)
            {
                template = ObjHelper.GetRTFTmpl.GetLocalRTFTemplate(b, guid);
            }
            return template;
        }

        /// <summary>
        /// A card without a template GUID is reported as single-sided without loading anything.
        /// Otherwise GetTemplalte is called, which throws if no template can be found.
        /// </summary>
        public static bool IsTemplateMultisided(long cardCode, long idUser)
        {
            string guid = ObjHelper.GetRFTmpl.GetGUIDByCardCode(cardCode);
            if (String.IsNullOrEmpty(guid))
            {
                return false;
            }
            RTFTemplate tmpl = GetTemplalte(guid, cardCode, idUser);
            return tmpl.HasMultiSides;
        }

        /// <summary>
        /// There are two ways to return true. In the first, a first signature to a counterparty is
        /// being sent, SIDESIGN is 2 and NEXTSIGNSTT equals SDTRouteSent. In the second, SIDESIGN
        /// is 2, the document status is PcpSigned and the route is Senders. The second check runs
        /// only when the first did not already succeed.
        /// </summary>
        public static bool IsConditionForDOCSIGNPassed(long cardCode, bool isFirstSignatureToCounterparty)
        {
            bool val = false;
            if (isFirstSignatureToCounterparty)
            {   // якщо це надсилання контрагенту документу з префільованою ЕЦП
                val = IsFirstSignCondition(cardCode, (int)DocSendStt.SDTRouteSent);
            }
            if (!val && IsFirstSignCondition(cardCode))
            {
                DocSendStt stt = ObjHelper.GetReps.GetDocSTT(cardCode); 
                //второй подпис надіслано, передається між підрозділами. Якщо (следущая подпись = 2) и СТТ = 19 и не стал адресатом из реестра
                var recipStatus = ObjHelper.GetRTFs.GetDocRoute(cardCode);
                val = (stt == DocSendStt.PcpSigned && recipStatus == RTFDocRoute.Senders);
            }

            return val;
        }


        /// <summary>
        /// This overload requests both fields and needs more than one entry back, so it cannot pass
        /// if only SIDESIGN is returned. For example, SIDESIGN 2 and a NEXTSIGNSTT equal to
        /// iDocSendSttToCheck give true. A non-numeric NEXTSIGNSTT makes the conversion fail, and
        /// the empty catch turns that into false.
        /// </summary>
        private static bool IsFirstSignCondition(long cardCode, int iDocSendSttToCheck)
        {
            List<string> fields = new List<string>() {
                    NEXTSIGNSTT,
                    SIDESIGN
                };
            bool val = false;

            Dictionary<string, object> cardVals = ObjHelper.GetRTFs.GetRDCardFieldsData(cardCode, fields.ToArray()); ;
            if (cardVals.Count > 1 && cardVals.ContainsKey(NEXTSIGNSTT))
            {
                //Перевіряємо сторону підпису, щоб після останнього підпису 2-х сторонного потоку
                //не робити розсилку документа на першому етапі (для вхідного контрагента)
                //За дану розсилку відповідає окремий блок, який знаходиться в Mailer-і,
                //в залежності від того, що ми наступним підписом будемо підписувати.
                if (IsSideSignEqual(cardVals, 2))
                {
                    try
                    {
                        if (Convert.ToInt32(cardVals[NEXTSIGNSTT]) == iDocSendSttToCheck)
                        {
                            val = true;
                        }
                    }
                    catch { }
                }
            }
            return val;
        }

        /// <summary>
        /// Despite the name, this only tests that the card's SIDESIGN equals 2.
        /// </summary>
        public static bool IsFirstSignCondition(long cardCode)
        {
            List<string> fields = new List<string>() {
                    SIDESIGN
                };
            return IsSideSignEqual(ObjHelper.GetRTFs.GetRDCardFieldsData(cardCode, fields.ToArray()), 2); ;
           
        }

        /// <summary>
        /// Convert.ToInt32 turns a null value into 0, which does not equal the expected value. A
        /// DBNull or non-numeric value throws, and the empty catch turns that into false, so a
        /// missing or bad field always reads as not equal.
        /// </summary>
        private static bool IsSideSignEqual(Dictionary<string, object> cardVals, int iVal)
        {
            bool equal = false;
            if (cardVals.Count > 0 && cardVals.ContainsKey(SIDESIGN))
            {
                try
                {
                    if (Convert.ToInt32(cardVals[SIDESIGN]) == iVal)
                    {
                        equal = true;
                    }
                }
                catch { }
            }
            return equal;
        }


        /// <summary>
        /// The stored position only moves forward, and the larger of the two values is returned.
        /// With stored 1 and position 3, 3 is saved and returned. With stored 3 and position 1,
        /// nothing is written and 3 is returned.
        /// </summary>
        public static int UpdateCurrentRoutePosition(long cardCode, int position)
        {
            int prevPosition = ObjHelper.GetRTFs.GetCurrentPosition(cardCode);
            if (prevPosition < position)
            {
                prevPosition = position;
                ObjHelper.GetRTFs.UpdateCurrentPosition(cardCode, position);
            }
            return prevPosition;
        }

        /// <summary>
        /// Returns an empty string unless there is a URL and at least one contact. The first line
        /// differs depending on whether the link is the only content sent, and then each contact's
        /// email goes on its own line.
        /// </summary>
        public static string GetLinkNotes(string docUrl, bool onlyHref, List<SpecOpWebDocContact> docSendContacts)
        {
            StringBuilder notes = new StringBuilder();
            if (!String.IsNullOrEmpty(docUrl) && (docSendContacts != null) && (docSendContacts.Count > 0))
            {
                if (onlyHref)
                {
                    notes.AppendLine("Документ відправлено у вигляді посилання: " + docUrl);
                }
                else
                {
                    notes.AppendLine("Додатково відправлено посилання на документ: " + docUrl);
                }
                notes.AppendLine("на наступні контактні адреси контрагента:");
                foreach (SpecOpWebDocContact item in docSendContacts)
                {
                    notes.AppendLine(item.EMail);
                }

            }
            return notes.ToString();
        }

        /// <summary>
        /// The document is opened only long enough to build the side list, and the using block
        /// disposes it before the list is returned.
        /// </summary>
        public static List<DocRouteSide> GetSidesFromDocument(long cardCode)
        {
            List<DocRouteSide> val;
            using (ZDocumentImplData docData = ObjHelper.GetReps.OpenDocument(cardCode, false))
            {
                val = DocRouteSide.FormListFromVisualDocument(docData.GetDocumentInstance());
            }
            return val;
        }
		        
		/// <summary>
		/// The list must be non-empty, because the last side is read without a check. A sender that
		/// differs from the last side in EDRPOU or department, compared as exact strings, is never
		/// the end of the route. When the last side is the sender, a position of -1 counts as
		/// terminated; otherwise the position must reach the last index. With 3 sides, position 2
		/// gives true and position 1 gives false.
		/// </summary>
		public static bool IsRouteTerminated(List<DocRouteSide> sides, string senderEdrpou, string senderDept, int currenPosition)
        {
            bool result = false;
            string edrpou = sides[sides.Count - 1].SideEDRPOU;
            string dept = sides[sides.Count - 1].SideDept;
            DocRouteSide lastSide = sides[sides.Count - 1];
            if (senderEdrpou != edrpou || senderDept != dept)
            {
                result = false;
            }
            else
            {
                //Для 2-х и 3-х сторонних маршрутов проверяем текущую подпись
                if (currenPosition != -1)
                {
                    result = currenPosition >= (sides.Count - 1);
                }
                else
                {
                    //Для односторонних документов, как например ЮрФл (С100305),
                    //когда пришел ответ на наш односторонний реестр
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the sender's EDRPOU and department from the mail header's raw sender keys and
        /// delegates to the overload above.
        /// </summary>
        public static bool IsRouteTerminated(List<DocRouteSide> sides, MailHeader header, int currenPosition)
        {
            string senderEdrpou = header.GetValue(MailHeader.HeaderKeys.URAWSENDER_EDRPOU);
            string senderDept = header.GetValue(MailHeader.HeaderKeys.URAWSENDER_DEPT);
            return IsRouteTerminated(sides, senderEdrpou, senderDept, currenPosition);
        }

        /// <summary>
        /// Compares the side right after currentPosition with this organisation. For example, with
        /// 3 sides, position 0 checks sides[1], position 2 returns false because no side follows,
        /// and position -1 checks sides[0].
        /// </summary>
        public static bool ThisOrgNextInRoute(List<DocRouteSide> sides, int currentPosition, string currentEdrpou, string currentDept)
        {
            if (sides.Count-1 <= currentPosition || sides[currentPosition+1].SideEDRPOU != currentEdrpou || sides[currentPosition+1].SideDept != currentDept)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires the document's template to be a ZRTFTemplateImplData and reads ROUTE from the
        /// first RDCARD row.
        /// </summary>
        private static RTFDocRoute GetDocRoute(ZDocumentImplData docData)
        {
            RTFDocRoute val;
            val = (RTFDocRoute)((ZRTFTemplateImplData)docData.FTmpl).TmplDS.RDCARD[0].ROUTE;
            return val;
        }

		/// <summary>
		/// Wraps the full check with a new SendProto that the caller never sees and with
		/// isForResponce set to false, so the reference-book update always runs.
		/// </summary>
		public static bool CheckPartnerExist(Ctx ctx, PrimaryDocInfo docDataToSend, PartnerInfo pInfo, string dept = null, bool hideMsgBoxes = false, List<DocRouteSide> sides = null, bool checkPartnerExistsOnly = false)
        {
            return CheckPartnerExist(ctx,docDataToSend, pInfo, new SendProto(), false, dept, hideMsgBoxes, sides, checkPartnerExistsOnly);
        }
        /// <summary>
        /// Перевірка отримувача, після завершення - збереження протоколу (при використанні колекції дозволених форм)
        /// </summary>
        /// <param query="ctx"></param>
        /// <param query="docDataToSend"></param>
        /// <param query="pInfo"></param>
        /// <param query="proto"></param>
        /// <param query="dept">Задає дерективно код підрозділу учасника (при перегоні)</param>
        /// <param query="hideMsgBoxes"></param>
        /// <param query="isForResponce"></param>
        /// <return query="">Відсутність помилок</return>
		public static bool CheckPartnerExist(Ctx ctx, PrimaryDocInfo docDataToSend, PartnerInfo pInfo, SendProto proto, bool isForResponce, string dept = null, bool hideMsgBoxes = false, List<DocRouteSide> sides = null, bool checkPartnerExistsOnly = false)
        {
            string scanEdrpou = docDataToSend.Edrpou;
            string docDept = docDataToSend.Dept;

            // When no department is given, the document's own department is used, and it is then
            // written back into docDataToSend.Dept.
            if (dept == null)
            {
                dept = docDept;
            }

            // A document without a counterparty EDRPOU fails at once, with a message box unless
            // hideMsgBoxes is set.
            if (String.IsNullOrEmpty(scanEdrpou))
            {
                if (!hideMsgBoxes)
                {
                    MsgBox.Show("В документі не вказаний контрагент", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                return false;
            }

            docDataToSend.Dept = dept;

            // pInfo goes first. Each route side that differs from pInfo in EDRPOU or department is
            // added as a new PartnerInfo named after the side. Sides that repeat each other are
            // not merged.
            List<PartnerInfo> partners = new List<PartnerInfo>();
            partners.Add(pInfo);
            if (sides != null)
            {
                foreach (DocRouteSide side in sides)
                {
                    if (side.SideEDRPOU != pInfo.EDRPOU || side.SideDept != pInfo.Dept)
                    {
                        PartnerInfo info = new PartnerInfo();
                        info.EDRPOU = side.SideEDRPOU;
                        info.Dept = side.SideDept;
                        info[PartnerField.PartnerName] = info[PartnerField.CD] = side.SideName;
                        partners.Add(info);
                    }
                }
            }
            // For a response no update runs, so the checks below see the partners' flags exactly
            // as constructed.
            if (!isForResponce)
            {
                RefBookUpdater updater = null;
                // Hidden message boxes select the automatic-processing updater and turn on
                // protocol mode; otherwise the context's own updater is used.
                if (hideMsgBoxes)
                {
                    updater = new RefBookUpdaterAutoProc(ctx);
                }
                else
                {
                    updater = ctx.GetRefBookUpdater();
                }
                updater.ProtocolMode = hideMsgBoxes;
                updater.CheckPartnerExists = checkPartnerExistsOnly;
                updater.PartnersInfo = partners;
                updater.Update();
                // The updater's protocol items are copied into proto only when the context
                // collects blocks ready for encryption.
                if (ctx.CollectReadyForCryptBlocks)
                {
                    foreach (SendMessageProtoItem item in updater.Proto)
                    {
                        proto.Add(item);
                    }
                }
            }

            // Any partner that failed because its certificate does not exist fails the whole
            // check, even if it is not the document's own counterparty.
            foreach (PartnerInfo info in partners)
            {
                if (info.IsFailed && info.CertState == PartnerCertState.NotExits)
                {
                    return false;
                }
            }

            // The result comes from the partner whose CardCode equals the document code. If no
            // partner matches, the method returns false.
            foreach (PartnerInfo info in partners)
            {
                if (info.CardCode == docDataToSend.Code)
                {
                    return !info.IsFailed;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the out values with the receiver's EDRPOU, name and department, each empty when
        /// its source is absent. It returns true only when the EDRPOU was read from a document
        /// field (SIDE_EDRPOU_K or FIRM_EDRPOU) rather than from the route sides. Trimming is
        /// applied to EDRPOU and department only.
        /// </summary>
        public static bool GetRcvPartnerRek(ZDocumentImplData docDataToSend, out string edrpou, out string name, out string dept)
        {
            bool onlyZRPocResiever = false;
            edrpou = String.Empty;
            name = String.Empty;
            dept = String.Empty;
            DMF.Document.VisualDocument doc = (DMF.Document.VisualDocument)docDataToSend.GetDocumentInstance();
            
            // On a Senders route the receiver comes from the route sides or the SIDE_*_K fields;
            // on any other route it comes from the FIRM_* fields.
            if (GetDocRoute(docDataToSend) == RTFDocRoute.Senders)
            {
                List<DocRouteSide> sides = DocRouteSide.FormListFromVisualDocument(doc);
                if (sides.Count > 1)
                {
                    // Takes the second side as receiver; a list of one side names no receiver,
                    // which is then read from the receiver fields below.
                    edrpou = sides[1].SideEDRPOU;
                    dept   = sides[1].SideDept;
                    name   = sides[1].SideName;
                }
                else
                {
                    // Each field is read only if the document defines it, so a missing field
                    // leaves its out value as an empty string.
                    if (doc.GetPropertyInfoByName("SIDE_EDRPOU_K") != null)
                    {
                        edrpou = doc.GetStringValue("SIDE_EDRPOU_K");
                        onlyZRPocResiever = true;
                    }
                    if (doc.GetPropertyInfoByName("SIDE_CD_K") != null)
                    {
                        name = doc.GetStringValue("SIDE_CD_K");
                    }
                    if (doc.GetPropertyInfoByName("SIDE_DEPT_K") != null)
                    {
                        dept = doc.GetStringValue("SIDE_DEPT_K");
                    }
                }
            }
            else
            {
                if (doc.GetPropertyInfoByName("FIRM_EDRPOU") != null)
                {
                    edrpou = doc.GetStringValue("FIRM_EDRPOU");
                    onlyZRPocResiever = true;
                }
                if (doc.GetPropertyInfoByName("FIRM_NAME") != null)
                {
                    name = doc.GetStringValue("FIRM_NAME");
                }
                if (doc.GetPropertyInfoByName("FIRM_DEPT") != null)
                {
                    dept = doc.GetStringValue("FIRM_DEPT");
                }
                else
                {
                    // When the document has no FIRM_DEPT field, the department code stored for the
                    // card is used.
                    dept = ObjHelper.GetRTFs.GetDeptCode(docDataToSend.FCardCode);
                }
            }
            if (edrpou != null)
            {
                edrpou = edrpou.Trim();
            }
            if (dept != null)
            {
                dept = dept.Trim();
            }
            return onlyZRPocResiever;
        }
		
		/// <summary>
        /// Check Attribute in ImpData
        /// </summary>
        /// <param query="impData"></param>
        /// <param query="reply"></param>
        /// <return query=""></return>
        public static bool HasAutoEditionAttribute(ZDocumentImplData impData, UncompletedReply reply)
        {
            // True only when the template has a non-empty GUID, the document instance is an
            // RTFDocument, and its doc_autoedition attribute is exactly "1". The reply argument is
            // not read.
            string guid = ((ZRTFTemplateImplData)impData.FTmpl).GUID;
            bool isAttributeSet = false;

            if (!String.IsNullOrEmpty(guid))
            {
                DMF.Document.RTFDocument doc = impData.GetDocumentInstance() as DMF.Document.RTFDocument;
                isAttributeSet = doc != null && doc.Attributes.ContainsKey("doc_autoedition") && doc.Attributes["doc_autoedition"] == "1";
            }
            return isAttributeSet;
        }
    }
}
