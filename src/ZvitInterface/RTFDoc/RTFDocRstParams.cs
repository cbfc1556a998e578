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
        public bool OnlyWithDates { get; set; }
        public bool OrderByDate { get; set; }
        public int MaxRowsToReturn { get; set; }
        /// <summary>Also count all matching documents (PrimaryDocInfoList.AllDocsCount).</summary>
        public bool ReturnCount { get; set; }
    }
}
