using System;

namespace ZvitInterface.PortableFormatImport
{
    /// <summary>
    /// A file of a portable-format (DBF) import: its path, parsed name and the server copy.
    /// </summary>
    [Serializable]
    public class ImportParameter
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        /// <summary>The parsed name; null for companion files (DBT, FPT).</summary>
        public ImportFileNameStruct NameStruct { get; set; }
        public Guid FileStreamID { get; set; }
    }
}
