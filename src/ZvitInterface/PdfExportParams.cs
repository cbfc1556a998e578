using System;

namespace ZvitInterface
{
    /// <summary>
    /// Options of naming the files of a PDF export.
    /// </summary>
    [Serializable]
    public class PdfExportParams
    {
        /// <summary>Put the partner's code into the file name.</summary>
        public bool AddPartnerId { get; set; }
        /// <summary>Put the seller's tax number into the file name.</summary>
        public bool AddSellerINN { get; set; }
    }
}
