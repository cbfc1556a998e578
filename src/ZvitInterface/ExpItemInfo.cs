using System;

namespace ZvitInterface
{
    /// <summary>
    /// A file an export to the signing register made: its name and data.
    /// </summary>
    [Serializable]
    public class ExpItemInfo
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }
}
