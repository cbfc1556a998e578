using System;

namespace ZvitInterface
{
    /// <summary>
    /// A link of a document card to the contract it is made under.
    /// </summary>
    [Serializable]
    public class DocLinkItem
    {
        public long CardCode { get; set; }
        public DateTime? DocDate { get; set; }
        public string DogName { get; set; }
        public string DogNum { get; set; }
        public DateTime DogDate { get; set; }
    }
}
