/*
 * Holds the settings for one background import run and provides a stream-copy helper. The
 * constructor takes the context, and the caller fills in the remaining flags afterwards. They
 * cover duplicate checks, loading of NRst rows and handling of Nakl invoices. Three delegates let
 * the import report a processed file, ask whether to stop and report a registry weight increase.
 * ProgressParam carries the progress data.
 */
using System.IO;
using System.Windows.Forms; // MethodInvoker
using ZvitInterface;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;

namespace ZvitShared.Helpers
{
    public class BackgroundImpParams
    {
        public Ctx Context { get; set; }

        public int AllFileCount { get; set; }

        public bool? CheckForDuplicate { get; set; }

        public bool CanImportNRst { get; set; }

        public bool NRstAddRows { get; set; }

        public long NRstType { get; set; }

        public System.DateTime NRstPerDate { get; set; }

        public EPeriodType NRstPerType { get; set; }

        public bool DoNotRecalcNakl { get; set; }

        public bool CheckForDuplNakl { get; set; }

        public bool SetNaklInERPN { get; set; }

        public BackgroundImportType ImportType;

        public string ImpDirName { get; set; }

        public MethodInvoker OnFileProcessed { get; set; }

        public ProcStopImmediatelyEventHandler NeedStop { get; set; }

        public IProgressParam ProgressParam { get; set; }

        public RegisterImportedWeightIncreasedDelegate WeightIncreased { get; set; }

        public BackgroundImpParams(Ctx context)
        {
            Context = context;
        }

        /// <summary>
        /// Rewinds sIn to its start, so sIn must be seekable, then copies it in 512000-byte chunks
        /// until Read returns 0. sOut is written from its current position and is not rewound
        /// afterwards.
        /// </summary>
        public static void CopyStream(Stream sIn, Stream sOut)
        {
            sIn.Seek(0, SeekOrigin.Begin);
            byte[] buf = new byte[512000];
            int count = 0;
            while ((count = sIn.Read(buf, 0, buf.Length)) > 0)
            {
                sOut.Write(buf, 0, count);
            }
        }
    }
}
