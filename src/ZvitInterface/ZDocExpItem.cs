using System;
using ZvitData;

namespace ZvitInterface
{
    /// <summary>
    /// An exported document: the file (its body, or a server temporary file for large ones), the document
    /// XML, the signing rows made for it and the validation errors found.
    /// </summary>
    [Serializable]
    public class ZDocExpItem
    {
        public string FileName { get; set; }
        public byte[] FileBody { get; set; }
        /// <summary>The file left on the server instead of in FileBody; null when FileBody holds it.</summary>
        public ServerStreamInfo ServerStream { get; set; }
        public string DocXmlData { get; set; }
        public RepDS.DOCSIGNDataTable DocSignTable { get; set; }
        public ExportZDocXMLValidationException ValidationException { get; set; }
    }
}
