/*
 * Receives incoming correspondence for the current firm and passes each message body through
 * incoming-mail filters and ProcessMessage. ReceiveCorrespondence prepares signing and encryption
 * keys, locks the COMMON and GOV receive channels through the mail interface, and runs RcvThProc
 * threads between two auto-processing rounds. RcvProcFilesTh, a thread routine fed with
 * RcvFileProcData, first reprocesses stored messages, then fetches new ones and hands each batch
 * to ProcReceived. ProcessMessagesList then deletes each source, keeps it, or saves it as not
 * decrypted, depending on ProcessMessage's result code, and files kept as not decrypted are folded
 * back into GOV processing on later runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DMF.Config;
using DMF.Document;
using TXTextControl;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitInterface.Utl;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.MailFiltering.Filters;
using ZvitShared.Properties;
using ZvitShared.Services;
using ZvitShared.Resource;
using SpecOpLikeHandler = ZvitShared.Services.SpecOpLikeHandler;
using SendOrgCardRes = ZvitShared.Helpers.SendOrgCardRes;

namespace ZvitShared.Mechanics {
  /// <summary>
  /// Класс обслуживает функционал отправки и приема корреспонденции.
  /// </summary>
  public partial class Mailer {

    /// <summary>
    /// Получает не дешифрованные файлы, у которых есть семейство сертификатов
    /// </summary>
    /// <param name="rcvPrt">протокол обработки приёма почтовых сообщений</param>
    /// <param name="data">Данные для сопоставления с файлом</param>
    /// <param name="certSkList">Список сертификатов, тот с чем надо сопоставлять</param>
    /// <param name="partnerMsgFiles">Список файлов от партнера</param>
    /// <param name="govMsgFiles">Список файлов от гос. органов</param>
    private void GetNotDecryptedFilesBySkList(MailRcvPrt rcvPrt, RcvFileProcData data, List<CertSk> certSkList, out List<ZMailFile> partnerMsgFiles, out List<ZMailFile> govMsgFiles) {
      // Keeps only the certificate entries of the receive protocol whose certificate matches, by
      // serial number, any entry of certSkList; an empty certSkList yields no files and both
      // output lists stay empty.
      var certs = rcvPrt.CertProtoItems.Where(x => certSkList.Any(s => CompareCertBySerial(x.Value.CertInfo, s.CertInfo)));
      partnerMsgFiles = new List<ZMailFile>();
      govMsgFiles = new List<ZMailFile>();
      foreach (var cert in certs) {
        foreach (var msgFile in cert.Value.Files) {
          // A file that is not found as it is gets one more lookup with NotDecrypted set to true;
          // a file that already had the flag, or is still not found, is skipped. The flag stays
          // true on the file object afterwards, even when the file is skipped.
          if (!IsMailFileExists(msgFile, data)) {
            if (msgFile.NotDecrypted) {
              continue;
            } else {
              msgFile.NotDecrypted = true;
              if (!IsMailFileExists(msgFile, data)) {
                continue;
              }
            }
          }
          // Found files are split by receive method: GOV files go to govMsgFiles, files of any
          // other method to partnerMsgFiles.
          if (msgFile.Method == RcvMethod.GOV) {
            govMsgFiles.Add(msgFile);
          } else {
            partnerMsgFiles.Add(msgFile);
          }
        }
      }
    }

    /// <summary>
    /// Thread routine for one receive method, passed an RcvFileProcData as object. It processes
    /// messages already stored for the method, then for COMMON the stored BANK messages, then new
    /// messages from ReceiveByMethod, with a not-decrypted pass before them for COMMON; for GOV it
    /// ends with print-query, certificate and org-card follow-ups. Errors go into data.ThPrms
    /// instead of being thrown, and the crypto transaction begun here is ended in finally.
    /// </summary>
    private void RcvProcFilesTh(object p) {
      RcvFileProcData data = p as RcvFileProcData;
      IGlobalConfig gc = ObjHelper.GetGlobalConfig;
      // This thread has its own culture settings, so the application culture is copied before any
      // formatting or resource lookup runs on it.
      System.Threading.Thread.CurrentThread.CurrentCulture = DMFEnvironment.AppCulture;
      System.Threading.Thread.CurrentThread.CurrentUICulture = DMFEnvironment.AppCulture;
      _Ctx.BeginCryptoTrans();
      RejectedCertificates rejectedCertificates = new RejectedCertificates();
      // Kept for the whole run: the locally not-decrypted GOV files added to the first pass are
      // used later to keep the same files out of the new-message pass.
      List<ZMailFile> LocNotDecryptedMsgFiles = null; // сообщения не дешифрованные локально
      try {
        List<ZMailFile> msgFiles = data.MailIntf.GetMailMessages(data.Method, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
        // MsgCnt accumulates across passes on the shared data object; a null list from the mail
        // interface adds nothing.
        if (msgFiles != null) {
          data.MsgCnt += msgFiles.Count;
          if (data.Method == RcvMethod.GOV) //если получаем сообщения для СГО, то нужно до этого обработать незашифрованные сообщения, чтоб выявить сертификаты на которые нет ключей.
            {
            LocNotDecryptedMsgFiles = data.MailIntf.GetNotDecrypted(RcvMethod.GOV, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
            if (LocNotDecryptedMsgFiles != null) {
              msgFiles.AddRange(LocNotDecryptedMsgFiles);
            }
          }
        }
        // First pass, with processReceived true, over files already in local storage. The same
        // rejectedCertificates instance is passed to all four ProcReceived calls of this run.
        ProcReceived(data.Method,
            msgFiles,
            data.ThPrms,
            data.MailSettings,
            data.MailXchgMode,
            data.OrgEncipherCertSk,
            data.RcvPrt,
            gc.InteropMode == PrgInteropMode.STANDALONE ? "Обробка повідомлень прийнятих раніше..." : "Обробка повідомлень прийнятих раніше",
            data.Progress, true, rejectedCertificates, MessageTargetSubsystem.NAKL, data.ThreadSyncEvent);
        // For COMMON, stored BANK messages are processed in this same thread with the same
        // settings before anything new is fetched.
        if (data.Method == RcvMethod.COMMON) {
          msgFiles = data.MailIntf.GetMailMessages(RcvMethod.BANK, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
          if (msgFiles != null) {
            data.MsgCnt += msgFiles.Count;
          }
          ProcReceived(RcvMethod.BANK, msgFiles, data.ThPrms, data.MailSettings,
              data.MailXchgMode,
              data.OrgEncipherCertSk, data.RcvPrt,
          gc.InteropMode == PrgInteropMode.STANDALONE ? "Обробка повідомлень прийнятих раніше..." : "Обробка повідомлень прийнятих раніше", data.Progress, true, rejectedCertificates, MessageTargetSubsystem.NAKL, data.ThreadSyncEvent);
        }
        // Progress is reset before the network receive; ReceiveByMethod returns the newly fetched
        // files, or null.
        _Ctx.UpdateStatusProgress(MailResource.WaitRcv, data.ThPrms.ProgressMax, 0);
        msgFiles = ReceiveByMethod(data.Method, data.ThPrms, data.MailSettings, data.MailXchgMode, data.OrgEncipherCertSk, data.RcvPrt, data.Progress);
        if (msgFiles != null) {
          data.MsgCnt += msgFiles.Count;
          // For GOV, the not-decrypted store is read again and its files are appended to the new
          // files, minus those already handled in the first pass.
          if (data.Method == RcvMethod.GOV) {
            List<ZMailFile> notDecryptedMsgFiles = data.MailIntf.GetNotDecrypted(RcvMethod.GOV, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
            if (notDecryptedMsgFiles != null) {
              //выбрасываем те файлы которые уже там есть
              if (LocNotDecryptedMsgFiles != null) {
                // The loop runs backwards so RemoveAt does not shift entries still to be checked.
                // Example: names [a, b, c] and a local list holding b: index 2 keeps c, index 1
                // removes b, index 0 keeps a, leaving [a, c]. Matching is by Name only.
                for (int notDecrypIind = notDecryptedMsgFiles.Count - 1; notDecrypIind >= 0; notDecrypIind--) {
                  bool needToDelete = false;
                  foreach (var localMsgFile in LocNotDecryptedMsgFiles) {
                    if (localMsgFile.Name == notDecryptedMsgFiles[notDecrypIind].Name) {
                      needToDelete = true;
                      break;
                    }
                  }
                  if (needToDelete) {
                    notDecryptedMsgFiles.RemoveAt(notDecrypIind);
                  }
                }
              }
              msgFiles.AddRange(notDecryptedMsgFiles);
            }
          }
        }
        // For COMMON, files from the not-decrypted store get their own pass with processReceived
        // false before the main new-message pass; they are not added to MsgCnt.
        if (data.Method == RcvMethod.COMMON) {
          List<ZvitInterface.ZMailFile> msgFiles4 = data.MailIntf.GetMailMessages(RcvMethod.NotDecrypted, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
          ProcReceived(RcvMethod.NotDecrypted, msgFiles4, data.ThPrms, data.MailSettings,
            data.MailXchgMode,
            data.OrgEncipherCertSk, data.RcvPrt,
          gc.InteropMode == PrgInteropMode.STANDALONE ? "Обробка повідомлень прийнятих раніше..." : "Обробка повідомлень прийнятих раніше", data.Progress, false, rejectedCertificates, MessageTargetSubsystem.NAKL, data.ThreadSyncEvent);
        }
        // Main pass for this method: the newly received files, plus the filtered not-decrypted
        // files for GOV, processed with processReceived false.
        ProcReceived(data.Method, msgFiles, data.ThPrms,
             data.MailSettings, data.MailXchgMode,
            data.OrgEncipherCertSk, data.RcvPrt,
            gc.InteropMode == PrgInteropMode.STANDALONE ? "Обробка повідомлень прийнятих раніше..." : "Обробка повідомлень прийнятих раніше",
            data.Progress, false, rejectedCertificates, MessageTargetSubsystem.NAKL, data.ThreadSyncEvent);
        // GOV follow-ups run only after all passes. Each sits in its own empty catch, so a failure
        // in one neither stops the next nor marks the thread as failed.
        if (data.Method == RcvMethod.GOV) {
          try {
            PrintQuerySender qry = new PrintQuerySender(_Ctx);
            qry.SendQuery(false);
            if (qry.RetDocInfo != null && qry.RetDocInfo.Count > 0) {
              for (int i = 0; i < qry.RetDocInfo.Count; i++) {
                ZvitInterface.RTFDoc.RTFDocInfoMin docInfo = qry.RetDocInfo[i];
                // An entry is dropped when it was rejected, or when it had a previous query state
                // equal to its current one. After RemoveAt, i is decremented so the element that
                // moved into slot i is checked next: with [x rejected, y], x goes at i = 0, i
                // becomes -1, and the increment brings it back to 0 for y.
                if (docInfo.Rejected || (docInfo.PrevQryStt != PrnQryStt.None && docInfo.PrevQryStt == docInfo.PrnQryStt)) {
                  qry.RetDocInfo.RemoveAt(i);
                  i--;
                }
              }
              // The count was checked before filtering, so MakeMailProto can be called with an
              // empty list when every entry was dropped.
              RTFDocMailFilter.MakeMailProto(qry.RetDocInfo, data.RcvPrt);
            }
          } catch {
          }
          try {
            ObjHelper.GetCert.UploadOrgCertificates(_Ctx.FirmEDRPOU, _Ctx.IdUser);
          } catch {
          }
          try {
            ObjHelper.GetCert.SendUsedCertStat(data.OrgEncipherCertSk.Serial, _Ctx.IdUser);
          } catch { 
          }
          try {
            ZvitInterface.IOrg OrgObj = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IOrg)) as ZvitInterface.IOrg;
            // The sync flag is set only when the org needed syncing and the card send returned OK;
            // otherwise the flag is left as it was.
            if (OrgObj.NeedToSyncOrgSDO(_Ctx.FirmCode) && (new OrgCardSender(_Ctx)).SendOrgCard() == SendOrgCardRes.OK) {
              OrgObj.SetSyncFlag(_Ctx.FirmCode);
            }
          } catch { }
        }
        // Documents collected in NaklMailHelper.recievedNaklList during the passes are checked
        // against existing partners in one batch, then the list is cleared so the next run starts
        // empty.
        if (NaklMailHelper.recievedNaklList.Count() > 0) { 
            var docsForMarch = DMFEnvironment.GetObject<INakl>().GetMainTableDataList(NaklMailHelper.recievedNaklList);
            var partnerWithoutMarchList = new List<NaklMainTableItem>();
            SendProto proto = new SendProto();
            NaklManagerShared.CheckPartnerExist(docsForMarch, false, true, proto,ref partnerWithoutMarchList, true, _Ctx);
            NaklMailHelper.recievedNaklList.Clear();
        }
        return;
      } catch (Exception ex) {
        data.ThPrms.Error = true;
        data.ThPrms.ErrMessage = ex.Message;
        Logger.LogException(className+ "RcvProcFilesTh", ex, "By method "+ data.Method.ToString());
      } finally {
        _Ctx.EndCryptoTrans();
      }
    }
    /// <summary>
    /// Обрабатывает список файлов сообщений
    /// </summary>
    /// <param name="msgFiles">список файлов сообщений</param>
    /// <param name="rcvMethod">метод получения почты</param>
    /// <param name="mailXchgMode">используется ли файловый обмен</param>
    /// <param name="mailSettings">настройки почты</param>
    /// <param name="mailFilters">настройки фильтров входящей корреспонденции</param>
    /// <param name="orgEncipherCertSk">секретный ключ выбранного сертификата на шифрование</param>
    /// <param name="thPrms">параметры потока дейтсвий</param>
    /// <param name="mailIntf">интерфейс доступа к компоненте почты</param>
    /// <param name="rcvPrt">Прототип протокола получения почты</param>
    /// <param name="progress">индикатор сообщений о ходе выполнения процесса</param>
    /// <param name="processReceived">сообщения получены? (false если необработанные)</param>
    /// <param name="rejectedCertificates">список не прошедших верификацию сертификатов</param>
    /// <param name="subSystems">Целевой объект и подсистемы приема и обработки</param>
    /// <param name="threadSyncEvent">объект синхронизации параллельных процессов</param>
    private void ProcessMessagesList(List<ZMailFile> msgFiles,
       RcvMethod? rcvMethod,
       MailXchgMode mailXchgMode,
       ZvitData.MailAddrBookDS.MAILSERVERSRow mailSettings,
       IncomingMailFilters mailFilters,
       CertSk orgEncipherCertSk,
       RcvThParams thPrms,
       ZvitInterface.IZMail mailIntf,
       MailRcvPrt rcvPrt,
       object progress,
       bool processReceived,
       RejectedCertificates rejectedCertificates,
       MessageTargetSubsystem subSystems,
       ManualResetEvent threadSyncEvent) {
      IGlobalConfig gc = ObjHelper.GetGlobalConfig;
      try {
        // cnt drives the progress indicator and counts only files that pass the method filter.
        // secretKeys is one list passed to every ProcessMessage call of this run, so whatever it
        // collects carries over from file to file.
        int cnt = 0;
        List<CertSk> secretKeys = new List<CertSk>();
        // BeginProcess and EndProcess bracket the loop. On an exception the catch below skips
        // EndProcess, while the flush in finally still runs.
        mailFilters.BeginProcess(rcvPrt);
        foreach (ZMailFile msgFile in msgFiles) {
          // The stop check runs before each file; files not yet reached stay in their source,
          // because deletion happens only after processing.
          if (thPrms != null && thPrms.NeedStopImmediately()) {
            break;
          }
          // Files from the not-decrypted store count as GOV, and a null rcvMethod lets every file
          // through. Example: a NotDecrypted file is processed when rcvMethod is GOV and skipped
          // when it is COMMON.
          RcvMethod curRcvMethod = msgFile.Method == RcvMethod.NotDecrypted ? RcvMethod.GOV : msgFile.Method;
          if (!rcvMethod.HasValue || curRcvMethod == rcvMethod.Value) {
            string fileName = msgFile.Name;
            _Ctx.UpdateStatusProgress(null, msgFiles.Count, cnt++);

            byte[] DataFromMail;
            // In FILE mode the body is read from the FOLDERIN directory, otherwise from the mail
            // interface; either call may replace fileName, which is then passed to ProcessMessage.
            if (mailXchgMode == MailXchgMode.FILE) {
              DataFromMail = GetFolderMessage(msgFile.Name, mailSettings.FOLDERIN, out fileName);
            } else {
              DataFromMail = mailIntf.GetMailMessage(msgFile, _Ctx.FirmEDRPOU, _Ctx.FirmDept, ref fileName);
            }

            // A message whose body cannot be read is deleted from its source and not processed.
            if (DataFromMail == null) {
              if (mailXchgMode == MailXchgMode.FILE) {
                DeleteFolderMessage(msgFile.Name, mailSettings.FOLDERIN);
              } else {
                mailIntf.DeleteMailMessage(msgFile, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
              }
              continue;
            }
            MemoryStream str = new MemoryStream(DataFromMail);
            long docId;
            // A ret above -1 means the message was handled and its source is removed; -15 is the
            // not-decrypted case; any other negative value leaves the source in place.
            long ret = ProcessMessage(orgEncipherCertSk, mailFilters, msgFile,
                 fileName, str, rcvPrt, thPrms, true,
                mailXchgMode, (mailXchgMode == MailXchgMode.FILE) ? mailSettings.FOLDEROUT : null, (mailXchgMode == MailXchgMode.FILE) ? mailSettings.FOLDERIN : null,
                true,
                 false,
                 secretKeys,
                 processReceived,
                 rejectedCertificates,
                 subSystems, thPrms.SyncEvents,
                 threadSyncEvent,
                 out docId, null);
            Logger.LogTrace("Mailer.ProcessMessageList", $"Результат обробки файлу {msgFile.Name}: {ret}, файл буде видалено: {(ret > -1 ? "Так" : "Ні")}");

            if (ret > -1)
            {
              if (mailXchgMode == MailXchgMode.FILE) {
                DeleteFolderMessage(msgFile.Name, mailSettings.FOLDERIN);
              } else {
                // In standalone mode the name returned by GetMailMessage replaces msgFile.Name, so
                // the delete and save calls use that name.
                if (gc.InteropMode == PrgInteropMode.STANDALONE) {
                  msgFile.Name = fileName;
                }
                mailIntf.DeleteMailMessage(msgFile, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
              }
            }
            else if (ret == -15) //сообщение не дешифровано
            {
              if (gc.InteropMode == PrgInteropMode.STANDALONE) {
                msgFile.Name = fileName;
              }
              // A null Folder is treated as not coming from the not-decrypted store, so such a
              // file is saved.
              if (msgFile.Folder == null || !msgFile.Folder.Contains("not_decrypted")) { // чтоб повторно не сохраняло в "не дешифровано"
                //Для результата -15 передается имя не через XML документ, тогда
                //при дешифровании и считывания документа, в нем меняется имя
                //сохраняем для последующей повторной обработки
                mailIntf.SaveNotDecrypted(msgFile, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
              }
            }
          }
        }
        mailFilters.EndProcess(rcvPrt);
        // After the loop, progress is set to its maximum even if the loop stopped early.
        _Ctx.UpdateStatusProgress(null, msgFiles.Count, msgFiles.Count);
      }
      catch (Exception e)
      {
        DMF.Config.Logger.LogException(className + "ProcessMessagesList", e);
      }
      finally
      {
        // Runs after success and after a caught exception alike, so RcvSOPrmsMgr is flushed in
        // both cases.
        RcvSOPrmsMgr.Flush();
      }
    }

    /// <summary>
    /// Обрабатывает изолирование сообщения и заес их в протокол
    /// </summary>
    /// <param name="ip">Интерфейс обработки сообщений</param>
    /// <param name="rcvProto">Прототип протокола получения почты</param>
    public void ProcessIsolatedMessages(IsolatedProcessing ip, IMailReceivePrt rcvProto) {
      // Uses its own filter set, independent of any receive run, with BeginProcess and EndProcess
      // around all messages.
      IncomingMailFilters mailFilters = new IncomingMailFilters(_Ctx);
      mailFilters.BeginProcess(rcvProto);
      foreach (IsolatedProcessing.Message msg in ip.Messages) {
        // StopProcessing is checked before each message; ProcCnt counts the messages handed to
        // ProcessMessage, so after a stop it tells how many were handled.
        if (ip.StopProcessing) {
          break;
        }
        MemoryStream str = new MemoryStream(msg.Body);
        long docId;
        // No key, mail file, file name or thread parameters are passed; the body comes from msg,
        // which is also given as the last argument. The result code is ignored, so this method
        // does no delete or not-decrypted handling.
        ProcessMessage(null, mailFilters, null, null, str, rcvProto, null, true,
              MailXchgMode.WEB, null, null,
              false, false, null, true, null,  MessageTargetSubsystem.NAKL, null, null,
              out docId, msg);
        ip.ProcCnt++;
      }
      mailFilters.EndProcess(rcvProto);
    }

    /// <summary>
    /// Выполняет прием почты, чтение документов и протокол результатов
    /// </summary>
    /// <param name="orgKeysInfo">ранее выбранные юзером сертификаты на шифрование</param>
    /// <param name="isBackground">фоновый прием</param>
    /// <param name="needUseSignCert">Необходимо ли при расшифровке использовать ключ на подпись документов</param>
    /// <param name="stopImmediatelyExt">Проверка находится ли прием в режиме не обработки</param>
    /// <param name="rcvCategories">Категории сообщений</param>
    /// <param name="subSystems">Целевой объект и подсистемы приема и обработки</param>
    /// <param name="omitQueryCryptKey">не запрашивать указание ключа для шифрования</param>
    public MailRcvPrt ReceiveCorrespondence(
      List<CertSk> orgKeysInfo,
      bool isBackground,
      bool needUseSignCert = true,
      CheckStopReceiveDelegate stopImmediatelyExt = null, //делегат, проверяющий не нужно ли выйти не обрабатывая данные
      MessageCategory rcvCategories = MessageCategory.PTAX | MessageCategory.Mail | MessageCategory.SGK, //категории ПТПС, RTF, СДО
      MessageTargetSubsystem subSystems = MessageTargetSubsystem.NAKL,
      bool omitQueryCryptKey = false) { //не запрашивать указание ключа для шифрования
      IGlobalConfig gc = ObjHelper.GetGlobalConfig;
      // The stop flag is reset first. stopImmediately is true once that flag is set or the
      // optional external delegate returns true, and it is passed on to thread parameters and
      // auto-processing.
      _Ctx.NeedStopRcvMail = false;
      System.Threading.Thread.CurrentThread.CurrentCulture = DMFEnvironment.AppCulture;
      System.Threading.Thread.CurrentThread.CurrentUICulture = DMFEnvironment.AppCulture;
      MailRcvPrt rcvPrt = new MailRcvPrt();
      ZvitInterface.IZMail mailIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ZvitInterface.IZMail)) as ZvitInterface.IZMail;
      CheckStopReceiveDelegate stopImmediately = delegate() {
        return _Ctx.NeedStopRcvMail || stopImmediatelyExt != null && stopImmediatelyExt();
      };
      // Two crypto transactions are begun, here and at the next BeginCryptoTrans. The early
      // returns in the key check end one of them themselves, because the inner try has not started
      // yet, and the outer finally ends the other.
      _Ctx.BeginCryptoTrans();
      bool startedRcvThreadIncreased = false;
      try {
        _Ctx.InRcvMail = true;
        //определяем макс уровень подписи документов
        SignInfo[] Sl = DocSignHelper.CreateSignQueueList(_Ctx.FirmCode, ZFormPartSubSys.ctxNAKL);
        // The highest sign level is the state of the last entry in the sign queue; an empty queue
        // gives STS_Reception. Example: a queue whose last entry has state S gives S.
        DocSignState maxSignLevel = Sl.Length == 0 ? DocSignState.STS_Reception : Sl[Sl.Length - 1].SignState;

        _Ctx.BeginCryptoTrans();
        // Key preparation is skipped when needUseSignCert is false, when the first supplied key
        // already has the STS_Stamp state, or when a key for the level is already cached.
        if (needUseSignCert) {
          //Ищем информацию о сертификате на расшифровку 
          if (orgKeysInfo == null || orgKeysInfo.Count == 0 ||
              orgKeysInfo[0].SignState != DocSignState.STS_Stamp) {
            // Get org certf
            ZvitData.CertDS.CERTIFDataTable MainCompIDCert = null;
            if (_Ctx.KeysCache.Get(maxSignLevel) == null) {
              // When reports go to the main organisation, its exchange certificate register is
              // used, and certificate data missing from rows is loaded by CODE before
              // AcceptChanges; otherwise the firm's own certificate for the level is used.
              if (_Ctx.SendRepsToMain && !string.IsNullOrEmpty(_Ctx.MainOrgXchgCert)) {
                ICert certObj = DMFEnvironment.GetObject<ICert>();
                MainCompIDCert = certObj.GetSertReestr(0, _Ctx.MainOrgXchgCert).CERTIF;
                foreach (ZvitData.CertDS.CERTIFRow cert in MainCompIDCert) {
                  if (cert.IsCERTDATANull()) {
                    cert.CERTDATA = certObj.GetCertData(cert.CODE);
                  }
                }
                MainCompIDCert.AcceptChanges();
              } else {
                MainCompIDCert = MailerCommons.GetOrgCertBySignLevel(_Ctx, maxSignLevel, true);
              }
              if (MainCompIDCert == null || MainCompIDCert.Rows.Count == 0) {
                // „Нет ключей доступа“ на уровень №1 [Рус]
                //    (Acess Keys (Stamp) are missing [Eng])
                _Ctx.ShowGlobalToolTip(string.Empty, MailResource.ErrNoStampKeys);
                _Ctx.EndCryptoTrans();
                return rcvPrt;
              }
              // A null result from the additional-key query ends the receive with an empty
              // protocol.
              if (_Ctx.QueryAdditionalKeysWithCertHandler(MainCompIDCert, maxSignLevel) == null) {
                _Ctx.EndCryptoTrans();
                return rcvPrt;
              }
            }
          }
        }
        bool gotKey = false;
        Guid? lockReceiveMailId = null;
        Guid? lockComonReceiveId = null;
        try {
          CertSk orgEncipherCertSk = null;
          // An encryption key is skipped only when omitQueryCryptKey is set and the categories are
          // exactly Mail; orgEncipherCertSk then stays null. Example: Mail | SGK with
          // omitQueryCryptKey still asks for a key.
          if (!omitQueryCryptKey || rcvCategories != MessageCategory.Mail) { // запрашивать ключ создавать поток
            // Получить сертификат шифрования
            if (orgKeysInfo != null) {
              // The first supplied key whose appointment allows encryption is used. Only when none
              // fits is GetMailRcvCertInfo asked, and a null answer ends the receive.
              foreach (CertSk Q in orgKeysInfo) {
                if (Q.CertAppointment == CertAppointment.CryptOrSign || Q.CertAppointment == CertAppointment.CryptOnly) {
                  orgEncipherCertSk = Q;
                  gotKey = true;
                  break;
                }
              }
            }

            if (!gotKey) {
              orgEncipherCertSk = GetMailRcvCertInfo(true, isBackground);
              if (orgEncipherCertSk == null) {
                return rcvPrt;
              }
            }
          }
           ZvitData.MailAddrBookDS.MAILSERVERSRow mailSettings = GetMailSettings();
          RcvThParams thPrms = new RcvThParams();
          bool existDirectSpecOp = false;
          // SGK in the categories adds the SDO handler; a handler usable directly for Gov
          // addresses sets existDirectSpecOp, which later suppresses the control block.
          bool isSDO = ((MessageCategory.SGK & rcvCategories) > 0);
          if (isSDO) {
            thPrms.SpecOps.Add(new SpecOpInfo(new SDOHandler(_Ctx)));
            foreach (SpecOpInfo specOp in thPrms.SpecOps) {
              specOp.Handler.Init();
              specOp.Use = specOp.Handler.CanUseSpecOp(MailAddrType.Gov);
              if (specOp.Use == SpecOpUse.YesUseDirect) {
                existDirectSpecOp = true;
              }
            }
          }
          // Without Mail in the categories and without a direct special operation, nothing more is
          // done when the global post connection is in use.
          if (((MessageCategory.Mail & rcvCategories) == 0) && !existDirectSpecOp &&  ObjHelper.GetGlobalConfig.UsePostConnection) {
            return rcvPrt;
          }
          thPrms.MailIntf = mailIntf;
          thPrms.OrgEncipherCertSk = orgEncipherCertSk;
          thPrms.SpecOpIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ISpecOp)) as ISpecOp;
          thPrms.RcvCategory = rcvCategories;
          thPrms.ProgressMax = 2;
          thPrms.ProgressCur = 0;
          thPrms.MessageCategories = rcvCategories;
          thPrms.SubSystems = subSystems;
          thPrms.NeedStopImmediatelyHandler = stopImmediately;
          thPrms.RejectedCertificates = new RejectedCertificates();
          // The receive-thread count is raised only after the early exits above. The outer finally
          // lowers it only when startedRcvThreadIncreased shows it was raised.
          IncRcvThreadsCnt();
          startedRcvThreadIncreased = true;

          MailXchgMode mailXchgMode;
          // FILE exchange is chosen only when the folder settings pass the check and USEFOLDERS
          // equals 1; a null settings row, a failed check, or a null or other value gives WEB.
          if (mailSettings != null && CheckMailFoldeSettings(mailSettings)) {
            mailXchgMode = (mailSettings.IsUSEFOLDERSNull() || mailSettings.USEFOLDERS != 1) ? MailXchgMode.WEB : MailXchgMode.FILE;
          }
          else {
            mailXchgMode = MailXchgMode.WEB;
          }
          bool haveBank = false;
          // The GOV lock is taken only for SGK; if the mail interface returns no id, SGK receive
          // is switched off for this call. haveBank follows isSDO, so the second thread runs the
          // GOV method.
          if (isSDO) {
            lockReceiveMailId = mailIntf.LockRcvThreadsAndRetId(RcvMethod.GOV, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.BlockUserID);
            if (lockReceiveMailId != null) {
              ZvitShared.Client.ResourceLifeTimeManager.Ctx = _Ctx;
              ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(lockReceiveMailId.Value);
            }
            else {
              isSDO = false;
            }
          }
          haveBank = isSDO;
          bool haveCommon = (((MessageCategory.PTAX | MessageCategory.Mail) & rcvCategories) > 0);
          // The COMMON lock is requested even when neither PTAX nor Mail was asked for; its id, if
          // any, is registered and released in finally regardless of haveCommon.
          lockComonReceiveId = mailIntf.LockRcvThreadsAndRetId(RcvMethod.COMMON, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.BlockUserID);
          if (lockComonReceiveId == null) {
            haveCommon = false;
          } else {
            ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(lockComonReceiveId.Value);
          }
          // With neither channel both requested and locked, the receive ends here; the finally
          // still releases any lock that was taken.
          if (!haveBank && !haveCommon) {
            return rcvPrt;
          }
          // Auto-processing runs before and again after the receive threads, with the same
          // arguments.
          ProcessReceivedByAutoProc(haveBank, haveCommon, mailXchgMode, mailSettings,
              rcvCategories, mailIntf, subSystems, stopImmediately, thPrms, orgEncipherCertSk, rcvPrt, isBackground , subSystems);
          thPrms.ProgressMax = 2;
          thPrms.ProgressCur = 0;
          // Progress counters and the received-file list are reset so the threads start from zero.
          thPrms.ReceivedMsgFiles.Clear();
          RcvThParams thPrmsBank = null;
          // Receive threads start only in WEB mode; in FILE mode only the first auto-processing
          // round runs.
          if (mailXchgMode != MailXchgMode.FILE) {
            thPrms.OrgEMail = (mailSettings != null && !mailSettings.IsEMAILNull()) ? mailSettings.EMAIL : null;

            Thread CommonThrd = null;
            RcvThData dt = null;
            if (haveCommon) {
              CommonThrd = new Thread(RcvThProc);
              dt = new RcvThData(thPrms, RcvMethod.COMMON, false);
              CommonThrd.Start(dt);
            }
            Thread BankThrd = null;
            if (haveBank) {
              // The GOV thread gets a clone of thPrms, so its progress counters are separate from
              // those of the COMMON thread.
              thPrmsBank = (RcvThParams)thPrms.Clone();
              BankThrd = new Thread(RcvThProc);
              dt = new RcvThData(thPrmsBank, RcvMethod.GOV, false);
              BankThrd.Start(dt);
            }
            // Polls every 200 ms until both threads finish; because of the short-circuit, the GOV
            // thread is joined only once the COMMON thread is done. Shown progress is the sum of
            // both parameter sets, capped at the summed maximum: 2 of 2 plus 3 of 2 gives 5, shown
            // as 4 of 4.
            while ((CommonThrd != null && !CommonThrd.Join(200)) || (BankThrd != null && !BankThrd.Join(200))) {
              int cur = (thPrms == null ? 0 : thPrms.ProgressCur) + (thPrmsBank != null ? thPrmsBank.ProgressCur : 0);
              int max = (thPrms == null ? 0 : thPrms.ProgressMax) + (thPrmsBank != null ? thPrmsBank.ProgressMax : 0);
              if (cur > max) {
                cur = max;
              }
              _Ctx.UpdateStatusProgress(MailResource.WaitRcv, cur, max);
            }
            ProcessReceivedByAutoProc(haveBank, haveCommon, mailXchgMode, mailSettings,
                rcvCategories, mailIntf, subSystems, stopImmediately, thPrms, orgEncipherCertSk, rcvPrt, isBackground, subSystems);
          }
          // Тут получаем сообщения для дополнительных систем с одного ящика
          if (!existDirectSpecOp && (mailXchgMode == MailXchgMode.WEB) && 
              ((MessageCategory.SGK & rcvCategories) > 0)) {
            TTransHd fromServer = GetDefaultTransHd(_Ctx, 100);
            DMFEnvironment.GetObject<ISpecOp>();
            byte[] outData;
            int mbRes = (int)SpecOpLikeHandler.MakeBlock(
              _Ctx.IdUser, _Ctx.DemoMode,
              _Ctx.ProcPtaxMessages,
              fromServer, null, null, null, null, null, null, out outData);
            if (mbRes == 0) {
              // Направить контрольный пакет на проверку WEB-шлюза
              try {
                SendThParams thSendPrms = new SendThParams(gc.CheckWebGtInterval);
                // The block is sent on a separate thread to the configured SDO address under a
                // random .XML file name, while this thread pumps window messages every 100 ms
                // until the send ends; send errors are only logged.
                Thread MailSendThrd = new Thread(SendThProc);
                thSendPrms.MailIntf = mailIntf;
                thSendPrms.Data = outData;
                thSendPrms.EMail = gc.SDOEMail;
                thSendPrms.FileName = Guid.NewGuid().ToString() + ".XML";
                MailSendThrd.Start(thSendPrms);
                while (!MailSendThrd.Join(100)) {
                  System.Windows.Forms.Application.DoEvents();
                }
              } catch (Exception e) {
                Logger.LogException (className+ "ReceiveCorrespondence", e);
              }
            }
          }
          // Handlers are disposed and detached, then the special-operation interface is released;
          // an exception earlier in the try skips this step.
          foreach (var x in thPrms.SpecOps) {
            x.Handler.Dispose();
            x.Handler = null;
          }
          thPrms.SpecOpIntf.Release();
        } finally {
          _Ctx.EndCryptoTrans();
          // Each lock is unlocked on the mail interface and removed from the lifetime manager only
          // if it was obtained.
          if (lockComonReceiveId != null) {
            mailIntf.UnlockRcvThreads(RcvMethod.COMMON, _Ctx.FirmCode, _Ctx.BlockUserID);
            ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(lockComonReceiveId.Value);
          }
          if (lockReceiveMailId != null) {
            mailIntf.UnlockRcvThreads(RcvMethod.GOV, _Ctx.FirmCode, _Ctx.BlockUserID);
            ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(lockReceiveMailId.Value);
          }
        }
      } finally {
        // Runs on every exit: clears the in-receive flag, ends the remaining crypto transaction,
        // lowers the thread count if it was raised, and clears the incoming folders of the BANK,
        // COMMON, GOV and NotDecrypted methods.
        _Ctx.InRcvMail = false;
        _Ctx.EndCryptoTrans();
        if (startedRcvThreadIncreased) {
          DecRcvThreadsCnt();
        }
        mailIntf.ClearIncomingFolders(RcvMethod.BANK);
        mailIntf.ClearIncomingFolders(RcvMethod.COMMON);
        mailIntf.ClearIncomingFolders(RcvMethod.GOV);
        mailIntf.ClearIncomingFolders(RcvMethod.NotDecrypted);
      }
      return rcvPrt;
    } //ReceiveCorrespondence
  }
}
