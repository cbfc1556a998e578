using System;

namespace ZvitInterface
{
    /// <summary>
    /// Progress of an automatic-processing item: documents done of all, and optionally their weight.
    /// </summary>
    [Serializable]
    public class ProgressEventArgs : EventArgs
    {
        public int Cur { get; set; }
        public int Max { get; set; }
        public long CurWeight { get; set; }
        public long MaxWeight { get; set; }
    }
}
