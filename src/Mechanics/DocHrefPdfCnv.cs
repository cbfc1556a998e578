/*
 * Builds a printable rendering of an RTF document with signature and stamp pictures, either as PDF
 * bytes or as page bitmaps. Both entry points run the same pipeline: AddDefaultImages fills in
 * pictures for signers that lack one (and, for PDF, also assigns route sides and adds per-side
 * copies), CreateFormatter sorts, deduplicates and classifies the pictures as incoming or outgoing
 * and attaches an optional signers text, and then a Renderer loads the template's RTF schema and
 * draws it. The signImages list is changed in place by these steps, so a list passed in by the
 * caller may come back with added and reordered entries. PDF rendering is serialized through a
 * static lock shared by all instances, while image rendering is not.
 */
using DMF.Config;
using DMF.Document;
using DMF.DocEngine;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Mechanics;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Конвертер RTF-документа в PDF-файл или изображения страниц.
    /// </summary>
    public class DocHrefPdfCnv
    {
        /// <summary>
        /// Width in pixels of the generated text pictures; GetImg wraps the text to this width and
        /// derives the height from it.
        /// </summary>
        private const int DEF_SIGNIMG_WIDTH = 95;

        /// <summary>
        /// Формирует PDF-файл документа с изображениями подписей
        /// </summary>
        public byte[] ExportToPdf(string charCode, RTFDocument rtfDoc, DocSendStt statusImage, string firmEdrpou, List<DocHrefSignIfo> signers, List<SignImageInfo> signImages, bool fillSignersInfo, IList<DocHrefRouteRecord> docRouteTable = null, int? side = null)
        {
            // The list is created here, not inside AddDefaultImages, so that the pictures added
            // there reach CreateFormatter; a list created inside that method would stay local to
            // it.
            if (signers != null && signImages == null) { signImages = new List<SignImageInfo>(); }
            AddDefaultImages(signers, signImages, docRouteTable, side);

            FormattedValuesProviderBase formatter = CreateFormatter(charCode, rtfDoc, statusImage, firmEdrpou, signers, signImages, fillSignersInfo);
            
            // The lock object is static, so at most one PDF is rendered at a time across every
            // instance of the converter.
            lock (_lock)
            {
                using (Renderer rend = new Renderer())
                {
                    rend.GoalIsPDF = true;
                    rend.ForPrint = true;
                    rend.ReadOnly = true;
                    using (TextReader reader = new StringReader(rtfDoc.RTFReport.RTFShema))
                        rend.LoadTemplate(formatter, reader);
                    rend.Render();
                    rend.Draw(0);
                    return rend.PDFFile;
                }
            }
        }

        /// <summary>
        /// Same pipeline as ExportToPdf but without the route table and side, so AddDefaultImages
        /// skips side assignment and per-side copies, and no lock is taken.
        /// </summary>
        public Bitmap[] ExportToImage(string charCode, RTFDocument rtfDoc, DocSendStt statusImage, string firmEdrpou,
            List<DocHrefSignIfo> signers, List<SignImageInfo> signImages, bool fillSignersInfo)
        {
            if (signers != null && signImages == null) { signImages = new List<SignImageInfo>(); }
            AddDefaultImages(signers, signImages);

            FormattedValuesProviderBase formatter = CreateFormatter(charCode, rtfDoc, statusImage, firmEdrpou, signers, signImages, fillSignersInfo);

            using (Renderer rend = new Renderer())
            {
                rend.GoalIsPDF = false;
                rend.ForPrint = true;
                rend.ReadOnly = true;
                // The bitmaps are returned to the caller after the renderer is disposed, so the
                // renderer is told not to dispose them.
                rend.DisposeBitmaps = false;
                using (TextReader reader = new StringReader(rtfDoc.RTFReport.RTFShema))
                    rend.LoadTemplate(formatter, reader);
                rend.Render();
                rend.Draw(0);
                return rend.RenderedBitmaps;
            }
        }

        /// <summary>
        /// Дополняет список изображений подписей изображениями по умолчанию
        /// </summary>
        private void AddDefaultImages(List<DocHrefSignIfo> signers, List<SignImageInfo> signImages,
            IList<DocHrefRouteRecord> docRouteTable = null, int? side = null)
        {
            // With no signers nothing is added; any passed images are still used later by
            // CreateFormatter.
            if (signers == null) { return; }
            if (signImages == null) { signImages = new List<SignImageInfo>(); }
            try
            {
                SignImageInfo image;
                foreach (DocHrefSignIfo signer in signers)
                {
                    image = null;
                    if (signer.CertInfo != null)
                    {
                        // Searches for an existing picture of this signer. The last matching
                        // picture wins, unless a match with empty Data is met first, which stops
                        // the search so that picture gets filled below.
                        foreach (SignImageInfo transferImg in signImages)
                        {
                            // A picture matches by the personal code, or by the organization code
                            // when the personal code is empty or equals the organization code.
                            if (transferImg.Drfo == signer.CertInfo.Value.DRFO ||
                                (string.IsNullOrEmpty(signer.CertInfo.Value.DRFO) &&
                                 transferImg.Drfo == signer.CertInfo.Value.EDRPOU) ||
                                (signer.CertInfo.Value.DRFO == signer.CertInfo.Value.EDRPOU &&
                                 transferImg.Drfo == signer.CertInfo.Value.EDRPOU))
                            {
                                image = transferImg;
                                if (image.Data == null || image.Data.Length == 0)
                                {
                                    break;
                                }
                            }
                        }
                        if (image == null || image.Data == null || image.Data.Length == 0)
                        {
                            if (image == null)
                            {
                                // No picture was found, so one is created from the certificate:
                                // the key is the personal code or, if that is empty, the
                                // organization code, and the name is surname plus given name.
                                image = new SignImageInfo()
                                {
                                    SignState = (DocSignState)signer.CertInfo.Value.Type,
                                    Drfo = string.IsNullOrEmpty(signer.CertInfo.Value.DRFO)
                                        ? signer.CertInfo.Value.EDRPOU
                                        : signer.CertInfo.Value.DRFO,
                                    Name = signer.CertInfo.Value.Surname + " " + signer.CertInfo.Value.GivenName,
                                    PosName = signer.CertInfo.Value.Title
                                };
                                signImages.Add(image);
                            }
                            if (image.Data == null || image.Data.Length == 0)
                            {
                                // Stamps get a stamp picture built from the name (the certificate
                                // name when the picture name is blank) and the organization code;
                                // any other state gets a text picture.
                                if (image.SignState == DocSignState.Stamp)
                                {
                                    image.Data = DocSignHelper.GetStampImageData(
                                        string.IsNullOrWhiteSpace(image.Name)
                                            ? signer.CertInfo.Value.Name
                                            : image.Name,
                                        signer.CertInfo.Value.EDRPOU);
                                }
                                else
                                {
                                    // The text always starts with a non-empty prefix, so
                                    // GetImgFileBuffer returns data here even when Name is null.
                                    image.Data = GetImgFileBuffer("ЕП " + image.Name, 96);
                                }
                            }
                        }
                    }
                }
                // Pictures with a negative Side get the index of the route entry whose
                // organization code matches their signer. The loop does not stop at a match, so
                // with two matching entries at indexes 0 and 2 the result is 2. This is an index
                // in the table, not the entry's Position.
                foreach (DocHrefSignIfo signer in signers)
                {
                    foreach (SignImageInfo img in signImages)
                    {
                        if (img.Side < 0 && docRouteTable != null && img.Drfo == signer.CertInfo?.DRFO)
                            for (int iSide = 0; iSide < docRouteTable.Count; iSide++)
                            {
                                if (docRouteTable[iSide].Edrpou == signer.CertInfo?.EDRPOU)
                                {
                                    img.Side = iSide;
                                }
                            }
                    }
                }

                // Runs only when there are fewer pictures than signers and a route with a side is
                // given. For side = 1 it visits route entries 0 and 1. A side past the table end
                // throws, and that is caught and logged below.
                if (signImages.Count < signers.Count && docRouteTable != null &&
                    docRouteTable.Any() && side.HasValue)
                {
                    for (int i = 0; i <= side; i++)
                    {
                        var currSide = docRouteTable[i];
                        // Count is read again on every pass, so copies appended in this loop are
                        // visited too.
                        for (int j = 0; j < signImages.Count; j++)
                        {
                            var img = signImages[j];
                            // Finds a signer who belongs to the organization of this route entry
                            // and whose personal code is the picture's key.
                            DocHrefSignIfo signer = signers.FirstOrDefault(s => s.CertInfo?.EDRPOU == currSide.Edrpou && s.CertInfo?.DRFO == img.Drfo); 
                            if (signer != null && img.Side != currSide.Position)
                            {
                                // Adds a copy of the picture for this route entry's Position. Its
                                // Data is always built with GetStampImageData for the entry's
                                // organization code, whatever the SignState.
                                signImages.Add(new SignImageInfo()
                                {
                                    SignState = img.SignState,
                                    Drfo = img.Drfo,
                                    Name = img.Name,
                                    PosName = img.PosName,
                                    Data = DocSignHelper.GetStampImageData(
                                        string.IsNullOrWhiteSpace(img.Name)
                                            ? signer.CertInfo.Value.Name
                                            : img.Name,
                                        currSide.Edrpou),
                                    Side = currSide.Position
                                });
                                // Once there are as many pictures as signers, the scan of this
                                // route entry stops; break leaves only the inner loop.
                                if (signImages.Count == signers.Count)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so rendering goes on with whatever pictures
                // were prepared before the failure.
                Logger.LogException(ex);
            }
        }

        static object _lock = new object();

        /// <summary>
        /// Создает форматер и производит подготовку данных о подписях
        /// </summary>
        private FormattedValuesProviderBase CreateFormatter(string charCode, RTFDocument rtfDoc, DocSendStt statusImage, string firmEdrpou, List<DocHrefSignIfo> signers, List<SignImageInfo> signImages, bool fillSignersInfo)
        {
            // Sign pictures are printed only when at least one exists, and status stamps only when
            // a status other than NotExists is given.
            FormattedValuesProviderBase formatter = new DocHrefFormattedValuesProvider(true, charCode, rtfDoc, statusImage);
            formatter.PrintSignImages = signImages != null && signImages.Count > 0;
            formatter.PrintStatusStamps = statusImage != DocSendStt.NotExists;

            var signList = new List<ReportSignerItem>();

            // Without a firm code, signers or pictures, SignerImages stays an empty list.
            if (signImages != null && firmEdrpou != null && signers != null)
            {
                // Sorts pictures into the order of their first matching signer. For example, a
                // picture matched by signers[2] goes after one matched by signers[0]. Pictures
                // with no matching signer compare equal to anything, so their place is not fixed.
                signImages.Sort((pre, next) =>
                {
                    var preSigner = signers.Where(s => s.CertInfo != null &&
                        (s.CertInfo.Value.EDRPOU == pre.Drfo || s.CertInfo.Value.DRFO == pre.Drfo)).FirstOrDefault();
                    var nextSigner = signers.Where(s => s.CertInfo != null &&
                        (s.CertInfo.Value.EDRPOU == next.Drfo || s.CertInfo.Value.DRFO == next.Drfo)).FirstOrDefault();
                    if (preSigner == null || nextSigner == null) { return 0; }
                    int diff = signers.IndexOf(preSigner) - signers.IndexOf(nextSigner);
                    return diff;
                });
                // Pictures with the same SignState, key and Side are printed once, the first in
                // sorted order being kept.
                foreach (SignImageInfo image in signImages.Distinct(new SignImageInfoEqualityComparer()))
                {
                    RTFDocRoute route = RTFDocRoute.Неизвестно;
                    // The first signer matching the picture decides the route: outgoing when that
                    // signer's organization or personal code equals firmEdrpou, incoming
                    // otherwise.
                    foreach (DocHrefSignIfo signer in signers)
                    {
                        if (signer.CertInfo != null && (signer.CertInfo.Value.EDRPOU == image.Drfo || signer.CertInfo.Value.DRFO == image.Drfo))
                        {
                            if (signer.CertInfo.Value.EDRPOU == firmEdrpou || signer.CertInfo.Value.DRFO == firmEdrpou)
                            {
                                route = RTFDocRoute.Исходящий;
                                break;
                            }
                            else
                            {
                                route = RTFDocRoute.Входящий;
                                break;
                            }
                        }
                    }
                    // Pictures with no matching signer are left out of the printout.
                    if (route != RTFDocRoute.Неизвестно)
                    {
                        signList.Add(new ReportSignerItem
                        {
                            ImageData = image.Data,
                            IsStamp = image.SignState == DocSignState.Stamp,
                            SignerName = image.Name,
                            PosName = image.PosName,
                            IsOutgoing = route == RTFDocRoute.Исходящий,
                            Side = image.Side
                        });
                    }
                }
            }
            formatter.SignerImages = signList;

            formatter.SignsDescription = fillSignersInfo ? FillSignersInfo(signers) : string.Empty;

            // Called after SignerImages and SignsDescription are set, so the formatter sees their
            // final values.
            formatter.FillTempStorage();

            return formatter;
        }

        /// <summary>
        /// Compares pictures by SignState, ordinal key and Side; the hash combines the same three
        /// fields, as Distinct needs.
        /// </summary>
        class SignImageInfoEqualityComparer : IEqualityComparer<SignImageInfo>
        {
            public bool Equals(SignImageInfo x, SignImageInfo y)
            {
                return x.SignState == y.SignState && string.Compare(x.Drfo, y.Drfo, StringComparison.Ordinal) == 0 && x.Side == y.Side;
            }
            public int GetHashCode(SignImageInfo obj)
            {
                return (int)obj.SignState ^ obj.Drfo.GetHashCode() ^ obj.Side.GetHashCode();
            }
        }

        private string FillSignersInfo(List<DocHrefSignIfo> signers)
        {
            // A null signer list gives an empty description instead of the header line alone.
            if (signers == null) { return string.Empty; }
            return GetSignersText(signers);
        }

        /// <summary>
        /// Returns a header line followed by one line per signer that has certificate data; signers
        /// without it are skipped.
        /// </summary>
        private string GetSignersText(List<DocHrefSignIfo> signers)
        {
            StringBuilder info = new StringBuilder("Підписи документа:");
            info.AppendLine();
            foreach (DocHrefSignIfo signer in signers)
            {
                if (signer.CertInfo != null)
                {
                    // An empty type name from the crypto library is reported as "незахищений".
                    UniCryptWrapper.UCL_Cert_GetDongleType(signer.Cert, out string dongleTypeName);
                    dongleTypeName = string.IsNullOrEmpty(dongleTypeName) ? "незахищений" : dongleTypeName;
                    string cntrName = signer.CertInfo.Value.Title;
                    cntrName = string.IsNullOrEmpty(cntrName) ? signer.Title : cntrName;

                    // The time-stamp part appears only when TSPStatus is 0 and a time is set; the
                    // DocHrefSignIfo constructor starts TSPStatus at 1. The signature counts as
                    // "кваліфікований" when the key is on SmartId or isKeyInDevice is 1.
                    info.AppendFormat("{0}; {1}; {2}; {3}; SN: {4}; {5}; Тип підпису: {6}; Тип носія особистого ключа: {7}; Тип сертифікату: {8}.",
                        string.IsNullOrEmpty(signer.CertInfo.Value.DRFO) ? signer.CertInfo.Value.EDRPOU : signer.CertInfo.Value.DRFO,
                        signer.CertInfo.Value.Name,
                        cntrName,
                        signer.CertInfo.Value.issuer,
                        signer.CertInfo.Value.serialNumber,
                        signer.TSPStatus == 0 && signer.TSPTime != DateTime.MinValue ? " Позначка часу: " + signer.TSPTime.ToString() : "",
                        signer.CertInfo.Value.IsKeyOnSmartId || signer.CertInfo.Value.isKeyInDevice == 1 ? "кваліфікований" : "удосконалений",
                        dongleTypeName,
                        signer.CertInfo.Value.isQualified == 1 ? "кваліфікований" : "некваліфікований"
                    );
                    info.AppendLine();
                }
            }
            return info.ToString();
        }

        /// <summary>
        /// Рисует текст подписи в изображение
        /// </summary>
        private Bitmap GetImg(string textToDraw, int reportDPI)
        {
            // Empty text gives null, which GetImgFileBuffer passes on as null data.
            if (string.IsNullOrEmpty(textToDraw)) { return null; }
            Bitmap tmpImage = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
            Bitmap retImage;
            Font serifDefaultFont = new Font("Arial", 8, FontStyle.Italic);
            using (Graphics g = Graphics.FromImage(tmpImage))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
                g.PageUnit = GraphicsUnit.Pixel;
                // Measuring on a 1×1 bitmap with a width limit gives the wrapped height; for
                // example, a measured 27.3 px gives a 28 px tall picture.
                SizeF size = g.MeasureString(textToDraw, serifDefaultFont, DEF_SIGNIMG_WIDTH);
                retImage = new Bitmap(DEF_SIGNIMG_WIDTH,
                    (int)Math.Ceiling(size.Height), PixelFormat.Format32bppArgb);
            }

            using (Graphics gfx = Graphics.FromImage(retImage))
            {
                gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
                gfx.PageUnit = GraphicsUnit.Pixel;
                // The background is filled first, so the text is drawn on an opaque light
                // background and not on transparent pixels.
                gfx.Clear(Color.FromArgb(240, 245, 245));
                gfx.DrawString(textToDraw, serifDefaultFont, Brushes.DarkBlue, new RectangleF(0, 0, DEF_SIGNIMG_WIDTH, retImage.Height));
            }

            return retImage;
        }

        /// <summary>
        /// Returns the picture from GetImg encoded as BMP file bytes, or null when there is no
        /// text.
        /// </summary>
        private byte[] GetImgFileBuffer(string textToDraw, int reportDPI)
        {
            using (Bitmap image = GetImg(textToDraw, reportDPI))
            {
                if (image == null) { return null; }
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    return ms.ToArray();
                }
            }
        }
    }
}
