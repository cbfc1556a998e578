using System;
using System.Collections.Generic;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// Conditions of selecting RTF documents from the register.
    /// </summary>
    [Serializable]
    public class RTFDocRstParams
    {
        public long IDOrg { get; set; }
        public long UserID { get; set; }
        public DateTime DateBeg { get; set; }
        /// <summary>End of the period, exclusive.</summary>
        public DateTime DateEnd { get; set; }
        public RTFDocRoute? Route { get; set; }
        public RTFDocPart? PartCode { get; set; }
        /// <summary>Kinds of special documents to select; null or empty: any.</summary>
        public List<SDoc> DocTypeFilterList { get; set; }
        public bool IncludeSignedOrRegisteredAdd2 { get; set; }
        /// <summary>
        /// The automatic-processing job that selects: only its own rejections exclude a document, and a tax invoice is unsent
        /// while its status of the job's destination is empty; null: any rejection excludes, and the card's send state decides.
        /// </summary>
        public LogEnum? LogEnumName { get; set; }
        public bool OnlyWithDates { get; set; }
        public bool OrderByDate { get; set; }
        public int MaxRowsToReturn { get; set; }
        /// <summary>Also count all matching documents (PrimaryDocInfoList.AllDocsCount).</summary>
        public bool ReturnCount { get; set; }
    }
}
