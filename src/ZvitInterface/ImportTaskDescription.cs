using System;

namespace ZvitInterface
{
    /// <summary>
    /// One thread's part of a background import: who imports, the parameters and its progress.
    /// </summary>
    [Serializable]
    public class ImportTaskDescription
    {
        public long IdOrg { get; set; }
        public long IdUser { get; set; }
        public int ThreadIndex { get; set; }
        public object Params { get; set; }
        public bool CheckDuplicates { get; set; }
        public bool IsBackground { get; set; }
        public long ProgressId { get; set; }
    }
}
