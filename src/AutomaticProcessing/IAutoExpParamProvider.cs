/*
 * Describes a read-write set of auto-export options: an on/off flag, a target path, a format from
 * AutoExportFormatType, flags for partner IDs, per-folder splitting, protocols and attachments, a
 * start/end date pair with an all-dates flag, and a DBF layout choice.
 */
using System;
using ZvitShared.AutomaticProcessing.Settings;

namespace ZvitShared.AutomaticProcessing
{
    public interface IAutoExpParamProvider
    {
        bool AutoExportDocuments { get; set; }
        string AutoExportPath { get; set; }
        AutoExportFormatType AutoExportType { get; set; }
        bool AutoExportAddPartnerID { get; set; }
        bool AutoExportSplitDocsIntoFolders { get; set; }
        bool AutoExportAddDocProt { get; set; }
        bool AutoExportAddDocAttach { get; set; }
        DateTime RstStartDate { get; set; }
        DateTime RstEndDate { get; set; }
        bool RstAllDate { get; set; }
        bool UseNewDBFExportFormat { get; set; }
    }
}
