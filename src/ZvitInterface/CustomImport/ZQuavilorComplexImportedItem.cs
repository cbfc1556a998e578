using System;
using System.Collections.Generic;
using System.Linq;

namespace ZvitInterface.CustomImport
{
    /// <summary>
    /// A main document of an outside accounting system with the documents that depend on it,
    /// imported together. FilesCount counts its file and those of all dependent items.
    /// </summary>
    [Serializable]
    public class ZQuavilorComplexImportedItem : ZCommonImportedItem
    {
        public CustomImportType Type { get; set; }
        /// <summary>Number of the document in its system.</summary>
        public string Num { get; set; }
        /// <summary>The file was already moved to the archive.</summary>
        public bool IsArchived { get; set; }
        /// <summary>Rows of the main document by position, with the file each comes from.</summary>
        public Dictionary<string, Quavilor.QuavilorRowsInfo> MainRows { get; set; }
        public List<ZQuavilorComplexImportedItem> DependentItems { get; set; } = new List<ZQuavilorComplexImportedItem>();

        public int FilesCount
        {
            get { return 1 + DependentItems.Sum(d => d.FilesCount); }
        }
    }
}
