using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// Named options of opening or exporting a document.
    /// </summary>
    [Serializable]
    public class DocAttributes : Dictionary<string, string>
    {
        public DocAttributes()
        {
        }

        protected DocAttributes(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
