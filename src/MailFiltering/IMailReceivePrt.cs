/*
 * Defines a receive protocol that collects operation and text entries, certificate items keyed by
 * string, and documents added or modified for ERP while mail is received.
 */
using System.Collections.Generic;

namespace ZvitShared.MailFiltering
{
    public enum MailRcvPrtItemKind
    {
        Operation,
        Text
    }

    /// <summary>
    /// Its CardCode, CharCode and DocName match the arguments of AddNewDocForERP, while
    /// AddModifiedDocForERP supplies only a card code.
    /// </summary>
    public interface IMailRcvModifiedItem
    {
        long CardCode { get; }
        string CharCode { get; }
        string DocName { get; }
        bool IsNew { get; }
    }

    public interface IMailRcvPrtItem
    {
        MailRcvPrtItemKind Kind { get; }
        long OpId { get; }
        long ParsedOpId { get; }
        string Caption { get; }
        string Text { get; }
        string Comment { get; }
        bool CheckForCrtModUser { get; set; }
        bool NotShowInRegularProto { get; set; }
    }

    public interface IMailReceivePrt
    {
        void AddOperation(long opId);
        void AddOperation(long opId, string comment);
        void AddText(string caption, string text);
        void AddText(string caption, string text, string comment);
        /// <summary>
        /// When the third argument is null, the compiler picks the string comment overload, because
        /// null cannot convert to long.
        /// </summary>
        void AddText(string caption, string text, long parsedOperId);
        void AddText(string caption, string text, string comment, bool isRegular);
        List<IMailRcvPrtItem> Items { get; }
        bool Exists(long operId);
        Dictionary<string, MailRcvPrtCertItem> CertProtoItems { get; }
        void AddNewDocForERP(long cardCode, string charCode, string docName);
        void AddModifiedDocForERP(long cardCode);
        List<IMailRcvModifiedItem> ModifiedDocs { get; }
        bool IsCopyOfDocWithBrokenSignature { get; }
    }
}
