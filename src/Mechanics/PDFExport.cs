/*
 * Turns stored documents into PDF files and either records them in an export result that the
 * repository saves, or returns them as ready-made byte arrays. On the instance path, the
 * constructor ties a PdfDocExportResult to the context, and the public ExportSingleDocument or
 * ExportPlannedDocuments reads minimal document rows and widens them to packet members. Each row
 * then goes to the private ExportSingleDocument, which prints non-RTF documents through
 * PrintingBase or renders RTF documents with the static ExportToPdf. The result is saved and the
 * context's export status updated. The static part renders RTF templates under a shared lock,
 * draws signature images, signer text and QR pages onto PDFs, converts appendix files to PDF,
 * merges PDFs and trims them to three pages.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using System.Data;
using DMF.DocEngine;
using DMF.Document;
using DMF.Report;
using ZvitInterface;
using MessageParsingData = ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.Doc;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using DevExpress.XtraRichEdit;
using DevExpress.XtraPrinting;
using DevExpress.Spreadsheet;
using DevExpress.Pdf;

namespace ZvitShared.Mechanics
{
 /// <summary>
 /// One instance keeps a single export result, and every row exported through it is appended there.
 /// The result is never cleared, so items from earlier calls are still present when a later call
 /// saves it.
 /// </summary>
 public class PDFExport
 {
  /// simple obj for tranfer pdf file parametrs
  public class TransferPDFFile
  {
   /// <summary>
   /// Starts as the appendix's raw bytes and is replaced by the converted and stamped PDF, or by
   /// the rendered main document for body entries.
   /// </summary>
   public byte[] Data; /* pdf data */
   public string FileName;
   /// <summary>
   /// True when signer text, a signature image or QR images could be built for the document.
   /// </summary>
   public bool IsSigned;
   public SDoc sDocType;
   /// <summary>
   /// Seeded from the appendix's IsPDF flag; every entry with IsBody set later has its data and
   /// name overwritten with the rendered main document.
   /// </summary>
   public bool IsBody;
  }

  #region Private Members

  /// <summary>
  /// New items are detected by comparing Count before and after a print call, and the most recent
  /// item is always the last index.
  /// </summary>
  private PdfDocExportResult _ExportResult;

  /// <summary>
  /// Loaded only for InvoiceForm exports. When null or empty, file names get both partner ids and
  /// the seller INN; otherwise element 0 alone decides which of them are added.
  /// </summary>
  private PdfExportParams[] _ExportParams;

  /// <summary>
  /// Supplies firm codes and the user id, carries the shared PdfExportState, and shows or hides the
  /// export status.
  /// </summary>
  private Ctx _Ctx;

  #endregion

  #region Public Properties

  /// <summary>
  /// When true, the public single-document export shows the status, saves the accumulated result
  /// and reports errors; when false, items only accumulate in ExportResult for the caller.
  /// </summary>
  public bool SaveDocument { get; set; }


  public bool ForPrint { get; set; }

  #endregion

  #region Construct

  /// <summary>
  /// Starts with saving on, and binds the result to the firm's EDRPOU, firm code, export part and
  /// user from the context.
  /// </summary>
  public PDFExport(PdfExportPart part, Ctx lx)
   : base()
  {
   SaveDocument = true;
   ForPrint = false;
   _ExportResult = new PdfDocExportResult(lx.FirmEDRPOU, lx.FirmCode, part, lx.IdUser);
   _Ctx = lx;
   // Any other part leaves _ExportParams null, so file names then include every id part.
   if (part == PdfExportPart.InvoiceForm)
    _ExportParams = ObjHelper.GetReps.GetPdfExportParams(lx.FirmCode,
     new List<PdfExportPart> {PdfExportPart.InvoiceForm});
  }

  #endregion

  #region Public Properties

  public PdfDocExportResult ExportResult
  {
   get { return _ExportResult; }
  }

  /// <summary>
  /// Lets a caller replace the parameters after construction; they are copied into the result just
  /// before it is saved.
  /// </summary>
  public PdfExportParams[] Params
  {
   get { return _ExportParams; }
   set { _ExportParams = value; }
  }

  #endregion

  #region Export into PDF

  /// <summary>
  /// DocSendStt.ALL makes each row's own SENDSTT column decide the status text.
  /// </summary>
  public bool ExportSingleDocument(long cardCode, bool printSignsForNonImageFieldsDocs = false)
  {
   return ExportSingleDocument(cardCode, DocSendStt.ALL, printSignsForNonImageFieldsDocs);
  }

  /// <summary>
  /// Exports the card together with its packet partners. Returns true when the result holds at
  /// least one item, including items from earlier calls on this instance.
  /// </summary>
  public bool ExportSingleDocument(long cardCode, DocSendStt sendStt, bool printSignsForNonImageFieldsDocs = false)
  {
   // An Errors state is never overwritten here, so one failure stays visible across later exports
   // in the same context.
   if (SaveDocument && _Ctx.PdfExportState != PdfExportStatus.Errors)
    _Ctx.PdfExportState = PdfExportStatus.Exporting;

   var repsInstance = ObjHelper.GetReps;

   // The requested card comes first; members of the same packet form are added after it.
   var cardcodeForPacket = new List<long>{ cardCode };

   var digits = repsInstance.GetCardcodesPacketFormWithoutCurrent(cardCode);
   if (digits != null && digits.Count > 0)
    cardcodeForPacket.AddRange(digits);

   // One row comes back per exportable card. If there are none, the method returns false before
   // any status message is shown.
   var minDocInfo = repsInstance.GetExportDocRstMin(cardcodeForPacket, _ExportResult.OrgCode);
   if (minDocInfo == null || minDocInfo.Rows.Count == 0)
    return false;
   // A lone row that is a supplement, or that has a contribution form code, gets its related
   // documents through the other packet lookup; the rows are then queried again for the widened
   // card list.
   if (minDocInfo.Rows.Count == 1)
   {
    var formcode = Convert.ToInt64(minDocInfo.Rows[0]["FCODE"]);
    var exportPart = (PdfExportPart) Convert.ToInt16(minDocInfo.Rows[0]["DOCPART"]);
    if (formcode > 0 &&
        (exportPart == PdfExportPart.Supplement || ContibutionFunc.IsContributionForm(formcode)))
    {
     digits = repsInstance.GetUnusualPacketDocsWithoutCurrent(cardCode);
     if (digits != null && digits.Count > 0)
     {
      cardcodeForPacket.AddRange(digits);
      minDocInfo = repsInstance.GetExportDocRstMin(cardcodeForPacket, _ExportResult.OrgCode);
     }
    }
   }

   if (SaveDocument)
    _Ctx.ShowExportStatus("Триває експорт в PDF");
   // Rows are exported in table order. That order matters because an appendix can upgrade only the
   // item directly before it to InvoiceWithAppendix.
   foreach (DataRow dr in minDocInfo.Rows)
   {
    var ccode = Convert.ToInt64(dr["CARDCODE"]);
    ExportSingleDocument(dr, ccode, sendStt, printSignsForNonImageFieldsDocs);
   }

   if (SaveDocument)
   {
    // If nothing was produced, the status is hidden and nothing is saved.
    if (_ExportResult.Count == 0)
    {
     _Ctx.HideExportStatus();
     return false;
    }
    _ExportResult.Params = _ExportParams;
    var errMessID = 0;
    // When saving fails, the returned id is cast to PdfExportErrorKind for the message and the
    // shared state becomes Errors; the status is hidden either way.
    if (!ObjHelper.GetReps.SaveExportedDocument(_ExportResult, out errMessID))
    {
     _Ctx.PdfExportState = PdfExportStatus.Errors;
     _Ctx.ShowPDFExportStatusMessage((PdfExportErrorKind) errMessID);
    }

    _Ctx.HideExportStatus();
   }

   return _ExportResult.Count > 0;
  }

  /// <summary>
  /// Exports every document the repository lists for the organisation (a null card list), always
  /// saving and always showing the status. Exceptions are logged and turn the state to Errors
  /// without saving, and finally always hides the status.
  /// </summary>
  public void ExportPlannedDocuments()
  {
   var dt = ObjHelper.GetReps.GetExportDocRstMin(null, _ExportResult.OrgCode);
   if (dt == null || dt.Rows.Count == 0)
    return;
   if (_Ctx.PdfExportState != PdfExportStatus.Errors)
    _Ctx.PdfExportState = PdfExportStatus.Exporting;
   _Ctx.ShowExportStatus("Триває експорт в PDF");
   var repsInstance = ObjHelper.GetReps;
   try
   {
    long ccode, formcode;
    List<long> listDigits;
    DataTable dtPacket;
    PdfExportPart rowPart;
    foreach (DataRow dr in dt.Rows)
    {
     ccode = Convert.ToInt64(dr["CARDCODE"]);
     formcode = Convert.ToInt64(dr["FCODE"]);
     rowPart = (PdfExportPart) Convert.ToInt16(dr["DOCPART"]);

     // EU invoices are exported here only when auto export is allowed for their form code.
     if (rowPart == PdfExportPart.EUInvoice && !repsInstance.GetAllowAutoExport(formcode, _ExportResult.OrgCode))
      continue;

     // Packet members are exported before the row itself only when the row is not a packet member,
     // has a positive non-invoice form code, and no other row in this table names it as IDPARENT.
     if (Convert.ToInt16(dr["PACKETTYPE"]) != (Int16) PacketFormType.Packet &&  /* not in doc pack*/
         formcode > 0 && !NaklFunction.IsNaklForm(formcode) && /* not form doc pack */
         dt.Select(string.Format("IDPARENT = {0}", ccode)).Length == 0) /* first doc in pack (can't export in pack only) */
     {
      // Contribution forms and supplements use the same alternative lookup as the single-document
      // path.
      if (ContibutionFunc.IsContributionForm(formcode) || rowPart == PdfExportPart.Supplement)
       listDigits = repsInstance.GetUnusualPacketDocsWithoutCurrent(ccode);
      else /* EU Invoice or invoice, other forms etc. with pack - export one page of pack */
       listDigits = repsInstance.GetCardcodesPacketFormWithoutCurrent(ccode);

      // The table is assigned inside the condition, so an empty list or a null table skips the
      // packet part.
      if (listDigits != null && listDigits.Count > 0 &&
          (dtPacket = repsInstance.GetExportDocRstMin(listDigits, _ExportResult.OrgCode)) != null)
      {
       foreach (DataRow pdr in dtPacket.Rows)
       {
        var pccode = Convert.ToInt64(pdr["CARDCODE"]);
        // Packet members are printed without signs for non-image-field documents, while the main
        // row below is printed with them.
        ExportSingleDocument(pdr, pccode, DocSendStt.ALL);
       }
      } /* Pack */
     }

     // Runs for every row not skipped above, after any packet members, so they come before it in
     // the result.
     ExportSingleDocument(dr, ccode, DocSendStt.ALL, true);
    }
    // This return is inside try, so finally still hides the status.
    if (_ExportResult.Count == 0)
     return;
    _ExportResult.Params = _ExportParams;

    var errMessID = 0;
    if (!ObjHelper.GetReps.SaveExportedDocument(_ExportResult, out errMessID))
    {
     _Ctx.PdfExportState = PdfExportStatus.Errors;
     _Ctx.ShowPDFExportStatusMessage((PdfExportErrorKind) errMessID);
    }
   }
   catch (Exception ex)
   {
    DMF.Config.Logger.LogException("PDFExport.ExportSingleDocument", ex);
    _Ctx.PdfExportState = PdfExportStatus.Errors;
   }
   finally
   {
    _Ctx.HideExportStatus();
   }
  }

  /// <summary>
  /// Builds the base file name from the row, then takes one of two paths. Non-RTF documents are
  /// printed by PrintingBase, which appends to the result, and the new item is decorated. RTF
  /// documents get an item built here with rendered PDF bytes and, depending on a firm setting,
  /// portable XML.
  /// </summary>
  private void ExportSingleDocument(DataRow dr, long cardCode, DocSendStt sendStt,
   bool printSignsForNonImageFieldsDocs = false)
  {
   var partnerEdrpou = dr["PEDRPOU"].ToString();
   var partnerInn = dr["PIPN"].ToString();
   var charCode = dr["CHARCODE"].ToString();
   var formName = dr["FNAME"].ToString();
   var docName = dr["SDOCNAME"].ToString();
   var sellerInn = dr["SELLERINN"].ToString();
   var flags = 0;
   var zvitType = string.Empty;
   var exportPart = (PdfExportPart) Convert.ToInt16(dr["DOCPART"]);
   Convert.ToInt16(dr["PERTYPE"]);
   var perDate = Convert.ToDateTime(dr["PERDATE"]);
   // The period date is normalised to the first of its month, so day 17 becomes day 1 of the same
   // month.
   if (perDate.Day > 1)
    perDate = new DateTime(perDate.Year, perDate.Month, 1);
   var packetType = (PacketFormType) Convert.ToInt16(dr["PACKETTYPE"]);
   var isRTF = Convert.ToInt16(dr["RTF"]) == 1;
   // A null PDFEXPPRM counts as 0; the value is read as a PdfExportState and decides below whether
   // a second copy is printed.
   var cntSignsAndStamps = dr.IsNull("PDFEXPPRM") ? 0 : Convert.ToInt16(dr["PDFEXPPRM"]);
   var pdfState = (PdfExportState) cntSignsAndStamps;
   var route = (RTFDocRoute) Convert.ToInt16(dr["ROUTE"]);

   // Form names longer than 80 characters are cut to their first 80.
   if (formName.Length > 80)
    formName = formName.Remove(80);
   var rcvType = MailAddrType.None;
   if (!dr.IsNull("LASTRCVTYPE"))
    rcvType = (MailAddrType) Convert.ToInt16(dr["LASTRCVTYPE"]);

   var partnerSendStt = dr.IsNull("SEND_PARTNER") ? 0 : Convert.ToInt16(dr["SEND_PARTNER"]);
   var dpaSendStt = dr.IsNull("SEND_DPA") ? 0 : Convert.ToInt16(dr["SEND_DPA"]);
   // With ALL, the row's SENDSTT is used (null counts as 0); any other value passed in overrides
   // the row.
   var localSttType = sendStt == DocSendStt.ALL ? (dr.IsNull("SENDSTT") ? 0 : Convert.ToInt16(dr["SENDSTT"])) : (int) sendStt;

   if (!dr.IsNull("FLAGS"))
    flags = Convert.ToInt32(dr["FLAGS"]);

   var fileName = new StringBuilder();

   // Each id part is followed by "_", and empty ids are left out.
   if (_ExportParams == null || _ExportParams.Length == 0 || _ExportParams[0].AddPartnerId)
   {
    if (!string.IsNullOrEmpty(partnerEdrpou))
    {
     fileName.Append(partnerEdrpou);
     fileName.Append('_');
    }

    if (!string.IsNullOrEmpty(partnerInn))
    {
     fileName.Append(partnerInn);
     fileName.Append('_');
    }
   }

   if (_ExportParams == null || _ExportParams.Length == 0 || _ExportParams[0].AddSellerINN)
    if (!string.IsNullOrEmpty(sellerInn))
    {
     fileName.Append(sellerInn);
     fileName.Append('_');
    }

   // For example, with partner EDRPOU E, no INN, char code C, form name F and an ordinary report,
   // the name becomes "E_C F", then the report type Z wrapped in spaces, then the "dd.MM.yyyy
   // HH:mm" timestamp.
   fileName.Append(charCode);
   fileName.Append(" ");
   fileName.Append(formName);
   // Branch order decides the suffix. Work documents get "_". Non-RTF, non-invoice documents with
   // neither flag get RepTypeZ. Otherwise NewNullRpt wins over Correct when both are set, and
   // anything left over gets "_" if the name is not empty.
   if (exportPart == PdfExportPart.WorkDocument)
    fileName.Append("_");
   else if (!isRTF && !NaklFunction.IsNaklForm(charCode) && (flags & ((int) (DocFlags.NewNullRpt | DocFlags.Correct))) == 0)
   {
    fileName.AppendFormat(" {0} ", DocRst.RepTypeZ);

    zvitType = DocRst.RepTypeZ;
   }
   else if ((flags & ((int) DocFlags.NewNullRpt)) != 0)
   {
    fileName.AppendFormat(" {0} ", DocRst.RepTypeNewZ);
    zvitType = DocRst.RepTypeNewZ;
   }
   else if ((flags & ((int) DocFlags.Correct)) != 0)
   {
    fileName.AppendFormat(" {0} ", DocRst.RepTypeCorrect);
    zvitType = DocRst.RepTypeCorrect;
   }
   else if (fileName.Length > 0)
    fileName.Append("_");

   // The timestamp has minute precision, so two exports of the same document within one minute get
   // the same base name.
   fileName.Append(DateTime.Now.ToString("dd.MM.yyyy HH:mm"));

   var repsInstance = ObjHelper.GetReps;

   if (!isRTF)
   {
    using (var pr = new PrintingBase(_Ctx))
    {
     ZDocumentImplData docData = null;
     try
     {
      // The document is opened here and always closed and disposed in finally, even when printing
      // throws.
      docData = repsInstance.OpenDocument(cardCode, true);
      PdfKvtPrintType kvtPrintType;

      // Invoices outside packets print the receipt for the tax office or for the partner,
      // depending on the last receive type; other forms outside packets print none. Inside
      // packets, supplements get None and all other members NotPrint.
      if (packetType != PacketFormType.Packet)
      {
       if (NaklFunction.IsNaklForm(charCode))
        kvtPrintType = rcvType == MailAddrType.Gov ? PdfKvtPrintType.Gov : PdfKvtPrintType.Partner;
       else
        kvtPrintType = PdfKvtPrintType.None;
      }
      else
      {
       if (exportPart == PdfExportPart.Supplement)
        kvtPrintType = PdfKvtPrintType.None;
       else
        kvtPrintType = PdfKvtPrintType.NotPrint;
      }
      // The export folder comes from the organisation's PDFEXPPATH field, and an empty string is
      // used when that field has no value.
      pr.ExportPath = ObjHelper.GetOrg.GetOrgFieldsByCode(_Ctx.FirmCode, new string[] {"PDFEXPPATH"})
       .FirstOrDefault()?.ToString() ?? string.Empty;
      var countBefore = _ExportResult.Count;
      pr.PrintDocumentsToPdf(new List<ZDocumentImplData> {docData}, SubSystems.RD, default, _ExportResult, kvtPrintType);

      // The print call adds an item only on success, so a grown count means the last item is this
      // document's.
      if (_ExportResult.Count > countBefore)
      {
       var resIndex = _ExportResult.Count;

       var resultItem = _ExportResult[resIndex - 1];
       resultItem.BaseFilename = fileName.ToString();
       resultItem.DocTypeName = docName;
       resultItem.ZvitType = zvitType;

       // An EU invoice takes the result's own part when the result has one; every other document
       // keeps its row part.
       if (exportPart == PdfExportPart.EUInvoice && _ExportResult.Part != PdfExportPart.None)
        resultItem.Part = _ExportResult.Part;
       else
        resultItem.Part = exportPart;

       if (packetType == PacketFormType.Packet)
       {
        // A supplement becomes an Appendix, and if the item just before it is an Invoice with the
        // same card code, that invoice is upgraded to InvoiceWithAppendix.
        if (exportPart == PdfExportPart.Supplement)
        {
         resultItem.Kind = PdfExpItemKind.Appendix;

         if (_ExportResult.Count > 1)
         {
          if (_ExportResult[resIndex - 2].CardCode == resultItem.CardCode &&
              _ExportResult[resIndex - 2].Kind == PdfExpItemKind.Invoice)
           _ExportResult[resIndex - 2].Kind = PdfExpItemKind.InvoiceWithAppendix;
         }
        }
        else
         resultItem.Kind = PdfExpItemKind.Document;
       }

       resultItem.PartnerEdrpou = partnerEdrpou;
       resultItem.PartnerIPN = partnerInn;
       resultItem.PerDate = perDate;
       resultItem.Flags = (DocFlags) flags;
       resultItem.RcvType = rcvType;
       resultItem.Route = route;

       // Declared outside the loop, so if the second pass matches no status case it keeps the
       // first pass's text.
       string partnerStatusInfo = null;

       // Two passes when the row was queued as ExportMultyCopy, otherwise one.
       var maxPdfCounter = pdfState == PdfExportState.ExportMultyCopy && 2 > 1 ? 2 : 1;

       for (var idx = 0; idx < maxPdfCounter; idx++)
       {
        // On the second pass the receive type is flipped between the tax office and the partner,
        // the receipt type follows it unless it is NotPrint, and the document is printed again.
        // The new item copies the first item's fields through UpdateBy and gets the flipped
        // receive type.
        if (idx == 1)
        {
         rcvType = rcvType == MailAddrType.Gov ? MailAddrType.Partner : MailAddrType.Gov;

         if (kvtPrintType != PdfKvtPrintType.NotPrint)
          kvtPrintType = rcvType == MailAddrType.Gov ? PdfKvtPrintType.Gov : PdfKvtPrintType.Partner;

         pr.PrintDocumentsToPdf(new List<ZDocumentImplData> {docData}, SubSystems.RD, default, _ExportResult, kvtPrintType);
         var tmpResultItem = _ExportResult[_ExportResult.Count - 1];
         tmpResultItem.UpdateBy(resultItem);
         tmpResultItem.RcvType = rcvType;
         resultItem = tmpResultItem;
        }
        /* Условие для PdfExportState.ExportWithKvt  и PdfExportState.ExportMultyCopy с получателем государственный  */
        if (rcvType == MailAddrType.Gov)
        {
         if (dpaSendStt == (Int16) SenderOperType.Status_Reject_FileCheck)
          partnerStatusInfo = NaklResource.Nav12;
         else if (dpaSendStt == (Int16) SenderOperType.Status_Reject_Decrypt)
          partnerStatusInfo = NaklResource.Nav13;
         else
         {
          switch ((SenderOperType) localSttType)
          {
           case SenderOperType.Status_Accepted:
            partnerStatusInfo = DocEditAction.DocTitleAccepted;
            break;
           case SenderOperType.Status_Rejected:
            partnerStatusInfo = DocEditAction.DocTitleRejected;
            break;
           case SenderOperType.Status_Received:
            partnerStatusInfo = DocEditAction.DocTitleReceived;
            break;
          }
         }
        }
        else
        {
         // For partners, the partner's accept or reject status takes priority, then a local
         // received status.
         if (partnerSendStt == (Int16) SenderOperType.Status_Consignee_Accepted)
          partnerStatusInfo = RTFDocRes.RstNavAccPartn;
         else if (partnerSendStt == (Int16) SenderOperType.Status_Consignee_Rejected)
          partnerStatusInfo = RTFDocRes.RstNavRetPartn;
         else
         {
          if (localSttType == (Int16) SenderOperType.Status_Received)
           partnerStatusInfo = DocEditAction.DocTitleReceived;
         }
        }
        resultItem.DocStatus = partnerStatusInfo;
       } /* цикл for ... 2 */
      } /* _ExportResult.Count > 0 */
     }
     finally
     {
      // Closes by card code before disposing, releasing the repository's hold on the opened
      // document.
      if (docData != null)
      {
       repsInstance.CloseDocument(docData.FCardCode);
       docData.Dispose();
       docData = null;
      }
     }
    }
   }
   else
   {
    // RTF documents do not go through PrintingBase: the item is built directly, always marked as
    // sent to a partner and flagged as an RTF document.
    var exportItem = new PdfDocExportItem(cardCode, null);
    exportItem.BaseFilename = fileName.ToString();
    exportItem.DocTypeName = docName;
    exportItem.Part = exportPart;
    exportItem.PartnerEdrpou = partnerEdrpou;
    exportItem.PartnerIPN = partnerInn;
    exportItem.PerDate = perDate;
    exportItem.Flags = (DocFlags) flags;
    exportItem.RcvType = MailAddrType.Partner;
    exportItem.Route = route;
    exportItem.IsRTFDoc = true;
    // The setting decides the content: above 1 attaches portable XML, and anything other than 2
    // renders PDF bytes. So 2 gives XML only, 3 or more gives both, and 1 or less gives the PDF
    // only.
    var isEnabled = ObjHelper.GetReps.GetAutoExportPdfValue(_Ctx.FirmCode);
    if (isEnabled > 1)
    {
     var formCode = (int) DMF.Config.DMFEnvironment.GetObject<IReps>().GetFormCodeByCardCode(cardCode);

     var priDocInfo = new PrimaryDocInfoMin();
     // A form code of 0 is treated as ETN; PN forms and D2 forms map to their kinds, and all other
     // form codes get None.
     if (formCode == 0)
      priDocInfo.ExpKind = PrimaryDocKind.ETN;
     else if (NaklFunction.IsPNForm(formCode))
      priDocInfo.ExpKind = PrimaryDocKind.PN;
     else if (NaklFunction.IsD2Form(formCode))
      priDocInfo.ExpKind = PrimaryDocKind.TTN;
     else
      priDocInfo.ExpKind = PrimaryDocKind.None;
     priDocInfo.FormCode = formCode;
     priDocInfo.CardCode = cardCode;
     exportItem.XmlData = ObjHelper.Progress.ReadTempFileStream(ObjHelper.GetReps.ExportPortableXML(new List<PrimaryDocInfoMin> {priDocInfo}, _Ctx.FirmCode, _Ctx.IdUser));
    }
    if (isEnabled != 2)
    {
     // Opened read-only here and disposed by using, without the CloseDocument call used on the
     // non-RTF path.
     using (var docData = ObjHelper.GetReps.OpenDocument(cardCode, false))
      exportItem.FileData = ExportToPdf(_Ctx, docData, printSignsForNonImageFieldsDocs);
    }
    // Only rejected-by-partner, received and accepted-by-partner produce a status; other values
    // leave DocStatus unset.
    switch ((DocSendStt) localSttType)
    {
     case DocSendStt.RejectedPartner:
      exportItem.DocStatus = RTFDocRes.RstNavRetPartn;
      break;
     case DocSendStt.Received:
      exportItem.DocStatus = DocEditAction.DocTitleReceived;
      break;
     case DocSendStt.AcceptedPartner:
      exportItem.DocStatus = RTFDocRes.RstNavAccPartn;
      break;
    }

    // The item is added even when the settings left FileData or XmlData unset.
    _ExportResult.Add(exportItem);
   }
  }
  #endregion

  #region static part

  /// <summary>
  /// Поточний док до pdf
  /// </summary>
  public static byte[] ExportToPdf(Ctx ctx, ZDocumentImplData docImplData, bool isPrintSignsForNonImageFieldsDocs = false)
  {
   return ExportToPdf(ctx, docImplData, null, out var _, isPrintSignsForNonImageFieldsDocs);
  }
  /// <summary>
  /// Поточний док до pdf (для міста з налаштуванням штрих-кодів...)
  /// </summary>
  public static byte[] ExportToPdf(Ctx ctx, ZDocumentImplData docImplData, Dictionary<string, string> cfg, out string edrpouKontr, bool isPrintSignsForNonImageFieldsDocs = false)
  {
   return ExportToPdf(ctx, docImplData, cfg, out edrpouKontr, isPrintSignsForNonImageFieldsDocs, out PointF p);
  }

  /// <summary>
  /// Shared by all instances. It serialises the whole ExportToPdf sequence and the renderer section
  /// of ExportToPdfWithSignsAndStamps across threads.
  /// </summary>
  private static object _lock = new object();

  /// <summary>
  /// Barcode setup, formatter preparation and rendering all run under the lock, in that order,
  /// because the formatter and renderer read the document after its BARCODE value is set.
  /// </summary>
  public static byte[] ExportToPdf(Ctx ctx, ZDocumentImplData docImplData, Dictionary<string, string> cfg, out string edrpouKontr, bool isPrintSignsForNonImageFieldsDocs, out PointF WinCoCFaximileLocation)
  {
   lock (_lock)
   {
    RTFDocument rtfDoc = docImplData.GetDocumentInstance() as RTFDocument;
    ZRTFTemplateImplData _tmpl = docImplData.FTmpl as ZRTFTemplateImplData;
    SetBarCodeValue(rtfDoc, docImplData.FCardCode, _tmpl.Route, docImplData.InitIdOrg, cfg, out edrpouKontr);
    var formatter = GetFormattedValues(ctx, docImplData, rtfDoc);
    return RenderPDFfile(isPrintSignsForNonImageFieldsDocs, rtfDoc, formatter, out WinCoCFaximileLocation);
   }
  }

  /// <summary>
  /// The renderer steps must run as LoadTemplate, Render, Reflow, Draw; PDFFile and the faximile
  /// position are read only after Draw. Fonts are created only when the renderer has none.
  /// </summary>
  private static byte[] RenderPDFfile(bool isPrintSignsForNonImageFieldsDocs, RTFDocument rtfDoc, FormattedValuesProviderBase formatter, out PointF WinCoCFaximileLocation)
  {
   using (var rd = new Renderer())
   {
    rd.GoalIsPDF = true;
    rd.ForPrint = true;
    rd.ReadOnly = true;
    rd.PrintSignsForNonImageFieldsDocs = isPrintSignsForNonImageFieldsDocs;
    using (var sr = new StringReader(rtfDoc.RTFReport.RTFShema))
     rd.LoadTemplate(formatter, sr, -1);
    if (rd.SkiaSharpFnt == null) rd.SkiaSharpFnt = new SkiaSharpFonts();
    rd.Render();
    rd.Reflow(new ChangedItemList());
    rd.Draw(0, null);
    WinCoCFaximileLocation = rd.WinCoCFaximileLocation;
    return rd.PDFFile;
   }
  }

  /// <summary>
  /// Sign images and stamps follow the context. Signer text goes into the template only when
  /// FillSignerInfo is on and signers are not shown as QR. Template char codes that get QR pages
  /// added afterwards receive no QR list here. FillTempStorage runs last so it sees all these
  /// settings.
  /// </summary>
  private static FormattedValuesProviderBase GetFormattedValues(Ctx ctx, ZDocumentImplData docImplData, RTFDocument rtfDoc)
  {
   var formatter = new ZvitShared.DocumentEngine.FormattedValuesProviderVDoc(true, docImplData, rtfDoc);
   formatter.PrintSignImages = ctx.PrintSignImages;
   formatter.PrintStatusStamps = ctx.PrintStampImages;
   var info = new RtfDocImages(ctx, docImplData.FCardCode, docImplData);
   info.RefreshImages();
   formatter.SignerImages = info.PrepareForDisplay();
   formatter.SignsDescription = ctx.FillSignerInfo && !ctx.ShowSignersInQR ? info.SignersInfo : null;
   // With no template at index 0 the char code is empty, so the QR list is applied.
   var tmpl = docImplData.GetRTFTemplate(0);
   var formcode = tmpl == null ? string.Empty : tmpl.Charcode;
   formatter.SignQRImageList = 
    (!(formcode == "MULTIDOC"  || 
       formcode == "NDT_MLT1"  || 
       formcode == "NP_CRM2"   || 
       formcode == "WinCoC"    || 
       formcode == "2SIDEDOC")) ? info.SignQRImageList : null;
   formatter.FillTempStorage();
   return formatter;
  }
  /// <summary>
  /// Для возможного использования во вброчном процессе
  /// </summary>
  public static byte[] ExportToPdfWithSignsAndStamps(Ctx ctx, ZDocumentImplData docImplData)
  {
   return ExportToPdfWithSignsAndStamps(ctx, docImplData, true);
  }

  /// <summary>
  /// Like ExportToPdf, but status stamps and the QR list are always applied and no barcode
  /// configuration is passed. The formatter is built outside the lock and only rendering is
  /// serialised; no fonts are assigned and no faximile position is returned.
  /// </summary>
  public static byte[] ExportToPdfWithSignsAndStamps(Ctx ctx, ZDocumentImplData docImplData, bool printSignImages, bool printSignsForNonImageFieldsDocs = false)
  {
   string edrpouKontr = "";
   RTFDocument rtfDoc = docImplData.GetDocumentInstance() as RTFDocument;
   ZRTFTemplateImplData _tmpl = docImplData.FTmpl as ZRTFTemplateImplData;

   // With a null configuration this returns at once, so no barcode is set on this path.
   SetBarCodeValue(rtfDoc, docImplData.FCardCode, _tmpl.Route, docImplData.InitIdOrg, null, out edrpouKontr);
   FormattedValuesProviderBase _formatter = new ZvitShared.DocumentEngine.FormattedValuesProviderVDoc(true, docImplData, rtfDoc);
   _formatter.PrintSignImages = printSignImages;
   _formatter.PrintStatusStamps = true;
   var info = new RtfDocImages(ctx, docImplData.FCardCode, docImplData);
   info.RefreshImages();
   _formatter.SignerImages = info.PrepareForDisplay();
   _formatter.SignsDescription = ctx.FillSignerInfo && !ctx.ShowSignersInQR ? info.SignersInfo : null;

   _formatter.SignQRImageList = info.SignQRImageList;
   _formatter.FillTempStorage();

   lock (_lock)
   {
    using (var rd = new DMF.DocEngine.Renderer())
    {
     rd.GoalIsPDF = true;
     rd.ForPrint = true;
     rd.ReadOnly = true;
     rd.PrintSignsForNonImageFieldsDocs = printSignsForNonImageFieldsDocs;
     using (var sr = new StringReader(rtfDoc.RTFReport.RTFShema))
      rd.LoadTemplate(_formatter, sr, -1);
     rd.Render();
     rd.Reflow(new DMF.DocEngine.ChangedItemList());
     rd.Draw(0, null);
     return rd.PDFFile;
    }
   }
  }

  private static void SetBarCodeValue(RTFDocument rtfDoc, long cardCode, RTFDocRoute route, long idorg, Dictionary<string, string> cfg, out string edrpouKontr)
  {
   edrpouKontr = "";
   if (route == RTFDocRoute.Incoming) return;
   if (cfg == null) return;

   bool activated = false;
   bool isEdrpouKons = false;
   string prefix = "";
   string sufix = "";
   DataTable dtMain = new DataTable();
   dtMain.Columns.Add("ISCHECK", typeof(bool));
   dtMain.Columns.Add("CHARCODE", typeof(string));
   dtMain.Columns.Add("NAME", typeof(string));
   try
   {
    foreach (KeyValuePair<string, string> obj in cfg)
    {
     switch (obj.Key)
     {
      case "is-activate":
       activated = bool.Parse(obj.Value);
       break;
      case "is-prefiks":
       // Empty values are ignored, so the defaults (empty prefix or suffix, no EDRPOU) stay.
       if (!(obj.Value != string.Empty)) break;
       prefix = obj.Value;
       break;
      case "is-sufiks":
       if (!(obj.Value != string.Empty)) break;
       sufix = obj.Value;
       break;
      case "is-edrpou":
       if (!(obj.Value != string.Empty)) break;
       isEdrpouKons = bool.Parse(obj.Value);
       break;
      default:
       // For example, the value "A@@B@@true" adds a row with CHARCODE A, NAME B and ISCHECK true;
       // values that do not split into exactly three parts are skipped.
       if (obj.Key.Contains("name"))
       {
        string[] strs = System.Text.RegularExpressions.Regex.Split(obj.Value, "@@");
        if (strs.Length == 3)
        {
         DataRow dr = dtMain.NewRow();
         dr["CHARCODE"] = strs[0];
         dr["NAME"] = strs[1];
         dr["ISCHECK"] = bool.Parse(strs[2]);
         dtMain.Rows.Add(dr);
        }
       }
       break;
     }
    }
    // If activation was never set to true, nothing is changed and the EDRPOU output stays empty.
    if (!activated) return;
    if (isEdrpouKons) edrpouKontr = rtfDoc.GetValue("FIRM_EDRPOU").ToString();
    // Every checked row whose char code matches the report's gets the same prefix + barcode +
    // suffix, so duplicate rows just write the same value again.
    foreach (DataRow dr in dtMain.Rows)
    {
     if (!(dr["CHARCODE"].ToString() == rtfDoc.Report.CharCode && bool.Parse(dr["ISCHECK"].ToString()))) continue;
     string barCode = GetBarCode(cardCode, idorg);
     string result = prefix + barCode + sufix;
     rtfDoc.SetValue("BARCODE", result);
    }
   }
   catch
   {
   }
  }

  /// <summary>
  /// Reads the stored barcode; if it is empty, an export record is inserted first and the barcode
  /// read again.
  /// </summary>
  private static string GetBarCode(long cardCode, long idorg)
  {
   string bc = ObjHelper.GetRTFTmpl.GetBarcodeByCardcode(cardCode);
   if (bc == string.Empty)
   {
    ObjHelper.GetRTFTmpl.InsertDocExpPdf(cardCode, idorg);
    bc = ObjHelper.GetRTFTmpl.GetBarcodeByCardcode(cardCode);
   }
   return bc;
  }
  /// <summary>
  /// Appends every page of each input, in list order, into a new PdfSharp document. Inputs are
  /// opened in Import mode, which PdfSharp requires for copying pages into another document.
  /// </summary>
  public static byte[] MergeFewFiles(List<byte[]> bodies)
  {
   var resDocument = new PdfSharp.Pdf.PdfDocument();
   foreach (byte[] bodyBytes in bodies)
   {
    using (var ms = new MemoryStream(bodyBytes))
    {
     PdfSharp.Pdf.PdfDocument inputDocument = PdfSharp.Pdf.IO.PdfReader.Open(ms, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
     for (var idx = 0; idx < inputDocument.PageCount; idx++)
      resDocument.AddPage(inputDocument.Pages[idx]);
    }
   }

   using (var ms = new MemoryStream())
   {
    resDocument.Save(ms);
    return ms.ToArray();
   }
  }
  /// <summary>
  /// Called after mail processing; only acts when auto export is enabled for the part (invoice
  /// forms or form code 0 map to InvoiceForm, all others to PrimaryDocument). NoData does nothing.
  /// LimitExceeded flags the card and reports missing space. ErrorPath only flags the card. Any
  /// other result flags it and exports at once. Exceptions are logged.
  /// </summary>
  public static void ExportDocumentFromMailFilter(Ctx context, long cardCode, long formCode = 0, bool willBePrintedTwice = false)
  {
   var repsInstance = ObjHelper.GetReps;
   try
   {
    var exportPart = NaklFunction.IsNaklForm(formCode) || formCode == 0
     ? PdfExportPart.InvoiceForm
     : PdfExportPart.PrimaryDocument;

    if (repsInstance.CheckAutoExportPDFEnabled(context.FirmCode, exportPart))
    {
     var checkResult = repsInstance.CanSaveExportedDocuments(context.FirmCode);
     if (checkResult != PdfExportChkResult.NoData && checkResult != PdfExportChkResult.LimitExceeded)
     {
      if (checkResult != PdfExportChkResult.ErrorPath)
      {
       //встановлення флагу "Поставлено в чергу на експорт"
       repsInstance.SetPrmAutoExportPDFFlag(cardCode,
        willBePrintedTwice ? PdfExportState.ExportMultyCopy : PdfExportState.ExportWithKvt);

       try
       {
        // A fresh instance saves immediately, since SaveDocument defaults to true.
        var pdfExport = new PDFExport(exportPart, context);
        pdfExport.ExportSingleDocument(cardCode, true);
       }
       catch
       {
        context.PdfExportState = PdfExportStatus.Errors;
       }
      }
      else //параметра автоматичного експорту не встановлений чи немає прав на запис в папаку експорту
       repsInstance.SetPrmAutoExportPDFFlag(cardCode,
        willBePrintedTwice ? PdfExportState.ExportMultyCopy : PdfExportState.ExportWithKvt);
     }
     else if (checkResult == PdfExportChkResult.LimitExceeded)
     {
      //встановлення флагу "Не вдалось виконати автоматичний експорт за причиною не достатньої вільної пам"яті на диску / досліжено ліміту експортованих файлів"
      repsInstance.SetPrmAutoExportPDFFlag(cardCode, PdfExportState.ExportWithKvt);
      context.ShowPDFExportStatusMessage(PdfExportErrorKind.NoRequiredSpace);
     }
    }
   }
   catch (Exception e)
   {
    DMF.Config.Logger.LogException("PDFExport.ExportDocumentFromMailFilter", e);
   }
  }

  /// <summary>
  /// Возвращает документы со всеми пакетами формы в готовом к передаче формате
  /// </summary>
  public static List<TransferPDFFile> ExportWithAppendixesToPDF(long cardCode, long currentFirm, bool fromBackground, bool exportWithKvt, bool fillSigner, ZDocumentImplData docImplData, Ctx ctx, Dictionary<string, string> cfg)
  {
   return ExportWithAppendixesToPDF(cardCode, currentFirm, fromBackground, exportWithKvt, fillSigner, docImplData, ctx, cfg, ctx.PrintSignImages);
  }

  /// <summary>
  /// Renders the main document, builds signer text, a combined signature image and optional QR
  /// images, and collects non-XML appendices. Appendices are converted to PDF and stamped, and the
  /// main PDF is stamped, given QR pages or extended with receipt sections. Body entries get the
  /// rendered PDF and a cleaned name, and every name gets ".pdf". Returns null when a file cannot
  /// be accessed.
  /// </summary>
  public static List<TransferPDFFile> ExportWithAppendixesToPDF(long cardCode, long currentFirm, bool fromBackground, bool exportWithKvt, bool fillSigner, ZDocumentImplData docImplData, Ctx ctx, Dictionary<string, string> cfg, bool printSignImages)
  {
   string strSignInfo;
   Image imageObject;

   List<Image> lstSigningInfoQR = null;

   var appendIf = DMF.Config.DMFEnvironment.GetObject<IAppendixRD>();

   string edrpouKontr = "";
   byte[] byteTemplate = ExportToPdf(ctx, docImplData, cfg, out edrpouKontr, false, out PointF WinCoCFaximileLocation);

   CreateSignInfo(cardCode, docImplData, out strSignInfo, out imageObject);
   if (ctx.ShowSignersInQR) CreateSignInfo(cardCode, docImplData, ctx, out lstSigningInfoQR);
   // The document counts as unsigned only when no signer text, no signature image and no QR list
   // were produced.
   var isDocumentNotSigned = strSignInfo == null && imageObject == null && lstSigningInfoQR == null;

   List<string> listFilesName = new List<string>();

   List<TransferPDFFile> docPreparedFiles = new List<TransferPDFFile>();

   // Archived documents take their appendices from the archive, others from the appendix service.
   IEnumerable<RtfAppendixe> appendixes = !(docImplData.IsArchivedDoc)
    ? appendIf.GetAppendixesForDoc(cardCode)
    : ObjHelper.Arc.GetAppendixes(cardCode, true);

   var sDocType = ObjHelper.GetRTFs.GetSDocType(cardCode);

   //добавлены приложения к первичному документу
   if (appendixes != null)
   {
    foreach (RtfAppendixe item in appendixes)
    {
     if (Path.GetExtension(item.FileName).ToLower() == ".xml") continue;
     TransferPDFFile file = new TransferPDFFile();
     file.Data = item.Data;
     file.FileName = item.FileName;
     file.IsSigned = !isDocumentNotSigned;
     file.sDocType = sDocType;
     file.IsBody = item.IsPDF;
     docPreparedFiles.Add(file);
    }
   }

   foreach (var file in docPreparedFiles)
   {
    // Unsigned documents convert every entry; signed ones convert only non-body entries, since
    // body entries are replaced by the main PDF later.
    if (isDocumentNotSigned || !file.IsBody)
    {
     try
     {
      file.Data = ConvertToPDF(file);
      // Extensions ConvertToPDF does not handle give empty bytes. The entry then stays in the
      // result with empty data, unstamped.
      if (file.Data.Length == 0) continue;

      if (!isDocumentNotSigned)
      {
       using (var outStream = new MemoryStream())
       {
        using (var dataStream = new MemoryStream(file.Data))
        {
         // Only WinCoC documents pass the faximile position, which moves the signature image to
         // the first page at the renderer's coordinates.
         if (ObjHelper.GetRTFs.GetCharcodeByCardcode(cardCode) == "WinCoC")
         {
          file.Data = PutStampAndInformationTextOnPDF(dataStream, outStream, fillSigner && !ctx.ShowSignersInQR, strSignInfo, imageObject, ctx.FillSignerInfo, printSignImages, WinCoCFaximileLocation);
         }
         else
         {
          file.Data = PutStampAndInformationTextOnPDF(dataStream, outStream, fillSigner && !ctx.ShowSignersInQR, strSignInfo, imageObject, ctx.FillSignerInfo, printSignImages);
         }
        }
       }
      }

      if (lstSigningInfoQR?.Count > 0 && ctx.ShowSignersInQR)
      {
       using (var outStream = new MemoryStream())
       {
        using (var dataStream = new MemoryStream(file.Data))
        {
         file.Data = AddSignInformationQR(dataStream, outStream, lstSigningInfoQR);
        }

       }
      }
     }
     catch (System.UnauthorizedAccessException)
     {
      ZvitShared.GUIDispatchers.MsgBox.Show(string.Format(DocEdit.SaveFileErrorMsg, file.FileName, DocRst.FileAccessDenied), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      return null;
     }
     listFilesName.Add(file.FileName);
    }
   }

   var rtfDoc = docImplData.GetDocumentInstance() as RTFDocument;
   bool hasSignerInfo = false;
   string repSignerInfo = "SIGNERINFO";
   // The schema counts as having a signer-info field only when "SIGNERINFO" is found after
   // position 0.
   if (rtfDoc != null && rtfDoc.RTFReport != null && !string.IsNullOrEmpty(rtfDoc.RTFReport.RTFShema) &&
       rtfDoc.RTFReport.RTFShema.IndexOf(repSignerInfo) > 0)
   {
    hasSignerInfo = true;
   }

   bool hasImageField = rtfDoc.RTFReport.RTFShema.IndexOf("IMAGEFIELD") >= 0;

   // The main PDF is stamped only for signed documents whose template is one of the listed
   // multi-part forms or has no signer-info field. Signer text is added only when the schema lacks
   // that field, and images only when it has no IMAGEFIELD.
   if (!isDocumentNotSigned)
   {
    if (docImplData.GetRTFTemplate(0).Charcode == "MULTIDOC" || docImplData.GetRTFTemplate(0).Charcode == "NDT_MLT1" ||
        docImplData.GetRTFTemplate(0).Charcode == "NP_CRM2" || docImplData.GetRTFTemplate(0).Charcode == "WinCoC" ||
        docImplData.GetRTFTemplate(0).Charcode == "2SIDEDOC" || !hasSignerInfo)
    {
     using (var outStream = new MemoryStream())
     {
      using (var dataStream = new MemoryStream(byteTemplate))
      {
       byteTemplate = PutStampAndInformationTextOnPDF(dataStream, outStream, fillSigner && !ctx.ShowSignersInQR, strSignInfo, imageObject, !hasSignerInfo && ctx.FillSignerInfo, !hasImageField & printSignImages);
      }
     }
    }
   }
   // QR pages are added to the main PDF only for signed documents of the listed forms, when
   // signers are filled in and shown as QR.
   if ((!isDocumentNotSigned &&
        (docImplData.GetRTFTemplate(0).Charcode == "MULTIDOC" ||
         docImplData.GetRTFTemplate(0).Charcode == "NDT_MLT1" ||
         docImplData.GetRTFTemplate(0).Charcode == "NP_CRM2" ||
         docImplData.GetRTFTemplate(0).Charcode == "WinCoC" ||
         docImplData.GetRTFTemplate(0).Charcode == "2SIDEDOC")) && fillSigner && ctx.ShowSignersInQR)
   {
    using (var outStream = new MemoryStream())
    {
     using (var dataStream = new MemoryStream(byteTemplate))
     {
      byteTemplate = AddSignInformationQR(dataStream, outStream, lstSigningInfoQR);
     }
    }
   }

   byte[] body = byteTemplate;

   // Receipt sections for the partner are appended only when the report info has sections;
   // otherwise the body stays as it is.
   if (exportWithKvt)
   {
    DMF.Report.Control.ReportAddInfo info = PrintingBase.Create(ctx).GetReportAddInfo(cardCode, PdfKvtPrintType.Partner);
    if (info != null && info.Sections.Count > 0)
     using (var dataStream = new MemoryStream(byteTemplate))
     {
      body = ReportDraw.ExtendDocumentWithSection(dataStream, info, new SizeF(1000f, 800f),
                                                                                 new ReportMargin { Left = 0.25f, Top = 0.25f, Right = 0.25f, Bottom = 0.25f });
     }
   }

   // Removes every character the file system forbids in names; scanning from the end keeps the
   // indices still to be checked valid after each removal.
   var docName = GetDocName(docImplData);
   foreach (char invalidChar in Path.GetInvalidFileNameChars())
   {
    for (var itemidx = docName.Length - 1; itemidx >= 0; itemidx--)
    {
     if (docName[itemidx] != invalidChar) continue;
     docName = docName.Remove(itemidx, 1);
    }
   }

   //если ДЕ не подписан, создание отдельного файла
   if (isDocumentNotSigned)
   {
    TransferPDFFile file = new TransferPDFFile();
    file.Data = body;
    file.FileName = docName;
    file.IsSigned = !isDocumentNotSigned;
    file.sDocType = sDocType;
    file.IsBody = true;
    docPreparedFiles.Add(file);
   }

   // Every body entry receives the same rendered PDF and name, so several PDF appendices on a
   // signed document become identical copies.
   foreach (var file in docPreparedFiles)
   {
    if (file.IsBody)
    {
     file.Data = body;
     file.FileName = docName;
     file.IsSigned = !isDocumentNotSigned;
     file.sDocType = sDocType;
    }
    //сохранение pdf документа
    file.FileName += ".pdf";
   }
   return docPreparedFiles;
  }


  /// <summary>
  /// Loads the PDF, draws the signature image if requested, then appends signer text as new pages,
  /// and saves. Text is skipped when it is only the bare header FillSignersInfo writes when there
  /// are no signers ("Підписи:" plus a Windows line break).
  /// </summary>
  private static byte[] PutStampAndInformationTextOnPDF(MemoryStream dataMS, MemoryStream outMS, bool fillSignerText, string signInfo, System.Drawing.Image signImage, bool NeedToPutSignInfo = true, bool NeedToPutSignImages = true, PointF? WinCoCFaximileLocation = null)
  {
   using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
   {
    //Loads the PDF document.
    processor.LoadDocument(dataMS);
    //Adds a rectangle and the text to the PDF document)
    if (signImage != null & NeedToPutSignImages)
    {
     AddSignImagePDF(processor, signImage, 72, WinCoCFaximileLocation);
    }
    if (signInfo != "Підписи:\r\n" && NeedToPutSignInfo && fillSignerText)
    {
     AddSignInformationText(processor, signInfo);
    }
    //Saves the new PDF document.
    processor.SaveDocument(outMS);
   }
   return outMS.ToArray();
  }

  /// <summary>
  /// Writes the signer text into a new rich-edit document, exports it as PDF/A-2b to a temporary
  /// file, and appends that file's pages after the existing ones. Doubled newlines are collapsed
  /// first.
  /// </summary>
  private static void AddSignInformationText(PdfDocumentProcessor processor, string signInfo)
  {
   //Generates the PDF stamp using the XtraRichEdit API.
   using (RichEditDocumentServer server = new RichEditDocumentServer())
   {
    PdfExportOptions pdfExportOptions = new PdfExportOptions();
    pdfExportOptions.PdfACompatibility = PdfACompatibility.PdfA2b;
    server.CreateNewDocument(false);
    server.Text = signInfo.Replace("\n\n", "\n");
    string filename = System.IO.Path.GetTempFileName();
    using (var fs = new FileStream(filename, FileMode.Create))
    {
     server.ExportToPdf(fs, pdfExportOptions);
    }
    processor.AppendDocument(filename);
   }
  }

  /// <summary>
  /// Returns null for a null list. Otherwise adds one page sized like the last page's MediaBox and
  /// stacks the QR images down from point (5, 5), shrinking any image wider than the page to page
  /// width.
  /// </summary>
  private static byte[] AddSignInformationQR(MemoryStream dataMS, MemoryStream outMS, List<Image> lstSignQRImage, float DrawingDpi = 72f)
  {
   if (lstSignQRImage == null)
    return null;

   using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
   {
    //Loads the PDF document.
    processor.LoadDocument(dataMS);

    IList<PdfPage> pages = processor.Document.Pages;
    var existingPage = pages[pages.Count - 1];

    //Creates a new PDF page and copies the source PDF page's dimensions to the new PDF page.
    PdfPage newPage = processor.AddNewPage(existingPage.MediaBox);
    ////Obtains the processor's PdfGraphics object, which is used to draw into the PDF.
    using (PdfGraphics graphics = processor.CreateGraphics())
    {
     var pageSize = PrepareGraphics(newPage, graphics);
     var w = pageSize.Width;

     var pos = new PointF(5, 5);
     foreach (Image qr in lstSignQRImage)
     {
      SizeF newSize = new SizeF(qr.Width, qr.Height);
      RectangleF imageRect;
      if (qr.Size.Width > w)
      {
       // Example: page width 595 and a QR of 800x800 give a factor of 0.74375 and a drawn size of
       // 595x595.
       float morph = w / qr.Width;
       newSize = new SizeF(w, (qr.Height * morph));
      }
      imageRect = new RectangleF(pos, newSize);
      graphics.DrawImage(qr, imageRect);
      graphics.AddToPageForeground(newPage, DrawingDpi, DrawingDpi);
      pos.Y = pos.Y + qr.Size.Height;
     }
    }
    //Saves the new PDF document.
    processor.SaveDocument(outMS);
   }
   return outMS.ToArray();
  }


  /// <summary>
  /// Draws the text in a rectangle inset 95 units from each page edge, in 10-point Times New Roman.
  /// </summary>
  private static void DrawTextInPDF(PdfGraphics graph, PointF pageSize, string signInfo)
  {
   var brush = System.Drawing.Brushes.Black as System.Drawing.SolidBrush;
   using (System.Drawing.Font font = new System.Drawing.Font("Times New Roman", 10, System.Drawing.FontStyle.Regular))
   {
    System.Drawing.Point location = new System.Drawing.Point(95, 95);
    RectangleF rect = new System.Drawing.RectangleF(location, new System.Drawing.SizeF(pageSize.X - (location.X * 2), pageSize.Y - (location.Y * 2)));
    //Beginning of textblock
    string _strData = signInfo.Replace("\n\n", "\n");
    graph.DrawString(_strData, font, brush, rect);
   }
  }

  /// <summary>
  /// Draws the combined signature image on the last page, or on the first page when a faximile
  /// position is given. Images wider than the page width minus 40 are scaled down with their aspect
  /// ratio kept.
  /// </summary>
  private static void AddSignImagePDF(PdfDocumentProcessor processor, System.Drawing.Image signImage, float DrawingDpi = 72f, PointF? WinCoCFaximileLocation = null)
  {
   IList<PdfPage> pages = processor.Document.Pages;
   PdfPage lastPage;
   if (WinCoCFaximileLocation.HasValue)
   {
    lastPage = pages[0];
   }
   else
   {
    lastPage = pages[pages.Count - 1];
   }
   //Begining of imageblock
   //Obtains the processor's PdfGraphics object, which is used to draw into the PDF.
   using (PdfGraphics graphics = processor.CreateGraphics())
   {
    SizeF pageSize = PrepareGraphics(lastPage, graphics);
    var imageToDraw = signImage;
    var w = pageSize.Width - 40;
    SizeF newSize = new SizeF(imageToDraw.Width, imageToDraw.Height);
    PointF pos;
    if (imageToDraw.Size.Width > w)
    {
     float morph = w / imageToDraw.Width;
     newSize = new SizeF(w, (imageToDraw.Height * morph));
    }
    // The renderer position is taken as a fraction of a landscape A4 page and applied to the real
    // page size, then clamped to keep at least 50 units from the right and bottom edges.
    if (WinCoCFaximileLocation.HasValue)
    {
     float pdfPageWidth = 841.89f; // 29.7 cm
     float pdfPageHeight = 595.3f; // 21 cm
     float factorX = WinCoCFaximileLocation.Value.X / pdfPageWidth;
     float factorY = WinCoCFaximileLocation.Value.Y / pdfPageHeight;
                
     var calculatePageHorizontal = pageSize.Width * factorX;
     var calculatePageHorizontalVertical = pageSize.Height * factorY;
     if (calculatePageHorizontal + newSize.Width > pageSize.Width - 50)
      calculatePageHorizontal = pageSize.Width - newSize.Width - 50;
     if (calculatePageHorizontalVertical + newSize.Height > pageSize.Height - 50)
      calculatePageHorizontalVertical = pageSize.Height - newSize.Height - 50;
     pos = new PointF(calculatePageHorizontal, calculatePageHorizontalVertical);
    }
    else
     pos = new PointF(pageSize.Width / 2 - newSize.Width / 2, pageSize.Height - newSize.Height - 95);
    RectangleF imageRect = new RectangleF(pos, newSize);
    graphics.ConvertImagesToJpeg = false; //зберігаємо факсиміле в вихідному розширені - в цб png - прозорість
    graphics.DrawImage(imageToDraw, imageRect);
    graphics.AddToPageForeground(lastPage, DrawingDpi, DrawingDpi);
   }
   //End of AddSignInfo
  }

  /// <summary>
  /// Compensates for page rotation by turning the graphics back and shifting the origin, and
  /// returns the page size as seen after rotation. A 595x842 crop box rotated 90 returns 842x595;
  /// at 180 the size is unchanged.
  /// </summary>
  private static SizeF PrepareGraphics(PdfPage page, PdfGraphics graphics)
  {
   var rect = page.CropBox;
   float width = (float) rect.Width;
   float height = (float) rect.Height;
   switch (page.Rotate)
   {
    case 90:
     graphics.RotateTransform(-90);
     graphics.TranslateTransform(-height, 0);
     return new SizeF(height, width);
    case 180:
     graphics.RotateTransform(-180);
     graphics.TranslateTransform(-width, -height);
     return new SizeF(width, height);
    case 270:
     graphics.RotateTransform(-270);
     graphics.TranslateTransform(0, -width);
     return new SizeF(height, width);
    default:
     return new SizeF(width, height);
   }
  }

  /// <summary>
  /// Licence documents keep their plain name. Archived documents are named from their NUM and
  /// DOCDATE fields as "name №num від dd.MM.yyyy"; all others get the repository's name.
  /// </summary>
  private static string GetDocName(ZDocumentImplData docData)
  {
   if (docData.FDocumentName == "Ліцензія")
    return docData.FDocumentName;


   if (docData.IsArchivedDoc)
   {
    VisualDocument vDoc = docData.GetDocumentInstance();
    var num = vDoc.GetStringValue("NUM");
    var docDate = vDoc.GetDateValue("DOCDATE");
    return string.Format("{0} №{1} від {2:dd.MM.yyyy}", docData.FDocumentName, num, docDate);
   }

   return ObjHelper.GetRTFs.GetDocName(docData.FCardCode);
  }

  /// <summary>
  /// Метод конвертации файла формата doc, rtf, xls, jpeg, png, в файл формата PDF
  /// </summary>
  public static byte[] ConvertToPDF(TransferPDFFile file)
  {
   PdfExportOptions pdfExportOptions = new PdfExportOptions();
   string mFileType = Path.GetExtension(file.FileName).ToLower();
   using (var outStream = new MemoryStream())
   {
    switch (mFileType)
    {
     case ".doc":
     case ".txt":
     case ".rtf":
     case ".docx":
      {
       using (RichEditDocumentServer server = new RichEditDocumentServer())
       {
        server.LoadDocument(file.Data); //Завантаження Word файлу

        var options = new PdfExportOptions
        {
         DocumentOptions =
          {
           Author = "Sample Author"
          },
         Compressed = false,
         ImageQuality = PdfJpegImageQuality.Highest
        };
        server.ExportToPdf(outStream, pdfExportOptions);
       }

       return outStream.ToArray();
      }
     case ".xls":
     case ".xlsx":
      {
       Workbook workbook = new Workbook();
       workbook.LoadDocument(file.Data); //Завантаження Excel файлу
       bool isBlank = true;
       // Stops at the first sheet that has a non-empty cell. A sheet that throws while being read
       // counts as blank and the scan moves on.
       foreach (Worksheet sheet in workbook.Worksheets)
       {
        try
        {
         var existingCells = sheet.GetExistingCells();
         if (existingCells.Count() == 0)
          continue;
         foreach (Cell c in existingCells)
         {
          if (!c.Value.IsEmpty)
          {
           isBlank = false;
           break;
          }
         }

         if (isBlank == false)
          break;
        }
        catch
        {
         isBlank = true;
        }
       }

       // A workbook with no values becomes a single empty Letter-size page instead of an export.
       if (isBlank) //Файл повністю порожній
       {
        using (PdfDocumentProcessor pdfProcessor = new PdfDocumentProcessor())
        {
         pdfProcessor.CreateEmptyDocument();
         _ = pdfProcessor.RenderNewPage(PdfPaperSize.Letter, pdfProcessor.CreateGraphics());
         pdfProcessor.SaveDocument(outStream);
        } //using 
       }
       else
       {
        workbook.ExportToPdf(outStream, pdfExportOptions);
       } //else 
       return outStream.ToArray();
      } 
     case ".pdf":
      {
       outStream.Write(file.Data, 0, file.Data.Length);
      }
      return outStream.ToArray();
     case ".jpg":
     case ".png":
     case ".jpeg":
      {
       using (RichEditDocumentServer richServer = new RichEditDocumentServer())
       {
        var section = richServer.Document.Sections[0];
        section.Page.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4; //Виставляємо ПДФ файлу формату А4
        section.Margins.Top = 0;
        section.Margins.Left = 0;
        section.Margins.Bottom = 0;
        section.Margins.Right = 0;

        using (MemoryStream dataStream = new MemoryStream(file.Data))
        {
         var image = richServer.Document.Images.Append(DevExpress.XtraRichEdit.API.Native.DocumentImageSource.FromStream(dataStream));

         // The smaller of the two ratios fits the image inside the page in both directions; an
         // image twice as wide as the page and as tall as it gets factor 0.5.
         var koeff = Math.Min(richServer.Document.Sections[0].Page.Width / image.OriginalSize.Width, richServer.Document.Sections[0].Page.Height / image.OriginalSize.Height);

         image.ScaleX = koeff; //Масштабуємо картинку
         image.ScaleY = koeff;
         richServer.ExportToPdf(outStream, pdfExportOptions); //Експорт в PDF
        }
       }
       return outStream.ToArray();
      }
     default:
      return outStream.ToArray();
    }
   }
  }

  /// <summary>
  /// Finds the signing data and builds signer text and a combined image from it. Archived documents
  /// use the first row of the archive's signing data and stop with nulls when there is none. Others
  /// use the signing blob, and for mail documents without one, the data of the latest receive entry
  /// in the card journal.
  /// </summary>
  private static void CreateSignInfo(long cardCode, ZDocumentImplData docImplData, out string signInfo, out Image signImage)
  {
   var docStatus = ObjHelper.GetReps.GetDocSTT(cardCode);
   signInfo = null;
   signImage = null;
   byte[] docSignData = null;
   if (docImplData != null && docImplData.IsArchivedDoc)
   {
    var dt = ObjHelper.GetReps.GetDocumentSigningDataFromArchive(docImplData.XMLArchive, cardCode);
    if (dt != null)
    {
     docSignData = dt[0].SIGNFILE;
    }
    else
    {
     // no signature here
     signInfo = null;
     signImage = null;
     return;
    }
   }
   else
   {
    docSignData = ObjHelper.GetReps.GetDocumentSigningBlob(cardCode, null);
    if (docSignData == null && ObjHelper.GetRTFs.GetDocRoute(cardCode) == RTFDocRoute.Mail)
    {
     //дані з карткаюрналу для MailBox'у 
     DataRow[] drows = ObjHelper.GetReps.GetMinCardJournal(cardCode).Select($"OPERTYPE={(int) DocOperType.RecieveDoc}");
     // The last matching journal row is taken.
     if (drows.Length > 0)
      docSignData = ObjHelper.GetReps.GetCardJournalData(Convert.ToInt64(drows[drows.Length - 1]["CODE"]));
    }
   }

   MessageParsingData.OpInfo opInfo = null;
   if (docSignData != null)
   {
    FillSignersInfo(docSignData, out opInfo, cardCode, out signInfo);
    FillSignImage(opInfo, cardCode, docImplData, out signImage);
   }
  }

  /// <summary>
  /// Finds signing data the same way as the text and image variant, then hands it to SignersInfoQR
  /// to build the QR image list; with no data the list stays null.
  /// </summary>
  private static void CreateSignInfo(long cardCode, ZDocumentImplData docImplData, Ctx ctx, out List <Image> lstSignQRImage)
  {
   var firmEdrpou = ctx.FirmCode;
   lstSignQRImage = null;
   byte[] docSignData = null;
   if (docImplData != null && docImplData.IsArchivedDoc)
   {
    var dt = ObjHelper.GetReps.GetDocumentSigningDataFromArchive(docImplData.XMLArchive, cardCode);
    if (dt != null)
    {
     docSignData = dt[0].SIGNFILE;
    }
    else
    {
     // no signature here
     return;
    }
   }
   else
   {
    docSignData = ObjHelper.GetReps.GetDocumentSigningBlob(cardCode, null);
    if (docSignData == null && ObjHelper.GetRTFs.GetDocRoute(cardCode) == RTFDocRoute.Mail)
    {
     //дані з карткаюрналу для MailBox'у 
     DataRow[] drows = ObjHelper.GetReps.GetMinCardJournal(cardCode).Select($"OPERTYPE={(int) DocOperType.RecieveDoc}");
     if (drows.Length > 0)
      docSignData = ObjHelper.GetReps.GetCardJournalData(Convert.ToInt64(drows[drows.Length - 1]["CODE"]));
    }
   }

   if (docSignData != null)
   {
    SignersInfoQR.FillSignersInfo_QR(docSignData, cardCode, docImplData, ctx, out lstSignQRImage);
   }
  }

  /// <summary>
  /// Archived documents use every stored image. Otherwise each signer contributes the first stored
  /// image with a matching DRFO and an acceptable state. The images are placed side by side,
  /// bottom-aligned, on one transparent bitmap, each enlarged by 10%, with near-white pixels made
  /// transparent.
  /// </summary>
  private static void FillSignImage(MessageParsingData.OpInfo opInfo, long cardCode, ZDocumentImplData docImplData, out System.Drawing.Image signImage)
  {
   var maxHeight = 0;
   var totalWidth = 0;
   List<Image> images = new List<Image> ();
   if (docImplData.IsArchivedDoc)
   {
    var dtSignImages = ObjHelper.Arc.GetDocImages(cardCode);
    foreach (var rowObj in dtSignImages)
    {
     var signImagerow = rowObj as ZvitData.SignImagesDS.CARDSIGNIMGRow;

     if (signImagerow.IMG != null)
     {
      Image imgTemp = Image.FromStream(new MemoryStream(signImagerow.IMG));
      if (imgTemp.Height > maxHeight)
       maxHeight = imgTemp.Height;
      totalWidth += imgTemp.Width;
      images.Add(imgTemp);
     }
    }
   }
   else
   {
    var dtSignImages = ObjHelper.GetRTFs.GetDocImages(cardCode);
    foreach (var signer in opInfo.Signers)
    {
     foreach (var signImagerow in dtSignImages)
     {
      if (signImagerow.IsIMGDATANull() || signImagerow.IsSIGNSTATENull() || signImagerow.DRFO != signer.DRFO)
       continue;
      // An image is accepted when its state equals the signer's, when the signer's state is -1, or
      // when the signer revoked after signing and the image state is not Sign.
      if (!(signImagerow.IsSIGNSTATENull() || (int)signer.SignState == signImagerow.SIGNSTATE || (int)signer.SignState == -1
         || (signer.SignState == DocSignState.RevokedAfterSign && signImagerow.SIGNSTATE != (int)DocSignState.Sign)))
       continue;
      Image imgTemp = Image.FromStream(new MemoryStream(signImagerow.IMGDATA));
      if (imgTemp.Height > maxHeight)
       maxHeight = imgTemp.Height;
      totalWidth += imgTemp.Width;
      images.Add(imgTemp);
      break;
     }
    }
   }

   // Example: images of 100x50 and 200x80 give a 330x88 canvas; the first is drawn as 110x55 at
   // (0, 33), the second as 220x88 at (110, 0).
   if (totalWidth > 0) // something was found to draw
   {
    Bitmap bitmap = new Bitmap((int)(totalWidth * 1.1f), (int)(maxHeight * 1.1f), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    using (Graphics graphics = Graphics.FromImage(bitmap))
    {
     var pos = 0;
     foreach (Image imageItem in images)
     {
      Bitmap oldBmp = new Bitmap((int)(imageItem.Width * 1.1f), (int)(imageItem.Height * 1.1f), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using (Graphics oldGr = Graphics.FromImage(oldBmp))
      {
       oldGr.DrawImage(imageItem, 0, 0, imageItem.Width * 1.1f, imageItem.Height * 1.1f);
      }

      for (int x = 0; x < oldBmp.Width; x++)
      {
       for (int y = 0; y < oldBmp.Height; y++)
       {
        Color pxl = oldBmp.GetPixel(x, y);
        // Pixels whose RGB distance from white, truncated to an integer, is below 30 become fully
        // transparent. For example (240,240,240) gives 25 and is cleared, while (230,230,230)
        // gives 43 and is kept.
        if ((int)Math.Sqrt(Math.Pow((float)(pxl.R - Color.White.R), 2) + Math.Pow((float)(pxl.G - Color.White.G), 2) + Math.Pow((float)(pxl.B - Color.White.B), 2)) >= 30) continue;
        oldBmp.SetPixel(x, y, Color.FromArgb(0, pxl.R, pxl.G, pxl.B));
       }
      }

      graphics.DrawImage(oldBmp, pos, bitmap.Height - oldBmp.Height, oldBmp.Width, oldBmp.Height);
      pos += oldBmp.Width;
      oldBmp.Dispose();
     }
    }
    signImage = bitmap;
   }
   else
    signImage = null;
  }

  /// <summary>
  /// Parses the signing block and writes one line per signer after a header. The time comes from
  /// the matching timestamp when one exists and is after DateTime.MinValue; otherwise it comes from
  /// the journal date of the operation type for that signer's state, and if neither exists the line
  /// has no time.
  /// </summary>
  private static void FillSignersInfo(byte[] docSignData, out MessageParsingData.OpInfo opInfo, long cardCode, out string signInfo)
  {
   ZvitShared.MessageParsing.DocOpParser.ParseOpBlock(docSignData, false, out opInfo, true, true);
   var opDates = opInfo.TimeStamps == null ? new List<DateTime>() : new List<DateTime>(opInfo.TimeStamps);
   StringBuilder sbSignInfo = new StringBuilder("Підписи:");
   sbSignInfo.AppendLine();

   /*Отримуємо час криптографічного підпису*/
   Dictionary<int, string> dict = new Dictionary<int, string>();
   // Later journal rows of the same operation type overwrite earlier ones, so the last one listed
   // wins.
   foreach (ZvitData.DocJournalDS.CARDJOURNALOPERRow row in ObjHelper.GetReps.GetCardJournalWithoutDataLite(cardCode))
   {
    if (!row.IsOPERTYPENull() && !row.IsOPERDATENull())
    {
     dict[row.OPERTYPE] = row.OPERDATE.ToString("dd.MM.yyyy HH:mm:ss");
    }
   }
   for (int signerNo = 0; signerNo < opInfo.Signers.Count; signerNo++)
   {
    var op = opInfo.Signers[signerNo];
    var sendStt = ZvitInterface.RTFDoc.RDUtils.GetSendSttForSignState(op.SignState);
    if (opDates.Count > signerNo && opDates[signerNo] > DateTime.MinValue)
     sbSignInfo.Append($"\n\r{op.DRFO}; {op.Name}; {op.Title}; {op.Issuer}; SN: {op.SN}; Тип сертифікату: {op.IsQualified}; " +
                       $"Тип підпису: {op.IsKeyInDevice}; Тип носія особистого ключа: {op.DongleType}; Time: {opDates[signerNo]}");
    else
    {
     string op_op_date;
     dict.TryGetValue((int)sendStt, out op_op_date);
     if (string.IsNullOrEmpty(op_op_date))
      sbSignInfo.Append($"\n\r{op.DRFO}; {op.Name}; {op.Title}; {op.Issuer}; SN: {op.SN}; Тип сертифікату: {op.IsQualified}; " +
                        $"Тип підпису: {op.IsKeyInDevice}; Тип носія особистого ключа: {op.DongleType}");
     else
      sbSignInfo.Append($"\n\r{op.DRFO}; {op.Name}; {op.Title}; {op.Issuer}; SN: {op.SN}; Тип сертифікату: {op.IsQualified}; " +
                        $"Тип підпису: {op.IsKeyInDevice}; Тип носія особистого ключа: {op.DongleType}; Time: {op_op_date}");
    }
    sbSignInfo.AppendLine();
   }

   signInfo = sbSignInfo.ToString();
  }

  /// <summary>
  /// Keeps only the first three pages. Null or empty input, documents with three pages or fewer,
  /// and any processing failure all return the input bytes unchanged.
  /// </summary>
  public static byte[] KeepFirstSecondAndLastPages(byte[] pdfBytes)
  {
   if (pdfBytes == null || pdfBytes.Length == 0)
    return pdfBytes;

   try
   {
    using (MemoryStream ms = new MemoryStream(pdfBytes))
    using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
    {
     processor.LoadDocument(ms);

     int count = processor.Document.Pages.Count;
     if (count <= 3)
      return pdfBytes; // якщо сторінок менше або дорівнює 3 — нічого видаляти не потрібно

     // Deleting from the end keeps lower page indices stable; for five pages, indices 4 and 3 are
     // removed and pages 1 to 3 remain.
     for (int i = count - 1; i > 2; i--)
      processor.DeletePage(i);

     using (MemoryStream output = new MemoryStream())
     {
      processor.SaveDocument(output);
      return output.ToArray();
     }
    }
   }
   catch
   {
    // fallback: якщо не вдається обробити — повертаємо оригінал
    return pdfBytes;
   }
  }


  #endregion
 }
}
