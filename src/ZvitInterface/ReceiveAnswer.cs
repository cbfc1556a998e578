using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// The result of receiving from an exchange service: messages for the user and an error.
    /// </summary>
    [Serializable]
    public class ReceiveAnswer
    {
        public List<string> Messages { get; set; } = new List<string>();
        public string ErrorMessage { get; set; }
    }
}
