using System;
using System.Collections.Generic;

namespace ZvitInterface.ExeCryptor
{
    /// <summary>
    /// Licence keys of the installation, by key.
    /// </summary>
    [Serializable]
    public class LicList : Dictionary<string, LicInfo>
    {
        public LicList()
        {
        }

        protected LicList(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
