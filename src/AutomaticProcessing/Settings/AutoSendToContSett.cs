/*
 * Holds the settings for automatic sending of documents to counterparties, each property stored
 * under an AutoSendToContPropEnum name in the base class dictionary. List-valued settings are
 * flattened to delimited strings: commas for document types, users and counterparty pairs,
 * semicolons for partner groups and excluded statuses. Boolean getters supply a default when the
 * value is missing. LoadAppSettings fills the export path from the service's server path list and
 * can check that the directory exists and is writable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Resources;


using ZvitInterface;
using ZvitData;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Settings
{
	/// <summary>
	/// Missing values fall back to the defaults in each getter, and most booleans default to false.
	/// </summary>
	public class AutoSendToContSett: AutoProcItemSettBase, IAutoExpParamProvider, IPartnerSettingsProvider
	{
        /// <summary>
        /// The enum type passed to the base decides which keys LoadSettings and SaveSettings copy.
        /// </summary>
        public AutoSendToContSett(Ctx context)
            : base(typeof(AutoSendToContPropEnum), context) { }

        /// <summary>
        /// A missing or empty value reads as DateTime.MinValue, an open lower bound.
        /// </summary>
        public DateTime RstStartDate
        {
            get 
            {
                DateTime? tmpVal = GetDateTimeValue(AutoSendToContPropEnum.RstStartDate);
                if (tmpVal == null)
                    return DateTime.MinValue;
                return tmpVal.Value;
            }
            set { SetPropValue(AutoSendToContPropEnum.RstStartDate, value); }
        }

        /// <summary>
        /// A missing value, or any date in year 1 such as a stored DateTime.MinValue, reads as
        /// DateTime.MaxValue, an open upper bound.
        /// </summary>
        public DateTime RstEndDate
        {
            get
            {
                DateTime? tmpVal = GetDateTimeValue(AutoSendToContPropEnum.RstEndDate);
                if (tmpVal == null)
                    return DateTime.MaxValue;
                else
                {
                    if (tmpVal.Value.Year == 1)
                        return DateTime.MaxValue;
                    else
                        return tmpVal.Value;
                }
            }
            set { SetPropValue(AutoSendToContPropEnum.RstEndDate, value); }
        }

        /// <summary>
        /// The getter always returns false and the setter discards its value, so nothing is stored
        /// for this key.
        /// </summary>
        public bool RstAllDate
        {
            get { return false; }
            set { }
        }

        public bool CheckNDSPayerStt
        {
            get { return GetBoolValue(AutoSendToContPropEnum.CheckPtnNDSStt) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.CheckPtnNDSStt, value); }
        }

        public bool CheckRegNakl
        {
            get { return GetBoolValue(AutoSendToContPropEnum.CheckRegNakl) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.CheckRegNakl, value); }
        }

        /// <summary>
        /// Defaults to true when the value is missing.
        /// </summary>
        public bool SelContInv
        {
            get { return GetBoolValue(AutoSendToContPropEnum.SelContInv) ?? true; }
            set { SetPropValue(AutoSendToContPropEnum.SelContInv, value); }
        }

        /// <summary>
        /// Stored as a semicolon-separated string, e.g. "12;40" reads as [12, 40]. A missing value
        /// gives an empty list, not null, and a non-numeric entry makes Convert.ToInt64 throw.
        /// </summary>
        public List<long> PartnerGroups
        {
            get
            {
                string vals = GetStringValue(AutoSendToContPropEnum.PartnGroups);
                if (vals == null)
                    vals = string.Empty;
                List<long> res = new List<long>();
                foreach (string val in vals.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    res.Add(Convert.ToInt64(val));
                return res;
            }
            // An empty list is written as an empty string.
            set
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < value.Count; i++)
                {
                    if (i > 0)
                        sb.Append(";");
                    sb.Append(value[i].ToString());
                }
                SetPropValue(AutoSendToContPropEnum.PartnGroups, sb.ToString());
            }

        }

        public bool PartWithActualLicOnly
        {
            get { return GetBoolValue(AutoSendToContPropEnum.PartnWithActLic) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.PartnWithActLic, value); }
        }

        public string DocTypesString
        {
            get { return GetStringValue(AutoSendToContPropEnum.DocTypes) ?? string.Empty; }
            set { SetPropValue(AutoSendToContPropEnum.DocTypes, value); }
        }

        /// <summary>
        /// Raw form of ContagentsSet, read and written only through that property.
        /// </summary>
        private string ContEdrpouString
        {
            get { return GetStringValue(AutoSendToContPropEnum.PartnNums) ?? string.Empty; }
            set { SetPropValue(AutoSendToContPropEnum.PartnNums, value); }
        }

        /// <summary>
        /// Stored as comma-separated "code|name" pairs, e.g. "111|A,222|B" reads as {111: A, 222:
        /// B}. A missing or empty value gives null rather than an empty dictionary.
        /// </summary>
        public Dictionary<string /*edrpou*/, string /*name*/> ContagentsSet
        {
            get
            {
                if (string.IsNullOrEmpty(ContEdrpouString))
                    return null;
                Dictionary<string, string> res = new Dictionary<string, string>();
                string contArr = ContEdrpouString;
                if (!string.IsNullOrEmpty(contArr))
                {
                    foreach (string edrpouName in contArr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Only the first two pieces of each split are used.
                        string[] parts = edrpouName.Split('|');
                        res.Add(parts[0], parts[1]);
                    }
                }
                return res;
            }
            set
            {
                // A null or empty dictionary clears the stored string, which then reads back as
                // null.
                if (value == null || value.Count == 0)
                {
                    ContEdrpouString = string.Empty;
                    return;
                }
                string contArr = string.Empty;
                foreach (KeyValuePair<string /*edrpou*/, string /*name*/> edrpouName in value)
                {
                    if (contArr != string.Empty)
                        contArr += ",";
                    contArr += edrpouName.Key + "|" + edrpouName.Value;
                }
                ContEdrpouString = contArr;
            }
        }

        /// <summary>
        /// Parses the comma-separated numbers into SDoc values, e.g. "3,7" gives [(SDoc)3,
        /// (SDoc)7]. Entries that fail int.TryParse are skipped silently. A missing value gives an
        /// empty list.
        /// </summary>
        public List<SDoc> DocTypesList
        {
            get
            {
                List<SDoc> res = new List<SDoc>();
                string strArr = DocTypesString;
                if (!string.IsNullOrEmpty(strArr))
                {
                    foreach (string val in strArr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int intVal = 0;
                        if (int.TryParse(val, out intVal))
                            res.Add((SDoc)intVal);
                    }
                }
                return res;
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    DocTypesString = string.Empty;
                    return;
                }
                string arr = string.Empty;
                foreach (SDoc val in value)
                {
                    if (arr != string.Empty)
                        arr += ",";
                    // Written as the numeric enum value, so the getter's integer parse
                    // round-trips.
                    arr += ((int)val).ToString();
                }
                DocTypesString = arr;
            }
        }

        public string RstUsers
        {
            get { return GetStringValue(AutoSendToContPropEnum.RstUser) ?? string.Empty; }
            set { SetPropValue(AutoSendToContPropEnum.RstUser, value); }
        }

        /// <summary>
        /// Same comma format and TryParse skipping as DocTypesList, over the raw RstUsers string.
        /// </summary>
        public List<int> RstUsersList
        {
            get
            {
                List<int> res = new List<int>();
                string strArr = RstUsers;
                if (!string.IsNullOrEmpty(strArr))
                {
                    foreach (string val in strArr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int intVal = 0;
                        if (int.TryParse(val, out intVal))
                            res.Add(intVal);
                    }
                }
                return res;
            }
            set
            {
                // A null or empty list stores an empty string, which reads back as an empty list.
                if (value == null || value.Count == 0)
                {
                    RstUsers = string.Empty;
                    return;
                }
                StringBuilder sb = new StringBuilder();
                foreach (int val in value)
                {
                    if (sb.Length > 0)
                        sb.Append(",");
                    sb.Append(val);
                }
                RstUsers = sb.ToString();
            }
        }

        
        #region NaklRst Settings
        public bool RstSendOnlyRegRK//only registered nakladnats
        {
            // Defaults to true when the value is missing.
            get { return GetBoolValue(AutoSendToContPropEnum.RstSendOnlyRegRK) ?? true; }
            set { SetPropValue(AutoSendToContPropEnum.RstSendOnlyRegRK, value); }
        }

        public bool NaklRstToERPN
        {
            get { return GetBoolValue(AutoSendToContPropEnum.NaklRstToERPN) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.NaklRstToERPN, value); }
        }

        #endregion

        #region Auto-export DBF
        public bool AutoExportDocuments
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportDocuments) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportDocuments, value); }
        }

        public string AutoExportPath
        {
            get { return GetStringValue(AutoSendToContPropEnum.AutoExportPath); }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportPath, value); }
        }
        
        /// <summary>
        /// Stored as an int. A missing value reads as the enum member with value 0.
        /// </summary>
        public AutoExportFormatType AutoExportType
        {
            get { return (AutoExportFormatType)(GetIntValue(AutoSendToContPropEnum.AutoExportType) ?? 0); }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportType, (int)value); }
        }

        public bool AutoExportAddPartnerID
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportAddPartnerID) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportAddPartnerID, value); }
        }

        public bool AutoExportSplitDocsIntoFolders
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportSplitDocsIntoFolders) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportSplitDocsIntoFolders, value); }
        }

        public bool AutoExportAddDocProt
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportAddDocProtocol) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportAddDocProtocol, value); }
        }

        public bool AutoExportAddDocAttach
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportAddDocAttachment) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportAddDocAttachment, value); }
        }
        #endregion

        public bool UseDateBeg
        {
            // Defaults to true, unlike UseDateEnd, which defaults to false.
            get { return GetBoolValue(AutoSendToContPropEnum.UseDateBeg) ?? true; }
            set { SetPropValue(AutoSendToContPropEnum.UseDateBeg, value); }
        }

        public bool UseDateEnd
        {
            get { return GetBoolValue(AutoSendToContPropEnum.UseDateEnd) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.UseDateEnd, value); }
        }

        public bool UseOnlyStampKey
        {
            get { return GetBoolValue(AutoSendToContPropEnum.UseOnlyStampKey) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.UseOnlyStampKey, value); }
        }

        public bool SendEDKCheckedOnly
        {
            get { return GetBoolValue(AutoSendToContPropEnum.SendEDKCheckedOnly) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.SendEDKCheckedOnly, value); }
        }

        public bool ReplacePartnerWithEDKData
        {
            get { return GetBoolValue(AutoSendToContPropEnum.ReplacePartnerWithEDKData) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.ReplacePartnerWithEDKData, value); }
        }

        /// <summary>
        /// Getter parses a semicolon-separated list of Int16 codes cast to DocStatus, e.g. "2;5". A
        /// missing or empty value gives null.
        /// </summary>
        public DocStatus[] ExcludedDocStatuses
        {
            get
            {
                string vals = GetStringValue(AutoSendToContPropEnum.ExcludedDocStatuses);
                if (string.IsNullOrEmpty(vals))
                    return null;
                List<DocStatus> res = new List<DocStatus>();
                foreach (string val in vals.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    res.Add((DocStatus)Convert.ToInt16(val));
                return res.ToArray();
            }
            set
            {
                SetPropValue(AutoSendToContPropEnum.ExcludedDocStatuses, string.Empty);
            }
        }

        /// <summary>
        /// Getter parses a comma-separated list of ints and returns null when the value is missing
        /// or empty. A null value written through the setter is stored as an empty string.
        /// </summary>
        public List<int> IncludedDocStatusGroups
        {
            get
            {
                string vals = GetStringValue(AutoSendToContPropEnum.IncludedDocStatusGroup);
                if (string.IsNullOrEmpty(vals))
                    return null;
                string[] groups = vals.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<int> res = new List<int>();
                foreach (string val in groups)
                    res.Add(Convert.ToInt32(val));
                return res;
            }
            set
            {
                string val = value == null ? string.Empty : NaklFunction.GetJoinedVals(value);
                SetPropValue(AutoSendToContPropEnum.IncludedDocStatusGroup, val);
            }
        }
        public bool UseNewDBFExportFormat
        {
            get { return GetBoolValue(AutoSendToContPropEnum.UseNewDBFExportFormat) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.UseNewDBFExportFormat, value); }
        }

        /// <summary>
        /// Refreshes AutoExportPath from the service's SchetExportPath entry. The path is cleared
        /// first, so when the service returns no entry it ends up null. Checks run only when
        /// auto-export is on and throwIfError is set. They stop at the first failure: path missing,
        /// directory missing or inaccessible, then no write access.
        /// </summary>
        public override void LoadAppSettings(bool throwIfError)
        {
            AutoExportPath = null;
            IAPServiceControl apService = ObjHelper.APControl;
            Dictionary<LocalPathType, string> pathesArr = apService.GetPaths(new List<LocalPathType>() { LocalPathType.SchetExportPath });
            string path;
            // TryGetValue leaves path null when the entry is absent, and the first check below
            // relies on that.
            pathesArr.TryGetValue(LocalPathType.SchetExportPath, out path);
            if (AutoExportDocuments && throwIfError)
            {
                if (string.IsNullOrEmpty(path))
                    throw new Exception("Не заданий серверний шлях до каталогу експорту документів");
                if (!apService.CheckServerPathExists(LocalPathType.SchetExportPath))
                    throw new FormattedException("Серверний шлях до каталогу експорту документів ({0}) не існує або відсутні права доступу до каталогу",
                        pathesArr[LocalPathType.SchetExportPath]);
                if (!apService.CheckServerPathWriteAccess(LocalPathType.SchetExportPath))
                    throw new FormattedException("Недостатньо прав для запису до каталогу експорту документів: ({0})",
                        pathesArr[LocalPathType.SchetExportPath]);
            }
            // Assigned even when no checks ran, so AutoExportPath always reflects the service's
            // current answer.
            AutoExportPath = path;
        }

        public string Notation
        {
            get
            {
                return GetStringValue(AutoSendToContPropEnum.Notation);
            }
            set
            {
                SetPropValue(AutoSendToContPropEnum.Notation, value);
            }
        }

        public bool CheckNotation
        {
            get
            {
                // A missing value reads as false, as for the other optional flags below.
                return GetBoolValue(AutoSendToContPropEnum.CheckNotation) ?? false;
            }
            set
            {
                SetPropValue(AutoSendToContPropEnum.CheckNotation, value);
            }
        }

        public bool CreateExciseSecondCopy
        {
            get
            {
                return GetBoolValue(AutoSendToContPropEnum.CreateExciseSecondCopy) ?? false;
            }
            set
            {
                SetPropValue(AutoSendToContPropEnum.CreateExciseSecondCopy, value);
            }
        }

        public bool GetAdd2ByMetroRules
        {
            get
            {
                return GetBoolValue(AutoSendToContPropEnum.GetAdd2ByMetroRules) ?? false;
            }
            set
            {
                SetPropValue(AutoSendToContPropEnum.GetAdd2ByMetroRules, value);
            }
        }

        /// <summary>
        /// Plain text, returned as null when missing, unlike the string properties above that fall
        /// back to an empty string.
        /// </summary>
        public string Add2CorrReason
        {
            get { return GetStringValue(AutoSendToContPropEnum.Add2CorrReason); }
            set { SetPropValue(AutoSendToContPropEnum.Add2CorrReason, value); }
        }

    }
}
