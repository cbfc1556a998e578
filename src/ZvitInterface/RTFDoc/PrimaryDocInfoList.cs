using System;
using System.Collections.Generic;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// A list of primary documents; AllDocsCount is how many the selection found in all (it may be more
    /// than the list holds).
    /// </summary>
    [Serializable]
    public class PrimaryDocInfoList : List<PrimaryDocInfo>
    {
        private int? _AllDocsCount;

        public int AllDocsCount
        {
            get { return _AllDocsCount ?? Count; }
            set { _AllDocsCount = value; }
        }

        /// <summary>The list holds a document with the same card code.</summary>
        public bool CheckByCardCode(PrimaryDocInfo docInfo)
        {
            return Exists(d => d.Code == docInfo.Code);
        }
    }
}
