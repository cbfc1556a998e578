/*
 * Decides whether an organisation should be prompted to send a pact document or a signers report,
 * and creates those documents. The pact state and the report flag are read lazily from the
 * organisation fields ACTUALPACT and ACTUALREPORT through IOrg, then cached; their setters write
 * back. GetBannerType combines both with a certificate check, and CheckShowBanner passes any
 * non-None result to the callback. CheckNeedCreateReport and CreateReport both parse the signature
 * block of the last pact. They compare its signer serials with the organisation's certificate
 * registry, and CreateReport writes the certificates not yet covered into a new report's TAB1
 * table.
 */
namespace ZvitShared.Helpers {
    using System;
    using System.Collections.Generic;
    using ZvitInterface;
    using MessageParsingData = ZvitInterface.MessageParsingData;
    using ZvitData;
    using DMF.Document;
    using DMF.Document.Data;
    using DMF.Document.MetaInfo;
    using System.Security.Cryptography.X509Certificates;
    using static ZvitData.CertDS;
    using DMF.Config;
    using ZvitShared.MessageParsing;

    public class SignersReportHelper
    {
        /// <summary>
        /// The prompt GetBannerType asks for: nothing, a pact, or a signers report.
        /// </summary>
        public enum BannerType
        {
            None,
            Pact,
            Report
        }

        /// <summary>
        /// Unknown marks the pact state as not yet loaded; the other values mirror ACTUALPACT,
        /// where 1, 2 and 3 map to Sent, ReturnedDuplicate and Accepted.
        /// </summary>
        public enum PactProcType
        {
            Unknown,
            NotSent,
            Sent,
            ReturnedDuplicate,
            Accepted
        }

        /// <summary>
        /// Receives this helper together with the banner type; it may be null, in which case
        /// nothing is shown.
        /// </summary>
        Action<KeyValuePair<SignersReportHelper, BannerType>> _ActionShowBanner;

        long _IdOrg;
        string _OrgEDRPOU;
        /// <summary>
        /// A non-empty value suppresses every banner in GetBannerType.
        /// </summary>
        string _OrgDEPT;
        /// <summary>
        /// Selects which pair of form codes is used for the pact and the report.
        /// </summary>
        bool _IsFirmJur;
        long _IdUser;

        /// <summary>
        /// Only the comparison with BankD matters: it is passed to the signature-block parser.
        /// </summary>
        PrgInteropMode _InteropMode;

        PactProcType _PactProcTypeCurrent;
        public PactProcType PactProcTypeCurrent {
            get {
                // Loads once per instance. A null or DBNull field, or any value other than 1 to 3,
                // reads as NotSent.
                if (_PactProcTypeCurrent == PactProcType.Unknown) {
                    object[] flds = DMFEnvironment.GetObject<IOrg>().GetOrgFieldsByCode(_IdOrg, new[] { "ACTUALPACT" });
                    if (flds[0] == null || flds[0] == DBNull.Value) {
                        _PactProcTypeCurrent = PactProcType.NotSent;
                    } else {
                        switch (Convert.ToInt32(flds[0])) {
                            case 1:
                                _PactProcTypeCurrent = PactProcType.Sent;
                                break;
                            case 2:
                                _PactProcTypeCurrent = PactProcType.ReturnedDuplicate;
                                break;
                            case 3:
                                _PactProcTypeCurrent = PactProcType.Accepted;
                                break;
                            default:
                                _PactProcTypeCurrent = PactProcType.NotSent;
                                break;
                        }
                    }
                }

                return _PactProcTypeCurrent;
            }
            set {
                // Unknown and NotSent are both stored as 0, which reads back as NotSent. The cache
                // is updated before the database write.
                int val = 0;
                switch (value) {
                    case PactProcType.Sent:
                        val = 1;
                        break;
                    case PactProcType.ReturnedDuplicate:
                        val = 2;
                        break;
                    case PactProcType.Accepted:
                        val = 3;
                        break;
                }

                _PactProcTypeCurrent = value;
                DMFEnvironment.GetObject<IOrg>().UpdateOrgParams(new Dictionary<string, object> { { "ACTUALPACT", val } }, _IdOrg);
            }
        }

        /// <summary>
        /// Same codes as the literals in CreatePact and CheckNeedCreateReport, chosen by
        /// _IsFirmJur.
        /// </summary>
        public long FormCodePact { get { return (_IsFirmJur) ? 12294 : 12298; } }
        public long FormCodeReport { get { return _IsFirmJur ? 12290 : 12292; } }

        /// <summary>
        /// Null until first read; the getter then caches the stored value.
        /// </summary>
        bool? _ActualReport;
        public bool ActualReport {
            get {
                if (_ActualReport == null) {
                    object[] flds = DMFEnvironment.GetObject<IOrg>().GetOrgFieldsByCode(_IdOrg, new[] { "ACTUALREPORT" });
                    // Any non-zero value counts as true.
                    _ActualReport = flds[0] != null && flds[0] != DBNull.Value && Convert.ToInt32(flds[0]) != 0;
                }

                return _ActualReport.Value;
            }
            set {
                _ActualReport = value;
                DMFEnvironment.GetObject<IOrg>().UpdateOrgParams(new Dictionary<string, object> { { "ACTUALREPORT", (value) ? 1 : 0 } }, _IdOrg);
            }
        }

        public SignersReportHelper(long idOrg, string orgEDRPOU, string orgDEPT, bool isFirmJur, long idUser, PrgInteropMode interopMode, Action<KeyValuePair<SignersReportHelper, BannerType>> actionShowBanner) {
            _ActionShowBanner = actionShowBanner;
            _IdOrg = idOrg;
            _OrgEDRPOU = orgEDRPOU;
            _OrgDEPT = orgDEPT;
            _IsFirmJur = isFirmJur;
            _IdUser = idUser;
            _InteropMode = interopMode;
        }

        /// <summary>
        /// The checks run in order. A department or a Sent pact gives None. NotSent gives Pact. An
        /// already recorded report gives None. Only Accepted or ReturnedDuplicate pacts reach the
        /// certificate check. When that check passes, ActualReport is set and persisted as a side
        /// effect, so later calls stop early.
        /// </summary>
        public BannerType GetBannerType() {
            if (!String.IsNullOrEmpty(_OrgDEPT) || PactProcTypeCurrent == PactProcType.Sent) {
                return BannerType.None;
            }

            if (PactProcTypeCurrent == PactProcType.NotSent) {
                return BannerType.Pact;
            }

            if (ActualReport) {
                return BannerType.None;
            }

            if (PactProcTypeCurrent == PactProcType.Accepted || PactProcTypeCurrent == PactProcType.ReturnedDuplicate) {
                if (CheckNeedCreateReport()) {
                    ActualReport = true;

                    return BannerType.None;
                } else {
                    return BannerType.Report;
                }
            }

            return BannerType.None;
        }

        public void CheckShowBanner() {
            BannerType bannerType = GetBannerType();
            // The callback fires only for Pact or Report.
            if (bannerType != BannerType.None && _ActionShowBanner != null) {
                _ActionShowBanner(new KeyValuePair<SignersReportHelper, BannerType>(this, bannerType));
            }
        }

        /// <summary>
        /// The new pact is dated the first day of the current month with a monthly period. A
        /// document id of zero or less gives null.
        /// </summary>
        public ZDocumentImplData CreatePact() {
            long typeCode = (_IsFirmJur) ? 12294 : 12298;
            DocCrtParam crtParam = new DocCrtParam();
            crtParam.FormCode = typeCode;
            crtParam.IDOrg = _IdOrg;
            crtParam.CrtUserId = _IdUser;
            crtParam.PerDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            crtParam.PerType = EPeriodType.Month;

            IReps reps = DMFEnvironment.GetObject<IReps>();
            long docID = reps.CreateDocument(crtParam);
            if (docID > 0) {
                return reps.OpenDocument(docID, false);
            }

            return null;
        }

        void SortCerts(List<CertInfo> ciLst) {
            // SIGN_SIMPLE is mapped to -1 so those certificates come first; the other levels
            // follow in their numeric enum order. List.Sort does not keep the order of equal
            // elements.
            ciLst.Sort(delegate (CertInfo x, CertInfo y) {
                int xl = x.SignState == DocSignState.SIGN_SIMPLE ? -1 : (int)x.SignState;
                int yl = y.SignState == DocSignState.SIGN_SIMPLE ? -1 : (int)y.SignState;

                return xl.CompareTo(yl);
            });
        }

        /// <summary>
        /// Returns false when no Sent pact exists. Returns true when the pact has no signing rows
        /// or no parsable signature block. Otherwise returns true only if every registry
        /// certificate of the SIMPLE, VIZA or STAMP level with a non-empty serial is among the
        /// pact's signers.
        /// </summary>
        bool CheckNeedCreateReport() {
            long pactTypeCode = (_IsFirmJur) ? 12294 : 12298;
            IReps reps = DMFEnvironment.GetObject<IReps>();
            ICert certProv = DMFEnvironment.GetObject<ICert>();
            long pactDocID = reps.GetLastDocumentWithSendStt(_IdOrg, pactTypeCode, DocSendStt.Sent);
            if (pactDocID > 0) {
                RepDS.DOCSIGNDataTable dsdt = reps.GetDocumentSigningData(pactDocID, null);
                if (dsdt != null && dsdt.Count > 0) {
                    byte[] signBlocksLst = null;
                    // The signature bytes come from the SIGNFILE column when filled, otherwise
                    // from a separate blob read.
                    if (dsdt[0].IsSIGNFILENull()) {
                        signBlocksLst = reps.GetDocumentSigningBlob(pactDocID, null);
                    } else {
                        signBlocksLst = dsdt[0].SIGNFILE;
                    }
                    MessageParsingData.OpInfo opBlock;
                    DocOpParser.ParseOpBlock(signBlocksLst, _InteropMode == PrgInteropMode.BankD, out opBlock, false, false);
                    if (opBlock != null) {
                        List<string> opSerial = new List<string>();
                        foreach (MessageParsingData.OpSigner os in opBlock.Signers) {
                            opSerial.Add(os.Serial);
                        }
                        CERTIFDataTable certDt = certProv.GetOrgCertReestr(_OrgEDRPOU, CertAppointment.CREATE_REESTR, ACSKType.ZVIT);
                        foreach (CERTIFRow certRow in certDt) {
                            DocSignState signLevel = (DocSignState)certRow.SIGNLEVEL;
                            if (signLevel == DocSignState.SIGN_SIMPLE || signLevel == DocSignState.SIGN_VIZA || signLevel == DocSignState.SIGN_STAMP) {
                                string serial = certRow["SERIAL"].ToString();
                                // A single uncovered certificate is enough to return false, which
                                // makes GetBannerType show the report banner.
                                if (!String.IsNullOrEmpty(serial) && !opSerial.Contains(serial)) {
                                    return false;
                                }
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        public ZDocumentImplData CreateReport() {
            IReps reps = DMFEnvironment.GetObject<IReps>();
            ICert certProv = DMFEnvironment.GetObject<ICert>();

            long pactTypeCode = (_IsFirmJur) ? 12294 : 12298;
            // Unlike the check above, this lookup also accepts a pact with RETUTN status.
            long pactDocID = reps.GetLastDocumentWithSendStt(_IdOrg, pactTypeCode, DocSendStt.RETUTN, DocSendStt.Sent);
            RepDS.DOCSIGNDataTable dsdt = reps.GetDocumentSigningData(pactDocID, null);
            if (dsdt != null && dsdt.Count > 0) {
                CERTIFDataTable orgCerts = certProv.GetOrgCertReestr(_OrgEDRPOU, CertAppointment.CREATE_REESTR, ACSKType.ZVIT);

                byte[] signBlocksLst = null;
                if (dsdt[0].IsSIGNFILENull()) {
                    signBlocksLst = reps.GetDocumentSigningBlob(pactDocID, null);
                } else {
                    signBlocksLst = dsdt[0].SIGNFILE;
                }
                MessageParsingData.OpInfo opBlock;
                DocOpParser.ParseOpBlock(signBlocksLst, _InteropMode == PrgInteropMode.BankD, out opBlock, false, false);
                if (opBlock != null) {
                    // The loop runs backwards so that RemoveAt does not shift rows still to be
                    // visited. Rows of other sign levels and rows whose serial matched a pact
                    // signer are dropped. When no signature block parses, no rows are removed at
                    // all.
                    for (int i = orgCerts.Count - 1; i >= 0; i--) {
                        DocSignState signLevel = (DocSignState)orgCerts[i].SIGNLEVEL;
                        if (signLevel != DocSignState.SIGN_SIMPLE && signLevel != DocSignState.SIGN_VIZA && signLevel != DocSignState.SIGN_STAMP) {
                            orgCerts.Rows.RemoveAt(i);

                            continue;
                        }
                        string serial = orgCerts[i]["SERIAL"].ToString();
                        bool found = false;
                        foreach (MessageParsingData.OpSigner os in opBlock.Signers) {
                            if (string.CompareOrdinal(serial, os.Serial) == 0) {
                                found = true;
                                break;
                            }
                        }
                        if (found) {
                            orgCerts.Rows.RemoveAt(i);

                            continue;
                        }
                    }
                }
                // The report is created with the same month and period settings as CreatePact.
                long typeCode = (_IsFirmJur) ? 12290 : 12292;
                DocCrtParam crtParam = new DocCrtParam();
                crtParam.FormCode = typeCode;
                crtParam.IDOrg = _IdOrg;
                crtParam.CrtUserId = _IdUser;
                crtParam.PerDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                crtParam.PerType = EPeriodType.Month;

                long docID = reps.CreateDocument(crtParam);
                if (docID > 0) {
                    ZDocumentImplData currDoc = reps.OpenDocument(docID, false);

                    VisualDocument document = currDoc.GetDocumentInstance();
                    IDocumentTable dt = document.GetTable("TAB1");
                    bool cont = document.Script.isScriptAllow;
                    List<CertInfo> rows = new List<CertInfo>();
                    foreach (CERTIFRow row in orgCerts) {
                        // Rows lacking CERTDATA get it from certProv.GetCertData before being
                        // wrapped in CertInfo.
                        if (row.IsCERTDATANull()) {
                            row.CERTDATA = certProv.GetCertData(row.CODE);
                        }
                        rows.Add(new CertInfo(row));
                    }
                    SortCerts(rows);
                    try {
                        // Document scripts are switched off while the rows are written, and the
                        // earlier setting is restored in finally even if writing fails.
                        document.Script.isScriptAllow = false;
                        if (orgCerts.Count > 0) {
                            int rowIdx = 0;

                            PropertyInfo pSignerSer = dt.GetPropertyByName("TAB1_A2");
                            PropertyInfo pSignerPost = dt.GetPropertyByName("TAB1_A4");
                            PropertyInfo pSignerName = dt.GetPropertyByName("TAB1_A1");
                            PropertyInfo pSignerPosName = dt.GetPropertyByName("TAB1_A3");
                            foreach (CertInfo ci in rows) {
                                // Existing table rows are reused in order, and a new row is added
                                // only when the index passes the current count.
                                if (rowIdx >= dt.GetRowCount()) {
                                    dt.NewRow();
                                }
                                IDocumentRow dr = dt.GetRow(rowIdx);
                                dr.SetValue(pSignerSer, ci.CertDRFO);
                                string post;
                                // The post text depends only on the sign level: SIMPLE and STAMP
                                // each have a fixed text, and every other level gets the third
                                // text.
                                if (ci.SignState == DocSignState.SIGN_SIMPLE) {
                                    post = "Підпис податкових накладних";
                                } else if (ci.SignState == DocSignState.SIGN_STAMP) {
                                    post = "Печатка установи";
                                } else {
                                    post = "Бухгалтер";
                                }
                                dr.SetValue(pSignerPost, post);
                                dr.SetValue(pSignerName, ci.SignerName);
                                dr.SetValue(pSignerPosName, ci.PosName);
                                rowIdx++;
                            }
                        }
                    } finally {
                        document.Script.isScriptAllow = cont;
                    }
                    // The checksum is computed after all rows are written, then the document is
                    // saved.
                    currDoc.FCtrlSum = ZvitInterface.Utl.CRC32VD.ComputeDocumentCheckSum(document);
                    currDoc.SaveDocument(reps);

                    return currDoc;
                }
            }

            return null;
        }
    }
}
