/*
 * Exposes the settings of one automatic processing item as typed properties over a property store
 * in AutoProcItemSettBase, keyed by AutoSendPDFMailPropEnum members. Each getter reads the raw
 * stored value through GetStringValue, GetBoolValue, GetIntValue or GetDateTimeValue and
 * substitutes a fixed default when nothing is stored. Each setter writes back through
 * SetPropValue. List properties are persisted as delimited strings: partner groups use ';' and the
 * other lists use ','. Every list property rides on a matching string property or key, so both
 * views always show the same stored data. LoadAppSettings checks the server export directory
 * through the service proxy, but only when auto-export is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZvitData;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Settings
{
    /// <summary>
    /// Passes the enum type to the base class so that every property below is read and written
    /// under a member of AutoSendPDFMailPropEnum.
    /// </summary>
    public class AutoSendPDFMailSett : AutoProcItemSettBase
    {
        public AutoSendPDFMailSett(Ctx context)
            : base(typeof(AutoSendPDFMailPropEnum), context)
        {

        }
        /// <summary>
        /// An unset value reads as DateTime.MinValue rather than null, so callers cannot tell
        /// "never set" apart from an explicit MinValue.
        /// </summary>
        public DateTime RstStartDate
        {
            get
            {
                DateTime? value = GetDateTimeValue(AutoSendPDFMailPropEnum.RstStartDate);
                return value.HasValue ? value.Value : DateTime.MinValue;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.RstStartDate, value);
            }
        }

        /// <summary>
        /// Stored as a ';'-separated string under PartnGroups. For example, [3, 7] is written as
        /// "3;7", and "3;;7" reads back as [3, 7] because empty entries are dropped.
        /// </summary>
        public List<int> PartnerGroups
        {
            get
            {
                string str = GetStringValue(AutoSendPDFMailPropEnum.PartnGroups);
                // A missing value becomes an empty string, so the split yields nothing and the
                // getter returns an empty list instead of throwing.
                if (str == null)
                    str = string.Empty;
                List<int> lstPartnGrps = new List<int>();
                foreach(string str1 in str.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Convert.ToInt32 throws a FormatException on any non-numeric entry. This
                    // differs from the TryParse-based lists below, which skip such entries
                    // silently.
                    lstPartnGrps.Add(Convert.ToInt32(str1));
                }
                return lstPartnGrps;
            }
            set
            {
                StringBuilder sb = new StringBuilder();
                // The separator is added before every element except the first, so no trailing ';'
                // is written. An empty list stores an empty string.
                for(int i = 0; i < value.Count; i++)
                {
                    if(i > 0)
                        sb.Append(";");
                    sb.Append(value[i].ToString());
                }
                SetPropValue(AutoSendPDFMailPropEnum.PartnGroups, sb.ToString());
            }
        }

        /// <summary>
        /// A ','-separated view over DocStatusString. When nothing is stored this returns null, not
        /// an empty list, so callers must null-check it.
        /// </summary>
        public List<int> IncludedDocStatusList
        {
            get
            {
                String docStatStr = DocStatusString;
                if (String.IsNullOrEmpty(docStatStr))
                    return null;
                string[] strVals = docStatStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<int> list = new List<int>();
                foreach (string s in strVals)
                {
                    list.Add(Convert.ToInt32(s));
                }
                return list;
            }
            set
            {
                // A null or empty list clears the stored string. The getter then reads that empty
                // string back as null.
                if (value == null || value.Count == 0)
                {
                    this.DocStatusString = String.Empty;
                    return;
                }
                String statList = String.Empty;
                foreach (int i in value)
                {
                    // The emptiness of the accumulated string decides whether a comma is needed.
                    // For example, [1, 4] builds "1", then "1,4".
                    if (statList != String.Empty)
                        statList += ",";
                    statList += i.ToString();
                }
                this.DocStatusString = statList;
            }
        }

        private string DocStatsToSting(List<int> list)
        {
            String stat = String.Empty;
            for (int i = 0; i < list.Count; i++)
            {
                stat += list[i].ToString();
                if (i < list.Count - 1)
                    stat += ",";
            }
            return stat;
        }

        /// <summary>
        /// A ','-separated view over DocTypesString that always returns a list, which is empty when
        /// nothing is stored.
        /// </summary>
        public List<int> DocTypesList
        {
            get
            {
                List<int> selTypes = new List<int>();
                string txtItemsStr = DocTypesString;
                if (!String.IsNullOrEmpty(txtItemsStr))
                {
                    String[] txtItems = txtItemsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in txtItems)
                    {
                        int val;
                        // Entries that do not parse as int are skipped without error. For example,
                        // "2,x,5" yields [2, 5].
                        if (int.TryParse(s, out val))
                            selTypes.Add(val);
                    }
                }
                return selTypes;
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    this.DocTypesString = String.Empty;
                    return;
                }
                String statList = String.Empty;
                foreach (int i in value)
                {
                    if (statList != String.Empty)
                        statList += ",";
                    statList += i.ToString();
                }
                this.DocTypesString = statList;
            }
        }

        public bool UseDateBeg
        {
            get
            {
                // Yields false when nothing is stored.
                return GetBoolValue(AutoSendPDFMailPropEnum.UseDateBeg) ?? default(bool);
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.UseDateBeg, value);
            }
        }

        public bool SendImmideatly
        {
            get
            {
                return GetBoolValue(AutoSendPDFMailPropEnum.SendImmideatly) ?? default(bool);
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.SendImmideatly, value);
            }
        }

        public bool PrintSignInfo
        {
            get
            {
                // Unlike the other flags, this one yields true when nothing is stored.
                return GetBoolValue(AutoSendPDFMailPropEnum.PrintSignInfo) ?? true;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.PrintSignInfo, value);
            }
        }

        public string DocStatusString
        {
            get
            {
                // Yields an empty string, never null, when nothing is stored. The list properties
                // that read it depend on this.
                return GetStringValue(AutoSendPDFMailPropEnum.DocStatuses) ?? string.Empty;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.DocStatuses, value);
            }
        }

        public string DocTypesString
        {
            get
            {
                return GetStringValue(AutoSendPDFMailPropEnum.DocTypes) ?? string.Empty;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.DocTypes, value);
            }
        }

        /// <summary>
        /// A ','-separated view over SelectedSignsString. It parses and serializes exactly like
        /// DocTypesList.
        /// </summary>
        public List<int> SelectedSignsList
        {
            get
            {
                List<int> selSigns = new List<int>();
                string signsStr = SelectedSignsString;
                if (!String.IsNullOrEmpty(signsStr))
                {
                    String[] signs = signsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in signs)
                    {
                        int signInd;
                        if (int.TryParse(s, out signInd))
                            selSigns.Add(signInd);
                    }
                }
                return selSigns;
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    this.SelectedSignsString = String.Empty;
                    return;
                }
                String statList = String.Empty;
                foreach (int i in value)
                {
                    if (statList != String.Empty)
                        statList += ",";
                    statList += i.ToString();
                }
                this.SelectedSignsString = statList;
            }
        }

        public string SelectedSignsString
        {
            get
            {
                return GetStringValue(AutoSendPDFMailPropEnum.SelectedSigns) ?? string.Empty;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.SelectedSigns, value);
            }
        }

        /// <summary>
        /// Passes null straight through when nothing is stored, unlike RstStartDate, which
        /// substitutes MinValue.
        /// </summary>
        public DateTime? LastActivation
        {
            get
            {
                return GetDateTimeValue(AutoSendPDFMailPropEnum.LastActivation);
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.LastActivation, value);
            }
        }

        public DateTime? NextActivation
        {
            get
            {
                return GetDateTimeValue(AutoSendPDFMailPropEnum.NextActivation);
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.NextActivation, value);
            }
        }

        /// <summary>
        /// A ','-separated view over ActivationHoursString. Values are kept as parsed, with no
        /// check that they fall within a day's hour range.
        /// </summary>
        public List<int> ActivationHoursList
        {
            get
            {
                List<int> hours = new List<int>();
                string hoursStr = ActivationHoursString;
                if (!String.IsNullOrEmpty(hoursStr))
                {
                    string[] hoursStrs = hoursStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in hoursStrs)
                    {
                        int hourInd;
                        if (int.TryParse(s, out hourInd))
                            hours.Add(hourInd);
                    }
                }
                return hours;
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    this.ActivationHoursString = String.Empty;
                    return;
                }
                String statList = String.Empty;
                foreach (int i in value)
                {
                    if (statList != String.Empty)
                        statList += ",";
                    statList += i.ToString();
                }
                this.ActivationHoursString = statList;
            }
        }

        public string ActivationHoursString
        {
            get
            {
                return GetStringValue(AutoSendPDFMailPropEnum.ActivationHours) ?? string.Empty;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.ActivationHours, value);
            }
        }

        public string RecieverEmailString
        {
            get
            {
                return GetStringValue(AutoSendPDFMailPropEnum.RecieverEmail) ?? string.Empty;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.RecieverEmail, value);
            }
        }

        public bool AutoExportDocuments
        {
            get
            {
                return GetBoolValue(AutoSendPDFMailPropEnum.AutoExportDocuments) ?? false;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.AutoExportDocuments, value);
            }
        }

        public int DocRoutes
        {
            get
            {
                // -1 is returned when no value is stored.
                return GetIntValue(AutoSendPDFMailPropEnum.DocRoutes) ?? -1;
            }
            set
            {
                SetPropValue(AutoSendPDFMailPropEnum.DocRoutes, value);
            }
        }
        /// <summary>
        /// The export paths are fetched on every call, but the checks below run only when
        /// AutoExportDocuments is set and throwIfError is true. Otherwise the method returns
        /// without any effect.
        /// </summary>
        public override void LoadAppSettings(bool throwIfError)
        {
            IAPServiceControl proxy = ObjHelper.APControl;
            Dictionary<LocalPathType, string> paths = proxy.GetPaths(new List<LocalPathType> { LocalPathType.ExportPath });
            string exportPath;

            // TryGetValue leaves exportPath null when the proxy returns no entry for ExportPath,
            // and the emptiness check below catches that case.
            paths.TryGetValue(LocalPathType.ExportPath, out exportPath);

            if (this.AutoExportDocuments && throwIfError)
            {
                // The checks run in order: path configured, then path exists and is reachable,
                // then path is writable. The first failure throws.
                if (String.IsNullOrEmpty(exportPath))
                    throw new Exception("Не заданий серверний шлях до каталогу експорту документів");

                // The indexer is safe here because the emptiness check above has already confirmed
                // the key has a non-empty value.
                if (!proxy.CheckServerPathExists(LocalPathType.ExportPath))
                    throw new FormattedException("Серверний шлях до каталогу експорту документів ({0}) не існує або відсутні права доступу до каталогу",
                        new object[] { paths[LocalPathType.ExportPath] });

                if (!proxy.CheckServerPathWriteAccess(LocalPathType.ExportPath))
                    throw new FormattedException("Недостатньо прав для запису до каталогу експорту документів: ({0})",
                        new object[] { paths[LocalPathType.ExportPath] });
            }
        }
    }
}
