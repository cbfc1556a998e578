/*
 * Handles signed file packages by attachment extension and otherwise returns -1 so other filters
 * can take the message. A ".CRF" attachment is a zip of data files and their signatures; it is
 * stored through ISignFile, logged as a delivered operation and answered with a ".CRFKVT" receipt.
 * A ".CRFKVT" attachment is a receipt for an earlier package and updates the stored file it names
 * by GUID. Init must run before ProcessMessage, because _Ctx supplies the firm code, EDRPOU and
 * name. ProcessMessage leaves summary text in _mess and _mess2, which EndProcess later writes to
 * the receive protocol.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using DMF.Config;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitShared.EDI;

using ICSharpCode.SharpZipLib.Zip;

namespace ZvitShared.MailFiltering.Filters
{
    /// <summary>
    /// Обработчик созданных пользователем файлов с подписью, и начинающихся с произвольного текста
    /// (для исключения обработки таких файлов обычным фильтром)
    /// </summary>
    public class FileDocMailFilter : IMailProcessor
    {
        /// <summary>
        /// Format of the hkDTSend header, both when parsing incoming messages and when stamping the
        /// outgoing receipt: fourteen digits, year through seconds, with no separators.
        /// </summary>
        const string DateTimeFormat = "yyyyMMddHHmmss";
        /// <summary>
        /// Текущий контекст
        /// </summary>
        // ReSharper disable once InconsistentNaming
        private Ctx _Ctx;

        /// <summary>
        /// Summary line of the last ".CRF" package accepted, or empty after a failed one;
        /// EndProcess prints it.
        /// </summary>
        private string _mess;
        /// <summary>
        /// Summary line of the last receipt that matched a stored file; EndProcess prints it.
        /// </summary>
        private string _mess2;
        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="context">Контекст</param>
        public void Init(Ctx context)
        {
            _Ctx = context;
        }

        /// <summary>
        /// На инициализацию письма
        /// </summary>
        /// <param name="mailProto">Протокол для записи</param>
        public void BeginProcess(IMailReceivePrt mailProto)
        {
        }

        public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
        {

        }


        /// <summary>
        /// Завершение приема тела письма
        /// </summary>
        public void EndProcess(IMailReceivePrt mailProto)
        {
            // Only non-empty summaries are written, so nothing is added while neither branch has
            // set one.
            if (!string.IsNullOrEmpty(_mess))
            {
                mailProto.AddText("Довільне підписання", _mess);
            }

            if (!string.IsNullOrEmpty(_mess2))
            {
                mailProto.AddText("Довільне підписання кв.", _mess2);
            }

        }

        /// <summary>
        /// Интерфейс для обработки подписанных файлов
        /// </summary>
        private ISignFile iSignFile
        {
            get
            {
                // Resolved from the environment provider on every access and not cached; the "as"
                // cast gives null when no ISignFile is registered.
                return DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ISignFile)) as ISignFile;
            }
        }

        /// <summary>
        /// Обработка сообщения
        /// </summary>
        /// <param name="dataFileName">Имя файла вложения</param>
        /// <param name="exchangeMsgWay">Путь канала обработки: отправка/прием</param>
        /// <param name="header">Заголовок</param>
        /// <param name="body">Тело письма</param>
        /// <param name="docBody">Тело вложения</param>
        /// <returns>
        /// -1 - не наше сообщение
        ///  0 - обработано
        /// </returns>
        public long ProcessMessage(ZMailFile mf, string dataFileName,
            ExchangeMsgWay exchangeMsgWay, MailHeader header,
            byte[] body, byte[] docBody,
            IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport, EDIMessage EDIMessage)
        {
            // Read only for InteropMode, which is passed when building the receipt header.
            IGlobalConfig gc = ObjHelper.GetGlobalConfig;

            // Stays -1 unless a branch completes, so an unknown extension or a swallowed exception
            // leaves the message to other filters.
            long ret = -1L;

            // The extension includes the dot and is upper-cased, so "x.crf" and "X.CRF" both
            // match.
            string ext = Path.GetExtension(dataFileName).ToUpper();
            // Used to name the reply: "pack.crf" gives "PACK", and the receipt is sent as
            // "PACK.CRFKVT".
            string dataName = Path.GetFileNameWithoutExtension(dataFileName).ToUpper();

            // One timestamp serves the stored record, the operation text and the receipt header,
            // so all three agree.
            DateTime now = DateTime.Now;


            if (ext == ".CRFKVT") //квитанция
            {
                // Any exception is swallowed with ret still -1.
                try
                {
                    //проверим наличие файла
                    if (iSignFile.GetID_M(header.GetValue(MailHeader.HeaderKeys.hkFileGUID)) == 0)
                    {
                        // 1 means the receipt names a GUID with no stored file, which differs from
                        // -1 (not handled).
                        ret = 1;
                    }
                    else
                    {
                        // A null provider means the current culture; a value not in DateTimeFormat
                        // throws and ends up in the catch.
                        DateTime dtReceive = DateTime.ParseExact(header.GetValue(MailHeader.HeaderKeys.hkDTSend),
                            DateTimeFormat, null);

                        // Summary text is sender subject, send time, sender name in parentheses,
                        // then the GUID in brackets.
                        string mess = header.GetValue(MailHeader.HeaderKeys.hkSenderSubj) + " " + dtReceive.ToString() +
                            " (" +
                            header.GetValue(MailHeader.HeaderKeys.hkFromName) + ") [" +
                            header.GetValue(MailHeader.HeaderKeys.hkFileGUID) + "]";
                        _mess2 = mess;

                        // The file is marked kvRecv, the receipt text (decoded as Windows-1251) is
                        // added as an opKvit operation, and the same text is stored in the
                        // KVYTANTS field.
                        iSignFile.UpdateStatusGUID(header.GetValue(MailHeader.HeaderKeys.hkFileGUID),
                            (int)SignFile_D.State.kvRecv);

                        iSignFile.AddOper(0, header.GetValue(MailHeader.HeaderKeys.hkFileGUID),
                            (int)SignFile_OP.Type.opKvit, Encoding.GetEncoding(1251).GetString(docBody));

                        iSignFile.UpdateField_M(header.GetValue(MailHeader.HeaderKeys.hkFileGUID),
                            "KVYTANTS", Encoding.GetEncoding(1251).GetString(docBody));



                        // Fetches the id of the opKvit operation for this GUID so it can be marked
                        // unread.
                        int OPER_id = iSignFile.GetOPER_id(header.GetValue(MailHeader.HeaderKeys.hkFileGUID), (int)SignFile_OP.Type.opKvit);
                        string dbID = string.Empty;
                        // A missing DBID header falls back to an empty string.
                        dbID = header.GetValue(MailHeader.HeaderKeys.hkDBID, string.Empty);
                        ObjHelper.GetReps.MarkDocOpUnreaded(UreadDocType.Document,
                            OPER_id,
                            DocSendStt.SSD_CRYPSIGN,
                            dbID);


                        ret = 0L;
                    }
                }
                catch
                {
                    //нет файла
                }
            }

            // Independent of the receipt branch, but the extensions differ, so at most one branch
            // runs.
            if (ext == ".CRF")      //пришла подписка
            {
                try
                {
                    // Parsed before anything is stored, so a bad date aborts the package with no
                    // records written.
                    DateTime dtReceive = DateTime.ParseExact(header.GetValue(MailHeader.HeaderKeys.hkDTSend),
                        DateTimeFormat, null);

                    string mess = header.GetValue(MailHeader.HeaderKeys.hkSenderSubj) + " " + dtReceive.ToString() + " (" +
                        header.GetValue(MailHeader.HeaderKeys.hkFromName) + ") [" + header.GetValue(MailHeader.HeaderKeys.hkFileGUID) + "]";

                    // Master record under the firm code, described by the summary text; detail
                    // rows attach to Id_D.
                    int Id_D = iSignFile.AddFile_M(_Ctx.FirmCode,
                        mess, now, -1);

                    // Set only after the master record exists.
                    _mess = mess;

                    MemoryStream ms = new MemoryStream(docBody);
                    ZipInputStream inputStream = new ZipInputStream(ms);
                    try
                    {
                        int id_file_d = 0;
                        byte[] data = null;
                        // CanRead stays true while the stream is open, so the loop actually ends
                        // at the null entry.
                        while (ms.CanRead)
                        {

                            ZipEntry theEntry = inputStream.GetNextEntry();
                            if (theEntry == null)
                            {
                                break;
                            }

                            // Each entry is read fully into data; after the loop, data holds the
                            // last entry, which is parsed below.
                            using (MemoryStream entryData = new MemoryStream())
                            {
                                inputStream.CopyTo(entryData);
                                data = entryData.ToArray();
                            }

                            // A signature is attached to the most recent data entry through
                            // id_file_d, so each data file must come before its ".P7S" in the
                            // archive; a signature that comes first goes to id 0.
                            if (theEntry.Name.ToUpper().EndsWith(").P7S")) //подпись
                            {
                                iSignFile.UpdateState(id_file_d, (int)SignFile_D.State.kvSended);
                                iSignFile.AddP7S(id_file_d, data);
                            }
                            else //данные
                            {
                                // Each data entry becomes a detail row under Id_D in state
                                // kvSended, and its id is kept for the next signature.
                                id_file_d = iSignFile.AddFile_D(Id_D, theEntry.Name, data, (int)SignFile_D.State.kvSended);
                            }

                            inputStream.CloseEntry();
                        }
                        // Delivery text is built from the DocPOST template with eight arguments in
                        // this order.
                        string oper = string.Format(ZvitSharedResource.DocPOST, new object[]
                        {
                                header.GetValue(MailHeader.HeaderKeys.hkSenderSubj),
                                header.GetValue(MailHeader.HeaderKeys.hkFromName),
                                header.GetValue(MailHeader.HeaderKeys.hkFromMailBox),
                                _Ctx.FirmEDRPOU,
                                _Ctx.FirmName,
                                now.ToShortDateString(),
                                now.ToShortTimeString(),
                                header.GetValue(MailHeader.HeaderKeys.hkFileGUID)
                        });

                        var parsedMessage = new StringBuilder();
                        OpInfo opInfo;
                        // Parses the bytes of the last archive entry; the signer list is built
                        // only when that parse finds signers.
                        MessageParsing.DocOpParser.ParseOpBlock(data, false, out opInfo, false, false);
                        if (opInfo.Signers.Count != 0)
                        {
                            parsedMessage.AppendLine("");
                            parsedMessage.AppendLine("Підписи:");
                            var timeStampCounter = 0;
                            foreach (var signer in opInfo.Signers)
                            {
                                parsedMessage.AppendLine("- " + signer.Title + " [" + signer.DRFO + "] " + signer.Name);
                                // Time stamps are matched to signers by position; a signer past
                                // the end of TimeStamps, or with DateTime.MinValue, gets no stamp
                                // line.
                                if (timeStampCounter < opInfo.TimeStamps.Count)
                                {
                                    var stamp = opInfo.TimeStamps[timeStampCounter];
                                    if (stamp != DateTime.MinValue)
                                    {
                                        parsedMessage.Append("Позначка часу: ");
                                        parsedMessage.AppendLine(stamp.ToString("dd.MM.yyyy HH:mm"));
                                    }
                                }
                                timeStampCounter++;
                            }
                        }

                        // The stored operation text is the template text followed by the signer
                        // list.
                        iSignFile.AddOper(Id_D, header.GetValue(MailHeader.HeaderKeys.hkFileGUID),
                            (int)SignFile_OP.Type.opDelivered, oper + parsedMessage.ToString());

                        // Looks up the delivered operation just added so it can be marked unread.
                        int OPER_id = iSignFile.GetOPER_id(header.GetValue(MailHeader.HeaderKeys.hkFileGUID),
                            (int)SignFile_OP.Type.opDelivered);

                        string dbID = string.Empty;
                        dbID = header.GetValue(MailHeader.HeaderKeys.hkDBID, string.Empty);
                        ObjHelper.GetReps.MarkDocOpUnreaded(UreadDocType.Document,
                            OPER_id,
                            DocSendStt.SSD_CRYPSIGN,
                            dbID);

                    }
                    finally
                    {
                        // Streams are closed even when parsing throws, but the exception still
                        // reaches the outer catch while rows already added stay stored.
                        inputStream.Close();
                        inputStream.Dispose();
                        ms.Close();
                        ms.Dispose();
                    }

                    //отправка квитанции о получении
                    string dataFileKvtName = dataName + ".CRFKVT";
                    // Receipt body is filled from the DocKvt template; the argument order must
                    // match its placeholders.
                    string dataKvtBody = string.Format(ZvitSharedResource.DocKvt, new object[] 
                    {
                            header.GetValue(MailHeader.HeaderKeys.hkSenderSubj),
                            header.GetValue(MailHeader.HeaderKeys.hkFromName),
                            header.GetValue(MailHeader.HeaderKeys.hkFromMailBox),
                            _Ctx.FirmEDRPOU, _Ctx.FirmName,
                            header.GetValue(MailHeader.HeaderKeys.hkToMailBox),
                            now.ToShortDateString(), now.ToShortTimeString(),
                            header.GetValue(MailHeader.HeaderKeys.hkFileGUID)
                    });
                    // The GUID is copied so the sender's ".CRFKVT" branch can find its file, and
                    // sender and recipient are swapped relative to the incoming header.
                    MailHeader hdrKvt = new MailHeader(false, gc.InteropMode == PrgInteropMode.old, (int)MailHeader.HeaderVersion.HTX)
                    {
                        { MailHeader.HeaderKeys.hkFileGUID, header.GetValue(MailHeader.HeaderKeys.hkFileGUID) },
                        { MailHeader.HeaderKeys.hkFromEdrpou, _Ctx.FirmEDRPOU },
                        { MailHeader.HeaderKeys.hkSenderSubj, _Ctx.FirmEDRPOU },
                        { MailHeader.HeaderKeys.hkFromName, _Ctx.FirmName },
                        { MailHeader.HeaderKeys.hkFromMailBox, header.GetValue(MailHeader.HeaderKeys.hkToMailBox) }
                    };
                    // The sender subject is the recipient EDRPOU unless it is shorter than 8
                    // characters; for example "1234" falls back to hkFromEdrpou.
                    string edrpou = header.GetValue(MailHeader.HeaderKeys.hkSenderSubj);
                    if (edrpou.Length < 8)
                        edrpou = header.GetValue(MailHeader.HeaderKeys.hkFromEdrpou);
                    hdrKvt.HdrKvtDocType = MailHeader.KvtDocType.Kvt;
                    hdrKvt.Add(MailHeader.HeaderKeys.hkToEdrpou, edrpou);
                    hdrKvt.Add(MailHeader.HeaderKeys.hkToName, header.GetValue(MailHeader.HeaderKeys.hkFromName));
                    hdrKvt.Add(MailHeader.HeaderKeys.hkToMailBox, header.GetValue(MailHeader.HeaderKeys.hkFromMailBox));
                    hdrKvt.Add(MailHeader.HeaderKeys.hkDTSend, now.ToString(DateTimeFormat));
                    hdrKvt.Add(MailHeader.HeaderKeys.hkSWVersion, "WIN");

                    // The wire form is the header block followed by the body in Windows-1251.
                    byte[] bHdrKvt = hdrKvt.GetBlock();
                    byte[] bDataKvt = Encoding.GetEncoding(1251).GetBytes(dataKvtBody);
                    // For a 200-byte header and a 500-byte body, bKvt has 700 bytes, with the body
                    // starting at offset 200.
                    byte[] bKvt = new byte[bHdrKvt.Length + bDataKvt.Length];
                    bHdrKvt.CopyTo(bKvt, 0);
                    bDataKvt.CopyTo(bKvt, bHdrKvt.Length);

                    // Sent back to the sender's mailbox with card code 0.
                    mailAnswTransport.SendAnswKvt(header.GetValue(MailHeader.HeaderKeys.hkFromMailBox),
                        dataFileKvtName,
                        bKvt, MailAddrType.MailBox, false, 0);

                    // Reached only if storing, parsing and sending all succeeded.
                    ret = 0;
                }
                catch
                {
                    // On any failure the summary is cleared so EndProcess does not report the
                    // package; ret stays -1.
                    _mess = string.Empty;
                }
            }




            return ret;
        }


        /// <summary>
        /// После отправки письма
        /// </summary>
        /// <param name="header">Заголовок</param>
        public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
        {
        }

    }
}
