using System;

namespace ZvitInterface
{
    /// <summary>
    /// A template published for exchange: its identity, owner, access and the template files.
    /// </summary>
    [Serializable]
    public class GlobalTemplateItem
    {
        public GlobalTemplateItem(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; }
        public string Charcode { get; set; }
        public string Name { get; set; }
        /// <summary>EDRPOU of the template's owner.</summary>
        public string EDRPOU { get; set; }
        /// <summary>An RTFAccessType value.</summary>
        public int Access { get; set; }
        /// <summary>Kind of special document (an SDoc value).</summary>
        public int Doctype { get; set; }
        public DateTime ModDate { get; set; }
        public int Published { get; set; }
        public bool Archived { get; set; }
        public byte[] RtfBlob { get; set; }
        public byte[] XsdBlob { get; set; }
        public byte[] PdfBlob { get; set; }
    }
}
