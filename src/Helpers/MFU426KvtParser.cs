/*
 * Parses the XML receipt returned for an MFU426 file into a file-level error code and text, a list
 * of per-row errors and a row count, and renders them as a readable report. Parse builds a new
 * instance whose constructor runs ParseKvt once. ToString then reads the parsed fields and looks
 * up error names through the IAccOpenClose object taken from DMFEnvironment.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;
using ZvitBankDInterface;
using DMF.Config;
using System.IO;

namespace ZvitShared.Helpers
{
    // Разбор протокола
    public class MFU426KvtParser
    {
        // Код(номер) ошибки ФК ОК
        public int FileError = 0;
        // Комментарий расшифровывающий ошибку ФК
        public string FileErrorText = string.Empty;
        // Код(номер) ошибки MFU426
        public List<RecordError> RecordErrors = new List<RecordError>();

        // Количество записей
        public int RowsCount = 0;

        /// <summary>
        /// Never returns null. Malformed XML gives an instance with no errors, whose ToString then
        /// reports success.
        /// </summary>
        public static MFU426KvtParser Parse(string text)
        {
            return new MFU426KvtParser(text);
        }

        private MFU426KvtParser(string text)
        {
            ParseKvt(text);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            IAccOpenClose err = DMFEnvironment.GetObject<IAccOpenClose>();

            // A file-level text, when present, is shown in place of the numeric file error. The
            // code is printed with its directory name only when that text is empty.
            if (!string.IsNullOrEmpty(FileErrorText))
            {
                sb.Append(FileErrorText);
                sb.Append("\r\n\r\n");
            }
            else
                if (FileError != 0)
                {
                    sb.Append("Помилка: ");
                    if (!string.IsNullOrEmpty(FileErrorText))
                        sb.Append(FileErrorText);
                    else
                    {
                        sb.Append(FileError.ToString());
                        sb.Append(" ");
                        sb.Append(err.GetErrorName(FileError.ToString()));
                    }
                    sb.Append("\r\n\r\n");
                }

            foreach (RecordError rec in RecordErrors)
            {
                sb.Append("Запис №: ");
                sb.Append(rec.RecNo.ToString());
                sb.Append(", помилка: ");
                sb.Append(rec.Error.ToString());
                sb.Append(" ");
                // When a row carries its own error text, it is used rather than the name from
                // the error directory.
                if (!string.IsNullOrEmpty(rec.ErrorText))
                    sb.Append(rec.ErrorText);
                else 
                    sb.Append(err.GetErrorName(rec.Error.ToString()));
                sb.Append("\r\n");
            }
            // The success message appears only when nothing was written and FileError is zero, so
            // a failed file never yields it.
            if (sb.Length == 0 && FileError == 0)
                sb.Append("Рахунки узято на облік");

            return sb.ToString();
        }

        private void ParseKvt(string text)
        {
            // Fields are reset first, and XML that cannot be loaded leaves them at these values.
            FileError = 0;
            FileErrorText = string.Empty;
            RecordErrors.Clear();
            XmlDocument doc;
            XmlNode node;
            XmlNodeList nodes;
            try
            {
                doc = new XmlDocument();
                using (StringReader sr = new StringReader(text))
                {
                    XmlUtils.Load(doc, sr);
                }
            }
            catch
            {
                return;
            }

            node = doc.SelectSingleNode("/DECLAR/DECLARBODY/RESPONSE_TEXT");
            if (node != null && node.FirstChild != null)
            {
                FileErrorText = node.FirstChild.Value;
                if (FileErrorText == null)
                    FileErrorText = string.Empty;
            }

            // A missing or non-numeric PROC_FILE_ERROR_CODE ends parsing here, so rows and the
            // record count are not read. TryParse sets FileError to 0 when the text is not a
            // number.
            node = doc.SelectSingleNode("/DECLAR/DECLARBODY/PROC_FILE_ERROR_CODE");
            if (node == null || node.FirstChild == null || !int.TryParse(node.FirstChild.Value, out FileError))
                return;

            nodes = doc.SelectNodes("/DECLAR/DECLARBODY/ROWS");
            if (nodes != null && nodes.Count > 0)
            {
                foreach (XmlNode n in nodes)
                {
                    // Each ROWS node yields one RecordError. A missing ROWNUM_FILE_ISH or
                    // ERROR_CODE leaves that field as constructed, and a non-numeric one sets it
                    // to 0.
                    RecordError e = new RecordError();

                    node = n.SelectSingleNode("ROWNUM_FILE_ISH");
                    if (node != null && node.FirstChild != null)
                        int.TryParse(node.FirstChild.Value, out e.RecNo);

                    node = n.SelectSingleNode("ERROR_CODE");
                    if (node != null && node.FirstChild != null)
                        int.TryParse(node.FirstChild.Value, out e.Error);

                    RecordErrors.Add(e);
                }
            }
            else
            {
                //Проверим, может это информация по ошибке обработки
                //по ЕГРПОУ
                nodes = doc.SelectNodes("/DECLAR/DECLARBODY/T1RXXXXG1S");
                // Each T1RXXXXG1S text is appended to FileErrorText with a line break, after any
                // RESPONSE_TEXT already stored there. This is read only when there are no ROWS
                // nodes.
                if (nodes != null && nodes.Count > 0)
                {                    
                    foreach(XmlNode n in nodes)
                    {
                        if (n != null && n.FirstChild != null)
                        {
                            if (FileErrorText == null)
                                FileErrorText = string.Empty;
                            FileErrorText += n.FirstChild.Value + "\r\n";
                        }
                    }
                }
            }

            // A missing PROC_FILE_QTREC leaves RowsCount at 0 from its initializer, and
            // non-numeric text also gives 0.
            node = doc.SelectSingleNode("/DECLAR/DECLARBODY/PROC_FILE_QTREC");
            if (node != null && node.FirstChild != null)
                int.TryParse(node.FirstChild.Value, out RowsCount);
        }
    }
}
