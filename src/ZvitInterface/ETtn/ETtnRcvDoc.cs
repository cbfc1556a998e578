using System;

namespace ZvitInterface.ETtn
{
    /// <summary>
    /// A document received from the e-TTN central database.
    /// </summary>
    [Serializable]
    public class ETtnRcvDoc : ETtnCbdCallResult
    {
        public string Url { get; set; }
        public byte[] Data { get; set; }
    }
}
