using System;
using DMF.Document;
using ZvitData;
using ZvitInterface.RTFDoc;

namespace ZvitInterface
{
    /// <summary>
    /// An open document: its card, template, signing and status data and the document itself.
    /// </summary>
    [Serializable]
    public class ZDocumentImplData : IDisposable
    {
        private VisualDocument _Document;

        public ZDocumentImplData()
        {
        }

        public ZDocumentImplData(VisualDocument document)
        {
            _Document = document;
        }

        public long FCardCode { get; set; }
        public RepDS.CARDRow FCardData { get; set; }
        public long FormCode { get; set; }
        /// <summary>Organisation that created the document.</summary>
        public long InitIdOrg { get; set; }
        public string FDocumentName { get; set; }
        public ZTemplateImplData FTmpl { get; set; }
        public RepDS.DOCSIGNRow FDocSignData { get; set; }
        public DocSendStt FDocSendStt { get; set; }
        public DocStatus FStatus { get; set; }
        /// <summary>A DocState value.</summary>
        public byte FDocState { get; set; }
        public int FDocPrnQryStt { get; set; }
        public decimal FCtrlSum { get; set; }
        public DocErrorInfoList ErrorInfo { get; set; }
        public object GlobalVar { get; set; }
        public bool IsNew { get; set; }
        public bool ReadOnly { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsArchivedDoc { get; set; }
        /// <summary>The archive the document was opened from (IsArchivedDoc).</summary>
        public byte[] XMLArchive { get; set; }

        public VisualDocument GetDocumentInstance()
        {
            return _Document;
        }

        /// <summary>The published RTF template of the document; null for other documents.</summary>
        public RTFTemplate GetRTFTemplate(long idUser)
        {
            return (FTmpl as ZRTFTemplateImplData)?.GetRTFTemplate(idUser);
        }

        public void SaveDocument(IReps reps)
        {
            reps.Save(this, false);
            IsNew = false;
        }

        public void Dispose()
        {
            (_Document as IDisposable)?.Dispose();
        }
    }
}
