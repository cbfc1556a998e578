/*
 * Groups the inputs for importing one portion of files from disk: the file names, target
 * directory, import settings, logging, stop and progress handlers, and a list of modified
 * documents that starts empty for each instance.
 */
using System.Collections.Generic;
using ZvitInterface;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;

namespace ZvitShared.AutomaticProcessing.Processors
{
    class ImportDocPortionFromDiskParamsMT
    {
        public string[] Filenames { get; set; }
        public SaveLogEventHandler SaveLogHandler { get; set; }
        public ProcStopImmediatelyEventHandler StopImmediateHandler { get; set; }
        public AutoImportFromDiskSettMT ImportSettings { get; set; }
        public IAutoProcItem CurrProcItem { get; set; }
        public bool AutoExportISPRO { get; set; }
        public string ImportDir { get; set; }

        public IProgressParam ProgressParam { get; set; }
        public List<IMailRcvModifiedItem> ModifiedDocs = new List<IMailRcvModifiedItem>();
    }
}
