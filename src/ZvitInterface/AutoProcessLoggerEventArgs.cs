/*
 * Carries one automatic-processing journal entry as event data; every property is get-only and set
 * once in the constructor, so handlers cannot change an entry.
 */
using System;

namespace ZvitInterface
{
    /// <summary>
    /// A journal entry raised by an automatic-processing item.
    /// </summary>
    [Serializable]
    public class AutoProcessLoggerEventArgs : EventArgs
    {
        /// <summary>
        /// Plain message form: chains to the full constructor with a null card code, leaving error
        /// text, document count and appendix null as well.
        /// </summary>
        public AutoProcessLoggerEventArgs(long? idOrg, long idUser, string text)
            : this(idOrg, idUser, null, text)
        {
        }

        public AutoProcessLoggerEventArgs(long? idOrg, long idUser, long? cardCode, string text, string errText = null, int? docCount = null, long? appendixCode = null)
        {
            IdOrg = idOrg;
            IdUser = idUser;
            CardCode = cardCode;
            Text = text;
            ErrText = errText;
            DocCount = docCount;
            AppendixCode = appendixCode;
        }

        /// <summary>
        /// Nullable, so an entry need not name an organisation, while IdUser is always required.
        /// </summary>
        public long? IdOrg { get; }
        public long IdUser { get; }
        public long? CardCode { get; }
        public string Text { get; }
        /// <summary>Error details; null when the entry is not an error.</summary>
        public string ErrText { get; }
        public int? DocCount { get; }
        public long? AppendixCode { get; }
    }
}
