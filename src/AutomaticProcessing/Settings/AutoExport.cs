/*
 * Exports a firm's primary documents for a date range into a folder. Documents are picked by kind:
 * state tax service, partner, GNAU, or own and partner together. Output is DBF archives, native
 * XML, XML with PDF, or signed PDFs. Run queries the document list through the RTFs service,
 * merges own and partner lists in the combined case, logs the start, and passes the list to
 * ExportPortion in slices of PORTION_SIZE. ExportPortion writes the format-specific files, saves
 * export dates and send statuses, and can add a protocol PDF and appendix files per document.
 * Errors inside a portion are logged through the auto-process item instead of being thrown.
 */
using System;
using System.IO;
using ZvitInterface;
using System.Collections.Generic;
using DMF.Config;
using TXTextControl;
using ZvitInterface.RTFDoc;
using System.Threading;
using ZvitInterface.UniCrypt;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.AutomaticProcessing.Settings
{
	/// <summary>
	/// Класс автоматического экспорта первичных документов.
	/// </summary>
	internal class AutoExport : IComparer<PrimaryDocInfoMin>
	{
		/// <summary>
		/// Upper-case extension shared by every XML name this class builds, including the
		/// timestamped name and names derived from a PDF name.
		/// </summary>
		private const string DotXMLFileName = ".XML";

		private AutoExpKind _ExpKind;
		private DateTime _DtStart;
		/// <summary>
		/// Null means the range has no upper bound; the constructor also maps DateTime.MaxValue to
		/// null.
		/// </summary>
		private DateTime? _DtEnd;
		private AutoExportFormatType _Format;
		private string _ExpPath;
		private bool _AddPartnerID;
		private bool _SplitDocsIntoFolders;
		private bool _AddDocProtocol;
		private bool _AddDocAttachment;
		/// <summary>
		/// Receives every log event and is the argument passed to _StopImmediately.
		/// </summary>
		private IAutoProcItem _AutoProcItem;
		private RTFDocRoute _Route;
		private List<SDoc> _SDocTypes;
		private bool _UseNewDBFFormat;
		/// <summary>
		/// Called with _AutoProcItem; a true result makes Run return before any export, and in the
		/// GNAU branch stops the per-document loop.
		/// </summary>
		private ProcStopImmediatelyEventHandler _StopImmediately;
		private ProgressEventHandler _ProgressHandler;

		//Количество выгруженных за одну транзакцию документов
		private int PORTION_SIZE = 500;

		//Выгружено документов - внутренний счетчик
		private int _Exported;

		//Всего документов для выгрузки - внутренний счетчик
		private int _AllDocs;

		// Фільтр виводить тільки ті документи, які знаходяться на обробці у ГНАУ.
		private bool _OnlyRegisteredForGNAU;

		/// <summary>
		/// Supplies the firm code, EDRPOU, department and user id used in queries, file names and
		/// every log entry.
		/// </summary>
		private Ctx _Ctx;

		/// <summary>
		/// Forwarded to each GetExportingDocs call; the GNAU query does not use it.
		/// </summary>
		private string[] _CharCodes;
		private bool _MergePDFIntoSingleFile;
		/// <summary>
		/// Read only in Run's combined branch, where it affects the last argument of
		/// GetExportingDocs for the NativeXmlPlusPDF format.
		/// </summary>
		private bool _WithFinKvt = true;

		/// <summary>
		/// Коды выгружаемых отчетов(если пусто(null) - выгружаются все)
		/// </summary>
		public string[] CharCodes
		{
			get { return this._CharCodes; }
			set { this._CharCodes = value; }
		}

		/// <summary>
		/// Документи не експортують з фінансовими квитанціями (с АИС8в1с)
		/// </summary>
		public bool WithFinKvt
		{
			get { return this._WithFinKvt; }
			set { this._WithFinKvt = value; }
		}

		/// <summary>
		/// Объединить все PDF  в один файл
		/// </summary>
		public bool MergePDFIntoSingleFile
		{
			get { return this._MergePDFIntoSingleFile; }
			set { this._MergePDFIntoSingleFile = value; }
		}

		/// <summary>
		/// Stores the export settings; only _DtEnd and _ExpPath are derived. CharCodes, WithFinKvt
		/// and MergePDFIntoSingleFile are set through properties, so they must be assigned before
		/// Run.
		/// </summary>
		public AutoExport(Ctx context, AutoExpKind expKind, DateTime dtStart, DateTime? dtEnd,
			string expPath, AutoExportFormatType formatType, bool AddPartnerId,
			bool SplitDocsIntoFolders, bool AddDocProtocol, bool AddDocAttachment, IAutoProcItem autoProcItem,
			RTFDocRoute route, List<SDoc> sDocTypes, bool useNewDBFFormat, bool onlyRegisteredForGNAU,
			ProcStopImmediatelyEventHandler stopImmediatly, ProgressEventHandler progressHandler)
		{
			this._Ctx = context;
			this._ExpKind = expKind;
			this._DtStart = dtStart;
			// An end of DateTime.MaxValue and a null end are both stored as null, so later code
			// only has to test HasValue.
			this._DtEnd = (dtEnd.HasValue && dtEnd.Value == DateTime.MaxValue) ? null : dtEnd;

			//Если вызывается фоновый процесс подготовки фирменной отчетности в станд.версии - выгружаем в папку с ЕГРПОУ
			if (this._Ctx.IsUnifiedAutoProc)
			{
				// In unified mode files go to a subfolder of expPath named after the firm's
				// EDRPOU, or EDRPOU-department when a department is set; for EDRPOU E and
				// department D the path is expPath\E-D.
				if (string.IsNullOrEmpty(this._Ctx.FirmDept))
					this._ExpPath = Path.Combine(expPath, this._Ctx.FirmEDRPOU);
				else
					this._ExpPath = Path.Combine(expPath, this._Ctx.FirmEDRPOU + "-" + this._Ctx.FirmDept);

				// Any exception from creating the folder is swallowed, so the constructor does not
				// fail for this reason.
				try
				{
					if (!Directory.Exists(this._ExpPath))
						Directory.CreateDirectory(this._ExpPath);
				}
				catch { }
			}
			else
			{
				this._ExpPath = expPath;
			}

			this._Format = formatType;
			this._AddPartnerID = AddPartnerId;
			this._SplitDocsIntoFolders = SplitDocsIntoFolders;
			this._AddDocProtocol = AddDocProtocol;
			this._AddDocAttachment = AddDocAttachment;
			this._AutoProcItem = autoProcItem;
			this._Route = route;
			this._SDocTypes = sDocTypes;
			this._OnlyRegisteredForGNAU = onlyRegisteredForGNAU;
			this._StopImmediately = stopImmediatly;
			this._ProgressHandler = progressHandler;
			this._UseNewDBFFormat = useNewDBFFormat;
		}

		/// <summary>
		/// Builds the list of documents to export, reports the total, logs the start, then exports
		/// the list portion by portion.
		/// </summary>
		public void Run()
		{
			var rtfs = ObjHelper.GetRTFs;

			List<PrimaryDocInfoMin> expDocsInfo = null;

			// A single query is used unless the kind is Both or the format is NativeXmlPlusPDF;
			// those cases take the merge branch below.
			if (this._ExpKind != AutoExpKind.Both && _Format != AutoExportFormatType.NativeXmlPlusPDF)
			{
				if (this._ExpKind == AutoExpKind.GNAU)
				{
					//Документы, отправленные ГНАУ
					expDocsInfo = rtfs.GetGNAUExportingDocs(this._Ctx.FirmCode, this._DtStart, this._DtEnd, this._OnlyRegisteredForGNAU);
				}
				else
				{
					// The end day is moved one day forward before querying (end day D is passed as
					// D+1); the GNAU query above receives the unshifted end.
					DateTime? dtEndNext = this._DtEnd;
					if (dtEndNext.HasValue && dtEndNext.Value < DateTime.MaxValue)
						dtEndNext = dtEndNext.Value.AddDays(1);

					// Gov selects documents where the firm is sender (Myself); any other kind
					// reaching here selects partner documents.
					expDocsInfo = rtfs.GetExportingDocs(this._Ctx.FirmCode,
						this._ExpKind == AutoExpKind.Gov ? MailAddrType.Myself : MailAddrType.Partner,
						this._DtStart, dtEndNext, _Route, this._SDocTypes, this._CharCodes, true);
				}
			}
			else
			{
				// Own (Myself) documents are queried only when at least one selected type is a
				// covering type according to ExportUtils; with a null or empty type list only
				// partner documents are exported.
				bool partnersCoversSDocTypes = true;
				if (this._SDocTypes != null && this._SDocTypes.Count > 0)
					foreach (SDoc item in this._SDocTypes)
					{
						if (ExportUtils.IsCoveringSDocType(item))
						{
							partnersCoversSDocTypes = false;
							break;
						}
					}

				DateTime? dtEnd = this._DtEnd;
				if (dtEnd.HasValue && dtEnd.Value < DateTime.MaxValue)
					dtEnd = dtEnd.Value.AddDays(1);

				if (!partnersCoversSDocTypes)
				{
					// The last flag is true for every format except NativeXmlPlusPDF; for that
					// format it is true only when WithFinKvt is set and the kind is Both or Gov.
					expDocsInfo = rtfs.GetExportingDocs(this._Ctx.FirmCode, MailAddrType.Myself,
						this._DtStart, dtEnd, _Route, this._SDocTypes, this._CharCodes,
						(this._Format != AutoExportFormatType.NativeXmlPlusPDF || (WithFinKvt && (this._ExpKind == AutoExpKind.Both || this._ExpKind == AutoExpKind.Gov))));
				}

				// The partner query always runs in this branch; its flag follows the same rule,
				// with Ptn in place of Gov.
				var partnerDocs = rtfs.GetExportingDocs(this._Ctx.FirmCode, MailAddrType.Partner,
						this._DtStart, dtEnd, _Route, this._SDocTypes, this._CharCodes,
						(this._Format != AutoExportFormatType.NativeXmlPlusPDF || (WithFinKvt && (this._ExpKind == AutoExpKind.Both || this._ExpKind == AutoExpKind.Ptn))));

				////Только один документ с одной карточкой
				partnerDocs.Sort(new System.Comparison<PrimaryDocInfoMin>(Compare));

				// Merges the two lists so each card appears once: own-only cards first, then all
				// partner cards. Example: own {5,7}, partner {7,9} gives 5 (Myself), 7 (Both), 9.
				List<PrimaryDocInfoMin> docsForExport = new List<PrimaryDocInfoMin>();

				if (expDocsInfo != null)
					foreach (PrimaryDocInfoMin item1 in expDocsInfo)
					{
						// Marked before the search so that own-only entries keep Myself in the
						// result list.
						item1.DocSender = MailAddrType.Myself;

						// BinarySearch needs partnerDocs sorted with the same CardCode key, which
						// the Sort above ensures; if a card occurs twice there, only the entry
						// found is marked Both.
						int idx = partnerDocs.BinarySearch(item1, this);
						if (idx < 0)
							docsForExport.Add(item1);
						else
							partnerDocs[idx].DocSender = MailAddrType.Both;
					}

				docsForExport.AddRange(partnerDocs);

				expDocsInfo = docsForExport;
			}

			// The stop request is checked once, after the queries; if it is set, nothing is logged
			// or exported.
			if (this._StopImmediately(this._AutoProcItem))
				return;
			else
			{
				if (this._ProgressHandler != null)
					this._ProgressHandler(0, expDocsInfo.Count);

				// Set before the first portion because ExportPortion reports progress against this
				// total.
				this._AllDocs = expDocsInfo.Count;

				// Suffix for the start message; it depends on the kind and, for Ptn, on the route.
				string str = "";
				if (this._ExpKind == AutoExpKind.Gov)
					str = ", які пройшли обробку в ДПС.";
				else if (this._ExpKind == AutoExpKind.Ptn)
				{
					if (this._Route == RTFDocRoute.Outgoing)
						str = ", які пройшли обробку контрагентом.";
					else
						str = ", які були підтверджені.";
				}
				else if (this._ExpKind == AutoExpKind.GNAU)
					str = " в форматі ДПС.";
				else
					str = ", які були отримані в системі.";

				// For DBF the logged count leaves out SvodUve and SprUve documents, because
				// ExportPortion leaves them out of the DBF card list as well.
				int intCount = 0;
				if (_Format == AutoExportFormatType.DBF)
				{
					// Отримуємо кількість документів, які будуть експортуватись в DBF-файлі
					foreach (PrimaryDocInfoMin pdm in expDocsInfo)
					{
						if (pdm.ExpKind != PrimaryDocKind.SvodUve && pdm.ExpKind != PrimaryDocKind.SprUve)
							intCount++;
					}
				}
				else
					intCount = expDocsInfo.Count;

				this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
						new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
						this._Ctx.IdUser,
						"$Розпочато автоматичний експорт первинних документів " + str + " Для експорту призначено " + intCount.ToString() + " документів."));

				int stop;
				if (expDocsInfo.Count > 0)
				{
					// Slices the list into consecutive portions. With 1203 documents and a portion
					// size of 500 the ranges are 0–499, 500–999 and 1000–1202; stop is clamped to
					// the last index.
					for (int start = 0; start < expDocsInfo.Count; start += PORTION_SIZE)
					{
						stop = start + PORTION_SIZE - 1;
						if (stop >= expDocsInfo.Count)
							stop = expDocsInfo.Count - 1;

						List<PrimaryDocInfoMin> portion = new List<PrimaryDocInfoMin>();
						for (int i = start; i <= stop; i++)
							portion.Add(expDocsInfo[i]);

						ExportPortion(portion);
					}

					// The completion entry is written only when the list was not empty; an empty
					// run logs only the start message.
					this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
						new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
						this._Ctx.IdUser,
						"Автоматичний експорт первинних документів завершено"));
				}
			}
		}

		/// <summary>
		/// Orders documents by CardCode; used as a Comparison for Sort and, through IComparer, for
		/// BinarySearch in Run.
		/// </summary>
		public int Compare(PrimaryDocInfoMin d1, PrimaryDocInfoMin d2)
		{
			return d1.CardCode.CompareTo(d2.CardCode);
		}

		/// <summary>
		/// Writes the files for one portion in the configured format, then walks every document of
		/// the portion to record send statuses and, if enabled, the protocol and appendix files.
		/// </summary>
		private void ExportPortion(List<PrimaryDocInfoMin> expDocsInfo)
		{
			string errorMsg = "";

			IRTFs rtfs = ObjHelper.GetRTFs;
			IReps reps = ObjHelper.GetReps;

			if (this._Format == AutoExportFormatType.DBF)
			{
				// Temp-file store that holds the DBF archives produced by ExportPortableDBF,
				// addressed by guid.
				IProgress progresQueue = DMFEnvironment.GetObject<IProgress>();

				// SvodUve and SprUve documents are excluded from the DBF export, matching the
				// count logged by Run.
				List<long> cards = new List<long>();
				foreach (PrimaryDocInfoMin pdm in expDocsInfo)
				{
					if (pdm.ExpKind != PrimaryDocKind.SvodUve && pdm.ExpKind != PrimaryDocKind.SprUve)
						cards.Add(pdm.CardCode);
				}

				List<Guid> guids = null;

				try
				{
					// Each returned guid names a temp archive; it is copied into the export folder
					// under the temp file's own name.
					guids = ObjHelper.GetReps.ExportPortableDBF(cards, this._Ctx.FirmCode, this._Ctx.IdUser, this._UseNewDBFFormat);
					foreach (Guid zipGuid in guids)
					{
						var pathToFile = Path.Combine(this._ExpPath, Path.GetFileName(progresQueue.GetTempFileName(zipGuid))); ;
						using (FileStream fs = new FileStream(pathToFile, FileMode.Create, FileAccess.Write))
						{
							byte[] data = progresQueue.ReadTempFileStream(zipGuid);
							fs.Write(data, 0, data.Length);
							this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
							new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
							this._Ctx.IdUser,
							"Збережено файл, що містить експортовані документи: " + pathToFile));
						}
					}
					// Progress advances by the DBF card count, so excluded kinds are never counted
					// and _Exported can end below _AllDocs. This branch does not call
					// SaveExportDate.
					Interlocked.Add(ref this._Exported, cards.Count);
					if (this._ProgressHandler != null)
						this._ProgressHandler(this._Exported, this._AllDocs);

					cards.Clear();
				}
				catch (Exception e)
				{
					this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
						new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
						this._Ctx.IdUser,
						"В процесі експорту сталася помилка: " + e.Message));
				}
				finally
				{
					// Temp archives are deleted whether or not copying succeeded.
					if (guids != null)
					{
						foreach (Guid zipGuid in guids)
							progresQueue.DeleteTempFile(zipGuid);
					}
				}
			}
			else
				try
				{
					string xmlFileName;

					// GNAU: each document is exported separately and only the first file returned
					// is written. Documents with no output are skipped without saving an export
					// date or counting progress.
					if (this._ExpKind == AutoExpKind.GNAU)
					{
						foreach (PrimaryDocInfoMin doc in expDocsInfo)
						{
							// Breaking here leaves the rest of the portion without files, but the
							// per-document status loop below still runs for the whole portion.
							if (this._StopImmediately(this._AutoProcItem))
								break;

							var rep = ObjHelper.GetReps.ExportToXmlEx(doc.CardCode, false, WRITE_YOUR_ID.All);

							if (rep.Count == 0)
								continue;

							xmlFileName = rep[0].FileName;

							// ExportXml returns the name of the written file, which goes into the
							// log entry.
							string fName = ExportUtils.ExportXml(rep[0].FileBody, doc, this._ExpPath, xmlFileName);
							reps.SaveExportDate(doc.CardCode);
							this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
													new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
													this._Ctx.IdUser,
													doc.CardCode,
													"Збережено файл, що містить експортовані документи: " + fName));
							// GNAU progress is counted per document here; the bulk update after
							// the branches is skipped for GNAU.
							Interlocked.Increment(ref this._Exported);
							if (this._ProgressHandler != null)
								this._ProgressHandler(this._Exported, this._AllDocs);
						}
					}
					else if (!this._MergePDFIntoSingleFile && this._Format == AutoExportFormatType.NativeXmlPlusPDF)
					{
						// One XML per document. When a PDF is produced, it is written under a free
						// name built from its base name, and the XML takes the same base name.
						// Example: if Doc.PDF exists, the files become Doc_1.PDF and Doc_1.XML (or
						// the next free XML name). Without a PDF the timestamped name is used.
						foreach (var doc in expDocsInfo)
						{
							xmlFileName = null;

							var lstDoc = new List<PrimaryDocInfoMin>() { doc };
							if (this._Format == AutoExportFormatType.NativeXmlPlusPDF)
							{
								PdfDocExportResult result = this.ExportPDF(lstDoc);
								if (result.Count > 0)
								{
									xmlFileName = GetNotExistingFileName(this._ExpPath, result[0].BaseFilename + ".PDF");
									File.WriteAllBytes(Path.Combine(this._ExpPath, xmlFileName), result.MergedDocs);
									// The XML name is derived from the PDF name actually chosen,
									// not from BaseFilename, so the two files stay paired.
									xmlFileName = GetNotExistingFileName(this._ExpPath, Path.GetFileNameWithoutExtension(xmlFileName) + DotXMLFileName);
								}
							}
							if (xmlFileName == null)
								xmlFileName = GetNotExistingFileName(this._ExpPath, this.XMLFileName);

							ExportUtils.ExportXml(ObjHelper.GetReps.ExportPortableXML(lstDoc, this._Ctx.FirmCode, this._Ctx.IdUser), this._ExpPath, xmlFileName);
							this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
								new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
								this._Ctx.IdUser,
								"Збережено файл, що містить експортовані документи: " + Path.Combine(this._ExpPath, xmlFileName)));
						}
					}
					else if (!this._MergePDFIntoSingleFile && (this._Format == AutoExportFormatType.PDFWithSigns || this._Format == AutoExportFormatType.PDFPlusP7S))
					{
						// Only OtherWithSign documents produce files; the others still get an
						// export date and progress below.
						foreach (var docInfo in expDocsInfo)
						{
							if (docInfo.ExpKind == PrimaryDocKind.OtherWithSign)
								this.ExportSigned(docInfo.CardCode);
						}
					}
					else
					{
						// All remaining cases, including merged PDF, write the whole portion into
						// one timestamped XML.
						var guid = ObjHelper.GetReps.ExportPortableXML(expDocsInfo, this._Ctx.FirmCode, this._Ctx.IdUser);

						xmlFileName = GetNotExistingFileName(this._ExpPath, this.XMLFileName);

						ExportUtils.ExportXml(guid, this._ExpPath, xmlFileName);

						this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
							new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
							this._Ctx.IdUser,
							"Збережено файл, що містить експортовані документи: " + Path.Combine(this._ExpPath, xmlFileName)));


						// The merged PDF reuses the XML base name with .PDF. It is written without
						// the free-name search, so an existing file with that name is replaced.
						if (this._Format == AutoExportFormatType.NativeXmlPlusPDF)
						{
							PdfDocExportResult result = this.ExportPDF(expDocsInfo);
							if (result.Count > 0)
							{
								xmlFileName = Path.GetFileNameWithoutExtension(xmlFileName) + ".PDF";
								File.WriteAllBytes(Path.Combine(this._ExpPath, xmlFileName), result.MergedDocs);
							}
						}
					}

					// For non-GNAU kinds, progress and export dates are updated for the whole
					// portion only after the files were written; an exception above skips this
					// step.
					if (this._ExpKind != AutoExpKind.GNAU)
					{
						Interlocked.Add(ref this._Exported, expDocsInfo.Count);

						foreach (PrimaryDocInfoMin doc in expDocsInfo)
						{
							reps.SaveExportDate(doc.CardCode);
						}

						if (this._ProgressHandler != null)
							this._ProgressHandler(this._Exported, this._AllDocs);
					}
				}
				catch (Exception e)
				{
					this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
						new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
						this._Ctx.IdUser,
						"В процесі експорту сталася помилка: " + e.Message));
				}

			// Runs for every document in the portion, even when the file export above failed or
			// was stopped.
			foreach (PrimaryDocInfoMin d in expDocsInfo)
			{
				// For a single kind, one result is recorded with a sender chosen by kind. For the
				// combined case or NativeXmlPlusPDF, one result is recorded per side named in
				// DocSender, so a Both document gets two.
				if (this._ExpKind != AutoExpKind.Both && _Format != AutoExportFormatType.NativeXmlPlusPDF)
				{
					MailAddrType sender;
					int sendStt;

					if (this._ExpKind == AutoExpKind.Gov)
					{
						sender = MailAddrType.Myself;
						// With a form code the status comes from GetNaklSendStatuses, and values
						// outside 0..20 become 0; without a form code the status is 1.
						if (d.FormCode > 0)
						{
							int ext;
							ObjHelper.GetNakl.GetNaklSendStatuses(d.CardCode, d.FormCode, out sendStt, out ext);
							if (sendStt < 0 || sendStt > 20)
								sendStt = 0;
						}
						else
							sendStt = 1;
					}
					else if (this._ExpKind == AutoExpKind.Ptn)
					{
						sender = MailAddrType.Partner;
						sendStt = ObjHelper.GetReps.GetDocSendStt(d.CardCode);
					}
					else
					{
						// Reached only for GNAU: the result has sender None and status 1.
						sender = MailAddrType.None;
						sendStt = 1;
					}

					rtfs.AddExportResult(d.CardCode, sender, sendStt);
				}
				else
				{
					// partnerSendStt can be set by GetNaklSendStatuses, but for Partner or Both
					// documents it is replaced by GetDocSendStt.
					int myselfSendStt = 0;
					int partnerSendStt = 0;

					if (d.DocSender == MailAddrType.Myself || d.DocSender == MailAddrType.Both)
					{
						if (d.FormCode > 0)
						{
							ObjHelper.GetNakl.GetNaklSendStatuses(d.CardCode, d.FormCode, out myselfSendStt, out partnerSendStt);
							if (myselfSendStt < 0 || myselfSendStt > 20)
								myselfSendStt = 0;
						}
					}
					if (d.DocSender == MailAddrType.Partner || d.DocSender == MailAddrType.Both)
					{
						partnerSendStt = ObjHelper.GetReps.GetDocSendStt(d.CardCode);
					}

					if (d.DocSender == MailAddrType.Myself || d.DocSender == MailAddrType.Both)
					{
						rtfs.AddExportResult(d.CardCode, MailAddrType.Myself, myselfSendStt);
					}
					if (d.DocSender == MailAddrType.Partner || d.DocSender == MailAddrType.Both)
					{
						rtfs.AddExportResult(d.CardCode, MailAddrType.Partner, partnerSendStt);
					}
				}

				// Builds a protocol as a temporary document, runs its CHECK script, renders it to
				// PDF and writes it. The finally block closes and deletes the temporary document
				// whenever one was created.
				if (this._AddDocProtocol)
				{
					long rd = 0;
					byte[] pdf;
					try
					{
						RTFDocCrtParam p = new RTFDocCrtParam();
						p.IsUserTmpl = false;
						p.IDOrg = this._Ctx.FirmCode;
						p.OrgEDRPOU = this._Ctx.FirmEDRPOU;
						p.CrtUserId = this._Ctx.IdUser;
						p._RtfDocPart = RTFDocPart.SheetsByAppendixes_Appendix;

						string docTitle = this.GetDocName(d.CardCode);
						rd = ObjHelper.GetRtfDoc.CreateDocProtocol(p, d.CardCode, ObjHelper.GetReps.GetCHARCODEByCardCodeWithRtfs(d.CardCode), docTitle, ref errorMsg);

						// A zero id with a message logs the error and moves to the next document,
						// which also skips the attachment export for it; rd is 0, so finally has
						// nothing to delete.
						if ((rd == 0) && (!string.IsNullOrEmpty(errorMsg)))
						{
							this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
								new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
								this._Ctx.IdUser,
								"В процесі експорту сталася помилка: " + errorMsg));
							continue;
						}

						// Invalid file-name characters are replaced with '_'; a protocol with the
						// same title replaces the earlier file.
						foreach (char ch in Path.GetInvalidFileNameChars())
							docTitle = docTitle.Replace(ch, '_');

						string outFile = "Протокол по документу " + docTitle + ".pdf";

						ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(rd, false);
						((DMF.Document.Document)doc.GetDocumentInstance()).Script.RunFunction("CHECK");

						pdf = PDFExport.ExportToPdf(this._Ctx, doc, false);

						string attachmentsPath;
						// With folder splitting, the protocol goes into a subfolder named after
						// the document's EDRPOU, which is created if needed.
						if (this._SplitDocsIntoFolders)//Получаем ЕДРПОУ документа
						{
							PrimaryDocInfo dataRTFExportPdf = rtfs.FillPrimaryDocInfo(d.CardCode);

							attachmentsPath = Path.Combine(this._ExpPath, dataRTFExportPdf.Edrpou);
							if (!Directory.Exists(attachmentsPath))
								Directory.CreateDirectory(attachmentsPath);
						}
						else
							attachmentsPath = this._ExpPath;

						File.WriteAllBytes(Path.Combine(attachmentsPath, outFile), pdf);
					}
					catch (Exception err)
					{
						this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
							new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
							this._Ctx.IdUser,
							"В процесі експорту сталася помилка: " + err.Message));
					}
					finally
					{
						if (rd > 0)
						{
							ObjHelper.GetReps.CloseDocument(rd);
							ObjHelper.GetReps.DeleteDocument(rd);
						}
					}
				}

				// Exports the document with its appendixes as PDF transfer files. The body file
				// only supplies the base name; only the non-body files are written.
				if (this._AddDocAttachment)
				{
					ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(d.CardCode, false);

					Dictionary<string, string> unzippedAppFiles = new Dictionary<string, string>();
					List<PDFExport.TransferPDFFile> pdfs = PDFExport.ExportWithAppendixesToPDF(d.CardCode, this._Ctx.FirmCode, false, false, this._Ctx.FillSignerInfo, doc, this._Ctx, unzippedAppFiles);

					string pdfFileName = null;

					string tmpPath = this._ExpPath;
					if (tmpPath != null)
					{
						// Chooses a free name in the export folder: name.pdf, then name (2).pdf,
						// name (3).pdf and so on, because idx is already 2 on the second try.
						int idx = 1;
						bool needChangeFileName = true;
						var transferFile = pdfs.Where(x => x.IsBody).FirstOrDefault();

						// Without a body file there is no base name, so the document is logged as
						// not exported and skipped.
						if (transferFile == null)
						{
							PrimaryDocInfo d1 = ObjHelper.GetRTFs.FillPrimaryDocInfo(d.CardCode);
							var dic = ObjHelper.GetReps.GetCardFieldsData(d.CardCode, new[] { "PERDATE", "PERTYPE" });

							this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
								new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
								this._Ctx.IdUser,
								"Документ " + d1.CharCode + " " + d1.DocName + " " + d1.DocNum + " від " + d1.DocDate.Value.ToString("dd.MM.yyyy") + " з періоду "
								+ PeriodInfo.GetPeriodAnsiName(Convert.ToDateTime(dic["PERDATE"]), (EPeriodType)(int)Convert.ToInt16(dic["PERTYPE"]), true) + " не експортовано. Відсутні дані для експорту"));

							continue;
						}

						string pdfName = Path.GetFileNameWithoutExtension(transferFile.FileName);

						// Invalid characters are removed here, unlike the '_' replacement used for
						// the protocol and signed-file names.
						foreach (char ch in Path.GetInvalidFileNameChars())

							for (int i = 0; i < pdfName.Length; i++)
							{
								if (pdfName[i] == ch)
								{
									pdfName = pdfName.Remove(i, 1);
									i--;
								}
							}

						while (needChangeFileName)
						{
							pdfFileName = pdfName;

							if (idx > 1)
								pdfFileName += string.Format(" ({0})", idx);
							pdfFileName += ".pdf";

							pdfFileName = Path.Combine(tmpPath, pdfFileName);

							needChangeFileName = File.Exists(pdfFileName);

							idx++;
						}
					}

					try
					{
						DirectoryInfo pdfExportFolder = new DirectoryInfo(tmpPath);

						if (!pdfExportFolder.Exists)
							pdfExportFolder.Create();

						// destFName is the free base name chosen above; it names the subfolder
						// when there are several files.
						string destFName = Path.GetFileNameWithoutExtension(pdfFileName);
						foreach (char ch in Path.GetInvalidFileNameChars())
							for (int j = 0; j < destFName.Length; j++)
							{
								if (destFName[j] == ch)
								{
									destFName = destFName.Remove(j, 1);
									j--;
								}
							}

						if (pdfs.Count() > 0)
						{
							// With more than one file, the files go into a subfolder named after
							// the body PDF; if it exists, the first free "name (n)" with n from 1
							// is used.
							if (pdfs.Count > 1)
							{
								var subdirStr = destFName;

								if (Directory.Exists(Path.Combine(tmpPath, subdirStr)))
								{
									int idx = 1;
									for (; Directory.Exists(string.Format("{0} ({1})", Path.Combine(tmpPath, subdirStr), idx)); idx++)
									{ }
									subdirStr = string.Format("{0} ({1})", destFName, idx);
								}

								pdfExportFolder.CreateSubdirectory(subdirStr);
								pdfExportFolder.GetDirectories();
								tmpPath = Path.Combine(tmpPath, subdirStr);
							}

							List<string> fileNames = new List<string>();

							foreach (var transferFile in pdfs)
							{
								if (transferFile.IsBody)
									continue;

								try
								{
									string fNamePath = tmpPath;
									string fName = transferFile.FileName;
									foreach (char ch in Path.GetInvalidFileNameChars())
										for (int i = 0; i < fName.Length; i++)
										{
											if (fName[i] == ch)
											{
												fName = fName.Remove(i, 1);
												i--;
											}
										}

									string fPath = Path.Combine(fNamePath, fName);

									// On a name clash the first free "name (n).ext" with n from 1
									// is used.
									if (File.Exists(Path.Combine(fNamePath, fName)))
									{
										string commonName = Path.GetFileNameWithoutExtension(fName);
										string commonPath = Path.Combine(fNamePath, commonName);
										string extension = Path.GetExtension(fName);
										int index = 1;
										string outFileName = Path.Combine(fNamePath, fName);
										//Find the last file
										do
										{
											outFileName = string.Format("{0} ({1}){2}", commonPath, index, extension);
											index++;
										}
										while (File.Exists(outFileName));

										fPath = outFileName;
									}

									File.WriteAllBytes(fPath, transferFile.Data);
								}
								catch (Exception err)
								{
									// A failure on one file is logged and the loop continues with
									// the next one.
									this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
										new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
										this._Ctx.IdUser,
										"В процесі експорту сталася помилка: " + err.Message));
								}
								fileNames.Add(transferFile.FileName);
							}
						}
					}
					catch (Exception err)
					{
						this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
							new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
							this._Ctx.IdUser,
							"В процесі експорту сталася помилка: " + err.Message));
					}
				}
			}
		}

		private string GetDocName(long cardCode)
		{
			var dic = ObjHelper.GetReps.GetCardFieldsData(cardCode, new[] { "DOCNAME", "PERDATE", "PERTYPE" });
			return ObjHelper.GetRTFs.GetDocName(cardCode) + ", " + PeriodInfo.GetPeriodAnsiName(Convert.ToDateTime(dic["PERDATE"]), (EPeriodType)(int)Convert.ToInt16(dic["PERTYPE"]), true);
		}

		/// <summary>
		/// Timestamp to the second, then the upper-case EDRPOU and .XML. Two calls in the same
		/// second give the same name, which is why callers pass it through GetNotExistingFileName.
		/// </summary>
		private string XMLFileName
		{
			get { return DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss_") + this._Ctx.FirmEDRPOU.ToUpper() + AutoExport.DotXMLFileName; }
		}

		/// <summary>
		/// Replaces invalid characters with '_' and returns a bare file name, not a path. If the
		/// name is taken it tries _1, _2, and so on: with A.XML and A_1.XML present the result is
		/// A_2.XML.
		/// </summary>
		private string GetNotExistingFileName(string dir, string fileName)
		{
			foreach (char ch in Path.GetInvalidFileNameChars())
				fileName = fileName.Replace(ch, '_');

			string fullFileName = Path.Combine(dir, fileName);
			if (!File.Exists(fullFileName))
				return fileName;

			string ext = Path.GetExtension(fileName);
			string nmWithoutExt = Path.GetFileNameWithoutExtension(fileName);
			string newFileMam = null;
			int idx = 1;
			do
			{
				newFileMam = nmWithoutExt + "_" + idx.ToString() + ext;
				fullFileName = Path.Combine(dir, newFileMam);
				idx++;
			} while (File.Exists(fullFileName));
			return newFileMam;
		}

		/// <summary>
		/// Exports each document to PDF separately and collects the latest result entry of each
		/// successful export. MergedDocs is a merge of several files, the single file's bytes, or
		/// left unset when nothing was produced.
		/// </summary>
		private PdfDocExportResult ExportPDF(List<PrimaryDocInfoMin> docs)
		{
			PDFExport exporter = new PDFExport(PdfExportPart.DocAndAppendix, this._Ctx);
			exporter.SaveDocument = false;
			List<byte[]> inFileBytes = new List<byte[]>();

			PdfDocExportResult pdfDocExportResult = new PdfDocExportResult(this._Ctx.FirmEDRPOU, this._Ctx.FirmCode, PdfExportPart.DocAndAppendix, this._Ctx.IdUser);

			foreach (PrimaryDocInfoMin pdm in docs)
			{
				if (exporter.ExportSingleDocument(pdm.CardCode, false))
				{
					if (exporter.ExportResult[0].FileData != null)
					{
						pdfDocExportResult.Add(exporter.ExportResult[exporter.ExportResult.Count - 1]);
						inFileBytes.Add(exporter.ExportResult[exporter.ExportResult.Count - 1].FileData);
					}
				}
			}

			if (inFileBytes.Count > 1)
				pdfDocExportResult.MergedDocs = PDFExport.MergeFewFiles(inFileBytes);
			else if (inFileBytes.Count == 1)
				pdfDocExportResult.MergedDocs = inFileBytes[0];

			return pdfDocExportResult;
		}

		/// <summary>
		/// Writes the signed PDF appendix of one document. If any PDF appendix has no signature,
		/// the document is logged as not exported; without a PDF appendix or signed data the method
		/// returns silently.
		/// </summary>
		private void ExportSigned(long cardCode)
		{
			IAppendixRD appendixRD = DMFEnvironment.GetObject<IAppendixRD>();
			PrimaryDocInfo data = ObjHelper.GetRTFs.FillPrimaryDocInfo(cardCode);
			IEnumerable<RtfAppendixe> appendixes = appendixRD.GetAppendixesForDoc(data.Code);

			RtfAppendixe appendix = null;

			if (appendixes.Any(x => x.IsPDF))
			{
				if (appendixes.Where(x => x.IsPDF).FirstOrDefault(x => x.Sign == null) != null)
				{
					PrimaryDocInfo d = ObjHelper.GetRTFs.FillPrimaryDocInfo(cardCode);
					var dic = ObjHelper.GetReps.GetCardFieldsData(cardCode, new[] { "PERDATE", "PERTYPE" });

					this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem,
						new AutoProcessLoggerEventArgs(this._Ctx.FirmCode,
						this._Ctx.IdUser,
						"Документ " + d.CharCode + " " + d.DocName + " " + d.DocNum + " від " + d.DocDate.Value.ToString("dd.MM.yyyy") + " з періоду "
						+ PeriodInfo.GetPeriodAnsiName(Convert.ToDateTime(dic["PERDATE"]), (EPeriodType)(int)Convert.ToInt16(dic["PERTYPE"]), true) + " не експортовано. Відсутні дані для експорту"));

					return;
				}

				// Takes the first PDF appendix whose signature carries non-empty signed data.
				appendix = appendixes.Where(x => x.IsPDF).Where(x => x.Sign != null && x.Sign.DataWithSign != null && x.Sign.DataWithSign.Any()).FirstOrDefault();
			}
			if (appendix == null)
				return;

			// With partner ids the name is prefixed with the document's EDRPOU and INN, separated
			// by '_'.
			string fileName = this._AddPartnerID
				? string.Format(@"{0}_{1}_{2} №{3} від {4:dd.MM.yyyy}.pdf", data.Edrpou, data.INN, data.DocName, data.DocNum,
								data.DocDate.Value)
				: string.Format(@"{0} №{1} від {2:dd.MM.yyyy}.pdf", data.DocName, data.DocNum, data.DocDate.Value);

			string path;
			if (this._SplitDocsIntoFolders)
			{
				path = Path.Combine(this._ExpPath, data.Edrpou);
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
			}
			else
				path = this._ExpPath;

			foreach (char ch in Path.GetInvalidFileNameChars())
				fileName = fileName.Replace(ch, '_');

			// The signed data is first cleaned of OCSP responses; the cleaned bytes are used only
			// when the call returns 0. It is then split into the plain PDF and its P7S signatures,
			// which are packed into one ZIP.
			if (this._Format == AutoExportFormatType.PDFPlusP7S)
			{
				byte[] plainData;
				List<byte[]> P7S;

				byte[] outNewSign;
				if (UniCryptWrapper.CadesRemoveBadOCSP(appendix.Sign.DataWithSign, out outNewSign) ==
					0)
					appendix.Sign.DataWithSign = outNewSign;

				if (UniCryptWrapper.P7SFromCades(appendix.Sign.DataWithSign, out plainData, out P7S) !=
					0)
				{
					this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, "Криптографічна помилка"));
					return;
				}

				string zipPath = Path.Combine(path, Path.GetFileNameWithoutExtension(fileName) + @"-P7S.ZIP");

				byte[] zip;

				using (MemoryStream memStream = new MemoryStream())
				{
					using (ZipOutputStream output = new ZipOutputStream(memStream))
					{
						// Maximum compression, with Zip64 turned off; each signature is stored as
						// "<name>.(i).p7s" with i from 1, followed by the plain PDF.
						output.SetLevel(9);
						output.UseZip64 = UseZip64.Off;
						for (int i = 0; i < P7S.Count; i++)
						{
							ZipEntry p7sEntry = new ZipEntry(Path.GetFileNameWithoutExtension(fileName) + string.Format(@".({0})", i + 1) + @".p7s");
							output.PutNextEntry(p7sEntry);
							byte[] p7sData = P7S[i];
							output.Write(p7sData, 0, p7sData.Length);
							output.CloseEntry();
						}

						ZipEntry oEntry = new ZipEntry(fileName);
						output.PutNextEntry(oEntry);
						output.Write(plainData, 0, plainData.Length);
						output.CloseEntry();
					}

					zip = memStream.ToArray();
				}

				// On a clash the name becomes "<name>-P7S(n).ZIP", where n is the first free index
				// starting at 0, searched up to 100000.
				if (File.Exists(zipPath))
				{
					int index = 0;
					fileName = Path.GetFileNameWithoutExtension(fileName) + @"-P7S({0}).ZIP";
					while (index < 100000)
						if (File.Exists(Path.Combine(path, string.Format(fileName, index))))
							index++;
						else
							break;

					zipPath = Path.Combine(path, string.Format(fileName, index));
				}

				File.WriteAllBytes(zipPath, zip);
				this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, "Збережено файл, що містить експортовані документи: " + zipPath));
			}

			// Writes the cleaned CAdES data itself as "<name>-cades.pdf"; on a clash the first
			// free "-cades(n)" index from 0 is used, as for the ZIP.
			if (this._Format == AutoExportFormatType.PDFWithSigns)
			{
				byte[] outNewSign;
				if (UniCryptWrapper.CadesRemoveBadOCSP(appendix.Sign.DataWithSign, out outNewSign) ==
					0)

					appendix.Sign.DataWithSign = outNewSign;

				string fnP7SZIP = Path.Combine(path, Path.GetFileNameWithoutExtension(fileName) + @"-cades" + Path.GetExtension(fileName));

				if (File.Exists(fnP7SZIP))
				{
					int index = 0;
					fileName = Path.GetFileNameWithoutExtension(fileName) + @"-cades({0})" + Path.GetExtension(fileName);
					while (index < 100000)
						if (File.Exists(Path.Combine(path, string.Format(fileName, index))))
							index++;
						else
							break;

					fnP7SZIP = Path.Combine(path, string.Format(fileName, index));
				}

				File.WriteAllBytes(fnP7SZIP, appendix.Sign.DataWithSign);
				this._AutoProcItem.OnSaveLogEvent(this._AutoProcItem, new AutoProcessLoggerEventArgs(this._Ctx.FirmCode, this._Ctx.IdUser, "Збережено файл, що містить експортовані документи: " + fnP7SZIP));
			}
		}
	}
}
