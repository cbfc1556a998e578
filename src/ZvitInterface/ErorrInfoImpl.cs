using System;

namespace ZvitInterface
{
    /// <summary>
    /// An error found in a document: its kind, the field, the message and the line (null: no line).
    /// </summary>
    [Serializable]
    public class ErorrInfoImpl
    {
        public ErorrInfoImpl(ErrorInfoKind kind, string filedName, string errorMessage, int? line)
        {
            Kind = kind;
            this.filedName = filedName;
            this.errorMessage = errorMessage;
            this.line = line;
        }

        public ErrorInfoKind Kind { get; set; }
        public string filedName { get; set; }
        public string errorMessage { get; set; }
        public int? line { get; set; }
    }
}
