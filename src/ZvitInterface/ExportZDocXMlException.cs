using System;
using System.Runtime.Serialization;

namespace ZvitInterface
{
    /// <summary>
    /// Exporting a document to its XML failed.
    /// </summary>
    [Serializable]
    public class ExportZDocXMlException : Exception
    {
        public ExportZDocXMlException(string message) : base(message)
        {
        }

        protected ExportZDocXMlException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
