/*
 * Builds QR-code images that describe who signed a document and for which organisation and report.
 * The signer path parses the signature block into an OpInfo and resolves each signer's role and
 * organisation name. It groups the text lines by the signer's EDRPOU, and DrawQR renders each
 * group as one bitmap with the QR square on the left and the same text on the right. A separate
 * overload builds a single small QR with the firm, report name, period and file name. GetDocName
 * supplies the report title to both paths.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;

namespace ZvitShared
{
    public class SignersInfoQR
    {
        /// <summary>
        /// Заповнюю інформацію про підписантів у док
        /// </summary>
        /// <param name="docSignData"></param>
        public static void FillSignersInfo_QR(Byte[] docSignData, long cardCode, ZDocumentImplData docData, CtxBase ctx, out List<System.Drawing.Image> lstSignQRImage)
        {
            OpInfo docSignOpInfo;
            // Parses the raw signature block into an OpInfo and passes it to the OpInfo overload,
            // so both entry points share one path.
            MessageParsing.DocOpParser.ParseOpBlock  (docSignData,  false,   out docSignOpInfo, true, true);
            FillSignersInfo_QR(docSignOpInfo, cardCode, docData, ctx, out lstSignQRImage); 
        }

        public static void FillSignersInfo_QR(OpInfo opInfo, long cardCode, ZDocumentImplData docData, CtxBase ctx, out List<System.Drawing.Image> lstSignQRImage)
        {
            long firmCode = ctx.FirmCode;
            // A null timestamp list becomes an empty list, so the later dts.Count > i check fails
            // and the journal-date fallback is used instead.
            var dts = opInfo.TimeStamps == null ? new List<DateTime>() : new List<DateTime>(opInfo.TimeStamps);

            StringBuilder signs = new StringBuilder("Підписи документа:");
            signs.AppendLine();

            // Maps an operation type to its journal date; when several rows share a type, the
            // later row overwrites the earlier one, and rows with a null type or date are skipped.
            Dictionary<int, string> stateDates = new Dictionary<int, string>(); // тип операції, дата
            DocJournalDS.CARDJOURNALOPERDataTable ojOpers = ObjHelper.GetReps.GetCardJournalWithoutDataLite(cardCode);
            foreach (DocJournalDS.CARDJOURNALOPERRow dr in ojOpers)
            {
                if (dr.IsOPERTYPENull() || dr.IsOPERDATENull())
                    continue;
                stateDates[(int)dr.OPERTYPE] = dr.OPERDATE.ToString("dd.MM.yyyy HH:mm:ss");
            }

            string firmEdrpou;
            string deptEdrpou;
            // firmEdrpou decides whether a signer belongs to the own firm, whose short name comes
            // from GetOrgShortName, or to a partner looked up by EDRPOU.
            ObjHelper.GetOrg.GetEDRPOUAndDeptByCode(firmCode, out firmEdrpou, out deptEdrpou);
            string docName = GetDocName(docData);

            // Keyed by EDRPOU, so several signers from the same organisation share one header and
            // end up in one QR image.
            Dictionary<string, StringBuilder> signers = new Dictionary<string, StringBuilder>();
            for (int i = 0; i < opInfo.Signers.Count; i++)
            {
                OpSigner signer = opInfo.Signers[i];
                // A negative SignState means the role is unknown. The code first derives it from
                // the certificate extension by comparing with the director and accountant INN,
                // then falls back to the stored certificate's SIGNLEVEL. The result is written
                // back into the signer object.
                if (signer.SignState < 0)
                {                    
                    UAExtCertInfo certInfo = default(UAExtCertInfo);
                    if (signer.Cert != null && UniCryptWrapper.UCL_Cert_GetExtStructB(signer.Cert, ref certInfo) == 0)
                    {
                        signer.SignState = Helpers.RtfDocImages.DetermineSignState(certInfo, ctx.DirINN, ctx.BuhINN);
                    }
                    if (signer.SignState < 0)
                    {
                        CertDS.CERTIFDataTable certDT = ObjHelper.GetCert.GetCertBySerial(signer.Serial, CertAppointment.Sign);
                        if (certDT.Count > 0)
                        {
                            signer.SignState = (DocSignState)certDT[0].SIGNLEVEL;
                        }
                    }
                }
                

                // The organisation name is resolved only for the first signer of each EDRPOU. It
                // tries the firm or partner short name, then the certificate's OrganizationName,
                // then the document's route sides, and finally the EDRPOU itself, so side is never
                // empty below.
                if (!signers.ContainsKey(signer.EDRPOU))
                {
                    string side = "";

                    if (signer.EDRPOU == firmEdrpou)
                    {
                        side = ObjHelper.GetOrg.GetOrgShortName(firmCode);
                    }
                    else
                    {
                        side = ObjHelper.GetOrg.GetPartnersShortNameByEDRPOU(firmCode, signer.EDRPOU);
                    }
                    if (string.IsNullOrEmpty(side))
                    {
                        UAExtCertInfo certInfo = default(UAExtCertInfo);
                        if (UniCryptWrapper.UCL_Cert_GetExtStructB(signer.Cert, ref certInfo) == 0)
                            side = certInfo.OrganizationName;
                    }
                    if (string.IsNullOrEmpty(side))
                    {
                        var docSides = DocRouteSide.FormListFromVisualDocument(docData.GetDocumentInstance());
                        foreach (var docSide in docSides)
                        {
                            if (docSide.SideEDRPOU == signer.EDRPOU)
                            {
                                side = docSide.SideName;
                                break;
                            }
                        }
                    }
                    
                    if (string.IsNullOrEmpty(side))
                    {
                        side = signer.EDRPOU;
                    }
                    // Shortens the full legal-form phrase to its abbreviation so the bold header
                    // line is more likely to fit the text column.
                    side = side.Replace("Товариство з обмеженою відповідальністю", "ТОВ");

                    // The header is the side name and the document name, each followed by CRLF.
                    // DrawQR draws the first of these in bold; an empty docName leaves an empty
                    // entry that the split there drops.
                    signers[signer.EDRPOU] = new StringBuilder(side + "\r\n" + docName + "\r\n");

                }


                // The send state's integer value is the key into stateDates, linking a signer role
                // to the journal operation that records its date.
                DocSendStt state = RDUtils.GetSendSttForSignState(signer.SignState);
                string SignType = GetStateText(signer.SignState);
                // Date priority: the timestamp at the same index as the signer if it is later than
                // MinValue, otherwise the journal date for the matching operation, otherwise no
                // date line. Example: three signers and two timestamps give the third signer a
                // journal date.
                if (dts.Count > i && dts[i] > DateTime.MinValue)
                {
                    signers[signer.EDRPOU].Append(
                        string.Format(
                            "{0}: {1}\r\nДата підпису: {2}",
                            SignType,
                            signer.Name,
                            dts[i]
                            )
                        );

                }
                else
                {
                    string date;
                    stateDates.TryGetValue((int)state, out date);
                    if (string.IsNullOrEmpty(date))
                    {
                        signers[signer.EDRPOU].Append(SignType + ": " + signer.Name);
                    }
                    else
                    {
                        signers[signer.EDRPOU].Append(SignType + ": " + signer.Name + "\r\nДата підпису: " + date);
                    }
                }

                // Ends each signer entry with Environment.NewLine, which is CRLF on Windows, so
                // DrawQR's split on CRLF puts the next signer on its own line.
                signers[signer.EDRPOU].AppendLine();
            }

            DrawQR(signers, out lstSignQRImage);
        }

        /// <summary>
        /// qrImage stays null when the document has no SIGNERINFO property, no sign data, or a null
        /// or zero SIGNNUM. It also stays null when the text is over the size limit.
        /// </summary>
        public static void FillSignersInfo_QR(Helpers.Ctx ctx, ZDocumentImplData docData, out Image qrImage)
        {
            // The limit is 10984 / 8 = 1373 UTF-8 bytes, so text of 1373 bytes or more is
            // rejected. Cyrillic letters take two bytes each, giving roughly 686 of them.
            int maxQRBits = 10984;
            qrImage = null;
            // Не проставляємо, якщо документ не має інформації про підписантів або не підписаний
            if (((DMF.Document.Document)docData.GetDocumentInstance()).GetPropertyInfo("SIGNERINFO") == null ||
                docData.FDocSignData == null || docData.FDocSignData.IsSIGNNUMNull() || docData.FDocSignData.SIGNNUM == 0)
            {
                return;
            }

            string periodStr = PeriodInfo.GetPeriodAnsiName(docData.FCardData.PERDATE, (EPeriodType)docData.FCardData.PERTYPE, true);

            string qrText =
                "ЄДРПОУ: " + ctx.FirmEDRPOU +
                "\r\nНазва установи: " + ctx.FirmName +
                "\r\nНазва звіту: " + GetDocName(docData) +
                "\r\nЗвітний період: " + periodStr +
                "\r\nІм'я файлу: " + docData.FDocSignData?.FILENAME;

            // не більше maxQRBits біт на QR-код
            if (System.Text.Encoding.UTF8.GetBytes(qrText).Length >= maxQRBits / 8)
            {
                return;
            }

            // зробимо малявку
            float qrSize = 160.0f;
            // The QR is generated at 20 pixels per module and then scaled down into this 160×160
            // square by DrawImage; the caller owns the returned bitmap.
            qrImage = new System.Drawing.Bitmap((int)qrSize, (int)qrSize);
            Graphics graphics = System.Drawing.Graphics.FromImage(qrImage);
            System.Drawing.Bitmap qrPic;
            QRCodeGenerator.ECCLevel eccLevel = QRCodeGenerator.ECCLevel.M;
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrText, eccLevel))
                {
                    using (QRCode qrCode = new QRCode(qrCodeData))
                    {
                        qrPic = qrCode.GetGraphic(20);
                    }
                }
            }
            qrPic.MakeTransparent();
            graphics.DrawImage(qrPic, 0, 0, qrSize, qrSize);
            qrPic.Dispose();
            graphics.Dispose();
        }

        /// <summary>
        /// отримую назву стану
        /// </summary>
        /// <returns></returns>
        private static string GetStateText(DocSignState opSigner)
        {
            // Any state outside the four listed, including a still-negative unresolved one, gets
            // the generic non-stamp caption.
            switch (opSigner)
            {
                case DocSignState.Director:
                    return DocSigner.DirCaption;
                case DocSignState.Buh:
                    return DocSigner.BuhCaption;
                case DocSignState.Stamp:
                    return DocSigner.StampCaption;
                case DocSignState.Employee:
                    return DocSigner.EmployeeCaption;
                default:
                    return DocSigner.SignAnyBodyNotStampCaption;
            }
        }

        /// <summary>
        /// формує список зображень з QR-кодом і текстом підписантів для накладання на доки
        /// </summary>
        /// <param name="signers"></param>
        private static void  DrawQR(Dictionary<string, StringBuilder> signers, out List<System.Drawing.Image> lstSignQRImage)
        {
            // Stays null, not an empty list, when there are no signer groups or every group is
            // skipped for size.
            lstSignQRImage = null;
            int maxQRBits = 10984;

            foreach (StringBuilder str in signers.Values)
            {
                // не більше maxQRBits біт на QR-код
                if (Encoding.UTF8.GetBytes(str.ToString()).Length >= maxQRBits / 8)
                    continue;

                System.Drawing.StringFormat drawFormat = new System.Drawing.StringFormat();
                drawFormat.Alignment = System.Drawing.StringAlignment.Near;
                drawFormat.LineAlignment = System.Drawing.StringAlignment.Near;

                // Regular Segoe UI 9 is used for values; bold Arial 8 is used for the header line
                // and for labels up to the colon.
                System.Drawing.Font font = new Font("Segoe UI", 9f, FontStyle.Regular);
                System.Drawing.Font fontBold = new Font("Arial", 8f, FontStyle.Bold);
                // The QR square takes the left qrSize pixels and text starts at x = qrSize; textY
                // is a 7-pixel top margin.
                float qrSize = 160.0f;
                float maxQrSize = 214.0f;
                float pixelSize = 7.0f;
                SizeF sizeF;

                float textY = pixelSize;
                float currentHigh = textY;

                // First pass: draws onto a 714×160 bitmap while accumulating the text height in
                // currentHigh, to find out whether the text fits beside a 160-pixel QR.
                Bitmap bitmap = new Bitmap(714, (int)qrSize);
                Graphics graphics = Graphics.FromImage(bitmap);
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                // lineHigh is the height of one line of the regular font, used for the
                // one-third-line spacer.
                sizeF = graphics.MeasureString("TEST", font);
                float lineHigh = sizeF.Height;
                float previusHigh = lineHigh;
                bool firstLine = true;
                bool needIndent = false;
                // The first non-empty line is the organisation name, drawn bold across the text
                // column.
                foreach (string subStr in str.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (subStr.Length > 0)
                    {
                        if (firstLine)
                        {
                            graphics.DrawString(subStr, fontBold, new SolidBrush(Color.Black), new RectangleF(qrSize, currentHigh, bitmap.Width - qrSize, bitmap.Height));
                            firstLine = false;
                            needIndent = true;
                        }
                        else
                        {


                            // Lines with a colon that don't start with "Дата" are split into a
                            // bold label and a regular value. For "Label: value", "Label:" is
                            // measured, drawn bold, and the rest is drawn at x = qrSize + label
                            // width. Date lines are drawn whole in the regular font.
                            if (subStr.IndexOf(":") != -1 && !subStr.StartsWith("Дата"))
                            {
                                // Підпис до двокрапки - жирним, решта - звичайним шрифтом
                                int indentPos = subStr.IndexOf(":") + 1;
                                sizeF = graphics.MeasureString(subStr.Substring(0, indentPos), fontBold);
                                float indentWide = sizeF.Width;

                                graphics.DrawString(subStr.Substring(0, indentPos), fontBold, new SolidBrush(Color.Black), new RectangleF(qrSize, currentHigh, bitmap.Width - qrSize, bitmap.Height));
                                graphics.DrawString(subStr.Substring(indentPos), font, new SolidBrush(Color.Black), new RectangleF(qrSize + indentWide, currentHigh - 2, bitmap.Width - qrSize, bitmap.Height));
                            }
                            else
                                graphics.DrawString(subStr, font, new SolidBrush(Color.Black), new RectangleF(qrSize, currentHigh, bitmap.Width - qrSize, bitmap.Height));
                            // needIndent is set by the header line but applied after the next
                            // line, the document name, adding a third of a line between the header
                            // block and the signer lines.
                            if (needIndent)
                            {
                                // 1/3 порожнього відступу після першого рядка, щоб відділити його від решти тексту
                                currentHigh += (lineHigh / 3);
                                needIndent = false;
                            }
                        }
                        // Each line advances currentHigh by its bold-font height wrapped to the
                        // text column width, so a wrapped line pushes later lines down.
                        sizeF = graphics.MeasureString(subStr, fontBold, (int)(bitmap.Width - qrSize));
                        previusHigh = sizeF.Height;
                        currentHigh += previusHigh;
                    }
                    else
                    {
                        // Порожній рядок
                        currentHigh += (lineHigh / 3);
                    }
                }

                // Second pass: the text is redrawn on a 794-pixel-wide image as tall as the
                // first-pass height, with the QR side capped at 214. Example: height 190 gives a
                // 190-pixel QR and a 604-pixel text column, while height 300 gives 214 and 580.
                if (currentHigh > qrSize)
                {
                    // Текст не вміщується - перемальовуємо на більшому зображенні
                    float imageHigh = currentHigh;
                    currentHigh = textY;
                    bitmap.Dispose();

                    bitmap = new Bitmap(794, (int)imageHigh);
                    graphics = Graphics.FromImage(bitmap);
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;

                    qrSize = Math.Min(maxQrSize, imageHigh);
                    firstLine = true;
                    needIndent = false;
                    foreach (string subStr in str.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (subStr.Length > 0)
                        {
                            if (firstLine)
                            {
                                graphics.DrawString(subStr, fontBold, new SolidBrush(Color.Black), new RectangleF(qrSize, currentHigh, bitmap.Width - qrSize, bitmap.Height));
                                firstLine = false;
                                needIndent = true;
                            }
                            else
                            {
                                if (subStr.IndexOf(":") != -1 && !subStr.StartsWith("Дата"))
                                {
                                    // Підпис до двокрапки - жирним, решта - звичайним шрифтом
                                    int indentPos = subStr.IndexOf(":") + 1;
                                    sizeF = graphics.MeasureString(subStr.Substring(0, indentPos), fontBold);
                                    float indentWide = sizeF.Width;

                                    graphics.DrawString(subStr.Substring(0, indentPos), fontBold, new SolidBrush(Color.Black), new RectangleF(qrSize, currentHigh, bitmap.Width - qrSize, bitmap.Height));
                                    graphics.DrawString(subStr.Substring(indentPos), font, new SolidBrush(Color.Black), new RectangleF(qrSize + indentWide, currentHigh, bitmap.Width - qrSize, bitmap.Height));
                                }
                                else
                                    graphics.DrawString(subStr, font, new SolidBrush(Color.Black), new RectangleF(qrSize, currentHigh, bitmap.Width - qrSize, bitmap.Height));

                                if (needIndent)
                                {
                                    // 1/3 порожнього відступу після першого рядка, щоб відділити його від решти тексту
                                    currentHigh += (lineHigh / 3);
                                    needIndent = false;
                                }
                            }

                            sizeF = graphics.MeasureString(subStr, fontBold, (int)(bitmap.Width - qrSize));
                            previusHigh = sizeF.Height;
                            currentHigh += previusHigh;
                        }
                        else
                        {
                            // Порожній рядок
                            currentHigh += (lineHigh / 3);
                        }
                    }
                }
                // The QR encodes the full group text, the same string drawn beside it, and is
                // scaled into the qrSize square at the top-left corner.
                QRCodeGenerator.ECCLevel eccLevel = QRCodeGenerator.ECCLevel.M;
                System.Drawing.Bitmap qrPic;
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                {
                    using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(str.ToString(), eccLevel))
                    {
                        using (QRCode qrCode = new QRCode(qrCodeData))
                        {
                            qrPic = qrCode.GetGraphic(20);
                        }
                    }
                }

                // зробимо  без бекграунду
                qrPic.MakeTransparent();

                // додамо малявку до нашого бітмапчика для тексту
                graphics.DrawImage(qrPic, 0, 0, qrSize, qrSize);
                qrPic.Dispose();
                if (lstSignQRImage == null)
                    lstSignQRImage = new List<Image>();

                // The bitmap goes to the caller, who owns and must dispose every image in the
                // list.
                lstSignQRImage.Add(bitmap);
            }
        }

        /// <summary>
        /// формує назву документа
        /// </summary>
        /// <param name="docData"></param>
        /// <returns></returns>
        private static string GetDocName(ZDocumentImplData docData)
        {
            // Returns an empty string for missing data or name; the name "Ліцензія" is returned
            // unchanged.
            if (docData == null || docData.FDocumentName == null)
                return "";

            if (docData.FDocumentName == "Ліцензія")
                return docData.FDocumentName;

            // Для архівного документа беремо номер і дату з інстансу документа
            if (docData.IsArchivedDoc)
            {
                DMF.Document.VisualDocument inst = docData.GetDocumentInstance();
                string num = inst.GetStringValue("NUM");
                DateTime? date = inst.GetDateValue("DOCDATE");
                // Produces "name №NUM від" followed by the DOCDATE in dd.MM.yyyy. A null DOCDATE
                // formats as empty, leaving nothing after "від ".
                return $"{docData.FDocumentName} №{num} від {date:dd.MM.yyyy}";
            }

            // Non-archived documents get their name from the RTF repository by card code.
            return ZvitInterface.ObjHelper.GetRTFs.GetDocName(docData.FCardCode);
        }
    }
}
