/*
 * Imports DBF files from one folder through the portable import interface, then archives, deletes
 * or moves each file to an error folder. RefreshFileList builds the file list, and DoImport runs
 * ImportFromFiles on the calling thread. ImportFromFiles copies every file into a temporary
 * stream, groups files by firm, department, date and group id, and splits the groups among worker
 * threads that run ImportPortionThread. The workers fill a shared list of failed group ids, which
 * decides each file's fate after all workers have joined. StartImportEvent tells a waiting caller
 * that AllDocsCount and ProgressParam are ready or that the import failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZvitInterface;
using ZvitInterface.PortableFormatImport;
using DMF.Config;
using DMF.Client;
using DMF.Report;
using System.Threading;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Processors
{
	public class DBFAutoImport
	{
        /// <summary>
        /// Chooses which DBF content types RefreshFileList keeps. When true, it keeps only
        /// due-date, registration-data and warrant-without-documents files; when false, it keeps
        /// every other type.
        /// </summary>
        private bool _ForExtraction;        
		private string _Path;
		/// <summary>
		/// Queried only after a finished import. If it returns true, successfully imported files
		/// stay in the folder instead of being archived or deleted.
		/// </summary>
		private ProcStopImmediatelyEventHandler _NeedStop;
        private AutoImportFromDiskSettMT Settings
        {
            get
            {
                // Yields null when the item's settings are of another type.
                return _AutoProcItem.Settings as AutoImportFromDiskSettMT;
            }
        }
		/// <summary>
		/// Holds the DBF files kept by RefreshFileList plus every DBT and FPT file. Those last
		/// entries have no NameStruct until ImportFromFiles parses their names.
		/// </summary>
		List<ImportParameter> _ImportParams = new List<ImportParameter>();	
		private ImportFromDirProcItemMT _AutoProcItem;
		public int AllDocsCount
		{
			get
			{
				// Sum of the positive ProgressMax values of all worker threads. A successful
				// import fills it before StartImportEvent is set.
				return _AllDocsCount;
			}
		}
		public IProgressParam[] ProgressParam
		{
            get
            {
                return _ProgressParam;
            }
		}
		public int ImpFilesCount
		{
			get
			{
				// Includes the DBT and FPT entries, not only DBF files.
				return _ImportParams.Count;
			}
		}          

        private IPortableNaklImport _PortableImportIface;
		private int _AllDocsCount;
        private IProgressParam[] _ProgressParam;
        private Helpers.Ctx _Ctx;

        public DBFAutoImport( bool forExtraction, string path, ImportFromDirProcItemMT procItem, ProcStopImmediatelyEventHandler needStop, Helpers.Ctx context )
        {
            _ForExtraction = forExtraction;            
			_AutoProcItem = procItem;
			_Path = path;
			_NeedStop = needStop;
            _Ctx = context;
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call, so files removed from the folder since the
        /// last call drop out.
        /// </summary>
        public void RefreshFileList()
        {
            _ImportParams.Clear();
            foreach (string f in Directory.GetFiles(_Path, "*.DBF"))
            {
                ImportFileNameStruct fnStruct = null;
                try
                {
                    // A name that cannot be parsed throws, and the empty catch below silently
                    // leaves that file out of the list.
                    fnStruct = ImportFileNameStruct.Parse(f);
                    if (fnStruct.Type == ContentType.EDueDate || fnStruct.Type == ContentType.ERegData ||
                        fnStruct.Type == ContentType.EWarrantNoDocs)
                    {
                        if (_ForExtraction == false)
                            continue;
                    }
                    else
                    {
                        if (_ForExtraction == true)
                            continue;
                    }
                    ImportParameter p = new ImportParameter();
                    p.NameStruct = fnStruct;
                    p.FilePath = f;
                    p.FileName = Path.GetFileName(f);
                    _ImportParams.Add(p);
                }
                catch
                {                    
                }
            }
            // DBT and FPT files are added without any type check, so they are copied, archived,
            // deleted or moved together with the DBF files.
            string[] dbtFiles = Directory.GetFiles(_Path, "*.DBT");
            string[] fptFiles = Directory.GetFiles(_Path, "*.FPT");
            string[] files2Del = new string[dbtFiles.Length + fptFiles.Length];
            Array.Copy(dbtFiles, files2Del, dbtFiles.Length);
            Array.Copy(fptFiles, 0, files2Del, dbtFiles.Length, fptFiles.Length);
            foreach (string filePath in files2Del)
            {
                ImportParameter p = new ImportParameter();
                p.FilePath = filePath;
                p.FileName = Path.GetFileName(filePath);
                _ImportParams.Add(p);
            }
        }

		public void DoImport()
		{
            RefreshFileList();

            ImpThParam param = new ImpThParam();
            param.CodePage = CodePage.WINDOWS1251;
            this.ImportFromFiles(param);
            // An IOException gets a message saying the file is used by another process; any other
            // exception is logged with its own message.
            if (param.ImportException != null && param.ImportException is IOException)
            {
                // The message takes the file name as the text between the first pair of double
                // quotes in the IOException message; if that message has no quote, the whole
                // message is used instead.
                string[] msgParts = param.ImportException.Message.Split('"');
                string error = string.Format("Помилка! Файл\r\n{0}\r\nзайнятий іншим процесом.", msgParts.Length > 1 ? msgParts[1] : param.ImportException.Message);

                _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, error, error));
            }
            else if (param.ImportException != null)
            {
                string error = "Помилка! " + param.ImportException.Message;
                _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, error, error));
            }
            // A failed import returns before ImportFromFiles sets this, and the caller waits for it.
            StartImportEvent.Set();
		}

        /// <summary>
        /// Manual-reset and never reset here, so after the first import it stays signalled for
        /// later waits.
        /// </summary>
        public ManualResetEvent StartImportEvent = new ManualResetEvent(false);

        private class ImportPortionThParam
        {
            public ImportTaskDescription Task;
            public List< long > FailedGrpIdlist;
        }

        private class ImpThParam
        {
            public Exception ImportException;
            public string Protocol = string.Empty;
            public CodePage CodePage;
        }

        /// <summary>
        /// The argument must be an ImpThParam. Failures are stored in its ImportException instead
        /// of being thrown, and the finally block still sorts the files.
        /// </summary>
        private void ImportFromFiles(object param)
        {
            IProgress progressIface = DMFEnvironment.GetObject<IProgress>();            
            ImpThParam thParams = (ImpThParam)param;
            AutoImportFromDiskSettMT settings = (AutoImportFromDiskSettMT)_AutoProcItem.Settings;
            // One 1 MiB buffer is reused for every file, so each temp file is written in chunks of
            // at most that size.
            byte[] buffer = new byte[1024 * 1024];
            List< long > failedGrpIdList = new List< long >();
            bool importDone = false;
            

            try
            {
                foreach (ImportParameter p in _ImportParams)
                {
                    // A fresh id per file names its temp file. The finally block deletes only temp
                    // files whose id is set, which covers the files reached before a failure.
                    p.FileStreamID = Guid.NewGuid();
                    progressIface.CreateTempFile(p.FileStreamID);
                    using (FileStream stream = new FileStream(p.FilePath, FileMode.Open, FileAccess.Read))
                    {
                        int toWrite;
                        while ((toWrite = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            progressIface.WriteBufferToTempFile(p.FileStreamID, buffer, toWrite);
                        }
                    }
                }

                _PortableImportIface = DMFEnvironment.GetObject<IPortableNaklImport>();

                // Files sharing EDRPOU, department, date and group id land in one list, so a group
                // is never split across threads.
                Dictionary<GrpIdKey, List<ImportParameter>> grpIdDict = new Dictionary<GrpIdKey, List<ImportParameter>>();

                foreach (ImportParameter p in _ImportParams)
                {
                    ImportFileNameStruct fnStruct = p.NameStruct;
                    if (fnStruct == null)
                    {
                        try
                        {
                            fnStruct = ImportFileNameStruct.Parse(p.FileName);
                        }
                        catch
                        {
                            // A name that cannot be parsed keeps the file out of every group, so
                            // no worker imports it even though it was copied to a temp file.
                            continue;
                        }
                    }
                    GrpIdKey fdg = new GrpIdKey();
                    fdg.FirmEdrpou = fnStruct.EDRPOU;
                    fdg.FirmDept = fnStruct.Dept;
                    fdg.ExpDate = fnStruct.ExpDate;
                    fdg.GrpId = fnStruct.Grpid;
                    List<ImportParameter> plist;
                    if (!grpIdDict.TryGetValue(fdg, out plist))
                    {
                        plist = new List<ImportParameter>() { p };
                        grpIdDict.Add(fdg, plist);
                    }
                    else
                    {
                        plist.Add(p);
                    }
                }

                // Uses half the item's thread count, with at least one thread. For example, 8
                // gives 4, but with only 3 groups the count drops to 1; likewise 1 gives 0, which
                // becomes 1.
                int threadCount = _AutoProcItem.GetThrdCount() / 2;
                if (grpIdDict.Count < threadCount || threadCount == 0)
                    threadCount = 1;
                Thread[] impPortion = new Thread[threadCount];
                ImportPortionThParam[] importThParams = new ImportPortionThParam[threadCount];
                _ProgressParam = new IProgressParam[threadCount];
                IProgress iProgress = DMFEnvironment.GetObject<IProgress>();
                // The target counts all list entries, including ungrouped ones. For example, with
                // 10 entries and 3 threads the target is 3. Groups of 2, 2, 4 and 2 files then
                // give thread 0 four files (2+2), and thread 1 four files (4). The last 2 files
                // fall below the target and are added to thread 1.
                int toAssignCount = _ImportParams.Count / threadCount;
                int activeCount = 0; 
                int threadId = 0;
                var items = new List<ImportParameter>();
                List<ImportParameter> lastItems = null;
                foreach (var val in grpIdDict.Values)
                {
                    activeCount += val.Count;
                    items.AddRange(val);
                    // A thread is created as soon as its share of files reaches the target, so
                    // fewer threads than threadCount may be created. Once every array slot is
                    // used, later groups are left over and added to the last thread.
                    if (activeCount >= toAssignCount && threadId < threadCount)
                    {
                        impPortion[threadId] = new Thread(new ParameterizedThreadStart(ImportPortionThread));
						PrepareImportThread(importThParams, items, impPortion, iProgress, failedGrpIdList, threadId++);
                        lastItems = items;
						activeCount = 0;
                        items = new List<ImportParameter>();
                    }
                    
                }

                // Leftover files join the last thread's list. They get a thread of their own only
                // when no group total ever reached the target.
                if (activeCount > 0)
                {
                    if (lastItems != null)
                        lastItems.AddRange(items);
                    else
                    {
                        impPortion[threadId] = new Thread(new ParameterizedThreadStart(ImportPortionThread));
                        PrepareImportThread(importThParams, items, impPortion, iProgress, failedGrpIdList, threadId++);
                    }
                }
                // From here on, threadCount is the number of threads actually prepared, and slots
                // beyond it stay null.
                threadCount = threadId;
                for (int i = 0; i < threadCount; i++)
                {
					impPortion[i].Start(importThParams[i]);
                }

                // Waits for each worker to publish its ProgressMax. While it is zero, the loop
                // sleeps 200 ms and checks the same index again; negative values are skipped
                // without being added.
                for (int i = 0; i < threadCount; ++i)
                {
                    int maxVal = _ProgressParam[i].ProgressMax;
                    if (maxVal == 0)
                    {
                        Thread.Sleep(200);
                        --i;
                    }
                    else if (maxVal > 0)
                    {
                        _AllDocsCount += maxVal;
                    }
                }
                StartImportEvent.Set();
                // Unused array slots are null, hence the check.
                foreach (Thread t in impPortion)
                {
                    if (t != null)
                        t.Join();
                }
                importDone = true;
                return;               
            }
            catch (Exception ex)
            {
                thParams.ImportException = ex;
                return;
            }
            finally
            {
                // Runs after success and after an exception alike, so temp files are always
                // released and every listed file is sorted.
                foreach (ImportParameter p in _ImportParams)
                {
                    if (p.FileStreamID != Guid.Empty)
                        progressIface.DeleteTempFile(p.FileStreamID);
                    bool hasErrorFile = false;
                    try
                    {
                        if (p.NameStruct == null)
                            p.NameStruct = ImportFileNameStruct.Parse(p.FileName);
                        // A file whose group id is in the failed list goes to the error folder, or
                        // is deleted if no error folder is set. Files that succeeded are archived
                        // or deleted only when the import ran to the end and no stop was
                        // requested; otherwise they stay in the watched folder.
                        if (failedGrpIdList.Contains( p.NameStruct.Grpid ))
                        {
                            hasErrorFile = true;

                            // A foreign EDRPOU gets an extra log entry on top of the error-folder
                            // handling.
                            if (p.NameStruct.EDRPOU != _Ctx.FirmEDRPOU)
                            {
                                string messageT = "Документи з файлу " + p.FileName + " не імпортовано, ЄДРПОУ іншої установи - " + p.NameStruct.EDRPOU;
                                _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, messageT, messageT));
                            }
                        }
                        else if (importDone && (_NeedStop == null || !_NeedStop(_AutoProcItem)))
                        {
                            if (settings.SaveImportedDocs)
                                File.Move(Path.Combine(_Path, p.FileName), _AutoProcItem.GetSuccessFileFullPath(p.FileName, this.Settings));
                            else
                                File.Delete(Path.Combine(_Path, p.FileName));
                        }
                    }
                    catch
                    {
                        // A name that still cannot be parsed, or a failed archive move or delete,
                        // sends the file down the error path.
                        hasErrorFile = true;
                    }
                    if (hasErrorFile)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(settings.ImpErrorDirName))
                                File.Move(Path.Combine(_Path, p.FileName), _AutoProcItem.GetErrorFileFullPath(p.FileName, this.Settings));
                            else
                                File.Delete(Path.Combine(_Path, p.FileName));
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the slot thId of the parameter and progress arrays that ImportFromFiles later
        /// starts and polls. The caller must create the thread in the same slot.
        /// </summary>
        private void PrepareImportThread(ImportPortionThParam[] thParams, List< ImportParameter > thImportParams, Thread[] thImpPortion,
            IProgress progressIface, List<long> failedGrpIdList, int thId)
		{
			ImportTaskDescription actualTask = new ImportTaskDescription();
            actualTask.IdOrg = _Ctx.FirmCode;
			actualTask.IdUser = _Ctx.IdUser;
			actualTask.ThreadIndex = thId;
			actualTask.Params = thImportParams;
			// Duplicate checking follows the item's settings; every task runs in the background
			// under the context's firm and user.
			actualTask.CheckDuplicates = this.Settings.CheckDuplNakl;
			actualTask.IsBackground = true;
			ImportPortionThParam param = new ImportPortionThParam();
			param.Task = actualTask;
            param.FailedGrpIdlist = failedGrpIdList;
			thParams[thId] = param;
			// Each thread gets its own progress object, and the task's ProgressId ties the
			// progress reported by ImportDBF to the slot polled in ImportFromFiles.
			_ProgressParam[thId] = progressIface.GetProgressParam();
			actualTask.ProgressId = _ProgressParam[thId].Id;									
			++thId;
		}

        /// <summary>
        /// Runs on a worker thread and consumes the results of ImportDBF for its task one item at a
        /// time. Each result is logged, and failures are recorded in the shared list.
        /// </summary>
        private void ImportPortionThread(object par)
        {
            ImportPortionThParam param = (ImportPortionThParam)par;
            foreach (ZDocImpItem impT in _PortableImportIface.ImportDBF(param.Task))
            {
                // A card code of zero or below marks a failed document; its protocol is logged
                // only when one is available.
                if (impT.pImpFilesCardCode <= 0)
                {
                    if (impT.pImpFilesCancelled == DocImpCancelled.ProtocolAvail)
                    {
                        _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, impT.pImpFilesCardCode, impT.pImpProtocol, impT.pImpProtocol));
                    }

                    // Several workers append to the same list concurrently, so access is
                    // serialized on the list itself.
                    lock (param.FailedGrpIdlist)
                    {
                        param.FailedGrpIdlist.Add(impT.pFileUID);
                    }
                }
                else
                {
                    // A positive card code means the document was imported, and its protocol is
                    // logged under that card code.
                    _AutoProcItem.OnSaveLogEvent(_AutoProcItem, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, impT.pImpFilesCardCode, "Імпортовано документ:\r\n" + impT.pImpProtocol));
                }
            }
        }
	}
}
