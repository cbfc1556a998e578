using System;

namespace ZvitInterface
{
    /// <summary>
    /// The server temporary files an export to the signing register leaves for large documents.
    /// </summary>
    [Serializable]
    public struct XMLServerExportStreams
    {
    }
}
