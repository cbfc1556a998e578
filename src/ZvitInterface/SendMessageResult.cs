using System;

namespace ZvitInterface
{
    /// <summary>
    /// The result of sending one message of a batch.
    /// </summary>
    [Serializable]
    public class SendMessageResult
    {
    }
}
