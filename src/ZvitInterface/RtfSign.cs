using System;

namespace ZvitInterface
{
    /// <summary>
    /// The signed form of an appendix (data with its signature).
    /// </summary>
    [Serializable]
    public class RtfSign
    {
        public RtfSign(long appendixCode)
        {
            AppendixCode = appendixCode;
        }

        public long AppendixCode { get; }
        public byte[] DataWithSign { get; set; }
    }
}
