/*
 * Draws graphical signatures, stamps, a partner status mark and a barcode into a TX Text Control
 * document held by the adapter. ShowGraphicalSignsOnControl first removes images placed by an
 * earlier run and then groups numbered image placeholder fields, matching each group with one
 * signature row of the right kind (stamp or signature, outgoing or incoming). Each matched image
 * is tilted 12 degrees and centred on its fields, and all of them are merged into one bitmap fixed
 * on the page. Positions are kept in twips and sizes in pixels, so SetDpi must be given a positive
 * value before any display call. The call ends with PlaceBarcode and FillSignersInfo, which read
 * the template, the field mapping and the document instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DMF.Document;
using DMF.Document.MetaInfo;
using DMF.Report;
using QRCoder;
using SkiaSharp;
using TXTextControl;
using Image = System.Drawing.Image;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using static ZvitInterface.Doc.DocEdit;
using ZvitShared.Mechanics;
using ZvitShared.Helpers;
using ZvitShared.GUIDispatchers;
using BarcodeStandard;

namespace ZvitShared.TextControl
{
    public class RTFDocSignImageClient : RtfDocImages
    {
        
        #region Props

        /// <summary>
        /// Adapter given to the constructor; every image and field operation here goes through it.
        /// </summary>
        private ITXControlAdapter _Adapter;
        private SortedDictionary<string, TxFieldMapInfo> _TxtFieldMapping;
        /// <summary>
        /// Cached document field that shows the text list of signers, found once through the
        /// mapping by FillSignersInfo.
        /// </summary>
        private TextField _SignersInfoField;

        /// <summary>
        /// Set once no mapped SIGNERINFO field exists, so later FillSignersInfo calls stop early
        /// for this instance.
        /// </summary>
        private bool _NoSignersInfoField;
        /// <summary>
        /// Document status seen by the last FillSignersInfo run; while it is unchanged and the
        /// field holds text, the text is not rebuilt.
        /// </summary>
        private DocSendStt _LastCheckedForSignersStatus;
        /// <summary>
        /// Printer resolution in dots per inch, used as the divisor and factor in every twips and
        /// pixel conversion; it stays 0 until SetDpi is called.
        /// </summary>
        private float _PrDpi;
        //21.12.2020 Список полей вставки подписантов
        private List<TextField> _SignerNameFields;

        /// <summary>
        /// Placeholder group number that receives the outgoing stamp; it also counts as a sender
        /// position.
        /// </summary>
        private const int NumStampOutgoing = 3;
        /// <summary>
        /// Placeholder group number that receives the incoming stamp.
        /// </summary>
        private const int NumStampIncoming = 6;

        #endregion
        /// <summary>
        /// Layout record for one image placeholder field: X, Y, W and H are the image box in twips,
        /// the Txt values are the field bounds, and Left and Top are filled in by GetOutbound.
        /// </summary>
        public class ReportImageItem
        {
            #region props
            public int X;
            public int Y;
            public float W;
            public float H;
            public float Top;
            public float Left;
            public Bitmap Img;
            public float TxtBoundsX;
            public float TxtBoundsY;
            public float TxtWidth;
            public float TxtHeight;
            public TextField TextField;
            public string PosName;
            #endregion
        }

        public bool BreakSigns { get; set; }
        public bool PrintStamps { get; set; } = false;

        #region Methods

        public void SetMapping(SortedDictionary<string, TxFieldMapInfo> txtFieldMapping)
        {
            _TxtFieldMapping = txtFieldMapping;
        }

        /// <summary>
        /// Builds an empty transparent canvas that is large enough for a bitmap of the given size
        /// turned by 12 degrees. For 100x50 px, cos 12° ≈ 0.978 and sin 12° ≈ 0.208 give about
        /// 108x69, so the canvas is 110x71 once the 2 px margin is added. rot_y (about 20.8 here)
        /// is the vertical shift the caller applies before rotating, so the turned corner does not
        /// fall above the canvas. Stretching a single transparent pixel to the target size yields a
        /// fully transparent canvas.
        /// </summary>
        protected Bitmap RotateImageBase(Bitmap bp, int width, int height, out float rot_y)
        {
            float nWidth = 0;
            float nHeight = 0;
            Single alphaRad = (float)(12.0f / 360.0f * 2.0f * Math.PI);
            nWidth = (float) (Math.Cos(alphaRad) * width + Math.Sin(alphaRad) * height) ;
            nHeight = (float) (Math.Sin(alphaRad) * width + Math.Cos(alphaRad) * height) ;
            rot_y = (float) (Math.Sin(alphaRad) * width);
            Bitmap bmp = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
            bmp.SetPixel(0, 0, Color.Transparent);
            return new Bitmap(bmp, (int)nWidth + 2, (int)nHeight + 2);
        }

        /// <summary>
        /// The DPI is not set here; SetDpi must follow before layout, because the conversions
        /// divide by _PrDpi.
        /// </summary>
        public RTFDocSignImageClient(CtxBase context, SortedDictionary<string, TxFieldMapInfo> mapInfo,
            ITXControlAdapter adapter, ZDocumentImplData docData, bool forAccept, long cardCode = 0)
            : base(context, cardCode, docData, forAccept)
        {
            _TxtFieldMapping = mapInfo;
            _Adapter = adapter;
        }

        public void SetDpi(float dpi)
        {
            _PrDpi = dpi;
        }

        public bool ForPrint { get; set; }

        /// <summary>
        /// Read from the repository by card code each time it is used, so it always reflects the
        /// current stored status.
        /// </summary>
        private DocSendStt SendStt => (DocSendStt)ObjHelper.GetReps.GetDocSendStt(_CardCode);

        /// <summary>
        /// Returns true on every path. It works on the adapter stored by the constructor, removing
        /// old generated images before either hiding or redrawing the signatures.
        /// </summary>
        public bool ShowGraphicalSignsOnControl(ITXControlAdapter adapter, bool mapfields)
        {
            // Drafts and the break-signs mode show no signatures, but old images are still removed
            // first.
            bool noSigns = BreakSigns || (SendStt == DocSendStt.Draft);

            #region Remove display on unsent doc or break signs form

            if (_Adapter != null)
            {
                // Matches are collected first and removed afterwards, because removing from the
                // image collection while enumerating it would break the enumeration.
                var al = new List<TXTextControl.Image>();
                foreach (TXTextControl.Image img in _Adapter.Images)
                {
                    // Removes images created by earlier runs, identified by name: 40-character
                    // names, the merged ALLSIGNS image, and the STATUSIMG partner mark unless
                    // PrintStamps keeps it.
                    if (img.ExportFileName != null)
                    {
                        //Если верное имя файла и устанвлен режим - выводим только одну печать
                        if (img.ExportFileName.Length == 40 || img.ExportFileName.StartsWith("ALLSIGNS") ||
                            (img.ExportFileName.StartsWith("STATUSIMG") && !PrintStamps))
                        {
                            al.Add(img);
                        }
                    }
                }
                foreach (var a in al) {
                    _Adapter.Images.Remove(a);
                }
                
            }
            if (noSigns)
            {
                if (_SignerNameFields != null)
                {
                    foreach (var fld in _SignerNameFields)
                    {
                        fld.Text = string.Empty;
                    }
                }
                return true;
            }

            #endregion

            var textFields = new List<TextField>();
            var imagePosPlaces = new Dictionary<int, List<ReportImageItem>>();
            foreach (TextField mergeField in _Adapter.TextFields)
            {
                // Placeholder names carry a group number after the prefix and may have an
                // underscore suffix; for example, prefix + "3_2" is cut to prefix + "3" and parsed
                // as group 3. Fields whose suffix is not a number are skipped. Several fields with
                // the same number share one group, and each field gets its own item holding its
                // bounds.
                if (mergeField.Name.StartsWith(MN_IMAGEFIELD))
                {
                    string numFieldStr;
                    var pos = mergeField.Name.IndexOf("_");
                    if (pos > 0) numFieldStr = mergeField.Name.Remove(pos); else numFieldStr = mergeField.Name;
                    if (int.TryParse(numFieldStr.Substring(MN_IMAGEFIELD.Length), out var tmplNumField))
                    {
                        if (!imagePosPlaces.TryGetValue(tmplNumField, out var signerRowsPlace))
                        {
                            signerRowsPlace = new List<ReportImageItem>();
                            imagePosPlaces.Add(tmplNumField, signerRowsPlace);
                        }
                        var newIm = new ReportImageItem();
                        signerRowsPlace.Add(newIm);
                        newIm.TxtWidth = mergeField.Bounds.Width;
                        newIm.TxtHeight = mergeField.Bounds.Height;
                        newIm.TxtBoundsX = mergeField.Bounds.X;
                        newIm.TxtBoundsY = mergeField.Bounds.Y;
                    }
                    continue;
                }

                // Signer name fields are kept aside and linked to their groups once every
                // placeholder group is known.
                if (mergeField.Name.StartsWith(MN_POSNAME))
                {
                    textFields.Add(mergeField);
                }
            }

            // The groups are copied out in ascending key order and re-added in that order, which
            // is the order the placement loop below then visits.
            if (mapfields)
            {
                //Сортировка по возрастанию числового номера поля вставки
                var imagePosPlacesSort = new SortedDictionary<int, List<ReportImageItem>>();
                foreach(var i in imagePosPlaces)
                {
                    imagePosPlacesSort.Add(i.Key, i.Value);
                }
                imagePosPlaces.Clear();
                foreach (var i in imagePosPlacesSort)
                {
                    imagePosPlaces.Add(i.Key, i.Value);
                }
            }

            //21.12.2020 Список полей вставки подписантов
            _SignerNameFields = new List<TextField>();
            
            // A name field is linked only when its number, parsed the same way, matches an
            // existing placeholder group; every item of that group then points to it.
            foreach (var signFld in textFields)
            {
                //Ищем номер мест вставки подписантов
                string numFieldStr;
                var pos = signFld.Name.IndexOf("_");
                if (pos > 0) numFieldStr = signFld.Name.Remove(pos); else numFieldStr = signFld.Name;

                if (int.TryParse(numFieldStr.Substring(MN_POSNAME.Length), out var tmplNumField) &&
                    imagePosPlaces.TryGetValue(tmplNumField, out var signerRowsPlace))
                {
                    _SignerNameFields.Add(signFld);
                    foreach (var i in signerRowsPlace)
                    {
                        i.TextField = signFld;
                    }
                }
            }


            //56236 При простановке подписей на печать
            var tstampsPlaceHolders = new ReportImageItem();

            // RefreshImages and PrepareForDisplay come from the base class; the rows returned are
            // consumed one by one below.
            RefreshImages();

            var signFromTable = PrepareForDisplay();

            //21.12.2020 !!!Так как порядок полей "мест под печати" может отличаться от полей "мест под фамилии подписантов"
            //сначала ставим подписи, потом, на основании координат подписи устанавливаем фамилию

            //Установка подписей в места
            foreach (var positionKeyVal in imagePosPlaces)
            {
                Bitmap myBitmap = null;
                string positionSignerName = null;
                // Takes the first row whose kind matches the group. For example, group 3 is an
                // outgoing stamp, group 6 an incoming stamp, group 1 a sender signature and group
                // 4 an incoming signature. Removing the row inside the loop is only possible
                // because the loop breaks straight after, and removal means each row fills at most
                // one group.
                foreach (var signerRow in signFromTable)
                {
                    bool ofSender = NumsSender.Contains(positionKeyVal.Key) || positionKeyVal.Key == NumStampOutgoing;
                    bool ofStamp = positionKeyVal.Key == NumStampOutgoing || positionKeyVal.Key == NumStampIncoming;

                    if (signerRow.IsStamp == ofStamp && ofSender == signerRow.IsOutgoing)
                    {
                        myBitmap = Image.FromStream(new MemoryStream(signerRow.ImageData)) as Bitmap;
                        positionSignerName = signerRow.SignerName;
                        signFromTable.Remove(signerRow);
                        break;
                    }
                }

                if (myBitmap != null)
                {
                    // The row image is drawn onto the rotated canvas: shift down by rot_y, then
                    // rotate -12 degrees.
                    var myBitmapRot = RotateImageBase(myBitmap, myBitmap.Width, myBitmap.Height, out var rot_y);
                    using (var myBitmapRotG = Graphics.FromImage(myBitmapRot))
                    {
                        myBitmapRotG.TranslateTransform(0, rot_y);
                        myBitmapRotG.RotateTransform(-12);
                        // The source resolution is matched to the canvas, so DrawImage without a
                        // size draws the image at its pixel size and not rescaled by a DPI
                        // difference.
                        myBitmap.SetResolution(myBitmapRotG.DpiX, myBitmapRotG.DpiY);
                        myBitmapRotG.DrawImage(myBitmap, 0, 0);
                    }
                    myBitmap = myBitmapRot;
                    //за некоторым исключением - вставка подписей и (или) печатей
                    foreach (var signer in positionKeyVal.Value)
                    {
                        signer.Img = myBitmap;
                        // The box is 110% of the rotated size, converted to twips. At 96 dpi a 110
                        // px width becomes 121 px, which is ceil(121*1440/96) = 1815 twips.
                        signer.W = ConvertToTwipsValue((int)(myBitmap.Width * 1.1f));
                        signer.H = ConvertToTwipsValue((int)(myBitmap.Height * 1.1f));

                        // Centres the box on the field. For a field at X 2000 that is 3000 wide, x
                        // = 2000 + (3000-1815)/2 = 2592; a negative result is clamped to 0.
                        var x = (int)(signer.TxtBoundsX + ((signer.TxtWidth - signer.W)) / 2);
                        var y = (int)(signer.TxtBoundsY + ((signer.TxtHeight - signer.H)) / 2);
                        if (x < 0) x = 0;
                        if (y < 0) y = 0;
                        signer.X = x;
                        signer.Y = y;

                        //21.12.2020 Заполнение поля вставки подписанта
                        if (!string.IsNullOrEmpty(positionSignerName) && signer.TextField != null)
                            signer.TextField.Text = positionSignerName;
                    }
                }
            }

            // Null when printing or for statuses that carry no partner mark, in which case nothing
            // below is added.
            var partnerImage = GetPartnerStatusImage(false);

            tstampsPlaceHolders.Img = partnerImage;

            if (tstampsPlaceHolders.Img != null)
            {
                var newW = ConvertToTwipsValue((int)(tstampsPlaceHolders.Img.Width * 1.1f));
                var newH = ConvertToTwipsValue((int)(tstampsPlaceHolders.Img.Height * 1.1f));
                tstampsPlaceHolders.W = newW;
                tstampsPlaceHolders.H = newH;
                // The mark is placed 1000 twips from the right and top edges of the page at index
                // 1 of the adapter's pages.
                var pgB = _Adapter.GetPages()[1].Bounds;
                var x = pgB.Width - newW - 1000f;
                var y = 1000f;

                tstampsPlaceHolders.X = (int)x;
                tstampsPlaceHolders.Y = (int)y;

                var stampX1 = x + newW;
                var stampY1 = y + newH;

                var maxBottomPos = 0f;

                // Each placeholder box is taken as W by H around X,Y. If any box overlaps the
                // mark, the lowest overlapping bottom edge is recorded, and the mark is moved to
                // that bottom plus one mark height. For example, a bottom of 3000 with H 1500
                // gives Y 4500.
                foreach (var sr in imagePosPlaces.Values)
                {
                    foreach (var plh in sr)
                    {
                        var plhX0 = plh.X - plh.W / 2;
                        var plhY0 = plh.Y - plh.H / 2;
                        var plhX1 = plhX0 + plh.W;
                        var plhY1 = plhY0 + plh.H;
                        if (!((plhX0 > stampX1) || (x > plhX1) || (plhY1 < y) || (stampY1 < plhY0)))
                        {
                            if (plhY1 > maxBottomPos) maxBottomPos = plhY1;
                        }
                    }
                }

                if (maxBottomPos > 0) tstampsPlaceHolders.Y = (int)(maxBottomPos + tstampsPlaceHolders.H);
                
                var img = new TXTextControl.Image(tstampsPlaceHolders.Img);
                img.ExportFileName = "STATUSIMG" + Guid.NewGuid() + ".BMP";
                img.SaveMode = ImageSaveMode.SaveAsData;

                // Any exception from the insertion is ignored, which leaves the document without
                // the partner mark.
                try
                {
                    _Adapter.Images.Add(img, new Point(tstampsPlaceHolders.X, tstampsPlaceHolders.Y),
                        ImageInsertionMode.FixedOnPage | ImageInsertionMode.DisplaceCompleteLines);
                }
                catch
                {
                }
            }


            //Добавление изображения с печатями, подписями для печати и фонового изображения
            if (imagePosPlaces.Count > 0)
            {
                // All items of all groups are merged into one image, so the signatures are
                // inserted as a single fixed picture and not once per placeholder.
                var signerRowDatas2 = new List<ReportImageItem>();
                foreach (var signerRows in imagePosPlaces.Values)
                {
                    signerRowDatas2.AddRange(signerRows);
                }

                var bitmapSigners = GetOutbound(signerRowDatas2);
                if (bitmapSigners != null)
                {
                    var img = new TXTextControl.Image(bitmapSigners.Img);
                    img.SaveMode = ImageSaveMode.SaveAsData;
                    img.ExportFileName = "ALLSIGNS" + Guid.NewGuid() + ".BMP";
                    _Adapter.Images.Add(img, new Point((int)bitmapSigners.Left, (int)bitmapSigners.Top),
                        ImageInsertionMode.FixedOnPage | ImageInsertionMode.DisplaceCompleteLines);
                }
            }

            //Barcode
            PlaceBarcode();

            //Односторочное поле с текстовым описанием подписей (даты, кем подписано).
            FillSignersInfo();
            return true;
        }

        /// <summary>
        /// Computes the union of every item box that has an image (in twips), renders the items
        /// into one white bitmap of that size in pixels, and returns a record with the union origin
        /// and size. It returns null when no item has an image, since maxX stays 0 while minX stays
        /// at float.MaxValue and the width comes out negative. It also copies X and Y into Left and
        /// Top for each item, because the second pass uses them.
        /// </summary>
        private ReportImageItem GetOutbound(IEnumerable<ReportImageItem> imagesInfo)
        {
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            float maxX = 0;
            float maxY = 0;
            foreach (var imgData in imagesInfo)
            {
                if (imgData.Img == null) continue;

                float posX, posY;
                posX = posY = 0;

                posX = imgData.X + imgData.W;
                posY = imgData.Y + imgData.H;

                imgData.Left = imgData.X;
                imgData.Top = imgData.Y;

                if (imgData.X < minX) minX = imgData.X;
                if (imgData.Y < minY) minY = imgData.Y;
                if (posX > maxX) maxX = posX;
                if (posY > maxY) maxY = posY;
            }

            var bWidth = TwipsToPixel(maxX - minX);
            var bHeight = TwipsToPixel(maxY - minY);



            // A zero-sized union, for example a single image of width 0, also yields no bitmap.
            if (bWidth <= 0 || bHeight <= 0) return null;

            var destBitmap = new Bitmap((int)Math.Floor(bWidth), (int)Math.Floor(bHeight), PixelFormat.Format32bppArgb);
            using (var gr = Graphics.FromImage(destBitmap))
            {
                gr.FillRectangle(Brushes.White, 0, 0, destBitmap.Width, destBitmap.Height);
                foreach (var imgData in imagesInfo)
                {
                    if (imgData.Img == null) continue;
                    // Each image is redrawn at 110%, matching the scale used for W and H, so its
                    // pixel size agrees with its twips box.
                    var bitmapCopy = new Bitmap((int)(imgData.Img.Width * 1.1f), (int)(imgData.Img.Height * 1.1f),
                        PixelFormat.Format32bppArgb);
                    using (var grTemp = Graphics.FromImage(bitmapCopy))
                    {
                        grTemp.DrawImage(imgData.Img, 0, 0, imgData.Img.Width * 1.1f, imgData.Img.Height * 1.1f);
                    }

                    for (var x = 0; x < bitmapCopy.Width; x++)
                    {
                        for (var y = 0; y < bitmapCopy.Height; y++)
                        {
                            var col = bitmapCopy.GetPixel(x, y);
                            // Pixels whose colour distance from white is under 30 become fully
                            // transparent, so that near-white backgrounds do not cover what was
                            // drawn before. For example, (240,240,240) gives sqrt(3*225) ≈ 25 and
                            // is cleared, while (230,230,230) gives about 43 and is kept.
                            var d = (int)Math.Sqrt(Math.Pow(col.R - Color.White.R, 2) +
                                                   Math.Pow(col.G - Color.White.G, 2) +
                                                   Math.Pow(col.B - Color.White.B, 2));
                            if (d < 30)
                            {
                                bitmapCopy.SetPixel(x, y, Color.FromArgb(0, col.R, col.G, col.B));
                            }
                        }
                    }

                    // Offsets inside the merged bitmap are the item's twips position less the
                    // union origin, converted to pixels.
                    gr.DrawImage(bitmapCopy, TwipsToPixel(imgData.Left - minX), TwipsToPixel(imgData.Top - minY),
                        bitmapCopy.Width, bitmapCopy.Height);
                    bitmapCopy.Dispose();
                }
            }

            return new ReportImageItem
            {
                Left = minX,
                Top = minY,
                W = maxX - minX,
                H = maxY - minY,
                Img = destBitmap
            };
        }

        /// <summary>
        /// Для персонализированных печатных форм заполняем информацию о подписавших
        /// </summary>
        public void FillSignersInfo()
        {
            // The stored SIGNERINFO value is cleared before the guards below, without running the
            // open-document script, so the document holds no stale signer text even when no field
            // shows it.
            if (!_Ctx.FillSignerInfo)
                return;

            var docInf = _DocData.GetDocumentInstance();

            SetDocValue(docInf, "SIGNERINFO", null, false);

            if (_NoSignersInfoField || _DocData == null || _Adapter == null || _TxtFieldMapping == null) return;
            var snd = ObjHelper.GetReps.GetDocSTT(_CardCode);
            // Skips the rebuild while the status is the same as at the last run and the field
            // already shows non-blank text.
            if (snd == _LastCheckedForSignersStatus && _SignersInfoField != null && _SignersInfoField.Text != null &&
                _SignersInfoField.Text.Trim().Length > 0)
                return;
            _LastCheckedForSignersStatus = snd;

            if (_SignersInfoField == null)
            {
                // The loop does not stop at a match, so when several mappings are named SIGNERINFO
                // the last one is used.
                foreach (var mapping in _TxtFieldMapping)
                {
                    if (mapping.Value.FieldName == "SIGNERINFO")
                    {
                        _SignersInfoField = mapping.Value.TxtTextField;
                    }
                }
            }

            if (_SignersInfoField == null)
            {
                _NoSignersInfoField = true;
                return;
            }

            _SignersInfoField.Text = string.Empty;

            // The text is stored through SetDocValue, which runs the open-document script, and the
            // field then shows the value read back from the document, not signersTxt directly.
            var signersTxt = PrintingBase.GetSignersText(_CardCode);

            if (!string.IsNullOrEmpty(signersTxt))
            {
                SetDocValue(docInf, "SIGNERINFO", signersTxt);
                _SignersInfoField.Text = docInf.GetStringValue("SIGNERINFO");
            }
        }

        /// <summary>
        /// Установка значения поля в ДТ
        /// </summary>
        private void SetDocValue(VisualDocument vDoc, string field, object value, bool callOpenDocument = true)
        {
            // Does nothing when the document has no such property. Script permission is switched
            // on and auto calculation off only for this write, and the finally block restores both
            // even when SetValue or the script throws.
            if (vDoc.GetPropertyInfoByName(field) == null)
                return;
            var isScriptAllow = vDoc.Script.isScriptAllow;
            var autoCalcEnabled = vDoc.AutoCalcEnabled;
            vDoc.Script.isScriptAllow = true;
            vDoc.AutoCalcEnabled = false;
            try
            {
                vDoc.SetValue(field, value);
                if (callOpenDocument)
                    vDoc.Script.OpenDocument();
            }
            finally
            {
                vDoc.Script.isScriptAllow = isScriptAllow;
                vDoc.AutoCalcEnabled = autoCalcEnabled;
            }
        }

        /// <summary>
        /// Печать штриха на документе
        /// </summary>
        public void PlaceBarcode(string fieldName = "BARCODE")
        {
            // The template character code comes from the template object when present and
            // otherwise from the first RDTEMPLATE row; without a template it is set to empty and
            // no barcode is placed.
            if (_DocData == null) return;

            var rtfTemplateDocData = _DocData.FTmpl as ZRTFTemplateImplData;
            _CharCode = rtfTemplateDocData?.CharCode;

            if (_CharCode == null)
            {
                if (rtfTemplateDocData == null || rtfTemplateDocData.TmplDS == null)
                {
                    _CharCode = string.Empty;
                    return;
                }

                _CharCode = rtfTemplateDocData.TmplDS.RDTEMPLATE[0].CHARCODE;
            }

            //Удаляем предыдущий штрихкод
            TXTextControl.Image delBarCode = null;
            // Only an image named BARCODE.PNG is removed, which is the name that the default field
            // name produces, so repeated calls with the default do not stack barcodes.
            foreach (TXTextControl.Image img in _Adapter.Images)
            {
                if (img.ExportFileName != null)
                {
                    if (img.ExportFileName == "BARCODE.PNG")
                    {
                        delBarCode = img;
                        break;
                    }
                }
            }

            if (delBarCode != null)
            {
                _Adapter.Images.Remove(delBarCode);
            }

            // For this template code the barcode is a Code128 image 240x30 px taken from property
            // N8 and placed at the start of the field mapped to N8. It moves with the text, and an
            // encoding failure just leaves it out.
            if (_CharCode == "1010") //Печать штрихкода на приложениях РРО и ввод в действие РРО
            {
                var propInfo = _DocData.GetDocumentInstance().GetPropertyInfoByName("N8");
                
                if (propInfo == null)
                {
                    _CharCode = string.Empty;
                    return;
                }

                var barcodeNumber = _DocData.GetDocumentInstance().GetStringValue(propInfo);
                
                if (string.IsNullOrEmpty(barcodeNumber)) return;

                Bitmap bImage;

                try
                {
                    var code = new BarcodeStandard.Barcode {
                    };
                    
                    bImage = SkiaSharpUtils.ToBitmap(code.Encode(BarcodeStandard.Type.Code128, barcodeNumber, SKColors.Black, 
                        SKColors.White, 240, 30));
                }
                catch
                {
                    return;
                }

                TxFieldMapInfo barCodeFieldInfo = null;
                foreach (var mapping in _TxtFieldMapping)
                {
                    if (mapping.Value.FieldName == "N8")
                    {
                        barCodeFieldInfo = mapping.Value;
                        break;
                    }
                }

                if (barCodeFieldInfo == null) return;
                var txtImage = new TXTextControl.Image(bImage);
                txtImage.ExportFileName = "BARCODE.PNG";
                _Adapter.Images.Add(txtImage,
                    HorizontalAlignment.Left, barCodeFieldInfo.TxtTextField.Start,
                    ImageInsertionMode.MoveWithText | ImageInsertionMode.DisplaceText);
                return;
            }

            //Печать штриха на прочих документах
            //Определяем поле, в котором записан код
            var prop = (PropertyXInfo)_DocData.GetDocumentInstance().GetPropertyInfoByName(fieldName);
            if (prop == null)
            {
                _CharCode = string.Empty;
                return;
            }

            var barCode = _DocData.GetDocumentInstance().GetStringValue(prop);
            // A barcode is drawn only for a non-empty string property that is marked with the
            // barcode extended property and has a non-zero width and height.
            if (string.IsNullOrEmpty(barCode) || prop.Type != TypeProperty.String ||
                !prop.ExtendedProperties.Contains("barcode")) return;


            var typeBarCode = prop.ExtendedProperties["barcodeType"].ToString();
            int width = 0;
            int height = 0;
            if (prop.ExtendedProperties.Contains("barcodeWidth")) width = Convert.ToInt16(prop.ExtendedProperties["barcodeWidth"]);
            if (prop.ExtendedProperties.Contains("barcodeHeight")) height = Convert.ToInt16(prop.ExtendedProperties["barcodeHeight"]);
            if (width == 0 || height == 0) return;

            //Перевод см -> px
            height = (int)(height * 3.779528); 
            width = (int)(width * 3.779528);
            Bitmap imgBarcode;
            try
            {
                var codeGenerator = new BarcodeStandard.Barcode { };

                switch (typeBarCode)
                {
                    case "EAN13":
                        imgBarcode = SkiaSharpUtils.ToBitmap(codeGenerator.Encode(BarcodeStandard.Type.Ean13, barCode, SKColors.Black, 
                            SKColors.White, width, height));
                        break;

                    case "CODE128":
                        imgBarcode = SkiaSharpUtils.ToBitmap(codeGenerator.Encode(BarcodeStandard.Type.Code128, barCode, SKColors.Black,
                            SKColors.White, width, height));
                        break;

                    // The QR code uses error correction level M at 20 px per module, so its size
                    // follows the data length and the configured width and height are not used.
                    // Any other type name leaves without an image.
                    case "QR-CODE":
                        var eCorrLevel = QRCodeGenerator.ECCLevel.M;
                        using (var qrGenerator = new QRCoder.QRCodeGenerator())
                        using (var qrData = qrGenerator.CreateQrCode(barCode, eCorrLevel))
                        using (var qrCode = new QRCoder.QRCode(qrData))
                        {
                            imgBarcode = qrCode.GetGraphic(20);
                        }
                        break;

                    default:
                        return;
                }

                // Setting 600 dpi changes only the physical size the image reports (pixels divided
                // by dpi, so 151 px is about a quarter inch), not its pixels.
                if (imgBarcode != null) imgBarcode.SetResolution(600f, 600f);
            }
            catch (Exception ex)
            {
                // For EAN13 and CODE128, a message about the expected field content is shown;
                // other failures, including QR, end silently.
                ex.ToString();

                if (typeBarCode == "EAN13")
                {
                    MsgBox.Show("Для штрих-коду з типом EAN13 поле має містити рівно 13 цифр");
                }
                else if (typeBarCode == "CODE128")
                {
                    MsgBox.Show("Для штрих-коду з типом CODE128 поле має містити латинські букви, цифри, символи");
                }
                return;
            }

            TxFieldMapInfo barCodeField = null;
            foreach (var mapping in _TxtFieldMapping)
            {
                if (mapping.Value.FieldName == fieldName)
                {
                    barCodeField = mapping.Value;
                    break;
                }
            }

            if (barCodeField == null) return;
            var img2 = new TXTextControl.Image(imgBarcode);
            img2.ExportFileName = fieldName + ".PNG";
            _Adapter.Images.Add(img2, HorizontalAlignment.Justify, barCodeField.TxtTextField.Start,
                ImageInsertionMode.MoveWithText | ImageInsertionMode.DisplaceText);
        }
        #endregion
        /// <summary>
        /// Rounds up; at 96 dpi 10 px gives 150 twips. It needs a positive _PrDpi, because the
        /// value is a divisor.
        /// </summary>
        protected int ConvertToTwipsValue(int pixValue)
        {
            return (int)Math.Ceiling((pixValue * 1440.0f / _PrDpi));
        }
        /// <summary>
        /// Inverse of ConvertToTwipsValue without rounding; 1815 twips at 96 dpi gives 121 px.
        /// </summary>
        protected float TwipsToPixel(float twips)
        {
            return twips * _PrDpi / 1440.0f;
        }

        /// <summary>
        /// Returns a half-size copy of the base-class mark that matches the document status, or
        /// null when printing, without document data, or for any other status. Several statuses
        /// share one mark: returned and removed documents, and imported, applied and
        /// service-completed documents.
        /// </summary>
        private Bitmap GetPartnerStatusImage(bool remove)
        {
            if (ForPrint) remove = true;

            if (remove) return null;
            if (_DocData == null) return null;

            if (_DocData.FDocSendStt != DocSendStt.PartnerDelivered &&
                _DocData.FDocSendStt != DocSendStt.PartnerImport &&
                _DocData.FDocSendStt != DocSendStt.PartnerReturn &&
                _DocData.FDocSendStt != DocSendStt.PartnerServiceComplet &&
                _DocData.FDocSendStt != DocSendStt.Apply &&
                _DocData.FDocSendStt != DocSendStt.Remove &&
                _DocData.FDocSendStt != DocSendStt.Blocked) return null;

            Bitmap sourceImage = null;

            switch (_DocData.FDocSendStt)
            {
                case DocSendStt.PartnerDelivered:
                    sourceImage = imgPartnDelivered2;
                    break;
                case DocSendStt.PartnerReturn:
                case DocSendStt.Remove:
                    sourceImage = imgPartnReturned2;
                    break;
                case DocSendStt.PartnerImport:
                case DocSendStt.Apply:
                case DocSendStt.PartnerServiceComplet:
                    sourceImage = imgPartnImported2;
                    break;
                case DocSendStt.Blocked:
                    sourceImage = blocked;
                    break;
            }

            if (sourceImage == null) return null;

            // Halving integer dimensions truncates; a 201x100 source becomes 100x50.
            int matrixF = 2;
            Size newSize = new Size(sourceImage.Width / matrixF, sourceImage.Height / matrixF);

            Bitmap bmp = new Bitmap(sourceImage, newSize);

            for (int i = 0; i < newSize.Width; i++)
            {
                for (int j = 0; j < newSize.Height; j++)
                {
                    // Only fully transparent pixels are turned white; partly transparent edge
                    // pixels keep their alpha.
                    if (bmp.GetPixel(i, j).A == 0) bmp.SetPixel(i, j, Color.White);
                }
            }

            return bmp;
        }

        /// <summary>
        /// Placeholder group numbers that belong to the sender side; group 3 is also treated as
        /// sender through NumStampOutgoing.
        /// </summary>
        private static List<int> NumsSender = new List<int>(new int[] { 1, 2, 3, 7, 8, 9 });
    }
}
