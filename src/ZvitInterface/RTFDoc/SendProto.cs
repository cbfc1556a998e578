using System;
using System.Collections.Generic;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// The protocol of sending or signing documents.
    /// </summary>
    [Serializable]
    public class SendProto : List<SendMessageProtoItem>
    {
        /// <summary>At least one document was sent successfully.</summary>
        public bool AtLeastOneSucc { get; set; }
        /// <summary>Signing was stopped (e.g. a key was not given), so the rest was not processed.</summary>
        public bool StopSign { get; set; }
    }
}
