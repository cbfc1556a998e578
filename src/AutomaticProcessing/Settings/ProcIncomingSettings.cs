/*
 * Typed settings for automatic processing of incoming documents. Each property reads or writes one
 * entry keyed by ProcessIncomingDocumentsPropEnum through the base class helpers, and supplies a
 * fixed default when the stored value is null. List-valued settings are kept as comma-separated
 * strings. LoadAppSettings fetches the server export paths for the two export formats from the
 * service control object, checks them when validation is requested and the matching export is on,
 * and stores them in ExportGNAUPath and ExportPath. Because the checks read ExportGNAUEnabled and
 * Export, those flags must already hold their final values before a validating call.
 */
using System;
using System.Collections.Generic;
using ZvitData;
using ZvitInterface;
using ZvitShared.Helpers;
using Ctx = ZvitShared.Helpers.Ctx;


namespace ZvitShared.AutomaticProcessing.Settings
{
    public class ProcIncomingSettings: AutoProcItemSettBase
    {
        /// <summary>
        /// Passes the enum type to the base so that every key used below comes from
        /// ProcessIncomingDocumentsPropEnum; the context is passed through to the base as well.
        /// </summary>
        public ProcIncomingSettings(Ctx context)
            : base(typeof(ProcessIncomingDocumentsPropEnum), context)        
        {
        }

        public DateTime? DateBeg
        {
            get { return GetDateTimeValue(ProcessIncomingDocumentsPropEnum.DateBeg); }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.DateBeg, value); }
        }

        public DateTime? DateEnd
        {
            get { return GetDateTimeValue(ProcessIncomingDocumentsPropEnum.DateEnd); }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.DateEnd, value); }
        }

        public bool SendGovQuery
        {
            // An unset value counts as true, so a new item sends the query unless it is turned off
            // explicitly.
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.SendGovQuery) ?? true; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.SendGovQuery, value); }
        }
        
        public bool MergeIntoSingleDocument
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.MergeIntoSingleDocument) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.MergeIntoSingleDocument, value); }
        }
                
        public bool IgnoreWithKvt
        {
            // Defaults to true when nothing is stored, unlike most flags here, which default to
            // false.
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.IgnoreWithKvt) ?? true; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.IgnoreWithKvt, value); }
        }

        public long? AddrBookId
        {
            get { return GetLongValue(ProcessIncomingDocumentsPropEnum.AddrBookId); }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.AddrBookId, value); }
        }
        
        public string RcvCertSerial
        {
            get { return GetStringValue(ProcessIncomingDocumentsPropEnum.RcvCertSerial); }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.RcvCertSerial, value); }
        }
	   
        /// <summary>
        /// Not backed by storage: reads always return false and assignments are discarded.
        /// </summary>
        public bool AllDocuments
        {
            get { return false; }
            set { ; }
        }

        public bool UseDateBeg
        {
            // When unset, the start date is used (true) but the end date is not (UseDateEnd
            // defaults to false).
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.UseDateBeg) ?? true; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.UseDateBeg, value); }
        }

        public bool UseDateEnd
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.UseDateEnd) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.UseDateEnd, value); }
        }

        public bool Export
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.Export) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.Export, value); }
        }

        public string ExportPath
        {
            get { return GetStringValue(ProcessIncomingDocumentsPropEnum.ExportPath); }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportPath, value); }
        }

        public bool ExportERPN
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportERPN) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportERPN, value); }
        }
        public bool ExportPartner
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportPartner) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportPartner, value); }
        }

        public AutoExportFormatType ExportType
        {
                // The value is stored as an integer and read back as a long, narrowed to int, then
                // cast to the enum. For example, a stored 2 yields (AutoExportFormatType)2, and a
                // missing value yields (AutoExportFormatType)0.
                get { return (AutoExportFormatType)(int)(GetLongValue(ProcessIncomingDocumentsPropEnum.ExportType) ?? 0); }
                set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportType, (int)value); }
        }

        public string ExportGNAUPath
        {
            // Null is turned into an empty string on both read and write, so callers never receive
            // null from this property.
            get { return GetStringValue(ProcessIncomingDocumentsPropEnum.ExportGNAUPath) ?? string.Empty; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportGNAUPath, value ?? string.Empty); }
        }

        public bool UseNewDBFExportFormat
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.UseNewDBFExportFormat) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.UseNewDBFExportFormat, value); }
        }

        public bool ExportGNAUEnabled
		{
			get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportGNAUEnabled) ?? false; }
			set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportGNAUEnabled, value); }
		}

		public bool AutoAccept
		{
			get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.AutoAccept) ?? false; }
			set { SetPropValue(ProcessIncomingDocumentsPropEnum.AutoAccept, value); }
		}

		public string AutoAcceptModel
		{
			// The property name differs from its storage key: the value lives under
			// JsonAutoAcceptModel and is returned as the raw string.
			get { return GetStringValue(ProcessIncomingDocumentsPropEnum.JsonAutoAcceptModel); }
			set { SetPropValue(ProcessIncomingDocumentsPropEnum.JsonAutoAcceptModel, value); }
		}

		public bool AutoAcceptDelay
		{
			get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.AutoAcceptDelay) ?? false; }
			set { SetPropValue(ProcessIncomingDocumentsPropEnum.AutoAcceptDelay, value); }
		}

		public int AutoAcceptDelayDays
		{
			// A missing value reads as 0 days.
			get { return GetIntValue(ProcessIncomingDocumentsPropEnum.AutoAcceptDelayDays) ?? 0; }
			set { SetPropValue(ProcessIncomingDocumentsPropEnum.AutoAcceptDelayDays, value); }
		}

		public bool ExportGNAURegisteredOnly
		{
			get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportGNAURegisteredOnly) ?? false; }
			set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportGNAURegisteredOnly, value); }
		}

        public string[] CharCodes
        {
            // Splits the stored text on commas and drops empty pieces, so "A,,B" reads as
            // ["A","B"]. An unset value gives an empty array, never null.
            get { return (GetStringValue(ProcessIncomingDocumentsPropEnum.CharCodes) ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
            set
            {
                // A null or empty array is stored as an empty string. Otherwise the elements are
                // joined with commas, so ["X","Y"] is stored as "X,Y".
                if (value == null || value.Length == 0)
                    SetPropValue(ProcessIncomingDocumentsPropEnum.CharCodes, string.Empty);
                else
                    SetPropValue(ProcessIncomingDocumentsPropEnum.CharCodes, String.Join(",", value));
            }
        }

        public bool MergePDFIntoSingleFile
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.MergePDFIntoSingleFile) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.MergePDFIntoSingleFile, value); }
        }

        public bool ExportAddDocProt
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportAddDocProt) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportAddDocProt, value); }
        }
                
        public bool ExportAddDocAttach
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportAddDocAttach) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportAddDocAttach, value); }
        }

        public bool SendExciseSecondCopy
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.SendExciseSecondCopy) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.SendExciseSecondCopy, value); }
        }

        public bool ExportAddPartnerID
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportAddPartnerID) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportAddPartnerID, value); }
        }

        public bool ExportSplitDocsIntoFolders
        {
            get { return GetBoolValue(ProcessIncomingDocumentsPropEnum.ExportSplitDocsIntoFolders) ?? false; }
            set { SetPropValue(ProcessIncomingDocumentsPropEnum.ExportSplitDocsIntoFolders, value); }
        }

        public List<SDoc> DocTypes
        {
            get 
            {
                // Unlike CharCodes, an unset or empty value returns null rather than an empty
                // list. Callers must therefore check for null.
                string s = GetStringValue(ProcessIncomingDocumentsPropEnum.DocTypes);
                if (String.IsNullOrEmpty(s))
                    return null;

                // Each piece is parsed with Convert.ToInt32 and cast to SDoc, so "3,7" becomes
                // [(SDoc)3, (SDoc)7]. A piece that is not a number throws.
                string[] parts = s.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                List<SDoc> result = new List<SDoc>();
                foreach (string part in parts)
                    result.Add((SDoc)Convert.ToInt32(part));

                return result;
            }

            set 
            { 
                // Clearing stores an empty string, which the getter above then reads back as null.
                if (value == null || value.Count == 0)
                    SetPropValue(ProcessIncomingDocumentsPropEnum.DocTypes, string.Empty);
                else
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i = 0; i < value.Count; i++)
                    {
                        // A separator goes before every element except the first, so [3, 7] is
                        // written as "3,7" with no trailing comma.
                        if (i > 0) 
                            sb.Append(',');
                        sb.Append((int)value[i]);
                    }
                    SetPropValue(ProcessIncomingDocumentsPropEnum.DocTypes, sb.ToString());
                }
            }
        }


        public override void LoadAppSettings(bool throwIfError)
        {
            #region Эксорт в формат Гнау
            // Fetches the paths for both export formats in one call. The checks for existence and
            // write access are then made per path type on the same control object.
            IAPServiceControl apControl = ObjHelper.APControl;

            var pathsIn = apControl.GetPaths(new List<LocalPathType> { LocalPathType.DesAutoExportGnau, LocalPathType.DesAutoExportUsr });

            string path;
            // If the dictionary has no entry for this type, TryGetValue leaves path as null.
            pathsIn.TryGetValue(LocalPathType.DesAutoExportGnau, out path);
            // Validation runs only when the caller asks for errors and this export is enabled. In
            // every other case the path is stored without any checks.
            if (throwIfError && ExportGNAUEnabled)
            {
                if (String.IsNullOrEmpty(path))
                {
                    throw new Exception("Не заданий серверний шлях до каталогу експорту документів в форматі контролюючого органа");
                }
                else
                {
                    // Existence is checked before write access, so a missing folder reports the
                    // existence error rather than the access one. Both messages include the path
                    // taken from the dictionary.
                    if (!apControl.CheckServerPathExists(LocalPathType.DesAutoExportGnau))
                        throw new FormattedException("Серверний шлях до каталогу експорту документів в форматі контролюючого органа ({0}) не існує або відсутні права доступу до каталогу", pathsIn[LocalPathType.DesAutoExportGnau]);
                    else if (!apControl.CheckServerPathWriteAccess(LocalPathType.DesAutoExportGnau))
                        throw new FormattedException("Недостатньо прав для запису до каталогу експорту документів в форматі контролюючого органа: ({0})", pathsIn[LocalPathType.DesAutoExportGnau]);
                }
            }
            // Assigned even when no path was found; the setter turns null into an empty string.
            ExportGNAUPath = path;
			#endregion

			#region Экспорт в формат обмена
			path = null;
            pathsIn.TryGetValue(LocalPathType.DesAutoExportUsr, out path);
            // Same rule as above, but gated by the Export flag and using the exchange-format path
            // type.
            if (throwIfError && Export)
            {
                if (String.IsNullOrEmpty(path))
                {
                    throw new Exception("Не заданий серверний шлях до каталогу експорту документів в форматі обміну");
                }
                else
                {
                    // The order and messages mirror the first section: existence first, then write
                    // access, each showing the configured path.
                    if (!apControl.CheckServerPathExists(LocalPathType.DesAutoExportUsr))
                        throw new FormattedException("Серверний шлях до каталогу експорту документів в форматі обміну ({0}) не існує або відсутні права доступу до каталогу", pathsIn[LocalPathType.DesAutoExportUsr]);
                    else if (!apControl.CheckServerPathWriteAccess(LocalPathType.DesAutoExportUsr))
                        throw new FormattedException("Недостатньо прав для запису до каталогу експорту документів в форматі обміну: ({0})", pathsIn[LocalPathType.DesAutoExportUsr]);
                }
            }
            // ExportPath has no null handling, so a missing path is passed to SetPropValue as
            // null.
            ExportPath = path;
			#endregion
		}
	}
}
