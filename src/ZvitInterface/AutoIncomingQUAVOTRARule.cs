using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// A rule of comparing incoming documents with the outgoing documents they are based on: which incoming
    /// form, which base form and which fields must agree. Kept in the settings as JSON.
    /// </summary>
    [Serializable]
    public class AutoIncomingQUAVOTRARule
    {
        public bool Enabled { get; set; }
        /// <summary>Character code of the incoming documents' form.</summary>
        public string IncomingCharCode { get; set; }
        /// <summary>Character code of the outgoing (base) documents' form.</summary>
        public string BaseCharCode { get; set; }
        /// <summary>Names of the fields whose values must be equal in both documents.</summary>
        public List<string> Fields { get; set; } = new List<string>();
    }
}
