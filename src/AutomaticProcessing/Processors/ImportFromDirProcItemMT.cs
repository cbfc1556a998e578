/*
 * Imports report files from a folder on disk into the document store, spreading the plain files
 * over several worker threads while a DBF importer or an RTF-with-attachments importer may run on
 * one more thread. Run resets the shared counters, gathers the files, splits them into contiguous
 * portions and starts every thread. It then polls the threads and raises progress events until all
 * of them have ended. Each portion thread imports its files in batches of ten through
 * ImportSubRange, which pre-screens XML files, journals each document, and moves or deletes each
 * source file by its outcome. The counters, _DocLinkItems and _MinCardCode are shared by all
 * threads, and contract links are written once after every thread has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using ZvitShared.AutomaticProcessing.Settings;
using DMF.Config;
using ZvitInterface;
using ZvitData;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitInterface.UniCrypt;

namespace ZvitShared.AutomaticProcessing.Processors {
	/// <summary>
	/// Holds per-run state. Run must be called after InitAfterCreate, since the directory
	/// properties and the import itself read _Ctx and _Sett.
	/// </summary>
	public class ImportFromDirProcItemMT : IAutoProcItem {
		public const string ERROR_DIR_NAME = "ErrorFiles";
		public const string SUCCESS_DIR_NAME = "SuccessFiles";
		/// <summary>
		/// Serves both as the assumed weight of a document when no plain-file sizes are known and
		/// as the millisecond timeout of each Join while Run polls the DBF and attachment threads.
		/// </summary>
		private const int DBF_FILE_WEIGHT_DEF = 1000;
		/// <summary>
		/// Paths deleted at the end of Run if they still exist; Run clears the list at start.
		/// </summary>
		private List<string> impFileNames = new List<string>();
		private Ctx _Ctx;
		private AutoImportFromDiskSettMT _Sett;
		/// <summary>
		/// Maps a contract (name, number, date) to the card codes of documents bound to it. Portion
		/// threads add to it under a lock on the dictionary itself, and Run passes it to
		/// LinkDockPackages after all threads end.
		/// </summary>
		public Dictionary<DocLinkItem, List<long>> _DocLinkItems = new Dictionary<DocLinkItem, List<long>>();
		/// <summary>
		/// First positive card code recorded in the run; 0 means none yet.
		/// </summary>
		private long _MinCardCode;
		private Type _MonitorType;
		LogEnum _LogEnumName = LogEnum.IMPORT_FROM_DIR;
		private int _ImpDocCount;  // Кількість імпортованих документів
		private int _ProcessedDocCount;  // Обробленна кількість документів 
		private int _ProcessedDBFFiles;  // Оброблена кількість DBF-файлів
		private int _AllDocsCount;  // Звагальна кількість документів
		/// <summary>
		/// Sum of the byte sizes of the plain files, taken once in Run before any thread starts.
		/// </summary>
		private long _AllDocsWeight;  // Загальна вага документів
		/// <summary>
		/// Bytes reported through WeightIncreased by the portion imports; added to atomically.
		/// </summary>
		private long _ProcessedDocsWeight;  // Вага оброблених документів
		private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();

		public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
		public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
        public event EventHandler<ProgressEventArgs> ProgressEvent;

        public bool BankSubSys { get; set; }

        /// <summary>
        /// These counters are bumped from several threads at once, so each one uses Interlocked
        /// rather than ++.
        /// </summary>
        public void AddToSuccFilesCnt() {
			Interlocked.Increment(ref _ImpDocCount);
		}
		public void AddToSuccFilesCnt(int cnt) {
            Interlocked.Add(ref _ImpDocCount, cnt);
        }

		public void AddToProcessedFilesCnt() {
			AddToProcessedFilesCnt(1);
		}
		public void AddToProcessedFilesCnt(int cnt) {
			Interlocked.Add(ref _ProcessedDocCount, cnt);
		}

		/// <summary>
		/// Unlike the overload with a count, this one raises only _ProcessedDocCount and leaves
		/// _ProcessedDBFFiles as it is.
		/// </summary>
		public void DBFAddToProcessedFilesCnt() {
			AddToProcessedFilesCnt(1);
		}

		/// <summary>
		/// Run calls this with the growth of a DBF slot's ProgressCur2. The DBF count feeds the
		/// weight estimate, where each DBF file is valued at averWeight bytes.
		/// </summary>
		public void DBFAddToProcessedFilesCnt(int cnt) {
			Interlocked.Add(ref _ProcessedDocCount, cnt);
            Interlocked.Add(ref _ProcessedDBFFiles, cnt);
        }
        private void RegisterImportedWeightIncreased(long amount) {
            Interlocked.Add(ref _ProcessedDocsWeight, amount);
        }
		#region IAutoProcItem Members

		public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context) {
			this._MonitorType = monitorType;
			this._Sett = (AutoImportFromDiskSettMT)sett;
			this._Ctx = context;
		}

		/// <summary>
		/// In network unified mode the folder is a per-firm subfolder of ImportDirServer named by
		/// EDRPOU, or EDRPOU-Dept when a department is set (EDRPOU "X" with dept "2" gives "X-2").
		/// If that subfolder does not exist, the server root itself is used.
		/// </summary>
		private string ImportDirName {
			get {
				if(IsNetUnifiedAutoProc) {
					string d;

					if(!String.IsNullOrEmpty(_Ctx.FirmDept)) {
						d =Path.Combine(_Sett.ImportDirServer, _Ctx.FirmEDRPOU + "-" + _Ctx.FirmDept);
					} else {
						d =Path.Combine(_Sett.ImportDirServer, _Ctx.FirmEDRPOU);
					}
					if(!Directory.Exists(d)) {
						return _Sett.ImportDirServer;
					}
					return d;
				} else {
					return _Sett.ImpDirName;
				}
			}
		}

		/// <summary>
		/// Returns null in network unified mode when no error folder is set, which makes
		/// GetErrorFileFullPath fall back to an ErrorFiles folder beside the source file.
		/// </summary>
		private string ErroneousFilesDirName {
			get {
				if(IsNetUnifiedAutoProc) {
					if(String.IsNullOrEmpty(_Sett.ImpErrorDirName)) {
						return null;
					}
					if(String.IsNullOrEmpty(_Ctx.FirmDept)) {
						return Path.Combine(_Sett.ImpErrorDirName, _Ctx.FirmEDRPOU);
					}
					return Path.Combine(_Sett.ImpErrorDirName, _Ctx.FirmEDRPOU + "-" + _Ctx.FirmDept);
				} else {
					return _Sett.ImpErrorDirName;
				}
			}
		}

		/// <summary>
		/// Uses the same per-firm naming as ErroneousFilesDirName. A null or empty result leads
		/// GetSuccessFileFullPath to a SuccessFiles folder beside the source file.
		/// </summary>
		private string SuccessfulFilesDirName {
			get {
				if(IsNetUnifiedAutoProc) {
					if(String.IsNullOrEmpty(_Sett.ImportedDocsDirName)) {
						return null;
					}
					if(String.IsNullOrEmpty(_Ctx.FirmDept)) {
						return Path.Combine(_Sett.ImportedDocsDirName, _Ctx.FirmEDRPOU);
					}
					return Path.Combine(_Sett.ImportedDocsDirName, _Ctx.FirmEDRPOU + "-" + _Ctx.FirmDept);
				} else {
					return _Sett.ImportedDocsDirName;
				}
			}
		}

		private bool IsNetUnifiedAutoProc {
			get {
				// Combines the context's instance flag with the static Ctx.IsLocalAutoProc.
				return _Ctx.IsUnifiedAutoProc && !Ctx.IsLocalAutoProc;
			}
		}

		/// <summary>
		/// Blocks until every thread it starts has ended, raising ProgressEvent while it waits. It
		/// returns early when the firm has no individual tax number or when there is nothing at all
		/// to import.
		/// </summary>
		public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately) {
            if (ProgressEvent != null)
            {
                ProgressEvent.Invoke(null, new ProgressEventArgs());
            }
            impFileNames.Clear();
			_ProcessedDocCount = 0;
			_ImpDocCount = 0;
			_AllDocsCount = 0;
			_AllDocsWeight = 0;
            _ProcessedDBFFiles = 0;
            _ProcessedDocsWeight = 0;
            _DocLinkItems.Clear();
            _MinCardCode = 0;

            // A missing, null or empty INDTAXNUM stops the run before any file is touched.
            object[] coff = ObjHelper.GetOrg.GetOrgFieldsByCode(_Ctx.FirmCode, new[] { "INDTAXNUM" });
			if(coff == null || coff.Length == 0 || coff[0] == null || coff[0].ToString() == string.Empty) {
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null,
					ZvitSharedResource.IPNIsNotSetForORG, ZvitSharedResource.IPNIsNotSetForORG));
				return;
			}

			// A file named @x.xml matches two of these patterns, so the loop below keeps each path
			// once.
			string searchPattern = "*.xml;*.pfz;*.pck;*.zvb;@*.*";			

			string fDirName = ImportDirName;
			string attDirName = _Sett.ImpAttDirName;			
			string[] fileList = null;
			_ = ObjHelper.GetReps;

			RTFAttachmentAutoImport attachmentImporter = null;
			DBFAutoImport importer = null;

            // If the folder is missing, fileList stays null and no DBF importer is made. The
            // not-found message is logged only when attachment import is off.
            if (!String.IsNullOrEmpty(fDirName) && Directory.Exists(fDirName)) {
                var searchPatterns = searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var fileBag = new List<string>();
                foreach (var searchPatternItem in searchPatterns) {
                    var files = Directory.GetFiles(fDirName, searchPatternItem, SearchOption.TopDirectoryOnly);
                    foreach (var fileValue in files) {
                        if (!fileBag.Contains(fileValue)) {
                            fileBag.Add(fileValue);
                        }
                    }
                }
                fileList = fileBag.ToArray();

                importer = new DBFAutoImport(false, fDirName, this, stopImmediately, _Ctx);
			}
			else {
				if(!_Sett.ImpAtt) {
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, String.Format(ZvitSharedResource.ImportDirNotFound, fDirName)));
				}
			}

			if(!String.IsNullOrEmpty(attDirName) && Directory.Exists(attDirName) && _Sett.ImpAtt) {				
				attachmentImporter = new RTFAttachmentAutoImport(this, stopImmediately, _Ctx);
			}
			// The total thread count is the configured per-processor count times
			// Environment.ProcessorCount.
			int thrCount = GetThrdCount();            

            if (importer != null) {
			    importer.RefreshFileList();
			}

            var eventThread = (Thread)null;
            var eventThread2 = (Thread)null;

            // Only one of the two helper importers gets a thread: a DBF importer with files wins,
            // and the attachment importer is then not run in this call. Whichever runs takes one
            // slot from thrCount unless only one slot is left.
            if (importer != null && importer.ImpFilesCount > 0) {
				if(thrCount > 1) {
					thrCount--;
				}
                eventThread = new Thread(importer.DoImport);
            } else if (attachmentImporter != null) {
				if(thrCount > 1) {
					thrCount--;
				}
                eventThread2 = new Thread(attachmentImporter.ImportRtfWithAtt);
            } else {
				// With no helper thread and no files, the start and result messages are logged
				// with zero counts. When files are present, the run goes on to the portion
				// threads.
				if(fileList == null || fileList.Length == 0) {
					
					if(!BankSubSys) {
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
							String.Format(ZvitSharedResource.AutoImpStartMsg, _AllDocsCount)));
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
							String.Format(ZvitSharedResource.ImportResMessage, _ProcessedDocCount, _ImpDocCount)));
					}
					return;
				}
			}
            
            IProgress _Prog = DMFEnvironment.GetObject<IProgress>();
            var param2 = new Dictionary<Thread, ImportDocPortionFromDiskParamsMT>();
            ObjHelper.GetRTFTmpl.RefreshGlobalTemplateList(_Ctx.IdUser, false);
            if (fileList != null && fileList.Length > 0) {
				// Capping thrCount at the file count keeps fInc at least 1. Example: 23 files over
				// 4 threads give fInc 5 and the ranges [0,5), [5,10), [10,15) and [15,23), so the
				// last thread takes the remainder.
				if(thrCount > fileList.Length) {
					thrCount = fileList.Length;
				}
				int fInc = fileList.Length / thrCount;
				for(int i = 0; i < thrCount; i++) {
					int s = fInc * i;
					int e = fInc* (i + 1);
					if(i + 1 == thrCount) {
						e = fileList.Length;
					}
					var list = new List<string>();

					for(int j = s; j < e; j++) {
						list.Add(fileList[j]);
						try {
							FileInfo fInfo = new FileInfo(fileList[j]);
							// This runs on the calling thread before any worker starts, so plain
							// += is enough here. A file that cannot be read adds no weight.
							_AllDocsWeight += fInfo.Length;
						} catch (IOException e2) {
							Logger.LogException("ImportFromDirProcItemMT.GetThrdCount", e2, $"File {fileList[j]} is inacessible");
						}
					}
					
					var param = new ImportDocPortionFromDiskParamsMT();
					param.Filenames = list.ToArray();
					param.CurrProcItem = this;
                    param.ImportSettings = _Sett;
                    param.SaveLogHandler = OnSaveLogEvent;
					param.StopImmediateHandler = stopImmediately;
					param.ImportDir = fDirName;
					param.ProgressParam = _Prog.GetProgressParam();
					// A missing property counts as false.
					param.AutoExportISPRO = (param.ImportSettings.GetPropValue(LogEnum.AZIEXD_IMPORT_FROM_ISPRO.ToString()) != null ? Convert.ToBoolean(param.ImportSettings.GetPropValue(LogEnum.AZIEXD_IMPORT_FROM_ISPRO.ToString())) : false);

					param2.Add(new Thread(this.ProcessImportPortionDocsFromDiskThr), param);
				}
				// All portions are built before any thread is started. Each thread gets its own
				// params object, into which it writes ModifiedDocs.
				foreach(var item in param2) {                    
					item.Key.Start(item.Value);
				}
			}

			// Запусаємо пошук та імпорт вкладень
			if(eventThread != null) {
				importer.StartImportEvent.Reset();
				eventThread.Start();
				// Blocks until the importer sets StartImportEvent; the importer's AllDocsCount is
				// read only after this wait.
				importer.StartImportEvent.WaitOne();
			}

			if(eventThread2 != null) {
				attachmentImporter.StartImportEvent.Reset();
				eventThread2.Start();
				attachmentImporter.StartImportEvent.WaitOne();
			}

			_AllDocsCount = (fileList == null ? 0 : fileList.Length) + 
				(importer == null ? 0 : importer.AllDocsCount) +
				(attachmentImporter == null ? 0 : attachmentImporter.AllDocsCount);
			if(!BankSubSys) {
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
					String.Format(ZvitSharedResource.AutoImpStartMsg, _AllDocsCount)));
			}
			if(ProgressEvent != null) {
				ProgressEvent.Invoke(null, new ProgressEventArgs() { Max = _AllDocsCount});
			}

			//Ожидаем завершения задачи и периодически обновляем состояние формы
			int stepCnt = importer == null ? 0 : importer.AllDocsCount;
			// The average plain-file size is used as the weight of each DBF document. Example: 12
			// documents, 2 of them from DBF, and 50000 bytes of plain files give averWeight 5000
			// and dbfWeightValue 10000. With no non-DBF documents the average is 1000.
			long averWeight = _AllDocsCount - stepCnt > 0 ? _AllDocsWeight / (_AllDocsCount - stepCnt) : DBF_FILE_WEIGHT_DEF;
			long dbfWeightValue = averWeight * stepCnt;

			if(eventThread != null && importer.ProgressParam != null) {
				bool[] isProgressValueReset = new bool[importer.ProgressParam.Length];
				int[] processedDocsCountByExtensions = new int[importer.ProgressParam.Length];
                int[] processedDBFFilesCountByExtensions = new int[importer.ProgressParam.Length];

                while (true) {
					// Join with a timeout doubles as a one-second poll tick; it returns true once
					// the thread has ended.
					bool isThreadTerninated = eventThread.Join(DBF_FILE_WEIGHT_DEF);							
					bool stopProc = stopImmediately(this);
					for(int i = 0; i < importer.ProgressParam.Length; i++) {						
						if(!isProgressValueReset[i]) {
							if(importer.ProgressParam[i] != null) {
								int max = importer.ProgressParam[i].ProgressMax;
								int curr = importer.ProgressParam[i].ProgressCur;
                                // ProgressCur is cumulative, so only its growth since the last
                                // tick is added. Example: a slot read at 3 and then at 7 adds 4 to
                                // the success count on the second tick.
                                int curValue = curr - processedDocsCountByExtensions[i];
								if(curValue > 0) {
                                    AddToSuccFilesCnt(curValue);
                                    processedDocsCountByExtensions[i] = curr;
                                }
                                
								int probDBFFiles = importer.ProgressParam[i].ProgressCur2;
								int curProbDBFFiles = probDBFFiles - processedDBFFilesCountByExtensions[i];
								if (curProbDBFFiles > 0) {
									DBFAddToProcessedFilesCnt(curProbDBFFiles);
									processedDBFFilesCountByExtensions[i] = probDBFFiles;
								}
								// A stop request is passed on to every slot that is still open.
								if(stopProc) {
									importer.ProgressParam[i].StopProcess = true;
								}
								// A max of -1 also ends a slot, and so does the end of the import (a
								// refused record is never counted). Once ended, a slot is never read
								// again and its progress parameter is removed just once.
								if(curr == max || max == -1 || isThreadTerninated) {
									isProgressValueReset[i] = true;
									_Prog.DelProgressParam(importer.ProgressParam[i].Id);
								}
							}
						}
					}

                    if (ProgressEvent != null) {
						ProgressEvent.Invoke(null, new ProgressEventArgs() { Cur = _ProcessedDocCount, Max = _AllDocsCount });
                    }

					if(isThreadTerninated) {						
						break;
					}
				}
			}

			if(eventThread2 != null) {
				while (true) {
					bool isThreadTerninated = eventThread2.Join(DBF_FILE_WEIGHT_DEF);					
					if(ProgressEvent != null) {
						ProgressEvent.Invoke(null, new ProgressEventArgs() { Cur = _ProcessedDocCount, Max = _AllDocsCount });
					}
					if(isThreadTerninated) {						
						break;
					}
				}
			}
			// thrAlive becomes true only when every portion thread has joined within one pass.
			// Each Join waits up to 300 ms, so a pass can take up to 300 ms per running thread.
			bool thrAlive = false;
            while (!thrAlive) {
                thrAlive = true;
				long portionsProgress = 0;
				foreach (var item in param2) {
					if(!item.Key.Join(300)) {
						thrAlive = false;
					}
					if(item.Value.ProgressParam != null) {
						portionsProgress += item.Value.ProgressParam.ProgressCur;
					}
				}
				if(ProgressEvent != null) {
					// Weight progress adds the bytes reported by the portion imports, each counted
					// DBF file at averWeight, and each portion's ProgressCur.
					ProgressEvent.Invoke(null, new ProgressEventArgs() { Cur = _ProcessedDocCount, Max = _AllDocsCount, MaxWeight = _AllDocsWeight + dbfWeightValue, CurWeight = _ProcessedDocsWeight + (_ProcessedDBFFiles * averWeight) + portionsProgress});
				}
			}

			if(ProgressEvent != null) {
				ProgressEvent.Invoke(null, new ProgressEventArgs() { Cur = _ProcessedDocCount, Max = _AllDocsCount });
			}
			List<long> cCodes = new List<long>();

			// Modified documents are gathered from the portion params only after every portion
			// thread has ended, so reading them needs no lock.
			foreach (var item in param2) {
				_ModifiedDocs.AddRange(item.Value.ModifiedDocs);
				foreach(var item1 in item.Value.ModifiedDocs) {
					cCodes.Add(item1.CardCode);
				}
				if(item.Value.ProgressParam != null) {
					_Prog.DelProgressParam(item.Value.ProgressParam.Id);
				}
			}
			// _MinCardCode is passed along with the links; it holds the first positive card code
			// recorded by any thread.
			if(_DocLinkItems.Count > 0) {
				// Проставляем связи
				ObjHelper.GetRTFs.LinkDockPackages(_Ctx.FirmCode, _DocLinkItems, _MinCardCode);
			}
			// A listed path that is already gone is skipped.
			foreach(string fItem in impFileNames) {
				if (File.Exists(fItem)) {
					File.Delete(fItem);
				}
			}			
			// The final message also carries _ImpDocCount as a separate number.
			if(!BankSubSys) {
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null,
					String.Format(ZvitSharedResource.ImportResMessage, _ProcessedDocCount, _ImpDocCount),
					null, _ImpDocCount));
			}
		}

		/// <summary>
		/// The result grows with the core count: a configured 2 on 8 cores gives 16.
		/// </summary>
		public int GetThrdCount() {
			int result = ObjHelper.GetRTFs.GetAutoprocThrdCnt() * Environment.ProcessorCount;
			Logger.LogDebug("ImportFromDirProcItemMT.GetThrdCount", "MT: threads = " + result);
			return result;
		}
		/// <summary>
		/// Thread entry point. par is the ImportDocPortionFromDiskParamsMT built by Run, and a
		/// wrong type or an empty list ends the thread at once.
		/// </summary>
		private void ProcessImportPortionDocsFromDiskThr(object par) {
			var param = par as ImportDocPortionFromDiskParamsMT;
			if(param == null || param.Filenames == null || param.Filenames.Length == 0) {
				return;
			}
			var impParams = new BackgroundImpParams(_Ctx);
			impParams.CheckForDuplicate = true;
			impParams.ImpDirName = param.ImportDir;
			impParams.DoNotRecalcNakl = !param.ImportSettings.RecalcNakl;
			impParams.CheckForDuplNakl = param.ImportSettings.CheckDuplNakl;
			impParams.SetNaklInERPN = param.ImportSettings.NaklRstToERPN;
			impParams.ImportType = BackgroundImportType.RDAutoproc;
			
			// OnFileProcessed and WeightIncreased point back at this item's Interlocked counters,
			// so the import reports progress into the shared totals.
			impParams.OnFileProcessed = this.AddToProcessedFilesCnt;
			impParams.NeedStop = param.StopImmediateHandler;
			impParams.ProgressParam = param.ProgressParam;
			impParams.WeightIncreased = this.RegisterImportedWeightIncreased;

			// Files go in batches of ten. Example: 23 files give [0,10), [10,20) and [20,23), and
			// a stop request is checked before each batch.
			int next = 0;
			while(next < param.Filenames.Length) {
				int start = next;
				next += 10;
				int end = next;
				if(end > param.Filenames.Length) {
					end = param.Filenames.Length;
				}
				if(param.StopImmediateHandler != null && param.StopImmediateHandler(null)) {
					break;
				}
				ImportSubRange(param, impParams, start, end);
			}
		}

		/// <summary>
		/// Screens the files in [start, end) and imports the accepted ones in one Import call. It
		/// then journals every result and moves or deletes each source file.
		/// </summary>
		private void ImportSubRange(ImportDocPortionFromDiskParamsMT importParams, BackgroundImpParams backgroundImpParams,
			int start, int end) {

			var list = new List<string>();
			var impResults = new List<ImportingFile>();

			for(int i = start; i < end; i++) {
				// A stop ends screening early, but the files accepted so far are still imported
				// and journaled.
				if(importParams.StopImmediateHandler(this)) {
					break;
				}
				string fpath = importParams.Filenames[i];
				// Для всех, кроме XML-файлов используется старая схема получения данных (по имени)
				if(BankSubSys || Path.GetExtension(fpath).ToUpper() != ".XML") {
					list.Add(fpath);
				} else {
					try {
						using(FileStream stream = File.OpenRead(fpath)) {
							string errorMessage = null;
							// Запакованный файл считается ошибочным
							try {
								// A failure while checking for packing is reported as an empty
								// file.
								if(ZipPacker.CheckStreamPacked(stream)) {
									errorMessage = string.Format(ZvitSharedResource.ErrFileIsPacked,
										Path.GetFileName(fpath));
								}
							} catch {
								errorMessage = string.Format(ZvitSharedResource.ErrFileIsEmpty,
									Path.GetFileName(fpath));
							}
							if(errorMessage == null) {
								bool errorType = false;
								string fileName = Path.GetFileName(fpath);
								// A UniXML file must declare VERSION 4.1; any other value rejects
								// it as the wrong file type.
								if(ZDocImpItem.CheckIsStreamUniXML(stream)) {
									var lsElems = new Dictionary<string, string>();
									lsElems.Add("VERSION", null);
									bool isFZ6 = false;
									bool isZSG = false;
									ZDocImpItem.PreloadUNIXmlValuesFromStream(lsElems, stream, ref isFZ6, ref isZSG);
									if (lsElems["VERSION"] != "4.1") {
										errorType = true;
									}
								} else {
									// Names shorter than 47 characters pass without a check.
									// Longer names are parsed, and the code built from c_doc,
									// c_doc_sub padded to 3 and c_doc_ver padded to 2, then
									// upper-cased, must be a covering form; "j12", "1" and "5"
									// give "J1200105".
									if (fileName.Length >= 47) {
										var info = DocHeaderInfo.ParseFileName(ZFormPart.MAIN, fileName);

										if (!NaklFunction.IsCoveringForm(
											(info.c_doc + info.c_doc_sub.PadLeft(3, '0') + info.c_doc_ver.PadLeft(2, '0')).ToUpper()))
										{
											errorType = true;
										}
									}
								}
								if(errorType) {
									errorMessage = String.Format(ZvitSharedResource.WrongFileType, fileName);
								} else {
									list.Add(fpath);
								}
							}
							if(errorMessage != null) {
								// A rejected file gets a result with no ImpItems, so it takes the
								// failed path below.
								impResults.Add(new ImportingFile(fpath, null){ErrMessage = errorMessage});
							}
						}
					} catch (Exception e) {
						// A file that cannot be opened fails the same way, with the exception
						// message in its error text.
						impResults.Add(new ImportingFile(fpath, null){
							ErrMessage = string.Format(ZvitSharedResource.FileOpenError, Path.GetFileName(fpath), e.Message)
						});
					}
				}
			}
			var import = new Import(backgroundImpParams);
			var mainResults = import.DoImport(list);
			// Pre-screened failures and import results are walked as one sequence.
			foreach (ImportingFile res in ZDocImpItem.CombineIterators(impResults, mainResults)) {
				string outPutString;
				// A null ImpItems means the whole file failed: it is logged and sent to
				// ProcErrFile, and no document from it is counted.
				if(res.ImpItems == null) {
					outPutString = String.Format(ZvitSharedResource.ERROR_MESSAGE, Path.GetFileName(res.FileName), res.ErrMessage);
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null,
						outPutString, outPutString));
					try {
						ProcErrFile(res, importParams);
					} catch (IOException) {
						// The inaccessible-file message is skipped when the result already marks
						// an I/O failure.
						if(!res.IsIOException) {
							OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null,
								String.Format(ZvitSharedResource.ErrorFileInaccesible, res.FileName),
								String.Format(ZvitSharedResource.ErrorFileInaccesible, res.FileName)));
						}
					} catch (Exception e) {
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, "Помилка: " + e.ToString(),
							"Помилка: " + e.ToString()));
					}

					continue;
				}
				bool isSuccessful = true;
				StringBuilder rejectedDocProto = null;
				foreach (var zDocImpItem in res.ImpItems) {
					string fileName = Path.GetFileName(res.FileName);
					// Documents whose file name starts with SCH_ skip the card-code and cancelled
					// check, so each is journaled; only those given a card are counted imported.
					if(!fileName.ToUpper().StartsWith("SCH_")) {
						// A missing card code, or any cancel state other than FILE_IMPORT_OK,
						// rejects the document. A single rejection marks the whole file
						// unsuccessful, so the file goes to the error folder even if other
						// documents in it were imported.
						if(zDocImpItem.pImpFilesCardCode <= 0 || zDocImpItem.pImpFilesCancelled != DocImpCancelled.FILE_IMPORT_OK) {
							isSuccessful = false;
							if(rejectedDocProto == null) {
								rejectedDocProto = new StringBuilder();
							}
							// Each rejected document opens its own block under the errors header.
							rejectedDocProto.AppendLine(ZvitSharedResource.MULTIPLE_IMPORT_ERRORS);
							if(zDocImpItem.pImpFilesCancelled == DocImpCancelled.FILE_WRONG_FIRM_CODE) {
								rejectedDocProto.AppendFormat(DocRst.ImportMess7, Path.GetFileName(res.FileName));
								rejectedDocProto.AppendLine();
							}


							if(zDocImpItem.ErrorList != null && zDocImpItem.ErrorList.Count > 0) {
								foreach(string er in zDocImpItem.ErrorList) {
									rejectedDocProto.AppendLine(er);
								}
							}
							if(zDocImpItem.WarningList != null && zDocImpItem.WarningList.Count > 0) {
								rejectedDocProto.AppendLine(ZvitSharedResource.MULTIPLE_IMPORT_WARNINGS);
								foreach(string er in zDocImpItem.WarningList) {
									rejectedDocProto.AppendLine(er);
								}
							}
							continue;
						}
					}
					// Only the first positive card code is kept; later ones leave the value
					// unchanged.
					if(_MinCardCode <= 0) {
						_MinCardCode = zDocImpItem.pImpFilesCardCode;
					}
					importParams.ModifiedDocs.Add(new MailRcvModifiedItem(zDocImpItem.pImpFilesCardCode,
						zDocImpItem.pImpFilesFormCharCode, zDocImpItem.pImpFilesDocName));
					// Добавляем запрос
					if(zDocImpItem.pImpFilesIdForm > 0 && NaklFunction.isRequestGovQryMainTypes((long)zDocImpItem.pImpFilesIdForm, null)) {
						ObjHelper.GetGovQry.InsertQry((int)_Ctx.FirmCode, ZFormPart.MAIN, DateTime.Now, DateTime.Now, null, null,
							zDocImpItem.pImpFilesCardCode, null, (long)zDocImpItem.pImpFilesIdForm);
					}
					// Добавляем информацию по договору
					if(!String.IsNullOrEmpty(zDocImpItem.Dog_Name) && !String.IsNullOrEmpty(zDocImpItem.Dog_Num) && zDocImpItem.Dog_Date != null) {
						DocLinkItem link = new DocLinkItem() { DogName = zDocImpItem.Dog_Name, DogNum = zDocImpItem.Dog_Num, DogDate = zDocImpItem.Dog_Date.Value, CardCode = zDocImpItem.pImpFilesCardCode, DocDate = zDocImpItem.DocDate };
						// The dictionary is shared by every portion thread, hence the lock.
						// Documents whose link keys are equal under DocLinkItem's own equality
						// collect in one list.
						lock(_DocLinkItems) {
							if(!_DocLinkItems.ContainsKey(link)) {
								_DocLinkItems.Add(link, new List<long>() { zDocImpItem.pImpFilesCardCode });
							} else {
								_DocLinkItems[link].Add(zDocImpItem.pImpFilesCardCode);
							}
						}
					}
					// sb gathers errors and then warnings under one heading, and it stays null
					// when the document has neither.
					StringBuilder sb = null;
					if(zDocImpItem.ErrorList != null && zDocImpItem.ErrorList.Count > 0) {
						sb = new StringBuilder(ZvitSharedResource.DOC_IMPORT_PROTO_FIRST_LINE);
						sb.AppendLine();
						sb.AppendLine(ZvitSharedResource.MULTIPLE_IMPORT_ERRORS);
						foreach (string er in zDocImpItem.ErrorList) {
							sb.AppendLine(er);
						}
					}
					if(zDocImpItem.WarningList != null && zDocImpItem.WarningList.Count > 0) {
						if(sb == null) {
							sb = new StringBuilder(ZvitSharedResource.DOC_IMPORT_PROTO_FIRST_LINE);
							sb.AppendLine();
						}
						sb.AppendLine(ZvitSharedResource.MULTIPLE_IMPORT_WARNINGS);
						foreach (string er in zDocImpItem.WarningList) {
							sb.AppendLine(er);
						}
					}

					String zvitName = ObjHelper.GetRTFs.GetDocName(zDocImpItem.pImpFilesCardCode);

					// @-files get a bank-style entry with form, document name and period, and SCH_
					// files get the import protocol. Other files get a message tied to the card
					// code, with errors and warnings appended when present.
					if(fileName.StartsWith("@")) {
						string logBankMessage = String.Format(DocRst.ImportMess1, fileName) + Environment.NewLine;
						logBankMessage += String.Format(DocRst.ImportMess2, zDocImpItem.pImpFilesFormCharCode) + Environment.NewLine;
						logBankMessage += String.Format(DocRst.ImportMess2_2, zDocImpItem.pImpFilesDocName) + Environment.NewLine;
						logBankMessage +=
							String.Format(DocRst.ImportMess3,
									PeriodInfo.GetPeriodAnsiName(zDocImpItem.pImpFilesPerDate, (EPeriodType)zDocImpItem.pImpFilesPerType, true));
						SaveLogEvent(logBankMessage + Environment.NewLine + (sb == null ? null : sb.ToString()));
					} else if(fileName.ToUpper().StartsWith("SCH_")) {
						string impLogMess = String.Format(DocRst.ImportMess1, fileName) + Environment.NewLine;
						impLogMess += zDocImpItem.pImpProtocol + Environment.NewLine;
						SaveLogEvent(impLogMess + Environment.NewLine + (sb == null ? null : sb.ToString()));
					} else if(sb == null || sb.Length == 0) {
						SaveLogEvent(String.Format(ZvitSharedResource.IMPORT_MESSAGE, zvitName,
							Path.GetFileName(res.FileName)), zDocImpItem.pImpFilesCardCode);
					} else {
						SaveLogEvent(String.Format(ZvitSharedResource.IMPORT_MESSAGE, zvitName,
							Path.GetFileName(res.FileName)) + Environment.NewLine + sb.ToString(), zDocImpItem.pImpFilesCardCode);
					}
					// SCH_ documents reach this point even without a card, but only those with a
					// positive card code count as imported.
					if(zDocImpItem.pImpFilesCardCode > 0) {
						AddToSuccFilesCnt();
					}
				}
				if(rejectedDocProto != null && rejectedDocProto.Length > 0) {
					string rejectedProto = String.Format(ZvitSharedResource.REJECTED_DOC_PROTO, 
							Path.GetFileName(res.FileName)) + Environment.NewLine + rejectedDocProto;
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, rejectedProto, rejectedProto));
				}
				try { // Перемещаем успешно обработанный файл в архив
					// Successful files are archived or deleted according to SaveImportedDocs, and
					// failed ones go to ProcErrFile. An I/O error is logged as an inaccessible
					// file.
					if (isSuccessful) {
						if (importParams.ImportSettings.SaveImportedDocs) {
							string destFullName = GetSuccessFileFullPath(res.FileName, importParams.ImportSettings);
							string destDir = Path.GetDirectoryName(destFullName);
							if (!Directory.Exists(destDir)) {
								Directory.CreateDirectory(destDir);
							}
							//Вычисляем уникальное имя файла, иначе может произойти затирание
							int i = 1;
							// Example: if a.xml already exists, a_1.xml is tried next, then
							// a_2.xml, until a free name is found.
							while (File.Exists(destFullName)) {
								destFullName = Path.Combine(destDir, String.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(res.FileName),
										i++, Path.GetExtension(res.FileName)));
							}
							File.Move(res.FileName, destFullName);
						} else {
							File.Delete(res.FileName);
						}
					} else {
						ProcErrFile(res, importParams);					
					}				
				} catch (IOException) {
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null,
						String.Format(ZvitSharedResource.ErrorFileInaccesible, res.FileName),
						String.Format(ZvitSharedResource.ErrorFileInaccesible, res.FileName)));
				} catch (Exception e) {
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, "Помилка: " + e.ToString(),
						"Помилка: " + e.ToString()));
				}
			}
		}

		/// <summary>
		/// Moves the file into the error folder under a free name when ImpErrorDirName is set, and
		/// otherwise deletes it. I/O errors propagate to the caller.
		/// </summary>
		private void ProcErrFile(ImportingFile f, ImportDocPortionFromDiskParamsMT importParams) {
			if(!String.IsNullOrEmpty(importParams.ImportSettings.ImpErrorDirName)) {
				string destFullName = GetErrorFileFullPath(f.FileName, importParams.ImportSettings);
				string destDir = Path.GetDirectoryName(destFullName);
				//Вычисляем уникальное имя файла, иначе может произойти затирание
				int i = 1;
				while (File.Exists(destFullName)) {
					destFullName = Path.Combine(destDir, String.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(f.FileName),
						i++, Path.GetExtension(f.FileName)));
				}
				File.Move(f.FileName, destFullName);
			} else {
				File.Delete(f.FileName);
			}
		}

		/// <summary>
		/// fileName supplies the file name and, for the fallback, its directory. The chosen folder
		/// is created if absent, and importSettings is not read.
		/// </summary>
		public string GetErrorFileFullPath(string fileName, AutoImportFromDiskSettMT importSettings) {
			string dirName = this.ErroneousFilesDirName;
			if (String.IsNullOrEmpty(dirName)) {
				dirName = Path.Combine(Path.GetDirectoryName(fileName), ERROR_DIR_NAME);
			}
			if (!Directory.Exists(dirName)) {
				Directory.CreateDirectory(dirName);
			}
			return Path.Combine(dirName, Path.GetFileName(fileName));
		}
		/// <summary>
		/// Returns null when imported files are not kept. Otherwise the folder is a subfolder named
		/// by today's date in dd.MM.yyyy form, placed under the configured folder or under
		/// SuccessFiles beside the source file, and created if absent.
		/// </summary>
		public string GetSuccessFileFullPath(string fileName, AutoImportFromDiskSettMT importSettings)
        {
			if(!importSettings.SaveImportedDocs) {
				return null;
			}
			string dirName = this.SuccessfulFilesDirName;
			if(!String.IsNullOrEmpty(dirName)) {
				dirName = Path.Combine(dirName, DateTime.Today.ToString("dd.MM.yyyy"));
			} else {
				dirName = Path.Combine(Path.GetDirectoryName(fileName), SUCCESS_DIR_NAME);
				dirName = Path.Combine(dirName, DateTime.Today.ToString("dd.MM.yyyy"));
			}
			if (!Directory.Exists(dirName)) {
				Directory.CreateDirectory(dirName);
			}
			return Path.Combine(dirName, Path.GetFileName(fileName));
		}

		public LogEnum LogEnumName {
			get {
				return _LogEnumName;
			}
			set {
				_LogEnumName = value;
			}
		}

		public AutoProcItemSettBase Settings {
			get {
				return _Sett;
			}
		}

		/// <summary>
		/// Exceptions thrown by LoggerEvent handlers are swallowed, so a failing logger cannot end
		/// an import thread. Null arguments are ignored.
		/// </summary>
		public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args) {
			try {
				if(procItem == null || args == null) {
					return;
				}
				if(LoggerEvent != null) {
					LoggerEvent.Invoke(procItem, args);
				}
			} catch {

			}
		}

		private void SaveLogEvent(string text) {
			OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, text));
		}

		private void SaveLogEvent(string text, long cardCode) {
			OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, text));
		}

		/// <summary>
		/// Unlike OnSaveLogEvent, this lets handler exceptions reach the caller.
		/// </summary>
		public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args) {
			if(procItem == null || args == null) {
				return;
			}
			if(StatusEvent != null) {
				StatusEvent.Invoke(procItem, args);
			}
		}

		public Type MonitorType {
			get {
				return _MonitorType;
			}
		}

		public bool NeedRefreshMonitor {
			get {
				return true;
			}
		}
		#endregion

		public bool PreStart() {
			return true;
		}

		public PreStartResult PreStartAndGatherSignNeeds() {
			return null;
		}

		/// <summary>
		/// Run appends to this list from all portions and never clears it, so items from earlier
		/// runs stay unless the setter replaces the list.
		/// </summary>
		public List<IMailRcvModifiedItem> ModifiedDocs {
			get {
				return _ModifiedDocs;
			}
			set {
				_ModifiedDocs = value;
			}
		}
	}
}
