using System;
using ZvitInterface;

namespace ZvitInterface.CustomImport
{
    /// <summary>
    /// A file of an outside accounting system to import: the original file and the copy handed to the server.
    /// </summary>
    [Serializable]
    public class ZCommonImportedItem : ICustomImportedItem
    {
        public string OriginalFileName { get; set; }
        /// <summary>Id of the copy on the server (local mode).</summary>
        public Guid ImportedGuid { get; set; }
        /// <summary>Name of the server temporary file of the copy.</summary>
        public string TmpFileName { get; set; }
    }
}
