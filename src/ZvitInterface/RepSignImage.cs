using System;

namespace ZvitInterface
{
    /// <summary>
    /// A signature or stamp image that came with a received document, to be stored with it.
    /// </summary>
    [Serializable]
    public class RepSignImage
    {
        public byte[] Data { get; set; }
        public DocSignState SignState { get; set; }
        public string SignerDrfo { get; set; }
        public string SignerName { get; set; }
        public string SignerPosName { get; set; }
        /// <summary>Side of the document route; -1: not known.</summary>
        public int Side { get; set; } = -1;
    }
}
