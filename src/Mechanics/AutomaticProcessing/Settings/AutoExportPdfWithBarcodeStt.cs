/*
 * Holds the settings of the barcode PDF export step as values keyed by members of a private enum,
 * read and written through the base class helpers. The export processor skips a run when either
 * date is null, and it reads ExportDir together with the "is-activate" and "name" entries of
 * ExportConfig.
 */
using System;
using System.Collections.Generic;
using DMF.Config;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Settings
{
    public class AutoExportPdfWithBarcodeStt : AutoProcItemSettBase
    {
        public AutoExportPdfWithBarcodeStt(Ctx context) : base(typeof(AutoExportPdfWithBarcodeEnum),context)
        {
        }

        enum AutoExportPdfWithBarcodeEnum
        {
            DateStart,
            DateEnd,
            ExportDir,
            ExportConfig
        }

        public DateTime? DateStart
        {
            get { return GetDateTimeValue(AutoExportPdfWithBarcodeEnum.DateStart); }
            set { SetPropValue(AutoExportPdfWithBarcodeEnum.DateStart, value); }
        }

        public DateTime? DateEnd
        {
            get { return GetDateTimeValue(AutoExportPdfWithBarcodeEnum.DateEnd); }
            set { SetPropValue(AutoExportPdfWithBarcodeEnum.DateEnd, value); }
        }

        public string ExportDir
        {
            get { return GetStringValue(AutoExportPdfWithBarcodeEnum.ExportDir); }
            set { SetPropValue(AutoExportPdfWithBarcodeEnum.ExportDir, value); }
        }

        public Dictionary<string, string> ExportConfig
        {
            // The stored value is cast directly: null stays null, and any other type throws
            // InvalidCastException.
            get { return (Dictionary<string, string>)GetPropValue(AutoExportPdfWithBarcodeEnum.ExportConfig); }
            set { SetPropValue(AutoExportPdfWithBarcodeEnum.ExportConfig, value); }
        }
    }
}
