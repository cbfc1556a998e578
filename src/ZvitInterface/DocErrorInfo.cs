using System;

namespace ZvitInterface
{
    /// <summary>
    /// An error of a document found by a check, with the card and document it belongs to.
    /// </summary>
    [Serializable]
    public class DocErrorInfo
    {
        public long cardCode { get; set; }
        public string docName { get; set; }
        public string docFieldName { get; set; }
        public string errorMessage { get; set; }
        /// <summary>Line of the field in a table; 0 when the field is not in a table.</summary>
        public int line { get; set; }
    }
}
