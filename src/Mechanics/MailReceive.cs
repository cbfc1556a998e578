/*
 * Collects the results of receiving mail into a protocol: a list of operation and text entries,
 * certificate-keyed groups of files, and records of documents created or changed for the ERP side.
 * The Add methods append entries, and Exists checks whether an operation id is covered by an
 * entry, either directly or through a parsed-operation reference. AddFromPrt merges another
 * protocol into this one. RemoveNotDecrypted and ClearRegularItems split the entries by their
 * NotShowInRegularProto flag, each keeping the half the other drops.
 */
using System.Collections.Generic;
using System.Linq;
using ZvitInterface;
using ZvitShared.MailFiltering;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Items can be replaced through its setter, and the filter methods replace it with a new list,
    /// so a reference to Items taken earlier keeps pointing at the old list.
    /// </summary>
    public class MailRcvPrt : IMailReceivePrt
    {
        private List<IMailRcvPrtItem> _Items = new List<IMailRcvPrtItem>();

        /// <summary>
        /// Entries are keyed by string. When AddFromPrt meets a key that already exists, it appends
        /// the incoming Files to the stored entry's Files list instead of replacing the entry.
        /// </summary>
        public Dictionary<string, MailRcvPrtCertItem> CertProtoItems { get; }
            = new Dictionary<string, MailRcvPrtCertItem>();

        public List<IMailRcvModifiedItem> ModifiedDocs { get; }
            = new List<IMailRcvModifiedItem>();

        public MailRcvPrt()
        {
        }

        public void AddOperation(long opId)
        {
            // Operation entries get an empty caption, text and comment, and their ParsedOpId stays
            // zero.
            Items.Add(new MailRcvPrtItem(MailRcvPrtItemKind.Operation, opId, string.Empty, string.Empty));
        }

        public void AddOperation(long opId, string comment)
        {
            Items.Add(new MailRcvPrtItem(MailRcvPrtItemKind.Operation, opId, string.Empty, string.Empty, comment));
        }

        public void AddText(string caption, string text, string comment, bool isRegular)
        {
            // isRegular is inverted here. Passing false marks the entry NotShowInRegularProto, so
            // RemoveNotDecrypted drops it and ClearRegularItems keeps it.
            Items.Add(new MailRcvPrtItem(MailRcvPrtItemKind.Text, 0, caption, text, comment, !isRegular));
        }

        public void AddText(string caption, string text, long parsedOperId)
        {
            // Text entries always have OpId 0, so Exists can match them only through parsedOperId.
            // This overload leaves Comment null rather than empty.
            Items.Add(new MailRcvPrtItem(MailRcvPrtItemKind.Text, 0, caption, text, parsedOperId));
        }

        public void AddText(string caption, string text)
        {
            Items.Add(new MailRcvPrtItem(MailRcvPrtItemKind.Text, 0, caption, text));
        }

        public void AddText(string caption, string text, string comment)
        {
            Items.Add(new MailRcvPrtItem(MailRcvPrtItemKind.Text, 0, caption, text, comment));
        }
        public List<IMailRcvPrtItem> Items
        {
            get { return _Items; }
            set { _Items = value; }
        }

        public bool Exists(long operId)
        {
            foreach (var i in Items)
            {
                // Either field can match, so a text entry tied to an operation counts as that
                // operation. Every entry made by the Add methods has one of the two fields at
                // zero, so Exists(0) is true whenever Items is non-empty and false only for an
                // empty list.
                if (i.OpId == operId || operId == i.ParsedOpId) return true;
            }

            return false;
        }

        public bool IsCopyOfDocWithBrokenSignature { get; internal set; }

        public void AddNewDocForERP(long cardCode, string charCode, string docName)
        {
            ModifiedDocs.Add(new MailRcvModifiedItem(cardCode, charCode, docName));
        }

        public void AddModifiedDocForERP(long cardCode)
        {
            ModifiedDocs.Add(new MailRcvModifiedItem(cardCode));
        }

        public void AddFromPrt(MailRcvPrt prt)
        {
            Items.AddRange(prt.Items);
            // заменяем списком без дублей в ключе ответа
            foreach (var i in prt.CertProtoItems)
            {
                MailRcvPrtCertItem q;
                if (CertProtoItems.TryGetValue(i.Key, out q))
                {
                    q.Files.AddRange(i.Value.Files); // здесь не проверяется на повторы
                }
                else
                {
                    CertProtoItems.Add(i.Key, i.Value);
                }
            }

            // Modified-document records are appended without merging, so the same card code can
            // appear more than once.
            ModifiedDocs.AddRange(prt.ModifiedDocs);
        }

        public void RemoveNotDecrypted()
        {
            CertProtoItems.Clear();
            // Drops all certificate groups and every entry flagged NotShowInRegularProto, while
            // ModifiedDocs is left untouched.
            Items = Items.Where(i => !i.NotShowInRegularProto).ToList();
        }

        public void ClearRegularItems()
        {
            // Complement of RemoveNotDecrypted for Items: only flagged entries survive, and
            // CertProtoItems and ModifiedDocs are left as they are.
            Items = Items.Where(i => i.NotShowInRegularProto).ToList();
        }
    }

    /// <summary>
    /// One ERP document record. The three-argument constructor marks it new and sets a char code
    /// and a name. The one-argument constructor marks an existing card as modified and leaves
    /// CharCode and DocName null.
    /// </summary>
    public class MailRcvModifiedItem : IMailRcvModifiedItem
    {
        private long _CardCode;
        private bool _IsNew;
        private string _CharCode;
        private string _DocName;


        public MailRcvModifiedItem(long cardCode, string charCode, string docName)
        {
            _CardCode = cardCode;
            _IsNew = true;
            _CharCode = charCode;
            _DocName = docName;
        }

        public MailRcvModifiedItem(long cardCode)
        {
            _CardCode = cardCode;
            _IsNew = false;
        }

        public long CardCode
        {
            get { return _CardCode; }
        }

        public bool IsNew
        {
            get { return _IsNew; }
        }

        public string CharCode
        {
            get { return _CharCode; }
        }

        public string DocName
        {
            get { return _DocName; }
        }
    }

    /// <summary>
    /// One protocol entry. Kind separates operation entries, identified by OpId, from text entries,
    /// which hold a caption and text and may be tied to an operation through ParsedOpId.
    /// </summary>
    public class MailRcvPrtItem : IMailRcvPrtItem
    {
        private MailRcvPrtItemKind _Kind;
        private long _OpId;
        private string _Caption;
        private string _Text;
        private string _Comment;
        private bool _CheckForCrtModUser;
        private bool _NotShowInRegularProto;
        private long _TextOfParsedOper;
        private MailRcvPrtItemKind operation;
        private long jrnlCode;
        private object p1;
        private object p2;

        public MailRcvPrtItem()
        {
        }

        public MailRcvPrtItem(MailRcvPrtItemKind kind, long opId, string caption, string text)
            : this()
        {
            _Kind = kind;
            _OpId = opId;
            _Caption = caption;
            _Text = text;
            _Comment = string.Empty;
        }

        public MailRcvPrtItem(MailRcvPrtItemKind kind, long opId, string caption, string text, long parsedOperId)
            : this()
        {
            _Kind = kind;
            _OpId = opId;
            _Caption = caption;
            _Text = text;
            _TextOfParsedOper = parsedOperId;
        }

        public MailRcvPrtItem(MailRcvPrtItemKind kind, long opId, string caption, string text, string comment)
            : this()
        {
            _Kind = kind;
            _OpId = opId;
            _Caption = caption;
            _Text = text;
            _Comment = comment;
        }

        /// <summary>
        /// Chains to the comment constructor, so kind, ids, caption, text and comment are set
        /// before the display flag.
        /// </summary>
        public MailRcvPrtItem(MailRcvPrtItemKind kind, long opId, string caption, string text, string comment, bool notShowInregularProto)
            : this(kind, opId, caption, text, comment)
        {
            _NotShowInRegularProto = notShowInregularProto;
        }

        public MailRcvPrtItem(MailRcvPrtItemKind operation, long jrnlCode, object p1, object p2)
        {
            this.operation = operation;
            this.jrnlCode = jrnlCode;
            this.p1 = p1;
            this.p2 = p2;
        }

        public MailRcvPrtItemKind Kind
        {
            get { return _Kind; }
        }

        public long OpId
        {
            get { return _OpId; }
        }

        public long ParsedOpId
        {
            get { return _TextOfParsedOper; }
        }

        public string Caption
        {
            get { return _Caption; }
        }

        public string Text
        {
            get { return _Text; }
        }

        public string Comment
        {
            get { return _Comment; }
        }

        public bool CheckForCrtModUser
        {
            get { return _CheckForCrtModUser; }
            set { _CheckForCrtModUser = value; }
        }

        public bool NotShowInRegularProto
        {
            get { return _NotShowInRegularProto; }
            // Because the flag can change after creation, changing it moves the entry between the
            // halves kept by RemoveNotDecrypted and ClearRegularItems.
            set { _NotShowInRegularProto = value; }
        }

    }

}
