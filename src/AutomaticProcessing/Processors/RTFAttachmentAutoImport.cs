/*
 * Imports the files in the configured attachment directory as attachments of RTF documents. The
 * files are found first, and StartImportEvent is then signalled. For each file the code checks the
 * name length, parses the document details from the file name and reads the bytes. It then either
 * creates a new document or reuses one created earlier in the same run with matching details, and
 * attaches the file to it. Imported files are moved to the imported folder and rejected ones to
 * the error folder. Every outcome is logged through the processing item. RTFDocInfo carries the
 * parsed name fields and the running attachment size used to group files into documents.
 */
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Processors
{
    public class RTFAttachmentAutoImport
    {
        /// <summary>
        /// Asked before each file. A true result ends the run and leaves the remaining files in
        /// place.
        /// </summary>
        ProcStopImmediatelyEventHandler _NeedStop;
        /// <summary>
        /// Manual-reset, so once set it stays signalled. By the time it is set, _AllDocsCount
        /// already holds the number of files found, so a waiter can read AllDocsCount.
        /// </summary>
        public ManualResetEvent StartImportEvent = new ManualResetEvent(false);
        ImportFromDirProcItemMT _AutoProcItem;
        int _AllDocsCount;
        public int AllDocsCount { get { return _AllDocsCount; } }
        Ctx _Ctx;
        /// <summary>
        /// Cast with as, so ImportRtfWithAtt requires the processing item's settings to be an
        /// AutoImportFromDiskSettMT.
        /// </summary>
        AutoImportFromDiskSettMT Settings { get { return _AutoProcItem.Settings as AutoImportFromDiskSettMT; } }
        /// <summary>
        /// FindAttachments splits this on ';' and searches each mask separately.
        /// </summary>
        const string FilterCond = "*.txt;*.doc;*.docx;*.rtf;*.xls;*.xlsx;*.pdf";

        public RTFAttachmentAutoImport(ImportFromDirProcItemMT procItem, ProcStopImmediatelyEventHandler needStop, Ctx context)
        {
            _AutoProcItem = procItem;
            _NeedStop = needStop;
            _Ctx = context;
        }

        /// <summary>
        /// Runs the whole import synchronously. rtfDocInfos maps each created document's card code
        /// to the details and accumulated size of its files, so later files in the same run can
        /// join that document instead of creating another.
        /// </summary>
        public void ImportRtfWithAtt()
        {
            string[] fnames = FindAttachments(Settings.ImpAttDirName);

            // Set before the empty check, so waiters are released even when no files are found.
            StartImportEvent.Set();

            if (fnames == null || fnames.Length == 0)
                return;

            IAppendixRD aRD = DMF.Config.DMFEnvironment.GetObject<IAppendixRD>();

            Dictionary<long, RTFDocInfo> rtfDocInfos = new Dictionary<long, RTFDocInfo>();

            // True only for the MULTIDOC template. It is cleared after the first successful file,
            // so InsertRDAIDOC runs at most once per call.
            bool exportJournalInited = string.Compare(Settings.TemplateCharcode, "MULTIDOC") == 0;

            foreach (string file in fnames)
            {
                if (_NeedStop != null && _NeedStop(_AutoProcItem))
                    break;

                // Counted before any check, so the processed count includes files that are later
                // rejected or skipped.
                _AutoProcItem.AddToProcessedFilesCnt();
                // The limit applies to the name including its extension.
                if (Path.GetFileName(file).Length > 100)
                {
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, string.Format("Помилка імпорту. Перевищено максимальну довжину імені файлу: {0}", Path.GetFileName(file)), string.Format("Помилка імпорту. Перевищено максимальну довжину імені файлу: {0}", Path.GetFileName(file))));
                    CopyFile(file, true);
                    continue;
                }
                RtfAppendixe rtfApp = new RtfAppendixe { FileName = Path.GetFileName(file) };

                long rtfCrdCode;

                RTFDocInfo rdi = new RTFDocInfo();
                bool parseOk;
                string err;
                if (string.Compare(Settings.TemplateCharcode, "MULTIDOC") == 0)
                {
                    parseOk = GetRTFDocInfoMultidoc(file, rdi, out err);
                }
                else
                {
                    parseOk = GetRTFDocInfo(file, rdi, out err);
                }
                // A name that does not parse sends the file to the error folder without reading
                // it.
                if (!parseOk)
                {
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, "Помилка імпорту. " + err + ": " + Path.GetFileName(file), "Помилка імпорту. " + err + ": " + Path.GetFileName(file)));
                    CopyFile(file, true);
                    continue;
                }

                // A file that cannot be read, because it is locked or for another IO error, is
                // logged, skipped and left in place rather than moved to the error folder.
                try
                {
                    FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);

                    byte[] buff = new byte[fs.Length];
                    fs.Read(buff, 0, buff.Length);
                    fs.Close();
                    fs.Dispose();

                    rtfApp.Data = buff;
                }
                catch (IOException ioex)
                {
                    // A locked file is only logged. It stays in the source directory and can be
                    // picked up on a later run.
                    if (PDAppendixHelper.IsFileLocked(ioex))
                    {
                        _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, string.Format("Помилка імпорту. Файл вкладення '{0}' не вдалось прочитати, оскільки файл заблоковано іншим процесом ", Path.GetFileName(file)), string.Format("Помилка імпорту. Файл вкладення '{0}' не вдалось прочитати, оскільки файл заблоковано іншим процесом ", Path.GetFileName(file))));
                        continue;
                    }
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, string.Format("Помилка імпорту. Файл вкладення '{0}' не вдалось прочитати: {1}", Path.GetFileName(file), ioex.Message), string.Format("Помилка імпорту. Файл вкладення '{0}' не вдалось прочитати: {1}", Path.GetFileName(file), ioex.Message)));
                    continue;
                }

                if (rtfApp.Data.Length == 0)
                {
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, String.Format("Помилка імпорту. Не вдалося імпортувати пустий файл: {0}", Path.GetFileName(file)), String.Format("Помилка імпорту. Не вдалося імпортувати пустий файл: {0}", Path.GetFileName(file))));
                    CopyFile(file, true);
                    continue;
                }

                // 20,000,000 bytes is the limit for one file. The same figure caps the total size
                // of all files grouped into one document below.
                if (rtfApp.Data.Length > 20000000)
                {
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, String.Format("Помилка імпорту. Перевищено максимальний розмір файлу: {0}", Path.GetFileName(file)), String.Format("Помилка імпорту. Перевищено максимальний розмір файлу: {0}", Path.GetFileName(file))));
                    CopyFile(file, true);
                    continue;
                }

                // Template fields are filled after parsing so that CreateRtfWithAtt can build the
                // document from them.
                rdi.tmplCharCode = Settings.TemplateCharcode;
                rdi.tmplGuid = Settings.TemplateGUID;
                rdi.tmplOwnerEdrpou = Settings.TemplateOwnerEDRPOU;
                rdi.size = rtfApp.Data.Length;

                bool docCreated = false;
                long docCode = 0;
                // Linear search for an earlier document with the same parsed fields whose total
                // would stay within the limit. For example, files of 12,000,000 and 9,000,000
                // bytes with identical names apart from the extension add up to 21,000,000, so the
                // second one gets its own document. A null docName, as in the non-MULTIDOC format,
                // matches any stored name. In MULTIDOC the name is always set and must be equal.
                for (int i = 0, len = rtfDocInfos.Count(); i < len; i++)
                {
                    RTFDocInfo importedInfo = rtfDocInfos.ElementAt(i).Value;
                    if (importedInfo.size + rdi.size <= 20000000 &&
                        importedInfo.charCode == rdi.charCode &&
                        importedInfo.docDate == rdi.docDate &&
                        importedInfo.docNum == rdi.docNum &&
                        importedInfo.edrpou == rdi.edrpou &&
                        importedInfo.dept == rdi.dept &&
                        importedInfo.docSum == rdi.docSum &&
                        (rdi.docName == null || importedInfo.docName == rdi.docName))
                    {
                        docCreated = true;
                        docCode = rtfDocInfos.ElementAt(i).Key;
                        // The stored size grows with each file joined, so later files are checked
                        // against the running total.
                        rtfDocInfos.ElementAt(i).Value.size += rdi.size;
                        break;
                    }
                }
                if (!docCreated)
                {
                    // Only a successful create is recorded, so later files are never grouped into
                    // a failed document and repeated failure codes are not added as keys.
                    docCode = CreateRtfWithAtt(_Ctx, rdi);
                    if (docCode > 0)
                        rtfDocInfos.Add(docCode, rdi);
                }

                // The attachment is added with whatever code was obtained. The file is counted,
                // moved and logged as a success only when both codes are positive. Otherwise this
                // method neither moves nor logs it.
                rtfApp.CardCode = docCode;

                rtfCrdCode = aRD.AddFile(_Ctx.FirmCode, rtfApp, FileStatuses.NotSigned);

                if (docCode > 0 && rtfCrdCode > 0)
                {
                    CopyFile(file, false);
                    _AutoProcItem.AddToSuccFilesCnt();
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, docCode, string.Format("Успішно імпортовано файл: {0}", Path.GetFileName(file)), null, null, rtfCrdCode));

                    if (exportJournalInited)
                    {
                        // Records the first imported attachment and its document, passing an empty
                        // actor list.
                        ObjHelper.GetReps.InsertRDAIDOC(new ApiDocumentData() { Actors = new List<Actor>() }, new RtfAppendixe() { Code = rtfCrdCode }, docCode);
                        exportJournalInited = false;
                    }
                }
            }
        }

        /// <summary>
        /// Parses names of the form CHARCODE_ddMMyyyy_NUM_EDRPOU with an optional _DEPT. Group 1 of
        /// the pattern must equal the template charcode exactly. On failure err holds the message
        /// and rdi may be partly filled.
        /// </summary>
        bool GetRTFDocInfo(string file, RTFDocInfo rdi, out string err)
        {
            err = string.Empty;
            string nameWithoutExt = Path.GetFileNameWithoutExtension(file);
            Match m = Regex.Match(nameWithoutExt, "^([\\w]{1,8})_[0-9]{8}");
            if (!m.Success || m.Groups[1].Value != Settings.TemplateCharcode)
            {
                err = "Чаркод з імені файлу не відповідає обраному";
                return false;
            }

            rdi.charCode = Settings.TemplateCharcode;

            // Strips the charcode and the underscores after it, then splits the rest. For example,
            // CODE_ddMMyyyy_45_12345678_01 gives four parts: date, number, code and branch. Parts
            // after the fourth are ignored.
            string[] namesplit = nameWithoutExt.Substring(Settings.TemplateCharcode.Length).TrimStart('_').Split('_');
            if (namesplit.Length < 3)
            {
                err = "Недопустимий формат імені файлу";
                return false;
            }

            // The date must be exactly eight digits in day, month, year order under the
            // application culture.
            if (!DateTime.TryParseExact(namesplit[0], "ddMMyyyy", DMF.Config.DMFEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out rdi.docDate))
            {
                err = "Недопустимий формат дати";
                return false;
            }

            rdi.docNum = Settings.ConvertSpecSymbols ? ZvitInterface.Utl.TextUtil.ConvertDocNumForRTF(namesplit[1]) : namesplit[1];

            string ed = namesplit[2];
            // Accepts codes of 8, 9 or 10 digits, or any value OrgHelper.IsPassport accepts.
            if (
                Regex.IsMatch(ed, @"^[0-9]{10}$") ||
                Regex.IsMatch(ed, @"^[0-9]{9}$") ||
                Regex.IsMatch(ed, @"^[0-9]{8}$") ||
                OrgHelper.IsPassport(ed)
                )
            {
                rdi.edrpou = namesplit[2];
            }
            else
            {
                err = "Недопустиме значення коду ЄДРПОУ";
                return false;
            }
            // The branch is optional and may be up to 4 characters. A trailing underscore gives an
            // empty branch, which passes.
            if (namesplit.Length > 3)
            {
                if (namesplit[3].Length <= 4)
                {
                    rdi.dept = namesplit[3];
                }
                else
                {
                    err = "Недопустиме значення коду філії";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parses MULTIDOC names of the form NAME_date_NUM_SUM_EDRPOU_DEPT, where every part after
        /// the name is optional. The sum, code and branch may be left empty between underscores,
        /// but an empty date part fails the date parse. Split always returns at least one element,
        /// so the first check mainly catches a null name.
        /// </summary>
        bool GetRTFDocInfoMultidoc(string file, RTFDocInfo rdi, out string err)
        {
            string[] namesplit = Path.GetFileNameWithoutExtension(file)?.Trim()?.Split('_');
            if (namesplit == null || !namesplit.Any())
            {
                err = "Недопустимий формат імені файлу";
                return false;
            }

            rdi.charCode = Settings.TemplateCharcode;

            // Always set, so in MULTIDOC grouping the name must match exactly.
            rdi.docName = namesplit[0];

            if (namesplit.Length > 1 && !DateTime.TryParseExact(namesplit[1], "ddMMyyyy", DMF.Config.DMFEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out rdi.docDate))
            {
                err = "Недопустимий формат дати";
                return false;
            }


            if (namesplit.Length > 2)
            {
                rdi.docNum = Settings.ConvertSpecSymbols ? ZvitInterface.Utl.TextUtil.ConvertDocNumForRTF(namesplit[2]) : namesplit[2];
            }

            // Commas become dots before parsing with the invariant culture, so 1250,50 gives
            // 1250.50. A missing sum stays 0.
            if (namesplit.Length > 3 && !string.IsNullOrEmpty(namesplit[3]) && !decimal.TryParse(namesplit[3].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out rdi.docSum))
            {
                err = "Недопустимий формат суми";
                return false;
            }
            if (namesplit.Length > 4)
            {
                if (!string.IsNullOrEmpty(namesplit[4]))
                {
                    string ed = namesplit[4];
                    if (
                    Regex.IsMatch(ed, @"^[0-9]{10}$") ||
                    Regex.IsMatch(ed, @"^[0-9]{9}$") ||
                    Regex.IsMatch(ed, @"^[0-9]{8}$") ||
                    OrgHelper.IsPassport(ed)
                    )
                    {
                        rdi.edrpou = namesplit[4];
                    }
                    else
                    {
                        err = "Недопустиме значення коду ЄДРПОУ";
                        return false;
                    }
                }
            }
            if (namesplit.Length > 5)
            {
                if (!string.IsNullOrEmpty(namesplit[5]))
                {
                    if (namesplit[5].Length <= 4)
                    {
                        rdi.dept = namesplit[5];
                    }
                    else
                    {
                        err = "Недопустиме значення коду філії";
                        return false;
                    }
                }
            }
            // A successful parse leaves err null here, while GetRTFDocInfo leaves it empty.
            err = null;
            return true;
        }

        /// <summary>
        /// Despite its name, moves the file: to the error folder when error is true, otherwise to
        /// the imported folder. When that folder setting is empty the file stays where it is. A
        /// file with the same name in the target folder is deleted first. Any exception is logged
        /// rather than thrown, so one failed move does not stop the run.
        /// </summary>
        void CopyFile(string file, bool error)
        {
            string impAttDirName = error ? Settings.ImpAttErrorDirName : Settings.ImportedAttDocsDirName;
            if (String.IsNullOrEmpty(impAttDirName))
                return;
            try
            {
                if (!Directory.Exists(impAttDirName))
                    Directory.CreateDirectory(impAttDirName);

                string destFileName = Path.Combine(impAttDirName, Path.GetFileName(file));

                if (File.Exists(destFileName))
                    File.Delete(destFileName);

                // Checked again because the delete above or another process may have changed
                // either file.
                if (File.Exists(file) && !File.Exists(destFileName))
                    File.Move(file, destFileName);
            }
            catch (Exception e)
            {
                // A locked file gets its own message. Other failures log the innermost exception's
                // message.
                if (e is IOException && PDAppendixHelper.IsFileLocked(e))
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, string.Format("Файл вкладення '{0}' не вдалось копіювати, оскільки файл заблоковано іншим процесом ", file)));
                else
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, e.GetBaseException().Message));
            }
        }

        /// <summary>
        /// Creates one document from the template and fills it from the parsed name. Returns the
        /// new card code, or the creator's non-positive result unchanged. The period is the first
        /// day of the document date's month. When no date was parsed, docDate is the default value,
        /// so the period falls in its first month.
        /// </summary>
        long CreateRtfWithAtt(Ctx ctx, RTFDocInfo rdi)
        {
            RTFDocCrtParam crtParams = new RTFDocCrtParam();
            crtParams.CharCode = rdi.tmplCharCode;
            crtParams.Guid = rdi.tmplGuid;
            crtParams.GlobalEdrpou = rdi.tmplOwnerEdrpou;
            crtParams.IDOrg = ctx.FirmCode;
            crtParams.OrgEDRPOU = ctx.FirmEDRPOU;
            crtParams.CrtUserId = ctx.IdUser;
            crtParams._RtfDocPart = RTFDocPart.SETVALUES | RTFDocPart.CREATERCVER | RTFDocPart.CHECKFILLED;
            crtParams.GenGUID = true;
            crtParams.PerDate = new DateTime(rdi.docDate.Year, rdi.docDate.Month, 1);

            long cardCode = ObjHelper.GetRtfDoc.CreateRTFDocument(crtParams, false);
            if (cardCode > 0)
            {
                string rdName = null;
                string rdNum = null;
                string orgEdrpouDept = null;
                DateTime perDate = default(DateTime);
                EPeriodType perType = default(EPeriodType);
                string perName;
                using (ZDocumentImplData info = ObjHelper.GetReps.OpenDocument(cardCode, false))
                {
                    RTFDocument report = info.GetDocumentInstance() as RTFDocument;
                    // The control sum is computed from the report as created, before the field
                    // values below are assigned.
                    info.FCtrlSum = (decimal)ZvitInterface.Utl.CRC32VD.ComputeDocumentCheckSum(report);

                    // Each field is assigned only if the template defines it, so templates without
                    // a field skip it silently.
                    PropertyInfo pi = report.GetPropertyInfoByName("DOCDATE");
                    if (pi != null)
                        report.SetValue(pi, rdi.docDate);
                    pi = report.GetPropertyInfoByName("NUM");
                    if (pi != null)
                        report.SetValue(pi, rdi.docNum);
                    pi = report.GetPropertyInfoByName("SIDE_EDRPOU_K");
                    if (pi != null)
                        report.SetValue(pi, rdi.edrpou);
                    pi = report.GetPropertyInfoByName("SIDE_DEPT_K");
                    if (pi != null)
                        report.SetValue(pi, rdi.dept);
                    if (rdi.charCode == "MULTIDOC")
                    {
                        pi = report.GetPropertyInfoByName("DOC_NAME");
                        if (pi != null)
                            report.SetValue(pi, string.IsNullOrEmpty(rdi.docName) ? "Універсальний документ" : rdi.docName);
                        pi = report.GetPropertyInfoByName("DOCSUM");
                        if (pi != null)
                            report.SetValue(pi, rdi.docSum);

                        // The counterparty short name comes from the partner directory. It falls
                        // back to the full name, then to an empty string, and is left untouched
                        // when no partner row is found.
                        if (!string.IsNullOrEmpty(rdi.edrpou))
                        {
                            PartnerDS partnerInfo = ObjHelper.GetPartner.GetPartnerDSByEDRPOU(rdi.edrpou, rdi.dept, ctx.FirmCode);
                            if (partnerInfo != null && partnerInfo.HBPARTNERONE.Count > 0)
                            {
                                string shortname;
                                if (!partnerInfo.HBPARTNERONE[0].IsSHORTNAMENull())
                                    shortname = partnerInfo.HBPARTNERONE[0].SHORTNAME;
                                else if (!partnerInfo.HBPARTNERONE[0].IsNAMENull())
                                    shortname = partnerInfo.HBPARTNERONE[0].NAME;
                                else
                                    shortname = string.Empty;

                                pi = report.GetPropertyInfoByName("SIDE_SHORTNAME_K");
                                if (pi != null)
                                    report.SetValue(pi, shortname);
                            }
                        }
                        // Builds the document route. The existing row 0 is this firm at position
                        // 0. A new row is appended for the counterparty with its row index as its
                        // position. For a template with one row, AddNew makes the count 2, so the
                        // new row gets position 1.
                        IDocumentTable tab9000 = report.GetTable("TAB9000");
                        IDocumentRow dr = tab9000.GetRow(0);
                        dr.SetValue("DOCROUTE_POSITION", 0);
                        dr.SetValue("DOCROUTE_EDRPOU", ctx.FirmEDRPOU);
                        dr.SetValue("DOCROUTE_DEPT", ctx.FirmDept);
                        dr.SetValue("DOCROUTE_NAME", ctx.FirmName);

                        tab9000.AddNew();
                        int lastIndex = tab9000.GetRowCount() - 1;
                        dr = tab9000.GetRow(lastIndex);
                        dr.SetValue("DOCROUTE_POSITION", lastIndex);
                        dr.SetValue("DOCROUTE_EDRPOU", rdi.edrpou);
                        dr.SetValue("DOCROUTE_DEPT", rdi.dept);

                        // Uses whatever SIDE_SHORTNAME_K holds at this point: the partner name set
                        // above, or the template's value if no partner was found.
                        pi = report.GetPropertyInfoByName("SIDE_SHORTNAME_K");
                        if (pi != null)
                            dr.SetValue("DOCROUTE_NAME", report.GetStringValue(pi));
                    }
                    // The document is saved by its script, marked as not new, saved through the
                    // repository and closed. Only then is its short info read for the journal
                    // entry.
                    report.Script.SaveDocument();

                    info.IsNew = false;
                    info.SaveDocument(ObjHelper.GetReps);

                    ObjHelper.GetReps.CloseDocument(cardCode);

                    ObjHelper.GetRTFs.GetRtfDocShortInfo(cardCode, ref rdName, ref rdNum, ref perDate, ref perType, ref orgEdrpouDept);
                    // Joins the period name, code and branch, document name, and card number and
                    // date, separated by two spaces.
                    perName = PeriodInfo.GetPeriodAnsiName(perDate, perType, true) + "  " + orgEdrpouDept + "  " + ObjHelper.GetRTFs.GetDocNameOnly(cardCode) + "  " + ObjHelper.GetRTFs.GetRDCardNumDate(cardCode);
                    ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.Info, perName, crtParams.CrtUserId, "", crtParams.IDOrg);
                }
            }
            return cardCode;
        }

        /// <summary>
        /// Searches the top level only, one mask at a time, and skips hidden files. A name is added
        /// only once, which matters because a three-character extension mask such as *.doc also
        /// matches .docx files in Directory.GetFiles. Files come out grouped in mask order.
        /// </summary>
        string[] FindAttachments(string impDirName)
        {
            string[] result = null;

            string[] masks = FilterCond.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            List<string> foundContentFiles = new List<string>();
            foreach (string mask in masks)
            {
                string[] foundContentFileNames = Directory.GetFiles(impDirName, mask, SearchOption.TopDirectoryOnly);
                foreach (string curFileName in foundContentFileNames)
                {
                    FileInfo fi = new FileInfo(curFileName);
                    //пропускаем скрытые файлы
                    if ((fi.Attributes & FileAttributes.Hidden) != 0)
                        continue;
                    if (!foundContentFiles.Contains(curFileName))
                        foundContentFiles.Add(curFileName);
                }
            }
            result = foundContentFiles.ToArray();
            _AllDocsCount = result.Length;

            return result;
        }
    }

    /// <summary>
    /// Parsed file-name fields plus the template identity. size starts as one file's length and
    /// grows as files join the same document.
    /// </summary>
    class RTFDocInfo
    {
        public string tmplCharCode;
        public string tmplGuid;
        public string tmplOwnerEdrpou;

        public string charCode;
        public DateTime docDate;
        public string docNum;
        public string edrpou;
        public string dept;
        public string docName;
        public decimal docSum;


        public long size;
    }
}
