/*
 * Receives mail for an organisation and prepares what is needed to process it. Receive and
 * AutoReceive start background threads. ReceiveByMethod runs a POP3 or IMAP worker thread while
 * pumping UI events and showing progress, and ProcReceived and ProcRcvXchgFolder pass the fetched
 * or folder files on to ProcessMessagesList. GetMailRcvCertInfo and its overloads choose the
 * organisation's signing or transport certificate and its secret key, asking the user when no
 * cached key fits. ProcessCertList peels nested crypto layers off a received block and extracts a
 * length-prefixed record from what remains. Flags on the shared _Ctx coordinate the threads with
 * the UI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Client;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitShared.Services;

namespace ZvitShared.Mechanics
{
  /// <summary>
  /// Процедуры почтового обмена
  /// </summary>
  public partial class Mailer
  {
    /// <summary>
    /// Unwraps a received block layer by layer and returns the record carried inside it, or null.
    /// Each pass reads the outer type with Buffer_GetTypeEx and replaces clearBlkBuff with the
    /// unwrapped content, through decryption with the given key, signature or timestamp removal,
    /// ZMessage header parsing or compound unpacking. The loop ends on a non-zero code, on an
    /// unknown or progress-message type, or on a type the switch leaves alone.
    /// </summary>
    private byte[] ProcessCertList(CertDS.CERTIFRow certRow, CertSk certSk, MemoryStream msgStream)
    {
      ZvitInterface.IGlobalConfig globalCfg = ZvitInterface.ObjHelper.GetGlobalConfig;


      byte[] decipheredBlkBuff;
      byte[] clearBlkBuff = msgStream.ToArray();

      USCBuffType bbType = 0;
      int retCode = UniCryptWrapper.Buffer_GetTypeEx(clearBlkBuff, ref bbType);

      DMFEnvironment.GetObject<ISpecOp>();

      // One header parser serves every ZMessage layer met in the loop; its second argument follows
      // whether the program runs in VZ interop mode.
      MailHeader mBlockFormatV2 = new MailHeader(
        false,
        globalCfg.InteropMode == PrgInteropMode.InVZMode,
        1);

      TTransHd srcHd = default(TTransHd);
      DateTime receiveTime;

      byte[] x9Sig = null;
      string signerName = "";
      string srcCAName = string.Empty;
      while ((retCode == 0) &&
             (bbType != USCBuffType.bbtUnknown) &&
             (bbType != USCBuffType.bbtProgressMessage))
      {
        switch (bbType)
        {
        case USCBuffType.bbtSpecOp:

          // A spec-op layer is parsed from the original bytes in msgStream, not from clearBlkBuff,
          // using the receiving certificate, key and password; a non-zero result abandons the
          // whole block with null.
          if (SpecOpLikeHandler.ParseBlock(
                                msgStream.ToArray(), out srcHd,
                                certSk.Cert, certSk.Sk, certSk.Pwd,
                                out decipheredBlkBuff, out receiveTime) == 0)
          {
            clearBlkBuff = decipheredBlkBuff;
            retCode = UniCryptWrapper.Buffer_GetTypeEx(clearBlkBuff, ref bbType);

            if (retCode == 0)
            {
              // Enveloped spec-op content is decrypted at once, so the type read at the bottom of
              // the loop sees the decrypted content.
              if ((bbType == USCBuffType.bbtEnvelopedData)
              || (bbType == USCBuffType.bbtEnvelopedTimedData)
              || (bbType == USCBuffType.bbtEnvelopedDataEx)
              || (bbType == USCBuffType.bbtEnvelopedDataEx1))
              {
                retCode = Decrypt(
                                    clearBlkBuff, out decipheredBlkBuff,
                                    certSk.Cert, certSk.Sk, certSk.Token, certSk.Pwd,
                                    MessageTargetSubsystem.mtsDocXchg);
                clearBlkBuff = decipheredBlkBuff;
              }
            }

            // x9Sig keeps its own copy of the opened spec-op content, taken after any decryption.
            x9Sig = new byte[clearBlkBuff.Length];
            clearBlkBuff.CopyTo(x9Sig, 0);
          }
          else
          {
            return null;
          }
          break;
        case USCBuffType.bbtEnvelopedData:
        case USCBuffType.bbtEnvelopedTimedData:
        case USCBuffType.bbtEnvelopedDataEx:
        case USCBuffType.bbtEnvelopedDataEx1:
          // On failure retCode becomes non-zero, the type is not re-read and the loop ends; if
          // decipheredBlkBuff is null then, the check after the loop returns null.
          retCode = Decrypt(
                              clearBlkBuff, out decipheredBlkBuff,
                              certSk.Cert, certSk.Sk, certSk.Token, certSk.Pwd,
                              MessageTargetSubsystem.mtsDocXchg);
          clearBlkBuff = decipheredBlkBuff;
          break;
        case USCBuffType.bbtCMSSignedData:
        case USCBuffType.bbtTimestampedSignedData:
        case USCBuffType.bbtEnvelopedOrSignedData:
          ZvitInterface.UniCrypt.UAExtCertInfo? uaCertInfo;

          byte[] signature;

          retCode = SkipSign(
                      clearBlkBuff, out decipheredBlkBuff,
                      out signerName, out signature, out uaCertInfo);

          // Only the first signer met while unwrapping is kept in srcCAName; inner signed layers
          // do not replace it.
          if (srcCAName == string.Empty)
          {
            srcCAName = signerName;
          }

          clearBlkBuff = decipheredBlkBuff;
          break;
        case USCBuffType.bbtZMessage:
          // A header that fails to parse sets a non-zero code, which ends the loop after
          // clearBlkBuff takes the parser's output.
          if (mBlockFormatV2.ParseBlock(clearBlkBuff, out decipheredBlkBuff) == false)
          {
            retCode = 14;
          }
          clearBlkBuff = decipheredBlkBuff;
          break;
        case USCBuffType.bbtCompoundData:
          retCode = UnpackBlock(clearBlkBuff, out decipheredBlkBuff);
          clearBlkBuff = decipheredBlkBuff;
          break;
        case USCBuffType.bbtTimestamp:
        case USCBuffType.bbtExtTimestamp:
        case USCBuffType.bbtSignedTimestamp:
          retCode = SkipTimestamp(clearBlkBuff, out decipheredBlkBuff);
          clearBlkBuff = decipheredBlkBuff;
          break;
        // These types, and any other the switch does not unwrap, are left as they are and end
        // the loop: the type read at the bottom would return the same type again, so the buffer
        // is parsed as it stands.
        case USCBuffType.bbtStampedDataEx:
        case USCBuffType.bbtStampedDataEx1:
        case USCBuffType.bbtBinaryPackage:
        case USCBuffType.bbtContainerV2:
        case USCBuffType.bbtACSBlockV1:
        case USCBuffType.bbtPFXData:
        case USCBuffType.bbtPFXDataEx:
        case USCBuffType.bbtPFXDataEx1:
        case USCBuffType.bbtAttrCertInfo:
        case USCBuffType.bbtPFXDataUA:
        case USCBuffType.bbtSignedPFXDataUA:
        default:
          bbType = USCBuffType.bbtUnknown;
          continue;
        }

        // The next type is read only after a successful step; after a failure the non-zero retCode
        // alone ends the loop.
        if (retCode == 0)
        {
          retCode = UniCryptWrapper.Buffer_GetTypeEx(clearBlkBuff, ref bbType);
        }
      }

      // A non-zero retCode does not by itself return null: only a missing buffer does, and any
      // other buffer left by the last step is parsed as a record.
      if (clearBlkBuff == null)
      {
        return null;
      }

      // The payload is a zero-terminated identifier in code page 1251, a 4-byte length in the
      // machine's byte order, then the record. For example, with 10 bytes 'A', 'B', 0, a length of
      // 3, then three bytes: the scan stops at pos 2, pos becomes 3, 3 + 4 >= 10 is false, the
      // length 3 is read, pos becomes 7, 7 + 3 > 10 is false, and bytes 7 to 9 are returned.
      int sz = clearBlkBuff.Length;
      int pos = 0;
      var signEngineIDentifier = new StringBuilder();
      Encoding enc = Encoding.GetEncoding(1251);
      for (; pos < sz && clearBlkBuff[pos] != 0; pos++)
      {
        signEngineIDentifier.Append(enc.GetString(clearBlkBuff, pos, 1));
      }
      if (pos >= sz || clearBlkBuff[pos] != 0)
        return null;

      pos++;
      // At least one byte must follow the four length bytes, so a buffer ending right after them
      // is rejected.
      if (pos + 4 >= sz)
        return null;

      var mailRecLen = BitConverter.ToInt32(clearBlkBuff, pos);
      pos += 4;
      // A stated length larger than the bytes left returns null rather than reading past the
      // buffer.
      if (pos + mailRecLen > sz)
        return null;

      byte[] mailRecBuf = new byte[mailRecLen];
      Array.Copy(clearBlkBuff, pos, mailRecBuf, 0, mailRecLen);

      return mailRecBuf;
    }

    /// <summary>
    /// Запуск получения сообщений из почтового ящика.
    /// </summary>
    /// <remarks>
    /// <para> При необходимости запрашивается пароль для доступа к
    /// почтовому ящику. Процесс получения выполняется асинхронно.
    /// </para>
    /// </remarks>    
    public void Receive(bool autoReceive = false)
    {
      try
      {
        // In the network build the user's blocked-resource entry is marked as receiving messages;
        // the finally block resets it to rtNone.
        if (Client.ResourceLifeTimeManager.IsNetRealization)
          ZvitInterface.ObjHelper.GetBlockedResource.SetTask(_Ctx.BlockUserID, RunningTask.rtSndReceiveMessages);

        var rcvMailThParams = new RcvMailThParams { AutoRcv = autoReceive };

        // When the context has a separate main-organisation instance, mail for that instance is
        // received first, by a Mailer of its own.
        Ctx actualCtx = CtxDetached.GetMainOrgInstance(_Ctx);
        if (!ReferenceEquals(actualCtx, _Ctx))
        {
          try
          {
            actualCtx.DelayedRefreshing = true;
            var thMain = new Thread(new Mailer(actualCtx).ReceiveThWithParam);
            thMain.Start(rcvMailThParams);
            // The caller blocks until the main-organisation thread ends, waking every 300 ms to
            // pump UI events so the window keeps responding.
            while (!thMain.Join(300))
              _Ctx.DoEvents();
          }
          finally {
            actualCtx.DelayedRefreshing = false;
          }
        }

        // The receive for the current context is started and not awaited, so Receive returns while
        // this thread still runs.
        var th = new Thread(ReceiveThWithParam);
        th.Start(rcvMailThParams);
      }
      finally
      {
        // This finally block runs as soon as the thread above has started, so the task marker and
        // NeedStopRcvMail are reset while receiving can still be under way.
        if (Client.ResourceLifeTimeManager.IsNetRealization)
          ZvitInterface.ObjHelper.GetBlockedResource.SetTask(
            _Ctx.BlockUserID, RunningTask.rtNone);
        _Ctx.NeedStopRcvMail = false;
      }
    }

    /// <summary>
    /// Starts one background loop that calls Receive(true) about every ten minutes until
    /// NeedStopAutoRcvMail is set. The stop flag is cleared first, so a call made while a loop is
    /// already running cancels a pending stop request and returns.
    /// </summary>
    public void AutoReceive()
    {
      _Ctx.NeedStopAutoRcvMail = false;

      if (_Ctx.InAutoRcvMail)
      {
        return;
      }

      var th = new Thread((e) =>
      {
        _Ctx.InAutoRcvMail = true;
        SwitchStartAutoReceive();

        // lastAttemp starts ten minutes back, so the first check finds just over ten minutes
        // elapsed and receives at once. After a receive at time T, the 3-second sleeps mean the
        // next one starts between T plus ten minutes and T plus ten minutes and three seconds.
        DateTime? lastAttemp = DateTime.Now.AddMinutes(-10);
        while (!_Ctx.NeedStopAutoRcvMail)
        {
          if ((DateTime.Now.Subtract(lastAttemp.Value).TotalMinutes) > 10)
          {
            lastAttemp = DateTime.Now;
            Receive(true);
          }
          Thread.Sleep(3000);
        }

        // Leaving the loop clears _savedCert and both flags and undoes the UI state set by
        // SwitchStartAutoReceive.
        _savedCert = null;

        _Ctx.InAutoRcvMail = false;
        _Ctx.NeedStopAutoRcvMail = false;
        SwitchEndAutoReceive();

        return;
      });

      th.Start();
    }

    /// <summary>
    /// Builds one spec-op block from a default transport header and mails that block to the
    /// configured SDO address once for each spec op in thPrms marked YesUseMail. Each send runs
    /// SendThProc on its own thread and is awaited while pumping UI events every 100 ms, so sends
    /// happen one after another. A non-zero MakeBlock result sends nothing, and an exception from
    /// any send ends the loop without reaching the caller.
    /// </summary>
    private void SendSOCmlLst(RcvThParams thPrms, CertSk certSk, ZvitInterface.MailAddrType addrType)
    {
      ZvitInterface.IGlobalConfig globalCfg = ZvitInterface.ObjHelper.GetGlobalConfig;

      TTransHd defaultHd = GetDefaultTransHd(_Ctx, 100);
      DMFEnvironment.GetObject<ISpecOp>();

      if (SpecOpLikeHandler.MakeBlock(
          _Ctx.IdUser, _Ctx.DemoMode, _Ctx.ProcPtaxMessages,
          defaultHd, null, null, null, null, null, null,
          out byte[] blkBuff) == 0)
      {
        try
        {
          IZMail mail = DMFEnvironment.GetObject<IZMail>();

          foreach (var specOpInfo in thPrms.SpecOps)
          {
            if (specOpInfo.Use == SpecOpUse.YesUseMail)
            {
              var thParams = new SendThParams(globalCfg.CheckWebGtInterval);
              var th = new Thread(SendThProc);

              string file = Guid.NewGuid().ToString() + ".XML";
              thParams.MailIntf = mail;
              thParams.Data = blkBuff;
              thParams.EMail = globalCfg.SDOEMail;
              thParams.FileName = file;
              th.Start(thParams);

              while (!th.Join(100))
              {
                System.Windows.Forms.Application.DoEvents();
              }
            }
          }
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Downloads mail on a worker thread running RcvThProc, over POP3 when method is Pop3 and IMAP
    /// otherwise; method must have a value. The list returned is read from the mail service for the
    /// firm's code and department after the thread ends, and is returned whether or not an error
    /// occurred.
    /// </summary>
    private List<ZMailFile> ReceiveByMethod(RcvMethod? method, RcvThParams thPrms,
      MailAddrBookDS.MAILSERVERSRow mailSettings, MailXchgMode mailXchgMode,
      CertSk certSk, MailRcvPrt rcvPrt,
      object progress)
    {
      ZvitInterface.IGlobalConfig globalCfg = ZvitInterface.ObjHelper.GetGlobalConfig;

      // OrgEMail goes to the worker and also selects the error advice below; without settings or
      // an address it is null.
      if (mailSettings != null && (mailSettings.IsEMAILNull() == false))
      {
        thPrms.OrgEMail = mailSettings.EMAIL;
      }
      else
      {
        thPrms.OrgEMail = null;
      }

      thPrms.WaitObject = progress;
      _Ctx.UpdateStatusProgress(MailResource.WaitRcv, thPrms.ProgressMax, 0);
      var th = new Thread(RcvThProc);
      RcvThData thData = new RcvThData(thPrms, RcvMethod.Pop3, false);

      if (method.Value == RcvMethod.Pop3)
      {
        thData = new RcvThData(thPrms, RcvMethod.Pop3, false);
      }
      else
      {
        thData = new RcvThData(thPrms, RcvMethod.IMap, false);
      }
      th.Start(thData);

      while (!th.Join(100))
      {
        lock (thPrms)
        {
          // ProgressCur is shown only while it does not exceed ProgressMax.
          if (thPrms.ProgressCur <= thPrms.ProgressMax)
            _Ctx.UpdateStatusProgress(null, thPrms.ProgressMax, thPrms.ProgressCur);
        }
        _Ctx.DoEvents();
      }

      IZMail mail = DMFEnvironment.GetObject<IZMail>();
      List<ZMailFile> msgFiles = mail.GetMailMessages(_Ctx.FirmEDRPOU, _Ctx.FirmDept);

      // The error box appears once per Mailer: noShowNstMailMsg is set before it is shown, so
      // later failures on the same instance stay silent.
      if (thPrms.Error && !noShowNstMailMsg)
      {
        noShowNstMailMsg = true;

        string strErrDesc;
        // An OAuth value above zero is reported as missing authorisation; otherwise ukr.net and
        // gmail.com addresses get advice with an offer to open help, and other addresses get the
        // worker's ErrMessage.
        if (mailSettings != null && mailSettings.IsOAUTHNull() == false && mailSettings.OAUTH > 0)
        {
          strErrDesc = "Для використання протоколу OAuth2 необхідно виконати авторизацію в поштовому сервісі.\nПерейдіть до поштових налаштувань та виконайте перевірку з'єднання.";
          ZvitShared.GUIDispatchers.MsgBox.Show(
            string.Format(MailResource.ErrRcvMail, strErrDesc),
            globalCfg.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        else
        {
          bool bIsUkrNet = thPrms.OrgEMail != null && thPrms.OrgEMail.ToLower().Contains("@ukr.net");
          bool bIsGmail = thPrms.OrgEMail != null && thPrms.OrgEMail.ToLower().Contains("@gmail.com");

          if (bIsUkrNet || bIsGmail)
          {
            strErrDesc =
            "Перевірте налаштування електронної пошти в Параметрах системи.\n" +
            "Для пошти " + (bIsUkrNet ? "\"ukr.net\"" : "\"gmail.com\"") + " рекомендовано використовувати \"Паролі для додатків\".\n" +
            "Детальніше в інструкції налаштування пошти.\n" +
            "Переглянути інструкцію?";
            if (ZvitShared.GUIDispatchers.MsgBox.Show(
              string.Format(MailResource.ErrRcvMail, strErrDesc),
                globalCfg.PrgName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
              Help.ShowHelp(null, AppDomain.CurrentDomain.BaseDirectory + @"help\FormCompanyParams.chm", $"admcompanyparams_emaile.htm#emaile_{(bIsUkrNet ? @"ukr" : @"gmail")}");

              return msgFiles;
            }
          }
          else
          {
            ZvitShared.GUIDispatchers.MsgBox.Show(
              string.Format(MailResource.ErrRcvMail, thPrms.ErrMessage),
                globalCfg.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
          }
        }
      }

      return msgFiles;
    }

    /// <summary>
    /// Hands a non-empty list of received files to ProcessMessagesList with a fresh
    /// IncomingMailFilters; a null or empty list does nothing. In VZ interop mode the wait dialog
    /// restarts at zero of the file count, otherwise the status bar keeps thPrms' progress under
    /// the new caption.
    /// </summary>
    private void ProcReceived(RcvMethod? method, List<ZMailFile> msgFiles, RcvThParams thPrms,
      MailAddrBookDS.MAILSERVERSRow mailSettings,
      MailXchgMode mailXchgMode,
      CertSk orgCertSk,
      MailRcvPrt rcvPrt,
      string prgsCaption,
      object progress,
      bool processReceived,
      RejectedCertificates rejectedCertificates,
      MessageTargetSubsystem subSystems, ManualResetEvent threadSyncEvent)
    {
      ZvitInterface.IGlobalConfig globalCfg = ZvitInterface.ObjHelper.GetGlobalConfig;

      if (msgFiles != null && msgFiles.Count > 0)
      {
        IncomingMailFilters incomingMailFilters = new IncomingMailFilters(_Ctx);

        IZMail mail = DMFEnvironment.GetObject<IZMail>();
        if (globalCfg.InteropMode == PrgInteropMode.InVZMode)
        {
          _Ctx.UpdateWaitCaption(progress, prgsCaption);
          _Ctx.UpdateProgress(progress, msgFiles.Count, 0, null);
        }
        else
        {
          _Ctx.UpdateStatusProgress(prgsCaption, thPrms.ProgressMax, thPrms.ProgressCur);
        }

        ProcessMessagesList(msgFiles, method, mailXchgMode, mailSettings,
          incomingMailFilters, orgCertSk, thPrms,
          mail, rcvPrt, progress, processReceived, rejectedCertificates, subSystems, threadSyncEvent);
      }
    }

    /// <summary>
    /// Reads message files from mailSettings.FOLDERIN, records them in thPrms under emwAnyFolder,
    /// processes them as document-sink mail for the tax-service subsystem with the organisation's
    /// encipher key, then shows the receive protocol. mailSettings must not be null.
    /// </summary>
    private void ProcRcvXchgFolder(RcvThParams thPrms,
      MailAddrBookDS.MAILSERVERSRow mailSettings,
      CertSk orgKeyInfo,
      MailRcvPrt rcvPrt,
      object progress)
    {
      ZvitInterface.IGlobalConfig globalCfg = ZvitInterface.ObjHelper.GetGlobalConfig;

      if (globalCfg.InteropMode == PrgInteropMode.InVZMode)
      {
        _Ctx.UpdateWaitCaption(progress, MailResource.WaitReceiveFromFolder);
      }
      else
      {
        _Ctx.ShowStatusProgress(MailResource.WaitReceiveFromFolder);
      }

      List<ZMailFile> msgFiles = GetFolderMessages(mailSettings.FOLDERIN);
      thPrms.ReceivedMsgFiles[ExchangeMsgWay.emwAnyFolder] = msgFiles;

      ProcReceived(null, msgFiles, thPrms, mailSettings,
        MailXchgMode.DocSink,
        thPrms.OrgEncipherCertSk,
        rcvPrt,
        globalCfg.InteropMode == PrgInteropMode.InVZMode ? "Обробка повідомлень..." : "Обробка повідомлень",
        progress,
        true,
        null,
        MessageTargetSubsystem.TaxSrv,
        null);

      _Ctx.ShowProtoEx(rcvPrt);
    }

    /// <summary>
    /// Runs the whole receive on the caller's thread with no RcvMailThParams.
    /// </summary>
    public void ReceiveNoThread()
    {
      ReceiveTh();
    }

    private void NonBlockingShowTh()
    {
      _Ctx.AddSubPanelWithText("Відсутнє пряме з'єднання з Сервером Документообігу!");
    }

    /// <summary>
    /// (DocSignState)(-1) marks that no sign state is required; the full overload then uses the
    /// state of the last sign-queue entry.
    /// </summary>
    public CertSk GetMailRcvCertInfo(bool isForCrypt, bool isBackground)
    {
      return GetMailRcvCertInfo(isForCrypt, isBackground, (DocSignState)(-1));
    }

    public CertSk GetMailRcvCertInfo(bool isForCrypt, bool isBackground, bool signRegistrator)
    {
      return GetMailRcvCertInfo(isForCrypt, isBackground,
                               signRegistrator ?
                               DocSignState.dssRegistrator : (DocSignState)(-1));
    }

    public CertSk GetMailRcvCertInfo(bool isForCrypt, bool isBackground, DocSignState signState)
    {
      return GetMailRcvCertInfo(isForCrypt, isBackground, signState, false);
    }

    /// <summary>
    /// Finds the certificate and secret key used to receive mail: a transport certificate when
    /// isForCrypt is set, otherwise a document signing one. It gathers candidate rows, tries cached
    /// keys, then a key found through a certificate of another type, and finally asks the user to
    /// add a key. The key must be present on its token and match its certificate; any failure logs
    /// an error and returns null.
    /// </summary>
    public CertSk GetMailRcvCertInfo(
      bool isForCrypt, bool isBackground, DocSignState signState,
      bool allEncCert, SubSystems subSystem = SubSystems.Unspecified)
    {
      CertDS.CERTIFDataTable certTableByUnit = null;

      DocSignState curSignState;
      SignInfo lastSignInfo;

      var certSvc = DMFEnvironment.GetObject<ICert>();
      var globalCfg = ZvitInterface.ObjHelper.GetGlobalConfig;

      ZFormPartSubSys signSubSys = ZFormPartSubSys.None;
      if (subSystem == SubSystems.DocFlow)
      {
        signSubSys = ZFormPartSubSys.DocFlow;
      }
      // The last sign-queue entry sets the current state, and an empty queue means the common
      // state; DocFlow uses that subsystem's queue.
      var availableSigns = DocSignHelper.CreateSignQueueList(_Ctx.FirmCode, signSubSys);

      if (availableSigns.Length == 0)
      {
        lastSignInfo = null;
        curSignState = DocSignState.dssCommon;
      }
      else
      {
        lastSignInfo = availableSigns[availableSigns.Length - 1];
        curSignState = lastSignInfo.SignState;
      }

      // A requested state differing from the current one drops lastSignInfo, so the key query
      // below builds a SignInfo from the first candidate row.
      if (signState != (DocSignState)(-1))
      {
        if (signState != curSignState)
        {
          lastSignInfo = null;
        }
      }

      CertSk certSk;

      // When reports go to the main organisation and its exchange certificate is set, that
      // certificate's transport entry replaces the firm's own.
      if (_Ctx.SendRepsToMain && !string.IsNullOrEmpty(_Ctx.MainOrgXchgCert))
      {
        certTableByUnit = certSvc.GetCertReestr(_Ctx.MainOrgXchgCert, _Ctx.FirmEDRPOU,
                                               null, false, CertAppointment.Transport);
        lastSignInfo = null;
      }
      else
      {
        if (isForCrypt)
        {
          if (allEncCert)
          {
            certTableByUnit = certSvc.GetCertReestr(null, _Ctx.FirmEDRPOU, null, true, CertAppointment.Transport);
            var filteredEncTable = new CertDS.CERTIFDataTable();
            foreach (var certif in certTableByUnit)
            {
              // Rows without a sign level, or marked for revoke, revoked or new key, are left out.
              if (!certif.IsSIGNLEVELNull() &&
                 ((DocSignState)certif.SIGNLEVEL != DocSignState.dssForRevoke) &&
                 ((DocSignState)certif.SIGNLEVEL != DocSignState.dssRevoked) &&
                 ((DocSignState)certif.SIGNLEVEL != DocSignState.dssNewKey))
              {
                filteredEncTable.ImportRow(certif);
              }
            }
            filteredEncTable.AcceptChanges();
            certTableByUnit = filteredEncTable;
          }
          else if (isBackground)
          {
            certTableByUnit = MailerCommons.GetOrgCertBySignLevelForEncipher(_Ctx, curSignState, true);

          }
          else
          {
            certTableByUnit = certSvc.GetCertReestr(null, _Ctx.FirmEDRPOU, null, true, CertAppointment.Transport);
            var filteredEncTable = new CertDS.CERTIFDataTable();
            foreach (var certif in certTableByUnit)
            {
              if (!certif.IsSIGNLEVELNull() &&
                 ((DocSignState)certif.SIGNLEVEL != DocSignState.dssForRevoke) &&
                 ((DocSignState)certif.SIGNLEVEL != DocSignState.dssRevoked) &&
                 ((DocSignState)certif.SIGNLEVEL != DocSignState.dssNewKey))
              {
                filteredEncTable.ImportRow(certif);
              }
            }
            filteredEncTable.AcceptChanges();
            certTableByUnit = filteredEncTable;
            // Clearing availableSigns sends an empty result on this path into the sign-setup check
            // below.
            availableSigns = null;
            lastSignInfo = new SignInfo(DocSignState.dssBepruf);
          }
        }
        else
        {
          certTableByUnit = MailerCommons.GetOrgCertBySignLevel(_Ctx, curSignState, true);
        }
      }

      if (certTableByUnit != null)
      {
        foreach (CertDS.CERTIFRow certHandler in certTableByUnit)
        {
          // Missing certificate data is loaded here, and AcceptChanges below marks these edits as
          // unchanged.
          if (certHandler.IsCERTDATANull())
          {
            certHandler.CERTDATA = certSvc.GetCertData(certHandler.CODE);
          }
        }
      }

      if (certTableByUnit != null)
      {
        certTableByUnit.AcceptChanges();
      }

      // With no candidates, a signing request only shows an error. An encryption request with no
      // known sign queue and an active transport certificate offers sign setup: OK opens the
      // firm's sign settings, rebuilds the queue and reloads candidates, Cancel returns null.
      // Otherwise a missing-certificate message is shown.
      if ((certTableByUnit == null) || (certTableByUnit.Count == 0))
      {
        if (isForCrypt != true)
        {
          ZvitShared.GUIDispatchers.MsgBox.Show(MailResource.ThereIsNoSignCert, globalCfg.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        else
        {
          bool signsConfigured = false;

          if (availableSigns == null || availableSigns.Length == 0)
          {
            if (ObjHelper.GetCert.CheckActiveCertif(_Ctx.FirmEDRPOU, new List<ACSKType> { ACSKType.Any }, CertAppointment.Transport, ref curSignState))
            {
              if (ZvitShared.GUIDispatchers.MsgBox.Show(MailResource.EmptyComRepSignSettings,
                          globalCfg.PrgName, MessageBoxButtons.OKCancel, MessageBoxIcon.Hand) != DialogResult.OK)
              {
                return null;
              }

              _Ctx.ShowFirmParams(FirmParamsPage.fpSigns);

              availableSigns = DocSignHelper.CreateSignQueueList(_Ctx.FirmCode, ZFormPartSubSys.None);

              if (availableSigns.Length == 0)
              {
                curSignState = DocSignState.dssCommon;
              }
              else
              {
                curSignState = availableSigns[availableSigns.Length - 1].SignState;
              }

              certTableByUnit = MailerCommons.GetOrgCertBySignLevelForEncipher(_Ctx, curSignState, true);
              signsConfigured = true;
            }
          }

          if (!signsConfigured)
          {
            if (certTableByUnit == null)
            {
              certTableByUnit = new CertDS.CERTIFDataTable();
            }

            ZvitShared.GUIDispatchers.MsgBox.Show(MailResource.ThereIsNoCryptCert,
              globalCfg.PrgName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
          }
        }

        if ((certTableByUnit == null) || (certTableByUnit.Count == 0))
        {
          return null;
        }
      }

      // In background mode with several candidates, a set SelectFewCertsHandler lets the user
      // choose, and a refusal returns null.
      if (isBackground && certTableByUnit.Count > 1)
      {
        if (_Ctx.SelectFewCertsHandler != null && !_Ctx.SelectFewCerts(certTableByUnit, true))
        {
          return null;
        }
      }

      certSk = null;

      // Rows are tried as common (0), signed (1), original (2), other levels by their own number,
      // rows without a level last; the first row with a key in KeysCache wins. For example, with
      // signed and original rows both cached, the signed key is used.
      foreach (var c in certTableByUnit.OrderBy(r => r.IsSIGNLEVELNull() ? int.MaxValue :
        r.SIGNLEVEL == (int)(DocSignState.dssCommon) ? 0 :
        r.SIGNLEVEL == (int)(DocSignState.dssSigned) ? 1 :
        r.SIGNLEVEL == (int)(DocSignState.dssOriginal) ? 2 :
        r.SIGNLEVEL)
        )
      {
        certSk = _Ctx.KeysCache.Get3(
          c.SERIAL,
          (DocSignState)c.SIGNLEVEL,
          isForCrypt ? CertAppointment.Transport : CertAppointment.Document
          );
        if (certSk != null)
        {
          _Ctx.DeclareCertNeedHandler?.Invoke(c);
          break;
        }
      }

      if (certSk == null)
      {
        // Подобрали сертификат по сертификату другого типа
        certSk = _Ctx.GetKeyByAnotherCertKey(
                  certTableByUnit,
                  (DocSignState)certTableByUnit[0].SIGNLEVEL);

        if (certSk != null)
          _Ctx.DeclareCertNeedHandler?.Invoke(certTableByUnit[0]);
      }

      // A key on a token other than a depository is discarded when the token is not present.
      if ((certSk != null) && (certSk.Token != null) && !certSk.Token.IsDepository)
      {
        if (UniCryptWrapper.Dongles_Exists(certSk.Token) == false)
        {
          certSk = null;
        }
      }

      if (certSk == null)
      {
        // The user is asked for a key for the first candidate row; lastSignInfo for another level
        // is replaced by one for that row's level, and an exception counts as no key.
        if ((lastSignInfo != null) && ((int)lastSignInfo.SignState != certTableByUnit[0].SIGNLEVEL))
        {
          lastSignInfo = null;
        }

        if (lastSignInfo == null)
        {
          lastSignInfo = new SignInfo((DocSignState)certTableByUnit[0].SIGNLEVEL);
        }

        try
        {
          certSk = _Ctx.QueryAddKeyWithCert(certTableByUnit, lastSignInfo);
        }
        catch
        {
          certSk = null;
        }
      }

      // A key failing CheckSKMatchCert is removed from the decryption keys and treated as not
      // found.
      if ((certSk != null) && UniCryptWrapper.CheckSKMatchCert(certSk.Sk, certSk.Token, certSk.Cert, certSk.Pwd) != 0)
      {
        RemoveKeyFromDecrypt(
                            new List<CertSk>() { certSk },
                            certSk, null, null);

        certSk = null;
      }

      if (certSk == null)
      {
        DMF.Config.Logger.LogError(className + "GetMailRcvCertInfo", @"Отсутствует секретный ключ/ошибка в пароле...");
        return null;
      }

      DMF.Config.Logger.LogInfo(className + "GetMailRcvCertInfo", @"сертифікат знайдено '" + SafeStr(certSk.Serial) + "'");

      return certSk;
    }

    string SafeStr(string txt)
    {
      return (txt == null) ? "NULL" : txt;
    }

    /// <summary>
    /// Derives a certificate's use from FORCRYPT and FORSIGN, a null flag counting as set. For
    /// example, FORCRYPT null with FORSIGN 0 gives Transport, both null give Any, both 0 give
    /// Undefined; a null row gives Any.
    /// </summary>
    public static ZvitInterface.CertAppointment GetCertAppointment(CertDS.CERTIFRow cert)
    {
      if (cert == null)
        return CertAppointment.Any;
      CertAppointment retVal = CertAppointment.Undefined;
      bool forCrypt = cert.IsFORCRYPTNull() || (cert.FORCRYPT == 1);
      bool forSign = cert.IsFORSIGNNull() || (cert.FORSIGN == 1);
      if (forCrypt && forSign)
        retVal = CertAppointment.Any;
      else if (forCrypt)
        retVal = CertAppointment.Transport;
      else if (forSign)
        retVal = CertAppointment.Document;
      else
        retVal = CertAppointment.Undefined;
      return retVal;
    }

    private void ReceiveTh()
    {
      ReceiveThWithParam(null);
    }

    /// <summary>
    /// These four helpers only pass the on or off state of manual and automatic receiving to the
    /// context.
    /// </summary>
    private void SwitchStartReceive()
    {
      _Ctx.SwitchReceive(true);
    }

    private void SwitchEndReceive()
    {
      _Ctx.SwitchReceive(false);
    }

    private void SwitchStartAutoReceive()
    {
      _Ctx.SwitchAutoReceive(true);
    }

    private void SwitchEndAutoReceive()
    {
      _Ctx.SwitchAutoReceive(false);
    }
  }
}
