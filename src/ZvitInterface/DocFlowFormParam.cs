using System;

namespace ZvitInterface
{
    /// <summary>
    /// A document-flow parameter: its group, code and value.
    /// </summary>
    [Serializable]
    public class DocFlowFormParam
    {
        public string Grp { get; set; }
        public string Code { get; set; }
        public string FromItem { get; set; }
    }
}
