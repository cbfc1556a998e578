/*
 * Holds a tree of typed message records and converts it to and from a length-prefixed binary
 * container. Records hang under a root node of type Unknown by matching each record's ParentID to
 * another record's ID: AddNode does the lookup, and BuildTree repeats it until every record from a
 * flat list is placed. ToBlock writes the container marker, a version header and then each record
 * in pre-order as a data marker, a key=value header in code page 1251 and a body. FromStream reads
 * the same layout back into a flat list before building the tree. The extension method fills a
 * message with signature images and attachments under one parent ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using ZvitData;
using ZvitInterface.UniCrypt;
using ZvitInterface.Mail;




namespace ZvitShared.EDI
    {
    /// <summary>
    /// Контейнер переданных сообщений.
    /// </summary>
    public class EDIMessage
        {
		/// <summary>
		/// Members go into the stream by name (TYPE=EDI_XML) and are read back by parsing that
		/// name, so renaming a member makes older containers read as Unknown; Unknown is the root's
		/// type, and nodes of that type are never written.
		/// </summary>
		public enum MsgItemType
                {
                Unknown = 0,
                GOV_XML = 1,
                MEDOC_XML = 2,
                EDI_XML = 3,
                DOC_SIGN_IMAGE = 4,
                DOC_IMAGE = 5,
                DOC_ATTACHMENT = 6,
                DOC_ATTACHMENT_SIGN = 7,
                GOV_KVT = 8,
                MEDOC_KVT = 9,
                EDI_KVT = 10,
                DOC_PACKAGE = 11,
                TEMPLATE = 12,
                TEMPLATEXSD = 13,
                TEMPLATEPDF = 14,
                ACTIONS = 15,
                PROTO = 16,
                }

        /// <summary>
        /// Тип документа.
        /// </summary>
        public PtnDocType DocType { get; set; }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public EDIMessage()
            {
            }
        /// <summary>
        /// Конструктор. Инициализирует контент неоднородных данных. Строит дерево сообщений.
        /// </summary>
        /// <param name="initialContents">Список с сообщениями для начальной инициализации дерева.</param>
        public EDIMessage(List<MsgItem> initialContents)
            {
            // BuildTree removes each placed record from the list, so the caller's list is empty
            // afterwards, and a list whose links cannot all be resolved throws.
            BuildTree(initialContents);
            }
        /// <summary>
        /// Конструктор. Добавляет сообщение в дерево.
        /// </summary>
        /// <param name="item">Сообщение.</param>
        public EDIMessage(MsgItem item)
            {
            // Only the root exists yet, so the item is stored only if its ParentID is null or
            // equal to its own ID; otherwise AddNode returns false and nothing is added.
            AddNode(item, _MessageRoot);
            }
        /// <summary>
        /// Конструктор. Десериализует массив в дерево сообщений.
        /// </summary>
        /// <param name="block">Массив байтов с данными.</param>
        public EDIMessage(byte[] block)
            {
            // The bool result is not checked, so a block that fails to parse leaves an empty tree,
            // while a broken parent link still throws from BuildTree.
            FromBlock(block);
            }
        /// <summary>
        /// Метод для доступа к корневому объекту дерева сообщений.
        /// </summary>
        public MsgItem MessageRoot
            {
            get
                {
                return _MessageRoot;
                }
            }
        /// <summary>
        /// Корневой объект дерева сообщений.
        /// </summary>
        private MsgItem _MessageRoot = new MsgItem(MsgItemType.Unknown);
        /// <summary>
        /// Очищает контент дерева сообщений.
        /// </summary>
        public void Clear()
            {
            // Replaces the root instead of emptying its list, so a MsgItem taken earlier from
            // MessageRoot keeps its old children.
            _MessageRoot = new MsgItem(MsgItemType.Unknown);
            }

        /// <summary>
        /// Записывает новый message в дерево
        /// </summary>
        /// <param name="type">тип сообщения</param>
        /// <param name="data">Внутреннее представление контента сообщения</param>
        public void AddItem(MsgItemType type, byte[] data)
            {
            AddItem(type, data, null);
            }
        /// <summary>
        /// Записывает новый message в дерево
        /// </summary>
        /// <param name="type">тип сообщения</param>
        /// <param name="data">Внутреннее представление контента сообщения</param>
        /// <param name="headerItems">Набор свойств сообщения</param>
        public void AddItem(MsgItemType type, byte[] data, Dictionary<string, string> headerItems)
            {
            // The new item has no ParentID, so it always lands directly under the root and gets a
            // generated ID when first read.
            AddNode(new MsgItem(type, data, headerItems, null), _MessageRoot);
            }

        /// <summary>
        /// Записывает новый message в дерево
        /// </summary>
        /// <param name="item">Сообщение</param>
        public void AddItem(MsgItem item)
            {
            // Placement follows item.ParentID: null or self-referencing goes under the root,
            // otherwise under the first node found depth-first with that ID; if none matches, the
            // item is not stored and no error is raised.
            AddNode(item, _MessageRoot);
            }


        /// <summary>
        /// Десериализует массив байтов в дерево сообщений.
        /// </summary>
        /// <param name="block">Массив байтов с данными.</param>
        /// <returns>True в случае успеха, инчае false.</returns>
        public bool FromBlock(byte[] block)
            {
            using (var ms = new MemoryStream(block))
                return FromStream(ms);
            }

        /// <summary>
        /// Reads from the stream's current position, so a container may start partway into a
        /// stream; length checks compare against ms.Length, and record offsets are kept as absolute
        /// positions.
        /// </summary>
        public bool FromStream(Stream ms)
            {
            // Clearing first means every early false return leaves the message empty rather than
            // half-filled.
            Clear();
            byte[] data = new byte[ZvitInterface.UniCrypt.UniCryptWrapper.cEDI_MEDOC_XCHG.Length];
            long startPos = ms.Position;
            // Reads the marker-sized prefix only to classify it, then rewinds so that the Seek
            // below skips the marker relative to the start position.
            if (ms.Read(data, 0, data.Length) != data.Length)
                {
                return false;
                }
            ms.Position = startPos;
            // Buffer_GetType must report type code 2000 for that prefix; any other value rejects
            // the stream.
            if ((int)UniCryptWrapper.Buffer_GetType(data) != 2000)
                {
                return false;
                }
            List<MsgItem> plainList = new List<MsgItem>();
            Encoding msgEncoding = Encoding.GetEncoding(1251);
            data = new byte[4];
            ms.Seek(ZvitInterface.UniCrypt.UniCryptWrapper.cEDI_MEDOC_XCHG.Length, SeekOrigin.Current);
            if (ms.Length - ms.Position < 4)
                {
                return false;
                }
            ms.Read(data, 0, 4);
            // The first length-prefixed block is the container header (ToBlock writes V=1 with
            // CRLF, 5 bytes); a negative length or one longer than what remains rejects the
            // stream.
            int blLength = BitConverter.ToInt32(data, 0);
            if (blLength < 0 || ms.Length - ms.Position < blLength)
                {
                return false;
                }
            Array.Resize(ref data, blLength);
            ms.Read(data, 0, data.Length);
            var hi = ParseParams(msgEncoding.GetString(data));
            if (ms.Length - ms.Position < 4)
                {
                return false;
                }
            // Consumes the 4-byte field that ToBlock writes as zero after the header; blLength is
            // replaced at the first record before it is used.
            ms.Read(data, 0, 4);
            blLength = BitConverter.ToInt32(data, 0);
            // Loops while more bytes remain than the data marker's length, so a tail no longer
            // than the marker is ignored and the method still returns true; each pass reads
            // marker, header length, header, body length and body.
            while (ms.Length - ms.Position > UniCryptWrapper.cEDI_DATA.Length)
                {
                // data may have shrunk to the header length above, so it is grown back to marker
                // size before the marker is read into it.
                if (data.Length < UniCryptWrapper.cEDI_DATA.Length)
                    {
                    Array.Resize(ref data, UniCryptWrapper.cEDI_DATA.Length);
                    }
                ms.Read(data, 0, UniCryptWrapper.cEDI_DATA.Length);
                for (int i = 0; i < UniCryptWrapper.cEDI_DATA.Length; i++)
                    {
                    // A byte that differs from cEDI_DATA means the stream is out of step with the
                    // record layout, and the whole parse fails.
                    if (data[i] != UniCryptWrapper.cEDI_DATA[i])
                        {
                        return false;
                        }
                    }
                if (ms.Length - ms.Position < 4)
                    {
                    return false;
                    }
                ms.Read(data, 0, 4);
                blLength = BitConverter.ToInt32(data, 0);
                if (blLength < 0 || ms.Length - ms.Position < blLength)
                    {
                    return false;
                    }
                // The buffer only ever grows, so GetString below passes blLength to ignore
                // leftover bytes from a longer earlier header.
                if (data.Length < blLength)
                    {
                    Array.Resize(ref data, blLength);
                    }
                ms.Read(data, 0, blLength);
                var dh = ParseParams(msgEncoding.GetString(data, 0, blLength));
                if (ms.Length - ms.Position < 4)
                    {
                    return false;
                    }
                MsgItemType itemType = MsgItemType.Unknown;
                // TYPE is upper-cased because Enum.TryParse is case-sensitive by default; a
                // missing or unmatched TYPE stays Unknown. Numeric text such as 3 also parses and
                // gives EDI_XML.
                if (dh.TryGetValue("TYPE", out string itemTypeString))
                    {
                    if (!Enum.TryParse(itemTypeString.ToUpper(), out itemType))
                        {
                        itemType = MsgItemType.Unknown;
                        }
                    }
                ms.Read(data, 0, 4);
                // itemStart is the absolute offset of the body, just past its length field; the
                // Seek at the end of the loop jumps to itemStart plus itemLength whether or not
                // the record was kept.
                int itemStart = (int)ms.Position;
                int itemLength = BitConverter.ToInt32(data, 0);
                if (itemLength < 0 || ms.Length - ms.Position < itemLength)
                    {
                    return false;
                    }
                // Unknown-type records are logged and dropped, and records without an ID key are
                // dropped without a log; the Seek below still skips past both.
                if (itemType == MsgItemType.Unknown)
                    {
                    DMF.Config.Logger.LogError("EDIMessage.FromBlock", "Unknown message type: " + itemTypeString);
                    }
                else if (dh.ContainsKey("ID"))
                    {
                    // A zero-length body makes ReadData return an empty array, and that record is
                    // kept in the tree.
                    byte[] itemData = ReadData(ms, itemStart, itemLength);
                    if (itemData != null)
                        {
                        // dh becomes the item's HeaderItems, so TYPE, ID and PARENT_ID stay in
                        // that dictionary as well as in Type, ID and ParentID.
                        var item = new MsgItem(itemType, itemData, dh, dh["ID"]);
                        if (dh.ContainsKey("PARENT_ID"))
                            {
                            item.ParentID = dh["PARENT_ID"];
                            }
                        plainList.Add(item);
                        }
                    }
                ms.Seek(itemStart + itemLength, SeekOrigin.Begin);
                }
            // Records were collected flat, and BuildTree now attaches children to parents whatever
            // order they had in the stream.
            BuildTree(plainList);
            return true;
            }

        /// <summary>
        /// Makes repeated passes over the list; each pass walks it from the end and removes every
        /// record AddNode can place. Example: for [A, C] with C.ParentID equal to A.ID, the first
        /// pass visits C first and fails because A is not placed yet, then places A under the root,
        /// and the second pass places C under A. A pass that places nothing, such as with a missing
        /// parent or a cycle, throws instead of looping forever.
        /// </summary>
        private void BuildTree(List<MsgItem> plainList)
            {
            while (plainList.Count > 0)
                {
                var currLevelLength = plainList.Count;
                for (var currNode = plainList.Count - 1; currNode >= 0; currNode--)
                    {

                    if (AddNode(plainList[currNode], _MessageRoot))
                        {
                        plainList.RemoveAt(currNode);
                        }
                    }
                if (plainList.Count == currLevelLength)
                    {
                    throw new Exception("Parsing fault: internal container links are broken");
                    }
                }
            }

        /// <summary>
        /// Добавляет элемент в структуру неоднородных данных.
        /// </summary>
        /// <param name="node">Добавленный объект.</param>
        /// <param name="parentNode">Принимающий объект.</param>
        /// <returns>True в случае успеха, инчае false.</returns>
        private bool AddNode(MsgItem node, MsgItem parentNode)
            {
            // The root-level test comes first and adds to _MessageRoot directly, not to
            // parentNode, so it gives the same result at any recursion depth.
            if ((node.ParentID == null) || (string.CompareOrdinal(node.ParentID, node.ID) == 0))
                {
                _MessageRoot.NestedItems.Add(node);
                return true;
                }
            // When parentNode is the root, reading its ID generates a random GUID, so a stored
            // ParentID does not match the root itself.
            if (string.CompareOrdinal(parentNode.ID, node.ParentID) == 0)
                {
                parentNode.NestedItems.Add(node);
                return true;
                }
            // Depth-first search in pre-order: the first node with a matching ID receives the
            // child, so with duplicate IDs the earliest one found wins.
            foreach (var currNode in parentNode.NestedItems)
                {
                if (AddNode(node, currNode))
                    {
                    return true;
                    }
                }
            return false;
            }
        /// <summary>
        /// Сериализует содержимое объекта в байтовый массив.
        /// </summary>
        /// <returns>Байтовый массив.</returns>
        public byte[] ToBlock()
            {
            using (var ms = new MemoryStream())
                {
                var msgEncoding = Encoding.GetEncoding(1251);
                // Layout: container marker, 4-byte header length, header text, 4-byte zero, then
                // one record per node. BitConverter writes integers in the platform's byte order,
                // and FromStream reads them back with BitConverter the same way.
                ms.Write(UniCryptWrapper.cEDI_MEDOC_XCHG, 0, UniCryptWrapper.cEDI_MEDOC_XCHG.Length);
                byte[] xcBlock;
                string codeMsg = "V=1\r\n";
                xcBlock = msgEncoding.GetBytes(codeMsg);
                ms.Write(BitConverter.GetBytes(xcBlock.Length), 0, 4);
                ms.Write(xcBlock, 0, xcBlock.Length);
                ms.Write(BitConverter.GetBytes(0), 0, 4);
                WriteDataR(ms, _MessageRoot);
                return ms.ToArray();
                }
            }

        /// <summary>
        /// Pre-order, so each parent record precedes its children in the stream.
        /// </summary>
        private void WriteDataR(MemoryStream ms, MsgItem node)
            {
            WriteData(ms, node);
            foreach (var currNode in node.NestedItems)
                {
                WriteDataR(ms, currNode);
                }
            }

        /// <summary>
        /// Разделяет строку пар ключ=значение по разделителю на словарь.
        /// </summary>
        /// <param name="str">Строка значений.</param>
        /// <returns>Словарь пар.</returns>
        private static Dictionary<string, string> ParseParams(string str)
            {
            var ret = new Dictionary<string, string>();
            // Splitting on both CR and LF with empty entries removed treats CRLF, a lone CR or a
            // lone LF as a line end and skips blank lines.
            foreach (var node in str.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                // Only the first '=' splits: A=b=c gives key A and value b=c. A line with no '='
                // or starting with '=' becomes a key with an empty value, so =x gives key =x.
                var index = node.IndexOf('=', 0);
                string key; string value;
                if (index > 0)
                    {
                    key = node.Substring(0, index);
                    value = index == (node.Length - 1) ? string.Empty : node.Substring(index + 1);
                    }
                else
                    {
                    key = node;
                    value = string.Empty;
                    }
                // A repeated key keeps its last value instead of throwing; WriteData emits TYPE,
                // ID or PARENT_ID twice when they are also in HeaderItems, as they are after
                // FromStream.
                if (ret.ContainsKey(key))
                    {
                    ret[key] = value;
                    }
                else
                    {
                    ret.Add(key, value);
                    }
                }
            return ret;
            }
        private static byte[] ReadData(Stream ms, int start, int length)
            {
            // Returns an empty array for an empty body, and null for a range past the stream's end.
            if ((start + length) > ms.Length)
                {
                return null;
                }
            var ret = new byte[length];
            ms.Seek(start, SeekOrigin.Begin);
            ms.Read(ret, 0, ret.Length);
            return ret;

            }

        private static void WriteData(MemoryStream ms, MsgItem node)
            {
            // Unknown nodes write nothing, which keeps the root out of the stream; WriteDataR
            // still writes their children.
            if (node.Type == MsgItemType.Unknown)
                {
                return;
                }
            StringBuilder params1 = new StringBuilder();
            params1.Append("TYPE=");
            params1.Append(node.Type);
            params1.Append("\r\n");
            params1.Append("ID=");
            // Reading ID generates and keeps a GUID if the node had none, so the written ID
            // matches what children's ParentID values hold.
            params1.Append(node.ID);
            params1.Append("\r\n");
            if (!String.IsNullOrEmpty(node.ParentID))
                {
                params1.Append("PARENT_ID=");
                params1.Append(node.ParentID);
                params1.Append("\r\n");
                }
            // Header items follow the fixed keys, so when ParseParams reads the header back, a
            // HeaderItems entry with the same key overrides the fixed one.
            if (node.HeaderItems != null)
                {
                foreach (var item in node.HeaderItems)
                    {
                    params1.Append(item.Key);
                    params1.Append('=');
                    params1.Append(item.Value);
                    params1.Append("\r\n");
                    }
                }
            if (!String.IsNullOrEmpty(node.FileName))
                {
                params1.Append(MailHeader.HeaderKeys.FileName);
                params1.Append("=");
                params1.Append(node.FileName);
                params1.Append("\r\n");
                }
            ms.Write(UniCryptWrapper.cEDI_DATA, 0, UniCryptWrapper.cEDI_DATA.Length);
            var strBuff = Encoding.GetEncoding(1251).GetBytes(params1.ToString());
            // The length counts encoded bytes, not characters; code page 1251 is single-byte, so
            // here the two are equal.
            ms.Write(BitConverter.GetBytes(strBuff.Length), 0, 4);
            ms.Write(strBuff, 0, strBuff.Length);
            // A null body is written as length 0, and FromStream then reads it as an empty body.
            if (node.Body == null)
                {
                ms.Write(BitConverter.GetBytes(0), 0, 4);
                }
            else
                {
                ms.Write(BitConverter.GetBytes(node.Body.Length), 0, 4);
                ms.Write(node.Body, 0, node.Body.Length);
                }
            }

        /// <summary>
        /// Элемент дерева сообщений.
        /// </summary>
        public class MsgItem : IComparable<MsgItem>
            {
            /// <summary>
            /// Тип сообщения.
            /// </summary>
            public MsgItemType Type;
            /// <summary>
            /// тело сообщения.
            /// </summary>
            public byte[] Body;
            /// <summary>
            /// Словарь характеристик сообщения.
            /// </summary>
            public Dictionary<string, string> HeaderItems;
            /// <summary>
            /// Имя файла
            /// </summary>
            public string FileName;
            /// <summary>
            /// Идентификатор сообщения.
            /// </summary>
            private string _ID;
            /// <summary>
            /// Идентификатор сообщения.
            /// </summary>
            public string ID
                {
                // On first read, assigns and keeps an upper-case 32-character hex GUID (format N,
                // no hyphens), so an item built without an ID has a fixed one once asked.
                get
                    {
                    if (_ID == null)
                        {
                        _ID = Guid.NewGuid().ToString("N").ToUpper();
                        }
                    return _ID;
                    }
                }
            /// <summary>
            /// Идентификатор родительского сообщения.
            /// </summary>
            public string ParentID;
            /// <summary>
            /// Коллекция подчиненных сообщений.
            /// </summary>
            public List<MsgItem> NestedItems = new List<MsgItem>();

            /// <summary>
            /// Leaves Body, HeaderItems and ParentID null; the root and the extension method use
            /// it, and the extension method fills those fields afterwards.
            /// </summary>
            public MsgItem(MsgItemType type)
            {
                this.Type = type;
            }

            /// <summary>
            /// Сконструировать объект сообщения без свойств.
            /// </summary>
            /// <param name="type">Тип сообщения.</param>
            /// <param name="msgBody">Тело сообщения.</param>
            public MsgItem(MsgItemType type, byte[] msgBody) : this(type, msgBody, null, null) { }
            /// <summary>
            /// Сконструировать объект сообщения.
            /// </summary>
            /// <param name="type">Тип сообщения.</param>
            /// <param name="msgBody">Тело сообщения.</param>
            /// <param name="headerItems">Словарь атрибутов сообщения.</param>
            /// <param name="id">Идентификатор сообщения.</param>
            public MsgItem(MsgItemType type, byte[] msgBody, Dictionary<string, string> headerItems, string id)
                {
                Type = type;
                Body = msgBody;
                HeaderItems = headerItems;
                _ID = id;
                }
            /// <summary>
            /// Реализация интерфейса IComparable
            /// </summary>
            public int CompareTo(MsgItem other)
                {
                // An item counts as a child when ParentID is set and differs from its own ID;
                // reading ID here may generate one.
                var mIntemIsChild = ((this.ParentID != null) && (String.CompareOrdinal(this.ID, this.ParentID) != 0));
                var oIntemIsChild = ((other.ParentID != null) && (String.CompareOrdinal(other.ID, other.ParentID) != 0));
                // Compares the other item's flag to this one's, so an ascending sort puts children
                // first: a child against a root-level item gives false.CompareTo(true), which is
                // -1.
                return oIntemIsChild.CompareTo(mIntemIsChild);
                }
            /// <summary>
            /// Добавляет подчиненное сообщение.
            /// </summary>
            /// <param name="other">Подчиненное сообщение.</param>
            public void AddNested(MsgItem other)
            {
                // Reading ID fixes this item's ID, so the child's ParentID stays valid when both
                // are written; WriteDataR writes the child after this item.
                other.ParentID = ID;
                NestedItems.Add(other);
            }

            }
        }
    public static class EdiMessageExtensions
        {
        /// <summary>
        /// Every record gets ParentID = parentId and goes through AddItem, so parentId must be null
        /// or the ID of a node already in msg, or the records are not stored. Images and
        /// attachments whose Data is null are skipped.
        /// </summary>
        public static void CreateEDIContainer(this EDIMessage msg, string parentId, IEnumerable<ZvitInterface.SignImageInfo> images, IEnumerable<ZvitInterface.RtfAppendixe> attachments)
            {
            if (images != null)
                foreach (var item in images)
                    {
                    if (item.Data != null)
                        {
                        EDIMessage.MsgItem im = new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_SIGN_IMAGE);
                        im.HeaderItems = new Dictionary<string, string>();
                        im.HeaderItems.Add("SIGNSTATE", ((int)item.SignState).ToString());
                        if (item.Name != null)
                            im.HeaderItems.Add("SIGNERNAME", item.Name);
                        if (item.Drfo != null)
                            im.HeaderItems.Add("DRFO", item.Drfo);
                        if (item.PosName != null)
                            im.HeaderItems.Add("SIGNERPOSNAME", item.PosName);
                        // SIDE is written only for values of zero or more.
                        if (item.Side > -1)
                            im.HeaderItems.Add("SIDE", item.Side.ToString());
                        im.Body = item.Data;
                        im.ParentID = parentId;
                        msg.AddItem(im);
                        }
                    }
            if (attachments != null)
                foreach (var item in attachments)
                    {
                    if (item.Data != null)
                        {
                        if (item.IsPDF)
                            {
                            // PDF attachments become DOC_IMAGE records, and the signed data
                            // replaces the raw file when a signature is present.
                            var im = new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_IMAGE);
                            im.ParentID = parentId;
                            im.HeaderItems = new Dictionary<string, string>();
                            im.HeaderItems["FILENAME"] = item.FileName;
                            im.Body = item.Sign?.DataWithSign ?? item.Data;
                            msg.AddItem(im);
                            }
                        else
                            {
                            var att = new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_ATTACHMENT);
                            att.HeaderItems = new Dictionary<string, string>();
                            att.HeaderItems.Add("FILENAME", item.FileName);
                            // Add would throw on a duplicate key, but these keys are distinct in a
                            // new dictionary; BATCH and APTYPE use the indexer and are written
                            // only when positive.
                            att.HeaderItems.Add("IMPDATE", item.ImpDate.ToString());
                            att.HeaderItems.Add("IDORG", item.IdOrg.ToString());
                            att.HeaderItems.Add("CARDCODE", item.CardCode.ToString());
                            if (item.Batch > 0)
                                att.HeaderItems["BATCH"] = item.Batch.ToString();
                            if (item.AppendixType > 0)
                                att.HeaderItems["APTYPE"] = ((int)item.AppendixType).ToString();
                            // With CAdES the signed file goes in the body. Without it, the raw
                            // file goes in the body and the signature goes in a nested record.
                            // That nested record has a null body when Sign is null, and so it is
                            // read back with an empty body.
                            if (item.CadesUsed) // передаем сразу с подписью прилагаемый файл
                                {
                                att.Body = item.Sign?.DataWithSign ?? item.Data;
                                }
                            else
                                {
                                att.Body = item.Data;
                                att.AddNested(new EDIMessage.MsgItem(EDIMessage.MsgItemType.DOC_ATTACHMENT_SIGN, item.Sign?.DataWithSign));
                                }
                            // AddNested set only the nested record's ParentID, so the attachment
                            // still goes under parentId while its signature record hangs under the
                            // attachment.
                            att.ParentID = parentId;
                            msg.AddItem(att);
                            }
                        }
                    }

            }

        }
    }
