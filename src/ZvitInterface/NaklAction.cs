using System;

namespace ZvitInterface
{
    /// <summary>
    /// An action done on a tax invoice (e.g. it was corrected).
    /// </summary>
    [Serializable]
    public class NaklAction
    {
        public long CardCode { get; set; }
        public NaklActionKind Actions { get; set; }
    }
}
