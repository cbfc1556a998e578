using System;

namespace ZvitInterface.Model
{
    /// <summary>
    /// A template of the auto-accept model: documents by it are accepted automatically.
    /// </summary>
    [Serializable]
    public class Template
    {
        public string CharCode { get; set; }
    }
}
