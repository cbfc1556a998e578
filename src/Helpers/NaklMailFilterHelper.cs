/*
 * Reads tax-office delivery protocols and related document data. FillSendDPADate extracts a
 * delivery date and a registration number from a protocol's text and writes them to the waybill
 * card. It tries fixed phrases in the text first, then header values, then a regex or the
 * registration XML embedded in the text. Every error in it is swallowed. The other helpers build
 * an error line for a card, look up a card's document name, and read the document subtype from an
 * RTF template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Xml;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using ZvitInterface;
using ZvitInterface.Mail;
using static ZvitInterface.ObjHelper;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ICSharpCode.SharpZipLib.Zip;
using ZvitShared.MessageParsing;
using ZvitShared.Helpers;
using ZvitShared.GUIDispatchers;
using static ZvitData.MailAddrBookDS;
using DMF.Config;

namespace ZvitShared.Helpers
{
    public class NaklMailFilterHelper
    {
        /// <summary>
        /// Заполнение даты доставки в накладную
        /// </summary>
        /// <param name="body"></param>
        /// <param name="cardCode"></param>
        public static void FillSendDPADate(Byte[] Body, Int64 CardCode, Dictionary<string, string> HdrValues = null)
        {
            // If nothing parses, the date stays DateTime.MinValue. A failed TryParseExact also
            // leaves MinValue.
            DateTime date_DPAsend = new DateTime();
            String numReg = string.Empty;
            string sDateReg = string.Empty;
            string sTimeReg = string.Empty;

            string tailMsg78 = "Документ доставлений до Державної податкової служби України";
            string tailMsg88 = "Документ доставлений до Державної податкової адміністрації України";

            string pattDateReg = @"(?<date_reg>\d{2}\.\d{2}\.\d{4}) в \d{2}:\d{2}:\d{2}";
            string tailMsg = string.Empty;


            string strStartProtocol = "Документу призначено реєстраційний номер:";

            if (Body != null)
            {
                try
                {
                    // If the parsed text is empty, no search runs and the card is still filled,
                    // with MinValue and an empty number.
                    string body_txt = DocOpParser.ParseOpBlock(Body);
                    if (!string.IsNullOrEmpty(body_txt))
                    {                        
                        // Дата
                        int i = body_txt.IndexOf(tailMsg78);
                        tailMsg = tailMsg78;
                        // The second delivery phrase is tried only when the first is absent.
                        if (i == -1)
                        {
                            i = body_txt.IndexOf(tailMsg88);
                            tailMsg = tailMsg88;
                        }
                        if (i != -1)
                        {
                            // The date is the text between the phrase and " в ", trimmed, in
                            // dd.MM.yyyy form. If the phrase is found but " в " is not, no
                            // fallback is tried.
                            string tmp = body_txt.Substring(i + tailMsg.Length);
                            i = tmp.IndexOf(" в ");
                            if (i != -1)
                            {
                                tmp = tmp.Remove(i).Trim();
                                DateTime.TryParseExact(tmp, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date_DPAsend);
                            }
                        }
                        else if (HdrValues != null && HdrValues.ContainsKey("SND_DATE") && !String.IsNullOrEmpty(HdrValues["SND_DATE"]))
                        {
                            // The header date uses the compact form yyyyMMddHHmmss. Only its date
                            // part is kept further on.
                            DateTime.TryParseExact(HdrValues["SND_DATE"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out date_DPAsend);
                        }
                        else 
                        {
                            // The last resort for the date is the first "dd.MM.yyyy в HH:mm:ss"
                            // pattern anywhere in the text.
                            Regex myRegex = new Regex(pattDateReg);
                            Match m = myRegex.Match(body_txt);
                            if (m.Success && m.Groups.Count > 1 && m.Groups[1].Captures.Count > 0)
                            {
                                DateTime.TryParseExact(m.Groups["date_reg"].Captures[0].Value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date_DPAsend);
                            }
                        }

                        // Номер
                        i = body_txt.IndexOf(strStartProtocol);
                        if (i != -1)
                        {
                            // The number is the trimmed text between the prefix and "Підписи
                            // документа". If that terminator is missing, the number stays empty
                            // and no fallback is tried.
                            string tmp = body_txt.Substring(i + strStartProtocol.Length);
                            i = tmp.IndexOf("Підписи документа");
                            if (i != -1)
                            {
                                numReg = tmp.Remove(i).Trim();
                            }

                        }
                        else if (HdrValues != null && HdrValues.ContainsKey("DOCRNN") && !String.IsNullOrEmpty(HdrValues["DOCRNN"]))
                        {
                            numReg = HdrValues["DOCRNN"];
                        }
                        else 
                        {
                            if (body_txt.Contains("<?xml"))
                            {
                                // Parsing starts at the first XML declaration, so any text before
                                // it is dropped.
                                body_txt = body_txt.Substring(body_txt.IndexOf("<?xml")).Trim();
                                try
                                {
                                    XmlDocument doc = new XmlDocument();
                                    XmlUtils.LoadXml(doc, body_txt);

                                    #region Получаем номер и дату

                                    // In this branch the XML date and time replace any date found
                                    // above, if both are non-empty.
                                    numReg = doc.SelectSingleNode("DECLAR/DECLARBODY/HNUMREG").InnerText;
                                    sDateReg = doc.SelectSingleNode("DECLAR/DECLARBODY/HDATE").InnerText;
                                    sTimeReg = doc.SelectSingleNode("DECLAR/DECLARBODY/HTIME").InnerText;

                                    #endregion
                                }
                                catch (XmlException)
                                {
                                    MsgBox.Show("Помилка при розборі XML документа", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                                catch (System.Xml.XPath.XPathException)
                                {
                                    MsgBox.Show("Потрібні елементи в XML не знайдені", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }

                                if (!string.IsNullOrEmpty(sDateReg) && !string.IsNullOrEmpty(sTimeReg))
                                {
                                    // HDATE and HTIME are joined directly, so the expected forms
                                    // are ddMMyyyy and HH:mm:ss.
                                    DateTime.TryParseExact(
                                            sDateReg + sTimeReg
                                            , "ddMMyyyyHH:mm:ss"
                                            , CultureInfo.InvariantCulture
                                            , DateTimeStyles.None
                                            , out date_DPAsend);
                                }
                            }
                        }
                    }
                    // Only the date part is stored. Any exception in this block, including from
                    // this call, is ignored, so nothing is written when one occurs before this
                    // line.
                    GetNakl.FillSEND_DPA_InfoInNakl(CardCode, date_DPAsend.Date, numReg);
                }
                catch
                {
                    // nop
                }
            }
        }

        /// <summary>
        /// Returns messages from filter for report. If protoMode is enabled - doc name is returned as string.
        /// </summary>
        /// <param name="pInfo"></param>
        /// <param name="errorMessage"></param>
        /// <param name="protoMode"></param>
        /// <returns></returns>
        public static String GetDocumentMessage(PartnerInfo pInfo, String errorMessage, Boolean protoMode)
        {
            StringBuilder resulttString = new StringBuilder();
            if (protoMode)
            {
                resulttString.Append("--");
                resulttString.AppendFormat(" \"{0}\" - ", GetDocName(pInfo.CardCode));
            }
            else
            {
                resulttString.Append("Помилка - ");
            }
            resulttString.Append(errorMessage);
            pInfo.ErrorMessage = errorMessage;
            return resulttString.ToString();
        }

        /// <summary>
        /// Returns name of the card, when given a card code.
        /// </summary>
        /// <param name="cardCode"></param>
        /// <returns></returns>
        public static String GetDocName(Int64 cardCode)
        {
            object DocName = null;
            // An empty string is returned when no data comes back, the DOCNAME key is missing, or
            // its value is null.
            Dictionary<string, object> values = GetReps.GetCardFieldsData(cardCode, "DOCNAME");
            if (null == values || !values.TryGetValue("DOCNAME", out DocName))
                return string.Empty;
            if (null != DocName)
                return DocName.ToString();
            return String.Empty;
        }

        /// <summary>
        /// FTmpl must be a ZRTFTemplateImplData, or the cast throws. The subtype comes from the
        /// first RDCARD row, and SDOC_PRIXOD_NAKL is used when there are no rows or the value is
        /// null.
        /// </summary>
        public static SDoc GetRTFSDocType(ZDocumentImplData docData)
        {
            ZRTFTemplateImplData rtfTD = (ZRTFTemplateImplData)docData.FTmpl;
            if (rtfTD.TmplDS.RDCARD.Count > 0 && !rtfTD.TmplDS.RDCARD[0].IsSDOCTYPENull())
                return (SDoc)rtfTD.TmplDS.RDCARD[0].SDOCTYPE;
            else
                return SDoc.SDOC_PRIXOD_NAKL;
        }


    }
}
