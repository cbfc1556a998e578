using System;

namespace ZvitInterface
{
    /// <summary>
    /// A file of an outside accounting system handed to the import: the original file and its copy
    /// on the server (a GUID in local mode, a temporary file name otherwise).
    /// </summary>
    public interface ICustomImportedItem
    {
        string OriginalFileName { get; set; }
        Guid ImportedGuid { get; set; }
        string TmpFileName { get; set; }
    }
}
