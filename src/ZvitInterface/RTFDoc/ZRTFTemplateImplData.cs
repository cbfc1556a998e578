using System;
using DMF.Document;
using ZvitData;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// The template part of an open RTF document: its template card, the template document and data.
    /// </summary>
    [Serializable]
    public class ZRTFTemplateImplData : ZTemplateImplData
    {
        [NonSerialized]
        private RTFTemplate _RTFTemplate;

        public long CardCode { get; set; }
        public string CharCode { get; set; }
        public string DocName { get; set; }
        /// <summary>GUID of the published template.</summary>
        public string GUID { get; set; }
        public RTFDocRoute Route { get; set; }
        /// <summary>Kind of special document (an SDoc value); negative: not a special document.</summary>
        public int SDocType { get; set; } = -1;
        public RTFDocument RtfDocTmpl { get; set; }
        public RTFTmplDS TmplDS { get; set; }

        /// <summary>The published template of this document's GUID, read once; null when there is no GUID.</summary>
        public RTFTemplate GetRTFTemplate(long idUser)
        {
            if (_RTFTemplate == null && !string.IsNullOrEmpty(GUID))
                _RTFTemplate = ObjHelper.GetRTFTmpl.GetPublishedRTFTemplate(GUID, idUser);
            return _RTFTemplate;
        }
    }
}
