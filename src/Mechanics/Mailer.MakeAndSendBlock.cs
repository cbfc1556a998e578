/*
 * Sends one prepared document block to a recipient by one of several routes. It can hold the block
 * for later batch encryption, sign it and post it through the postamt service, write it to an
 * outgoing folder, push it over a direct connection to the special-operator server, or mail it.
 * SendBlock chooses the route, MakeBlockForSend builds the encrypted block and may wrap it in a
 * special-operator block, SendBlockBySODirect turns direct-send return codes into errors or
 * warnings, and SendBlockByMail runs the mail send on a worker thread. LoadCertFromSO asks the
 * special operator for certificates using the organisation key picked by GetOrgCertPwd. Because
 * specOpUse is passed by ref, SendBlock can downgrade a failed direct send to a mail send within
 * the same call.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows.Forms;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.DocFlowPostamtSupport;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitShared.Services;

#endregion

namespace ZvitShared.Mechanics
{
  public partial class Mailer
  {
    /// <summary>
    /// Returns SendOk, SendErr, SendErrDuplicate or SendErrOldVersion. Exceptions are caught and
    /// become SendErr. specOpUse can come back changed from YesUseDirect to YesUseMail or
    /// SendDirectErr when the recipient has no direct service, so the caller sees which route was
    /// actually tried.
    /// </summary>
    private SendResult SendBlock(SendContext sendContext, IZMail mailIntf, ref SpecOpUse specOpUse, string charCode,
      MailHeader mailHdr,
      string fileName, string answerID, long cardCode, MailAddrBookDS.ADDRBOOKRow addrRow, string rcvEDRPOU, string rcvDEPT,
      List<byte[]> rcvCertifLst, byte[] msgData, bool isSOAnsw, bool isFinalAnsw, out string errMessage,
      out ExchangeMsgWay sendWay,
      SendRecipient signId, ZFormPart part, ISendRecipient sendRecipient, bool AskUserChangeSDOSett = true,
      string specOpFileName = null,FolderExportCounters folderExportCounters = null, bool sendMessageAgain = false, bool usePostamt = false,
      string govFileName = null, bool multisidedWayOfExchange = false )
    {
      byte[] msgBlock;
      var ret = false;
      // Recipients that get only a link have no mail address; for all others the RCVEMAIL column
      // of the address-book row must be present.
      string msgToAddr = sendRecipient.OnlyHref ? string.Empty : addrRow["RCVEMAIL"].ToString();
      var conf = ObjHelper.GetGlobalConfig;
      var reps = DMFEnvironment.GetObject<IReps>();
      SendResult? sndRetRes = null;
      var newSendAddress = false;
      // newSendAddress is set only for multisided exchange whose header has no RCVADDITIONALID. It
      // is stored with collected documents and makes the direct send include contacts.
      if (multisidedWayOfExchange && string.IsNullOrEmpty(mailHdr.GetValue(MailHeader.HeaderKeys.RCVADDITIONALID)))
        newSendAddress = true;
      errMessage = null;
      ret = false;
      sendWay = ExchangeMsgWay.NULL;
      try
      {
        Logger.LogInfo(className + "SendBlock", "Відправка файла: " + fileName);
        _Ctx.UpdateWaitCaption(sendContext.WaitObject, MailResource.WaitMakeMsgBlock);

        string msgOpToAddr;
        var formcode = reps.GetFormCodeByCardCode(cardCode);
        byte[] uncrData;

        // In collect mode nothing is transmitted: the data is queued for batch encryption and
        // SendOk is returned with sendWay still NULL.
        if (_Ctx.CollectReadyForCryptBlocks)
        {
          var data = msgData;
          // Ordinary data is packed with LZMA here. Postamt data arrives already packed, so it is
          // unpacked instead, and the original bytes are kept if unpacking fails.
          if (!usePostamt)
            ZipPacker.PackXmlLZMA(msgData, out data); //пост.док. предварительно упакован 
          else if (!ZipPacker.UnpackXmlLZMA(msgData,out data))
            data = msgData;

          // A fresh answer id is made only when none was given, this is not a resend, and the
          // document carries the report-return operation. For fileName "a.xml" it becomes 32
          // upper-case hex digits followed by ".XML".
          if (string.IsNullOrEmpty(answerID) && !sendMessageAgain &&
              reps.CheckDocHasOperation(cardCode, (long) ZOperations.ZOperations_REPORT_RETURN))
            answerID = string.Concat(Guid.NewGuid().ToString("N"), Path.GetExtension(fileName)).ToUpper();

          var webContacts = new List<SpecOpWebDocContact>();
          if (!NaklFunction.IsCoveringForm(formcode))
          {
            // потрібно для накладних на повернення для яких по факту одержувач обирається на клієнті, 
            // - на сервері адреса за цим кодом є, але контактних телефонів нема.
            // відсилають накладну на повернення одній юрособі а ремонтують в СЦ іншої юрособи
            webContacts = ObjHelper.GetPartner.GetPartnerContacts(_Ctx.FirmCode, rcvEDRPOU, rcvDEPT, true);
          }

          // The recipient code falls back to addrRow.RCVPARENT when rcvEDRPOU is empty. A partner
          // check result is taken only from a SendBlockRecipient; any other recipient type gets
          // NoCheck.
          _Ctx.ReadyForCryptDocs.Add(data, mailHdr, rcvCertifLst,
            !string.IsNullOrEmpty(rcvEDRPOU) ? rcvEDRPOU : addrRow.RCVPARENT, rcvDEPT?.Trim(),
            fileName, specOpFileName, answerID,
            usePostamt, sendContext.AddrType, sendContext.UseCadesCrypt, isFinalAnsw,
            sendRecipient, multisidedWayOfExchange, newSendAddress, sendRecipient.OnlyHref,
            sendRecipient is SendBlockRecipient sbr ? (PartnerCheckDocResult)sbr.PartnerCheckResult : PartnerCheckDocResult.NoCheck,
            webContacts );
          return SendResult.SendOk;
        }
        
        // For postamt the unpacked content is signed with the organisation key, or the original
        // bytes if unpacking fails. Any nonzero result from MakeSign ends the send, and uncrData
        // then holds the signed data used to build the block.
        if (usePostamt)
        {
          var signData = msgData;
          if (ZipPacker.UnpackXmlLZMA(msgData, out uncrData))
            signData = uncrData;
          if (UniCryptWrapper.MakeSign(signData, out uncrData, sendContext.OrgCertSk.Sk, sendContext.OrgCertSk.Token,
                sendContext.OrgCertSk.Cert, sendContext.OrgCertSk.Pwd, conf.InteropMode) != 0)
          {
            errMessage = "помилка накладання підпису на конверт ДПС";
            return SendResult.SendErr;
          }
        }
        else
          uncrData = msgData;

        // This early return, like the other early returns, skips the error log at the end of the
        // method.
        if (!MakeBlockForSend(sendContext, specOpUse, mailHdr, fileName, answerID, rcvEDRPOU, rcvDEPT, rcvCertifLst,
          uncrData,
          isSOAnsw, isFinalAnsw, out msgBlock, part, specOpFileName, usePostamt, charCode, multisidedWayOfExchange, cardCode, sendRecipient.OnlyHref))
        {
          errMessage = "Помилка формування блоку для відправки";
          return SendResult.SendErr;
        }

        // Delayed sending stores the finished block, file name and address on signId and reports
        // success without sending anything.
        if (signId != null && signId.DelayedSending)
        {
          signId.msgBlock = msgBlock;
          signId.fileName = fileName;
          signId.eMail = msgToAddr;
          return SendResult.SendOk;
        }

        // The recipient's own mail address is used only for a plain mail send with no special
        // operator. Every postamt or special-operator send goes to the configured SDO mail
        // address.
        if (!usePostamt && specOpUse == SpecOpUse.NoUseMail)
          msgOpToAddr = msgToAddr;
        else
          msgOpToAddr = conf.SDOEMail; //для ДФС адреса без значення

        // Folder mode writes the block to FOLDEROUT and leaves ret false, so the result is SendOk
        // unless the write throws.
        if (sendContext.MailXchgMode == MailXchgMode.MailByFolder)
        {
          Logger.LogInfo(className + "SendBlock", "До теки: " + sendContext.MailSettings.FOLDEROUT);
          _Ctx.UpdateWaitCaption(sendContext.WaitObject,
            string.Format(MailResource.WaitMoveToFolder, sendContext.MailSettings.FOLDEROUT));
          sendWay = ExchangeMsgWay.WayMoveFolderMail;
          WriteMessageToFolder(fileName, msgOpToAddr, msgBlock, sendContext.MailSettings.FOLDEROUT, folderExportCounters);
        }
        else
        {
          var rc = 0;
          // The postamt route always returns from inside this branch. docId is govFileName when it
          // is given, otherwise fileName. int.TryParse leaves dept at 0 when rcvDEPT is empty or
          // not a number.
          if (usePostamt)
      {
            var postamtIntf = DMFEnvironment.GetObject<IDocFlowPostamt>();

            DocumentInData docInData = new DocumentInData();
            if (!string.IsNullOrEmpty(govFileName))
              docInData.docId = govFileName;
            else
              docInData.docId = fileName; //внутренний id документа - GUID
            docInData.EDRPOU = addrRow.RCVPARENT;
            int.TryParse(rcvDEPT, out int dept);
            docInData.dept = dept;
            docInData.document = msgBlock; //конверт ДПС в пакете не подписывается!!!
            var procRes = postamtIntf.Send(new[] {docInData}, _Ctx.FirmEDRPOU, _Ctx.FirmDept, _Ctx.IdUser);

            // Only Sent counts as success and Duplicate has its own result; every other
            // ProcessResult becomes SendErr.
            if (procRes == ProcessResult.Sent)
            {
              sendWay = ExchangeMsgWay.WayPostamt;
              return SendResult.SendOk;
            }
            if (procRes == ProcessResult.Duplicate)
              return SendResult.SendErrDuplicate;

            errMessage = "Не вдалося відправити документ через сервер ДПС";
            return SendResult.SendErr;
          }
          else if (specOpUse == SpecOpUse.YesUseDirect)
          {
            // Contacts already on the recipient are reused when there is at least one; otherwise
            // they are fetched for the partner's EDRPOU and department.
            List<SpecOpWebDocContact> webContacts = sendRecipient.DocSendContacts != null && sendRecipient.DocSendContacts.Count > 0
              ? sendRecipient.DocSendContacts
              : ObjHelper.GetPartner.GetPartnerContacts(_Ctx.FirmCode, rcvEDRPOU, rcvDEPT, true);

            // A charCode whose form code is 0, sent as something other than an answer, goes in the
            // new mode, as does a new multisided address. Contacts are passed to the server only
            // in that mode, otherwise null.
            var sendAsVu3114 = ObjHelper.GetReps.GetFormCodeByCHARCODE(charCode) == 0 && !isSOAnsw;
            var ndcNewMode = sendAsVu3114 || newSendAddress;
            rc = SendBlockBySODirect(sendContext, msgBlock, ndcNewMode ? webContacts : null, out errMessage,
              out var warnMessage, out sendWay, out var sdoDocVer, out string docUrl);
            // The warning, contacts and document link are written back to the recipient whatever
            // rc turns out to be.
            sendRecipient.WarnMessage = warnMessage;
            sendRecipient.DocSendContacts = webContacts;
            sendRecipient.DocUrl = docUrl;

            // When the recipient has no direct service, specOpUse moves to YesUseMail if
            // guaranteed delivery is on, else to SendDirectErr. Either value is no longer
            // YesUseDirect, so the mail block below runs with the block already built.
            if (rc == DataReceiveError.RecpientNoServiceDirect)
            {
              specOpUse = UseGuaranteedDelivery()
                ? SpecOpUse.YesUseMail
                : SpecOpUse.SendDirectErr;
            }
            else if (rc == DataReceiveError.GovServiceTimeoutOut)
            {
              // On a resend a timeout is treated as access granted and the send counts as
              // successful.
              if (sendMessageAgain) //если повторная отправка то доступ считается ок и попытка отправить сообщение
              {
                errMessage = null;
                rc = 0;
              }
              else if (!isSOAnsw)
              {
                // A first, non-answer send that times out is retried once as a special-operator
                // answer with a newly made answer id. isSOAnsw is true in that call, so this
                // branch cannot recurse again. An answer that times out keeps its nonzero rc and
                // fails.
                return SendBlock(sendContext, mailIntf, ref specOpUse, charCode, mailHdr, fileName,
                  string.Concat(Guid.NewGuid().ToString("N"), Path.GetExtension(fileName)).ToUpper(), cardCode,
                  addrRow, rcvEDRPOU, rcvDEPT, rcvCertifLst, msgData, true, isFinalAnsw, out errMessage, out sendWay,
                  signId, part, sendRecipient, AskUserChangeSDOSett, specOpFileName,folderExportCounters, sendMessageAgain, usePostamt, govFileName, multisidedWayOfExchange);
              }
            }
            else if (rc == DataReceiveError.GovServiceError)
            {
              // A government service error is also shown to the user as the recipient's warning;
              // rc stays nonzero, so the send still fails.
              sendRecipient.WarnMessage = errMessage;
            }
            else if (rc == DataReceiveError.SendResultErrOldVersion)
            {
              // This value overrides ret at the end, so the caller gets SendErrOldVersion rather
              // than the plain SendErr.
              sndRetRes = SendResult.SendErrOldVersion;
            }

            // rc 0 means success. Only then, and only for a positive card code, is the document
            // version returned by the server stored for the card.
            ret = rc != 0;
            if (!ret && cardCode > 0)
              reps.SetSdoLastVer(cardCode, sdoDocVer);
          }

          // This block runs for every non-link recipient whose route is not direct, whether it
          // started that way or was downgraded above.
          if (!sendRecipient.OnlyHref && specOpUse != SpecOpUse.YesUseDirect)
          {
            // Without guaranteed delivery, SendDirectErr becomes an access error naming the SDO
            // address, and any other route is mailed whatever the address type. The web-service
            // flag defaults to 1 when the column is null. The web gate is used only when direct
            // connection is enabled in config and WEBSERVICE is set and nonzero.
            if (!UseGuaranteedDelivery())
            {
              if (specOpUse == SpecOpUse.SendDirectErr)
              {
                errMessage = string.Format(MailResource.ErrSendMail, "Виникла помилка при відправці по прямому з'єднанню. Відсутній доступ до " + conf.SDOAddr);
                ret = true;
              }
              else
                // ZVITBUHPART-360  - all documents send by email by default. if no access to the SDO
                ret = !SendBlockByMail(sendContext, mailIntf, specOpUse, fileName, msgOpToAddr,
                  !addrRow.IsWEBSERVICENull() ? addrRow.WEBSERVICE : (short) 1, msgBlock,
                  ObjHelper.GetGlobalConfig.UseDirectConnection && !addrRow.IsWEBSERVICENull() && addrRow.WEBSERVICE != 0,
                  addrRow.IsWEBSERVICEADDRNull() ? string.Empty : addrRow.WEBSERVICEADDR, out errMessage,
                  out sendWay);
            }
            else if (sendContext.AddrType == MailAddrType.MailAddrEmail ||
                     sendContext.AddrType == MailAddrType.MailAddrWebService)
            {
              // With guaranteed delivery on, only email and web-service address types are mailed.
              ret = !SendBlockByMail(sendContext, mailIntf, specOpUse, fileName, msgOpToAddr,
                !addrRow.IsWEBSERVICENull() ? addrRow.WEBSERVICE : (short) 1, msgBlock,
                ObjHelper.GetGlobalConfig.UseDirectConnection && !addrRow.IsWEBSERVICENull() && addrRow.WEBSERVICE != 0,
                addrRow.IsWEBSERVICEADDRNull() ? string.Empty : addrRow.WEBSERVICEADDR, out errMessage, out sendWay);
            }
            else
            {
              if (specOpUse != SpecOpUse.YesUseDirect)
              {
                // The settings dialog opens only when message boxes are not hidden, the caller
                // allows it and the user has access to the firms subsystem. The error text is set
                // even when no dialog appears.
                if (!sendContext._HideMsgBoxes && AskUserChangeSDOSett &&
                    SubSystemAccessShared.IsAccess(_Ctx, SubSystems.ZvitFirms, false))
                {
                  MsgBox.Show("Помилка відправки документа по прямому з'єднанню. Перевірте налаштування з'єднання в параметрах системи.");
                  _Ctx.ShowFirmParams(FirmParamsPage.FirmParamsSDO);
                }
                errMessage = "Пряме з'єднання недоступне";
              }

              // Any other address type that reaches this point is a failed send.
              ret = true;
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Any exception becomes a SendErr whose message is formatted from the exception text.
        ret = true;
        errMessage = string.Format(MailResource.ErrSendMail, ex.Message);
      }

      // Only paths that reach the end are logged, which excludes the early returns above.
      if (ret) Logger.LogError(className + "SendBlock", "Помилка відправки: " + errMessage);
      
      // A stored result takes precedence over the plain success or error derived from ret.
      if (sndRetRes.HasValue)
        return sndRetRes.Value;
      
      return ret ? SendResult.SendErr : SendResult.SendOk;
    }

    /// <summary>
    /// Returns false when no block could be built or the special-operator wrapping fails. In crypt
    /// mode rcvCertifLst must have at least one certificate, because element 0 is read. An email
    /// address gets a single-recipient block, more than one certificate gives a multi-recipient
    /// block, and a postamt single block is built without the mail header.
    /// </summary>
    private static bool MakeBlockForSend(SendContext sendContext, SpecOpUse specOpUse, MailHeader mailHdr,
      string fileName,
      string answerID, string rcvEDRPOU, string rcvDEPT, List<byte[]> rcvCertifLst, byte[] msgData, bool isSOAnsw,
      bool isFinalAnsw, out byte[] msgBlock, ZFormPart part, string specOpFileName, bool usePostamt, string charCode, bool multisided, long cardCode, 
      bool onlyHref)
    {
      var conf = ObjHelper.GetGlobalConfig;
      var reps = DMFEnvironment.GetObject<IReps>();

      // The special-operator block is named after the document file unless a separate name is
      // given.
      specOpFileName = specOpFileName ?? fileName;
      msgBlock = null;
      if (sendContext.AddrType == MailAddrType.MailAddrFile)
      {
        // A file address gets the data unchanged, with no encryption or signing.
        msgBlock = msgData;
      }
      else if (sendContext.CryptMail)
      {
        if (sendContext.AddrType == MailAddrType.MailAddrEmail)
          msgBlock = MailMsgBlock.MakeBlock(sendContext.Ctx.IdUser, mailHdr, msgData,
            rcvCertifLst[0], sendContext.OrgCertSk.Cert, sendContext.OrgCertSk.Sk, sendContext.OrgCertSk.Token,
            sendContext.OrgCertSk.Pwd);
        else if (rcvCertifLst.Count > 1)
          msgBlock = MailMsgBlock.MakeMULTIBlock(sendContext.Ctx.IdUser, mailHdr, msgData,
            rcvCertifLst, sendContext.OrgCertSk.Cert, sendContext.OrgCertSk.Sk, sendContext.OrgCertSk.Token,
            sendContext.OrgCertSk.Pwd, true, sendContext.UseCadesCrypt);
        else
          msgBlock = MailMsgBlock.MakeBlock(sendContext.Ctx.IdUser, usePostamt ? null : mailHdr, msgData,
            rcvCertifLst[0], sendContext.OrgCertSk.Cert, sendContext.OrgCertSk.Sk, sendContext.OrgCertSk.Token,
            sendContext.OrgCertSk.Pwd, true, !usePostamt, sendContext.UseCadesCrypt);
      }
      else
      {
        // Without crypt mode the block carries the header and data with no certificates or keys.
        msgBlock = MailMsgBlock.MakeBlock(sendContext.Ctx.IdUser, mailHdr, msgData,
          null, null,
          null, null, null,
          false, false, false);
      }

      if (msgBlock == null)
        return false;

      // Wrapping happens only for non-postamt sends that use the special operator. It is skipped
      // when the handler's runtime type is exactly SpecOpHandler and the direct route is
      // configured; a subclass does not match this test.
      if (!usePostamt && specOpUse != SpecOpUse.NoUseMail)
      {
        if (!(sendContext.SpecOp.GetType() == typeof(SpecOpHandler) && conf.UseDirectRoute))
        {
          byte[] soBlock;
          long? sdoLastVer;
          // A stored version of 0 is treated the same as having no version, and so is a card code
          // of 0 or less.
          if (cardCode > 0)
          {
            sdoLastVer = reps.GetSdoLastVer(cardCode);
            if (sdoLastVer.Value == 0)
              sdoLastVer = null;
          }
          else
            sdoLastVer = null;

          // File addresses get a block with the None_Attachment relation. Answers get an answer
          // block carrying the answer id and the RENDEREDIDFROM header value. All other sends use
          // the Response_KVDT relation.
          if (sendContext.AddrType == MailAddrType.MailAddrFile)
          {
            if (!sendContext.SpecOp.MakeSoBlock(rcvEDRPOU, rcvDEPT, specOpFileName, sdoLastVer,
              (int) ZDocRelation.None_Attachment,
              sendContext.OrgCertSk, msgBlock, sendContext.AddrType, mailHdr, onlyHref, out soBlock))
              return false;
          }
          else if (isSOAnsw)
          {
            if (!sendContext.SpecOp.MakeSoAnswBlock(rcvEDRPOU, rcvDEPT, specOpFileName, answerID, isFinalAnsw,
              sdoLastVer,
              sendContext.OrgCertSk, msgBlock, sendContext.AddrType, mailHdr, out soBlock, mailHdr.GetValue(MailHeader.HeaderKeys.RENDEREDIDFROM), 
              multisided, cardCode))
              return false;
          }
          else if (!sendContext.SpecOp.MakeSoBlock(rcvEDRPOU, rcvDEPT, specOpFileName, sdoLastVer,
            (int) ZDocRelation.Response_KVDT, sendContext.OrgCertSk, msgBlock, sendContext.AddrType, mailHdr, onlyHref,
            out soBlock))
            return false;

          // The wrapped block replaces the encrypted one, so the caller sends the special-operator
          // block.
          msgBlock = soBlock;
        }
      }

      return msgBlock != null;
    }

    /// <summary>
    /// Signs an id made from the firm's EDRPOU and department with the organisation key, then posts
    /// the block to the SDO address. Returns 0 on success, warnings included, and the server's code
    /// otherwise; sendWay is always WayDirect and sdoDocVer is filled by the server call.
    /// </summary>
    private int SendBlockBySODirect(SendContext sendParams, byte[] msgBlock, IEnumerable<SpecOpWebDocContact> contacts, out string errMessage,
      out string warnMessage, out ExchangeMsgWay sendWay, out long sdoDocVer, out string pDocUrl)
    {
      string message;
      var conf = ObjHelper.GetGlobalConfig;
      _Ctx.UpdateWaitCaption(sendParams.WaitObject, string.Format(MailResource.WaitSendDirect, conf.SDOAddr));

      errMessage = null;
      warnMessage = null;
      sendWay = ExchangeMsgWay.WayDirect;
      pDocUrl = null;

      var signId = SpecOpLikeHandler.MakeSignedId(_Ctx.FirmEDRPOU, _Ctx.FirmDept, sendParams.OrgCertSk.Cert,
        sendParams.OrgCertSk.Sk, sendParams.OrgCertSk.Token, sendParams.OrgCertSk.Pwd, sendParams.OpIntf);
      var rc = sendParams.OpIntf.SendUrl(
        _Ctx.IdUser,
        conf.SDOAddr,
        signId,
        msgBlock,
        contacts,
        out message,
        out sdoDocVer,
        out pDocUrl);

      // An old-version code stays nonzero, and its message serves as both warning and error.
      if (rc == (long)DataReceiveError.SendResultErrOldVersion)
      {
        warnMessage = errMessage = RTFDocRes.RTFRplResErrOldVer;
      }
      else if (rc == (long)DataReceiveError.WarnFNSRejectLimitNameFirmNotFit)
      {
        // This code is only a warning: the server's message is kept and the send counts as
        // successful.
        warnMessage = message;
        rc = 0;
      }
      else if (rc == (long)DataReceiveError.WarnFNSRejectLimitSameNameNotFit || rc == (long)DataReceiveError.WarnFNSRejectLimitItemNotFit ||
               rc == (long)DataReceiveError.WarnFNSMsgRejectLimitItemNotFit)
      {
        // These three codes are also treated as success. Two of them get fixed warning strings and
        // the third keeps the server's message.
        if (rc == (long)DataReceiveError.WarnFNSRejectLimitSameNameNotFit)
          warnMessage = "50";
        else if (rc == (long)DataReceiveError.WarnFNSMsgRejectLimitItemNotFit)
          warnMessage = "0";
        else
          warnMessage = message;
        rc = 0;
      }
      else if (rc == (long)DataReceiveError.GovServiceError) 
      {
        warnMessage = errMessage = message;
      }
      else if ((rc & 0x80000000L) != 0 && rc != DataReceiveError.ConnectReturnAction)
      {
        // Any code with the high bit set, other than ConnectReturnAction, is an error. For
        // example, 0x80000001 passes the mask test and is reported, with a fixed text naming the
        // SDO address when the recipient has no direct service.
        Logger.LogError(className + "SendBlockBySODirect", "Errorcode = " + rc);
        if (rc == DataReceiveError.RecpientNoServiceDirect)
          message = "Виникла помилка при відправці по прямому з'єднанню. " +
                    "Відсутній доступ до " + conf.SDOAddr;

        errMessage = string.Format(MailResource.ErrSendMail, message);
      }
      else
      {
        // Every remaining code, ConnectReturnAction included, is reported as success.
        rc = 0;
      }

      return rc;
    }

    /// <summary>
    /// Returns true on success, the inverse of the internal ret flag. Without mail settings it
    /// shows a message box and returns false at once; that error text is formatted from a fresh
    /// SendThParams, not from any send attempt.
    /// </summary>
    public bool SendBlockByMail(SendContext sendParams, IZMail mailIntf, SpecOpUse specOpUse, string fileName,
      string rcvMail,
      short rsvWebser, byte[] msgBlock, bool useWebGate, string webGateAddr, out string errMessage,
      out ExchangeMsgWay sendWay, string subj = null, string text = null)
    {
      var sto = new SendThParams(ObjHelper.GetGlobalConfig.CheckWebGtInterval);
      var ret = false;

      errMessage = null;
      sendWay = ExchangeMsgWay.NULL;

      if (sendParams.MailSettings == null)
      {
        ret = true;
        errMessage = string.Format(MailResource.ErrSendMail, sto.ErrMessage);
        MsgBox.Show(
          "Для відправки заявок вкажіть електронну пошту в розділі Параметри системи - Електронна пошта та повторіть спробу.");
        return !ret;
      }

      sto.MailIntf = mailIntf;
      sto.Data = msgBlock;
      sto.EMail = rcvMail;
      sto.SenderEMail = sendParams.MailSettings.EMAIL;
      sto.FileName = fileName;
      sto.WaitObject = sendParams.WaitObject;
      sto.SendWay = sendWay;
      sto.UseWebGate = useWebGate;
      sto.WebGateUrl = webGateAddr;
      sto.Subject = subj;
      sto.Text = text;
      sto.rsvWebser = rsvWebser;
      // The web gate is switched off for forms that IsNaklDogForm recognises, even when the caller
      // asked for it.
      if (DogFunction.IsNaklDogForm(sendParams.formcode))
      {
        sto.UseWebGate = false;
      }

      // With a UI message loop running, the send runs on a worker thread that is polled every 100
      // ms, with events pumped unless message boxes are hidden. Without a message loop it runs on
      // the calling thread.
      if (Application.MessageLoop)
      {
        var sendTh = new Thread(SendThProc);
        sendTh.Start(sto);
        while (!sendTh.Join(100))
        {
          if (!sendParams.HideMsgBoxes) Application.DoEvents();
        }
      }
      else
      {
        SendThProc(sto);
      }

      // SendThProc reports its results through sto, so the route, error flag and message are read
      // back only after it finishes.
      sendWay = sto.SendWay;
      if (sto.Error)
      {
        ret = true;
        errMessage = string.Format(MailResource.ErrSendMail, sto.ErrMessage);
      }

      return !ret;
    }

    /// <summary>
    /// Builds a temporary address-book row pointing at the SDO mail address and certificate, gets
    /// the organisation key, and sends a LoadCert special-operator block by file-type transfer. The
    /// response is then turned into a certificate. Key or certificate failures give NotRecived, a
    /// mail-only route or a failed transfer gives NoAccess, and no special operator or an unparsed
    /// response gives InvalidParams.
    /// </summary>
    public LoadCertResult LoadCertFromSO(string edrpou, string dept, out byte[] cert, bool isBackground)
    {
      byte[] data;

      MailAddrBookDS.ADDRBOOKRow doneBlockPars = null;
      string msgEMail;
      object waitObj = null;
      ISpecOp iSpecOp = null;
      var specOpUse = SpecOpUse.NoUseMail;
      var conf = ObjHelper.GetGlobalConfig;
      doneBlockPars = new MailAddrBookDS.ADDRBOOKDataTable().NewADDRBOOKRow();
      SpecOpLikeHandler opIntf = new SDOHandler(_Ctx);
      doneBlockPars.USESPECOP = (long) SpecOpUse.YesUseMail;
      doneBlockPars.RCVEMAIL = conf.SDOEMail;
      doneBlockPars.CERTSERIAL = conf.SDOCertInn;

      cert = null;
      if (!isBackground) waitObj = _Ctx.ShowWait(MailResource.WaitLoadCert);
      try
      {
        // When no key is chosen, the finally block still hides the wait window that was shown
        // above.
        if (!GetOrgCertPwd(out var orgCertRow, out var orgKeyInfo)) return LoadCertResult.NotRecived;

        _Ctx.DoEvents();
        if (orgKeyInfo == null)
          return LoadCertResult.NotRecived;

        opIntf.Init();
        specOpUse = opIntf.CanUseSpecOp(MailAddrType.MailAddrFile);
        // Only a result other than NoUseMail and YesUseMail lets the request continue.
        if (specOpUse == SpecOpUse.NoUseMail)
          return LoadCertResult.InvalidParams;
        if (specOpUse == SpecOpUse.YesUseMail)
          return LoadCertResult.NoAccess;
        iSpecOp = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ISpecOp)) as ZvitInterface.ISpecOp;

        var dataOk = false;
        var sert = GetSertByAddr(MailAddrType.MailAddrFile, doneBlockPars, out msgEMail);
        if (sert != null)
        {
          data = sert.CERTDATA;
          if (data != null && data.Length > 0)
            dataOk = true;
        }

        // Without the SDO certificate data the request cannot be built. The error box is shown
        // only for foreground calls.
        if (!dataOk)
        {
          if (!isBackground)
          {
            MsgBox.Show(MailResource.ErrNoRcvCertif, conf.PrgName,
              MessageBoxButtons.OK, MessageBoxIcon.Stop);
          }

          return LoadCertResult.NotRecived;
        }

        var soFileName = Guid.NewGuid().ToString("N").ToUpper() + ".XML";

        if (!opIntf.MakeSoBlock(
          edrpou, dept, soFileName, null, (int) ZDocRelation.LoadCert, orgKeyInfo, null,
          MailAddrType.MailAddrFile, new MailHeader(), false, out data))
        {
          return LoadCertResult.NotRecived;
        }
        
        // A return code with the high bit clear means the transfer succeeded, and rcptData is read
        // as the certificate list.
        if ((iSpecOp.TransBlock(_Ctx.IdUser, conf.SDOAddr, iSpecOp.MakeUserId(_Ctx.FirmEDRPOU, _Ctx.FirmDept), data,
              out var rcptData) & 0x80000000L) == 0)
        {
          cert = ProcessCertList(orgCertRow, orgKeyInfo, new MemoryStream(rcptData));
          return cert == null ? LoadCertResult.InvalidParams : LoadCertResult.Ok;
        }

        return LoadCertResult.NoAccess;
      }
      finally
      {
        // Runs on every return path, so the handler, the special-operator interface and any wait
        // window are always released.
        opIntf?.Dispose();
        if (iSpecOp != null) iSpecOp.Release();
        if (waitObj != null) _Ctx.HideWait(waitObj);
      }
    }

    /// <summary>
    /// Picks the signing level from the last entry of the firm's sign queue, or Manager when the
    /// queue is empty, then loads the certificates for that level and asks for the key. Returns
    /// false after a message box when there are no certificates, and false silently when no key is
    /// returned. certRow is looked up by the key's serial.
    /// </summary>
    private bool GetOrgCertPwd(out CertDS.CERTIFRow certRow, out CertSk orgKeyInfo)
    {
      var conf = ObjHelper.GetGlobalConfig;
      var signInfoArray = DocSignHelper.CreateSignQueueList(_Ctx.FirmCode);
      var docSignState = signInfoArray.Length == 0
        ? DocSignState.Manager
        : signInfoArray[signInfoArray.Length - 1].SignState;

      var certTbl = MailerCommons.GetOrgCertBySignLevel(_Ctx, docSignState, true);
      certRow = null;
      orgKeyInfo = null;

      if (certTbl == null || certTbl.Rows.Count == 0)
      {
        MsgBox.Show(MailResource.ErrNoStampKeys,
          conf.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        return false;
      }

      orgKeyInfo = _Ctx.QueryAdditionalKeysWithCertHandler(certTbl, docSignState);
      if (orgKeyInfo == null)
        return false;

      certRow = GetSertBySerial(certTbl, orgKeyInfo.Serial);
      return true;
    }
  }
}
