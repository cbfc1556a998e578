/*
 * Manages document attachments: it validates files from disk and adds them to the attachment
 * store, and it saves, opens, exports and deletes stored ones. All storage goes through the
 * IAppendixRD object obtained from DMFEnvironment, and the class keeps no state apart from the
 * static WaitFormCallback event. Adding runs from AddAppendix, through filesToAdd (extension and
 * duplicate-name filter), then AddAppendixFiles (name length, size, content signature, total size
 * and 32-bit count checks), and finally reaches IAppendixRD.AddFile. ExportAppendixes calls
 * SaveAppendix once per non-PDF attachment. Problems are reported to the user in message boxes,
 * and IsFileLocked separates sharing and lock failures from other IO errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DMF.Config;
using System.Diagnostics;
using ZvitInterface;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZvitInterface.Doc;

namespace ZvitShared.Helpers
{
    using System.Linq;

    public class PDAppendixHelper
    {
        // 32 is ERROR_SHARING_VIOLATION and 33 is ERROR_LOCK_VIOLATION
        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;

        #region Методи збереження, відкриття та видалення вкладення

        /// <summary>
        /// Writes the attachment bytes into SavePath under a name that does not collide with an
        /// existing file, plus a signature file when one is present. Returns false on null input,
        /// on missing bytes or after showing an error message.
        /// </summary>
        public static bool SaveAppendix(string SavePath, RtfAppendixe data)
        {
            if (data == null)
            {
                return false;
            }

            var objAppRD = DMFEnvironment.GetObject<IAppendixRD>();
            // Uses the bytes already held by the object and falls back to loading the stored
            // attachment by its code. If both are null, nothing is written.
            var buf = data.Data ?? objAppRD.GetAppendixForCode(data.Code)?.Data;
            if (buf == null)
            {
                return false;
            }

            var fname = string.Empty;

            try
            {
                var fname1 = Path.GetFileNameWithoutExtension(data.FileName);
                var fname2 = fname1 + Path.GetExtension(data.FileName);
                int i = 1;

                // Appends a counter until the name is free. For example, if "report.pdf" and
                // "report(1).pdf" both exist, the loop stops at "report(2).pdf".
                while (File.Exists(Path.Combine(SavePath, fname2)))
                {
                    fname2 = string.Format("{0}({1}){2}", fname1, i, Path.GetExtension(data.FileName));
                    i++;
                }

                fname = Path.Combine(SavePath, fname2);

                var fStream = File.Create(fname, buf.Length);
                fStream.Write(buf, 0, buf.Length);
                fStream.Flush();
                fStream.Dispose();
                if (data.Sign != null)
                {
                    // The signature file name is built from the original data.FileName, not from
                    // the de-duplicated name, and WriteAllBytes replaces any file that already has
                    // that name.
                    File.WriteAllBytes(Path.Combine(SavePath, string.Format(data.CadesUsed ? "{0}.CADES" : "{0}.(1).p7s", Path.GetFileName(data.FileName))), data.Sign.DataWithSign);
                }
            }
            catch (IOException ioex)
            {
                var sb = new StringBuilder();
                if (IsFileLocked(ioex))
                {
                    // If the exception came before the path was assigned, fname is still empty,
                    // and the message shows an empty name.
                    sb.AppendLine($"Файл вкладення '{fname}' заблоковано іншим процесом ");
                }
                else
                {
                    sb.AppendLine($"Під час зберження вкладення '{fname}' виникла помилка: " + ioex.Message);
                }

                GUIDispatchers.MsgBox.Show(
                    sb.ToString(),
                    MessageBoxIcon.Error);
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // This branch names data.FileName rather than the full target path.
                GUIDispatchers.MsgBox.Show(string.Format(DocEdit.SaveFileErrorMsg, data.FileName, ZvitInterface.DocRst.FileAccessDenied), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Відкриття вкладення в документі.
        /// </summary>
        /// <param name="data">Вкладення</param>
        /// <param name="isArchivedDoc">Для заархівованих документів</param>
        /// <param name="archivedAppendixes"></param>
        public static bool OpenAppendix(RtfAppendixe data, bool isArchivedDoc, IEnumerable<RtfAppendixe> archivedAppendixes)
        {
            if (data == null)
            {
                return false;
            }

            // Archived documents take their bytes only from the supplied archive collection,
            // matched by Code. Other documents use the in-memory data or the store, as
            // SaveAppendix does.
            var buf = isArchivedDoc ? archivedAppendixes.FirstOrDefault(a => a.Code == data.Code)?.Data : (data.Data ?? DMFEnvironment.GetObject<IAppendixRD>().GetAppendixForCode(data.Code)?.Data); 
            if (buf == null)
            {
                return false;
            }

            try
            {
                // The temporary file is named after the attachment, so two attachments with the
                // same file name share one temp path.
                var tempExportFolder = Path.Combine(Path.GetTempPath(), Path.GetFileName(data.FileName));

                //Destroy existing copy (if any)
                if (File.Exists(tempExportFolder))
                {
                    // Deleting first matters because FileMode.OpenOrCreate does not truncate.
                    // Without it, the tail of a longer earlier copy would stay after the new
                    // bytes.
                    File.Delete(tempExportFolder);
                }

                var fStream = new FileStream(tempExportFolder, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                fStream.Write(buf, 0, buf.Length);
                fStream.Flush();
                fStream.Close();
                // Process.Start on a file path opens it with its associated application. Disposing
                // the returned Process only releases the handle and does not close that
                // application.
                using (Process.Start(tempExportFolder))
                {
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Видалення вкладення.
        /// </summary>
        /// <param name="data">Вкладення</param>
        public static bool DeleteAppendix(RtfAppendixe data)
        {
            // Deletes by code only; no other field of data is used.
            return DeleteAppendix(data.Code);
        }
        /// <summary>
        /// Видалення вкладення.
        /// </summary>
        /// <param name="appendixcode">Код вкладення</param>
        public static bool DeleteAppendix(long appendixcode)
        {
            return DMFEnvironment.GetObject<IAppendixRD>().DeleteAppendix(appendixcode);
        }

        /// <summary>
        /// Експорт вкладень документа.
        /// </summary>
        /// <param name="SavePath"></param>
        /// <param name="cardcode"></param>
        /// <param name="resmess"></param>
        public static void ExportAppendixes(string SavePath, long cardcode, out string resmess)
        {
            resmess = string.Empty;
            // resmess stays empty when the document has no attachments. Otherwise it lists one
            // line for each file that SaveAppendix reported as saved.
            var appendices = DMFEnvironment.GetObject<IAppendixRD>().GetAppendixesForDoc(cardcode);
            if (!appendices.Any()) return;
            var sb = new StringBuilder();
            // Attachments flagged IsPDF are skipped, and failed saves add no line.
            foreach (var item in appendices)
                if (!item.IsPDF)
                    if (SaveAppendix(SavePath, item))
                        sb.AppendLine(String.Format("Файл вкладення: {0}", item.FileName));
            resmess = sb.ToString();
        }

        /// <summary>
        /// Визначить тип файла за його змістом.
        /// Визначення базується не на розширенні, а на сигнатурах, записаних у самому файлі.
        /// </summary>
        /// <param name="fileBytes">Зміст файлу до визначення</param>
        /// <returns>Відгадане розширення файла (без крапки)</returns>
        private static string GetFileType(byte[] fileBytes)
        {
            // Only the first four bytes are compared, in a fixed order, and the first match wins.
            // Content shorter than four bytes always yields "unknown", even if it is text.
            if (fileBytes.Length >= 4)
            {
                //_FF D8 FF (E0 - E8)
                if (fileBytes[0] == 0xFF
                    && fileBytes[1] == 0xD8
                    && fileBytes[2] == 0xFF)
                {
                    //Залишаємо тільки для перевірки відповідності розширення (*.jpeg або *.jpg)
                    return "jpeg";
                }

                //89 50 4E 47 0D 0A 1A 0A (В HEX-коді)
                if (fileBytes[0] == 0x89
                    && fileBytes[1] == 0x50
                    && fileBytes[2] == 0x4E
                    && fileBytes[3] == 0x47)
                {
                    return "png";
                }

                //25 50 44 46 2D 31 2E (В HEX-коді)
                if (fileBytes[0] == '%'
                    && fileBytes[1] == 'P'
                    && fileBytes[2] == 'D'
                    && fileBytes[3] == 'F')
                {
                    return "pdf";
                }

                //D0 CF 11 E0 A1 B1 1A E1 (В HEX-коді)
                if (fileBytes[0] == 0xD0
                    && fileBytes[1] == 0xCF
                    && fileBytes[2] == 0x11
                    && fileBytes[3] == 0xE0)
                {
                    //Формат autocad, doc або xls
                    return "doc";
                }

                //50 4B 03 04 (В HEX-коді)
                if (fileBytes[0] == 0x50
                    && fileBytes[1] == 0x4B
                    && fileBytes[2] == 0x03
                    && fileBytes[3] == 0x04)
                {
                    //Залишаємо тільки для перевірки відповідності розширення (*.docx або *.xlsx)
                    return "zip";
                }

                //7B 5C 72 74 (В HEX-коді) - "{\rtf"
                if (fileBytes[0] == 0x7B
                    && fileBytes[1] == 0x5C
                    && fileBytes[2] == 0x72
                    && fileBytes[3] == 0x74)
                {
                    return "rtf";
                }

                //Сигнатура UTF-8 для XML файлу: 3C 3F 78 6D 6C (В HEX-коді), або "<?xml"
                if (fileBytes[0] == 0x3C
                    && fileBytes[1] == 0x3F
                    && fileBytes[2] == 0x78
                    && fileBytes[3] == 0x6D)
                {
                    return "xml";
                }

                //Перевіряємо, чи є зміст текстовим
                if (fileBytes.Length > 0)
                {
                    try
                    {
                        // Encoding.UTF8 replaces invalid byte sequences with the replacement
                        // character instead of throwing. Because that character is not a control
                        // character, only decoded control characters other than whitespace make
                        // the content count as non-text.
                        var content = Encoding.UTF8.GetString(fileBytes);
                        if (content.All(c => char.IsWhiteSpace(c) || !char.IsControl(c)))
                        {
                            return "txt";
                        }
                    }
                    catch { }
                }
            }

            return "unknown";
        }

        /// <summary>
        /// Reads the whole file and compares the detected content type with the lower-cased
        /// extension without its dot. Some pairs are accepted explicitly: "jpg"/"jpeg" with JPEG
        /// content, "docx"/"xlsx" with zip content, "doc"/"xls" with that signature, and a ".txt"
        /// extension with XML content.
        /// </summary>
        public static bool IsExtensionMatching(string filename)
        {
            var fileInfo = new FileInfo(filename);
            var fileTypeByExtension = fileInfo.Extension.TrimStart('.').ToLower();

            var fileType = GetFileType(File.ReadAllBytes(filename));

            if (fileType == "jpeg" && (fileTypeByExtension == "jpg" || fileTypeByExtension == "jpeg"))
            {
                return true;
            }

            if (fileType == "zip" && (fileTypeByExtension == "docx" || fileTypeByExtension == "xlsx"))
            {
                return true;
            }

            if (fileType == "doc" && (fileTypeByExtension == "doc" || fileTypeByExtension == "xls"))
            {
                return true;
            }

            if (fileType == "xml" && fileTypeByExtension == "txt")
            {
                return true;
            }

            // Every other case needs an exact match. For example, "a.png" with PNG content gives
            // "png" == "png" and returns true. A file with no extension and undetectable content
            // also matches, because both sides are compared as strings ("" vs "unknown" fails, but
            // the extension "unknown" would pass).
            return fileTypeByExtension == fileType;
        }

        /// <summary>
        /// Этот метод определяет в точки ли некоторый файл правльного типа
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static bool isCorrectFileExtension(string extension)
        {
            // The argument must include the leading dot, as FileInfo.Extension does, because every
            // entry in correctExtensions starts with one.
            string fileType = extension.ToLower();
            foreach(string type in correctExtensions)
            {
                if (fileType == type)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Добавление вкладения в документ.
        /// </summary>
        /// <param name="cardcode"></param>
        /// <param name="resmess"></param>
        /// <param name="useCades">Використовувати CAdES-ЕЦП для накладання ЕЦП</param>
        /// <returns></returns>
        public static bool AddAppendix(long cardcode, long idOrg, out string resmess, bool useCades = true, long custom_max_size = -1)
        {
            resmess = string.Empty;
            // Multiselect lets several files come back at once. The chosen names go through
            // filesToAdd before AddAppendixFiles, so that method only sees names that passed the
            // extension and duplicate filters.
            var ofd = new OpenFileDialog();
            ofd.Multiselect = true;
            ofd.Filter = "Файли вкладень (*.txt;*.doc;*.docx;*.rtf;*.xls;*.xlsx;*.pdf;*.jpeg;*.jpg;*.png;*.zip)|*.txt;*.doc;*.docx;*.rtf;*.xls;*.xlsx;*.pdf;*.jpeg;*.jpg;*.png;*.zip";
            var state = false;
            try
            {
                // state stays false when the dialog is cancelled. The finally block disposes the
                // dialog even if adding throws.
                if (ofd.ShowDialog() == DialogResult.OK)
                    state = AddAppendixFiles(filesToAdd(ofd.FileNames, cardcode), cardcode, idOrg, out resmess, useCades, custom_max_size);
            }
            finally
            {
                ofd.Dispose();
            }
            return state;
        }

        /// <summary>
        /// Prepares list of files to add
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        private static string[] filesToAdd(string[] files, long cardcode)
        {
            List<string> finalFiles = new List<string>();
            List<string> wrongFiles = new List<string>();
            List<string> duplicatedAppendixes = new List<string>();
            List<string> existingFileList = new List<string>();

            // Collects the file names already attached to the document, so that a selected file
            // with the same name can be rejected.
            var appendixes = DMFEnvironment.GetObject<IAppendixRD>().GetAppendixesForDoc(cardcode).ToList();
            foreach (var appendix in appendixes)
            {
                existingFileList.Add(appendix.FileName);
            }

            foreach (string file in files)
            {
        
                // For a directory, every file in it and its subfolders is taken. Only the
                // extension is checked here, with no duplicate-name check against existing
                // attachments.
                if (Directory.Exists(file)) // если папка, то проходим по всем файлам папки
                {
                    List<string> filesInDirectory = new List<string>();
                    filesInDirectory.AddRange(Directory.GetFiles(file, "*.*", SearchOption.AllDirectories));

                    foreach (string path in filesInDirectory)
                    {
                        if (IsExtensionIncludedInListOfTypes(path))
                        {
                            finalFiles.Add(path);
                        }
                        else
                        {
                            wrongFiles.Add(Path.GetFileName(path));
                        }
                    }
                }
                else
                {
                    if (IsExtensionIncludedInListOfTypes(file)) // если файл (из разрешенных форматов), то проверяем нет ли его уже в списке загруженных 
                    {
                        // The check compares only the file name, not the path, using exact and
                        // case-sensitive List.IndexOf equality. "Report.pdf" therefore does not
                        // count as a duplicate of "report.pdf".
                        if (!IsFileIncludedInAppendixFiles(file, existingFileList))
                        {
                            finalFiles.Add(file);
                        }
                        else
                        {
                            duplicatedAppendixes.Add(file);
                        }
                    }
                    else
                    {
                        wrongFiles.Add(Path.GetFileName(file));
                    }
                }
            }

            // The result holds only accepted paths. Rejected ones are reported in up to two
            // message boxes, one for wrong extensions and one for duplicates, before returning.
            files = finalFiles.ToArray();
            if (wrongFiles.Count > 0)
            {
                GUIDispatchers.MsgBox.Show(
                    "Наступні файли не буде додано:" + Environment.NewLine
                    + string.Join(Environment.NewLine, wrongFiles)
                    + Environment.NewLine + Environment.NewLine + "До документа можливо додати тільки файли з розширенням:\r\nTXT, RTF, DOC, DOCX, XLS, XLSX, PDF, JPEG, JPG, PNG, ZIP",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            if (duplicatedAppendixes.Count > 0)
            {
                string message = string.Empty;
                // The message picks the plural or singular wording from the number of duplicates.
                if (duplicatedAppendixes.Count > 1)
                    message = "Вкладення з такими іменами вже завантажено";
                else
                    message = "Вкладення з таким іменем вже завантажено";

                GUIDispatchers.MsgBox.Show(
                    "Наступні файли не буде додано:" + Environment.NewLine
                    + string.Join(Environment.NewLine, duplicatedAppendixes)
                    + Environment.NewLine + Environment.NewLine + message,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return files;
        }


        /// <summary>
        /// Проверяем расширение одного файла.
        /// Если не соответствует нужному, то вернем false.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static bool IsExtensionIncludedInListOfTypes(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            // This list allows ".xml" in addition to the types in the dialog filter. A path
            // without an extension gives an empty string and falls to false.
            switch (extension.ToLower())
            {
                case ".doc":
                case ".txt":
                case ".xml":
                case ".rtf":
                case ".xls":
                case ".pdf":
                case ".jpg":
                case ".png":
                case ".zip":
                case ".docx":
                case ".xlsx":
                case ".jpeg":
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsFileIncludedInAppendixFiles(string filePath, List<string> existingFiles)
        {
            FileInfo file = new FileInfo(filePath);
            if (existingFiles.IndexOf(file.Name) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// DoWaitFormCallback passes only two arguments, so handlers receive null for
        /// CancelButtonClick.
        /// </summary>
        public delegate void WaitFormCallbackEventHandler(Action runDelegate, string msg, EventHandler CancelButtonClick = null);

        /// <summary>
        /// This static event is shared by every caller in the process. When a handler is attached,
        /// it receives the work to run along with a message to display.
        /// </summary>
        public static event WaitFormCallbackEventHandler WaitFormCallback;
        public static void DoWaitFormCallback(Action runDelegate, string msg)
        {
            // With no subscriber, the work runs synchronously on the calling thread, and its
            // exceptions reach the caller directly.
            if (WaitFormCallback != null)
            {
                WaitFormCallback(runDelegate, msg);
            }
            else
            {
                runDelegate();
            }
        }

        /// <summary>
        ///     This code is similar to ERROR_SHARING_VIOLATION
        /// </summary>
        public static bool IsFileLocked(Exception exception)
        {
            // The mask keeps the low 16 bits of the HRESULT, which hold the Win32 error code. For
            // example, 0x80070020 & 0xFFFF = 0x20 = 32, which counts as a sharing violation.
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == ERROR_SHARING_VIOLATION || errorCode == ERROR_LOCK_VIOLATION;
        }

        /// <summary>
        /// Этот метод добавляет файлы как вложения.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="cardCode"></param>
        /// <param name="resMess"></param>
        /// <param name="useCades">Автоматически провести наложение CAdES вложениям</param>
        /// <returns></returns>
        public static bool AddAppendixFiles(ICollection<string> files, long cardCode, long idOrg, out string resMess, bool useCades = true, long customMaxSize = -1)
        {
            resMess = string.Empty;
            var state = false;
            string currentFile = string.Empty;
            try
            {
                var objAppRD = DMFEnvironment.GetObject<IAppendixRD>();

                var currentAppendices = 0;
                // IntPtr.Size is 4 only in a 32-bit process, where a document may hold at most 50
                // attachments. This first check rejects the call outright when the document
                // already has 50.
                if (IntPtr.Size == 4)
                {
                    currentAppendices = objAppRD.GetAppendixesForDoc(cardCode).Count();
                    if (currentAppendices >= 50)
                    {
                        GUIDispatchers.MsgBox.Show("Для 32-розрядної версії програми максимальна кількість вкладень - 50 для одного документа", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }

                // Certificate cancellation forms get a fixed 10,000,000-byte limit that
                // customMaxSize cannot override. Other documents use 30,000,000 bytes unless
                // customMaxSize is positive.
                var isCardCancelForm = CertReqFunction.IsCertCancelForm(DMFEnvironment.GetObject<IReps>().GetFormCodeByCardCode(cardCode));
                long maxSize = 30000000;

                if (isCardCancelForm)
                {
                    maxSize = 10000000;
                }
                else if (customMaxSize > 0)
                {
                    maxSize = customMaxSize;
                }

                var filesArray = files.ToArray();
                var allowedFiles = new List<string>();

                if (filesArray.Length == 0)
                {
                    return state;
                }

                long summarySize = 0;
                var emptyFiles = new List<string>();
                // The 100-character limit applies to the file name alone, not the full path.
                // Longer names are removed before any size or content check.
                const int MaxFileNameWindowsLength = 100;
                List<String> longNameFiles = new List<string>();
                foreach (var file in filesArray)
                {
                    var fileName = Path.GetFileName(file);
                    if (fileName.Length > MaxFileNameWindowsLength)
                    {
                        longNameFiles.Add(file);
                    }
                    else
                    {
                        allowedFiles.Add(file);
                    }
                }
                if (longNameFiles.Count > 0)
                {
                    GUIDispatchers.MsgBox.Show(
                        "Наступні файли не буде додано:" + Environment.NewLine + string.Join(Environment.NewLine, longNameFiles) + Environment.NewLine +
                        String.Format("Максимальна довжина імені файла вкладення - {0} символів", MaxFileNameWindowsLength),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Список файлів які проходять по розміру і мають вірний зміст
                filesArray = allowedFiles.ToArray();
                // allowedFiles is reused to collect the files that pass the size and content
                // checks in the loop below.
                allowedFiles.Clear();

                var filesBiggerThanMax = new List<string>();
                var wrongContent = new List<string>();

                foreach (var file in filesArray)
                {
                    // currentFile is recorded before the file is read, so that the outer
                    // IOException handler can name the file that failed. That includes failures
                    // from the full read in IsExtensionMatching.
                    currentFile = file;
                    var fileInfo = new FileInfo(file);
                    // The checks run in order: over the per-file limit, then empty, then content
                    // against extension. Each file therefore lands in at most one rejection list.
                    if (fileInfo.Length > maxSize)
                    {
                        filesBiggerThanMax.Add(file);
                    }
                    else if (fileInfo.Length <= 0)
                    {
                        emptyFiles.Add(file);
                    }
                    else if (IsExtensionMatching(fileInfo.FullName))
                    {
                        // A file whose content matches its extension but whose extension is not in
                        // correctExtensions is dropped silently here and lands in no list.
                        if (isCorrectFileExtension(fileInfo.Extension) == true)
                        {
                            summarySize += fileInfo.Length;
                            allowedFiles.Add(file);
                        }
                    }
                    else
                    {
                        wrongContent.Add(file);
                        Logger.LogTrace("PDAppendixHelper.AddAppendixFiles", "Зміст файлу " + file + " не відповідає розширенню");
                    }
                }

                if (emptyFiles.Count > 0)
                {
                    GUIDispatchers.MsgBox.Show("Наступні файли не буде додано:" + Environment.NewLine + string.Join(Environment.NewLine, emptyFiles) + Environment.NewLine + "Вкладення не містить даних", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                if (filesBiggerThanMax.Count > 0)
                {
                    GUIDispatchers.MsgBox.Show(
                        "Наступні файли не буде додано:" + Environment.NewLine + string.Join(Environment.NewLine, filesBiggerThanMax) + Environment.NewLine +
                            "Максимальний розмір файла вкладення - " + (Convert.ToDecimal(maxSize) / 1000000).ToString("#0") + " МБ",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                if (wrongContent.Count > 0)
                {
                    GUIDispatchers.MsgBox.Show("Наступні файли не буде додано:" + Environment.NewLine + string.Join(Environment.NewLine, wrongContent) + Environment.NewLine +
                            "Зміст файлу не відповідає розширенню",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Counts still differ only when some file was dropped by the correctExtensions
                // check above. That triggers this general message about allowed extensions.
                if (filesArray.Length != filesBiggerThanMax.Count + allowedFiles.Count + emptyFiles.Count + wrongContent.Count)
                {
                    GUIDispatchers.MsgBox.Show("До документа можливо додати тільки файли\rз розширенням TXT, RTF, DOC, DOCX, XLS, XLSX, PDF, JPEG, JPG, PNG, ZIP");
                }

                if (allowedFiles.Count == 0)
                {
                    return false;
                }

                var objAppRD2 = DMFEnvironment.GetObject<IAppendixRD>();
                // maxSize also caps the total: new files plus those already attached. For example,
                // 25,000,000 bytes attached plus 6,000,000 new gives 31,000,000 > 30,000,000, so
                // no file from the batch is added.
                if (summarySize + objAppRD2.GetAttachmentsSize(cardCode) > maxSize)
                {
                    GUIDispatchers.MsgBox.Show("Перевищено максимальний розмір вкладень", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                if (IntPtr.Size == 4)
                {
                    const int QtyLimit = 50;
                    // The second 32-bit check counts the whole batch. For example, 48 existing
                    // plus 3 allowed gives 51 > 50, so none of the three is added.
                    if (currentAppendices + allowedFiles.Count > QtyLimit)
                    {
                        GUIDispatchers.MsgBox.Show("Для 32-розрядної версії програми максимальна кількість вкладень - 50 для одного документа", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                var messages = new StringBuilder();
                foreach (var file in allowedFiles)
                {
                    var fileName = Path.GetFileName(file);
                    var appFile = new RtfAppendixe
                    {
                        FileName = fileName,
                        CardCode = cardCode,
                        CadesUsed = useCades,
                    };

                    try
                    {
                        // The read runs through DoWaitFormCallback so a subscriber can show a wait
                        // message meanwhile. An IOException is rethrown to reach the handler
                        // below, while other errors are only logged and leave appFile.Data unset
                        // before AddFile.
                        DoWaitFormCallback(() =>
                        {
                            try
                            {
                                var fStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                                var buf = new byte[fStream.Length];
                                fStream.Read(buf, 0, buf.Length);
                                fStream.Close();
                                fStream.Dispose();
                                appFile.Data = buf;
                            }
                            catch (IOException ex)
                            {
                                throw ex;
                            }
                            catch (Exception Ex)
                            {
                                Logger.LogException("FormDocParams.SaveValues", Ex);
                            }
                        }, "Зачекайте, здійснюється відкриття файлу...");

                        // A positive return from AddFile counts as success. state becomes true
                        // once any file in the batch is added, even if others fail.
                        if (objAppRD.AddFile(idOrg, appFile, FileStatuses.Active) > 0)
                        {
                            messages.AppendLine(string.Format("Вкладення '{0}' додано успішно", appFile.FileName));
                            state = true;
                        }
                    }
                    catch (IOException ioex)
                    {
                        if (IsFileLocked(ioex))
                        {
                            messages.AppendLine(string.Format("Файл вкладення '{0}' заблоковано іншим процесом ", appFile.FileName));
                        }
                        else
                        {
                            messages.AppendLine(
                                string.Format(
                                    "Під час імпорту файлу вкладення '{0}' виникла помилка: ",
                                     appFile.FileName) + ioex.Message);
                        }

                        // The box shows every message collected so far, including success lines
                        // for files added earlier in this batch. The loop then goes on with the
                        // next file.
                        GUIDispatchers.MsgBox.Show(messages.ToString(), MessageBoxIcon.Error);
                    }
                }

                resMess = messages.ToString();
            }
            catch (IOException ioex)
            {
                // Only locked-file errors produce a message here. Other IOExceptions end the
                // method with resMess still empty and state as it was, and exceptions of other
                // types propagate to the caller.
                if (IsFileLocked(ioex))
                {
                    GUIDispatchers.MsgBox.Show(
                        string.Format(
                            "Неможливо отримати доступ до файлу \"{0}\", оскільки він відкритий у іншій програмі.\r\nЗакрийте файл та повторіть дію.",
                            currentFile),
                            MessageBoxIcon.Warning);
                }
            }
            return state;
        }
        #endregion

        // List of valid file extensions
        private static readonly string[] correctExtensions = new string[] { ".txt", ".doc",".docx",
                                                                                ".rtf", ".xls",".xlsx", 
                                                                                ".pdf", ".jpeg",".jpg",".png", ".xml", ".zip"};
    }
}
