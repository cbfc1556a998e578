using System;

namespace ZvitInterface.ETtn
{
    /// <summary>
    /// Result of a call to the e-TTN central database.
    /// </summary>
    [Serializable]
    public class ETtnCbdCallResult
    {
        public bool Result { get; set; }
        public string Message { get; set; }
    }
}
