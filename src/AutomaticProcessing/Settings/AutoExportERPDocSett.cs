/*
 * Holds the settings for automatic document export as typed properties under
 * AutoExportERPDocPropEnum keys. Export and status sending default to on. ERPGuid and the document
 * type list are plain strings with no fallback, and DocTypesList parses the comma-separated type
 * codes again on every read.
 */
using ZvitShared.Helpers;
using System;
using System.Collections.Generic;

namespace ZvitShared.AutomaticProcessing.Settings
{
    /// <summary>
    /// Автоматична вигрузка документів
    /// </summary>
    public class AutoExportERPDocSett : AutoProcItemSettBase
    {
        /// <summary>
        /// The base receives AutoExportERPDocPropEnum, the enum that keys each property of this
        /// class.
        /// </summary>
        public AutoExportERPDocSett(Ctx context) : base(typeof(AutoExportERPDocPropEnum), context) { }

        /// <summary>
        /// Виконувати вигрузку документів
        /// </summary>
        public Boolean ExportDocument { get { return GetBoolValue(AutoExportERPDocPropEnum.ExportDocument) ?? true; } set { SetPropValue(AutoExportERPDocPropEnum.ExportDocument, value); } }
        /// <summary>
        /// Направляти статуси документів
        /// </summary>
        public Boolean SendStatuses { get { return GetBoolValue(AutoExportERPDocPropEnum.SendStatus) ?? true; } set { SetPropValue(AutoExportERPDocPropEnum.SendStatus, value); } }

        /// <summary>
        /// Has no fallback, so it reads as whatever the base returns for an unset key, possibly
        /// null.
        /// </summary>
        public String ERPGuid { get {return GetStringValue(AutoExportERPDocPropEnum.ERPGuid); } set { SetPropValue(AutoExportERPDocPropEnum.ERPGuid, value); } }

        public String DocTypesString { get { return GetStringValue(AutoExportERPDocPropEnum.DocTypesString); } set { SetPropValue(AutoExportERPDocPropEnum.DocTypesString, value); } }

        /// <summary>
        /// Returns a fresh list on each read, so changing the returned list does not change
        /// DocTypesString. Use the string setter to persist codes.
        /// </summary>
        public List<Int32> DocTypesList
        {
            get
            {
                List<Int32> rv = new List<Int32>();
                String codes = DocTypesString;
                // A null or empty string yields an empty list.
                if (!String.IsNullOrEmpty(codes))
                {
                    // Empty entries are dropped, and entries that fail Int32.TryParse are skipped
                    // without error. For example, "1,,x, 3" gives [1, 3], since TryParse accepts
                    // surrounding whitespace.
                    foreach(String item in codes.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Int32 code;
                        if (Int32.TryParse(item, out code)) rv.Add(code);
                    }
                }

                return rv;
            }
        }
    }
}
