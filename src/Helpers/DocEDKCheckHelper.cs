/*
 * Compares the partner details written in tax documents against the partner reference records and
 * writes the results onto each PartnerInfo. DocEDKCheckHelper wraps a DocEDKChecker, which is a
 * RefBookUpdaterAutoProc configured through overrides, and runs it over the document partners in
 * CheckPartner. When EDK checking is on, it then picks a dated reference record for each partner
 * and sets DocCheckResult and DiffFields. The chosen record is left in ResolvedPartner.
 * UpdateDocument copies ResolvedPartner into the card or the open document form, so calling it
 * after CheckPartner writes the record chosen there. UpdateRefBook pushes an entry to the partner
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.Utl;
using ZvitData;

namespace ZvitShared.Helpers
{
    public class DocEDKCheckHelper
    {
        /// <summary>
        /// The checker is owned by this helper, and SyncResult and Proto are read straight from it.
        /// </summary>
        private DocEDKChecker _Checker;
        private Ctx _Ctx;
        private List<PartnerInfo> _Partners = null;

        /// <summary>
        /// When false, CheckPartner stops after the checker's Update and sets no DocCheckResult
        /// itself.
        /// </summary>
        private bool _CheckEDK;

        public PartnerSyncResult SyncResult
        {
            get { return _Checker.SyncResult; }
        }


        /// <summary>
        /// EDK checking is on by default, and unresolved partners are not allowed.
        /// </summary>
        public DocEDKCheckHelper(Ctx ctx, bool createAddrBookRec)
            : this(ctx, createAddrBookRec, true, false)
        {
        }

        public DocEDKCheckHelper(Ctx ctx, bool createAddrBookRec, bool checkEDK, bool allowUnresolvedPartners)
        {
            _Checker = new DocEDKChecker(ctx, createAddrBookRec, allowUnresolvedPartners);
            // Protocol mode is set for every helper instance before any check runs.
            _Checker.ProtocolMode = true;
            _Ctx = ctx;
            _CheckEDK = checkEDK;
        }

        public List<SendMessageProtoItem> Proto { get { return _Checker.Proto; } }
        public void CheckPartner(List<PartnerInfo> docPartners)
        {
            // The same list object is handed to the checker, so anything its Update changes on
            // these entries is seen by the loop below.
            _Partners = docPartners;
            _Checker.PartnersInfo = docPartners;
            IPartner partnerImpl = ObjHelper.GetPartner;
            _Checker.Update();
            if (_CheckEDK)
            {
                // Maps a key of document date and partner id to the reference record picked for
                // it.
                Dictionary<DocPartnerKey, PartnerInfo> okie = new Dictionary<DocPartnerKey, PartnerInfo>();

                foreach (PartnerInfo pi in docPartners)
                {
                    // Entries without a positive partner id or a document date are skipped and
                    // keep whatever the checker left on them.
                    if (pi.PartnerId > 0 && pi.DocDate != null)
                    {
                        DocPartnerKey k = new DocPartnerKey() { DocDate = pi.DocDate, Partner = pi.PartnerId };
                        PartnerInfo pi_edr;
                        if (!okie.TryGetValue(k, out pi_edr))
                        {
                            // With a DateFrom on the document partner, the reference must be valid
                            // at the document date. Without one, the resolved partner is taken as
                            // it is.
                            if (pi.DateFrom != null)
                            {
                                // The resolved record is reused only when it started on or before
                                // the document date, the entry is not Altered and its status is
                                // Synced. Its DateFrom is read with .Value, so it must be set
                                // whenever ResolvedPartner is.
                                if (pi.ResolvedPartner != null && pi.ResolvedPartner.DateFrom.Value.Date <= pi.DocDate && !pi.Altered && pi.ResolvedPartner.SyncStatus == PartnerSyncResult.Synced)
                                    pi_edr = pi.ResolvedPartner;
                                else
                                {
                                    if (pi.UpdatedRecords != null && pi.UpdatedRecords.Count > 0)
                                    {
                                        // Picks the updated record with the latest DateFrom
                                        // strictly before midnight after the document day. For
                                        // example, a document on day 10 gives dt = day 11 at
                                        // midnight. Records starting on days 1 and 10 give spans
                                        // of 10 and 1 days, so the day-10 record wins. A record
                                        // starting on day 11 fails dt > DateFrom.
                                        TimeSpan min_span = TimeSpan.MaxValue;
                                        PartnerInfo min_pi = null;
                                        var dt = pi.DocDate.Value.AddDays(1);
                                        foreach (var pi_item in pi.UpdatedRecords)
                                        {
                                            if (pi_item.DateFrom != null)
                                            {
                                                TimeSpan span = (dt - pi_item.DateFrom.Value);
                                                if (span < min_span && dt > pi_item.DateFrom)
                                                {
                                                    min_span = span;
                                                    min_pi = pi_item;
                                                }
                                            }
                                        }
                                        if (min_pi != null)
                                        {
                                            pi_edr = min_pi;
                                            // The picked history record is given the document's
                                            // partner id.
                                            pi_edr.PartnerId = pi.PartnerId;
                                        }
                                    }
                                    else
                                    {
                                        // With no updated records, the partner history is asked
                                        // for the version valid at the document date.
                                        pi_edr = partnerImpl.GetPartnerInfoFromHistory(pi.PartnerId, pi.DocDate.Value);
                                    }

                                    // When nothing was found, the resolved partner is compared
                                    // instead and the entry is marked NoRecord. That mark blocks
                                    // SyncOK further down, but a found difference still replaces
                                    // it with Different.
                                    if (pi_edr == null)
                                    {
                                        pi_edr = pi.ResolvedPartner;
                                        pi.DocCheckResult = PartnerCheckDocResult.NoRecord;
                                    }

                                }
                            }
                            else
                            {
                                if (pi.ResolvedPartner != null)
                                    pi_edr = pi.ResolvedPartner;
                            }

                            okie.Add(k, pi_edr);
                        }
                        if (pi_edr != null)
                        {
                            bool is_excise_form = NaklFunction.IsExciseForm(pi.FormCode);
                            // From here on, ResolvedPartner is the chosen reference record, and
                            // UpdateDocument later writes this record.
                            pi.ResolvedPartner = pi_edr;
                            List<PartnerField> diff = new List<PartnerField>();
                            // EDRPOU is compared only when the document carries one, and null
                            // counts as empty in every comparison. On a mismatch, each side's own
                            // value is stored under the field key.
                            if (!string.IsNullOrEmpty(pi.EDRPOU))
                            {
                                if ((pi_edr.EDRPOU ?? string.Empty) != (pi.EDRPOU ?? string.Empty))
                                {
                                    diff.Add(PartnerField.EDRPOU);
                                    pi_edr[PartnerField.EDRPOU] = pi_edr.EDRPOU;
                                    pi[PartnerField.EDRPOU] = pi.EDRPOU;
                                }
                            }

                            if ((pi_edr.Dept ?? string.Empty) != (pi.Dept ?? string.Empty))
                            {
                                diff.Add(PartnerField.Dept);
                                pi_edr[PartnerField.Dept] = pi_edr.Dept;
                                pi[PartnerField.Dept] = pi.Dept;
                            }

                            // IPN differences are not reported for excise forms.
                            if ((pi_edr.IPN ?? string.Empty) != (pi.IPN ?? string.Empty))
                            {
                                if (!is_excise_form)
                                {
                                    diff.Add(PartnerField.IndTaxNum);
                                    pi_edr[PartnerField.IndTaxNum] = pi_edr.IPN;
                                    pi[PartnerField.IndTaxNum] = pi.IPN;
                                }
                            }

                            // Tax type is skipped when the document has the non-payer tax type
                            // together with the non-payer IPN from the resources. Otherwise, two
                            // empty values match and exactly one empty value is a difference. Two
                            // filled values are compared word by word.
                            if (!(pi[PartnerField.TaxType] == ZvitShared.Resource.RTFDocRes.NonPayer && pi.IPN == ZvitShared.Resource.RTFDocRes.NonPayerINN))
                            {
                                bool nt1 = string.IsNullOrEmpty(pi_edr[PartnerField.TaxType]);
                                bool nt2 = string.IsNullOrEmpty(pi[PartnerField.TaxType]);
                                if (!nt1 || !nt2)
                                {
                                    if (nt1 || nt2)
                                        diff.Add(PartnerField.TaxType);
                                    else
                                        CompareFileds(diff, PartnerField.TaxType, pi_edr[PartnerField.TaxType] ?? string.Empty, pi[PartnerField.TaxType] ?? string.Empty);
                                }
                            }
                            // This check comes after the first comparisons. A zero form code
                            // therefore throws with ResolvedPartner already replaced for this
                            // entry, and later entries go unprocessed.
                            if (pi.FormCode == 0)
                                throw new Exception("FormCode need to be filled");

                            // Name and address are compared only for forms that
                            // IsHigherThen7NaklForm does not match, which is the same condition
                            // UpdateDocument uses for N5 and N6.
                            if (!NaklFunction.IsHigherThen7NaklForm(pi.FormCode))
                            {
                                string val1 = pi_edr[PartnerField.PartnerName];
                                string val2 = pi[PartnerField.PartnerName];
                                bool ns1 = string.IsNullOrEmpty(val1);
                                bool ns2 = string.IsNullOrEmpty(val2);

                                // Only one name being empty counts as a difference, while both
                                // empty is a match.
                                if (ns1 != ns2)
                                {
                                    diff.Add(PartnerField.PartnerName);
                                }
                                else if (!ns1 && !ns2)
                                {
                                    CompareFileds(diff, PartnerField.PartnerName, val1, val2);
                                }
                                val1 = pi_edr[PartnerField.PartnerAddr];
                                val2 = pi[PartnerField.PartnerAddr];
                                ns1 = string.IsNullOrEmpty(val1);
                                ns2 = string.IsNullOrEmpty(val2);

                                if (ns1 != ns2)
                                {
                                    diff.Add(PartnerField.PartnerAddr);
                                }
                                else if (!ns1 && !ns2)
                                {
                                    // Hyphens, parentheses and spaces are removed before an
                                    // ordinal, case-sensitive comparison. So "A - 1 (2)" and "A12"
                                    // match, while commas and letter case still count.
                                    val1 = val1.Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", "");
                                    val2 = val2.Replace("-", "").Replace("(", "").Replace(")", "").Replace(" ", "");
                                    if (string.Compare(val1, val2, StringComparison.Ordinal) != 0)
                                    {
                                        diff.Add(PartnerField.PartnerAddr);
                                    }
                                }
                            }

                            // Any difference wins over the NoRecord mark. Without differences,
                            // SyncOK is set only when the document partner has a DateFrom and a
                            // history record was found; otherwise the earlier result stays.
                            if (diff.Count > 0)
                            {
                                pi.DocCheckResult = PartnerCheckDocResult.Different;
                                pi.DiffFields = diff;
                            }
                            else if (pi.DateFrom != null && pi.DocCheckResult != PartnerCheckDocResult.NoRecord)
                            {
                                pi.DocCheckResult = PartnerCheckDocResult.SyncOK;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uppercases both values and splits them on spaces and commas, dropping empty pieces. It
        /// adds the field once if the word counts differ or any word at the same position differs
        /// ordinally. For example, "Alpha,  Beta" and "ALPHA BETA" both give ALPHA, BETA and match,
        /// while "Beta Alpha" differs.
        /// </summary>
        private void CompareFileds(List<PartnerField> diffefentFields, PartnerField checkingField, string val1, string val2)
        {
            string[] p1 = val1.ToUpper().Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] p2 = val2.ToUpper().Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (p1.Length != p2.Length)
            {
                diffefentFields.Add(checkingField);
                return;
            }
            for (int i = 0; i < p1.Length; i++)
            {
                if (string.Compare(p1[i], p2[i], StringComparison.Ordinal) != 0)
                {
                    diffefentFields.Add(checkingField);
                    return;
                }
            }
        }

        /// <summary>
        /// Without docData, the resolved partner is written into the card given by CardCode and
        /// FormCode. With docData, the open document is changed, but only in the Edition state.
        /// Nothing happens when ResolvedPartner is null or the form code is not positive.
        /// </summary>
        public void UpdateDocument(PartnerInfo pi, ZvitInterface.ZDocumentImplData docData = null)
        {
            if (docData == null)
            {
                if (pi.ResolvedPartner != null && pi.FormCode > 0)
                    ObjHelper.GetNakl.UpdatePartnerInfo(pi.CardCode, pi.FormCode, pi.ResolvedPartner);
            }
            else if (pi.ResolvedPartner != null && docData.FormCode > 0 && docData.FDocSendStt == DocSendStt.Edition)
            {
                // From here on, pi is the reference record, so every value written below comes
                // from it.
                pi = pi.ResolvedPartner;
                DMF.Document.VisualDocument doc = docData.GetDocumentInstance();
                bool isScriptAllow = doc.Script.isScriptAllow;
                // Scripting is turned off while fields are written, and the earlier flag is
                // restored in finally even if SetValue throws.
                try
                {
                    doc.Script.isScriptAllow = false;
                    // Properties absent from the form are skipped, and empty values are written as
                    // null.
                    DMF.Document.MetaInfo.PropertyInfo pinfo = doc.GetPropertyInfoByName("N3");
                    if (pinfo != null)
                        doc.SetValue(pinfo, string.IsNullOrEmpty(pi[PartnerField.TaxType]) ? null : pi[PartnerField.TaxType]);

                    pinfo = doc.GetPropertyInfoByName("N4");
                    if (pinfo != null)
                        doc.SetValue(pinfo, string.IsNullOrEmpty(pi.IPN) ? null : pi.IPN);

                    // N5 and N6 follow the same form condition as the name and address comparison
                    // in CheckPartner.
                    if (!NaklFunction.IsHigherThen7NaklForm(docData.FormCode))
                    {
                        pinfo = doc.GetPropertyInfoByName("N5");
                        if (pinfo != null)
                            doc.SetValue(pinfo, string.IsNullOrEmpty(pi[PartnerField.PartnerName]) ? null : pi[PartnerField.PartnerName]);

                        pinfo = doc.GetPropertyInfoByName("N6");
                        if (pinfo != null)
                            doc.SetValue(pinfo, string.IsNullOrEmpty(pi[PartnerField.PartnerAddr]) ? null : pi[PartnerField.PartnerAddr]);
                    }
                    pinfo = doc.GetPropertyInfoByName("EDR_POK");
                    if (pinfo != null)
                        doc.SetValue(pinfo, string.IsNullOrEmpty(pi.EDRPOU) ? null : pi.EDRPOU);
                    pinfo = doc.GetPropertyInfoByName("DEPT_POK");
                    if (pinfo != null)
                        doc.SetValue(pinfo, string.IsNullOrEmpty(pi.Dept) ? null : pi.Dept);
                }
                finally
                {
                    doc.Script.isScriptAllow = isScriptAllow;
                }
            }
        }

        public void UpdateRefBook(PartnerInfo pi)
        {
            // Nothing is done for a non-positive partner id or when the directory returns no
            // HBPARTNERONE row. Otherwise IsNaklDoc is set and the IPN is added under IndTaxNum
            // before the entry and the loaded data set go to PartnerInfoUpdater.Update.
            if (pi.PartnerId <= 0) return;
            PartnerDS ds = ObjHelper.GetPartner.GetPartnerDSByCode(pi.PartnerId);
            if (ds == null || ds.HBPARTNERONE.Count == 0) return;
            pi.IsNaklDoc = true;
            pi.AddValue(PartnerField.IndTaxNum, pi.IPN);
            PartnerInfoUpdater.Update(pi, ObjHelper.GetPartner, ds, false);
        }
    }

    /// <summary>
    /// Configures the base update process through overrides. Partners are only checked for
    /// existence, and service updates are requested for every partner. One flag decides both
    /// address book record creation and certificate parsing.
    /// </summary>
    public class DocEDKChecker : RefBookUpdaterAutoProc
    {
        private bool _CreateAddrBookRec;

        private bool _AllowUnresolvedPartners;

        /// <summary>
        /// Creates address book records and parses certificates, and does not allow unresolved
        /// partners.
        /// </summary>
        public DocEDKChecker(Ctx ctx)
            : base(ctx)
        {
            this._CreateAddrBookRec = true;
        }

        /// <summary>
        /// The parseCertif argument is stored as the create flag, so it drives both
        /// NeedCreateAddrBookRec and NeedParseCertif.
        /// </summary>
        public DocEDKChecker(Ctx ctx, bool parseCertif, bool allowUnresolvedPartners)
            : base(ctx)
        {
            this._CreateAddrBookRec = parseCertif;
            this._AllowUnresolvedPartners = allowUnresolvedPartners;
        }

        protected override bool CheckPartnerExistsOnly { get { return true; } }

        protected override bool NeedCreateAddrBookRec(PartnerInfo pi)
        {
            return _CreateAddrBookRec;
        }

        protected override bool NeedParseCertif
        {
            get { return _CreateAddrBookRec; }
        }

        protected override bool NeedUpdateFromService(PartnerInfo pInfo)
        {
            return true;
        }

        protected override bool AllowUnresolvedPartners { get { return _AllowUnresolvedPartners; } }
    }

    /// <summary>
    /// Pairs a document date with a partner id as the dictionary key used in CheckPartner.
    /// </summary>
    class DocPartnerKey
    {
        public DateTime? DocDate;
        public long Partner;
        public override int GetHashCode()
        {
            if (DocDate == null)
                return DocDate.GetHashCode() ^ (int)Partner;
            else
                return (int)Partner;
        }
    }
}
