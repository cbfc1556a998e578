using System;
using System.Collections.Generic;
using System.Linq;

namespace ZvitInterface
{
    /// <summary>
    /// A partner (counterparty) of a document as the reference-book update sees it: its codes, the
    /// fields read from the document (through the indexer) and the result of resolving it against the
    /// reference book and the central reference book.
    /// </summary>
    [Serializable]
    public class PartnerInfo
    {
        public PartnerInfo()
        {
        }

        public PartnerInfo(string edrpou, string ipn)
        {
            EDRPOU = edrpou;
            IPN = ipn;
        }

        public Dictionary<PartnerField, string> FieldValues { get; } = new Dictionary<PartnerField, string>();

        /// <summary>A field of the partner; null when it is not set.</summary>
        public string this[PartnerField field]
        {
            get { return FieldValues.TryGetValue(field, out string value) ? value : null; }
            set { FieldValues[field] = value; }
        }

        public void AddValue(PartnerField field, string value)
        {
            FieldValues[field] = value;
        }

        /// <summary>The EDRPOU and department are the fields of those names (AddValue sets them too).</summary>
        public string EDRPOU
        {
            get { return this[PartnerField.EDRPOU]; }
            set { this[PartnerField.EDRPOU] = value; }
        }
        public string IPN { get; set; }
        public string Dept
        {
            get { return this[PartnerField.Dept]; }
            set { this[PartnerField.Dept] = value; }
        }
        public int KS { get; set; }
        /// <summary>VAT payer code.</summary>
        public string CodeNds { get; set; }
        /// <summary>Code of the partner in the reference book; 0 or less when it is not there.</summary>
        public long PartnerId { get; set; }

        public string Name
        {
            get { return this[PartnerField.Name]; }
            set { this[PartnerField.Name] = value; }
        }

        public string ShotName
        {
            get { return this[PartnerField.ShortName]; }
        }

        public long CardCode { get; set; }
        public long FormCode { get; set; }
        public DateTime? DocDate { get; set; }
        public bool IsNaklDoc { get; set; }
        public bool DocWithKvt { get; set; }
        public NaklMoveType MoveType { get; set; }
        public bool OnlyHref { get; set; }
        public bool SendDocUrl { get; set; }

        /// <summary>Date from which the central reference book holds the partner's data; null: it has none.</summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? UpdateDate { get; set; }
        public DateTime? AddDate { get; set; }
        public DateTime? PartnerQrySendDate { get; set; }
        public DateTime? LastCertifCheck { get; set; }
        public DateTime? BankLicEndDate { get; set; }
        public bool CurrentRecord { get; set; }

        public PartnerInfo ResolvedPartner { get; set; }
        public PartnerInfo[] AlternativeResolved { get; set; }
        public List<PartnerInfo> UpdatedRecords { get; set; }
        public List<PartnerField> DiffFields { get; set; }

        public PartnerSyncResult SyncStatus { get; set; }
        public PartnerCertState CertState { get; set; }
        public PartnerQryStatus QryStt { get; set; }
        public PartnerCheckDocResult DocCheckResult { get; set; }
        public RefBookUpdateError UpdateError { get; set; }
        public string ErrorMessage { get; set; }

        public bool IsAdding { get; set; }
        public bool IsFailed { get; set; }
        public bool IsNotUpdated { get; set; }
        public bool Altered { get; set; }
        public bool DFDenied { get; set; }
        public bool FriendOrFoeVerifFailed { get; set; }
        public bool CheckManualUpdateEdrpou { get; set; }
        public bool CreatedDuringEDKCheck { get; set; }
        public bool UpdatedFromCertif { get; set; }
        public bool ProcessFinished { get; set; }

        /// <summary>The EDRPOU is a legal entity's (8 digits) or a person's tax number (10 digits).</summary>
        public bool ValidateByEdrpou()
        {
            return !string.IsNullOrEmpty(EDRPOU) && (EDRPOU.Length == 8 || EDRPOU.Length == 10) && EDRPOU.All(char.IsDigit);
        }

        /// <summary>The central reference book knows the partner and resolving it did not fail.</summary>
        public bool ValidateByCentralRefBook()
        {
            return !IsMissingCentralRefBookInfo() && !IsFailed;
        }

        public bool IsMissingCentralRefBookInfo()
        {
            return !DateFrom.HasValue;
        }

        public bool Validate()
        {
            return ValidateByEdrpou() || ValidateByCentralRefBook();
        }

        /// <summary>
        /// Fills <paramref name="pInfo"/> with the counterparty of the RTF document: its card and form,
        /// and the counterparty's EDRPOU, department and short name from the document fields (of the
        /// side, SIDE_*_K; of the firm, FIRM_*, on a received document, as its import records them).
        /// </summary>
        public void GetInfoFromRTFDoc(ZDocumentImplData doc, PartnerInfo pInfo)
        {
            if (doc == null || pInfo == null)
                return;
            pInfo.CardCode = doc.FCardCode;
            pInfo.FormCode = doc.FormCode;
            var vdoc = doc.GetDocumentInstance();
            if (vdoc == null)
                return;
            bool received = (doc.FTmpl as RTFDoc.ZRTFTemplateImplData)?.Route == RTFDoc.RTFDocRoute.Incoming;
            string side = received ? "FIRM_" : "SIDE_", sfx = received ? "" : "_K";
            pInfo.EDRPOU = vdoc.GetStringValue(side + "EDRPOU" + sfx);
            pInfo.Dept = vdoc.GetStringValue(side + "DEPT" + sfx) ?? string.Empty;
            string name = vdoc.GetStringValue(side + "SHORTNAME" + sfx);
            if (!string.IsNullOrEmpty(name))
                pInfo[PartnerField.ShortName] = name;
        }
    }
}
