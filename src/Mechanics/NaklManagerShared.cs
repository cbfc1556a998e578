/*
 * Prepares, signs and sends NaklMainTableItem documents, either to a partner through
 * SendNaklAction or to the tax side through SendNaklToDPAAction. Both paths follow the same order.
 * First comes a license check for each distinct CHARCODE. Then ToSignReestrNaklAction validates
 * the documents, exports their XML and groups signing-registry rows by receiver key. Signing runs
 * between BeginCryptoTrans and EndCryptoTrans on the shared context, and the Mailer sends
 * afterwards. Results go to the journal through ProcessSendPartnerResult or ProcessSendGOVResult;
 * when the context collects ready-for-crypt blocks, the same data is instead stored in
 * ContinuationProps for later. Every step appends its messages to one RTFDoc.SendProto, which the
 * public entry points return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using DMF.Config;
using DMF.Document;

using ZvitInterface;
using RTFDoc = ZvitInterface.RTFDoc;
using ZvitInterface.DocFlow;
using ZvitInterface.Properties;
using ZvitInterface.RTFDoc;
using ZvitInterface.Utl;
using ZvitData;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using static ZvitData.RepDS;
using static ZvitData.MailAddrBookDS;

using ZvitDocFlowInterface;
using ZvitDocFlowInterface.Rst;

using ZvitShared.Client;
using ZvitShared.EDI;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Resource;

using Infragistics.Win;

using ZvitInterface.ExeCryptor;
using ExeCryptor = ZvitInterface.ExeCryptor;
using DMF.Transport;

namespace ZvitShared.Mechanics
{
  /// <summary>
  /// The instance keeps only the context. Services such as IReps, INakl and IGlobalConfig are
  /// fetched through ObjHelper or DMFEnvironment on each call, so no other state carries over
  /// between sends.
  /// </summary>
  public class NaklManagerShared
  {
    //PRIVATE
    Ctx _Ctx { get; set; }

    /// <summary>
    /// Orders items by CardCode alone, ascending. SendNaklToDPAAction sorts with it, and
    /// SplitNalkExciseDocSign binary-searches with it, so both must use the same ordering.
    /// </summary>
    class NaklMainTableItemComparer : IComparer<NaklMainTableItem>
    {
      #region IComparer<NaklMainTableItem> Members

      public int Compare(NaklMainTableItem x, NaklMainTableItem y)
      {
        if (x.CardCode == y.CardCode)
          return 0;
        // Non-equal codes reach here, so >= acts as >. For example, CardCode 7 against 5 returns
        // 1, and 5 against 7 returns -1.
        if (x.CardCode >= y.CardCode)
          return 1;
        else
          return -1;
      }

      #endregion
    }

    /// <summary>
    /// The comparer holds no fields, so this single static instance serves every sort and every
    /// binary search.
    /// </summary>
    static NaklMainTableItemComparer _NaklTabComparer = new NaklMainTableItemComparer();
    //CONSTRUCTION
    public NaklManagerShared(Ctx context)
    {
      _Ctx = context;
    }

    /// <summary>
    /// Entry point for sending to a partner. It returns the protocol, which is empty when nothing
    /// was sent. The order is: license check, then registry preparation through
    /// ToSignReestrNaklAction, then removal of failed items, then per receiver group one signing
    /// pass followed by sending each row through SendSingleNaklItem. It removes failed items from
    /// the list passed in by the caller.
    /// </summary>
    public RTFDoc.SendProto SendNaklAction(List<NaklMainTableItem> naklMainTableList, bool createProto, bool checkForValid, bool checkLicense, bool isBackground, bool canShowProgress = false, ISwitchableSendProgress sendProgress = null, Dictionary<long, EndDocAction> operAfterEndDoc = null, SignerChecker signerChecker = null, bool DontAskQuestionForDocumentsCheck = false, bool CheckQuestionConfirmed = false, bool? canQuerysKeys = null, Guid? cryptTrans = null, bool disableUsePostamt = false)
    {
      // Forcing the protocol in background mode means later branches that choose between a message
      // box and a protocol entry, based on createProto, take the protocol.
      if (isBackground)
        createProto = true;

      RTFDoc.SendProto Proto = new RTFDoc.SendProto();

      // запрошенный контекст
      Ctx Context = CtxDetached.GetMainOrgInstance(_Ctx);

      if (signerChecker == null)
        signerChecker = Context.SignerChecker;

      int SendDocCount = 0;

      IReps repsIface = DMFEnvironment.GetObject<IReps>();

      IGlobalConfig Config = ObjHelper.GetGlobalConfig;


      // An empty list returns before any license check, dialog or crypto transaction.
      if (naklMainTableList.Count == 0)
        return Proto;

      // The subsystem comes from the first item only. It is then used for the license check and
      // the signing of every item in the list.
      SubSystems formSubsystem = naklMainTableList.Count > 0 ? NaklFunction.GetSubSystem(naklMainTableList[0].FormCode) : SubSystems.Invoice;

      // Each distinct CHARCODE is checked once. With items whose CHARCODEs are A, A, B,
      // CanProcessDocDate runs twice. The open-in-another-tab test still runs for every item,
      // before the duplicate skip.
      if (checkLicense)
      {

        ExeCryptor.IProtect key = DMF.Config.DMFEnvironment.GetObject<ExeCryptor.IProtect>();

        var checkedCharCodes = new List<string>();


        foreach (NaklMainTableItem naklMainTableItem in naklMainTableList)
        {
          // A single open document aborts the whole send and returns the empty protocol.
          if (_Ctx.CheckIsDocOpenInEFORM(naklMainTableItem.CardCode))
          {
            // Документ відкрито в іншій вкладці! Дана операція неможлива.
            MsgBox.Show("Документ відкрито в іншій вкладці! Дана операція неможлива.");
            return Proto;
          }

          if (checkedCharCodes.Contains(naklMainTableItem.CHARCODE))
            continue;

          var result =key.CanProcessDocDate(_Ctx.FirmCode, naklMainTableItem.CHARCODE,
            naklMainTableItem.PERDATE, 0, ResourceLifeTimeManager.IsNetRealization, formSubsystem, Config.InteropMode == PrgInteropMode.OneC);
          // In OneC interop mode a passing date check still fails, as PRGOFF, when the
          // RstRegistrat module may not run.
          if (result == ExeCryptor.KeyChkResult.NoError && Config.InteropMode == PrgInteropMode.OneC)
            if (!key.CanRunModule(_Ctx.FirmCode, SubSystems.RstRegistrat))
              result = ExeCryptor.KeyChkResult.PRGOFF;

          // The first failing CHARCODE shows one message and stops the whole send, so no document
          // is signed.
          if (result != ExeCryptor.KeyChkResult.NoError)
          {
            MsgBox.Show(result == ExeCryptor.KeyChkResult.InvalidCompl ? ZvitSharedResource.CmplInvalid : _Ctx.GetWarnMessage(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return Proto;
          }

          checkedCharCodes.Add(naklMainTableItem.CHARCODE);

        }
      }
      
      List<NaklMainTableItem> failedList = null;
      // This option is fixed for the partner path. ToSignReestrNaklAction uses it to choose
      // non-Gov file naming. SendSingleNaklItem uses it to attach SpecOpFilename values.
      NaklSendOption naklSendOption = NaklSendOption.PartnerWithSpecOpPushing;


      MailAddrType addrTypeForAdd2;
      // The disableUsePostamt flag is set only by the recursive retry below. It pins the address
      // type to TaxNetForPartner, which also makes canUsePostamt false.
      if (disableUsePostamt)
        addrTypeForAdd2 = MailAddrType.TaxNetForPartner;
      else 
        addrTypeForAdd2 = ObjHelper.GetGlobalConfig.GetAddrTypeForNaklAdd2(_Ctx.FirmCode);

      bool canUsePostamt;
      // The postamt route is allowed only when the firm's address type is GovSite and
      // NaklFunction.CanUsePostampt permits this user.
      if (!disableUsePostamt && addrTypeForAdd2 == MailAddrType.GovSite)
        canUsePostamt = NaklFunction.CanUsePostampt(_Ctx.IdUser);
      else 
        canUsePostamt= false;

      if (canShowProgress && sendProgress != null)
        sendProgress.SafeShowWait(NaklResource.DocPreparing);

      // The first item in list order with Burn or Cancel in operAfterEndDoc decides op, and later
      // entries are ignored. Example: items 10 and 20 with {20: Burn} give Burn; items without an
      // entry are skipped.
      var op = EndDocAction.Nothing;
      if (operAfterEndDoc != null)
      {
        if (operAfterEndDoc.Count > 0)
        {
          EndDocAction act;
          foreach (var item in naklMainTableList)
          {
            if (!operAfterEndDoc.TryGetValue(item.CardCode, out act))
              continue;
            if (act == EndDocAction.Burn || act == EndDocAction.Cancel)
            {
              op = act;
              break;
            }
          }
        }
      }


      // Any end action other than Nothing makes ToSignReestrNaklAction skip the partner checks.
      // The call also fills Proto with validation messages and collects the items that failed.
      var docSignTableToSignReestr = ToSignReestrNaklAction(naklMainTableList, false, naklSendOption, createProto, checkForValid, Proto, ref failedList, isBackground, signerChecker, 1, canUsePostamt, op, DontAskQuestionForDocumentsCheck, CheckQuestionConfirmed);

      // On Cancel the registry work has already been done, but nothing is signed or sent.
      if (op == EndDocAction.Cancel)
        return Proto;

      // The failed list can hold the same item more than once, because several checks add to it,
      // so distinct entries are counted. Example: 2 items with failedList [a, a, b] give 2
      // distinct entries, and the method returns. ToSignReestrNaklAction always creates the list
      // for a non-empty input.
      if (naklMainTableList.Count == failedList.Distinct().Count())
        return Proto; //Ни одного документа для отправки

      #region Вытаскиваем юридиков на которых ложится ошибка подписания
      foreach (NaklMainTableItem nair in failedList)
        naklMainTableList.Remove(nair);
      #endregion

      // Add throws on a repeated key, so the list must not contain two items with the same
      // CardCode. The map lets registry rows find their item by CARDCODE.
      Dictionary<long, NaklMainTableItem> naklItems = new Dictionary<long, NaklMainTableItem>();
      foreach (NaklMainTableItem item in naklMainTableList)
        naklItems.Add(item.CardCode, item);

      // Both flags are passed by ref to every SendSingleNaklItem call. The question about
      // attaching documents is therefore asked at most once per run, and the answer applies to all
      // later items.
      bool queryAttachAdd1 = true;
      bool attachAdd1 = false;

      Mailer mailer = new Mailer(Context);
      StringBuilder buer = new StringBuilder();
      // The Signer writes its error text into buer, and that text is copied into the protocol or a
      // message box when signing fails.
      Signer signerForAdd1 = new Signer(Context, signerChecker, buer);
      // When canQuerysKeys is given it overrides isBackground: true allows key prompts, false
      // suppresses them.
      signerForAdd1.IsBackground = canQuerysKeys.HasValue ? !canQuerysKeys.Value : isBackground;
      signerForAdd1.CryptTrans = cryptTrans;
      bool showException = false;

      try
      {
        // EndCryptoTrans and the Mailer disposal sit in the outer finally, so they run after an
        // early return from a signing failure and after a caught exception.
        _Ctx.BeginCryptoTrans();
        try
        {
          // Each entry is one receiver group built by ToSignReestrNaklAction. The whole group is
          // signed first, and then its rows are sent one by one.
          foreach (KeyValuePair<string, DOCSIGNDataTable> item in docSignTableToSignReestr)
          {
            // A signing failure ends the whole send. The buffered error goes to the protocol, or
            // in interactive mode without createProto to at most one message box. The signer's own
            // protocol entries are merged, and StopSign is set.
            if (!signerForAdd1.MakeAllSigns(item.Value, formSubsystem, ZvitInterface.RTFDocumentSignersSide.Main))
            {
              if (buer.Length > 0)
              {
                if (!isBackground)
                {
                  if (createProto)
                    Proto.Add(new RTFDoc.SendMessageProtoItem(0) { Message = buer.ToString(), Failed = true });
                  else if (!showException)
                  {
                    MsgBox.Show(buer.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    showException = true;
                  }
                }
                else
                {
                  Proto.Add(new RTFDoc.SendMessageProtoItem(0) { Message = buer.ToString().Trim(), Failed = true });
                }
              }

              if (signerForAdd1.SendProto?.Count > 0)
                Proto.AddRange(signerForAdd1.SendProto);

              Proto.StopSign = true;
              return Proto;
            }

            // Once StopSign is set, later groups are still signed but their rows are not sent.
            // Only a cancel through sendProgress in interactive mode breaks out of the group loop
            // here.
            if (Proto.StopSign)
            {
              if (isBackground || sendProgress == null || sendProgress.SendCancelled == false)
                continue;
              break;
            }
            


            foreach (DOCSIGNRow row in item.Value)
            {
              // A cancel is checked before each row, so the rows already sent stay sent and the
              // rest of the group is skipped.
              if (!isBackground && sendProgress != null && sendProgress.SendCancelled == true)
              {
                Proto.StopSign = true;
                break;
              }

              long cardCode = row.CARDCODE;

              // The current flags are copied in so that the values SendSingleNaklItem changes can
              // be copied back into Proto afterwards.
              RTFDoc.SendProto storeProto = new RTFDoc.SendProto() { StopSign = Proto.StopSign, AtLeastOneSucc = Proto.AtLeastOneSucc };
              Mailer.SendResult res = SendSingleNaklItem(naklItems[cardCode], isBackground, createProto, checkForValid, checkLicense, row, repsIface, canUsePostamt, naklSendOption, mailer, addrTypeForAdd2, 
                canShowProgress, storeProto, ref queryAttachAdd1, ref attachAdd1);

              // A duplicate rejection of a D2 form over the postamt route is retried by sending
              // that one item again with disableUsePostamt set. The retry uses TaxNetForPartner
              // and cannot use postamt, so it recurses only one level. It reruns the license
              // check, registry preparation and signing, inside the still-open crypto transaction.
              if ((res == Mailer.SendResult.SendErrDuplicate  && NaklFunction.IsD2Form(naklItems[cardCode].FormCode)) && canUsePostamt && !disableUsePostamt)
              {
                // The protocol from the first attempt is replaced, not merged, so only the retry's
                // messages and flags reach Proto.
                storeProto = SendNaklAction(new List<NaklMainTableItem>() { naklItems[cardCode] }, createProto, checkForValid, checkLicense, isBackground, canShowProgress, sendProgress, operAfterEndDoc, signerChecker, DontAskQuestionForDocumentsCheck, CheckQuestionConfirmed,
                   canQuerysKeys, cryptTrans, disableUsePostamt : true);
                if (storeProto != null)
                {
                  Proto.AddRange(storeProto);
                  Proto.StopSign = storeProto.StopSign;
                  Proto.AtLeastOneSucc = storeProto.AtLeastOneSucc;
                }

                // After a retry the counting and status code below is skipped. The loop continues
                // with the next row, or stops when the retry set StopSign.
                if (!Proto.StopSign)
                  continue;
                break;
              } else if (storeProto != null)
              {
                Proto.AddRange(storeProto);
                Proto.StopSign = storeProto.StopSign;
                Proto.AtLeastOneSucc = storeProto.AtLeastOneSucc;
              }

              if (res == Mailer.SendResult.SendOk)
                SendDocCount += 1;

              else if (res == Mailer.SendResult.SendErr)
                repsIface.SaveDocSTT(cardCode, (int)DocSendStt.SentError);


              // SendNo ends the group, and the outer check then ends the whole run.
              if (res == Mailer.SendResult.SendNo || (!isBackground && sendProgress != null && sendProgress.SendCancelled == true))
              {
                Proto.StopSign = true;
                break;
              }
            }

            if (Proto.StopSign == true)
              break;
          }
        }
        catch (Exception exception)
        {
          // Exceptions are not rethrown. They become one failed protocol entry with the full
          // exception text and a log record, and the finally block still closes the crypto
          // transaction.
          Proto.Add(new RTFDoc.SendMessageProtoItem(0) { Message = "Невідома помилка :" + exception.ToString(), Failed = true });
          Logger.LogException("NaklManagerShared.SendNaklAction", exception);
        }
      }
      finally
      {
        _Ctx.EndCryptoTrans();
        mailer.Dispose();
      }
      return Proto;
    }

    /// <summary>
    /// Refreshes partner reference-book data for the documents and splits the items into resolved
    /// and failed. Failed items get the updater's error and resolved EDRPOU and are added to
    /// failedList. Resolved items get the partner EDRPOU and Dept. It returns true when at least
    /// one partner was resolved.
    /// </summary>
    static public bool CheckPartnerExist(List<NaklMainTableItem> naklMainTableList, bool isBackground, bool createProto, RTFDoc.SendProto protocol, ref List<NaklMainTableItem> failedList, 
      bool canUsePostamt, Ctx ctx)
    {
      if (failedList == null)
        failedList = new List<NaklMainTableItem>();

      List<NaklMainTableItem> naklMainTableListOption = naklMainTableList;
      RefBookUpdater RefBookUpdater;
      // Interactive runs use the context's updater; background runs use an automatic-processing
      // updater built on the same context.
      if (!isBackground)
      {
        RefBookUpdater = ctx.GetRefBookUpdater();
      
      }
      else
      {
        RefBookUpdater = new RefBookUpdaterAutoProc(ctx);
      }

      RefBookUpdater.CanUsePostamt = canUsePostamt;

      List<PartnerInfo> partnersInfo = PartnerInfoUpdater.GetPartnerInfoForNaklDocs(naklMainTableListOption);

      Boolean partnerExist = false;

      RefBookUpdater.ProtocolMode = createProto;
      RefBookUpdater.PartnersInfo = partnersInfo;
      RefBookUpdater.Update();
      // The updater's protocol is appended whether or not any partner failed.
      protocol.AddRange(RefBookUpdater.Proto);

      // Items are matched to partner info by CardCode. Only the first matching item is updated,
      // because the loop breaks after it.
      foreach (PartnerInfo partnerInfo in partnersInfo)
      {
        foreach (NaklMainTableItem item in naklMainTableListOption)
        {
          if (item.CardCode == partnerInfo.CardCode)
          {
            if (partnerInfo.IsFailed)
            {
              failedList.Add(item);
              item.Error = partnerInfo.UpdateError;
              item.ResolvedPartnerEdrpou = partnerInfo.EDRPOU;
            }
            else
            {
              item.PartnerEdrpou = partnerInfo.EDRPOU;
              item.PartnerDept = partnerInfo.Dept;
              partnerExist = true;
            }
            break;
          }
        }
      }
      return partnerExist;      
    }

    /// <summary>
    /// Drops from the erroneous list every entry whose CardCode belongs to an action of kind
    /// CORRECTED. The list is passed by ref and changed in place.
    /// </summary>
    static void CheckCorrectedErrors(ref List<ErroneousNaklInfo> erroneousNaklItems, NaklActionList Actions)
    {
      foreach (NaklAction action in Actions)
      {
        if (action.Actions == NaklActionKind.CORRECTED)
        {
          for (int i = 0; i < erroneousNaklItems.Count; i++)
          {
            if (erroneousNaklItems[i].Item.CardCode == action.CardCode)
            {
              erroneousNaklItems.RemoveAt(i);
            }
          }
        }
      }
    }

    /// <summary>
    /// Copies EDRPOU, Dept, IPN and short name from the partner data onto every item with the same
    /// CardCode. No failure state is checked. A null result from the updater leaves all items
    /// untouched.
    /// </summary>
    public static void UpdatePartnerInfo(List<NaklMainTableItem> naklMainTableList)
    {
      List<PartnerInfo> infos = PartnerInfoUpdater.GetPartnerInfoForNaklDocs(naklMainTableList);
      if (infos != null)
      {
        foreach (var info in infos)
        {
          foreach (var item in naklMainTableList)
          {
            if (item.CardCode == info.CardCode)
            {
              item.PartnerEdrpou = info.EDRPOU;
              item.PartnerDept = info.Dept;
              item.PartnerIpn = info.IPN;
              item.PartnerName = info[PartnerField.ShortName];
            }
          }
        }
      }
    }

    /// <summary>
    /// Builds the signing registry. It returns a map from receiver key to a DOCSIGN table holding
    /// one row per document to sign, or null for an empty list. Items that fail any check go to
    /// checkFailedList and get no row. The phases run in this order: partner checks, per-item
    /// signer and field checks, the partner reference-book check, signer-error handling, the
    /// erroneous-document summary, and finally export and registration of each remaining item.
    /// </summary>
    public Dictionary<string, DOCSIGNDataTable> ToSignReestrNaklAction(List<NaklMainTableItem> naklMainTableList, bool ovveride, NaklSendOption naklSendOption, bool createProto, bool checkForValid, RTFDoc.SendProto sendProto, ref List<NaklMainTableItem> checkFailedList, bool isBackground, SignerChecker signerChecker, int exportFilesCount, bool canUsePostamt, 
      EndDocAction endAction, bool DontAskQuestionForDocumentsCheck = false, bool CheckQuestionConfirmed = false)
    {
      if (naklMainTableList.Count == 0)
        return null;

      if (checkFailedList == null)
        checkFailedList = new List<NaklMainTableItem>();

      // запрошенный контекст
      bool checkNaklSigner = CtxDetached.GetMainOrgInstance(_Ctx).CheckNaklSigner;

      // Partner checks run only on the partner route with no end action. Background runs just
      // refresh partner fields. Interactive runs also mark unresolved partners as failed and show
      // the documents without a receiver; that second result does not stop the run.
      if (naklSendOption != NaklSendOption.Gov && endAction == EndDocAction.Nothing)
      {
        if (isBackground)
          UpdatePartnerInfo(naklMainTableList);
        else
        {
          CheckPartnerExist(naklMainTableList, isBackground, createProto, sendProto, ref checkFailedList, canUsePostamt, _Ctx);
          CheckDocsBeforeSign(naklMainTableList);
        }
      }

      IReps repsIface = ObjHelper.GetReps;
      INakl naklIface = ObjHelper.GetNakl;
      IGlobalConfig Config = ObjHelper.GetGlobalConfig;

      Dictionary<string, DOCSIGNDataTable> dict = new Dictionary<string, DOCSIGNDataTable>();

      // Key-cache serials are loaded only for background runs with signer checking on. Only that
      // same condition reads them below, so they are never null where they are used.
      List<string> formSigners = isBackground && checkNaklSigner ? _Ctx.KeysCache.GetSerials() : null;

      List<ErroneousNaklInfo> errorForDocs = new List<ErroneousNaklInfo>();
      bool hasSignerError = false;

      // The documents-check question is asked at most once per call. When it is suppressed,
      // CheckQuestionConfirmed stands in for the answer. Fast signing starts on whenever
      // checkForValid is false.
      bool parseQestionForDocumentsCheck = !DontAskQuestionForDocumentsCheck;
      bool documentsCheckAllow = CheckQuestionConfirmed;
      bool useFastSign = !checkForValid;

      // Partner data collected here is checked in one batch after the loop, not per item.
      List<PartnerInfo> docDatas = new List<PartnerInfo>(); // Collect docDatas for partners checking
      bool firstNakl = true;

      foreach (NaklMainTableItem item in naklMainTableList)
      {
        string RespPersonField = NaklFunction.IsExciseForm(item.FormCode) ? NaklFunction.RespPersonFieldExcise : NaklFunction.RespPersonField;

        // An item with any partner or tax-side send status skips every check in this loop and gets
        // no partner-data entry, but it still goes through the export phase below.
        if (item.SEND_DPA != null || item.SEND_PERSON != null)
        {
          firstNakl = false;
          continue;
        }
        ErorrInfoImpl rpError = null;
        // Проверка серии сертов
        bool toSign = item.NaklType != NaklMoveType.Incoming && !NaklFunction.SkipSignerCheck(item.FormCode) &&
          !NaklFunction.IsIFRS(item.FormCode) && checkNaklSigner;

        // The signer is checked only for items that are not incoming, whose form does not skip the
        // check and is not IFRS, and only when the main organisation has signer checking enabled.
        if (toSign)
        {
          // RPError records whether the signer checker rejected this item. It is read again later
          // to decide failure and which errors to list.
          item.RPError = !signerChecker.AddItem(new SignerInfo(item));

          if (item.RPError)
          {
            hasSignerError = true;
          }

          // In background, a rejected signer is only logged to the protocol. An accepted signer of
          // a NotSent or SignedNotDelivered document also needs one of its acceptable certificates
          // to be present among the cached key serials.
          if (isBackground)
          {
            if (item.RPError)
            {
              sendProto.Add(new RTFDoc.SendMessageProtoItem(item.CardCode) { Message = NaklResource.WrongNaklSigner, Failed = true });
              item.RPError = true;
            }
            else
            {
              List<CertInfo> acceptableCerts = signerChecker.GetAcceptable(item.CardCode);

              bool signerFound = false;
              if (item.SendStt == DocSendStt.SignedNotDelivered || item.SendStt == DocSendStt.NotSent)
              { 
                foreach (CertInfo docCert in acceptableCerts)
                {
                  if (formSigners.Contains(docCert.Serial))
                  {
                    signerFound = true;

                    break;
                  }
                }

                if (!signerFound)
                {
                  String message = NaklResource.ErrorThereIsNoSKey;
                  // The message names the missing certificate by the first acceptable
                  // certificate's SignState. An empty or null list keeps the generic no-key
                  // message.
                  if (acceptableCerts?.Count > 0)
                  {
                    switch (acceptableCerts[0].SignState)
                    {
                      case DocSignState.Director:
                        message = "Не знайдено сертифікат директора";
                        break;
                      case DocSignState.MAINCOUNTER:
                        message = "Не знайдено сертифікат бухгалтера";
                        break;
                      case DocSignState.SIGNINGSTAMP:
                        message = "Не знайдено сертифікат печатки";
                        break;
                      case DocSignState.None:
                        message = "Не знайдено сертифікат співробітника";
                        break;
                    }
                  }

                  sendProto.Add(new RTFDoc.SendMessageProtoItem(item.CardCode) { Message = message, Failed = true });
                  // An item with no usable key is marked failed and skips the rest of the checks,
                  // including the partner-data collection.
                  checkFailedList.Add(item);
                  continue;
                }
              }
            }
          }
          
          // The signer failure becomes an error on the responsible-person field, so it can be
          // merged with the document's other errors and saved with them.
          if (item.RPError)
          {
            rpError = new ErorrInfoImpl(ErrorInfoKind.DialectionError, RespPersonField, DocRst.ErrNNSignerCheckFailed, null);
          }
        }

        // Проверка задекларированных полей
        if (!isBackground)
        {
          // Field checks apply only to unsent documents with a known, non-erroneous status and a
          // non-zero NAKL_TYPE.
          if (item.SendStt == DocSendStt.NotSent && 
            item.Status != DocStatus.IncorrectData &&
            item.Status != DocStatus.Unknown && 
            item.NAKL_TYPE != 0)
          {
            if (parseQestionForDocumentsCheck)
            {
              // Answering No turns on fast signing for the rest of the batch, so later erroneous
              // documents no longer block sending.
              documentsCheckAllow = !isBackground && MsgBox.Show(NaklResource.NaklCheckMsg3, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
              if (!documentsCheckAllow)
                useFastSign = true;
              
              parseQestionForDocumentsCheck = false;
            }

            if (documentsCheckAllow)
            {

              // The signer error is merged into the checker's result. The firstNakl flag is true
              // only for the first document in the list.
              DocErrorInfoList errDocs = CheckUtils.MergeErrors(NaklDocChecker.CheckDoc(_Ctx, item.CardCode, signerChecker, firstNakl), rpError);

              if (errDocs.Count > 0)
                errorForDocs.Add(new ErroneousNaklInfo(item, errDocs));

              // The result is saved even when it is empty, so error records stored earlier for the
              // document are overwritten.
              ObjHelper.GetReps.SaveDocErrorInfo(item.CardCode, errDocs);

              // Если документ ранее был выделен как содержащий ошибки и после автокорректировки в нем уже нет ошибок -
              // ставим ему статус "неизвестно", чтобы пользователь смог обработать его так, как ему нужно.
              // Не учитываем это в предыдущем блоке, т.к. при выключенной проверке накладных сюда и заходить не будем
              if (item.Status == DocStatus.IncorrectData && errDocs.Count == 0)
                ObjHelper.GetReps.SaveDocStatus(item.CardCode, (int)DocStatus.Unknown);
              // Если же в документе после проверки появились ошибки, которых не было раньше - ставим ему статус, что
              // он содержит ошибки и не будет отправляться до их ручного исправления/удаления
              else if (item.Status != DocStatus.IncorrectData && errDocs.Count > 0)
                ObjHelper.GetReps.SaveDocStatus(item.CardCode, (int)DocStatus.IncorrectData);
            }
          }
        }
        else // Если не делали сборо док нфо это означает что отправка из окна журнала. там ошибка уже есть
        {
          // In background, a signer error records the document as rejected, with a state that
          // depends on the route. Setting the flag to false then makes the stored-error cleanup
          // below run for this item.
          if (rpError != null)
            ObjHelper.GetRTFs.AddRejectedDoc(item.CardCode, _Ctx.FirmCode, (int)RTFDocRoute.CenterAndPartner,
              naklSendOption == NaklSendOption.Gov ? (int)DocSendStt.SignedForSend2 : (int)DocSendStt.SignedForSend1, true);

          documentsCheckAllow = false;
        }

        // Если проверку выключили - удаляем все ранее добавленные блоки, содержащие ошибки
        if (!documentsCheckAllow && toSign)
        {
          DocErrorInfoList errs;
          ObjHelper.GetReps.LoadDocErrorInfo(item.CardCode, out errs);

          if (rpError != null)
          {
            if (errs == null)
              errs = new DocErrorInfoList() { rpError };
            else
              errs.Add(rpError);
          }
          else if (errs != null && errs.Count > 0)
          {
            // The loop breaks right after the removal, so enumeration does not continue over the
            // changed list.
            foreach (var errorInfo in errs)
            {
              if (errorInfo.filedName == RespPersonField)
              {
                errs.Remove(errorInfo);
                ObjHelper.GetReps.SaveDocErrorInfo(item.CardCode, errs);
                break;
              }
            }

            // Если был единственной блок ошибок и он был удален - возвращаем статус обратно в "Неизвестно"
            if (errs.Count == 0)
            {
              item.Status = DocStatus.Unknown;
              ObjHelper.GetReps.SaveDocStatus(item.CardCode, (int)item.Status);
            }
          }

          // The remaining errors list the document as erroneous. Status and errors are written
          // only when the stored status is not already IncorrectData.
          if (errs != null && errs.Count > 0)
          {
            errorForDocs.Add(new ErroneousNaklInfo(item, errs));

            if (item.Status != DocStatus.IncorrectData)
            {
              item.Status = DocStatus.IncorrectData;
              ObjHelper.GetReps.SaveDocStatus(item.CardCode, (int)DocStatus.IncorrectData);
              ObjHelper.GetReps.SaveDocErrorInfo(item.CardCode, errs);
            }
          }
        }

        // Сохранение информации о контрагенте для проверки по справочнику
        if (!isBackground && item.SendStt == DocSendStt.NotSent && NaklFunction.IsNaklForm(item.FormCode) && item.CheckPartnerResult != PartnerCheckDocResult.CorrectedInDocument)
        {
          PartnerInfo partnerInfo = new PartnerInfo();
          partnerInfo.CardCode = item.CardCode;
          partnerInfo.FormCode = item.FormCode;
          partnerInfo.DocDate = item.DocDate;

          partnerInfo.EDRPOU = item.PartnerEdrpou;
          partnerInfo.Dept = item.DEPT_POK;
          partnerInfo.IPN = item.PartnerIpn;
          // Both the short and the full name take PartnerName, since the item holds a single name.
          partnerInfo[PartnerField.ShortName] = item.PartnerName;          partnerInfo[PartnerField.FullName] = item.PartnerName;
          partnerInfo[PartnerField.Address] = item.Addr;
          partnerInfo[PartnerField.Phone] = item.Phone;

          partnerInfo.DocCheckResult = item.CheckPartnerResult;

          docDatas.Add(partnerInfo);
        }

        firstNakl = false;
      }

      // After the batch partner check, an item with DifferenceFound fails unless its lookup itself
      // failed.
      NaklDocChecker.CheckDocPartners(_Ctx, docDatas, true);

      foreach (PartnerInfo docData in docDatas)
      {
        if (docData.IsFailed || docData.DocCheckResult != PartnerCheckDocResult.DifferenceFound)
          continue;

        foreach (NaklMainTableItem item in naklMainTableList)
        {
          if (item.CardCode == docData.CardCode)
          {
            checkFailedList.Add(item);
            break;
          }
        }
      }

      // Interactive signer errors may open the correction window when no signer complement is set
      // at all. After that, each item fails if its form's complement is still empty or the checker
      // still marks it failed.
      if (isBackground == false && hasSignerError)
      {
        //Открываетмся окно вручную
        if (signerChecker.IsAllCmplEmpty)
          _Ctx.CorrectSigners(naklMainTableList, checkFailedList, signerChecker);

        foreach (NaklMainTableItem item in naklMainTableList)
        {
          if (signerChecker.IsSignCmplEmpty(item.FormCode))
          {
            checkFailedList.Add(item);
            sendProto.Add(new RTFDoc.SendMessageProtoItem(item.CardCode) { Message = NaklResource.NaklSignCheckImpossible, Failed = true });
          }
          else if (signerChecker.IsFailed(item.CardCode))
          {
            checkFailedList.Add(item);
            sendProto.Add(new RTFDoc.SendMessageProtoItem(item.CardCode) { Message = NaklResource.WrongNaklSigner, Failed = true });
          }
        }
      }

      if (isBackground == false)
      {
        StringBuilder erroneousNaklMsg = new StringBuilder();
        foreach (ErroneousNaklInfo item in errorForDocs)
        {
          if (!item.Item.RPError)
          {
            erroneousNaklMsg.Append(item.Item.DocName + Environment.NewLine);
            foreach (ErorrInfoImpl info in item.ErrorInfoList)
              erroneousNaklMsg.Append(string.Format("\t- {0} : {1}", info.line > 0 ? "рядок " + info.line.ToString() + " " : string.Empty,
                info.errorMessage + Environment.NewLine));
            erroneousNaklMsg.Append(Environment.NewLine + Environment.NewLine);
          }
        }

        // NET_BACK_OFFICE always signs anyway. Otherwise choosing the first dialog button keeps
        // fast signing, and the second marks every listed document as failed.
        if (erroneousNaklMsg.Length > 0)
          useFastSign = Config.PrgSubType == GlobalCfgPrgSubType.NET_BACK_OFFICE ||  _Ctx.CallFrmTextPrm(DateTime.Today.Year, erroneousNaklMsg.ToString(), ZvitSharedResource.CheckResult, new string[] { "Підписати звіти", "Редагувати помилкові" }) == 0;

        // Signer errors fail regardless of the dialog, and Contains prevents adding the same item
        // twice.
        foreach (ErroneousNaklInfo item in errorForDocs)
        {
          if (!useFastSign || item.Item.RPError)
          {
            if (!checkFailedList.Contains(item.Item))
              checkFailedList.Add(item.Item);
          }
        }
      }
      else
      {
        // In background there is no dialog. Erroneous documents fail only on a signer error or
        // when checkForValid is set.
        foreach (ErroneousNaklInfo item in errorForDocs)
        {
          if (item.Item.RPError || checkForValid)
            if (!checkFailedList.Contains(item.Item))
              checkFailedList.Add(item.Item);
        }
      }

      #region Отменяем отправку накладных на которых есть ошибки

      // Export and registration run only for items not yet failed. Failures added during this loop
      // affect only later code.
      foreach (NaklMainTableItem selectedItem in naklMainTableList)
      {
        if (checkFailedList != null && checkFailedList.Contains(selectedItem))
        {
          continue;
        }

        long CodeToDirect = -1;



        // The self-send check applies only with the plain Partner option. The firm is its own
        // partner when the EDRPOU matches and the departments are equal or both empty, unless
        // either IPN is in a non-resident list.
        if (naklSendOption == NaklSendOption.Partner && _Ctx.FirmEDRPOU == selectedItem.PartnerEdrpou)
        {                 
          if (_Ctx.FirmDept == selectedItem.DEPT_POK || String.IsNullOrEmpty(_Ctx.FirmDept) && String.IsNullOrEmpty(selectedItem.DEPT_POK))
          {
            if (Array.IndexOf(NaklConstant.ThisOrgNonResident, selectedItem.FirmIPN) < 0
              && Array.IndexOf(NaklConstant.OtherOrgNonResident, selectedItem.PartnerIpn) < 0)

            {
              sendProto.Add(new RTFDoc.SendMessageProtoItem(selectedItem.CardCode) { Message = NaklResource.ErrNaklPartnerIsCurrentOrg, Failed = true });
              checkFailedList.Add(selectedItem);
              continue;
            }
          }
        }

        // An item needs a partner IPN or EDRPOU, unless it goes to the tax side.
        if (String.IsNullOrEmpty(selectedItem.PartnerIpn) == false ||
            String.IsNullOrEmpty(selectedItem.PartnerEdrpou) == false ||
            (naklSendOption == NaklSendOption.Gov))
        {
          // Outgoing documents are grouped by partner EDRPOU and the others by the firm's own
          // EDRPOU. This key picks the dict group that is signed and sent together.
          string receverIdKey = (selectedItem.NaklType == NaklMoveType.Outcoming) ? selectedItem.PartnerEdrpou : selectedItem.FirmEdrpou;

          // The receiver key must be non-empty unless the route is Gov or an end action is
          // pending. Otherwise the else branch drops every SignedNotDelivered row registered so
          // far and clears the result, and later items still run.
          if (naklSendOption == NaklSendOption.Gov || 
              String.IsNullOrEmpty(receverIdKey) == false || 
              endAction != EndDocAction.Nothing)
          {
            long cardCode = selectedItem.CardCode;
            string origFilenamePartner = null;

            int completedPercentForDPA, completedPercentForPartner;
            // These percentages are used only by the status-restore step below, where -1 and 100
            // count as finished.
            naklIface.GetNaklSendStatuses(selectedItem.CardCode, selectedItem.FormCode, out completedPercentForDPA, out completedPercentForPartner);

            DOCSIGNDataTable docSignTableToSend;
            DOCSIGNDataTable docSign = ObjHelper.GetReps.GetDocumentSigningData(cardCode);
            // Unless override is set, an existing registry row is reused and only its file names
            // are adjusted. Otherwise a new row is built by exporting the document.
            if (ovveride == false && docSign.Count > 0)
            {
              if (naklSendOption != NaklSendOption.Gov)
              {
                // For postamt-eligible forms that are not already signed or in error on the tax
                // side, the partner file name follows the tax-side name.
                if (canUsePostamt && (NaklFunction.IsD2Form(selectedItem.FormCode) || NaklFunction.IsExciseUpdate(selectedItem.FormCode)
                  || NaklFunction.IsFuelExciseInvoice(selectedItem.FormCode) || NaklFunction.IsAlcoExciseInvoice(selectedItem.FormCode))
                  && selectedItem.SEND_DPA != (int)DocSendStt.SignedNotDelivered && selectedItem.SEND_DPA != (int)DocSendStt.SentError)
                {
                  string currentFileName = docSign[0].IsFILENAMENull() ? null : docSign[0].FILENAME;
                  string govFileName = docSign[0].IsGOVFILENMNull() ? null : docSign[0].GOVFILENM;
                  if (currentFileName != govFileName)
                  {
                    docSign[0].FILENAME = docSign[0].GOVFILENM;
                  }
                }
                else if (docSign[0].IsFILENAMENull() || docSign[0].FILENAME.Length != 36)
                {
                  origFilenamePartner = selectedItem.NaklType == NaklMoveType.Incoming ? null : naklIface.GetOrigFilenamePartner(cardCode, false);
                  if (String.IsNullOrEmpty(origFilenamePartner) == true)
                    docSign[0].FILENAME = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
                  else
                    docSign[0].FILENAME = origFilenamePartner;
                }
              }
              else
              {
                // For Gov dimension documents already signed on the server side, the signed body
                // and name are taken from the journal. When extraction fails, the item gets no row
                // at all.
                if ((selectedItem.ProcType == NaklProcSpeciality.SendingWithDimension || 
                      selectedItem.ProcType == NaklProcSpeciality.Dimension) &&
                  selectedItem.NAKL_TYPE == 0 && selectedItem.SendStt == DocSendStt.ComplSignedProvided)
                {
                  if (docSign[0].IsSIGNFILENull())
                  {
                    String fileName;
                    byte[] block;
                    if (!GetIncSignedD2SendDPAData(cardCode, selectedItem.FormCode, CodeToDirect, out fileName, out block))
                      continue;

                    // Подписанный сопроводительный не создаем
                    docSign[0].SIGNFILE = block;
                    docSign[0].SIGNNUM = 0;
                    docSign[0].STATE = (decimal)DocSendStt.SignedNotDelivered;
                    docSign[0].GOVFILENM = fileName;
                    repsIface.SaveDocSignRow(docSign);
                    repsIface.SaveDocSTT(selectedItem.CardCode, (int)DocSendStt.SignedNotDelivered);
                  }
                  else
                  {
                    docSign[0].SIGNNUM = 0;
                    docSign[0].STATE = (decimal)DocSendStt.SignedNotDelivered;
                    repsIface.SaveDocSignRow(docSign);
                  }
                }
                else if (docSign[0].IsGOVFILENMNull() == true)
                {
                  List<ZDocExpItem> govExportFiles = ObjHelper.GetReps.ExportToXmlEx(cardCode, false, WRITE_YOUR_ID.YOURSELF);
                  // A missing export result returns the map built so far and ends the whole loop,
                  // not just this item.
                  if (govExportFiles == null || govExportFiles.Count == 0 || govExportFiles[0] == null)
                    return dict;

                  if (govExportFiles[0].ValidationException != null)
                  {
                    sendProto.Add(new RTFDoc.SendMessageProtoItem(selectedItem.CardCode) { Message = govExportFiles[0].ValidationException.Message, Failed = true });
                    // When checkForValid is on, a structural error marks the document
                    // IncorrectData and skips it. When it is off, the error is shown and the
                    // document is still registered.
                    if (checkForValid)
                    {
                      //не даем отправлять если нарушена структура
                      repsIface.SaveDocStatus(selectedItem.CardCode, (int)DocStatus.IncorrectData);
                      continue;
                    }
                    List<ExportZDocXMLValidationException> validationException = new List<ExportZDocXMLValidationException>() { govExportFiles[0].ValidationException };
                    _Ctx.ShowError(validationException);
                  }

                  docSign[0].GOVFILENM = govExportFiles[0].FileName;
                }

                // On the Gov route, the file name is aligned with the tax-side name before the row
                // is saved.
                string currentFileName = docSign[0].IsFILENAMENull() ? null : docSign[0].FILENAME;
                string govFileName = docSign[0].IsGOVFILENMNull() ? null : docSign[0].GOVFILENM;
                if (currentFileName != govFileName)
                  docSign[0].FILENAME = docSign[0].GOVFILENM;
              }

              // Проверки на возможность отправки ДПА
              {
                // The send status is read before saving the registry row and written back
                // afterwards, because saving may change it. This happens when either route is
                // partly done or the document is incoming. Example: DPA at 50 percent gives a
                // restore; -1 or 100 on both, for an outgoing document, does not.
                DocSendStt? needSttForUpdate = null;
                if (completedPercentForDPA != -1 && completedPercentForDPA != 100 || completedPercentForPartner != -1 && completedPercentForPartner != 100 || selectedItem.NaklType == NaklMoveType.Incoming)
                {
                  needSttForUpdate = (DocSendStt)repsIface.GetDocSendStt(selectedItem.CardCode);
                }
                // The row is saved only when it has changes, and it is then marked unchanged so
                // later imports copy clean rows.
                if (docSign.GetChanges() != null)
                {
                  repsIface.SaveDocInSigningReestr(docSign);
                  docSign.AcceptChanges();
                }
                if (needSttForUpdate != null)
                {
                  repsIface.SaveDocSTT(selectedItem.CardCode, (int)needSttForUpdate.Value);
                }
              }

              docSignTableToSend = docSign;
            }
            else
            {

              // With no reusable row on the Gov route, dimension documents get a fresh row in
              // state SignedNotDelivered built from the server-signed data. The database code
              // returned on saving is copied back into the row.
              if (naklSendOption == NaklSendOption.Gov && 
                (selectedItem.ProcType == NaklProcSpeciality.SendingWithDimension || selectedItem.ProcType == NaklProcSpeciality.Dimension) &&
                selectedItem.NAKL_TYPE == 0)
              {
                String fileName;
                byte[] block;
                if (!GetIncSignedD2SendDPAData(cardCode, selectedItem.FormCode, CodeToDirect, out fileName, out block))
                  continue;

                docSignTableToSend = new DOCSIGNDataTable();
                // Подписанный сопроводительный не создаем
                docSignTableToSend.AddDOCSIGNRow(-1, cardCode, (decimal)DocSendStt.SignedNotDelivered, fileName,
                  block, 0, fileName, 0, 0, 0, null);

                long code = repsIface.SaveDocSignRow(docSignTableToSend);
                repsIface.SaveDocSTT(selectedItem.CardCode, (int)DocSendStt.SignedNotDelivered);
                docSignTableToSend[0].CODE = code;
                docSignTableToSend.AcceptChanges();
              }
              else
              {
                // Perevygruzaemo XML-FAIL i sozdaem novuy naruznyu nakladnuy
                if (naklSendOption != NaklSendOption.Gov &&
                  !(canUsePostamt && (NaklFunction.IsD2Form(selectedItem.FormCode) || NaklFunction.IsExciseUpdate(selectedItem.FormCode) || 
                  NaklFunction.IsFuelExciseInvoice(selectedItem.FormCode) || NaklFunction.IsAlcoExciseInvoice(selectedItem.FormCode))
                    && selectedItem.SEND_DPA != (int)DocSendStt.SignedNotDelivered && selectedItem.SEND_DPA != (int)DocSendStt.SentError))
                {
                  origFilenamePartner = naklIface.GetOrigFilenamePartner(cardCode, false);
                  if (String.IsNullOrEmpty(origFilenamePartner) == true)
                    origFilenamePartner = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
                }

                List<ZDocExpItem> exportFiles = new List<ZDocExpItem>();
                try
                {
                  try
                  {
                    // The inner catch rethrows the innermost of two wrapped exceptions when both
                    // levels exist, so an export exception wrapped twice reaches the
                    // ExportZDocXMlException handler. Other types leave the method.
                    exportFiles = ObjHelper.GetReps.ExportToXmlEx(cardCode, selectedItem.FormCode, false, WRITE_YOUR_ID.YOURSELF, false, exportFilesCount);
                    DocErrorInfoList docErrors = null;

                    if (exportFiles[0].ValidationException != null)
                    {
                      if (isBackground)
                      {
                        sendProto.Add(new RTFDoc.SendMessageProtoItem(selectedItem.CardCode) { Message = "Перевірка: " + exportFiles[0].ValidationException?.ToString(), Failed = true });
                      }

                      // Stored errors are merged only for documents already marked IncorrectData;
                      // otherwise the list starts empty.
                      if (selectedItem.Status == DocStatus.IncorrectData)
                        ObjHelper.GetReps.LoadDocErrorInfo(selectedItem.CardCode, out docErrors);

                      if (docErrors == null)
                        docErrors = new DocErrorInfoList();

                      if (exportFiles[0].ValidationException.ErrorCollection != null)
                      {
                        foreach (string error in exportFiles[0].ValidationException.ErrorCollection)
                        {
                          String[] parts = error.Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);
                          String filename = String.Empty;
                          int? line = null;
                          String message = String.Empty;
                          if (parts.Length == 3)
                          {
                            filename = parts[0];
                            try { line = Convert.ToInt32(parts[1]); }
                            catch { }
                            message = parts[2];
                          }
                          else if (parts.Length == 2)
                          {
                            filename = parts[0];
                            message = parts[1];
                          }
                          else
                          {
                            message = parts[0];
                          }

                          // An older error for the same field and line is replaced instead of
                          // duplicated.
                          for (int i = 0; i < docErrors.Count; i++)
                          {
                            if (docErrors[i].filedName == filename && line == docErrors[i].line)
                            {
                              docErrors.RemoveAt(i);
                              break;
                            }
                          }

                          ErorrInfoImpl errorInfo = new ErorrInfoImpl(ErrorInfoKind.DialectionError, filename, message, line);
                          // A schema message mentioning nillable and nil is replaced with a fixed
                          // prompt to fill in the person who prepared the invoice.
                          if (errorInfo.errorMessage.Contains("nillable") && errorInfo.errorMessage.Contains("nil"))
                          {
                            errorInfo.errorMessage = "Заповніть поле особи, яка склала податкову накладну";
                          }
                          docErrors.Add(errorInfo);
                        }
                      }                  

                      if (docErrors.Count > 0)
                        repsIface.SaveDocErrorInfo(selectedItem.CardCode, docErrors);       

                      // The status becomes IncorrectData whenever export validation fails. The
                      // item is skipped only when fast signing is off.
                      ObjHelper.GetReps.SaveDocStatus(selectedItem.CardCode, (int)DocStatus.IncorrectData);

                      //не даем отправлять если нарушена структура
                      if (!useFastSign)
                        continue;
                    }
                  }
                  catch (Exception e)
                  {
                    throw e?.InnerException?.InnerException ?? e;
                  }
                }
                catch (ExportZDocXMlException e)
                {
                  // An export exception is shown only in interactive protocol mode. exportFiles
                  // then stays empty, so the next check skips the item.
                  if (isBackground == false && createProto)
                    MsgBox.Show(e.GetBaseException().Message);
                }

                if (exportFiles == null || exportFiles.Count == 0 || exportFiles[0] == null)
                  continue;

                // When no partner name was set earlier, the exported file's own name is used.
                if (string.IsNullOrEmpty(origFilenamePartner))
                  origFilenamePartner = exportFiles[0].FileName;

                // A body returned as a server stream is first read from the temporary file, and
                // the stream is closed after registration.
                if (exportFiles[0].ServerStream != null)
                {
                  IProgress Progress = DMFEnvironment.GetObject<IProgress>();

                  exportFiles[0].FileBody = Progress.ReadTempFileStream(exportFiles[0].ServerStream.StreamID);

                  docSignTableToSend = ObjHelper.GetReps.SetDocumentToSigningReestr(cardCode, exportFiles[0].FileBody, origFilenamePartner, null, exportFiles[0].FileName);

                  ObjHelper.GetReps.CloseServerStream(exportFiles[0].ServerStream);
                }

                // A missing body throws out of the whole method, not just for this item.
                if (exportFiles[0].FileBody == null)
                  throw new Exception("FileBody is empty");

                docSignTableToSend = ObjHelper.GetReps.SetDocumentToSigningReestr(cardCode, exportFiles[0].FileBody, origFilenamePartner, null, exportFiles[0].FileName);
              }

            }


            // Only the first row of the item's table is copied into its receiver group. A null key
            // is stored under the empty string.
            if (docSignTableToSend.Count > 0)
            {
              DOCSIGNDataTable docSignTablePerOrg;

              if (dict.TryGetValue(receverIdKey ?? String.Empty, out docSignTablePerOrg) == false)
              {
                docSignTablePerOrg = new DOCSIGNDataTable();
                dict.Add(receverIdKey ?? String.Empty, docSignTablePerOrg);
              }

              docSignTablePerOrg.ImportRow(docSignTableToSend[0]);
            }
          }
          else
          {
            // Удаляем все подписанные документы из реестра
            foreach (var docSignTablePerOrg in dict)
            {
              foreach (DOCSIGNRow docSign in docSignTablePerOrg.Value)
              {
                if (docSign.STATE == (decimal)DocSendStt.SignedNotDelivered)
                  ObjHelper.GetReps.DeleteFromDocSigningReestr((long)docSign.CODE, docSign.CARDCODE);
              }
            }
            dict.Clear();

          }
        }
        else
          sendProto.Add(new RTFDoc.SendMessageProtoItem(selectedItem.CardCode) { Message = "в документі не вказаний контрагент", Failed = true });
      }
      #endregion

      return dict;
    }

    /// <summary>
    /// Sends one signed registry row to its partner and returns the mail result. It may attach
    /// matching additional documents, chooses between the postamt route (signed file as is) and an
    /// EDI container, and may add a receipt (.RPL) item. A postamt duplicate is retried once as an
    /// EDI container. The result is then processed at once or parked as ready-for-crypt.
    /// </summary>
    private Mailer.SendResult SendSingleNaklItem(NaklMainTableItem naklMainTableItem, bool isBackground, bool createProto, bool checkForValid, bool checkLicense,  DOCSIGNRow docSignRowFromGrp, IReps repsIface, bool canUsePostamt, NaklSendOption naklSendOption, 
      Mailer mailer, MailAddrType addrTypeForAdd2, bool canShowProgress, RTFDoc.SendProto sendProto, ref bool queryAttachAdd1, ref bool attachAdd1)
    {
      List<ExpItemInfo> expItems = null;
      bool showException = false;
      List<ExportZDocXMLValidationException> validationExceptions = null;
      IGlobalConfig Config = ObjHelper.GetGlobalConfig;
      string clientIp = null;
      Mailer.SendResult result = Mailer.SendResult.SendNo;

      // Matching additional documents are looked up only in interactive runs, so background sends
      // never attach them.
      List<long> d2Ids = null;
      if (!isBackground)
        d2Ids = ObjHelper.GetNakl.GetDod1CorrespToNakl(naklMainTableItem.CardCode, _Ctx.FirmCode);

      long CardCode = naklMainTableItem.CardCode;
      NaklProcSpeciality pSpec = ObjHelper.GetNakl.GetProcSpeciality(CardCode);
      bool isAddInfoDp = (NaklFunction.IsD2Form(naklMainTableItem.FormCode) || NaklFunction.IsExciseUpdate(naklMainTableItem.FormCode)) && pSpec == NaklProcSpeciality.SendingWithDimension;
      bool hasD2ToAdd1 = false;

      DOCSIGNDataTable docSignTableSrc = null;
      DOCSIGNDataTable docSignTableToAdd1 = null;

      if (d2Ids != null && d2Ids.Count > 0)
      {
        // The attach question uses the ref flags shared across the run, so it is asked once and
        // the answer applies to every item.
        if (queryAttachAdd1)
        {
          // "Для обраних накладних в системі знайдені Додатки 1. Прив'язати ці документи при відправці?
          if (MsgBox.Show(NaklResource.NaklCheckMsg5, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            attachAdd1 = true;

          queryAttachAdd1 = false;
        }

        if (attachAdd1)
        {
          foreach (long naklID in d2Ids)
          {
            // Each additional document is registered. When it has validation errors and the user
            // declines, its registry entry is removed and its status goes back to NotSent.
            repsIface.SetDocumentToSigningReestrEx(naklID, false, out expItems, out docSignTableSrc, out showException, out validationExceptions);
            if (validationExceptions != null && validationExceptions.Count > 0)
            {
              if (SafeShowValidationErrors(validationExceptions) == false)
              { // Убираем Д1 из реестра
                repsIface.DeleteDocSign(null, naklID, true);
                repsIface.SaveDocSTT(naklID, (int)DocSendStt.NotSent);
                docSignTableSrc = null;
              }
            }

            if (docSignTableSrc != null && docSignTableSrc.Count > 0)
            {
              if (docSignTableToAdd1 == null)
                docSignTableToAdd1 = new DOCSIGNDataTable();
              docSignTableToAdd1.ImportRow(docSignTableSrc[0]);
              hasD2ToAdd1 = true;
            }
          }
        }
      }


      // Importing copies the group row, so renaming FILENAME here does not touch the group table.
      DOCSIGNDataTable docSignTableToSend = new DOCSIGNDataTable();


      docSignTableToSend.ImportRow(docSignRowFromGrp);
      DOCSIGNRow docSignRow = docSignTableToSend[0];
      if (docSignRow.IsGOVFILENMNull() == false)
        docSignRow.FILENAME = docSignRow.GOVFILENM;

      // When additional documents are attached and the partner status is one of the tax-side
      // stages, the document gets a new file name. The additional documents are then signed with a
      // separate Signer on _Ctx.
      if (hasD2ToAdd1 && d2Ids != null && d2Ids.Count > 0)
      {
        if (naklMainTableItem.SEND_PERSON == (int)NaklStatus.SignedForSend2 || naklMainTableItem.SEND_PERSON == (int)NaklStatus.GovRecieving
          || naklMainTableItem.SEND_PERSON == (int)NaklStatus.GovRecievingRefuse || naklMainTableItem.SEND_PERSON == (int)NaklStatus.GovRecievingConfirm)
        {
          docSignRow.FILENAME = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
          ObjHelper.GetReps.SaveDocSignRow(docSignTableToSend);
        }

        if (docSignTableToAdd1 != null && docSignTableToAdd1.Count > 0)
        {
          Signer signer = new Signer(_Ctx, ZFormPartSubSys.Invoice_IN);
          signer.MakeAllSigns(docSignTableToAdd1, SubSystems.RepNaklFK, ZvitInterface.RTFDocumentSignersSide.Main);
        }
      }

      // *** Обычная отправка документа ***
      string receiverEdrpou = naklMainTableItem.PartnerEdrpou;

      Mailer.SendBlockRecipientList sendIndex = new Mailer.SendBlockRecipientList();
      Mailer.SendBlockRecipient sendItem = null;

      byte[] block = null;

      bool usePostamt = false;
      // The postamt route is ruled out for PN, old excise, inventory, refill, waybill and IFRS
      // forms, and for documents already signed or in error on the tax side.
      bool canSendViaPostamt = !NaklFunction.IsPNForm(naklMainTableItem.FormCode) &&
        !NaklFunction.IsOldExciseInvoice(naklMainTableItem.FormCode) && !NaklFunction.IsInventoryAct(naklMainTableItem.FormCode) && !NaklFunction.IsRefillRequest(naklMainTableItem.FormCode)
        && !NaklFunction.IsWaybill(naklMainTableItem.FormCode) && !NaklFunction.IsIFRS(naklMainTableItem.FormCode)
        && naklMainTableItem.SEND_DPA != (int)DocSendStt.SignedNotDelivered && naklMainTableItem.SEND_DPA != (int)DocSendStt.SentError;

      // For a rejected document the rule is widened again. Excise invoices and updates qualify
      // unless they are incoming dimension documents; other forms qualify only as PN forms or as
      // D2 documents.
      if (!canSendViaPostamt)
      {
        if (NaklFunction.IsExciseInvoice(naklMainTableItem.FormCode) || NaklFunction.IsExciseUpdate(naklMainTableItem.FormCode))
        {
          if (pSpec != NaklProcSpeciality.SendingWithDimension || naklMainTableItem.NaklType != NaklMoveType.Incoming)
            canSendViaPostamt = true;
        }
        else
        {
          SDoc sDoc = SignSettHelper.GetSDocTypeByFormCode(naklMainTableItem.FormCode);
          canSendViaPostamt = NaklFunction.IsPNForm(naklMainTableItem.FormCode) || sDoc == SDoc.NakladnaD2;
        }
      }
      
      if (canUsePostamt && canSendViaPostamt)
      {
        block = docSignRow.SIGNFILE;
        usePostamt = true;
      }

      // An outgoing D2 to GovSite that could go by postamt, but without postamt permission, is
      // refused with SendErr before anything is sent.
      if (naklMainTableItem.NaklType == NaklMoveType.Outcoming && NaklFunction.IsD2Form(naklMainTableItem.FormCode)
        && addrTypeForAdd2 == MailAddrType.GovSite && canSendViaPostamt && canUsePostamt == false)
      {
        sendProto.Add(new RTFDoc.SendMessageProtoItem(naklMainTableItem.CardCode)
        { Message = NaklResource.ErrorSendViaGNAU });
        return Mailer.SendResult.SendErr;
      }

      // Outside the postamt route the body is an EDI container built from the document packet. It
      // is marked as a replacement when the last operation was GovRecieving over TaxNetForPartner
      // and the status is below SentAndDelivered or is SignedNotDelivered or SignedForSend2.
      if (usePostamt == false)
      {
        NaklPacketData packet = ObjHelper.GetNakl.GetNaklDataPacket(docSignRow.CARDCODE, _Ctx.IdUser);
        if (packet == null)
        {
          throw new FormattedException("Could'n create packet from the document with cardcode: {0}", docSignRow.CARDCODE);
        }
        bool replacement = repsIface.CheckDocLastOperRcvType(CardCode, (int)NaklStatus.GovRecieving, MailAddrType.TaxNetForPartner)
       && ((naklMainTableItem.SendStt < DocSendStt.SentAndDelivered)
        || (naklMainTableItem.SendStt == DocSendStt.SignedNotDelivered)
        || (naklMainTableItem.SendStt == DocSendStt.SignedForSend2));
        block = CreateEDIContainer(docSignRow.CARDCODE, packet,
          naklMainTableItem.NaklType == NaklMoveType.Incoming, replacement);
      }

      if (block != null && block.Length > 0)
      {
        sendItem = new Mailer.SendBlockRecipient(docSignRow.FILENAME, block, receiverEdrpou);

        sendItem.CardCode = CardCode;

        // With spec-op pushing on the EDI route, an existing original partner name marks the item
        // as sent again and gives it a new spec-op name. Otherwise only NAKL_TYPE 0 D2 forms not
        // from before 2015 get a spec-op name.
        if (usePostamt == false && naklSendOption == NaklSendOption.PartnerWithSpecOpPushing)
        {
          if (ObjHelper.GetNakl.GetOrigFilenamePartner(sendItem.CardCode, false) != null)
          {
            sendItem.SendMessageAgain = true;
            sendItem.SpecOpFilename = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
          }
          else if (naklMainTableItem.NAKL_TYPE == 0 && !NaklFunction.IsD2FormBef2015(naklMainTableItem.FormCode) && NaklFunction.IsD2Form(naklMainTableItem.FormCode))
          {
            sendItem.SpecOpFilename = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
          }
        }

        sendItem.UsePostamt = usePostamt;
        sendItem.Dept = naklMainTableItem.PartnerDept;

        sendItem.SDoc = (short)ZvitInterface.SignSettHelper.GetSDocTypeByFormCode(naklMainTableItem.FormCode);
        sendItem.DocVer = ObjHelper.GetReps.GetDocSignVer(CardCode);

        // Reference-book check flags and route stage are set only off the postamt route. The stage
        // is Default when the document has no tax-side status yet, and KMGoing otherwise.
        if (!usePostamt)
        {
          PartnerCheckDocResult docResult = ObjHelper.GetRTFs.GetCentralRefBookCheckFlag(CardCode, naklMainTableItem.FormCode);
          if (docResult != PartnerCheckDocResult.Unkwnon)
            sendItem.PartnerCheckResult = (int)docResult;

          if (naklMainTableItem.SEND_DPA == null)
            sendItem.RouteStage = (int)RTFDocRouteStage.Default;
          else
            sendItem.RouteStage = (int)RTFDocRouteStage.KMGoing;
        }

        if (naklSendOption != NaklSendOption.Gov && docSignRow.IsGOVFILENMNull()==false)    
          sendItem.GovFileName = docSignRow.GOVFILENM;

        sendItem.SendStt = naklMainTableItem.SendStt;
        sendItem.PortalCode = repsIface.GetPortalCode(CardCode);
        sendItem.CharCode = naklMainTableItem.CHARCODE;
        sendItem.DocName = naklMainTableItem.DocName;

        sendItem.SendMain = naklMainTableItem.SendMain;
        sendIndex.Add(sendItem);

        // On the postamt route, a packet whose first receipt has a body adds a second item named
        // from the document file. For example, abc.xml becomes ABC.RPL. sendItem is then restored,
        // so the result lookup below uses the document item.
        if (usePostamt && !isAddInfoDp)
        {
          NaklPacketData packet = ObjHelper.GetNakl.GetNaklDataPacket(CardCode, _Ctx.IdUser);
          if (packet.KvtData?.Count > 0 && packet.KvtData[0].Body != null)
          {
            var docSendItem = sendItem;
            String _filename = docSignRow.FILENAME.ToUpper().Replace(".XML", ".RPL");
            byte[] blockKVT = CreateEDIContainer(docSignRow.CARDCODE, packet,
              naklMainTableItem.NaklType == NaklMoveType.Incoming, false);

            sendItem = new Mailer.SendBlockRecipient(_filename, blockKVT, receiverEdrpou);
            sendItem.CardCode = CardCode;

            sendItem.UsePostamt = usePostamt;
            sendItem.Dept = naklMainTableItem.PartnerDept;

            sendItem.SDoc = (short)ZvitInterface.SignSettHelper.GetSDocTypeByFormCode(naklMainTableItem.FormCode);
            sendItem.DocVer = ObjHelper.GetReps.GetDocSignVer(CardCode);

            if (naklSendOption != NaklSendOption.Gov && docSignRow.IsGOVFILENMNull() == false)
              sendItem.GovFileName = _filename;

            sendItem.SendStt = naklMainTableItem.SendStt;
            sendItem.PortalCode = repsIface.GetPortalCode(CardCode);
            sendItem.CharCode = naklMainTableItem.CHARCODE;
            sendItem.DocName = naklMainTableItem.DocName;

            sendItem.SendMain = naklMainTableItem.SendMain;

            sendIndex.Add(sendItem);
            sendItem = docSendItem;
          }
        }
      }
      else
      {
        // An empty body is logged and reported as a failure without calling the Mailer.
        Logger.LogError("NaklManagerShared.SendSingleNaklItem", $"FILENAME: {docSignRow.FILENAME}");
        sendProto.Add(new RTFDoc.SendMessageProtoItem(naklMainTableItem.CardCode) { Message = NaklResource.UnknownError, Failed = true });

        return Mailer.SendResult.SendErr;
      }


      MailHeader addHdr = new MailHeader(false, Config.InteropMode == PrgInteropMode.OneC, 1);
      addHdr.HdrKvtDocType = MailHeader.KvtDocType.NakladnaKUPK;
      Mailer.SendBlockResultList sendResult = new Mailer.SendBlockResultList();
      // result starts as SendOk. Only the immediate path overwrites it, so a parked
      // ready-for-crypt item returns SendOk.
      result = Mailer.SendResult.SendOk;

      sendResult =
        mailer.SendBlock(new SendParams(sendIndex, MailAddrType.TaxNetForPartner) { RcvId = receiverEdrpou, SoEnabled = true, AddHdr = addHdr, HideMsgBoxes = createProto, RefreshView = !canShowProgress, HideResultSendMsgBox = !canShowProgress });
      if (sendResult.Count == 0)
        throw new Exception("Internal error: mailer.SendBlock(...) result is empty");

      // A missing encryption certificate returns at once, without a protocol entry or journal
      // record here.
      if (sendResult.ContainsValue(Mailer.SendResult.SendNoCiferCert))
        return Mailer.SendResult.SendNoCiferCert;
      // A postamt duplicate where neither the .XML nor the .RPL item succeeded is resent once as a
      // non-postamt EDI container. The second send's results replace the first.
      if (usePostamt && sendResult.ContainsValue(Mailer.SendResult.SendErrDuplicate) && !isAddInfoDp)
      {
        bool gnasXMLDocSended = sendResult.Any(x => x.Value == Mailer.SendResult.SendOk && x.Key.EndsWith(".XML", StringComparison.OrdinalIgnoreCase));
        bool gnasKVDDocSended = sendResult.Any(x => x.Value == Mailer.SendResult.SendOk && x.Key.EndsWith(".RPL", StringComparison.OrdinalIgnoreCase));

        if (!gnasXMLDocSended && !gnasKVDDocSended)
        {
          sendIndex.Clear();
          NaklPacketData packet = ObjHelper.GetNakl.GetNaklDataPacket(docSignRow.CARDCODE, _Ctx.IdUser);
          if (packet == null)
          {
            throw new FormattedException("Could'n create packet from the document with cardcode: {0}", docSignRow.CARDCODE);
          }
          bool replacement = repsIface.CheckDocLastOperRcvType(CardCode, (int)NaklStatus.GovRecieving, MailAddrType.TaxNetForPartner)
          && ((naklMainTableItem.SendStt < DocSendStt.SentAndDelivered)
           || (naklMainTableItem.SendStt == DocSendStt.SignedNotDelivered)
           || (naklMainTableItem.SendStt == DocSendStt.SignedForSend2));

          block = CreateEDIContainer(docSignRow.CARDCODE, packet,
            naklMainTableItem.NaklType == NaklMoveType.Incoming, replacement);

          if (block != null && block.Length > 0)
          {
            sendItem = new Mailer.SendBlockRecipient(docSignRow.FILENAME, block, receiverEdrpou);

            sendItem.CardCode = CardCode;

            if (naklSendOption == NaklSendOption.PartnerWithSpecOpPushing)
            {
              if (ObjHelper.GetNakl.GetOrigFilenamePartner(sendItem.CardCode, false) != null)
              {
                sendItem.SendMessageAgain = true;
                sendItem.SpecOpFilename = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
              }
              else if (naklMainTableItem.NAKL_TYPE == 0 && !NaklFunction.IsD2FormBef2015(naklMainTableItem.FormCode) && NaklFunction.IsD2Form(naklMainTableItem.FormCode))
              {
                sendItem.SpecOpFilename = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
              }
            }

            sendItem.UsePostamt = false;
            sendItem.Dept = naklMainTableItem.PartnerDept;

            sendItem.SDoc = (short)ZvitInterface.SignSettHelper.GetSDocTypeByFormCode(naklMainTableItem.FormCode);
            sendItem.DocVer = ObjHelper.GetReps.GetDocSignVer(CardCode);

            PartnerCheckDocResult docResult = ObjHelper.GetRTFs.GetCentralRefBookCheckFlag(CardCode, naklMainTableItem.FormCode);
            if (docResult != PartnerCheckDocResult.Unkwnon)
              sendItem.PartnerCheckResult = (int)docResult;
            if (naklMainTableItem.SEND_DPA == null)
              sendItem.RouteStage = (int)RTFDocRouteStage.Default;
            else
              sendItem.RouteStage = (int)RTFDocRouteStage.KMGoing;

            if (naklSendOption != NaklSendOption.Gov && docSignRow.IsGOVFILENMNull() == false)
              sendItem.GovFileName = docSignRow.GOVFILENM;

            sendItem.SendStt = naklMainTableItem.SendStt;
            sendItem.PortalCode = repsIface.GetPortalCode(CardCode);
            sendItem.CharCode = naklMainTableItem.CHARCODE;
            sendItem.DocName = naklMainTableItem.DocName;

            sendItem.SendMain = naklMainTableItem.SendMain;
            sendIndex.Add(sendItem);
          }
          else
          {
            Logger.LogError("NaklManagerShared.SendSingleNaklItem", $"FILENAME: {docSignRow.FILENAME}");
            sendProto.Add(new RTFDoc.SendMessageProtoItem(naklMainTableItem.CardCode) { Message = NaklResource.UnknownError, Failed = true });
            return Mailer.SendResult.SendErr;
          }

          addHdr = new MailHeader(false, Config.InteropMode == PrgInteropMode.OneC, 1);
          addHdr.HdrKvtDocType = MailHeader.KvtDocType.NakladnaKUPK;
          sendResult = new Mailer.SendBlockResultList();
          result = Mailer.SendResult.SendOk;

          sendResult =
          mailer.SendBlock(new SendParams(sendIndex, MailAddrType.TaxNetForPartner) { RcvId = receiverEdrpou, SoEnabled = true, AddHdr = addHdr, HideMsgBoxes = createProto, RefreshView = !canShowProgress, HideResultSendMsgBox = !canShowProgress });

        }
      }

      // When the context collects ready-for-crypt blocks and finds this file's block, everything
      // needed for ProcessSendPartnerResult is stored in its ContinuationProps and the result is
      // handled later.
      var readyForCrypt = _Ctx.CollectReadyForCryptBlocks ? _Ctx.ReadyForCryptDocs.FindByFileName(sendItem.FileName, MailAddrType.TaxNetForPartner) : null;

      if (readyForCrypt == null)
        result = ProcessSendPartnerResult(sendProto, sendResult[sendItem.FileName], sendItem.ErrorMessage, sendItem.WarnMessage, 
          naklMainTableItem.CardCode, sendItem.EDRPOU, sendItem.Dept, sendItem.FileName, sendItem.MsgWay, sendItem.Block, (NaklStatus?)naklMainTableItem.SEND_DPA,
          (NaklStatus?)naklMainTableItem.SEND_PERSON, d2Ids, isBackground, naklMainTableItem.PERTYPE, naklMainTableItem.PERDATE, naklMainTableItem.DocName, naklMainTableItem.CHARCODE, clientIp);
      else
      {
        readyForCrypt.CardCode = naklMainTableItem.CardCode;
        readyForCrypt.ContinuationProps.CharCode = naklMainTableItem.CHARCODE;
        readyForCrypt.ContinuationProps.DocName = naklMainTableItem.DocName;
        readyForCrypt.ContinuationProps.DocSignCode = (long)docSignRow.CODE;
        readyForCrypt.ContinuationProps.ErrorMessage = sendItem.ErrorMessage;
        readyForCrypt.ContinuationProps.FileName = sendItem.FileName;
        readyForCrypt.ContinuationProps.IgnoreRoute = naklMainTableItem.IgnoreRoute;
        readyForCrypt.ContinuationProps.IsBackground = isBackground;
        readyForCrypt.ContinuationProps.MsgWay = sendItem.MsgWay;
        readyForCrypt.ContinuationProps.Block = sendItem.Block;
        readyForCrypt.ContinuationProps.NaklStatusDPA = (NaklStatus?)naklMainTableItem.SEND_DPA;
        readyForCrypt.ContinuationProps.NaklStatusPartner = (NaklStatus?)naklMainTableItem.SEND_PERSON;
        readyForCrypt.ContinuationProps.PerDate = naklMainTableItem.PERDATE;
        readyForCrypt.ContinuationProps.PerType = naklMainTableItem.PERTYPE;
        readyForCrypt.ContinuationProps.ReceiverEdrpou = sendItem.EDRPOU;
        readyForCrypt.ContinuationProps.Additions1 = d2Ids;
        readyForCrypt.ContinuationProps.WarnMessage = sendItem.WarnMessage;

        readyForCrypt.ContinuationProps.Type = ContinualtionType.SendNaklPartner;

        docSignTableToSend.Dispose();
        docSignTableToSend = null;

        return result;
      }

      docSignTableToSend.Dispose();
      docSignTableToSend = null;

      return result;
    

    }

    /// <summary>
    /// Turns one partner send result into journal records, status changes and protocol entries, and
    /// returns the result unchanged. It is called right after sending, or later from stored
    /// continuation data. SendNo and SendErr end after the error handling.
    /// </summary>
    public Mailer.SendResult ProcessSendPartnerResult(RTFDoc.SendProto sendProto, Mailer.SendResult sendResult, string errorMessage, string warnMessage, long cardCode, string edrpou, string dept, string fileName, ExchangeMsgWay msgWay, byte[] block, NaklStatus? sendDPA, NaklStatus? sendPartner, List<long> additions1, bool isBackground, 
      EPeriodType perType, DateTime perDate, string docName, string charCode, string clientIp)
    {
      IReps repsIface = ObjHelper.GetReps;
      IDFDocs rtfDocs = DMFEnvironment.GetObject<IDFDocs>();

      // A missing encryption certificate only adds a protocol message.
      if (sendResult == Mailer.SendResult.SendNoCiferCert)
      {
        sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = "Не знайдено сертифікат шифрування", Failed = true, MsgWay = msgWay });
        return sendResult;
      }

      if (sendResult != Mailer.SendResult.SendOk && string.IsNullOrEmpty(errorMessage) == false)
      {
        if (sendResult != Mailer.SendResult.SendNo)
        {
          Encoding encoding = Encoding.GetEncoding(1251);
          // A SentError journal entry is written only once per document; a second failure adds
          // just the protocol message. The error text is stored encoded in code page 1251.
          if (repsIface.CheckDocHasOperation(cardCode, (int)DocSendStt.SentError) == false)
          {
            long attemptCode = repsIface.AddCardJournalOperWithSendStt(cardCode, fileName, OperFileType.NakDocVypysn, DocSendStt.SentError, null, encoding.GetBytes(errorMessage), null, (int)RTFDocRoute.CenterAndPartner, edrpou, null, _Ctx.UserLogin, msgWay, null, null, clientIp);
            if (!string.IsNullOrEmpty(dept))
              ObjHelper.GetReps.UpdateCardJrnOperPartnerData(attemptCode, dept, edrpou);
          }
        }

        sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = errorMessage, Failed = true });
      }
      // What remains past this point is SendOk, SendErrDuplicate and any other result value.
      if (sendResult == Mailer.SendResult.SendNo || sendResult == Mailer.SendResult.SendErr)
        return sendResult;

      DocSendStt docSendStt = DocSendStt.SentAndDelivered;


      // A non-duplicate result records delivery with the sent block and queues the document for
      // central processing when it has no send status on either side. It also marks attached
      // additional documents delivered and sets the tax-side status to SignedForSend2.
      if (sendResult != Mailer.SendResult.SendErrDuplicate)
      {
        long cardJrnOperCode = repsIface.AddCardJournalOperWithSendStt(cardCode, fileName, OperFileType.NakDocVypysn, 
          docSendStt, "", block, null, (int)RTFDocRoute.CenterAndPartner, edrpou, null, _Ctx.UserLogin, msgWay, null, null, clientIp);

        if (string.IsNullOrEmpty(dept) == false)
          ObjHelper.GetReps.UpdateCardJrnOperPartnerData(cardJrnOperCode, dept, edrpou);

        if (sendDPA == null && sendPartner == null)
        {
          rtfDocs.DirectAddToInProc(new long[] { cardCode }, _Ctx.FirmCode, (int)RTFDocRoute.CentralOnly, (int)NNXchgMode.Default);
        }
        if (additions1 != null)
          foreach (long cardCode2 in additions1)
            ObjHelper.GetReps.SaveDocSTT(cardCode2, (int)DocSendStt.SentAndDelivered);

        ObjHelper.GetNakl.SetNaklSendStatus(cardCode, null, NaklStatus.SignedForSend2);
      }
      else if (sendPartner == null) // Если отправка в ДПС
      {
        string msg = NaklResource.RejectedDuplicate;
        long cardJrnOperCode = repsIface.AddCardJournalOperWithSendStt(cardCode, fileName, OperFileType.NakDocVypysn, DocSendStt.SignAndSendError, "", Encoding.GetEncoding(1251).GetBytes(msg), null, (int)RTFDocRoute.CenterAndPartner, edrpou, null, _Ctx.UserLogin, msgWay, null, null, clientIp);

        if (string.IsNullOrEmpty(dept) == false)
          ObjHelper.GetReps.UpdateCardJrnOperPartnerData(cardJrnOperCode, dept, edrpou);
      }


      // Interactive runs report every result: duplicates as failed, and anything else as success
      // with a DocShipped event. Background runs add a message only for SendOk.
      if (isBackground == false)
      {
        if (sendResult == Mailer.SendResult.SendErrDuplicate)
          sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = "документ з таким іменем файлу вже був відправлений раніше контрагенту.", Failed = true });
        else
        {
          string eventString = PeriodInfo.GetPeriodAnsiName(perDate, perType, true) + " " + charCode + " " + docName;
          ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.DocShipped, eventString, _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode, null);
          sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = "успішно відправлено контрагенту.", MsgWay = ObjHelper.GetRTFs.GetMsgWay(cardCode, MailAddrType.TaxNetForPartner), WarnMessage = warnMessage });
        }
      }
      else if (sendResult == Mailer.SendResult.SendOk)
        sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = "Відправлено контрагенту успішно", MsgWay = ObjHelper.GetRTFs.GetMsgWay(cardCode, MailAddrType.TaxNetForPartner), WarnMessage = warnMessage });

      return sendResult;
    }

    /// <summary>
    /// Builds the EDI container: a GOV_XML root holding the signed document, with receipts,
    /// additional documents, XBRL with its signatures and signature images nested under it. Header
    /// keys are added after the nested items.
    /// </summary>
    public byte[] CreateEDIContainer(long cardCode, NaklPacketData packet, bool isIncoming, bool replacement)
    {
      EDIMessage.MsgItem govXmlItem = new EDIMessage.MsgItem(EDIMessage.MsgItemType.GOV_XML);
      govXmlItem.Body = packet.DocSignData;
      EDIMessage container = new EDIMessage(govXmlItem);

      // KvtData may be null. Dod1Data, Images and the XBRL signature lists are enumerated without
      // a check, so the packet must supply them.
      if(packet.KvtData != null)
      foreach (NaklKvtData kvt in packet.KvtData)
      {
        EDIMessage.MsgItem govKvtItem = new EDIMessage.MsgItem(EDIMessage.MsgItemType.GOV_KVT);
        govXmlItem.AddNested(govKvtItem);
        govKvtItem.Body = kvt.Body;
        govKvtItem.HeaderItems = new Dictionary<string, string>();
        // Each receipt carries its operation type. RETURNED and FIN are added only when set to
        // true.
        govKvtItem.HeaderItems.Add("OPERTYPE", ((int)kvt.OperType).ToString());
        if (kvt.IsReturned == true)
          govKvtItem.HeaderItems.Add("RETURNED", "1");
        if (kvt.IsFinKvt == true)
          govKvtItem.HeaderItems.Add("FIN", "1");
      }

      foreach (byte[] d1 in packet.Dod1Data)
      {
        EDIMessage.MsgItem d1Item = new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_ATTACHMENT);
        govXmlItem.AddNested(d1Item);
        d1Item.HeaderItems = new Dictionary<string, string>();
        d1Item.HeaderItems.Add("KIND", "D1");
        d1Item.Body= d1;
      }
      
      if(packet.XBRL != null)
      {
        EDIMessage.MsgItem xbrlItem = new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_ATTACHMENT);
        govXmlItem.AddNested(xbrlItem);
        xbrlItem.HeaderItems = new Dictionary<string, string>();
        xbrlItem.HeaderItems.Add("KIND", "XBRL");
        xbrlItem.HeaderItems.Add("FILENAME", packet.XBRLfilename);        
        xbrlItem.Body = packet.XBRL;
        // XBRLP7S and XBRLP7SCertInfo are read in parallel by index, so they must be the same
        // length. Line breaks in the certificate info become a character reference so the value
        // fits in one header line.
        for (int i = 0; i < packet.XBRLP7S.Count; i++)
        {
          var p7s = packet.XBRLP7S[i];
          EDIMessage.MsgItem p7sItem = new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_ATTACHMENT_SIGN);
          xbrlItem.AddNested(p7sItem);
          p7sItem.Body = p7s;
          p7sItem.HeaderItems = new Dictionary<string, string>();
          p7sItem.HeaderItems.Add("CERTINFO", packet.XBRLP7SCertInfo[i].Replace("\r\n", "&#x0D;"));
        }
      }

      foreach (SignImageInfo image in packet.Images)
      {
        EDIMessage.MsgItem sgnItem = new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_SIGN_IMAGE);
        govXmlItem.AddNested(sgnItem);
        sgnItem.HeaderItems = new Dictionary<string, string>();
        sgnItem.HeaderItems.Add("SIGNSTATE", ((int)image.SignState).ToString());
        sgnItem.HeaderItems.Add("DRFO", image.Drfo);
        sgnItem.HeaderItems.Add("POS", image.PosName);
        sgnItem.Body = image.Data;
      }

      govXmlItem.HeaderItems = new Dictionary<string, string>();
      if (packet.AutoSwitch == true)
      {
        govXmlItem.HeaderItems.Add("AUTOSW", "1");
        govXmlItem.HeaderItems.Add("AUTOSWINT", packet.AutoSwitchInterval.ToString());
        govXmlItem.HeaderItems.Add("AUTOSWTP", packet.AutoSwitchMsgType.ToString());
      }
      if (packet.DocOutId != null)
      {
        govXmlItem.HeaderItems.Add("QRYPRINT","1");
        govXmlItem.HeaderItems.Add("OUTID", packet.DocOutId);
      }
       
      if (String.IsNullOrEmpty(packet.GrpId) == false)
          govXmlItem.HeaderItems.Add("GRPID", packet.GrpId);

      // An incoming document carries the file name it originally arrived under, when one is known.
      if(isIncoming == true)
      {
        // Подставляем имя для нашего входящего документа, в котором он пришел. Нужно из-за формирования имени файла
        // тому, кто нам отдавал нехорошо, когда мы ему присылаем имя неправильное
        String origFilename = ObjHelper.GetNakl.GetOrigFilenamePartner(cardCode, true);
        if (String.IsNullOrEmpty(origFilename) == false)
          govXmlItem.HeaderItems.Add("ORIGFILENAME", origFilename);
      }
      
      if(replacement == true)
        govXmlItem.HeaderItems.Add("REPLACE", "1");

      // Extra fields that clash with a key already present get an underscore suffix. For example,
      // a field GRPID becomes GRPID_ when GRPID was set from the packet.
      foreach (KeyValuePair<string, string> field in packet.NotPresentedInGNAUFields)
      {
        string fieldKey = field.Key;
        if (govXmlItem.HeaderItems.ContainsKey(fieldKey))
          fieldKey += "_";
        govXmlItem.HeaderItems.Add(fieldKey, field.Value);
      }

      return container.ToBlock();
    }

    /// <summary>
    /// Shows the validation messages under the firm EDRPOU, firm name, client label and version,
    /// and asks whether to sign and send anyway. It returns true only for Yes.
    /// </summary>
    bool SafeShowValidationErrors(List<ExportZDocXMLValidationException> exceptions)
    {
      IGlobalConfig config = ObjHelper.GetGlobalConfig;
      String client = config.InteropMode == PrgInteropMode.OneC ? "\r\n1CZvit " : "\r\nM.E.DOC ";
      StringBuilder result = new StringBuilder();
      result.Append(_Ctx.FirmEDRPOU + " " + _Ctx.FirmName + client + config.Version + Environment.NewLine);
      foreach (ExportZDocXMLValidationException exception in exceptions)
      {
        result.AppendLine(exception.Message);
      }
      result.AppendLine();
      result.AppendLine("Виконати підписання і відправку документа?");
      return MsgBox.Show(result.ToString(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>
    /// Extracts a server-signed document from its ComplSignedProvided journal data. When
    /// cardJrnCode is not positive, as with the -1 passed by its callers, the operation is looked
    /// up first. It peels signature, file-packing and timestamp layers until a mail header parses,
    /// then returns its payload and original file name.
    /// </summary>
    public static bool GetIncSignedD2SendDPAData(long cardCode, long formCode,long cardJrnCode, out string fileName, out byte[] block)
    {
      fileName = null;
      block = null;
      //Для того чтобы знать здесь ли документ был подписан сервером и в каком варианте документ был подписан
      //делаем следующее
      IReps repsIface = DMF.Config.DMFEnvironment.GetObject<IReps>();
      if (cardJrnCode <= 0)
        cardJrnCode = repsIface.GetCardJournalOperCode(cardCode, DocSendStt.ComplSignedProvided);


      byte[] buffer =  repsIface.GetCardJournalData(cardJrnCode);

      bool exceptionFound = false;

      // No journal data means failure, with both out values left null.
      if (buffer == null)
        return false;

      int exc = USCErrCond.S_OK;
      byte[] inBody = buffer;

      USCBuffType bodyType = UniCryptWrapper.Buffer_GetType(inBody);
      block = inBody;
      byte[] outBody;
      // exceptionFound is set only when the header parses. It both ends the loop and is the return
      // value, so an unknown layer stops the loop with false.
      while (!exceptionFound && exc == USCErrCond.S_OK && bodyType!=USCBuffType.UNKNOWN)
      {
        switch (bodyType)
        {
          case USCBuffType.ASN1:
            MailHeader hd = new MailHeader();
            

            if (hd.ParseBlock(inBody, out outBody))
            {
              inBody = outBody;
              block = inBody;
              fileName = hd.GetValue(MailHeader.HeaderKeys.OrigFileName, String.Empty);
              exc = USCErrCond.S_OK;

              exceptionFound = true;

            }
            else
              exc = 12;
            break;
          case USCBuffType.DETACHED:
          case USCBuffType.CADESATTR_OID:
          case USCBuffType.PKCS7_OID:

            String issuer;
            byte[] serial;
            exc = Mailer.SkipSign(inBody, out outBody, out issuer, out serial);
            inBody = outBody;
            break;
          case USCBuffType.FILE:
            exc = Mailer.UnpackBlock(inBody, out outBody);
            inBody = outBody;
            break;
          case USCBuffType.TIMESTAMP_REQ:
          case USCBuffType.TIMESTAMP_RESP:
          case USCBuffType.TIMESTAMP_BASE64:
            exc = Mailer.SkipTimestamp(inBody, out outBody);
            inBody = outBody;
            break;
          default:
            exc = 14;

            break;
        }

        bodyType = UniCryptWrapper.Buffer_GetType(inBody);
      }

      if (exc != USCErrCond.S_OK)
        return false;


      return exceptionFound;


    }

    /// <summary>
    /// Lists the documents that have no receiver and shows them in one window. For invoice forms
    /// the EDRPOU is taken from the firm when outgoing and from the partner otherwise, falling back
    /// to a lookup by IPN. Other forms need a partner EDRPOU. It returns true when nothing was
    /// listed.
    /// </summary>
    public bool CheckDocsBeforeSign(List<NaklMainTableItem> naklMainTableList)
    {
      List<String> ids = new List<string>();

      foreach (NaklMainTableItem item in naklMainTableList)
      {
        if (NaklFunction.IsNaklForm(item.FormCode))
        {
          string edrpou = (item.NaklType == NaklMoveType.Outcoming) ? item.FirmEdrpou : item.PartnerEdrpou;
          string ipn = item.NAKL_TYPE == 0 ? item.FirmIPN : item.PartnerIpn;
          string partName=null;
          if (string.IsNullOrEmpty(edrpou) && !string.IsNullOrEmpty(ipn))
            edrpou = ObjHelper.GetIPartner.GetEdrpouByIPN(ipn, _Ctx.FirmCode, ref partName);

          if (String.IsNullOrEmpty(edrpou))
            ids.Add(item.DocName);
        }
        else if (string.IsNullOrEmpty(item.PartnerEdrpou))
          ids.Add(item.DocName);
      }

      if (ids.Count > 0)
        _Ctx.ShowFormAbsentIPN(ids, "Не вказаний отримувач");

      return ids.Count < 1;
    }

    /// <summary>
    /// Puts the inserted text before a trailing period, or appends it. Example: "Done." with " now"
    /// gives "Done now.".
    /// </summary>
    string InsertMessageToResStr(string resStr, string insertingString)
    {
      if (resStr.EndsWith("."))
        return resStr.Insert(resStr.Length - 1, insertingString);
      else
        return resStr + insertingString;
    }
    /// <summary>
    /// Entry point for sending to the tax side. In order it runs the license check, sorts the
    /// caller's list, prepares the registry, and splits the rows into invoices and excise
    /// documents. It signs each kind under its own subsystem within one crypto transaction, then
    /// sends invoices and excise documents with one Mailer.
    /// </summary>
    public RTFDoc.SendProto SendNaklToDPAAction(List<NaklMainTableItem> naklMainTableList, bool isBackground, long govAddrBookId, bool checkForValid, bool checkLicense,
      bool createProto, SendingMsgCounters counters = null, int exportFilesCount = 1,  MAILSERVERSRow mailSettings = null, FolderExportCounters folderExportCounters = null, bool canShowProgress = false, bool canQuerysKeys = false, ISwitchableSendProgress sendProgress = null, Dictionary<long, EndDocAction> operAfterEndDoc = null, SignerChecker signerChecker = null, bool DontAskQuestionForDocumentsCheck = false, bool CheckQuestionConfirmed = false, Guid? cryptTrans = null)
    {
      RTFDoc.SendProto Proto = new RTFDoc.SendProto();

      if (naklMainTableList.Count == 0)
        return Proto;

      // запрошенный контекст
      Ctx Context = CtxDetached.GetMainOrgInstance(_Ctx);

      if (signerChecker == null)
        signerChecker = Context.SignerChecker;

      if (canShowProgress && sendProgress != null)
        sendProgress.SafeShowWait(NaklResource.DocPreparing);

      if (!CheckNaklGovSendLicense(naklMainTableList, checkLicense))
        return Proto;

      // Sorting by CardCode must come before SplitNalkExciseDocSign, whose binary search depends
      // on it. The caller's list is reordered in place.
      naklMainTableList.Sort(_NaklTabComparer);

      Dictionary<string, DOCSIGNDataTable> dict;
      if (SetNaklToSignReestr(naklMainTableList, checkForValid, createProto, exportFilesCount, canQuerysKeys, operAfterEndDoc, signerChecker,
        DontAskQuestionForDocumentsCheck, CheckQuestionConfirmed, Proto, out dict) == EndDocAction.Cancel)
        return Proto;

      DOCSIGNDataTable docSignTableNakl;
      DOCSIGNDataTable docSignTableAkcise;

      SplitNalkExciseDocSign(naklMainTableList, dict, out docSignTableNakl, out docSignTableAkcise);

      if (docSignTableNakl.Count == 0 && docSignTableAkcise.Count == 0)
        return Proto;

      // Signing stops at the first failed kind, so excise documents are not signed when invoice
      // signing fails. The transaction is closed before any mail is sent.
      _Ctx.BeginCryptoTrans();
      try
      {
        if (docSignTableNakl.Count > 0 && !SignNaklGovSend(Context, SubSystems.RepNaklFK, docSignTableNakl,
          canQuerysKeys, signerChecker, Proto, createProto, cryptTrans))
          return Proto;

        if (docSignTableAkcise.Count > 0 && !SignNaklGovSend(Context, SubSystems.RepAKC, docSignTableAkcise,
          canQuerysKeys, signerChecker, Proto, createProto,cryptTrans))
          return Proto;
      }
      finally 
      {
        _Ctx.EndCryptoTrans();
      }

      using (Mailer mailer = new Mailer(Context))
      {
        //Отсылаем накладные
        if (docSignTableNakl.Count != 0)
          SendGovSignedNakl(naklMainTableList, docSignTableNakl, ref govAddrBookId, mailer, canQuerysKeys, counters, mailSettings,
            folderExportCounters, canShowProgress, Proto);

        //Отсылаем акцизные накладные
        if (docSignTableAkcise.Count != 0)
          SendGovSignedNakl(naklMainTableList, docSignTableAkcise, ref govAddrBookId, mailer, canQuerysKeys, counters, mailSettings,
            folderExportCounters, canShowProgress, Proto);
      }

      return Proto;
    }

    /// <summary>
    /// Same per-CHARCODE check as the partner path, but the subsystem depends on the form. Excise
    /// requests that fail retry under RstRegistrat. Returns false after showing the first failure.
    /// </summary>
    private bool CheckNaklGovSendLicense(List<NaklMainTableItem> naklMainTableList, bool checkLicense)
    {
      List<string> checkedCharCodes = new List<string>();
      ExeCryptor.KeyChkResult res;
      IGlobalConfig conf = ObjHelper.GetGlobalConfig;
      ExeCryptor.IProtect key = DMF.Config.DMFEnvironment.GetObject<ExeCryptor.IProtect>();

      if (checkLicense)
      {
        foreach (NaklMainTableItem naklMainTableItem in naklMainTableList)
        {
          if (_Ctx.CheckIsDocOpenInEFORM(naklMainTableItem.CardCode))
          {
            // Документ відкрито в іншій вкладці! Дана операція неможлива.
            MsgBox.Show("Документ відкрито в іншій вкладці! Дана операція неможлива.");
            return false;
          }

          if (checkedCharCodes.Contains(naklMainTableItem.CHARCODE))
            continue;

          SubSystems _sub = NaklFunction.IsNaklForm(naklMainTableItem.FormCode) ? SubSystems.RepNaklFK :  SubSystems.RepAKC;
          res = key.CanProcessDocDate(_Ctx.FirmCode, naklMainTableItem.CHARCODE,
            naklMainTableItem.PERDATE, 0, ResourceLifeTimeManager.IsNetRealization, _sub, conf.InteropMode == PrgInteropMode.OneC);

          if (res != ExeCryptor.KeyChkResult.NoError && NaklFunction.IsExciseRequest(naklMainTableItem.FormCode))
            res = key.CanProcessDocDate(_Ctx.FirmCode, naklMainTableItem.CHARCODE,
              naklMainTableItem.PERDATE, 0, ResourceLifeTimeManager.IsNetRealization, SubSystems.RstRegistrat, conf.InteropMode == PrgInteropMode.OneC);

          if (res == ExeCryptor.KeyChkResult.NoError && conf.InteropMode == PrgInteropMode.OneC)
            if (!key.CanRunModule(_Ctx.FirmCode, SubSystems.RstRegistrat))
              res = ExeCryptor.KeyChkResult.PRGOFF;

          if (res != ExeCryptor.KeyChkResult.NoError)
          {
            MsgBox.Show(res == ExeCryptor.KeyChkResult.InvalidCompl ? ZvitSharedResource.CmplInvalid : _Ctx.GetWarnMessage(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
          }

          checkedCharCodes.Add(naklMainTableItem.CHARCODE);
        }
      }

      return true;
    }

    /// <summary>
    /// Finds the first Burn or Cancel end action, in the same way as the partner path. It then
    /// prepares the registry on the Gov route with postamt off, treating the run as background
    /// whenever keys may not be queried.
    /// </summary>
    private EndDocAction SetNaklToSignReestr(List<NaklMainTableItem> naklMainTableList, bool checkForValid, bool createProto, int exportFilesCount, bool canQuerysKeys, 
      Dictionary<long, EndDocAction> operAfterEndDoc, SignerChecker signerChecker, bool DontAskQuestionForDocumentsCheck, bool CheckQuestionConfirmed, RTFDoc.SendProto sendProto, out Dictionary<string, DOCSIGNDataTable> dict)
    {
      List<NaklMainTableItem> checkFailedList = null;
      EndDocAction operAfterEndDocLoc = EndDocAction.Nothing;
      if (operAfterEndDoc != null)
      {
        if (operAfterEndDoc.Count > 0)
        {
          EndDocAction act;
          foreach (var item in naklMainTableList)
          {
            if (!operAfterEndDoc.TryGetValue(item.CardCode, out act))
              continue;
            if (act == EndDocAction.Burn || act == EndDocAction.Cancel)
            {
              operAfterEndDocLoc = act;
              break;
            }
          }
        }
      }

      dict = ToSignReestrNaklAction(naklMainTableList, false, NaklSendOption.Gov, createProto, checkForValid, sendProto,
          ref checkFailedList, !canQuerysKeys, signerChecker, exportFilesCount, false, operAfterEndDocLoc, DontAskQuestionForDocumentsCheck, CheckQuestionConfirmed);
      return operAfterEndDocLoc;
    }

    /// <summary>
    /// Sorts registry rows into invoice and excise tables by the form of the matching item. It
    /// finds the item through a binary search on a reusable dummy item, and a row whose CardCode is
    /// not in the list is dropped. A null map gives two empty tables.
    /// </summary>
    private void SplitNalkExciseDocSign(List<NaklMainTableItem> naklMainTableList, Dictionary<string, DOCSIGNDataTable> dict, out DOCSIGNDataTable nakl, out DOCSIGNDataTable excise)
    {
      NaklMainTableItem _DummyNmi = new NaklMainTableItem();
      nakl = new DOCSIGNDataTable();
      excise = new DOCSIGNDataTable();
      if (dict == null)
        return;
      foreach (KeyValuePair<string, DOCSIGNDataTable> item in dict)
        foreach (DOCSIGNRow row in item.Value)
        {
          _DummyNmi.CardCode = row.CARDCODE;
          int index = naklMainTableList.BinarySearch(_DummyNmi, _NaklTabComparer);
          if (index >= 0)
          {
            if (NaklFunction.IsExciseForm(naklMainTableList[index].FormCode))
            {
              excise.ImportRow(row);
              excise.AcceptChanges();
            }
            else
            {
              nakl.ImportRow(row);
              nakl.AcceptChanges();
            }
          }

        }
    }

    /// <summary>
    /// Signs one table. On failure, the signer's buffered text goes to the protocol when keys may
    /// not be queried or on NET_BACK_OFFICE, and then only with createProto; otherwise it goes to a
    /// message box. The signer's protocol entries are merged, and false is returned.
    /// </summary>
    private bool SignNaklGovSend(Ctx context, SubSystems subSys, DOCSIGNDataTable signTable,
      bool canQuerysKeys, SignerChecker signerChecker, RTFDoc.SendProto sendProto, bool createProto, Guid? cryptTrans)
    {
      StringBuilder buer = new StringBuilder();


      Signer signer = new Signer(context, signerChecker, buer);
      signer.IsBackground = !canQuerysKeys;
      signer.CryptTrans = cryptTrans;
      if (!signer.MakeAllSigns(signTable, subSys, ZvitInterface.RTFDocumentSignersSide.Main))
      {
        if (buer.Length > 0)
          if (!canQuerysKeys || ObjHelper.GetGlobalConfig.PrgSubType==GlobalCfgPrgSubType.NET_BACK_OFFICE)
          {
            if (createProto)
              sendProto.Add(new RTFDoc.SendMessageProtoItem(0) { Message = buer.ToString().Trim(), Failed = true });
          }
          else
            MsgBox.Show(buer.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);

        if (signer.SendProto?.Count > 0)
          sendProto.AddRange(signer.SendProto);

        return false;
      }
      return true;
    }

    /// <summary>
    /// Sends each item's signed rows over TaxNet, one item at a time. The first address-book id the
    /// Mailer assigns is kept in govAddrBookId for later sends. Only the first result of each send
    /// is processed, or parked when the context collects ready-for-crypt blocks.
    /// </summary>
    private void SendGovSignedNakl(List<NaklMainTableItem> naklMainTableList, DOCSIGNDataTable signTable, ref long govAddrBookId, Mailer mailer, bool canQuerysKeys, 
      SendingMsgCounters counters, MAILSERVERSRow mailSettings, FolderExportCounters folderExportCounters, bool canShowProgress, RTFDoc.SendProto sendProto)
    {
      foreach (NaklMainTableItem naklMainTableItem in naklMainTableList)
      {
        // The status is read before sending, so a SendNo result can put it back.
        DocSendStt oldStt = (DocSendStt)ObjHelper.GetReps.GetDocSendStt(naklMainTableItem.CardCode);
        Mailer.SendRecipientList sendIndex = new Mailer.SendRecipientList();

        foreach (DOCSIGNRow row in signTable)
        {
          if (row.CARDCODE == naklMainTableItem.CardCode)
          {
            var item = new Mailer.SendRecipient((long)row.CODE, String.Empty);

            if (govAddrBookId >= 0)
              item.AddrBookId = govAddrBookId;

            item.fileName = row.IsFILENAMENull() ? null : row.FILENAME;

            sendIndex.Add(item);
          }
        }

        if (sendIndex.Count != 0)
        {
          Mailer.SendResultList sendResultList = mailer.Send(new SendParams(sendIndex, MailAddrType.TaxNet) { HideMsgBoxes = !canQuerysKeys
            , HideResultSendMsgBox = true, Counters = counters, MailSettings = mailSettings, FolderExportCounters = folderExportCounters, RefreshView = !canShowProgress });

          foreach (Mailer.SendRecipient item in sendIndex)
            if (govAddrBookId < 0 && item.AddrBookId.HasValue)
              govAddrBookId = item.AddrBookId.Value;

          if (sendResultList.Count > 0)
          {
            if (_Ctx.CollectReadyForCryptBlocks == false)
              ProcessSendGOVResult(sendProto, sendResultList.ElementAt(0).Value, 
                 naklMainTableItem.PERTYPE, naklMainTableItem.PERDATE, naklMainTableItem.CHARCODE, naklMainTableItem.CardCode, naklMainTableItem.DocName,
                 !canQuerysKeys, (NaklStatus?)naklMainTableItem.SEND_DPA, (NaklStatus?)naklMainTableItem.SEND_PERSON, sendIndex[0].ErrorMessage, naklMainTableItem.IgnoreRoute, mailSettings);
            else
            {
              var readyForCrypt = _Ctx.ReadyForCryptDocs.FindByFileName(sendIndex[0].fileName, MailAddrType.TaxNet);
              if (readyForCrypt == null) throw new Exception("Cannot find ready for crypt bock");

              readyForCrypt.ContinuationProps.PerType = naklMainTableItem.PERTYPE;
              readyForCrypt.ContinuationProps.PerDate = naklMainTableItem.PERDATE;
              readyForCrypt.ContinuationProps.CharCode = naklMainTableItem.CHARCODE;
              readyForCrypt.CardCode = naklMainTableItem.CardCode;
              readyForCrypt.ContinuationProps.DocName = naklMainTableItem.DocName;
              readyForCrypt.ContinuationProps.IsBackground = !canQuerysKeys;
              readyForCrypt.ContinuationProps.NaklStatusDPA = (NaklStatus?)naklMainTableItem.SEND_DPA;
              readyForCrypt.ContinuationProps.NaklStatusPartner = (NaklStatus?)naklMainTableItem.SEND_PERSON;
              readyForCrypt.ContinuationProps.ErrorMessage = sendIndex[0].ErrorMessage;
              readyForCrypt.ContinuationProps.IgnoreRoute = naklMainTableItem.IgnoreRoute;
              readyForCrypt.ContinuationProps.MailSettings = mailSettings;
              readyForCrypt.ContinuationProps.Type = ContinualtionType.SendDPA;
            }

          }

          // SendNo restores the earlier status and stops the loop, so later items are not sent.
          if (sendResultList.ContainsValue(Mailer.SendResult.SendNo))
          {
            ObjHelper.GetReps.SaveDocSTT(naklMainTableItem.CardCode, (int)oldStt);
            break;
          }

        }

      }
    }

    /// <summary>
    /// Applies one tax-side send result. SendOk logs the DocShipped event and a success message. It
    /// queues the document either for continuation (route chosen by ignoreRouteType) when it has no
    /// status on either side, or when its partner exchange code is missing or NoXchg. It also sets
    /// AtLeastOneSucc. SendErr marks SentError. Other values besides the missing certificate are
    /// ignored.
    /// </summary>
    public void ProcessSendGOVResult(RTFDoc.SendProto sendProto, Mailer.SendResult result,
      EPeriodType perType, DateTime perDate, string charcode, long cardCode, string docName, bool isBackground, NaklStatus? sendDpa, NaklStatus? sendPartner, string errorMessage, IgnoreRouteType ignoreRouteType, MAILSERVERSRow mailSettings)
    {
      IDFDocs rtfDocs = DMFEnvironment.GetObject<IDFDocs>();

      switch (result)
      {
        case Mailer.SendResult.SendOk:
          string eventString = PeriodInfo.GetPeriodAnsiName(perDate, perType, true) + " " + charcode + " " + docName;
          ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.DocShipped, eventString, _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode, null);
          sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = "було успішно відправлено в ДПС.", MsgWay = isBackground ? ExchangeMsgWay.Backgroung : ObjHelper.GetRTFs.GetMsgWay(cardCode, MailAddrType.TaxNet) });
          if (sendDpa == null && sendPartner == null)
          {
            NNXchgMode route = ignoreRouteType == IgnoreRouteType.KMtoFD
              ? NNXchgMode.NNContinuationFD 
              : NNXchgMode.NNContinuationKM;
            rtfDocs.DirectAddToInProc(new long[] { cardCode }, _Ctx.FirmCode, (int)RTFDocRoute.GovOnly, (int)route);

          }
          else if (sendPartner != null)
          {
            DFXchgCode? nnXchgCode = rtfDocs.GetCurXchgCode(_Ctx.FirmCode, cardCode, SDoc.NakladnaSch, RTFDocRoute.CenterAndPartner);
            if (nnXchgCode == null || nnXchgCode == DFXchgCode.NoXchg)
            {
              rtfDocs.DirectAddToInProc(new long[] { cardCode }, _Ctx.FirmCode, (int)RTFDocRoute.GovOnly, (int)NNXchgMode.Default);
            }

          }
          sendProto.AtLeastOneSucc = true;
          break;

        case Mailer.SendResult.SendErr:
          ObjHelper.GetReps.SaveDocSTT(cardCode, (int)DocSendStt.SentError);
          // Without mail settings, the error is reported only when the Mailer supplied text. With
          // mail settings, the message says the document was saved to disk instead.
          if (mailSettings is null)
          {
            if (string.IsNullOrEmpty(errorMessage) == false) // Если в MsgDoorList есть сообщения -> выводим их в результаты отправки
              sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = errorMessage, Failed = true });
          }
          else
            sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = "документ було збережено на диску." });
          break;

        case Mailer.SendResult.SendNoCiferCert:
          sendProto.Add(new RTFDoc.SendMessageProtoItem(cardCode) { Message = "Не знайдено сертифікат шифрування", Failed = true });
          break;
        default:
          break;
      }


    }
  }
}
