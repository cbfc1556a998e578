/*
 * Imports bank statement files from a configured folder. For each file Run takes the counterparty
 * code and optional branch code from the file name, validates the counterparty with
 * RefBookUpdaterAutoProc, checks its bank-statement licence, reads the file bytes, creates a bank
 * statement card and registers the file as an appendix with a status. Rejected files get a Trash,
 * BlockedLicense or Error appendix (an empty file gets none) and are moved to the error folder.
 * Imported files are moved to the ok folder, and files that cannot be read stay where they are.
 * The stop callback is checked between files, and the progress counter advances once per file
 * before that file is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DMF.Config;

using ZvitData;
using ZvitInterface;
using RTFDoc = ZvitInterface.RTFDoc;
using ZvitInterface.Utl;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;

namespace ZvitShared.AutomaticProcessing.Processors
{
    /// <summary>
    /// імпорт пачки банківських виписок з файлової системи
    /// </summary>
    public class ImportFromDirBankStatements : IAutoProcItem
    {
        private AutoImportFromDiskSettBS _Sett;
        private Type _MonitorType;
        /// <summary>
        /// Counts every file taken up, including rejected and skipped ones.
        /// </summary>
        private int _ProcessedDocCount = 0;
        private int _AllDocsCount = 0;   // кількість файлів
        private Ctx _Ctx;

        #region Event save message
        public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
        public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
        public event EventHandler<ProgressEventArgs> ProgressEvent;
        #endregion

        private void SaveErrorEvent(string message)
        {
            SaveErrorEvent(message, null, null);
        }
        private void SaveErrorEvent(string message, long cardCode)
        {
            SaveErrorEvent(message, cardCode, null);
        }
        /// <summary>
        /// All error overloads end here; the message goes into two argument positions, with an
        /// optional card code and appendix code.
        /// </summary>
        private void SaveErrorEvent(string message, long? cardCode, long? idAppendix)
        {
            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, message, message, null, idAppendix));
        }


        #region IAutoProcItems Members

        /// <summary>
        /// Виконання
        /// </summary>
        public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
        {
            // A fresh ProgressEventArgs is raised with a null sender before the folder is
            // searched.
            if (ProgressEvent != null)
                ProgressEvent(null, new ProgressEventArgs());

            // A missing folder (already logged) or an empty folder ends the run without touching
            // the counters.
            String[] files = FindBankStatements();
            if (files == null || files.Length == 0)
                return;

            _ProcessedDocCount = 0;
            _AllDocsCount = files.Length;

            IAppendixRD iAppendixBank = DMFEnvironment.GetObject<IAppendixRD>();

            // The stop callback is checked before each file, so a stop leaves later files in the
            // folder for another run.
            foreach (string file in files)
            {
                //Переривання виконання імпорту
                if (stopImmediately != null && stopImmediately(this))
                    break;

                RtfAppendixe fileData = new RtfAppendixe { FileName = Path.GetFileName(file) };
                // The counter advances before any check, so every file visited counts once
                // whatever its outcome.
                AddToProcessedFilesCnt(1);

                string mfo, acc;
                // On false the helper has already registered, logged and moved the file, so
                // nothing else is done here.
                if (GetEdrpouDeptFromFilename(file, out mfo, out acc, iAppendixBank))
                {
                    PartnerInfo partnInfo = new PartnerInfo();
                    partnInfo.AddValue(PartnerField.EDRPOU, mfo);
                    partnInfo.AddValue(PartnerField.Dept, acc);

                    var lstPartnInfo = new List<PartnerInfo>();
                    lstPartnInfo.Add(partnInfo);

                    //Validate partner edrpou and dept
                    string refBookUpdResult = string.Empty;
                    // The updater validates the parsed EDRPOU and branch; its protocol messages
                    // are joined into one error text.
                    RefBookUpdaterAutoProc refBookUpdater = new RefBookUpdaterAutoProc(_Ctx)
                    {
                        //включаємо візування документів
                        CanUsePostamt = NaklFunction.CanUsePostampt(_Ctx.IdUser),
                        PartnersInfo = lstPartnInfo
                    };

                    refBookUpdater.Update();
                    foreach (RTFDoc.SendMessageProtoItem item in refBookUpdater.Proto)
                        refBookUpdResult += item.Message;

                    // A failed counterparty is registered as Trash; the updater's text is logged
                    // if there is any, otherwise a generic not-found message with or without the
                    // branch.
                    if (lstPartnInfo[0].IsFailed)
                    {
                        long addCode = iAppendixBank.AddFile(_Ctx.FirmCode, fileData, FileStatuses.Trash);

                        if (String.IsNullOrEmpty(refBookUpdResult))
                        {
                            if (acc == null)
                                SaveErrorEvent(string.Format("Не знайдено контрагента з кодом ЕДРПОУ : {0}", mfo), null, addCode);
                            else
                                SaveErrorEvent(string.Format("Не знайдено контрагента з кодом ЕДРПОУ : {0} та кодом філії : {1}", mfo, acc), null, addCode);
                        }
                        else
                        {
                            SaveErrorEvent(refBookUpdResult, null, addCode);
                        }

                        CopyFile(file, true);
                        continue;
                    }

                    // Якщо лізенції валідні считати і записувати дані в .app
                    try
                    {
                        // Errors while refreshing licence statuses are ignored, and the list keeps
                        // its previous contents; a null result skips the licence check entirely.
                        lstPartnInfo = ObjHelper.GetPartner.UpdatePartnerLicStatuses(lstPartnInfo, _Ctx.IdUser, true);
                    }
                    catch { }
                    if (lstPartnInfo != null && lstPartnInfo.Count > 0)
                    {
                        // No end date means no licence; an end date before today means expired. A
                        // licence ending today still passes.
                        int flgLice = (lstPartnInfo[0].BankLicEndDate == null) ? 0 : 1;
                        DateTime licEndDate = (lstPartnInfo[0].BankLicEndDate != null) ? lstPartnInfo[0].BankLicEndDate.Value : DateTime.MinValue;

                        if (flgLice == 0 || licEndDate < DateTime.Today)
                        {
                            long addCode = iAppendixBank.AddFile(_Ctx.FirmCode, fileData, FileStatuses.BlockedLicense);

                            if (flgLice == 0)
                            {
                                if (acc == null)
                                    SaveErrorEvent(string.Format("У контрагента, з кодом ЕДРПОУ {0}, відсутня ліцензія на банківські виписки", mfo), null, addCode);
                                else
                                    SaveErrorEvent(string.Format("У контрагента, з кодом ЕДРПОУ {0} та кодом філії {1}, відсутня ліцензія на банківські виписки", mfo, acc), null, addCode);
                            }
                            else if (licEndDate < DateTime.Today)
                            {
                                if (acc == null)
                                    SaveErrorEvent(string.Format("У контрагента, з кодом ЕДРПОУ {0}, закінчилася ліцензія на банківські виписки", mfo), null, addCode);
                                else
                                    SaveErrorEvent(string.Format("У контрагента, з кодом ЕДРПОУ {0} та кодом філії {1}, закінчилася ліцензія на банківські виписки", mfo, acc), null, addCode);
                            }

                            CopyFile(file, true);
                            continue;
                        }
                    }

                    try
                    {
                        // The whole file is read into memory before anything is created for it.
                        FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read);
                        Byte[] data = new Byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                        stream.Close();
                        stream.Dispose();

                        fileData.Data = data;
                    }
                    catch (IOException ioError)
                    {
                        // A locked file is logged and skipped without moving it, so it stays in
                        // the source folder for a later run. Other IO errors are logged and the
                        // file is skipped the same way.
                        if (PDAppendixHelper.IsFileLocked(ioError))
                        {
                            //  лочится файл на запись после этого уже нельзя работать с этим файлом
                            SaveErrorEvent(string.Format("Файл вкладення '{0}' не вдалось прочитати, оскільки файл заблоковано іншим процесом ", Path.GetFileName(file)));
                            continue;
                        }
                        SaveErrorEvent(string.Format("Файл вкладення '{0}' не вдалось прочитати: {1}", Path.GetFileName(file), ioError.Message));
                        continue;
                    }

                    // Only files that were read reach this point, so Data is set here.
                    if (fileData.Data.Length == 0)
                    {
                        // Unlike the other rejections, an empty file is not registered with
                        // AddFile; it is only logged and moved to the error folder.
                        SaveErrorEvent(string.Format("Не вдалося імпортувати пустий файл: {0}", Path.GetFileName(file)));
                        CopyFile(file, true);
                        continue;
                    }

                    // The first stored partner matching EDRPOU and branch replaces the parsed one;
                    // if none is found, the parsed values are used for the card.
                    PartnerInfo[] partnInfos = DMFEnvironment.GetObject<IPartner>().GetPartnerInfo(_Ctx.FirmCode, partnInfo.EDRPOU, partnInfo.Dept);
                    if (partnInfos != null && partnInfos.Length > 0)
                        partnInfo = partnInfos[0];

                    // The card is built from the template identified in the settings, and the
                    // appendix is registered as Good and linked to it.
                    long cardCode = BankStHelper.CreateBankStatement(_Ctx, _Sett.TemplateCharcode, _Sett.TemplateGUID, _Sett.TemplateOwnerEDRPOU, partnInfo);
                    fileData.CardCode = cardCode;
                    long appCode = iAppendixBank.AddFile(_Ctx.FirmCode, fileData, FileStatuses.Good);

                    // The file is moved and success logged only if both codes are positive;
                    // otherwise it stays in the source folder and nothing is logged.
                    if (cardCode > 0 && appCode > 0)
                    {
                        CopyFile(file, false);
                        OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, string.Format("Успішно імпортовано файл : {0}", Path.GetFileName(file)), null, null, appCode));
                    }
                }
            }
        }


        /// <summary>
        /// For "12345678_0001_x" the first '_' is at 8, giving EDRPOU "12345678"; the second is at
        /// 13, so the 4-character branch is "0001". A first '_' at index 0 or past 10 yields no
        /// EDRPOU, and a branch longer than 4 characters or with no second '_' is treated as
        /// absent. Every rejection registers an Error appendix, logs and moves the file, so the
        /// caller only checks the result.
        /// </summary>
        private bool GetEdrpouDeptFromFilename(string file, out string edrpou, out string dept, IAppendixRD iAppendixBank)
        {
            edrpou = dept = null;
            long addCode;

            string fn = Path.GetFileName(file);
            RtfAppendixe appendix = new RtfAppendixe() { FileName = fn };

            int sp_edrpou = fn.IndexOf('_');
            if (sp_edrpou > 0 && sp_edrpou < 11)
                edrpou = fn.Substring(0, sp_edrpou).ToUpper();

            int sp_dept = fn.IndexOf('_', sp_edrpou + 1);
            if (sp_dept > 0 && sp_dept - sp_edrpou - 1 <= 4)
                dept = fn.Substring(sp_edrpou + 1, sp_dept - sp_edrpou - 1);

            if (String.IsNullOrEmpty(edrpou))
            {
                addCode = iAppendixBank.AddFile(_Ctx.FirmCode, appendix, FileStatuses.Error);
                SaveErrorEvent(string.Format("В назві файлу {0} не знайдено коду ЕДРПОУ контрагента", fn), null, addCode);
                CopyFile(file, true);
                return false;
            }

            int acc = 0;
            // A branch that is present must parse as an Int32, so "00A1" rejects the file.
            if (!string.IsNullOrEmpty(dept) && !Int32.TryParse(dept, out acc))
            {
                addCode = iAppendixBank.AddFile(_Ctx.FirmCode, appendix, FileStatuses.Error);
                SaveErrorEvent(string.Format("В назві файлу {0} неправильно вказано код філії контрагента", fn), null, addCode);
                CopyFile(file, true);
                return false;
            }

            // A file naming the current firm is rejected when neither the firm context nor the
            // file name carries a branch.
            if (edrpou.Equals(_Ctx.FirmEDRPOU) && string.IsNullOrEmpty(_Ctx.CurDeptPdr) && string.IsNullOrEmpty(dept))
            {
                addCode = iAppendixBank.AddFile(_Ctx.FirmCode, appendix, FileStatuses.Error);
                SaveErrorEvent(string.Format("Код ЕДРПОУ {0} контрагента співпадає із кодом поточної установи", edrpou), null, addCode);
                CopyFile(file, true);
                return false;
            }

            // With branches on both sides, the file is rejected only if they match; the firm's own
            // code with a different branch is accepted.
            if (edrpou.Equals(_Ctx.FirmEDRPOU) && !string.IsNullOrEmpty(_Ctx.CurDeptPdr) && !string.IsNullOrEmpty(dept) && dept.Equals(_Ctx.CurDeptPdr))
            {
                addCode = iAppendixBank.AddFile(_Ctx.FirmCode, appendix, FileStatuses.Error);
                SaveErrorEvent(string.Format("Код ЕДРПОУ {0} та код філії {1} контрагента співпадає із кодами поточної установи", edrpou, dept), null, addCode);
                CopyFile(file, true);
                return false;
            }
            return true;
        }


        public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
        {
            _MonitorType = monitorType;
            _Sett = (AutoImportFromDiskSettBS)sett;
            _Ctx = context;
        }

        public AutoProcItemSettBase Settings { get { return _Sett; } }

        /// <summary>
        /// Null means this processor has no signing requirements.
        /// </summary>
        public PreStartResult PreStartAndGatherSignNeeds()
        {
            return null;
        }

        public bool PreStart()
        {
            return true;
        }
        public List<IMailRcvModifiedItem> ModifiedDocs
        {
            get { return _ModifiedDocs; }
            set { _ModifiedDocs = value; }
        }
        public Type MonitorType { get { return _MonitorType; } }

        //треба обновляти монітор, бо можуть вводитись банківські виписки
        public bool NeedRefreshMonitor { get { return true; } }


        /// <summary>
        /// Unlike the fixed category in the sender, this value can be replaced through the setter.
        /// </summary>
        private LogEnum _LogEnumName = LogEnum.AutoProc_ImportFromDirBankStatements;
        public LogEnum LogEnumName
        {
            get
            {
                return _LogEnumName;
            }
            set
            {
                _LogEnumName = value;
            }
        }



        private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();

        /// <summary>
        /// Обработка события добавления строки в лог протокола
        /// </summary>
        public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            // Null arguments are ignored; otherwise subscribers are notified, and any non-empty
            // text is also written to the debug log.
            if (procItem == null || args == null)
                return;

            if (LoggerEvent != null)
                LoggerEvent(procItem, args);

            if (!string.IsNullOrEmpty(args.Text))
                Logger.LogDebug(
                  "ImportFromDirBankStatements.OnSaveLogEvent",
                  string.Format("Імпорт банківських виписок{0}{1}", "#", args.Text));
        }

        /// <summary>
        /// Обработка события изменения статуса монитора
        /// </summary>
        public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            // Forwards status changes to StatusEvent, ignoring null arguments.
            if (procItem == null || args == null)
                return;

            if (StatusEvent != null)
                StatusEvent(procItem, args);
        }

        /// <summary>
        /// Увеличить колличество обработанных файлов на cnt.
        /// </summary>
        public void AddToProcessedFilesCnt(int cnt)
        {
            // Raised with a null sender, reporting files processed against the number found.
            _ProcessedDocCount += cnt;
            if (ProgressEvent != null)
                ProgressEvent(null, new ProgressEventArgs() { Cur = _ProcessedDocCount, Max = _AllDocsCount });
        }
        
        /// <summary>
        /// A missing setting or folder is logged and yields null, which Run treats as nothing to
        /// import.
        /// </summary>
        private string[] FindBankStatements()
        {
            //Проверка существования папки для выгрузки
            string bsPath = _Sett.ImpDirNameStates;
            string[] files = null;
            if (!string.IsNullOrEmpty(bsPath) && Directory.Exists(bsPath))
            {
                files = BankStHelper.FindBankStatements(bsPath);
            }
            else
            {
                //В случае отсутствия каталога - вывести сообщение об ошибке
                OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(
                  _Ctx.FirmCode, _Ctx.IdUser, string.Format("Не знайдено каталог з документами для імпорту банківських виписок{0}", bsPath)));
            }

            return files;
        }

        /// <summary>
        /// Перекопирует файл в свой каталог и удаляет его из исходного местоположения. 
        /// </summary>
        private void CopyFile(string file, bool error)
        {
            //получаем путь к каталогу
            string fileOut = error ? _Sett.ImpDirErrorStates : _Sett.ImpDirOkStates;

            // With no target folder configured the file stays in the source folder.
            if (string.IsNullOrEmpty(fileOut))
                return;

            try
            {
                //Создаем каталог, если его нет
                if (!Directory.Exists(fileOut))
                    Directory.CreateDirectory(fileOut);

                // Any file of the same name already in the target is deleted first, so the move
                // does not collide with it.
                string newFile = Path.Combine(fileOut, Path.GetFileName(file));

                //Удаляем старый файл, если такой есть
                if (File.Exists(newFile))
                    File.Delete(newFile);

                // The move happens only if the source still exists and the old target was removed.
                if (File.Exists(file) && !File.Exists(newFile))
                    File.Move(file, newFile);
            }
            catch (Exception e)
            {
                // Copy failures are logged and never rethrown, so Run carries on with the next
                // file.
                if (e is IOException && PDAppendixHelper.IsFileLocked(e))
                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
                        string.Format("Файл вкладення '{0}' не вдалось копіювати, оскільки файл заблоковано іншим процесом ", file)));
                else
                    OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(
                       _Ctx.FirmCode, _Ctx.IdUser, e.GetBaseException().Message));
            }
        }

        #endregion
    }

}
