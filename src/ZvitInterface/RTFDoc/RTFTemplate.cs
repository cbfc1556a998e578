using System;
using System.Collections.Generic;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// A published RTF document template: its code and the options documents made by it follow.
    /// </summary>
    [Serializable]
    public class RTFTemplate
    {
        public string Charcode { get; set; }
        /// <summary>Documents go through several sides (a route table).</summary>
        public bool HasMultiSides { get; set; }
        public bool HasCheckScript { get; set; }
        /// <summary>Editing is forbidden once the document is signed or received.</summary>
        public bool HasForbidEdition { get; set; }
        /// <summary>Fields that hold the own signers checked against the signing certificates.</summary>
        public List<string> SignChekerFields { get; set; } = new List<string>();
        /// <summary>Fields that hold the partner's signers checked on incoming documents.</summary>
        public List<string> PartnerSignChekerFields { get; set; } = new List<string>();
    }
}
