using System;
using ZvitInterface.RTFDoc;

namespace ZvitInterface
{
    /// <summary>
    /// A signature or stamp image of a signer, with the signer's role, tax number, name, position,
    /// side of the document route (-1: not known) and the document direction.
    /// </summary>
    [Serializable]
    public class SignImageInfo
    {
        public byte[] Data { get; set; }
        public DocSignState SignState { get; set; }
        public string Drfo { get; set; }
        public string Name { get; set; }
        public string PosName { get; set; }
        public int Side { get; set; } = -1;
        public RTFDocRoute Route { get; set; }
    }
}
