/*
 * Exports documents to PDF files with barcodes as an automatic-processing step. InitAfterCreate
 * must run first, because Run and SaveEvent read the settings (cast to
 * AutoExportPdfWithBarcodeStt) and the context that it stores. Run checks the date range, the
 * "is-activate" flag, the export directory and the document type codes in ExportConfig, then asks
 * the repository for the matching card codes. For each card it opens the document, exports its PDF
 * bytes, writes them under a name from GetFileName and records the export date. Messages go out
 * through SaveEvent, which raises LoggerEvent via OnSaveLogEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using ZvitInterface;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;

namespace ZvitShared.Mechanics.AutomaticProcessing.Processors
{
    class AutoExportPdfWithBarcode  : IAutoProcItem
    {
        private readonly LogEnum _LogeEnumName = LogEnum.XFixErrImports;
        private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();

        private Type _MonitorType;
        private Ctx _Ctx;
        private AutoExportPdfWithBarcodeStt _Sett;

        public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
        public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
        public event EventHandler<ProgressEventArgs> ProgressEvent;

        public LogEnum LogEnumName
        {
            get
            {
                return _LogeEnumName;
            }
            set
            {
                value = LogEnumName;
            }
        }

        public List<IMailRcvModifiedItem> ModifiedDocs
        {
            get { return _ModifiedDocs; }
            set { _ModifiedDocs = value; }
        }

        public AutoProcItemSettBase Settings
        {
            get { return _Sett; }
        }

        public Type MonitorType
        {
            get { return _MonitorType; }
        }

        public bool NeedRefreshMonitor
        {
            get { return true; }
        }

        /// <summary>
        /// Must be called before Run, which dereferences _Sett and _Ctx. The cast throws
        /// InvalidCastException when sett is some other settings type.
        /// </summary>
        public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
        {
            _MonitorType = monitorType;
            _Sett = (AutoExportPdfWithBarcodeStt)sett;
            _Ctx = context;
        }

        public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            // A null sender or null args is dropped, so subscribers never receive either.
            if (procItem == null || args == null)
                return;

            LoggerEvent?.Invoke(procItem, args);
        }

        public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            if (procItem == null || args == null)
                return;

            StatusEvent?.Invoke(procItem, args);
        }

        public bool PreStart()
        {
            return true;
        }

        public PreStartResult PreStartAndGatherSignNeeds()
        {
            return null;
        }

        public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
        {
            SaveEvent("Розпочато процедуру обробки файлів");

            // The sender is null and the args are default-constructed, so subscribers only learn
            // that work has started.
            ProgressEvent?.Invoke(null, new ProgressEventArgs());

            // A missing start or end date ends the run with no log message beyond the start
            // message.
            if (!_Sett.DateStart.HasValue || !_Sett.DateEnd.HasValue)
                return;

            //Перевірка на активность функції друку податткових накладних з додаванням штрих-кодів
            if (!IsActiveExportWithBarcode(_Sett.ExportConfig))
            {
                // Reached when ExportConfig has no "is-activate" key or its value parses as false;
                // a value other than true or false makes Boolean.Parse throw out of Run instead.
                SaveEvent("Необхідно спочатку налаштувати параметри в Первинні документи - Додавання штрих-кодів при друці документів в PDF");
                return;
            }

            //Перевірка шляху на збереження файлів
            if (string.IsNullOrEmpty(_Sett.ExportDir)) {
                // Null and empty paths are both rejected here, before any file-system call.
                SaveEvent("Не вказано шлях збереження документів в PDF"); 
                return;
            }

            try
            {
                // Directory.Exists returns false rather than throwing for most bad or inaccessible
                // paths, so the catch only handles whatever still escapes it; both branches log
                // and stop.
                if (!Directory.Exists(_Sett.ExportDir))
                    {
                        SaveEvent("Неправильно вказаний шлях для збереження файлів");
                        return;
                    }
            }
            catch
                {
                    SaveEvent("Немає доступу або неправильно вказаний шлях для збереження файлів");
                    return;
                }          


            //Перевірка налаштувань чиї тіпи документів  повинні бути зконвертовани
            var ConfigLst = GetCharcodesFromConfig(_Sett.ExportConfig);
            // An empty list ends the run silently, so no count message is logged.
            if (ConfigLst.Count() == 0)
                return;

            var reps = ObjHelper.GetReps;
            // Adding a day and then subtracting a second makes the end bound cover the whole last
            // day: a DateEnd at midnight becomes 23:59:59 of that same day.
            List<long> cardcodes = reps.GetCardCodesForAutoProcExportWithBarcode(_Ctx.FirmCode, _Sett.DateStart.Value, _Sett.DateEnd.Value.AddDays(1).AddSeconds(-1), ConfigLst);

            foreach (var cardCode in cardcodes)
            {
                try
                {
                     // Each document is handled in its own try, so a failure is logged with its
                     // card code and the loop moves on to the next one.
                     var doc = ObjHelper.GetReps.OpenDocument(cardCode, false);
                     // ExportToPdf also returns the counterpart code through edrpouKontr, and
                     // GetFileName appends that code to the file name.
                     var content = PDFExport.ExportToPdf(_Ctx, doc, _Sett.ExportConfig, out string edrpouKontr, false);
                     File.WriteAllBytes(GetFileName(cardCode, edrpouKontr), content);

                     // The export date is saved only after the file is written; a failure while
                     // opening, exporting or writing skips it.
                     ObjHelper.GetReps.SaveExportDate(cardCode);
                }
                catch (Exception ex)
                {
                     SaveEvent($"Помилка обробки документа {cardCode}: {ex.Message}");
                }
                finally
                {
                     // CloseDocument runs for every card code, including those whose OpenDocument
                     // call threw.
                     ObjHelper.GetReps.CloseDocument(cardCode);
                }
            }
            // This counts the selected card codes, including the ones whose export failed.
            SaveEvent($"Оброблено файлів: {cardcodes.Count}");
        }
 
        private void SaveEvent(string message)
        {

            // The message fills both text slots and the remaining slots are null; the firm and
            // user come from the context set in InitAfterCreate.
            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(
                _Ctx.FirmCode,
                _Ctx.IdUser,
                null,
                message,
                message,
                null,
                null));
        }

        /// <summary>
        /// Builds a path in ExportDir where no file exists yet. Characters listed by
        /// Path.GetInvalidFileNameChars are removed from the document name, and then "-" plus the
        /// counterpart code is appended when one is present. Example: name "Act/7" with code "123"
        /// gives "Act7-123.pdf"; if that file exists, "Act7-123 (2).pdf" is tried, then "Act7-123
        /// (3).pdf".
        /// </summary>
        private string GetFileName(long cardCode, string edrpouKontr)
        {
            int addNumber = 1;
            bool existsFile = true;
            string startingValue = string.Empty;

            string docName = ObjHelper.GetRTFs.GetDocName(cardCode);
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
                for (int i = 0; i < docName.Length; i++)
                    if (docName[i] == invalidChar)
                    {
                        docName = docName.Remove(i, 1);
                        // Remove shifts the next character into index i, so stepping back makes
                        // the loop check that position again.
                        i--;
                    }

            if (!string.IsNullOrEmpty(edrpouKontr))
                docName += $"-{edrpouKontr}";

            while (existsFile)
            {
                startingValue = docName;

                // The first pass has addNumber 1 and adds no suffix; addNumber grows at the end of
                // every pass, so the second pass tries " (2)".
                if (addNumber > 1)
                    startingValue += $" ({addNumber})";

                startingValue += ".pdf";
                startingValue = Path.Combine( _Sett.ExportDir, startingValue);

                // The loop stops at the first path for which File.Exists is false; that path is
                // returned, and no file is created here.
                existsFile = File.Exists(startingValue);

                addNumber++;
            }

            return startingValue;
        }

        /// <summary>
        /// Метод получения символьных идентификаторов вида документа
        /// </summary>
        private List<string> GetCharcodesFromConfig(Dictionary<string, string> config)
        {
            List<string> result = new List<string>();
            foreach (var item in config)
            {
                // The key test is a case-sensitive substring match, so any key containing "name"
                // counts. Its value must split on "@@" into exactly three parts, and the first
                // part is kept. Example: "A@@B@@C" adds "A", while "A@@B" and "A@@B@@C@@D" add
                // nothing.
                if (item.Key.Contains("name"))
                {
                    string[] splitParameters = Regex.Split(item.Value, "@@");
                    if (splitParameters.Length == 3)
                    {
                        result.Add(splitParameters[0]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Метод проверки на включение функции "Друк з штрих-кодом"
        /// </summary>
        private bool IsActiveExportWithBarcode(Dictionary<string, string> config)
        {
            bool result = false;

            foreach (var item in config)
            {
                // Dictionary keys are unique, so at most one entry matches; a missing key leaves
                // the result false. Boolean.Parse accepts "true" or "false" in any case and throws
                // FormatException for anything else.
                if (item.Key == "is-activate")
                {
                    result = Boolean.Parse(item.Value); break;
                }
            }

            return result;
        }
    }
}
