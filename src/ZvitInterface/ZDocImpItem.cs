using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZvitInterface
{
    /// <summary>
    /// The result of importing one document file, and the helpers for the files the import reads
    /// (universal XML: /ZVIT/ORG/CARD with FIELDS, DOCUMENT and DOCKVT).
    /// </summary>
    [Serializable]
    public class ZDocImpItem
    {
        public const string UNIXML_ROOT = "ZVIT";
        public const string UNIXML_SENDSTT = "SENDSTT";
        public const string UNIXML_FILENAME = "FILENAME";
        public const string UNIXML_SIGNFILE = "SIGNFILE";
        public const string UNIXML_ISPDF = "ISPDF";
        public const string UNIXML_CADES = "CADES";
        public const string UNIXML_VALUE = "VALUE";

        private static readonly Regex _NBU2GNAUName = new Regex(@"^@[A-Z][0-9A-Z]{6,}$", RegexOptions.IgnoreCase);

        public long pImpFilesCardCode { get; set; }
        public long pImpFilesIdForm { get; set; }
        public string pImpFilesFormCharCode { get; set; }
        public string pImpFilesDocName { get; set; }
        public string pImpFilesFileName { get; set; }
        /// <summary>Card of the same document found already stored (a duplicate); 0: none.</summary>
        public long pExistingCardCode { get; set; }
        public DateTime pImpFilesPerDate { get; set; }
        /// <summary>An EPeriodType value.</summary>
        public int pImpFilesPerType { get; set; }
        public DateTime pImpFilesCreateDate { get; set; }
        public DocImpCancelled pImpFilesCancelled { get; set; }
        /// <summary>1 when the import failed.</summary>
        public int pImpFilesIsError { get; set; }
        public bool pImpFilesIsErrorAccessDenied { get; set; }
        /// <summary>The same document was already in the archive.</summary>
        public bool pImpFileArchivedDuplicate { get; set; }
        public long pFileUID { get; set; }
        public string pImpProtocol { get; set; }
        public DocMoveType pDocMoveType { get; set; }
        public string DocId { get; set; }
        public DateTime? DocDate { get; set; }
        public string Dog_Name { get; set; }
        public string Dog_Num { get; set; }
        public DateTime? Dog_Date { get; set; }
        public bool PacketSaved { get; set; }
        /// <summary>Journal operations the import created.</summary>
        public List<long> CreatedOperations { get; set; }
        public List<string> ErrorList { get; set; } = new List<string>();
        public List<string> WarningList { get; set; } = new List<string>();

        public bool HasError
        {
            get { return pImpFilesIsError == 1 || (ErrorList != null && ErrorList.Count > 0); }
        }

        /// <summary>The stream holds universal XML (its root element is ZVIT). The position is kept.</summary>
        public static bool CheckIsStreamUniXML(Stream stream)
        {
            long pos = stream.Position;
            try
            {
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                    return reader.MoveToContent() == XmlNodeType.Element && reader.Name == UNIXML_ROOT;
            }
            catch (XmlException)
            {
                return false;
            }
            finally
            {
                stream.Position = pos;
            }
        }

        /// <summary>The data is universal XML with a card (/ZVIT/ORG/CARD).</summary>
        public static bool CheckUniXMLFormat(byte[] data)
        {
            if (data == null || data.Length == 0)
                return false;
            try
            {
                var xml = new XmlDocument();
                using (var ms = new MemoryStream(data))
                    xml.Load(ms);
                return xml.SelectSingleNode("/" + UNIXML_ROOT + "/ORG/CARD") != null;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fills each key of <paramref name="values"/> with the text of the first element of that name in the
        /// universal XML of the stream; the position of the stream is kept. Reports whether the card is of a
        /// form FZ6 or ZSG (by its CHARCODE).
        /// </summary>
        public static void PreloadUNIXmlValuesFromStream(Dictionary<string, string> values, Stream stream, ref bool isFZ6, ref bool isZSG)
        {
            Dictionary<string, string> found = ReadUniXmlValues(values.Keys, stream);
            foreach (var kv in found)
                values[kv.Key] = kv.Value;
            string charCode = Get(found, "CHARCODE") ?? Get(ReadUniXmlValues(new[] { "CHARCODE" }, stream), "CHARCODE");
            isFZ6 = charCode != null && charCode.StartsWith("FZ6", StringComparison.OrdinalIgnoreCase);
            isZSG = charCode != null && charCode.StartsWith("ZSG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// As the other overload; also gives the form's version and subversion (C_DOC_VER, C_DOC_SUB; 0 when
        /// absent) and whether the card asks for the tax service's and the event service's status
        /// (TAXSRVSTATUS, EVENTSRVSTATUS set to 1 or true).
        /// </summary>
        public static void PreloadUNIXmlValuesFromStream(Dictionary<string, string> values, Stream stream, out int docVer, out int docSub, out bool taxSrvStatus, out bool eventSrvStatus)
        {
            var keys = new List<string>(values.Keys) { "C_DOC_VER", "C_DOC_SUB", "TAXSRVSTATUS", "EVENTSRVSTATUS" };
            Dictionary<string, string> found = ReadUniXmlValues(keys, stream);
            foreach (string key in new List<string>(values.Keys))
                if (found.TryGetValue(key, out string value))
                    values[key] = value;
            int.TryParse(Get(found, "C_DOC_VER"), out docVer);
            int.TryParse(Get(found, "C_DOC_SUB"), out docSub);
            taxSrvStatus = IsTrue(Get(found, "TAXSRVSTATUS"));
            eventSrvStatus = IsTrue(Get(found, "EVENTSRVSTATUS"));
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            return values.TryGetValue(key, out string value) ? value : null;
        }

        private static bool IsTrue(string value)
        {
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, string> ReadUniXmlValues(IEnumerable<string> keys, Stream stream)
        {
            var wanted = new HashSet<string>(keys);
            var found = new Dictionary<string, string>();
            long pos = stream.Position;
            try
            {
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                {
                    while (found.Count < wanted.Count && reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && wanted.Contains(reader.Name) && !found.ContainsKey(reader.Name) && !reader.IsEmptyElement)
                        {
                            string name = reader.Name;
                            found[name] = reader.ReadElementContentAsString();
                        }
                    }
                }
            }
            finally
            {
                stream.Position = pos;
            }
            return found;
        }

        /// <summary>The items of the first sequence, then those of the second.</summary>
        public static IEnumerable<T> CombineIterators<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            foreach (T item in first)
                yield return item;
            foreach (T item in second)
                yield return item;
        }

        /// <summary>The blocks one after another in one buffer; null blocks are skipped.</summary>
        public static byte[] ConcatenateBlocks(params byte[][] blocks)
        {
            int length = 0;
            foreach (byte[] block in blocks)
                length += block?.Length ?? 0;
            byte[] result = new byte[length];
            int offset = 0;
            foreach (byte[] block in blocks)
            {
                if (block == null)
                    continue;
                Buffer.BlockCopy(block, 0, result, offset, block.Length);
                offset += block.Length;
            }
            return result;
        }

        public static void CopyStream(Stream source, Stream destination, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize > 0 ? bufferSize : 81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                destination.Write(buffer, 0, read);
        }

        /// <summary>A file of the bank's account notifications for the tax service (an '@' name without extension).</summary>
        public static bool IsNBU2GNAUFileName(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && _NBU2GNAUName.IsMatch(fileName);
        }

        /// <summary>The XML form of such a file (the same name with the extension .XML).</summary>
        public static bool IsNBU2GNAUXmlFileName(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && string.Equals(Path.GetExtension(fileName), ".XML", StringComparison.OrdinalIgnoreCase)
                && _NBU2GNAUName.IsMatch(Path.GetFileNameWithoutExtension(fileName));
        }
    }
}
