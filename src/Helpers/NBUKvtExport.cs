/*
 * Saves incoming receipt messages to disk, either as the raw body or as a fixed-width text file
 * built from the message's DECLAR XML. Export parses the message and settles the receipt number,
 * taken from the argument or from the transport header. With no number it sends the message to
 * ExportUnknown; otherwise it sends it to ExportKvt. ExportKvt reads the export format from the
 * auto-processing settings, and in background mode also the on/off flag and target folder, then
 * dispatches to Export426, ExportMFU426Kvt or Export993. Export993 picks the I, R or D layout from
 * the second character of the normalised file name and streams fixed-width records through the
 * static Write helpers, which pad each field to a set byte count in code page 1251. The only
 * instance state is the context, used for user prompts, settings lookups and journal entries.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.UniCrypt;
using ZvitShared.GUIDispatchers;
using ZvitShared.MessageParsing;

namespace ZvitShared.Helpers
{
    public class NBUKvtExport
    {
        /// <summary>
        /// Context used by the instance methods for folder and file prompts, auto-processing
        /// settings, and the firm code and user id written to the event journal; the static layout
        /// writers never touch it.
        /// </summary>
        private Ctx _Ctx;

        /// <summary>
        /// Only stores the context; no work is done until an export method is called.
        /// </summary>
        public NBUKvtExport(Ctx ctx)
        {
            _Ctx = ctx;
        }

        /// <summary>
        /// Создание  объекта
        /// </summary>
        /// <param name="context">Контекст</param>
        /// <returns>Объект</returns>
        public static NBUKvtExport Create(Ctx context)
        {
            // Creates an instance around the given context; it is the same as calling the
            // constructor directly.
            return new NBUKvtExport(context);
        }


        ///<summary>
        /// Сохранение файла сообщения с КВИТом
        /// </summary>
        /// <param name="kvtBody">Тело сообщения</param>
        /// <param name="kvtNum">Номер квитанции</param>
        /// <param name="directory">Директория для сохранения</param>
        /// <param name="fileName">Имя файла сообщения</param>
        /// <returns>Результат успешной обработки</returns>
        public bool Export(byte[] kvtBody, int kvtNum, string directory, string fileName)
        {
            // Filled by the parser below; its TransHeader and Text decide which branch runs and
            // which bytes are saved.
            OpInfo opInfo;
            IGlobalConfig globalConfig = ObjHelper.GetGlobalConfig;
            // The bank-mode flag comes from the global interop mode, so the same body may parse
            // differently in bank and non-bank installations.
            DocOpParser.ParseOpBlock(kvtBody, globalConfig.InteropMode == PrgInteropMode.InteropModeBank, out opInfo, false, false);
            // Without a transport header and without a caller-supplied number, the receipt type
            // cannot be known, so the message is saved as an unknown file. The parsed Text is
            // preferred, re-encoded to code page 1251; the raw body is used only when no text was
            // extracted.
            if (opInfo.TransHeader == null && kvtNum == 0)
            {
                return ExportUnknown(
                    opInfo.Text == null ? kvtBody : Encoding.GetEncoding(1251).GetBytes(opInfo.Text),
                    directory, fileName);
            }

            // Определяем тип ответного сообщения исходя из номера квитка
            if (opInfo.TransHeader != null && kvtNum == 0)
            {
                // The header value defaults to "0" when absent, which leads to the unknown-file
                // path below. A non-numeric value makes Convert.ToInt32 throw, and the exception
                // leaves this method.
                kvtNum = Convert.ToInt32(opInfo.TransHeader.GetValue(MailHeader.HeaderKeys.AdditionalType, "0"));
            }

            // This branch is reached when the header supplied no usable number. Unlike the first
            // unknown branch, it saves the raw body rather than the parsed text.
            if (kvtNum == 0)
                return ExportUnknown(kvtBody, directory, fileName);

            // сохраняем квитанцию
            ExportKvt(opInfo.Text == null ? kvtBody : Encoding.GetEncoding(1251).GetBytes(opInfo.Text), fileName, kvtNum, false);
            // True is returned whatever ExportKvt did, because ExportKvt reports nothing back and
            // swallows its own errors in the interactive path.
            return true;
        }

        /// <summary>
        /// Сохранение файла непонятного сообщения
        /// </summary>
        /// <param name="kvtBody">Тело сообщения</param>
        /// <param name="directory">Директория для сохранения</param>
        /// <param name="fileName">Имя файла сообщения</param>
        /// <returns>Результат успешной обработки</returns>
        private bool ExportUnknown(byte[] kvtBody, string directory, string fileName)
        {
            // When either part of the target is missing, both are replaced by the user's choice in
            // a save dialog, with `directory` and `fileName` passed as the dialog's starting
            // values. Cancelling, which yields an empty result, returns false and writes nothing.
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            {
                fileName = _Ctx.QueryUserSaveFile(directory, fileName, "Збереження повідомлення", true);
                if (string.IsNullOrEmpty(fileName))
                    return false;
            }
            else
            {
                // Both parts are present, so the target is built without asking; an existing file
                // of that name is overwritten by WriteAllBytes.
                fileName = Path.Combine(directory, fileName);
            }

            try
            {
                byte[] unpackedData;
                // If the body unpacks as LZMA-compressed XML, the unpacked bytes are saved
                // instead. A body that does not unpack is written unchanged.
                if (ZipPacker.UnpackXmlLZMA(kvtBody, out unpackedData))
                    kvtBody = unpackedData;
                File.WriteAllBytes(fileName, kvtBody);
            }
            catch (Exception exc)
            {
                // I/O errors are shown to the user rather than logged, and the caller only sees
                // false.
                MsgBox.Show("Не вдалося зберегти повідомлення!\r\n Помилка: " + exc.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Экспорт документа по номеру квитанции
        /// </summary>
        /// <param name="docBody">Тело квитанции</param>
        /// <param name="fileName">Имя файла сообщения</param>
        /// <param name="kvtNum">Номер квитанции</param>
        /// <param name="IsBackground">Фоновый экспорт</param>
        public void ExportKvt(byte[] docBody, string fileName, int kvtNum, bool IsBackground)
        {
            // The background path runs without prompts, so it depends entirely on saved settings;
            // the interactive path below asks the user for the folder.
            if (IsBackground)
            {
                // 2.36 Експорт квитанцій

                var autoParamDict = _Ctx.QueryAutoProcParams("ZvitBankDoc", "ZvitBankDoc.AccOpenClose.AutoSendSett", new string[] { "AutoExportResponse", "AutoExportPath", "AutoExportFormat" });

                // Export runs only when both the flag and the path settings exist. A missing
                // settings set or a missing key returns silently, with nothing logged.
                if (autoParamDict == null || !autoParamDict.ContainsKey("AutoExportResponse") || !autoParamDict.ContainsKey("AutoExportPath"))
                    return;


                // Export is on unless the flag reads "FALSE" in any letter case; any other text,
                // including an empty string, counts as enabled, provided the path is non-empty.
                string expResponse = autoParamDict["AutoExportResponse"];

                string expPath = autoParamDict["AutoExportPath"];

                if (expResponse != null && expResponse.ToString().ToUpper() != "FALSE" && expPath != null && !string.IsNullOrEmpty(expPath.ToString()))
                {
                    // включена настройка
                    try
                    {
                        // A missing or empty format means 1. A non-numeric value makes int.Parse
                        // throw, and the catch below logs the exception and rethrows it to the
                        // caller.
                        autoParamDict.TryGetValue("AutoExportFormat", out string expFormat);
                        int formatNum;

                        if (string.IsNullOrEmpty(expFormat))
                            formatNum = 1;
                        else
                            formatNum = int.Parse(expFormat.ToString());

                        // The target folder is created on demand, including any missing parent
                        // folders.
                        if (!Directory.Exists(expPath.ToString()))
                        {
                            Directory.CreateDirectory(expPath.ToString());
                        }


                        // Receipt numbers 2 and 3 share one switch; every other number goes to the
                        // second switch. In both switches, formats other than 1 and 2 export
                        // nothing.
                        Logger.LogDebug("NBUKvtExport.ExportKvt", $"Початок експорту: FileName={fileName}, Directory={expPath}, Номер квитанції ={kvtNum}");
                        // загальні квитанції
                        if (kvtNum == 2 || kvtNum == 3)
                        {
                            switch (formatNum)
                            {
                                // Format 1 writes the body unchanged; Export426 takes the file
                                // name from C_DOC_FNAME or HFILENAME inside the XML.
                                case 1: // формат МФУ 426
                                    {
                                        ObjHelper.GetJournalEvents.SaveUserEvent(_Ctx.FirmCode, _Ctx.IdUser, LogEnum.ExportMFU426Background, null, $"Export MFU426 from mail file: {fileName}", null, null, null, null, Environment.MachineName);
                                        // Export426 catches its own errors, so a failure here only
                                        // shows up in the debug log as the result text.
                                        bool result = Export426(docBody, expPath.ToString(), null);
                                        Logger.LogDebug("NBUKvtExport.ExportKvt", $"Результат експорту: {(result ? "Успішно" : "Помилка експорту")} для FileName={fileName}");
                                        break;
                                    }
                                // In format 2, receipt 2 is saved as a renamed copy and receipt 3
                                // is converted by Export993 into the fixed-width text layout.
                                case 2: // файл квитанції
                                    {
                                        if (kvtNum == 2)
                                        {
                                            ObjHelper.GetJournalEvents.SaveUserEvent(_Ctx.FirmCode, _Ctx.IdUser, LogEnum.ExportMFU426Background, null, $"Export MFU426Kvt from mail file: {fileName}", null, null, null, null, Environment.MachineName);
                                            // kvtNum is passed unchanged, so receipt 2 gets the
                                            // extension .KVT2; the interactive path passes kvtNum
                                            // - 1 for the same case.
                                            ExportMFU426Kvt(docBody, kvtNum, expPath.ToString());
                                        }
                                        else
                                        {
                                            ObjHelper.GetJournalEvents.SaveUserEvent(_Ctx.FirmCode, _Ctx.IdUser, LogEnum.ExportMFU426Background, null, $"Export DPAU993 from mail file: {fileName}", null, null, null, null, Environment.MachineName);
                                            // The boolean result of Export993 is discarded; its
                                            // failures are only visible in the exception log.
                                            Export993(docBody, expPath.ToString());
                                        }
                                        break;
                                    }
                            }
                        }
                        else // у кит ид
                        {
                            // Any other receipt number, for example 1 or 4, is exported as a raw
                            // copy; Export993 is never used here.
                            switch (formatNum)
                            {
                                case 1: // формат МФУ 426
                                    ObjHelper.GetJournalEvents.SaveUserEvent(_Ctx.FirmCode, _Ctx.IdUser, LogEnum.ExportMFU426Background, null, $"Export MFU426 from mail file: {fileName}", null, null, null, null, Environment.MachineName);
                                    bool result = Export426(docBody, expPath.ToString(), null);
                                    Logger.LogDebug("NBUKvtExport.ExportKvt", $"Результат експорту: {(result ? "Успішно" : "Помилка експорту")} для FileName={fileName}");
                                    break;
                                case 2: // файл квитанції
                                    ObjHelper.GetJournalEvents.SaveUserEvent(_Ctx.FirmCode, _Ctx.IdUser, LogEnum.ExportMFU426Background, null, $"Export MFU426Kvt from mail file: {fileName}", null, null, null, null, Environment.MachineName);
                                    // The extension is built from the receipt number as given, for
                                    // example .KVT4 for receipt 4.
                                    ExportMFU426Kvt(docBody, kvtNum, expPath.ToString());
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from reading settings, creating the folder or journaling are
                        // logged and rethrown. Errors inside the export helpers are caught by
                        // those helpers and never reach this catch.
                        Logger.LogException("NBUKvtExport.ExportKvt", ex);
                        throw;
                    }
                }
            }
            else
            {
                // Interactive mode reads only the format setting; the flag and path settings do
                // not apply here.
                int formatNum = 1;
                try
                {
                    // Any failure while reading or parsing the format is swallowed by the empty
                    // catch below. formatNum then keeps its default of 1.
                    var autoParamDict = _Ctx.QueryAutoProcParams("ZvitBankDoc", "ZvitBankDoc.AccOpenClose.AutoSendSett", new string[] { "AutoExportFormat" });
                    if (autoParamDict != null && autoParamDict.ContainsKey("AutoExportFormat"))
                    {
                        autoParamDict.TryGetValue("AutoExportFormat", out string expFormat);
                        if (string.IsNullOrEmpty(expFormat))
                            formatNum = 1;
                        else
                            formatNum = int.Parse(expFormat.ToString());
                    }
                }
                catch
                {
                }
                try
                {
                    // The user picks the target folder; an empty answer, such as a cancelled
                    // dialog, ends the export with no message.
                    string expPath = _Ctx.QueryFolderFromUser();
                    if (string.IsNullOrEmpty(expPath))
                        return;

                    Logger.LogDebug("NBUKvtExport.ExportKvt", $"Початок експорту FileName={fileName}, Номер квитанції={kvtNum}, Шлях експорту={expPath}");
                    // Receipts 2 and 3 follow the format setting. Format 2 never calls Export993
                    // here, unlike the background path.
                    if (kvtNum == 2 || kvtNum == 3)
                    {
                        // загальні квитанції
                        switch (formatNum)
                        {
                            case 1: // формат МФУ 426
                                bool result = Export426(docBody, expPath, null);
                                Logger.LogDebug("NBUKvtExport.ExportKvt", $"Результат експорту: {(result ? "Успішно" : "Помилка експорту")} для FileName={fileName}");
                                break;
                            case 2: // файл квитанції
                                // The number is reduced by one before it becomes the extension, so
                                // receipt 2 is saved as .KVT1 and receipt 3 as .KVT2.
                                ExportMFU426Kvt(docBody, kvtNum - 1, expPath);
                                break;
                        }
                    }
                    else
                    {
                        // у кит ид
                        ExportMFU426Kvt(docBody, kvtNum, expPath);
                    }
                }
                catch
                {
                    // Interactive errors are swallowed without a message or log entry. The caller,
                    // Export, still returns true.
                    return;
                }
            }

        }

        /// <summary>
        /// Экспорт квитанции МФУ426
        /// </summary>
        /// <param name="docBody">Содержание из сообщения с МФУ</param>
        private void ExportMFU426Kvt(byte[] docBody, int kvtNum, string expPath)
        {

            // Saves the body unchanged under a name derived from the file named inside it. Nothing
            // is written when that name is missing, and errors are logged but not rethrown.
            try
            {
                // ищем внутри тела сообщения - запрос имя файла
                XmlDocument doc = XmlUtils.Load(docBody);
                // The name is read from the first child of C_DOC_FNAME. If that child is not a
                // text node, its Value is null and GetFileName returns null, so the method returns
                // without writing.
                XmlNode node = doc.SelectSingleNode("/DECLAR/DECLARBODY/C_DOC_FNAME");
                if (node != null && node.FirstChild != null)
                {
                    // GetFileName drops any folder part carried in the XML value, so the file
                    // stays inside expPath.
                    string fileName = Path.GetFileName(node.FirstChild.Value);
                    if (string.IsNullOrEmpty(fileName))
                        return;
                    // меняем расширение на доп.расширение
                    fileName = Path.ChangeExtension(fileName, "." + "KVT" + kvtNum.ToString());
                    fileName = Path.Combine(expPath, fileName);
                    // сохраняем файл
                    File.WriteAllBytes(fileName, docBody);
                    // The journal entry is written only after the file write succeeds.
                    ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.ExportMFU426Background, "ExportMFU426Kvt file: " + fileName, _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode, null);
                }
            }
            catch (Exception ex)
            {
                // A failure to parse the XML or to write the file is only logged, and the caller
                // is not told.
                DMF.Config.Logger.LogException("NBUKvtExport.ExportMFU426Kvt", ex);
            }
        }

        /// <summary>
        /// Сохранение файла квитанции как в формате МФУ-426 (на основании сообщения MFU426)
        /// </summary>
        /// <param name="kvtBody">Тело квитанции</param>
        /// <param name="directory">Директория для сохранения</param>
        /// <param name="fileName">Имя файла квитанции</param>
        /// <returns>Результат успешной обработки</returns>
        public bool Export426(byte[] kvtBody, string directory, string fileName)
        {
            // Returns false for any failure, including a missing name, a null or invalid directory
            // and write errors, and logs the exception.
            try
            {
                // A caller-supplied name wins; the XML is parsed only when no name was given.
                if (string.IsNullOrEmpty(fileName))
                {
                    // ищем внутри тела сообщения - запрос имя файла
                    try
                    {
                        // C_DOC_FNAME is tried first and HFILENAME second. An XML parse error is
                        // ignored here, so a body that is not XML ends up at the "File name
                        // required!" check below.
                        XmlDocument doc1 = XmlUtils.Load(kvtBody);
                        XmlNode node = doc1.SelectSingleNode("/DECLAR/DECLARBODY/C_DOC_FNAME");
                        if (node != null && node.FirstChild != null)
                            fileName = Path.GetFileName(node.FirstChild.Value);
                        else
                        {
                            node = doc1.SelectSingleNode("/DECLAR/DECLARBODY/HFILENAME");
                            if (node != null && node.FirstChild != null)
                                fileName = Path.GetFileName(node.FirstChild.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // Throwing here sends the missing-name case through the same logging catch as I/O
                // errors, so it also returns false.
                if (string.IsNullOrEmpty(fileName))
                    throw new Exception("File name required!");

                // нормализовываем 
                string filePath = Path.Combine(directory, fileName);
                // The body is written byte for byte, and an existing file with the same name is
                // replaced.
                File.WriteAllBytes(filePath, kvtBody);
                ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.ExportMFU426Background, "Export426 file: " + filePath, _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode, null);
                // The journal entry and the debug line are written only after a successful write.
                Logger.LogDebug("NBUKvtExport.Export426", $"Шлях експортованого файлу: {filePath}");
            }
            catch (Exception ex)
            {
                Logger.LogException("NBUKvtExport.Export426", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Сохранение файла квитанции как в формате ДПАУ 993 (на основании сообщения DPAU993)
        /// </summary>
        /// <param name="kvtBody">Тело квитанции</param>
        /// <param name="directory">Директория для сохранения</param>
        /// <returns>Результат успешной обработки</returns>
        public bool Export993(byte[] kvtBody, string directory)
        {
            string fileName, tmpKvt;
            IGlobalConfig globalConfig = ObjHelper.GetGlobalConfig;
            // This overload returns the inner content as a string in tmpKvt, which is then loaded
            // as XML. The fileName it also returns is not used below.
            DocOpParser.ParseOpBlock(kvtBody, globalConfig.InteropMode == PrgInteropMode.InteropModeBank, out fileName, out tmpKvt);
            try
            {
                // Создаем xml-объект с доступом XmlDocument
                XmlDocument doc = new XmlDocument();
                // Parsing happens inside the try, so malformed content is logged and reported as
                // false.
                XmlUtils.LoadXml(doc, tmpKvt);

                // запрос имя файла
                XmlNode node = doc.SelectSingleNode("/DECLAR/DECLARBODY/C_DOC_FNAME");
                // The output name comes only from C_DOC_FNAME. A missing node or empty text
                // returns false before any file is created.
                if (node == null || node.FirstChild == null || string.IsNullOrEmpty(node.FirstChild.Value))
                    return false;

                // нормализовываем 
                string fileNameNormalized = Path.GetFileNameWithoutExtension(node.FirstChild.Value.ToUpper());
                // The extension is dropped and the name is upper-cased, so the letter check below
                // is case-insensitive. Names shorter than 11 characters are rejected without
                // creating a file.
                if (string.IsNullOrEmpty(fileNameNormalized) || fileNameNormalized.Length < 11)
                    return false;
                // insert '.'
                fileNameNormalized = fileNameNormalized.Insert(fileNameNormalized.Length - 3, ".");

                // файл для обработки
                using (FileStream outS = CreateExpFile(fileNameNormalized, directory))
                {
                    // тип содержимого
                    switch (fileNameNormalized[1])
                    {
                        case 'I':
                            WriteIKvt(doc, outS);
                            break;
                        // R selects the request receipt: the shared R/D header plus rows carrying
                        // an account and currency.
                        case 'R':
                            WriteRKvt(doc, outS);
                            break;
                        // D selects the rejection receipt: the same header, but rows with a wider
                        // account field and no currency.
                        case 'D':
                            WriteDKvt(doc, outS);
                            break;
                        default:
                            return false;
                    }
                }
                // The journal entry is written after the stream is closed, and only when a layout
                // was written.
                ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.ExportMFU426Background, "Export993 file: " + Path.Combine(directory, fileNameNormalized), _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode, null);

            }
            catch (Exception ex)
            {
                // Any exception, including XML parsing and write errors, is logged and reported as
                // false.
                DMF.Config.Logger.LogException("NBUKvtExport.Export993", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Создание файла в указанной директории (если таковой нет то в выбраной)
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <param name="directory">Директория</param>
        /// <returns>Порток файла</returns>
        private FileStream CreateExpFile(string fileName, string directory)
        {
            FileStream outS;
            // An empty directory triggers a folder prompt; a cancelled prompt returns null without
            // a message.
            if (string.IsNullOrEmpty(directory))
            {
                directory = _Ctx.QueryFolderFromUser();
                if (string.IsNullOrEmpty(directory))
                    return null;
            }
            string filePath = Path.Combine(directory, fileName);
            try
            {
                // Create replaces an existing file of the same name with an empty one, and
                // FileShare.Read lets other readers open the file while it is being written.
                outS = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

            }
            catch (Exception ex)
            {
                // Creation errors are shown to the user, and null is returned for the caller to
                // deal with.
                MsgBox.Show("Помилка створення файлу: " + filePath + "\n" + ex.Message, System.Windows.Forms.MessageBoxIcon.Hand);
                outS = null;
            }
            return outS;
        }

        /// <summary>
        /// Формуем квитанцию о согласовании и записываем в указанный поток
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="outS">выходной поток</param>
        private static void WriteIKvt(XmlDocument doc, FileStream outS)
        {
            WriteIHeader(doc, outS);

            // Each ROWS element yields one 12-byte line: the row text, right-aligned in 6 bytes,
            // then its error code, left-aligned in 4 bytes, then CRLF.
            XmlNodeList nl = doc.SelectNodes("/DECLAR/DECLARBODY/ROWS");
            foreach (XmlNode n in nl)
            {
                XmlAttribute attr = n.Attributes.GetNamedItem("ROWNUM") as XmlAttribute;
                int num;
                // если номер выбран удачно...
                if (!string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, out num))
                {
                    XmlNode node = doc.SelectSingleNode("/DECLAR/DECLARBODY/ERROR_CODE[attribute::ROWNUM=\"" + num.ToString() + "\"]");

                    WriteStringValue(n.FirstChild == null ? null : n.FirstChild.Value, outS, 6, true);
                    // The error code is matched by XPath on the same ROWNUM value. If there is no
                    // match, 4 blanks are written.
                    WriteNodeValue(doc, "/DECLAR/DECLARBODY/ERROR_CODE[attribute::ROWNUM=\"" + num.ToString() + "\"]", outS, 4, false);
                    WriteCRLF(outS);
                }
            }
        }

        /// <summary>
        /// Формирование заголовка квитанции И в поток
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="outS">выходной поток</param>
        private static void WriteIHeader(XmlDocument doc, Stream outS)
        {
            // общие переменные - заполненные пробелами
            Byte[] blank100 = new Byte[100];
            // A 100-byte run of spaces, reused as the source for every blank filler below.
            for (int i = 0; i < 100; i++) blank100[i] = (byte)' ';

            // данные не записываются вначале файла - пустая строка
            outS.Write(blank100, 0, 100);
            WriteCRLF(outS);

            // данные по исходному файлу
            WriteNodeValueFileName(doc, "/DECLAR/DECLARBODY/C_DOC_FNAME", outS, 12);
            WriteNodeValueDateTime(doc, "/DECLAR/DECLARBODY/C_DOC_CRTDATE", "/DECLAR/DECLARBODY/C_DOC_CRTTIME", outS);
            WriteNodeValue(doc, "/DECLAR/DECLARBODY/C_DOC_QTREC", outS, 6, true);
            outS.Write(blank100, 0, 64);
            outS.Write(blank100, 0, 6);
            outS.Write(blank100, 0, 32);

            // Информация по обработанному файлу.
            // по сути это дублированные данные по исходному файлу.
            WriteNodeValueFileName(doc, "/DECLAR/DECLARBODY/C_DOC_FNAME", outS, 12);
            WriteNodeValueDateTime(doc, "/DECLAR/DECLARBODY/PROC_FILE_CRTDATE", "/DECLAR/DECLARBODY/PROC_FILE_CRTTIME", outS);
            WriteNodeValue(doc, "/DECLAR/DECLARBODY/PROC_FILE_QTREC", outS, 6, true);
            outS.Write(blank100, 0, 64);
            outS.Write(blank100, 0, 6);
            outS.Write(blank100, 0, 32);
            WriteNodeValue(doc, "/DECLAR/DECLARBODY/PROC_FILE_ERROR_CODE", outS, 4, false);
            outS.Write(blank100, 0, 64);
            WriteCRLF(outS);
        }

        /// <summary>
        /// Формуем квитанцию о запросе данных(первичных) или об отказе в выполнении запроса 
        /// и записываем в указанный поток
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="outS">выходной поток</param>
        private static void WriteRKvt(XmlDocument doc, FileStream outS)
        {
            // Space filler used only for the 14-byte gap before the sequence number.
            Byte[] blank100 = new Byte[100];
            for (int i = 0; i < 100; i++) blank100[i] = (byte)' ';

            // заголовок
            WriteRDHeader(doc, outS);

            // Each accepted row becomes a 165-byte fixed-width record plus CRLF. Missing child
            // nodes become blanks of the field's width, so the column positions never shift.
            XmlNodeList nl = doc.SelectNodes("/DECLAR/DECLARBODY/ROWS");
            // Sequence counter for the last field, starting at 1 and advanced only for rows that
            // are written.
            int n = 1;
            foreach (XmlNode node in nl)
            {
                XmlAttribute attr = node.Attributes.GetNamedItem("ROWNUM") as XmlAttribute;
                int num;
                // если номер выбран удачно...
                if (!string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, out num))
                {
                    // BANK_ID is preferred; FIN_ID fills the same 9-byte slot when BANK_ID is
                    // absent.
                    if (node.SelectSingleNode("BANK_ID") != null)
                        WriteNodeValue(node, "BANK_ID", outS, 9, true);
                    else
                        WriteNodeValue(node, "FIN_ID", outS, 9, true);
                    // Numbers and codes are right-aligned and text fields are left-aligned. Values
                    // longer than the width are cut to their first bytes.
                    WriteNodeValue(node, "NUM", outS, 14, false);
                    WriteNodeValue(node, "RST_TYPE", outS, 1, true);
                    WriteNodeValue(node, "CLIENT_NAME", outS, 38, false);
                    // Dates are re-parsed as yyMMdd, so an unparsable value becomes 6 blanks
                    // rather than being copied through.
                    WriteNodeValueDate(node, "OPER_DATE", outS);
                    WriteNodeValue(node, "ACCOUNT", outS, 14, true);
                    WriteNodeValue(node, "CURRENCY", outS, 3, true);
                    WriteNodeValue(node, "RESIDENT", outS, 1, true);

                    WriteNodeValueDate(node, "RECEIVE_DATE", outS);
                    WriteNodeValueDate(node, "STS_DATE", outS);
                    WriteNodeValue(node, "REASON", outS, 1, true);
                    WriteNodeValue(node, "STS_REG", outS, 2, true);
                    WriteNodeValue(node, "STS_RAI", outS, 2, true);
                    WriteNodeValue(node, "REC_ID", outS, 24, false);
                    // Same name rule as the header: the extension is dropped and a dot is inserted
                    // before the last three characters, in 12 bytes.
                    WriteNodeValueFileName(node, "PROC_FILE_NAME", outS, 12);
                    WriteNodeValue(node, "REC_NUM", outS, 6, true);
                    outS.Write(blank100, 0, 14);

                    // вместо ROW_NUM но с учетом варианта разных qbuf-файлов
                    WriteStringValue(n.ToString(), outS, 6, true);
                    n++;

                    WriteCRLF(outS);
                }
            }
        }

        /// <summary>
        /// Формуем квитанцию об отклонении запроса данных после его согласования 
        /// и записываем в указанный поток
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="outS">выходной поток</param>
        private static void WriteDKvt(XmlDocument doc, FileStream outS)
        {
            // Space filler used only for the 14-byte gap before the sequence number.
            Byte[] blank100 = new Byte[100];
            for (int i = 0; i < 100; i++) blank100[i] = (byte)' ';

            // заголовок
            WriteRDHeader(doc, outS);

            // Same loop as the R layout, but each record is 188 bytes plus CRLF. The account takes
            // 40 left-aligned bytes and there is no currency field.
            XmlNodeList nl = doc.SelectNodes("/DECLAR/DECLARBODY/ROWS");
            // Sequence counter for the last field, starting at 1 and advanced only for rows that
            // are written.
            int n = 1;
            foreach (XmlNode node in nl)
            {
                XmlAttribute attr = node.Attributes.GetNamedItem("ROWNUM") as XmlAttribute;
                int num;
                // если номер выбран удачно...
                if (!string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, out num))
                {
                    // BANK_ID is preferred; FIN_ID fills the same 9-byte slot when BANK_ID is
                    // absent.
                    if (node.SelectSingleNode("BANK_ID") != null)
                        WriteNodeValue(node, "BANK_ID", outS, 9, true);
                    else
                        WriteNodeValue(node, "FIN_ID", outS, 9, true);
                    WriteNodeValue(node, "NUM", outS, 14, false);
                    WriteNodeValue(node, "RST_TYPE", outS, 1, true);
                    WriteNodeValue(node, "CLIENT_NAME", outS, 38, false);
                    WriteNodeValueDate(node, "OPER_DATE", outS);
                    // This is the only field that differs from the R layout apart from the removed
                    // 3-byte currency field.
                    WriteNodeValue(node, "ACCOUNT", outS, 40, false);
                    WriteNodeValue(node, "RESIDENT", outS, 1, true);

                    WriteNodeValueDate(node, "RECEIVE_DATE", outS);
                    WriteNodeValueDate(node, "STS_DATE", outS);
                    WriteNodeValue(node, "REASON", outS, 1, true);
                    WriteNodeValue(node, "STS_REG", outS, 2, true);
                    WriteNodeValue(node, "STS_RAI", outS, 2, true);
                    WriteNodeValue(node, "REC_ID", outS, 24, false);
                    WriteNodeValueFileName(node, "PROC_FILE_NAME", outS, 12);
                    WriteNodeValue(node, "REC_NUM", outS, 6, true);
                    outS.Write(blank100, 0, 14);

                    // вместо ROW_NUM но с учетом варианта разных qbuf-файлов
                    WriteStringValue(n.ToString(), outS, 6, true);
                    n++;

                    WriteCRLF(outS);
                }
            }
        }

        /// <summary>
        /// Формирование заголовка квитанции Д или Р в поток
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="outS">выходной поток</param>
        private static void WriteRDHeader(XmlDocument doc, Stream outS)
        {
            // A 100-byte run of spaces, used for the empty first line and the fillers.
            Byte[] blank100 = new Byte[100];
            for (int i = 0; i < 100; i++) blank100[i] = (byte)' ';

            // данные не записываются вначале файла - пустая строка
            outS.Write(blank100, 0, 100);
            WriteCRLF(outS);

            WriteNodeValueFileName(doc, "/DECLAR/DECLARBODY/C_DOC_FNAME", outS, 12);
            WriteNodeValueDateTime(doc, "/DECLAR/DECLARBODY/C_DOC_CRTDATE", "/DECLAR/DECLARBODY/C_DOC_CRTTIME", outS);
            WriteNodeValue(doc, "/DECLAR/DECLARBODY/C_DOC_QTREC", outS, 6, true);
            outS.Write(blank100, 0, 64);
            outS.Write(blank100, 0, 6);
            outS.Write(blank100, 0, 32);
            outS.Write(blank100, 0, 64);
            WriteCRLF(outS);
        }

        /// <summary>
        /// Запись в выходной поток строки
        /// </summary>
        /// <param name="val">Строка для записи</param>
        /// <param name="outS">выходной поток</param>
        /// <param name="len">Длина строки</param>
        /// <param name="alignRight">true - выравнивание по правому краю</param>
        private static void WriteStringValue(string val, Stream outS, int len, bool alignRight)
        {
            // The field starts as len spaces, so a null or empty value writes a blank field of the
            // full width.
            Byte[] buffer = new Byte[len];
            for (int i = 0; i < len; i++) buffer[i] = (byte)' ';
            if (!string.IsNullOrEmpty(val))
            {
                // Code page 1251 uses one byte per character, so the byte count equals the
                // character count and the widths are measured in characters too.
                Byte[] bytes = System.Text.Encoding.GetEncoding(1251).GetBytes(val);

                // An overlong value keeps its first len bytes even when right alignment was
                // requested. For example, "1234567" in a 6-byte field gives "123456".
                if (bytes.Length > len) Array.Copy((Array)bytes, (Array)buffer, len);
                else
                {
                    // A shorter value is placed at the right edge, so "42" in 6 bytes gives "
                    // 42"; with left alignment it gives "42    ".
                    if (alignRight) Array.Copy(bytes, 0, buffer, len - bytes.Length, bytes.Length);
                    else Array.Copy((Array)bytes, (Array)buffer, bytes.Length);
                }
            }

            // Exactly len bytes are written every time; this is what keeps each column at a fixed
            // offset.
            outS.Write(buffer, 0, len);
        }

        /// <summary>
        /// Запись в выходной поток  определенного узла с указанной длинной
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="nodePath">Имя узла</param>
        /// <param name="outS">выходной поток</param>
        /// <param name="len">Длина строки</param>
        /// <param name="alignRight">true - выравнивание по правому краю</param>
        private static void WriteNodeValue(XmlNode doc, string nodePath, Stream outS, int len, bool alignRight)
        {
            // The path is evaluated against the node passed in, so absolute paths read the whole
            // document and relative names read children of a row.
            XmlNode node = doc.SelectSingleNode(nodePath);
            string val = null;
            // Only the first child's Value is used. Text content is taken as is, but a node whose
            // first child is an element yields null and thus blanks.
            if (node != null && node.FirstChild != null) val = node.FirstChild.Value;

            WriteStringValue(val, outS, len, alignRight);
        }

        /// <summary>
        /// Запись в выходной поток даты и времени
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="dateNodePath">Имя узла даты</param>
        ///  <param name="timeNodePath">Имя узла времени</param>
        /// <param name="outS">выходной поток</param>
        private static void WriteNodeValueDateTime(XmlNode doc, string dateNodePath, string timeNodePath, Stream outS)
        {
            XmlNode node = null;
            string val = null;

            node = doc.SelectSingleNode(dateNodePath);
            DateTime date;
            // The date must parse as yyMMdd before the time is even looked at. If it fails, the
            // field is 10 blanks.
            if (node != null && node.FirstChild != null
                && DateTime.TryParseExact(node.FirstChild.Value, "yyMMdd", DMFEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out date))
            {
                node = doc.SelectSingleNode(timeNodePath);
                DateTime time;
                // The time must parse as HHmm. If the date is valid but the time is missing or
                // invalid, the whole field is still blank.
                if (node != null && node.FirstChild != null
                    && DateTime.TryParseExact(node.FirstChild.Value, "HHmm", DMFEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out time))
                {
                    // Only the hours and minutes are added to the parsed date, and the result is
                    // re-formatted as 10 characters: the yyMMdd date followed by the HHmm time.
                    date = date.AddHours(time.Hour);
                    date = date.AddMinutes(time.Minute);
                    val = date.ToString("yyMMddHHmm");
                }
            }

            // Left alignment has no visible effect on a full value, because a valid date and time
            // always fill all 10 bytes.
            WriteStringValue(val, outS, 10, false);
        }

        /// <summary>
        /// Запись в выходной поток даты
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="nodePath">Имя узла даты</param>
        /// <param name="outS">выходной поток</param>
        private static void WriteNodeValueDate(XmlNode doc, string nodePath, Stream outS)
        {
            XmlNode node = null;
            string val = null;

            node = doc.SelectSingleNode(nodePath);
            DateTime date;
            // The value is parsed and re-formatted rather than copied, so malformed text becomes
            // blanks and a valid date keeps its six digits.
            if (node != null && node.FirstChild != null
                && DateTime.TryParseExact(node.FirstChild.Value, "yyMMdd", DMFEnvironment.AppCulture, System.Globalization.DateTimeStyles.None, out date))
            {
                val = date.ToString("yyMMdd");
            }

            // The field is always 6 bytes, blank-filled when the date is missing or invalid.
            WriteStringValue(val, outS, 6, false);
        }

        /// <summary>
        /// Запись в выходной поток имени файла
        /// </summary>
        /// <param name="doc">xml-документ с исходными данными</param>
        /// <param name="nodePath">Имя файлового узла</param>
        /// <param name="outS">выходной поток</param>
        /// <param name="len">Длина строки</param>
        private static void WriteNodeValueFileName(XmlNode doc, string nodePath, Stream outS, int len)
        {
            XmlNode node = doc.SelectSingleNode(nodePath);
            string val = null;
            if (node != null && node.FirstChild != null) val = node.FirstChild.Value;
            if (!string.IsNullOrEmpty(val))
            {
                // Any folder part and the extension are dropped, and the letter case is kept as it
                // is (Export993 upper-cases its copy).
                val = Path.GetFileNameWithoutExtension(val);
                // insert '.'
                if (val.Length > 3)
                    val = val.Insert(val.Length - 3, ".");
            }

            // Left-aligned in len bytes; longer results are cut to their first len bytes.
            WriteStringValue(val, outS, len, false);
        }


        /// <summary>
        /// Запись в выходной поток - перевод на новую строку
        /// </summary>
        /// <param name="outS">выходной поток</param>
        private static void WriteCRLF(Stream outS)
        {
            // The line break is written as two bytes through the same padding writer, so every
            // line ends in carriage return and line feed regardless of platform.
            WriteStringValue("\r\n", outS, 2, false);
        }
    }
}
