using System;

namespace ZvitInterface
{
    /// <summary>
    /// An appendix (attached file) of an RTF document card.
    /// </summary>
    [Serializable]
    public class RtfAppendixe
    {
        /// <summary>Code of the appendix in the database; 0 while it is not stored.</summary>
        public long Code { get; set; }
        public long CardCode { get; set; }
        public long IdOrg { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public RtfSign Sign { get; set; }
        /// <summary>The signature is a CAdES one rather than a detached PKCS#7.</summary>
        public bool CadesUsed { get; set; }
        public bool IsPDF { get; set; }
        public DateTime ImpDate { get; set; }
        public AppendixType AppendixType { get; set; }
        /// <summary>Number of the batch the appendix came in; 0: none.</summary>
        public int Batch { get; set; }
    }
}
