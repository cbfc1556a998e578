using System;
using System.Runtime.Serialization;

namespace ZvitInterface
{
    /// <summary>
    /// An operation on a document was refused (e.g. the document is locked or in a wrong state).
    /// </summary>
    [Serializable]
    public class DocOperationException : Exception
    {
        public DocOperationException(string message) : base(message)
        {
        }

        protected DocOperationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
