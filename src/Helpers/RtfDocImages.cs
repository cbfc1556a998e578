/*
 * Builds the list of signature and stamp images shown on an RTF document card by pairing each
 * signer in the document's signing data with a stored image row, creating and saving rows that are
 * missing. The constructor resolves the card code and route, then calls RefreshImages. For
 * archived documents RefreshImages reads the stored rows as they are; for live ones it runs
 * RefreshLiveImages. The live path loads the signing blob or a supplied sign list, classifies each
 * signer's role, matches or creates image rows per route side, saves the table changes, and builds
 * the signer text and optional QR images. PrepareForDisplay maps whatever _UnboundImages then
 * holds into report items.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using DMF.Config;
using DMF.DocEngine;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using UAExtCertInfo = ZvitInterface.UniCrypt.UAExtCertInfo;
using UniCryptWrapper = ZvitInterface.UniCrypt.UniCryptWrapper;
using CAppSign = ZvitInterface.CertAppointment;
using RTFDoc = ZvitInterface.RTFDoc;
using RTFDocRoute = ZvitInterface.RTFDoc.RTFDocRoute;
using RTFTmplDS = ZvitData.RTFTmplDS;
using ZvitInterface.Archive;
using DocSignState = ZvitInterface.DocSignState;
using OpInfo = ZvitInterface.MessageParsingData.OpInfo;
using OpSigner = ZvitInterface.MessageParsingData.OpSigner;
using ZvitShared.MessageParsing;
using ZvitInterface;

namespace ZvitShared.Helpers
{
    public class RtfDocImages
    {
        protected ZvitInterface.CtxBase _Ctx;
        protected string _BuhINN;
        protected string _DirINN;

        protected const string IMAGEFIELD = "IMAGEFIELD";
        protected const string MN_IMAGEFIELD = "MAINIMAGEFIELD";
        protected const string MN_POSNAME = "MAINPOSNAME";
        protected const int ROT_PI_DIV = 15;
        /// <summary>
        /// Card whose images are read and written: the constructor argument when it is positive,
        /// otherwise the card code from the document data.
        /// </summary>
        protected long _CardCode;
        protected bool _ForAccept;
        /// <summary>
        /// Route from the template's first card row, replaced by the route read for the card when a
        /// positive card code is passed; only the journal fallback in RefreshLiveImages reads it.
        /// </summary>
        protected RTFDocRoute _DocRoute;
        protected ZDocumentImplData _DocData;
        protected string _CharCode;
        /// <summary>
        /// When not null, RefreshLiveImages builds signers from this list instead of parsing the
        /// signing blob, though a blob must still exist for that path to be reached.
        /// </summary>
        protected List<DoneSignInfo> _SignInfoList;

        /// <summary>
        /// Signer summary text; it stays null until FillSigners runs, and the live path skips
        /// FillSigners when no signing blob is found.
        /// </summary>
        protected string _SignersInfo;
        public string SignersInfo => _SignersInfo;
        /// <summary>
        /// Set only when the context enables both signer info and QR display; reset to null at the
        /// start of each live refresh.
        /// </summary>
        public List<Image> SignQRImageList { get; set; }

        public bool ForAccept
        {
            get; set;
        }

        /// <summary>
        /// RefreshImages runs last, so the card code, routes and INN fields must be set before it.
        /// When cardCode is zero or negative, docData supplies the card code and must not be null.
        /// </summary>
        public RtfDocImages(CtxBase context, long cardCode, ZDocumentImplData docData, bool forAccept = false, List<DoneSignInfo> signInfoList = null)
        {
            _UnboundImages = new List<SignImageInfo>();
            _CardCode = cardCode > 0 ? cardCode : docData.FCardCode;
            _Ctx = context;
            _SignInfoList = signInfoList;
            ForAccept = forAccept;
            if (null != docData)
            {
                _DocData = docData;
                // Route and char code come from the first card row only when the template is an
                // RTF template and that row's route is not null.
                if (docData.FTmpl is RTFDoc.ZRTFTemplateImplData tmpl && tmpl.TmplDS.RDCARD.Count > 0 && !tmpl.TmplDS.RDCARD[0].IsROUTENull())
                {
                    _DocRoute = (RTFDocRoute)tmpl.TmplDS.RDCARD[0].ROUTE;
                    _CharCode = tmpl.TmplDS.RDCARD[0].CHARCODE;
                }
            }
            // A positive card code takes precedence over the template route, because the route is
            // read again for that card.
            if (cardCode > 0)
                _DocRoute = ObjHelper.GetRTFs.GetDocRoute(cardCode);
            _Ctx = context;
            _DirINN = context.DirINN;
            _BuhINN = context.BuhINN;
            _ForAccept = forAccept;
            RefreshImages();
        }

        /// <summary>
        /// Images collected by refreshes, in the order they were found; PrepareForDisplay maps this
        /// list.
        /// </summary>
        protected List<SignImageInfo> _UnboundImages;
        public void RefreshImages()
        {
            // Live documents are resolved from the signing data; archived ones only replay the
            // rows stored in the archive, with no matching and no saving.
            if (_DocData == null || !_DocData.IsArchivedDoc)
            {
                RefreshLiveImages();
            }
            else
            {
                //Архивный документ
                IArchive archiveOp = DMFEnvironment.GetObject<IArchive>();

                // If the archive has no path for this card, the method returns and no archived
                // images are added.
                string conn = archiveOp.GetPathforDoc(_DocData.FCardCode, out bool found);
                if (!found || string.IsNullOrEmpty(conn))
                {
                    return;
                }
                // The connection path has to be set on the archive object before image rows are
                // read from it.
                archiveOp.pathConn = conn;

                RTFTmplDS.RDIMAGEDataTable dIMAGEDataTable = archiveOp.GetDocImagesPD(_DocData.FCardCode);
                // Unlike the live path, this branch neither clears _UnboundImages nor sets Side.
                // Route mapping: on an outgoing document the stored ROUTE is cast directly;
                // otherwise stored 2 becomes Incoming and any other value becomes Outgoing.
                RTFDocRoute docRoute = (RTFDocRoute)((RTFDoc.ZRTFTemplateImplData)_DocData.FTmpl).TmplDS.RDCARD[0].ROUTE;
                foreach (RTFTmplDS.RDIMAGERow row in dIMAGEDataTable)
                {
                    // A row that fails to convert, for example because of a null typed column such
                    // as IMGDATA, is skipped and the loop continues.
                    try
                    {
                        _UnboundImages.Add(new SignImageInfo
                        {
                            Data = row.IMGDATA,
                            SignState = (DocSignState)row.SIGNSTATE,
                            PosName = row["SIGNERPOSNAME"].ToString(),
                            Drfo = row["DRFO"].ToString(),
                            Name = row["SIGNERNAME"].ToString(),
                            Route = (docRoute == RTFDocRoute.Outgoing) ? (RTFDocRoute)row.ROUTE : ((row.ROUTE == 2) ? RTFDocRoute.Incoming : RTFDocRoute.Outgoing)
                        });
                    }
                    catch
                    {

                    }
                }
            }
        }
        /// <summary>
        /// Resets every output first, so results never mix with an earlier refresh. Existing image
        /// rows are matched to signers one to one by CODE. Rows added or changed here are saved,
        /// and duplicates are then removed in the store.
        /// </summary>
        public void RefreshLiveImages()
        {
            _UnboundImages.Clear();
            SignQRImageList = null;
            _SignersInfo = null;
            IReps reps = ObjHelper.GetReps;
            RTFDoc.IRTFs rtfs = ObjHelper.GetRTFs;
            IOrg org = ObjHelper.GetOrg;
            RTFDocRoute docRoute = rtfs.GetDocRoute(_CardCode);
            DocSendStt docStt = reps.GetDocSTT(_CardCode);
            RTFTmplDS.RDIMAGEDataTable existingImages = rtfs.GetDocImages(_CardCode);
            byte[] blob = reps.GetDocumentSigningBlob(_CardCode);

            string drfo_select, drfino_select;
            rtfs.GetShortPartnerInfo(_CardCode, out drfo_select, out drfino_select);
            // True when the partner code read for the card equals the firm's EDRPOU; in that case
            // the document route, not the signer's EDRPOU, decides each image's route.
            bool drfoIs = _Ctx.FirmEDRPOU == drfo_select;

            // Position of the current side on the route. A value of -1 disables multi-side
            // placement below and leaves SIDE unset on new rows.
            int currentSidePosition = rtfs.GetCurrentPosition(_CardCode);

            //якщо блоб ще не записанно в базу - то має бути останній блоб в журналі
            if (blob == null && _DocRoute == RTFDocRoute.Incoming)
            {
                // Takes the last journal row with OPERTYPE 14 in the returned order and loads its
                // data as the blob. Only documents with an incoming constructor route use this
                // fallback.
                DataRow[] opr_rows = reps.GetMinCardJournal(_CardCode).Select("OPERTYPE=14");
                if (opr_rows.Length > 0)
                {
                    blob = reps.GetCardJournalData(Convert.ToInt64(opr_rows[opr_rows.Length - 1]["CODE"]));
                }
            }

            // Without signing data nothing can be matched, so stored rows are shown as they are.
            // The method returns before saving, FillSigners and QR building, and SignersInfo stays
            // null.
            if (blob == null)
            {
                foreach (RTFTmplDS.RDIMAGERow row in existingImages)
                {
                    try
                    {
                        _UnboundImages.Add(new SignImageInfo
                        {
                            Data = row.IMGDATA,
                            SignState = (DocSignState)row.SIGNSTATE,
                            PosName = row["SIGNERPOSNAME"].ToString(),
                            Drfo = row["DRFO"].ToString(),
                            Name = row["SIGNERNAME"].ToString(),
                            Route = (docRoute == RTFDocRoute.Outgoing) ? (RTFDocRoute)row.ROUTE : ((row.ROUTE == 2) ? RTFDocRoute.Incoming : RTFDocRoute.Outgoing),
                            Side = row.IsSIDENull() ? -1 : row.SIDE
                        });
                    }
                    catch
                    {

                    }
                }
                return;
            }

            OpInfo opInfo;
            // Only the listed fields are copied from the sign list. When a certificate is present,
            // DetermineSignstate can classify a signer whose state is negative.
            if (_SignInfoList == null)
            {
                DocOpParser.ParseOpBlock(blob, false, out opInfo, true, true);
            }
            else
            {
                opInfo = new OpInfo();

                foreach (DoneSignInfo info in _SignInfoList)
                {
                    opInfo.Signers.Add(new OpSigner
                    {
                        SignState = info.SignState,
                        DRFO = info.Drfo,
                        EDRPOU = info.EDRPOU,
                        Title = info.PosName,
                        Name = info.SignerName,
                        Cert = info.CertSk?.Cert
                    });
                }
            }

            List<RTFTmplDS.RDIMAGERow> filledRows = new List<RTFTmplDS.RDIMAGERow>();
            List<RTFDoc.DocRouteSide> sides = null;
            // Sides come from the visual document. Without document data, sides stays null and
            // both side checks below are skipped.
            if (_DocData != null)
                sides = RTFDoc.DocRouteSide.FormListFromVisualDocument(_DocData.GetDocumentInstance());
            // CODEs of rows already given to a signer, so two signers with the same state and code
            // get two different rows.
            List<int> foundSignerCodes = new List<int>();
            foreach (OpSigner signer in opInfo.Signers)
            {
                // Route 2 marks a signer from this firm and 1 any other; for example, a signer
                // whose EDRPOU equals FirmEDRPOU gets 2.
                int imgRoute = _Ctx.FirmEDRPOU == signer.EDRPOU ? 2 : 1;

                // When the partner is this firm, the document route decides: Incoming gives 1, and
                // any other route gives 2.
                if (drfoIs)
                    imgRoute = docRoute == RTFDocRoute.Incoming ? 1 : 2;

                DetermineSignstate(signer);

                // Signers whose state is still negative after DetermineSignstate get no image.
                if ((int)signer.SignState >= 0)
                {
                    RTFTmplDS.RDIMAGERow row = null;
                    RTFTmplDS.RDIMAGERow[] existingRows = null;
                    // With more than two route sides the route is ignored and matches are ordered
                    // by CODE; with two or fewer the route must match as well. The key is DRFO, or
                    // EDRPOU when DRFO is empty.
                    if (sides?.Count > 2)
                    {
                        existingRows = existingImages.Select($"SIGNSTATE = {(int)signer.SignState} AND DRFO = '{(string.IsNullOrEmpty(signer.DRFO) ? signer.EDRPOU : signer.DRFO)}'", "CODE") as RTFTmplDS.RDIMAGERow[];
                    }
                    else
                    {
                        existingRows = existingImages.Select($"SIGNSTATE = {(int)signer.SignState} AND ROUTE = {imgRoute} AND DRFO = '{(string.IsNullOrEmpty(signer.DRFO) ? signer.EDRPOU : signer.DRFO)}'") as RTFTmplDS.RDIMAGERow[];

                    }

                    if (existingRows != null && existingRows.Length > 0)
                    {
                        // Takes the first match not yet used, and its stored route replaces the
                        // computed one. Example: if rows with CODE 5 and 7 match two signers of
                        // one person and state, the first signer gets 5, the second gets 7, and a
                        // third gets a new row.
                        for (int i = 0; i < existingRows.Length; i++)
                        {
                            if (!foundSignerCodes.Contains(existingRows[i].CODE))
                            {
                                imgRoute = existingRows[i].ROUTE;
                                row = existingRows[i];
                                break;
                            }
                        }
                    }

                    if (row == null)
                    {
                        // A new row defaults to the current side, but moves to an earlier side
                        // with the same EDRPOU that still lacks this signer's image. Example:
                        // sides[0] is X, sides[1] is Y, the position is 2, and signer X has no
                        // SIDE 0 row, so the row gets side 0.
                        int side = currentSidePosition;
                        if (sides?.Count > 0)
                        {
                            for (int i = 0; i < sides.Count && i < currentSidePosition; i++)
                            {
                                if (sides[i].SideEDRPOU == signer.EDRPOU)
                                {
                                    RTFTmplDS.RDIMAGERow[] rows = existingImages.Select($"SIGNSTATE={(int)signer.SignState} AND DRFO='{(string.IsNullOrEmpty(signer.DRFO) ? signer.EDRPOU : signer.DRFO)}' AND SIDE={i}") as RTFTmplDS.RDIMAGERow[];
                                    if (rows == null || rows.Length == 0)
                                    {
                                        side = i;
                                        break;
                                    }
                                }
                            }
                        }
                        // The created row is already added to existingImages, so later Select
                        // calls and the save below include it.
                        row = CreateImageRowForSigner(existingRows, existingImages, signer, imgRoute, reps, org, side);
                    }

                    foundSignerCodes.Add(row.CODE);
                    filledRows.Add(row);
                }
            }

            // Multi-side placement applies only when a current position exists and the table is
            // empty or every row in it, including rows just added, has SIDE set. It then replaces
            // filledRows with all rows of the table.
            bool onlyAdvanceSigns = currentSidePosition > -1 && (existingImages.Rows.Count == 0 || !existingImages.Any(row => row.IsSIDENull()));
            if (onlyAdvanceSigns)
                filledRows = PlaceImagesForMultisidedDocument(opInfo.Signers, existingImages, currentSidePosition, docStt, reps, org);

            foreach (RTFTmplDS.RDIMAGERow row in filledRows)
            {
                try
                {
                    _UnboundImages.Add(new SignImageInfo
                    {
                        Data = row.IMGDATA,
                        SignState = (DocSignState)row.SIGNSTATE,
                        PosName = row["SIGNERPOSNAME"].ToString(),
                        Drfo = row["DRFO"].ToString(),
                        Name = row["SIGNERNAME"].ToString(),
                        Route = (docRoute == RTFDocRoute.Outgoing) ? (RTFDocRoute)row.ROUTE : ((row.ROUTE == 2) ? RTFDocRoute.Incoming : RTFDocRoute.Outgoing),
                        Side = row.IsSIDENull() ? -1 : row.SIDE
                    });
                }
                catch
                {

                }

            }

            // GetChanges returns null when the table has no pending changes, and then nothing is
            // saved.
            DataTable changes = existingImages.GetChanges();
            if (changes != null)
                rtfs.SaveRDImages(_Ctx.FirmCode, changes as RTFTmplDS.RDIMAGEDataTable);
            // Duplicate cleanup runs after saving, and the placement mode is passed on to it.
            ObjHelper.GetReps.DeleteDuplicateRDIMAGEByCardCode(_CardCode, onlyAdvanceSigns);
            FillSigners(opInfo);
            // QR images are built only when both context flags are set; otherwise SignQRImageList
            // stays null from the reset above.
            if (_Ctx.FillSignerInfo && _Ctx.ShowSignersInQR)
            {
                SignersInfoQR.FillSignersInfo_QR(opInfo, _CardCode, _DocData, _Ctx, out List<Image> imageList);
                SignQRImageList = imageList;
            }
        }

        /// <summary>
        /// Fills a negative SignState in place. It first uses the certificate's extension data (a
        /// parse result of 0 means success), then the stored certificate with this serial and the
        /// sign appointment. If both fail, the state stays negative. Non-negative states are left
        /// untouched.
        /// </summary>
        private void DetermineSignstate(OpSigner signer)
        {
            if ((int)signer.SignState < 0)
            {
                UAExtCertInfo certInfo = default;
                if (signer.Cert != null && UniCryptWrapper.UCL_Cert_GetExtStructB(signer.Cert, ref certInfo) == 0)
                {
                    signer.SignState = DetermineSignState(certInfo, _DirINN, _BuhINN);
                }
                if ((int)signer.SignState < 0)
                {
                    ZvitData.CertDS.CERTIFDataTable certIF = ObjHelper.GetCert.GetCertBySerial(signer.Serial, CAppSign.Sign);
                    if (certIF.Count > 0)
                    {
                        signer.SignState = (DocSignState)certIF[0].SIGNLEVEL;
                    }
                }
            }
        }

        /// <summary>
        /// Adds missing image rows for signers of the current side, then returns every row of the
        /// table from all sides. Rows are added only at position 0, or at a later position while
        /// the document waits to be sent; otherwise the table is returned unchanged. The caller
        /// only calls this when every row has SIDE set, which the SIDE reads here rely on.
        /// </summary>
        private List<RTFTmplDS.RDIMAGERow> PlaceImagesForMultisidedDocument(List<OpSigner> signers, RTFTmplDS.RDIMAGEDataTable imagesTable,
            int routePosition, DocSendStt sendStt, IReps reps, IOrg org)
        {
            List<RTFTmplDS.RDIMAGERow> resList = new List<RTFTmplDS.RDIMAGERow>();
            if (routePosition == 0 || (routePosition > 0 && sendStt == DocSendStt.SEND_DOC_WAIT))
            {
                // The number of rows on earlier sides is the number of leading signers skipped, so
                // signers pair with sides by list order. Example: at position 2 with three rows on
                // sides 0 and 1, the first three signers are skipped.
                int countSigners = imagesTable.Where(row => row.SIDE < routePosition).Count();

                // pSigners is evaluated lazily, so each FirstOrDefault regroups the remaining
                // signers using their SignState at that moment. Count is the number of signers
                // sharing a state and key (DRFO, or EDRPOU when DRFO is empty).
                var pSigners = signers.Skip(countSigners).GroupBy(s => new ImgGroupCount(s.SignState, s.EDRPOU, s.DRFO)).Select(g =>
                    {
                        g.Key.Count = g.Count();
                        return g.Key;
                    });

                for (int i = countSigners; i < signers.Count; i++)
                {
                    OpSigner signer = signers[i];
                    DetermineSignstate(signer);

                    // Counts rows already on this side for the signer's state and key; the pattern
                    // gives 0 when Select's result is not a typed row array.
                    int countRows = imagesTable.Select($"SIGNSTATE = {(int)signer.SignState} AND SIDE = {routePosition} AND DRFO = '{(string.IsNullOrEmpty(signer.DRFO) ? signer.EDRPOU : signer.DRFO)}'") is not RTFTmplDS.RDIMAGERow[] foundRowswithSide ? 0 : foundRowswithSide.Length;

                    ImgGroupCount ign = pSigners.FirstOrDefault(g => g.CompareTo(signer) == 0);

                    // Creates route 2 rows until this side holds as many as the group count.
                    // Example: one person signs twice as director, so Count is 2; the first pass
                    // finds no rows and creates two, and the second pass finds 2 and creates none.
                    // A signer with no matching group adds nothing, because the comparison with
                    // null is false.
                    for (int j = countRows; j < ign?.Count; j++)
                    {
                        CreateImageRowForSigner(null, imagesTable, signer, 2, reps, org, routePosition);
                    }
                }
            }
            // All rows are returned, not only new ones, so images of earlier sides are displayed
            // too.
            foreach (RTFTmplDS.RDIMAGERow row in imagesTable)
            {
                resList.Add(row);
            }
            return resList;

        }

        /// <summary>
        /// Builds a row for the signer and adds it to imgTable. The image is chosen in this order:
        /// the person's own image by DRFO (not for stamps); then, for route 2 only, the firm's
        /// stored stamp, director or accountant image; then a generated image.
        /// </summary>
        private RTFTmplDS.RDIMAGERow CreateImageRowForSigner(DataRow[] rws, RTFTmplDS.RDIMAGEDataTable imgTable, OpSigner signer, int imgRoute, IReps reps, IOrg org, int routePosition)
        {
            RTFTmplDS.RDIMAGERow row = imgTable.NewRDIMAGERow();

            row.CARDCODE = (int)_CardCode;
            row.ROUTE = (short)imgRoute;
            row.DRFO = string.IsNullOrEmpty(signer.DRFO) ? signer.EDRPOU : signer.DRFO;
            row.SIGNSTATE = (short)signer.SignState;
            // SIDE stays null when the position is -1.
            if (routePosition > -1)
            {
                row.SIDE = (short)routePosition;
            }

            object[] rr = null;
            if (signer.SignState != DocSignState.Stamp && !string.IsNullOrEmpty(signer.DRFO))
            {
                byte[] gsImageData = reps.GetPhysPersImage(signer.DRFO, _Ctx.FirmCode);
                if (gsImageData != null && gsImageData.Length != 0)
                {
                    row.IMGDATA = gsImageData;
                }
            }

            if (row.IsIMGDATANull() && imgRoute == 2)
            {
                switch (signer.SignState)
                {
                    case DocSignState.Stamp:
                        rr = org.GetOrgFieldsByCode(_Ctx.FirmCode, new[] { "IMGPREDSTAMP" });
                        break;
                    case DocSignState.DirectorSign:
                        rr = org.GetOrgFieldsByCode(_Ctx.FirmCode, new[] { "IMGDIRSIGN" });
                        break;
                    case DocSignState.BuhSign:
                        rr = org.GetOrgFieldsByCode(_Ctx.FirmCode, new[] { "IMGBUHSIGN" });
                        break;
                }
                // The firm image is used only when the field holds a value and user images are
                // enabled for the firm; otherwise a generated image follows.
                if (rr != null && rr.Length > 0 && null != rr[0] && DBNull.Value != rr[0] && org.IsUserImagesUsed(_Ctx.FirmCode))
                {
                    row.IMGDATA = rr[0] as byte[];
                }
            }

            if (row.IsIMGDATANull())
            {
                if (signer.SignState != DocSignState.Stamp)
                {
                    if (row.IsIMGDATANull())
                    {
                        // A non-stamp signer with no stored image gets a generated image keyed by
                        // name and state; a stamp gets one built from name and EDRPOU.
                        string imgKey = $"ЕП {signer.Name}";
                        row.IMGDATA = DocSignHelper.GetImgFileBuffer(imgKey, signer.SignState, 96, true);
                    }
                }
                else
                    row.IMGDATA = DocSignHelper.GetStampImageData(signer.Name, signer.EDRPOU);
            }


            row.SIGNERPOSNAME = signer.Title;
            row.SIGNERNAME = signer.Name;
            // Adding the row here makes it part of the table's pending changes and visible to
            // later Select calls.
            imgTable.AddRDIMAGERow(row);
            return row;
        }

        /// <summary>
        /// Builds the signer summary text with one line per distinct certificate serial; signers
        /// with an empty SN are always listed. The time comes from the blob timestamp with the same
        /// index, otherwise from the journal date of the operation matching the signer's send
        /// status; with neither, the line has no time.
        /// </summary>
        private void FillSigners(OpInfo opInfo)
        {
            List<System.DateTime> ts = (opInfo.TimeStamps == null) ? new List<System.DateTime>() : new List<System.DateTime>(opInfo.TimeStamps);
            StringBuilder sb = new StringBuilder("Підписи документа:");
            sb.AppendLine();

            DocSendStt stt = ObjHelper.GetReps.GetDocSTT(_CardCode);
            Dictionary<int, string> timelist = new Dictionary<int, string>();
            foreach (ZvitData.DocJournalDS.CARDJOURNALOPERRow row in ZvitInterface.ObjHelper.GetReps.GetCardJournalWithoutDataLite(_CardCode))
            {
                if (!row.IsOPERTYPENull() && !row.IsOPERDATENull())
                {
                    // A later journal row with the same operation type overwrites an earlier one,
                    // so the last date for each type is kept.
                    timelist[(int)row.OPERTYPE] = row.OPERDATE.ToString("dd.MM.yyyy HH:mm:ss");
                }
            }

            List<string> serialList = new List<string>();
            for (int i = 0; i < opInfo.Signers.Count; i++)
            {
                OpSigner signer = opInfo.Signers[i];
                if (string.IsNullOrEmpty(signer.SN) || !serialList.Contains(signer.SN))
                {
                    serialList.Add(signer.SN);
                    DocSendStt sigAcceptStt = RTFDoc.RDUtils.GetSendSttForSignState(signer.SignState);
                    // The index i counts every signer, skipped duplicates included, so timestamps
                    // stay aligned with signer positions. A MinValue timestamp counts as missing.
                    if (ts.Count > i && ts[i] > System.DateTime.MinValue)
                    {
                        sb.AppendFormat("{0}; {1}; {2}; {3}; SN: {4}; Тип сертифікату: {5}; Тип підпису: {6}; Тип носія особистого ключа: {7}; Time: {8}",
                                    signer.DRFO, signer.Name, signer.Title, signer.Issuer, signer.SN, signer.IsQualified, signer.IsKeyInDevice, signer.DongleType, ts[i]);
                    }
                    else
                    {
                        string sent;
                        // The send status for the sign state is used as the journal operation type
                        // key, so a date is printed only when that type was logged for the card.
                        timelist.TryGetValue((int)sigAcceptStt, out sent);
                        if (string.IsNullOrEmpty(sent))
                        {
                            sb.AppendFormat("{0}; {1}; {2}; {3}; SN: {4}; Тип сертифікату: {5}; Тип підпису: {6}; Тип носія особистого ключа: {7}",
                                        signer.DRFO, signer.Name, signer.Title, signer.Issuer, signer.SN, signer.IsQualified, signer.IsKeyInDevice, signer.DongleType);
                        }
                        else
                        {
                            sb.AppendFormat("{0}; {1}; {2}; {3}; SN: {4}; Тип сертифікату: {5}; Тип підпису: {6}; Тип носія особистого ключа: {7}; Time: {8}",
                                        signer.DRFO, signer.Name, signer.Title, signer.Issuer, signer.SN, signer.IsQualified, signer.IsKeyInDevice, signer.DongleType, sent);
                        }
                    }
                    sb.AppendLine();
                }

            }
            _SignersInfo = sb.ToString();

            // Without document data, the plain text is kept.
            if (null == _DocData)
                return;

            VisualDocument doc = _DocData.GetDocumentInstance();
            bool oldAllowScript = doc.Script.isScriptAllow;
            try
            {
                // Scripts are off while SIGNERINFO is set and are switched on only for
                // OpenDocument, which may rewrite the value before it is read back. The finally
                // block restores the original flag even if a step throws.
                doc.Script.isScriptAllow = false;

                PropertyInfo prop = doc.GetPropertyInfoByName("SIGNERINFO");
                if (null != prop)
                {
                    doc.SetValue(prop, _SignersInfo);
                    doc.Script.isScriptAllow = true;
                    doc.Script.OpenDocument();
                    _SignersInfo = doc.GetStringValue(prop);
                }
            }
            finally
            {
                doc.Script.isScriptAllow = oldAllowScript;
            }
        }

        /// <summary>
        /// Classifies a certificate. No DRFO, or EDRPOU equal to DRFO with at most eight
        /// characters, gives Stamp. Otherwise a DRFO equal to the director INN gives DirectorSign,
        /// one equal to the accountant INN gives BuhSign, and anything else gives Executor. Every
        /// branch assigns a state, so the result is never negative. Example: DRFO and EDRPOU both
        /// 12345678 give Stamp.
        /// </summary>
        public static DocSignState DetermineSignState(UAExtCertInfo certInfo, string orgDirInn, string orgBuhInn)
        {
            DocSignState res = (DocSignState)(-1);
            if (string.IsNullOrEmpty(certInfo.DRFO))
                res = DocSignState.Stamp;
            else if (certInfo.EDRPOU == certInfo.DRFO)
            {
                if (!string.IsNullOrEmpty(certInfo.EDRPOU) && certInfo.EDRPOU.Length <= 8)
                {
                    res = DocSignState.Stamp;
                }
                else if (!string.IsNullOrEmpty(orgDirInn) && certInfo.DRFO == orgDirInn)
                {
                    res = DocSignState.DirectorSign;
                }
                else if (!string.IsNullOrEmpty(orgBuhInn) && certInfo.DRFO == orgBuhInn)
                {
                    res = DocSignState.BuhSign;
                }
                else
                {
                    res = DocSignState.Executor;
                }
            }
            else if (!string.IsNullOrEmpty(orgDirInn) && certInfo.DRFO == orgDirInn)
            {
                res = DocSignState.DirectorSign;
            }
            else if (!string.IsNullOrEmpty(orgBuhInn) && certInfo.DRFO == orgBuhInn)
            {
                res = DocSignState.BuhSign;
            }
            else
            {
                res = DocSignState.Executor;
            }
            return res;
        }

        /// <summary>
        /// Maps the collected images to report items in the same order. IsOutgoing is true only for
        /// the Outgoing route, and Side is -1 for live rows without SIDE.
        /// </summary>
        public List<ReportSignerItem> PrepareForDisplay()
        {
            List<ReportSignerItem> res = new List<ReportSignerItem>();

            foreach (SignImageInfo imgInfo in _UnboundImages)
            {
                res.Add(new ReportSignerItem
                {
                    ImageData = imgInfo.Data,
                    IsStamp = imgInfo.SignState == DocSignState.Stamp,
                    SignerName = imgInfo.Name,
                    PosName = imgInfo.PosName,
                    IsOutgoing = imgInfo.Route == RTFDocRoute.Outgoing,
                    Side = imgInfo.Side
                });
            }
            return res;
        }

        /// <summary>
        /// Grouping key for signers. Equality and hash use SignState plus DRFO, or EDRPOU when DRFO
        /// is empty, so signers with the same DRFO but different EDRPOU fall into one group. Count
        /// is filled after grouping and takes no part in equality.
        /// </summary>
        private class ImgGroupCount : IComparable<ImgGroupCount>, IEquatable<ImgGroupCount>
        {
            public DocSignState SignState { get; }
            public string EDRPOU { get; }
            public string DRFO { get; }
            public int Count { get; set; }

            public ImgGroupCount(DocSignState signState, string edrpou, string drfo)
            {
                SignState = signState;
                DRFO = drfo;
                EDRPOU = edrpou;
            }

            public int CompareTo(ImgGroupCount other)
            {
                int res = SignState.CompareTo(other.SignState);
                if (res == 0)
                {
                    res = (string.IsNullOrEmpty(DRFO) ? EDRPOU : DRFO).CompareTo(string.IsNullOrEmpty(other.DRFO) ? other.EDRPOU : other.DRFO);
                }
                return res;
            }

            /// <summary>
            /// Compares a key to a signer by the same rule, treating a missing code as an empty
            /// string; PlaceImagesForMultisidedDocument uses it to find a signer's group.
            /// </summary>
            public int CompareTo(OpSigner other)
            {
                int res = SignState.CompareTo(other.SignState);
                if (res == 0)
                {
                    res = ((string.IsNullOrEmpty(DRFO) ? EDRPOU : DRFO) ?? string.Empty).CompareTo((string.IsNullOrEmpty(other.DRFO) ? other.EDRPOU : other.DRFO) ?? string.Empty);
                }
                return res;
            }

            public bool Equals(ImgGroupCount other)
            {
                if (other == null)
                    return false;
                return CompareTo(other) == 0;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as ImgGroupCount);
            }

            /// <summary>
            /// Consistent with Equals: equal keys share the same code and state, and so the same
            /// hash.
            /// </summary>
            public override int GetHashCode()
            {
                return ((string.IsNullOrEmpty(DRFO) ? EDRPOU : DRFO) ?? string.Empty).GetHashCode() + SignState.GetHashCode();
            }
        }
    }
}
