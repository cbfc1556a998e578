/*
 * Exception whose message is filled in with string.Format, and which can be rebuilt from
 * serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace ZvitShared.Helpers
{
    [Serializable]
    public class FormattedException : Exception, ISerializable
    {
        /// <summary>
        /// A placeholder index beyond the given arguments makes string.Format throw FormatException
        /// instead.
        /// </summary>
        public FormattedException(string message, params object[] prm) : base(string.Format(message, prm))
        { }

        public FormattedException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }


    }
}
