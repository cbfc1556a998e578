/*
 * Sends report documents to the tax authority, either through static delegate hooks that another
 * layer can assign or through SendDocumentList. SendDocumentList signs each document that has no
 * sign data yet, collects its DOCSIGN rows as mail recipients and signs them all. For protocol
 * form parts, it packs the rows into one .PRZ archive that is sent as a single recipient. It
 * passes the recipients to the mailer and maps each result back to its document through a
 * dictionary keyed by sign row code. It records the outcome in the send protocol and the stored
 * send status, restoring an earlier status when sending fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DMF.Config;
using DMF.Document;

using static ZvitData.RepDS;

using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;

using ZvitShared.Helpers;

namespace ZvitShared.Mechanics
{
  public class RepSender
  {
    private Ctx _Ctx;

    /// <summary>
    /// Hooks assigned from outside; the static wrappers below return false when either of the first
    /// two is unassigned, while SignAndSendNNRequest throws instead.
    /// </summary>
    public delegate bool SendDocumentsToPdrDelegate(long senderAddrId, List<ZDocumentImplData> docDataList, MailHeader.KvtDocType docType, bool enableMessages, SubSystems sybSystem);
    public static SendDocumentsToPdrDelegate SendDocumentsToPdrHandler { get; set; } = null;

    public delegate bool SendDocumentWithKvtToPdrDelegate(long CARDCODE, bool enableMessages, SubSystems subSystem);
    public static SendDocumentWithKvtToPdrDelegate SendDocumentWithKvtToPdrHandler { get; set; } = null;

    public delegate bool SignAndSendNNRequestDelegate(List<long> cardCodes, SubSystems subSys, bool isBackground = false, long? addrBookId = null, Guid? transId = null);
    public static SignAndSendNNRequestDelegate SignAndSendNNRequestHandler = null;
    
    public RepSender(Ctx context)
    {
      _Ctx = context;
    }

    public static bool SendDocumentsToPdr(long senderAddrId, List<ZDocumentImplData> docDataList, MailHeader.KvtDocType docType, bool enableMessages, SubSystems sybSystem)
    { 
      return SendDocumentsToPdrHandler != null && SendDocumentsToPdrHandler(senderAddrId, docDataList, docType, enableMessages, sybSystem);
    }

    public static bool SendDocumentWithKvtToPdr(long CARDCODE, bool enableMessages, SubSystems subSystem)
    {
      return SendDocumentWithKvtToPdrHandler != null && SendDocumentWithKvtToPdrHandler(CARDCODE, enableMessages, subSystem);
    }

    public static bool SignAndSendNNRequest(List<long> cardCodes, SubSystems subSys, bool isBackground = false, long? addrBookId = null, Guid? transId = null)
    {
      if (SignAndSendNNRequestHandler == null)
        throw new Exception("Sending GOVQRY documents is not supported");
      return SignAndSendNNRequestHandler(cardCodes, subSys, isBackground, addrBookId, transId);
    }

    public static bool SendDocumentList(Ctx ctx, List<ZDocumentImplData> docDataList, SubSystems subSys, long govAddrBookId, ZFormPart formPart)
    {
      // Discards the send protocol and runs without background signing.
      return SendDocumentList(ctx, docDataList, subSys, govAddrBookId, formPart, out SendProto _);
    }

    public static bool SendDocumentList(Ctx ctx, List<ZDocumentImplData> docDataList, SubSystems subSys, long govAddrBookId, ZFormPart formPart, out SendProto sendProto, bool isAutoProc = false)
    {
      // Starts empty; on the early return below it is replaced by the signer's own protocol.
      sendProto = new SendProto();
      Signer sgn = new Signer(ctx);
      // Automatic processing makes the signer work in background mode.
      if (isAutoProc)
        sgn.IsBackground = true;
      Mailer.SendRecipientList sendRecipient = new Mailer.SendRecipientList();
      Mailer mlr = new Mailer(ctx);
      // Maps each sign row code to its document so that mailer results, which are looked up by
      // those codes, can be traced back; the first document wins when codes repeat.
      Dictionary<long, ZDocumentImplData> doc = new Dictionary<long, ZDocumentImplData>();

      // Only the generic failed mail result sets this false; signing failures and a missing
      // encryption certificate leave it true.
      bool success = true;
      foreach (ZDocumentImplData zData in docDataList)
      {
        // Make sure the doc is signed
        if (zData.FDocSignData == null && zData.FDocSendStt == DocSendStt.DocWrFl)
        {
          List<ExpItemInfo> eil;
          DOCSIGNDataTable expTable;
          bool noSign;
          List<ExportZDocXMLValidationException> xmlLayerErr;
          // Form the list of visas to sign
          ObjHelper.GetReps.SetDocumentToSigningReestrEx(zData.FCardCode, false, out eil, out expTable, out noSign, out xmlLayerErr);
          // The first exported row becomes the document's sign data, and its STATE becomes the
          // send status.
          if (expTable != null && expTable.Count > 0)
          {
            zData.FDocSignData = expTable[0];
            zData.FDocSendStt = (DocSendStt)expTable[0].STATE;
          }
          if (noSign)
            Logger.LogError("RepSender.SendDocumentList", "There was some error in signing document " + zData.FCardCode);
        }
        if (zData.FDocSignData != null)
        {
          foreach (DOCSIGNRow row in zData.FDocSignData.Table as DOCSIGNDataTable)
          {
            if (!doc.ContainsKey(row.CODE))
              doc.Add(row.CODE, zData);
            // Every row of the sign table becomes a separate recipient in the given government
            // address book.
            sendRecipient.Add(new Mailer.SendRecipient(row.CODE, govAddrBookId));
          }
          // Make sure the doc is signed
          if (!sgn.MakeAllSigns(zData.FDocSignData.Table as DOCSIGNDataTable, subSys))
          {
            // Aborts only for a single portal document with no form part; in every other case the
            // loop goes on with the next document.
            if (docDataList.Count == 1 && subSys == SubSystems.WFStates_Portal_Doc && formPart == ZFormPart.Unknown)
            {
              sendProto = sgn.SendProto;
              return false;
            }
          }
        }
      }
      // Protocol form parts are packed into one .PRZ archive built from all collected sign rows;
      // other form parts send each row as it is.
      switch (formPart)
      {
        case ZFormPart.Z133IPProtoc:
        case ZFormPart.MOContrPayProtoc:
        case ZFormPart.Z134IPProtoc:
        case ZFormPart.Z134GProtoc:
        case ZFormPart.Z133GProtoc:
        case ZFormPart.Protoc:
          List<DOCSIGNRow> zDocSignRows = new List<DOCSIGNRow>();
          foreach (ZDocumentImplData zDoc in doc.Values)
          {
            zDocSignRows.Add(zDoc.FDocSignData);
          }
          // Nothing is archived when no document had sign data. Skipping rows already named
          // .PRZ keeps an archive from being built twice.
          if (zDocSignRows.Count == 0)
            break;
          if (Path.GetExtension(zDocSignRows[0].FILENAME) != ".PRZ")
          {
            // The archive kind is Protoc only for that form part; the other protocol parts pass
            // Unknown.
            byte[] fileRow = Signer.CreatePRZ(ctx, formPart == ZFormPart.Protoc ? ZFormPart.Protoc : ZFormPart.Unknown, subSys, sgn.DoneSignList, zDocSignRows);
            if (fileRow != null)
            {
              zDocSignRows[0].SIGNFILE = fileRow;
              zDocSignRows[0].FILENAME = Path.GetFileNameWithoutExtension(zDocSignRows[0].FILENAME) + ".PRZ";
              ObjHelper.GetReps.SaveDocSignRow(zDocSignRows[0].Table as DOCSIGNDataTable);
              // Once the archive is saved on the first row, the per-row recipients are replaced by
              // that single row.
              sendRecipient.Clear();
              sendRecipient.Add(new Mailer.SendRecipient(zDocSignRows[0].CODE, govAddrBookId));
            }
          }
          else
          {
            // An existing archive is sent again as the only recipient.
            sendRecipient.Clear();
            sendRecipient.Add(new Mailer.SendRecipient(zDocSignRows[0].CODE, govAddrBookId));
          }
          break;
      }
      // Message boxes and view refresh are suppressed, so outcomes reach the caller only through
      // sendProto and the return value.
      SendParams sendparams = new SendParams(sendRecipient, MailAddrType.Government);
      sendparams.RefreshView = false;
      sendparams.HideMsgBoxes = true;
      sendparams.HideResultSendMsgBox = true;
      foreach (KeyValuePair<long, Mailer.SendResult> kv in mlr.Send(sendparams))
      {
        ZDocumentImplData zData = doc[kv.Key];
        if (kv.Value == Mailer.SendResult.SendOk || kv.Value == Mailer.SendResult.SendOKMail || kv.Value == Mailer.SendResult.SendOKPostamt || kv.Value == Mailer.SendResult.SendOKSODirect)
        {
          zData.FDocSendStt = DocSendStt.DocSended;
          switch (formPart)
          {
            case ZFormPart.Z133IPProtoc:
            case ZFormPart.MOContrPayProtoc:
            case ZFormPart.Z134IPProtoc:
            case ZFormPart.Z133GProtoc:
            case ZFormPart.Z134GProtoc:
            case ZFormPart.Protoc:
              // For protocols every collected document is marked sent, because their rows were
              // packed into one archive.
              foreach (ZDocumentImplData protosbyday in doc.Values)
              {
                ObjHelper.GetReps.SaveDocSTT(protosbyday.FCardCode, (int)DocSendStt.DocSended);
              }
              break;
            default:
              ObjHelper.GetReps.SaveDocSTT(zData.FCardCode, (int)DocSendStt.DocSended);
              break;
          }
          // Government query form types also get their send date set to now and their after-send
          // step run with the sign file name.
          if (NaklFunction.isRequestGovQryMainTypes(zData.FormCode))
          {
            ObjHelper.GetGovQry.UpdateSndDateByCardCode(zData.FCardCode, DateTime.Now);
            ObjHelper.GetGovQry.AfterSendQry(ctx.FirmCode, zData.FCardCode, zData.FormCode, zData.FDocSignData.FILENAME);
          }
          sendProto.Add(new SendMessageProtoItem(doc[kv.Key].FCardCode) { Message = "було успішно відправлено в ДПС" });
        }
        else if (kv.Value == Mailer.SendResult.SendNoCiferCert)
        {
          sendProto.Add(new SendMessageProtoItem(doc[kv.Key].FCardCode) { Message = "Не знайдено сертифікат шифрування", Failed = true });
        }
        else
        {
          sendProto.Add(new SendMessageProtoItem(doc[kv.Key].FCardCode) { Message = "Помилка при відправці", Failed = true });
          success = false;
          // При не правельній відправці, нам потрібно повернути статус
          // 1) Отримуємо статус
          long cardCode = doc[kv.Key].FCardCode;
          // Starting from the card's current status, the scan below picks the journal entry with
          // the highest CODE whose OPERTYPE is set and is not DocSended. For entries with codes 5
          // (DocWrFl), 7 (DocSended) and 6 (another state), entry 6 wins and its state is
          // restored.
          var curStt = ObjHelper.GetReps.GetCardSendSTT(cardCode);
          var ejl = ObjHelper.GetReps.GetCardJournalWithoutDataLite(cardCode);
          if (ejl != null && ejl.Rows.Count > 0)
          {
            {
              long maxCode = 0;
              foreach (var jl in ejl)
              {
                if (jl.CODE > maxCode && !jl.IsOPERTYPENull() && jl.OPERTYPE != (decimal)DocSendStt.DocSended)
                {
                  maxCode = jl.CODE;
                  DocSendStt docStt = DocSendStt.Unknown;
                  if (!jl.IsOPERTYPENull())
                    docStt = (DocSendStt)jl.OPERTYPE;
                  curStt = docStt;
                }
              }
            }
          }
          // 2) Отримуємо ід батьківського
          long forSave = cardCode;
          // When the card has a parent (an id above zero), the restored status is saved on the
          // parent instead of the card.
          long idParent = ObjHelper.GetReps.GetIDParentByCardCode(cardCode);
          if (idParent > 0)
          {
            forSave = idParent;
          }
          ObjHelper.GetReps.SaveDocSTT(forSave, (int)curStt);
          // Goes on with the next result, so later documents are still processed and marked.
          continue;
        }
      }
      // True unless at least one mail result fell into the generic failure branch.
      return success;
    }
  }
}
