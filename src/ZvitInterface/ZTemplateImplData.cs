using System;
using ZvitData;

namespace ZvitInterface
{
    /// <summary>
    /// The template (form) of an open document with its display and sending options.
    /// </summary>
    [Serializable]
    public class ZTemplateImplData
    {
        public RTFTmplDS.RDTEMPLATERow FTmplData { get; set; }
        /// <summary>A ZFormPart value.</summary>
        public int FormPart { get; set; }
        /// <summary>What an empty value shows when every value of the field is empty.</summary>
        public string AllNullFormatedValue { get; set; } = string.Empty;
        /// <summary>What an empty value shows.</summary>
        public string NullFormatedValue { get; set; }
        public bool AllowSendWithError { get; set; }
        public bool DisableNegativeValues { get; set; }
        public bool HasImages { get; set; }
    }
}
