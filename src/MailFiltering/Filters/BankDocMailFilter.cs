/*
 * Unpacks a ZIP package carried in an outer mail message and hands each archive entry, one at a
 * time, to the GovKvtFilter found among the sibling processors. SetListMailProcessor must supply
 * the list before BeginProcess runs, because BeginProcess stores the first GovKvtFilter in a field
 * that ProcessMessage then reuses. ProcessMessage accepts only outer PAK_DOC messages whose file
 * name has a ZIP extension. For each entry it copies the mail header, rewrites FINKVT, KVTNUM and
 * FILENAME from characters of the entry name, and forwards the entry bytes. A failed check, a
 * failed entry or an exception yields -1; otherwise the result is 0.
 */
using System.Collections.Generic;
using System.IO;
using DMF.Config;
using ZvitInterface.Mail;
using ICSharpCode.SharpZipLib.Zip;

namespace ZvitShared.MailFiltering.Filters
{
    class BankDocMailFilter : IMailProcessor
    {
        #region Members

        private Helpers.Ctx _Ctx;
        /// <summary>
        /// Set only by BeginProcess, and while it stays null ProcessMessage declines every message
        /// with -1.
        /// </summary>
        GovKvtFilter govKvtFilter = null;
        private List<IMailProcessor> _ListMailProcessor;
        #region IMailProcessor Members

        public void Init(Helpers.Ctx context)
        {
            _Ctx = context;
        }

        public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
        {
            _ListMailProcessor = ListMailProcessor;
        }

        public void BeginProcess(IMailReceivePrt mailProto)
        {
            // Iterating a null list throws, so SetListMailProcessor must run first. Only the first
            // GovKvtFilter is kept, and if there is none the field keeps whatever value it had
            // before.
            foreach (var MailProcessor in _ListMailProcessor)
            {
                if (MailProcessor is GovKvtFilter)
                {
                    this.govKvtFilter = MailProcessor as GovKvtFilter;
                    return;
                }
            }
        }

        public void EndProcess(IMailReceivePrt mailProto)
        {

        }

        public long ProcessMessage(
            ZvitInterface.ZMailFile mf,            // объект для работы с загруженным из транспорта файлом
            string dataFileName,
            ZvitInterface.ExchangeMsgWay exchangeMsgWay,
            MailHeader header,                      // заголовок
            byte[] body,                            // тело письма
            byte[] docBody,                         // тело док-та - без EDI-контейнера   
            IMailReceivePrt mailProto,              // протокол, для вывода инфы, может быть null
            IMailAnswTransport mailAnswTransport,    // транспорт для почтового ответа
            ZvitShared.EDI.EDIMessage EDIMessage)            // EDI-message
        {
            #region Check

            if (header.HdrStType != MailHeader.StType.MailOuterMessage)
                return -1;

            if (header.HdrKvtDocType != MailHeader.KvtDocType.PAK_DOC)
                return -1;

            if (docBody.Length < 5) return -1;

            if (govKvtFilter == null)
                return -1;

            // The name comes from the FILENAME header, falling back to dataFileName. The test is a
            // substring match on the upper-cased extension, so ".zip" and ".Zip" both pass.
            if (!Path.GetExtension(header.GetValue(MailHeader.HeaderKeys.FileName, dataFileName)).ToUpper().Contains("ZIP"))
                return -1;

            #endregion

            try
            {
                using (MemoryStream zippedstream = new MemoryStream(docBody))
                {
                    ZipFile zip = new ZipFile(zippedstream);
                    if (zip.Count > 0 && zippedstream.CanRead)
                    {
                        foreach (ZipEntry zje in zip)
                        {
                            Stream st = zip.GetInputStream(zje);

                            using (MemoryStream ms = new MemoryStream())
                            {
                                // Copies the entry in chunks of up to 1 MiB until Read returns
                                // zero bytes.
                                while (st.CanRead)
                                {
                                    byte[] bytesTmp = new byte[1024 * 1024];
                                    int num = st.Read(bytesTmp, 0, bytesTmp.Length);
                                    if (num <= 0)
                                        break;
                                    ms.Write(bytesTmp, 0, num);
                                }

                                var zippedFileName = zje.Name;
                                var zippedOrigFileName = zje.Name;
                                MailHeader newHeader = new MailHeader();
                                // Each entry gets its own copy of the incoming header, so the
                                // edits below never reach the original header and do not carry
                                // over between entries.
                                foreach (var kvt in header)
                                {
                                    if (newHeader.ContainsKey(kvt.Key))
                                        newHeader[kvt.Key] = kvt.Value;
                                    else
                                        newHeader.Add(kvt.Key, kvt.Value);
                                }

                                // The third character of the entry name picks the receipt values,
                                // which are written only when the key already exists: '1' gives
                                // FINKVT 0 and KVTNUM 1, and '2' gives FINKVT 1 and KVTNUM 2.
                                if (zippedFileName[2] == '1')
                                {
                                    if (newHeader.ContainsKey("FINKVT"))
                                        newHeader["FINKVT"] = "0";
                                    if (newHeader.ContainsKey("KVTNUM"))
                                        newHeader["KVTNUM"] = "1";
                                }

                                if (zippedFileName[2] == '2')
                                {
                                    if (newHeader.ContainsKey("FINKVT"))
                                        newHeader["FINKVT"] = "1";
                                    if (newHeader.ContainsKey("KVTNUM"))
                                        newHeader["KVTNUM"] = "2";
                                }

                                // A second character of R, D or M with a third character of '0'
                                // gives KVTNUM 3. For example, "XR0ABC.XML" gets FINKVT 0, KVTNUM
                                // 3 and, below, FILENAME "@F0ABC.XML".
                                if (zippedFileName[1] == 'R' || zippedFileName[1] == 'D' || zippedFileName[1] == 'M')
                                {
                                    if (zippedFileName[2] == '0')
                                    {
                                        if (newHeader.ContainsKey("FINKVT"))
                                            newHeader["FINKVT"] = "0";
                                        if (newHeader.ContainsKey("KVTNUM"))
                                            newHeader["KVTNUM"] = "3";
                                    }
                                }
                                // The second character selects one of four prefixes that replace
                                // the first three characters. Any other letter leaves the entry
                                // name unchanged, but FILENAME is still overwritten with it.
                                if (zippedFileName[1] == 'R' || zippedFileName[1] == 'F')
                                    zippedOrigFileName = "@F0" + zippedOrigFileName.Substring(3);

                                else if (zippedFileName[1] == 'P' || zippedFileName[1] == 'D')
                                    zippedOrigFileName = "@P0" + zippedOrigFileName.Substring(3);

                                else if (zippedFileName[1] == 'W' || zippedFileName[1] == 'V')
                                    zippedOrigFileName = "@V0" + zippedOrigFileName.Substring(3);
                                else if (zippedFileName[1] == 'H' || zippedFileName[1] == 'M')
                                    zippedOrigFileName = "@H0" + zippedOrigFileName.Substring(3);
                                newHeader["FILENAME"] = zippedOrigFileName;

                                byte[] pMailBody = ms.ToArray();
                                ZvitInterface.MessageParsingData.OpInfo pKvtEdrpouRcvInfo;
                                // The raw entry bytes are passed on as the body and the parsed
                                // operation block as the document body. The unchanged entry name
                                // goes in as dataFileName, while FILENAME holds the rewritten one.
                                byte[] opBlock = ZvitShared.MessageParsing.DocOpParser.ParseOpBlock(pMailBody, false, out pKvtEdrpouRcvInfo, true, false);
                                // A negative result stops at this entry and returns -1. Later
                                // entries are left unprocessed, and earlier ones have already been
                                // forwarded.
                                if (this.govKvtFilter.ProcessMessage(mf, zippedFileName, exchangeMsgWay, newHeader, pMailBody, opBlock, mailProto, mailAnswTransport, EDIMessage) < 0)
                                    return -1;
                            }
                        }
                    }
                    return 0;
                }
            }
            catch (System.Exception exc)
            {
                // Exceptions from reading the archive, from entry names shorter than three
                // characters, or from the downstream filter are logged and reported as -1.
                Logger.LogException("BankDocMailFilter.ProcessMessage", exc);
                return -1;
            }
        }

        public void AfterSendMessage(ZvitInterface.MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
        {
        }

        #endregion

        #endregion

    }
}
