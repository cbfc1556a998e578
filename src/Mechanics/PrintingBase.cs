/*
 * Exports report documents to PDF. In interactive mode the user picks a folder and gets one file
 * per document or one merged file; otherwise the PDF bytes are collected into a result object. The
 * PrintDocumentsToPdf overloads all lead to one method that checks the licence, offers copies,
 * asks for the folder, works out unique file names and checks path lengths. It then starts
 * ExportPDFTh on a worker thread and pumps UI events while polling the progress fields that the
 * worker writes into a shared ExpPDFParams. The worker renders each document through the
 * instance's ViewVisualDocument, which PlaceSigns and RefreshStatusStamps also write to, and
 * attaches receipt sections from GetReportAddInfo. Static helpers fill signer text, load sign
 * images, build sign stamps and swap invoice version fields, and PrintPdfRestApi renders one
 * document to bytes with no dialogs.
 */
using DMF.Config;
using DMF.Document;
using DMF.Document.MetaInfo;
using DMF.Report;
using DMF.Report.Control;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Doc;
using ZvitInterface.ExeCryptor;
using ZvitInterface.Mail;
using ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitShared.Client;
using ZvitShared.EDI;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.MessageParsing;
using ZvitShared.Resource;

namespace ZvitShared.Mechanics
{
    public class PrintingBase : IDisposable
    {
        /// <summary>
        /// Target folder for exported files. The dialog in PrintDocumentsToPdf overwrites it with
        /// the chosen folder, so the next interactive export starts there. Path length checks and
        /// Path.Combine calls read it directly, so it must never be null.
        /// </summary>
        private string _ExportPath = string.Empty;

        /// <summary>
        /// Шлях для вигрузки документів, якщо не вказано вигружаємо на робочий стіл
        /// </summary>
        public string ExportPath
        {
            get {  return _ExportPath; }
            // Null is stored as an empty string, which keeps the later Path.Combine calls and
            // length arithmetic free of null checks.
            set { _ExportPath = value ?? String.Empty; }
        }

        /// <summary>
        /// True - Друкувати нумерацію сторінок
        /// </summary>
        protected bool PrintPageNums 
        {
            // Each print-setting getter fills all five cached flags through CheckParams on its
            // first use and then returns the cached field. Nothing in this class clears
            // _ParamsResolved, so values read from the context and user settings stay fixed for
            // the life of the instance.
            get { if (!_ParamsResolved) CheckParams(); return _PrintPageNums; }
        }

        /// <summary>
        /// True - Друкувати нумерацію сторінки №1
        /// </summary>
        protected bool PrintFirstPageNum 
        {
            get { if (!_ParamsResolved) CheckParams(); return _PrintFirstPageNum; }
        }

        /// <summary>
        /// True - Друкувати підписи при друку документів
        /// </summary>
        protected bool PrintSignImages 
        {
            get { if (!_ParamsResolved) CheckParams(); return _PrintSignImages; } 
        }

        /// <summary>
        /// True - Друкувати печаті при друку документів
        /// </summary>
        protected bool PrintStampImages {
            get { if (!_ParamsResolved) CheckParams(); return _PrintStampImages; }
        }

        /// <summary>
        /// True - Друкувати назву контрагента при друку накладних
        /// </summary>
        protected bool PrintNamePartner
        {
            get { if (!_ParamsResolved) CheckParams(); return _PrintNamePartner; }
        }
        
        /// <summary>
        /// Becomes true once CheckParams has copied the page numbering, sign, stamp and partner
        /// name settings into the fields below; the getters above test it before every read.
        /// </summary>
        private bool _ParamsResolved;
        private bool _PrintPageNums, _PrintFirstPageNum;
        private bool _PrintSignImages;
        private bool _PrintStampImages;

        private bool _PrintNamePartner;

        /// <summary>
        /// Reads page numbering and first-page numbering for the context's user through the user
        /// settings store. The sign, stamp and partner name flags are copied from the context, and
        /// the cache is then marked resolved.
        /// </summary>
        private void CheckParams()
        {
            ObjHelper.GetUser.GetPrintPageNumsSettings(_Ctx.IdUser, out _PrintPageNums, out _PrintFirstPageNum);
            _PrintSignImages = _Ctx.PrintSignImages;
            _PrintStampImages = _Ctx.PrintStampImages;
            _PrintNamePartner = _Ctx.PrintNamePartner;
            _PrintNamePartner = _Ctx.PrintNamePartner;
            _ParamsResolved = true;
        }

        /// <summary>
        /// Caption format for the progress panel and the worker's current-document text; {0}
        /// receives a document name.
        /// </summary>
        public const string EXPORT_STR = "Експорт в PDF '{0}'";

        private Ctx _Ctx;
        /// <summary>
        /// Rendering view used by the export worker and written to by PlaceSigns and
        /// RefreshStatusStamps through its Report, so it must be assigned before either helper
        /// runs. ExportPDFTh creates a new one for each run and disposes it at the end, and
        /// PrintPdfRestApi assigns its own to a temporary instance.
        /// </summary>
        protected DMF.Designer.Control.ViewVisualDocument _ViewVisualDoc;

        /// <summary>
        /// Keeps the context that supplies the firm code, user id, print flags, dialogs and
        /// progress panel used by every later call.
        /// </summary>
        public PrintingBase(Ctx context)
        {
            _Ctx = context;
        }

        /// <summary>
        /// Factory returning a plain instance bound to the given context.
        /// </summary>
        public static PrintingBase Create(Ctx context)
        {
            return new PrintingBase(context);
        }
        
        /// <summary>
        /// Вигружає одну форму або список форм в PDF документ
        /// </summary>
        /// <param name="docDataList"></param>
        /// <param name="subSystem"></param>
        /// <param name="docPacksInfo">Не використовувати в GUI</param>
        /// <param name="expDocRes">Для повернення результату в змінну, якщо вказана - буде проігноровано docPacksInfo і повернуто RTFDoc.PdfDocExportResult</param>
        /// <returns></returns>
        public bool PrintDocumentsToPdf(List<ZDocumentImplData> docDataList, SubSystems subSystem, DocPacksInfo docPacksInfo, PdfDocExportResult expDocRes)
        {
            // Chain of overloads that fill in defaults one argument at a time. This step uses
            // receipt mode None and passes on to the overload that adds the licence flag.
            return this.PrintDocumentsToPdf(docDataList, subSystem, docPacksInfo, expDocRes, PdfKvtPrintType.None);
        }
        /// <summary>
        /// Вигружає одну форму або список форм в PDF документ
        /// </summary>
        /// <param name="docDataList"></param>
        /// <param name="subSystem"></param>
        /// <param name="docPacksInfo">Не використовувати в GUI</param>
        /// <param name="expDocRes">Для повернення результату в змінну, якщо вказана - буде проігноровано docPacksInfo і повернуто RTFDoc.PdfDocExportResult</param>
        /// <param name="kvtPrintType">Друкувати квитанції разом із заголовком документу</param>
        /// <returns></returns>
        public bool PrintDocumentsToPdf(List<ZDocumentImplData> docDataList, SubSystems subSystem, DocPacksInfo docPacksInfo, PdfDocExportResult expDocRes, PdfKvtPrintType kvtPrintType)
        {
            // Continues the chain with the licence check switched on.
            return this.PrintDocumentsToPdf(docDataList, subSystem, docPacksInfo, expDocRes, kvtPrintType, true);
        }

        /// <summary>
        /// Вигружає одну форму або список форм в PDF документ
        /// </summary>
        /// <param name="docDataList"></param>
        /// <param name="subSystem"></param>
        /// <param name="docPacksInfo">Не використовувати в GUI</param>
        /// <param name="expDocRes">Для повернення результату в змінну, якщо вказана - буде проігноровано docPacksInfo і повернуто RTFDoc.PdfDocExportResult</param>
        /// <param name="kvtPrintType">Друкувати квитанції разом із заголовком документу</param>
        /// <returns></returns>
        public bool PrintDocumentsToPdf(
            List<ZDocumentImplData> docDataList,
            SubSystems subSystem,
            DocPacksInfo docPacksInfo,
            PdfDocExportResult expDocRes,
            PdfKvtPrintType kvtPrintType,
            // Заборонено перевіряти ліцензію для документів імпортованих в авто режимі (крім укриваючих НН розд.1 і розд.2, ЗВЗО, Результати вимірювань повітря)
            bool checkLicense)
        {
            // Continues the chain with document merging switched off.
            return this.PrintDocumentsToPdf(docDataList, subSystem, docPacksInfo, expDocRes, kvtPrintType, true, false);
        }

        /// <summary>
        /// Вигружає одну форму або список форм в PDF документ
        /// </summary>
        /// <param name="docDataList"></param>
        /// <param name="subSystem"></param>
        /// <param name="docPacksInfo">Не використовувати в GUI</param>
        /// <param name="expDocRes">Для повернення результату в змінну, якщо вказана - буде проігноровано docPacksInfo і повернуто RTFDoc.PdfDocExportResult</param>
        /// <param name="kvtPrintType">Друкувати квитанції разом із заголовком документу</param>
        /// <returns></returns>
        public bool PrintDocumentsToPdf(
            List<ZDocumentImplData> docDataList,
            SubSystems subSystem,
            DocPacksInfo docPacksInfo,
            PdfDocExportResult expDocRes,
            PdfKvtPrintType kvtPrintType,
            // Заборонено перевіряти ліцензію для документів імпортованих в авто режимі (крім укриваючих НН розд.1 і розд.2, ЗВЗО, Результати вимірювань повітря)
            bool checkLicense,
            bool concatDocs)
        {
            // Last step of the chain: receipt-only printing is off, and the call reaches the
            // overload that does the work.
            return this.PrintDocumentsToPdf(docDataList, subSystem, docPacksInfo, expDocRes, kvtPrintType, checkLicense, concatDocs, false);
        }

        /// <summary>
        /// Вигружає одну форму або список форм в PDF документ
        /// </summary>
        /// <param name="docDataList"></param>
        /// <param name="subSystem"></param>
        /// <param name="docPacksInfo">Не використовувати в GUI</param>
        /// <param name="expDocRes">Для повернення результату в змінну, якщо вказана - буде проігноровано docPacksInfo і повернуто RTFDoc.PdfDocExportResult</param>
        /// <param name="kvtPrintType">Друкувати квитанції разом із заголовком документу</param>
        /// <returns></returns>
        public bool PrintDocumentsToPdf(
            List<ZDocumentImplData> docDataList,
            SubSystems subSystem,
            DocPacksInfo docPacksInfo,
            PdfDocExportResult expDocRes,
            PdfKvtPrintType kvtPrintType,
            // Заборонено перевіряти ліцензію для документів імпортованих в авто режимі (крім укриваючих НН розд.1 і розд.2, ЗВЗО, Результати вимірювають повітря)
            bool checkLicense,
            bool concatDocs,
            bool printOnlyKvt)
        {
            // The protection provider performs the licence check. The global config's interop mode
            // tells it whether the program runs as a COM library, and the same test is later
            // passed to the receipt parser.
            IProtect cryptProv = DMFEnvironment.GetObject<IProtect>();
            IGlobalConfig globConf = ObjHelper.GetGlobalConfig;

            // The licence is checked once, using the first document's template code, period date
            // and period type, so all documents in the list are taken to share them. An empty list
            // skips the check.
            if (checkLicense && docDataList.Count > 0)
            {
                // The firm code, network mode and subsystem also feed the check; any result other
                // than NoError stops the export before any dialog or file work.
                KeyChkResult kr = cryptProv.CanProcessDocDate(_Ctx.FirmCode, docDataList[0].FTmpl.FTmplData.CHARCODE, docDataList[0].FCardData.PERDATE,
                    docDataList[0].FCardData.PERTYPE, ResourceLifeTimeManager.IsNetRealization, subSystem, globConf.InteropMode == PrgInteropMode.IsCOMLibrary);
                if (kr != KeyChkResult.NoError)
                {
                    // Messages appear only in interactive mode (no result object); callers that
                    // pass expDocRes just receive false.
                    if (expDocRes == null)
                    {
                        string msg;
                        // An invalid key has its own resource message; every other failure shows
                        // the context's general warning text.
                        if (kr == KeyChkResult.KeyInvalid)
                            msg = ZvitSharedResource.CmplInvalid;
                        else
                            msg = _Ctx.GetWarnMessage();

                        MsgBox.Show(msg, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return false;
                }
            }
            
            // By default only the original variant is printed. The copies dialog may change these
            // flags, and ExportPDFTh tests them bitwise to decide whether to render the original,
            // the copy, or both.
            PrintDocAddInfo pai = PrintDocAddInfo.PrintVarOriginal;

            // Якщо друкуємо оригінал і не друкуємо пакет документів - спитаємо про друк копій 
            if (!printOnlyKvt)
            {
                // The copies dialog is offered only in interactive mode, only for invoice forms
                // whose form code is below 11518 and only when not printing receipts alone. If the
                // dialog call returns true, the export is abandoned and false is returned.
                if (expDocRes == null && docDataList.Count > 0)
                    if (NaklFunction.IsNaklForm(docDataList[0].FormCode) && docDataList[0].FormCode < 11518)
                    {
                        bool flag = true;
                        if (_Ctx.CallFormPrintOtherDocInfo(false, ref flag, ref pai, true))
                            return false;
                }
            }

            IReps reps = ObjHelper.GetReps;
            bool overFilenameSymbLen = false;

            #region SF call

            // Interactive mode needs a target folder. The dialog starts from the last folder used
            // and can create new ones, and cancelling returns false before any rendering. With a
            // result object no folder is asked for, because nothing is written to disk.
            FolderBrowserDialog openFolder = null;
            if (expDocRes == null)
            {
                openFolder = new FolderBrowserDialog();
                if (!String.IsNullOrEmpty(_ExportPath))
                    openFolder.SelectedPath = _ExportPath;

                openFolder.ShowNewFolderButton = true;
                if (openFolder.ShowDialog() != DialogResult.OK)
                    return false;
                _ExportPath = openFolder.SelectedPath;
            }
            #endregion

            #region Prepare exporting
            // Package mode works out file names in advance, keyed by card code, so that
            // ExportPDFTh can look them up. Each package also gets a suffix number, DocNum, chosen
            // to avoid files already in the folder and names already used by earlier packages.
            if ((docPacksInfo != null) && (docPacksInfo.Count > 0))
            {
                Dictionary<string, int> expNames = new Dictionary<string, int>();

                foreach (DocPackInfo dpi in docPacksInfo)
                {
                    // Numbering restarts at 1 for every package; 1 means no suffix, and 2 or more
                    // becomes ' (n)' in the file name.
                    dpi.DocNum = 1;
                    foreach (long docCode in dpi.DocCardCodes)
                    {
                        bool isHistory = false;
                        // Cards known to the history store take their template code and form name
                        // from the history card table or the current card table, depending on the
                        // isHistory flag. Other cards read them from the forms store.
                        if (ObjHelper.GetRDHistory.IsCardHistory(docCode, out isHistory))
                        {
                            if (isHistory)
                            {
                                ZvitData.RepDS.CARDRow cr = ObjHelper.GetRDHistory.GetRDCard_History(docCode)[0];
                                dpi.DocExpNames[docCode] = cr["CHARCODE"].ToString() + " " + cr["FORMNAME"].ToString();
                            }
                            else
                            {
                                ZvitData.RepDS.CARDRow cr = ObjHelper.GetRDHistory.GetCard_History(docCode)[0];
                                dpi.DocExpNames[docCode] = cr["CHARCODE"].ToString() + " " + cr["FORMNAME"].ToString();
                            }
                        }
                        else
                        {
                            // Invoice forms use the form name alone; every other form is named as
                            // template code, a space, then the form name.
                            object[] formVals = reps.GetFormFieldsByCardCode(docCode, new string[] { "CHARCODE", "NAME" });
                            if (!NaklFunction.IsNaklForm(formVals[0].ToString()))
                                dpi.DocExpNames[docCode] = formVals[0].ToString() + " " + formVals[1].ToString();
                            else
                                dpi.DocExpNames[docCode] = formVals[1].ToString();
                        }
                        string fileName = dpi.DocExpNames[docCode];
                        // Characters that are invalid in file names are removed, not replaced. Any
                        // remaining slashes or backslashes are then turned into dashes, and the
                        // cleaned name replaces the stored one.
                        string invalidChars = new string(Path.GetInvalidFileNameChars());
                        foreach (char c in invalidChars)
                        {
                            fileName = fileName.Replace(c.ToString(), "");
                        }
						
                        char[] explicitChars = { '\\', '/' };
                        foreach (char c in explicitChars)
                        {
                            fileName = fileName.Replace(c, '-');
                        }

                        dpi.DocExpNames[docCode] = fileName;

                        // DocNum is raised until no file with this name, suffix and extension
                        // exists in the folder. Example: if 'X.pdf' and 'X (2).pdf' exist, the
                        // loop tests 1, then 2, then 3 and stops at 3. DocNum belongs to the
                        // package, so it only grows across the package's documents, and all of
                        // them share the highest number any one needed.
                        bool testEx = true;
                        while (testEx)
                        {
                            testEx = File.Exists(Path.Combine(_ExportPath, fileName +
                                (dpi.DocNum < 2 ? String.Empty : String.Format(" ({0})", dpi.DocNum)) +
                                (printOnlyKvt ? ".kvt" : string.Empty) + ".pdf"));
                            if (testEx)
                                dpi.DocNum++;
                        }
                    }
                    // Only the first name that an earlier package already used is handled, and
                    // then the loop breaks. DocNum moves past the stored number, or up by one if
                    // it is already higher or equal, and the stored number is updated. Example:
                    // stored 'X'=2 and DocNum 1 gives DocNum 3. Names not seen before are recorded
                    // with the current DocNum.
                    foreach (string s in dpi.DocExpNames.Values)
                        if (expNames.ContainsKey(s))
                        {
                            int currentNum = expNames[s];
                            if (currentNum > dpi.DocNum)
                                dpi.DocNum = currentNum + 1;
                            else
                                dpi.DocNum++;

                            expNames[s] = dpi.DocNum;
                            break;
                        }
                        else
                            expNames.Add(s, dpi.DocNum);
                }

                // Every precomputed name, plus the digits of its card code, the folder path and 4
                // characters for '.pdf', must total less than 260. The flag stays true while names
                // fit; the first name that does not is logged and ends both loops with the flag
                // false.
                foreach (DocPackInfo dpi in docPacksInfo)
                {
                    int fileLen = 0;
                    foreach (KeyValuePair<long, string> kvp in dpi.DocExpNames)
                    {
                        fileLen = kvp.Key.ToString().Length + kvp.Value.Length;
                        if (fileLen + _ExportPath.Length + 4 < 260)
                            overFilenameSymbLen = true;
                        else
                        {
                            Logger.LogError("PrintingBase.PrintDocumentsToPdf",
                                String.Format("Помилка друку в PDF. {0}\t{1}{0}\t{2}{0}\t{3}", Environment.NewLine, "Довжина обраного шляху: " + _ExportPath.Length.ToString(),
                                "Довжина імені файлу: " + (fileLen + 4).ToString(), "Шлях: " + _ExportPath + @"\" + kvp.Value + kvp.Key.ToString() + ".pdf"));
                            overFilenameSymbLen = false
                            ;
                            break;
                        }
                    }
                    if (!overFilenameSymbLen)
                        break;
                }
            }
            else
                if (expDocRes == null)
                    foreach (ZDocumentImplData data in docDataList)
                    {
                        // Interactive mode without packages checks each document name the same
                        // way. When partner names are printed on invoices, the length of the N3
                        // partner value plus one space is added, to match the prefix that
                        // ExportPDFTh puts on invoice file names. With a result object the check
                        // is skipped by setting the flag true.
                        int additionPartnerNameLen = 0;
                        if ((_Ctx.PrintNamePartner) && (NaklFunction.IsNaklForm(data.FormCode)))
                        {
                            string Partner = data.GetDocumentInstance().GetStringValue("N3");
                            if (!String.IsNullOrEmpty(Partner))
                                additionPartnerNameLen = Partner.Length + 1;
                        }

                        if (data.FDocumentName.Length + additionPartnerNameLen + _ExportPath.Length + 4 < 260)
                            overFilenameSymbLen = true;
                        else
                        {
                            overFilenameSymbLen = false;
                            Logger.LogError("PrintingBase.PrintDocumentsToPdf",
                                String.Format("Помилка друку в PDF. {0}\t{1}{0}\t{2}{0}\t{3}", Environment.NewLine, "Довжина обраного шляху: " + _ExportPath.Length.ToString(),
                                "Довжина імені файлу: " + (data.FDocumentName.Length + 4).ToString(), "Шлях: " + _ExportPath + @"\" + data.FDocumentName + ".pdf"));
                            break;
                        }
                    }
                                            
                else
                    overFilenameSymbLen = true;

            // Any name too long for the chosen folder stops the export here with an informational
            // message, before the worker thread is started.
            if (!overFilenameSymbLen)
            {
                MsgBox.Show(ZvitSharedResource.WrongExportPath, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            #endregion

            object progressPanel = null;
            try
            {
                // The progress panel exists only in interactive mode, has a range of 100, and is
                // captioned with the first document's name; in result-object mode no panel is
                // shown.
                progressPanel = expDocRes == null ? _Ctx.ShowProgress(String.Format(EXPORT_STR, docDataList[0].FDocumentName), 100, 0) : null;
                // Запуск потока обработки файла на выгрузку в PDF
                ExpPDFParams _ExpPDFParams = new ExpPDFParams()
                {
                    DocDataList = docDataList,
                    DocPacksInfo = docPacksInfo,
                    ExpDocRes = expDocRes,
                    KvtPrintType = kvtPrintType,
                    Pai = pai,
                    RepsIface = reps,
                    SubSystem = subSystem,
                    ConcatDocs = concatDocs,
                    KvtOnly = printOnlyKvt
                };

                // All inputs travel to the worker in one ExpPDFParams object, and the worker
                // writes progress and Result back into the same instance. The worker runs on its
                // own thread while this thread waits on Join in 100 ms steps.
                Thread pdfExportThread = new Thread(ExportPDFTh);
                pdfExportThread.Start(_ExpPDFParams);

                // Application.DoEvents keeps the window responsive while waiting. The panel is
                // updated only while the current page does not exceed the page count, which skips
                // readings taken while the worker is between documents.
                while (!pdfExportThread.Join(100))
                {
                    Application.DoEvents();
                    if ((progressPanel != null) && (_ExpPDFParams.CurPage <= _ExpPDFParams.CurPageCount))
                        _Ctx.UpdateProgress(progressPanel, _ExpPDFParams.CurPageCount, _ExpPDFParams.CurPage, _ExpPDFParams.CurDocName);
                }

                // Result stays false unless the worker reached the end of its loop, so an early
                // return or a caught exception in the worker makes the whole call return false.
                if (!_ExpPDFParams.Result)
                {
                    return false;
                }
            }
            finally
            {
                // The panel is hidden in the finally block, so it also closes when starting or
                // polling the worker throws.
                if (progressPanel != null)
                    _Ctx.HideProgress(progressPanel);
            }
            return true;
        }

        /// <summary>
        /// Data shared between the calling thread and the export worker. The worker updates
        /// CurPage, CurPageCount and CurDocName while rendering and sets Result last; the caller
        /// reads progress while polling and reads Result only after Join has returned. There is no
        /// locking.
        /// </summary>
        internal class ExpPDFParams
        {
            public List<ZDocumentImplData> DocDataList;
            public PrintDocAddInfo Pai;
            public bool Result;
            public SubSystems SubSystem;
            public PdfKvtPrintType KvtPrintType;
            public PdfDocExportResult ExpDocRes;
            public DocPacksInfo DocPacksInfo;
            public IReps RepsIface;
            public int CurPage;
            public int CurPageCount;
            public String CurDocName;
            public bool ConcatDocs;
            public bool KvtOnly;
        }
        
        /// <summary>
        /// Receipt-only export with merging off.
        /// </summary>
        public bool PrintDocumentsKvtToPdf(List<ZDocumentImplData> docDataList, SubSystems subSystem, DocPacksInfo docPacksInfo, PdfDocExportResult expDocRes)
        {
            return this.PrintDocumentsKvtToPdf(docDataList, subSystem, docPacksInfo, expDocRes, false);
        }
        /// <summary>
        /// Skips the licence check and uses receipt mode None. Setting printOnlyKvt makes the
        /// worker write only receipt sections and put '.kvt' before '.pdf' in file names; it also
        /// stops the copies dialog from being offered.
        /// </summary>
        public bool PrintDocumentsKvtToPdf(List<ZDocumentImplData> docDataList, SubSystems subSystem, DocPacksInfo docPacksInfo, PdfDocExportResult expDocRes, bool concatDocs)
        {
            return this.PrintDocumentsToPdf(docDataList, subSystem, docPacksInfo, expDocRes, PdfKvtPrintType.None, false, concatDocs, true);
        }

        /// <summary>
        /// Worker body. It renders each document with the instance's view and sends the output to
        /// the result object, to one file per document, or into a single merged PdfSharp document.
        /// When the copy variant is requested for an invoice, the same document goes through two
        /// passes, original then copy, tracked by the first flag.
        /// </summary>
        private void ExportPDFTh(object data)
        {
            // Suffix counter for the old naming scheme; it is reset to 1 for each document before
            // the existence loop.
            int i = 1;
            int docIndex = 0;
            // first marks the original pass of the current document. laternAlternate records that
            // an invoice is printed with the copy variant. firstBuild selects a full ViewReport
            // for the first rendered document and RebuildReport for later ones.
            bool first = true;
            bool laternAlternate = false;
            bool firstBuild = true;
            PdfDocument pdfToSave = null;
            
            // A new view is created for each run and disposed in the outer finally block, so the
            // instance field points to a disposed view once the worker ends.
            _ViewVisualDoc = new DMF.Designer.Control.ViewVisualDocument();     
            try
            {
                ExpPDFParams _ExpPDFParams = data as ExpPDFParams;
                bool concatDocs = _ExpPDFParams.ConcatDocs;
                string catedDocName = String.Empty;
                while (docIndex < _ExpPDFParams.DocDataList.Count)
                {
                    // When the original variant is not selected, the original pass is skipped:
                    // first is cleared without advancing docIndex, so the same document is
                    // processed next as the copy.
                    if ((first) && ((_ExpPDFParams.Pai & PrintDocAddInfo.PrintVarOriginal) == 0))
                    {
                        first = false;
                        continue;
                    }

                    ZDocumentImplData docImplData = _ExpPDFParams.DocDataList[docIndex];
                    bool isNaklForm = NaklFunction.IsNaklForm(docImplData.FormCode);
                    VisualDocument visualDoc = docImplData.GetDocumentInstance();
                    visualDoc.GlobalVar = docImplData.GlobalVar;

                    // The hide_repks attribute gets the string 'True' for form parts 0, 1, 24 and
                    // 29 and 'False' for all others; PrintPdfRestApi applies the same rule.
                    if (docImplData.FTmpl.FormPart == 0 || docImplData.FTmpl.FormPart == 1 || docImplData.FTmpl.FormPart == 24 || docImplData.FTmpl.FormPart == 29)
                        visualDoc.SetAttribute("hide_repks", true.ToString());
                    else
                        visualDoc.SetAttribute("hide_repks", false.ToString());

                    // For invoices with the copy variant selected, PerformNaklTransform rewrites
                    // the version fields for the current pass. The returned object is used after
                    // export to revert those changes, so the stored document is not left altered.
                    NaklVerTransform docTransform = null;
                    laternAlternate = false;

                    // Зміна версії накладної
                    if (((_ExpPDFParams.Pai & PrintDocAddInfo.PrintVarCopy) != 0) && NaklFunction.IsNaklForm(docImplData.FormCode))
                    {
                        laternAlternate = true;
                        docTransform = PerformNaklTransform(docImplData, first);
                    }

                    // QR signer info and the signer text field are filled before the view receives
                    // the document. FillSigners runs in auto-export mode without a rebuild
                    // handler.
                    SetDocInfoQR(_Ctx, docImplData, visualDoc);
                    FillSigners(_Ctx, false, docImplData, null, true);

                    _ViewVisualDoc.VisualDocument = visualDoc;
                    // The um_digit attribute is parsed as an integer for the view. A template's
                    // null format replaces the view's only when the template defines one, and
                    // document details are printed only for form part 6.
                    _ViewVisualDoc.UmDigit = Convert.ToInt32(visualDoc.GetAttribute("um_digit"));
                    if (!String.IsNullOrEmpty(docImplData.FTmpl.NullFormatedValue))
                        _ViewVisualDoc.NullFormatedValue = docImplData.FTmpl.NullFormatedValue;

                    _ViewVisualDoc.AllNullFormatedValue = docImplData.FTmpl.AllNullFormatedValue;
                    _ViewVisualDoc.UserShortCurrencyFormat = _Ctx.UseShortCurrency;
                    _ViewVisualDoc.AllowNegativeValue = !docImplData.FTmpl.DisableNegativeValues;
                    if (docImplData.FTmpl.FormPart == 6)
                        _ViewVisualDoc.PrintDocRek = _Ctx.PrintDocRek;

                    // PlaceSigns and RefreshStatusStamps write into _ViewVisualDoc.Report, so they
                    // must run after the view has been given the document. Status stamps are
                    // applied only when stamp printing is enabled.
                    PlaceSigns(docImplData);

                    if (PrintStampImages)
                        this.RefreshStatusStamps(docImplData);

                    // In merge mode the output name is taken once, from the first rendered
                    // document: template code and form name, with invalid characters replaced by
                    // dashes.
                    if (firstBuild)
                    {
                        _ViewVisualDoc.ViewReport(true);
                        firstBuild = false;
                        if (concatDocs)
                        {
                            catedDocName = _ExpPDFParams.RepsIface.GetCHARCODEByFormCode(docImplData.FormCode) + " " + docImplData.FCardData["FORMNAME"]?.ToString();
                            foreach (char c in Path.GetInvalidFileNameChars())
                            {
                                catedDocName = catedDocName.Replace(c, '-');
                            }
                        }
                    }
                    else
                    {
                        // Later documents reuse the already built view and only rebuild the
                        // report, which is why the numbering and null-format settings are put back
                        // after each export.
                        _ViewVisualDoc.RebuildReport();
                    }

                    // Сохраняем значения на нумерацию страниц
                    bool oldPN = _ViewVisualDoc.Report.PageNumbersOnPrint;
                    // The report's own numbering flags are saved so they can be restored after
                    // this document.
                    bool oldPN_First = _ViewVisualDoc.Report.PrintFirstPageNumber;

                    // Numbering, sign and stamp settings come from the lazily cached values; after
                    // export only the two numbering flags are restored.
                    _ViewVisualDoc.Report.PageNumbersOnPrint = PrintPageNums;
                    _ViewVisualDoc.Report.PrintFirstPageNumber = PrintFirstPageNum;
                    _ViewVisualDoc.Report.PrintSignImages = PrintSignImages;
                    _ViewVisualDoc.Report.PrintImageStamp = PrintStampImages;

                    // For the tax subsystem, the document's FIRM_EDRPOU value must equal the
                    // schema's organisation code, or that code with the prefix 'БК'. On a mismatch
                    // the report key is cleared, a warning is shown and the worker stops with
                    // Result false. Documents without that field pass.
                    if (_ExpPDFParams.SubSystem == SubSystems.PDVSystem)
                    {
                        PropertyInfo pi = visualDoc.GetPropertyInfoByName("FIRM_EDRPOU");
                        if (pi != null)
                        {
                            String fLocal = String.Empty;
                            var objValue = visualDoc.GetValue(pi);
                            if (objValue != null)
                                fLocal = objValue.ToString();
                            if (!fLocal.Equals(_ViewVisualDoc.Report.Shema.OrgEDRPOU) && !fLocal.Equals("БК" + _ViewVisualDoc.Report.Shema.OrgEDRPOU))
                            {
                                visualDoc.Report.Key = null;
                                MsgBox.Show(_Ctx.GetWarnMessage(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                                _ExpPDFParams.Result = false;
                                return;
                            }
                        }
                    }

                    // Progress restarts at page 1 of the view's visible page count for each
                    // document; the PagePrintedToPDF handler below then moves it forward.
                    ReportView rv = _ViewVisualDoc;
                    _ExpPDFParams.CurDocName = String.Format(EXPORT_STR, docImplData.FDocumentName);
                    _ExpPDFParams.CurPage = 1;
                    _ExpPDFParams.CurPageCount = rv.VisiblePageCount;

                    // Receipt sections are built unless the mode is NotPrint. In mode None they
                    // are still built and attached, but the CreateDocument flag that
                    // GetReportAddInfo may set is cleared again.
                    DMF.Report.Control.ReportAddInfo pdfKvtInfo = _ExpPDFParams.KvtPrintType == PdfKvtPrintType.NotPrint ? null :
                        GetReportAddInfo(docImplData.FCardCode, _ExpPDFParams.KvtPrintType, docImplData.FormCode, docImplData);
                    if (_ExpPDFParams.KvtPrintType == PdfKvtPrintType.None && pdfKvtInfo != null)
                        pdfKvtInfo.CreateDocument = false;

                    // Each document is first rendered into a temporary file, which the finally
                    // block deletes whatever happens afterwards.
                    string pdfToExport = Path.GetTempFileName();
                    try
                    {
                        // The export is logged as a journal event with the period name, template
                        // code and document name, together with the user, machine, firm and card
                        // code.
                        String lgv = PeriodInfo.GetPeriodAnsiName(docImplData.FCardData.PERDATE, (EPeriodType)docImplData.FCardData.PERTYPE, true) + " " + docImplData.FTmpl.FTmplData.CHARCODE + " " + docImplData.FDocumentName;
                        ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.jVivEx, lgv, _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode, docImplData.FCardCode);
                        // Copies the page number just written into the shared progress field that
                        // the calling thread reads while polling.
                        rv.PagePrintedToPDF += (object o, EventArgs arg) =>
                        {
                            _ExpPDFParams.CurPage = (o as DMF.Report.Control.PageView).Page;
                        };

                        // Receipt-only mode draws just the receipt sections through
                        // PdfMakeAddSection, with CreateDocument forced on and then restored, and
                        // writes their bytes to the temporary file. With no receipts the file
                        // stays empty and nothing is copied later. Otherwise report pages 0 to
                        // 8999 are printed with the receipts attached.
                        if (_ExpPDFParams.KvtOnly)
                        {
                            DMF.Report.Control.ReportAddInfo addInfo = pdfKvtInfo;
                            if (addInfo != null)
                            {
                                bool oldValue = addInfo.CreateDocument;
                                addInfo.CreateDocument = true;
                                DMF.Report.ReportDraw.PdfMakeAddSection(null, addInfo, System.Drawing.SizeF.Empty, null);
                                File.WriteAllBytes(pdfToExport, addInfo.DocumentData);
                                addInfo.CreateDocument = oldValue;
                            }
                        } 
                        else
                            rv.PrintPagesToPDF(0, 8999, pdfKvtInfo, pdfToExport);

                        // Добавление квитанций к документу
                        if ((pdfKvtInfo != null) && (_ExpPDFParams.ExpDocRes != null) && (pdfKvtInfo.DocumentData != null))
                            _ExpPDFParams.ExpDocRes.Add(new PdfDocExportItem(docImplData.FCardCode, pdfKvtInfo.DocumentData) { Kind = PdfExpItemKind.KVT });

                        // The invoice field changes are reverted, and numbering, document details
                        // and the null format are reset before the next document. The null format
                        // is set to ' -', not to the template value used for this document.
                        if (docTransform != null)
                            docTransform.RevertChanges();

                        _ViewVisualDoc.Report.PageNumbersOnPrint = oldPN;
                        _ViewVisualDoc.Report.PrintFirstPageNumber = oldPN_First;
                        _ViewVisualDoc.PrintDocRek = false;
                        _ViewVisualDoc.NullFormatedValue = " -";

                        // With a result object, the bytes are added under the card code and the
                        // loop moves on at once. Because this skips the original and copy switch
                        // at the end of the loop, each document is rendered once, and no file is
                        // written.
                        if (_ExpPDFParams.ExpDocRes != null)
                        {
                            _ExpPDFParams.ExpDocRes.Add(new PdfDocExportItem(docImplData.FCardCode, File.ReadAllBytes(pdfToExport)));
                            docIndex++;
                            continue;
                        }

                        string fileName = null;
                        if ((_ExpPDFParams.DocPacksInfo == null) || (_ExpPDFParams.DocPacksInfo.Count == 0))
                            // Старый вид сохранения
                        {
                            // Without packages the name is built here. Form code 22491 uses its
                            // form name alone, other non-invoice forms use template code plus form
                            // name, and invoices use the form name, prefixed by the N3 partner
                            // value and a space when partner names are printed.
                            string fil = String.Empty;
                            if (docImplData.FormCode == 22491)
                                fil = docImplData.FCardData["FORMNAME"].ToString();
                            else
                                if (!isNaklForm)
                                fil += _ExpPDFParams.RepsIface.GetCHARCODEByFormCode(docImplData.FormCode) + " " + docImplData.FCardData["FORMNAME"]?.ToString();

                            else
                            {
                                fil += docImplData.FCardData["FORMNAME"]?.ToString();
                                if (PrintNamePartner)
                                {
                                    String namePartner = docImplData.GetDocumentInstance().GetStringValue("N3");
                                    if (!String.IsNullOrEmpty(namePartner))
                                        fil = namePartner + " " + fil;
                                }
                            }

                            i = 1;

                            //перевіряємо назву файлу на наявність непотрібних символів
                            foreach (char c in Path.GetInvalidFileNameChars())
                            {
                                fil = fil.Replace(c, '-');
                            }

                            // Tries 'name.pdf', then 'name (2).pdf', 'name (3).pdf' and so on,
                            // until the path does not exist. Example: if 'A.pdf' exists and 'A
                            // (2).pdf' does not, i goes 1, 2, 3 and the result is 'A (2).pdf'. In
                            // receipt-only mode '.kvt' comes before '.pdf'.
                            bool canSave = true;
                            while (canSave)
                            {
                                fileName = Path.Combine(_ExportPath, fil);
                                if (i > 1)
                                    fileName += String.Format(" ({0})", i);
                                fileName += (_ExpPDFParams.KvtOnly ? ".kvt" : string.Empty) + ".pdf";

                                canSave = File.Exists(fileName);
                                i++;
                            }
                        }
                        else
                        {
                            // Новый вид сохранения - с добавлением номера в буфере, в случае дублирования
                            foreach (DocPackInfo dpi in _ExpPDFParams.DocPacksInfo)
                            {
                                // Package mode takes the name from the first package that holds
                                // this card code. The package suffix is added when DocNum is 2 or
                                // more, followed by the card code digits and the extension.
                                // Example: 'F1 Form', DocNum 2 and card 15 give 'F1 Form
                                // (2)15.pdf'.
                                dpi.DocExpNames.TryGetValue(docImplData.FCardCode, out fileName);
                                if (fileName != null)
                                {
                                    fileName += dpi.DocNum >= 2 ? String.Format(" ({0})", dpi.DocNum) : String.Empty;
                                    fileName += docImplData.FCardCode.ToString() + (_ExpPDFParams.KvtOnly ? ".kvt" : string.Empty) + ".pdf";
                                    break;
                                }
                            }

                            fileName = Path.Combine(_ExportPath, fileName);
                        }

                        try
                        {
                            // Empty temporary files are skipped. In merge mode the pages are
                            // appended to one in-memory PdfSharp document, opened lazily, and the
                            // source is read in import mode as page copying needs; otherwise the
                            // temporary file is copied over any existing file with the target
                            // name.
                            FileInfo toExportInfo = new FileInfo(pdfToExport);
                            if (toExportInfo.Length > 0)
                            {
                                if (concatDocs)
                                {
                                    if (pdfToSave == null)
                                        pdfToSave = new PdfDocument();

                                    using (PdfDocument input = PdfReader.Open(pdfToExport, PdfDocumentOpenMode.Import))
                                    {
                                        CopyPages(input, pdfToSave);
                                    }
                                }
                                else
                                    File.Copy(pdfToExport, fileName, true);
                            }
                        }
                        catch (PathTooLongException)
                        {
                            // Path-too-long and access-denied errors show a message and stop the
                            // worker with Result false. Other exceptions reach the outer handler,
                            // which only logs a warning, so Result also stays false there.
                            MsgBox.Show("Назва шляху перевищує 248 символів: " + fileName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            _ExpPDFParams.Result = false;
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            MsgBox.Show(String.Format(DocEdit.SaveFileErrorMsg, fileName, DocRst.FileAccessDenied), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            _ExpPDFParams.Result = false;
                            return;
                        }
                    }
                    finally
                    {
                        File.Delete(pdfToExport);
                    }

                    // After the original pass of an invoice whose copy is requested and allowed,
                    // first is cleared and the same document is processed again as the copy. In
                    // every other case the index moves on and first is set back for the next
                    // document.
                    if ((docTransform == null || !docTransform.CannotAlternate) && laternAlternate && first)
                        first = false;
                    else
                    {
                        docIndex++;
                        first = true;
                    }
                }

                // The merged file is saved once, after all documents, under the name taken from
                // the first document, and only when at least one page was collected.
                if (concatDocs && pdfToSave != null && pdfToSave.PageCount > 0)
                    pdfToSave.Save(Path.Combine(_ExportPath, catedDocName + (_ExpPDFParams.KvtOnly ? ".kvt" : string.Empty) + ".pdf"));

                // Result is set only here, so reaching this line is the worker's only success
                // signal.
                _ExpPDFParams.Result = true;
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged as warnings only; the caller sees them as a false
                // Result.
                Logger.LogWarning("ExportPDFTh", ex.Message);
            }
            finally
            {
                // Disposes the run's view even after an early return.
                _ViewVisualDoc.Dispose();
            }
        }

        // Copy the source document page by page, until we reach the
        // end of the source document
        private void CopyPages(PdfDocument from, PdfDocument to)
        {
            // Pages are appended in source order; PdfSharp accepts them only from a document
            // opened in import mode, as ExportPDFTh does.
            for (int i = 0; i < from.PageCount; i++)
            {
                to.AddPage(from.Pages[i]);
            }
        }
        
        /// <summary>
        /// Chooses up to three stamp bitmaps for the report, sets each to 250 dpi and stores them
        /// in _ViewVisualDoc.Report, which must already be assigned: a status stamp from the send
        /// status, a partner status stamp and a trash stamp. A null choice clears any stamp left
        /// from the previous document.
        /// </summary>
        protected void RefreshStatusStamps(ZDocumentImplData docImplData)
        {
            VisualDocument visualDoc = docImplData.GetDocumentInstance();
            bool isDocAccepted = false;
            bool isDocNotAccepted = false;

            int partnerStatus = -1;
            bool isNaklForm = false;

            // Only covering forms read the invoice send status and partner status, from the live
            // invoice store or, for archived documents, from the history store; other forms keep
            // partner status -1 and isNaklForm false.
            if (NaklFunction.IsCoveringForm(docImplData.FormCode))
            {
                isNaklForm = NaklFunction.IsNaklForm(docImplData.FormCode);

                Int32 stt = 0;

                if (!docImplData.IsArchivedDoc)
                    ObjHelper.GetNakl.GetNaklSendStatuses(docImplData.FCardCode, docImplData.FormCode, out stt, out partnerStatus);
                else
                    ObjHelper.GetRDHistory.GetNaklSendStatuses(docImplData.FCardCode, docImplData.FormCode, ref stt, ref partnerStatus);

                // Only the not-accepted and accepted statuses matter; any other status leaves both
                // flags false.
                switch (stt)
                {
                    case (Int32)NaklStatus.NAKL_NOT_ACCEPTED:
                        {
                            isDocNotAccepted = true;
                            break;
                        }
                    case (Int32)NaklStatus.NAKL_ACCEPTED:
                        {
                            isDocAccepted = true;
                            break;
                        }
                }

                // NAKL_TYPE sets the direction and defaults to import when the field is missing.
                // For export invoices the partner status is taken from the document send status
                // instead of the stored value.
                NaklMoveType nt = NaklMoveType.Import;
                PropertyInfo pi = visualDoc.GetPropertyInfoByName("NAKL_TYPE");
                if (pi != null)
                    nt = (NaklMoveType)visualDoc.GetLongValue(pi);

                if (nt == NaklMoveType.Export)
                {
                    if (docImplData.FDocSendStt == DocSendStt.AccDebtToFirm)
                        partnerStatus = (Int32)NaklStatus.NAKL_IMPORTED;
                    else
                        if (docImplData.FDocSendStt == DocSendStt.AccForFirm)
                        partnerStatus = (Int32)NaklStatus.NAKL_RETURNED;
                }
            }

            Bitmap stamp = null;
            // Government results pick fixed images, with excise forms and invoices using their own
            // variants. For any other send status, approval in the RTF store comes first, then an
            // accepted excise form, then the accepted or not-accepted status read above.
            switch (docImplData.FDocSendStt)
            {
                case DocSendStt.AcceptedByGov:
                    stamp = NaklFunction.IsExciseForm(docImplData.FormCode) ? DocEdit.ERAN_Reg : (isNaklForm ? DocEdit.imageAccepted3 : DocEdit.imgAccepted2);
                    break;
                case DocSendStt.NotAcceptedByGov:
                    stamp = isNaklForm ? DocEdit.imageReturned3 : DocEdit.imgNotAccepted2;
                    break;
                case DocSendStt.Declined:
                    stamp = DocEdit.imageReturned3;
                    break;
                case DocSendStt.Rejected:
                    stamp = DocEdit.docRejected;
                    break;
                default:
                    if (ObjHelper.GetRTFs.CheckDocumentApproved(docImplData.FCardCode))
                        stamp = DocEdit.docApproved;
                    else if (NaklFunction.IsExciseForm(docImplData.FormCode) & isDocAccepted)
                        stamp = DocEdit.ERAN_Reg;
                    else
                    if (isDocAccepted)
                        stamp = isNaklForm ? DocEdit.imageAccepted3 : DocEdit.imgAccepted2;
                    else
                        if (isDocNotAccepted)
                        stamp = isNaklForm ? DocEdit.imageReturned3 : DocEdit.imgNotAccepted2;
                    break;
            }

            if (stamp != null)
                stamp.SetResolution(250, 250);
            _ViewVisualDoc.Report.StatusStamp = stamp;

            // Partner stamps are drawn unless an invoice was sent by the default government
            // account; non-invoices keep the User type and always qualify. Only imported, returned
            // and delivered partner statuses produce an image.
            Bitmap statusPerson = null;
            MailAddrType partnerAddrType = MailAddrType.User;
            if (isNaklForm)
                partnerAddrType = ObjHelper.GetNakl.GetNaklSender(docImplData.FCardCode, docImplData.FormCode);

            if (partnerAddrType != MailAddrType.DefGovAcc)
            {
                if (partnerStatus == (Int32)NaklStatus.NAKL_IMPORTED)
                    statusPerson = DocEdit.imgPartnImported2;
                else
                    if (partnerStatus == (Int32)NaklStatus.NAKL_RETURNED)
                    statusPerson = DocEdit.imgPartnReturned2;
                else
                        if (partnerStatus == (Int32)NaklStatus.NAKL_DELIVERED)
                    statusPerson = DocEdit.imgPartnDelivered2;
            }

            if (statusPerson != null)
                statusPerson.SetResolution(250, 250);
            _ViewVisualDoc.Report.StatusStampPerson = statusPerson;

            Bitmap trashStatus = null;

            // A card currently in the trash gets the trash stamp; a card with a trash date that is
            // not in the trash gets the restored stamp.
            ZvitData.RepDS.CARDRow cr = docImplData.FCardData;
            if ((!cr.IsINTRASHNull()) && (cr.INTRASH == 1))
                trashStatus = DocEdit.docInTrash;
            else
                if (!cr.IsINTRASHDATENull())
                trashStatus = DocEdit.docRestoreFromTrash;

            if (trashStatus != null)
                trashStatus.SetResolution(250, 250);
            _ViewVisualDoc.Report.StatusTrash = trashStatus;
        }
               
        /// <summary>
        /// Розставляє підписи, виставляє видимість підпису в True
        /// </summary>
        protected void PlaceSigns(ZDocumentImplData docImplData)
        {   
            // CheckForSignImages collects the sign cells and hides them before the loop below sets
            // their print flag from the context.
            Dictionary<DocSignState, object[]> signImageList = CheckForSignImages(docImplData, docImplData.GetDocumentInstance());

            ReportImageCell cellDir = null, cellBuh = null, cellPred = null;
            // The context flag is read directly here, not the cached PrintSignImages value.
            bool newSignImages = _Ctx.PrintSignImages;

            bool printed = false;

            VisualDocument visDoc = docImplData.GetDocumentInstance();
            
            // Matching uses the exact upper-case file names. A match marks the template as having
            // images, which is the condition CheckForSignImages tests on later calls.
            foreach (ReportRow rr in visDoc.Report.RowList)
            {
                foreach (ReportCell rc in rr.Cells)
                    if (rc is ReportImageCell)
                    {
                        ReportImageCell cell = (rc as ReportImageCell);
                        string fileExt = cell.FileName;
                        // В таблицах есть поля, оставим только эти подписи
                        if ((fileExt == "IMGBUHSIGN.BMP") || (fileExt == "IMGDIRSIGN.BMP") || (fileExt == "IMGPREDSTAMP.BMP"))
                        {
                            switch (fileExt)
                            {
                                case "IMGDIRSIGN.BMP": cellDir = cell; break;
                                case "IMGPREDSTAMP.BMP": cellPred = cell; break;
                            }

                            cell.isPrinted = newSignImages;
                            docImplData.FTmpl.HasImages = true;
                            printed = true;
                        }
                    }
            }
            // When no sign cell exists and the card's form is 6090, three extra image cells are
            // built from the firm's stored director, accountant and stamp images and placed by
            // searching the report's text cells.
            if (!printed && !docImplData.FCardData.IsFORMNull() && (docImplData.FCardData.FORM == 6090 /*Журнал ВВЗО*/))
            {
                IOrg orgsMD = (DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IOrg)) as IOrg);
                object MDirData = orgsMD.GetColValueByOrgID("IMGDIRSIGN", _Ctx.FirmCode);
                object MGbhData = orgsMD.GetColValueByOrgID("IMGBUHSIGN", _Ctx.FirmCode);
                object MPredData = orgsMD.GetColValueByOrgID("IMGPREDSTAMP", _Ctx.FirmCode);

                ReportImageCell cellDir_fake = new ReportImageCell();
                cellDir_fake.FileName = "IMGDIRSIGN.FAKE";
                cellDir_fake.FileBuff = (Byte[])MDirData;

                ReportImageCell cellBuh_fake = new ReportImageCell();
                cellBuh_fake.FileName = "IMGBUHSIGN.FAKE";
                cellBuh_fake.FileBuff = (Byte[])MGbhData;

                ReportImageCell cellPred_fake = new ReportImageCell();
                cellPred_fake.FileName = "IMGPREDSTAMP.FAKE";
                cellPred_fake.FileBuff = (Byte[])MPredData;

                // j counts cells across all rows, not rows, and the last matching caption of each
                // kind wins. A caption ending in 'БУХГАЛТЕРА' places the cell built from the
                // director image 20 rows further on; 'ДИРЕКТОРА' places the accountant image 26
                // further and 'ПІДПРИЄМСТВА' the stamp 32 further. Example: a match at j=4 puts
                // the director cell in row 24. With no match the rows are 20, 26 and 32.
                int cind = 0;
                int _p = cind, p_b = cind, p_d = cind;
                int j = 0;
                if ((cellDir_fake != null) && (cellBuh_fake != null) && (cellPred_fake != null))
                {
                    foreach (ReportRow rr in visDoc.Report.RowList)
                    {
                        foreach (ReportCell _cell in rr.Cells)
                        {
                            if (_cell is ReportTextCell)
                            {
                                ReportTextCell cell = (_cell as ReportTextCell);
                                if (String.IsNullOrEmpty(cell.Text))
                                    continue;
                                string upTxt = cell.Text.Trim().ToUpper();
                                if (upTxt.EndsWith("БУХГАЛТЕРА"))
                                {
                                    cellDir_fake.OffsetX = 4;
                                    p_b = j;
                                }
                                else if (upTxt.EndsWith("ДИРЕКТОРА"))
                                {
                                    cellBuh_fake.OffsetX = 4;
                                    p_d = j;
                                }
                                else if (upTxt.EndsWith("ПІДПРИЄМСТВА"))
                                {
                                    cellPred_fake.OffsetX = 4;
                                    _p = j;
                                }
                            }
                            j++;
                        }
                    }

                    visDoc.Report.Rows[p_b + 20].Add(cellDir_fake);
                    visDoc.Report.Rows[p_d + 26].Add(cellBuh_fake);
                    visDoc.Report.Rows[_p + 32].Add(cellPred_fake);
                    docImplData.FTmpl.HasImages = true;
                    cellDir_fake.isPrinted = true;
                    cellBuh_fake.isPrinted = true;
                    cellPred_fake.isPrinted = true;
                    cellDir = cellDir_fake;
                    cellBuh = cellBuh_fake;
                    cellPred = cellPred_fake;
                    cellDir.CanDraw = cellBuh.CanDraw = cellPred.CanDraw = true;
                }
            }
            
            // Sign images are reloaded into the view in every case, including when no sign cell
            // was found.
            RefreshDocSignImages(_Ctx, docImplData, _ViewVisualDoc, signImageList);
        }

        /// <summary>
        /// Convenience overload that draws with no signer list and discards the image.
        /// </summary>
        public static void DrawSignTextToImage(VisualDocument visualDoc, int ReportDPI, DocSignState docSignState)
        {
            DrawSignTextToImage(visualDoc, ReportDPI, docSignState, null);
        }
        /// <summary>
        /// Builds the image for one sign slot. The stamp slot returns a stamp made from FIRM_NAME
        /// and FIRM_EDRPOU, or the default stamp resource when either is empty. Signature slots
        /// draw the signing message plus the name from the first name field present on the
        /// document, and invoice forms use the invoice layout.
        /// </summary>
        public static Image DrawSignTextToImage(VisualDocument visualDoc, int ReportDPI, DocSignState docSignState, List<SignImageInfo> imagesInfo)
        {
            String stampText = String.Empty;
            switch (docSignState)
            {
                case DocSignState.DirectorSign:
                    {
                        PropertyInfo pi = visualDoc.GetPropertyInfoByName("FIRM_RUK");
                        if (pi == null)
                            pi = visualDoc.GetPropertyInfoByName("RUK");
                        if (pi == null)
                            pi = visualDoc.GetPropertyInfoByName("VIK_RUK");

                        if (pi != null)
                            stampText = DocEdit.ECPMsg + " " + visualDoc.GetStringValue(pi);
                        break;
                    }
                case DocSignState.BuhSign:
                    {
                        PropertyInfo pi = visualDoc.GetPropertyInfoByName("FIRM_BUH");
                        if (pi == null)
                            pi = visualDoc.GetPropertyInfoByName("BUH");

                        if (pi != null)
                        {
                            string buhName = visualDoc.GetStringValue(pi);
                            // An accountant value equal to 'Не передбачено', compared
                            // case-insensitively, leaves the text empty, so no name is drawn.
                            if (String.Compare("Не передбачено", buhName, true) != 0)
                                stampText = DocEdit.ECPMsg + " " + buhName;
                        }

                        break;
                    }
                case DocSignState.FirmStamp:
                    {
                        stampText = DocEdit.ECPMsg;
                        break;
                    }
            }

            // For invoice signatures whose text has no name after removing the signing message,
            // the name of the first signer in imagesInfo with the same sign state is used.
            if ((docSignState != DocSignState.FirmStamp) && (imagesInfo != null) &&
                String.IsNullOrEmpty(stampText.Replace(DocEdit.ECPMsg, "").Trim()) && NaklFunction.IsNaklForm(visualDoc.Report.CharCode))
            {
                foreach (SignImageInfo sii in imagesInfo)
                {
                    if (((docSignState == DocSignState.BuhSign) || (docSignState == DocSignState.DirectorSign) || (docSignState == DocSignState.RecepientSign))&&
                        (sii.SignState == docSignState))
                    {
                        stampText = DocEdit.ECPMsg + " " + sii.Name;
                        break;
                    }
                }
            }

            bool isNakl = NaklFunction.IsNaklForm(visualDoc.Report.CharCode);
            
            if (docSignState == DocSignState.FirmStamp)
            {
                string orgName = null, orgEDRPOU = null;
                
                PropertyInfo pi = visualDoc.GetPropertyInfoByName("FIRM_NAME");
                if (pi != null)
                    orgName = visualDoc.GetStringValue(pi);                
                
                if (!String.IsNullOrEmpty(orgName))
                {
                    pi = visualDoc.GetPropertyInfoByName("FIRM_EDRPOU");
                    if (pi != null)
                        orgEDRPOU = visualDoc.GetStringValue(pi);
                }
                if (!String.IsNullOrEmpty(orgName) && !String.IsNullOrEmpty(orgEDRPOU))
                    return DocSignHelper.GetStampImage(orgName, orgEDRPOU);
                else
                    return ZvitSharedResource.Stamp;
            }
            else
                return DocSignHelper.GetImg(stampText, docSignState, ReportDPI, isNakl);
        }

        /// <summary>
        /// Maps a sign state to the report's stamp kind; unmapped states return NotFill, which
        /// RefreshDocSignImages files under the director kind.
        /// </summary>
        public static StampKind GetReportStampKind(DocSignState signState)
        {
            switch (signState)
            {
                case DocSignState.BuhSign: return StampKind.C;
                case DocSignState.DirectorSign: return StampKind.D;
                case DocSignState.FirmStamp: return StampKind.F;
                case DocSignState.RecepientSign: return StampKind.R;
                default: return StampKind.NotFill;
            }
        }

        /// <summary>
        /// Replaces the view's sign image map with a new empty one before filling it, so images
        /// from a previous document do not carry over.
        /// </summary>
        public static void RefreshDocSignImages(Ctx context, ZDocumentImplData FDocData, DMF.Designer.Control.ViewVisualDocument viewVisDoc, Dictionary<DocSignState, object[]> signImageList)
        {
            viewVisDoc.Report.SignerImages = new Dictionary<StampKind, List<Image>>();
            RefreshDocSignImages(context, FDocData, viewVisDoc.Report.SignerImages, signImageList);
        }
        /// <summary>
        /// Hides every collected sign cell, then loads stored sign images for the card and groups
        /// them by stamp kind. Archived documents read from the archive and return early when no
        /// usable archive path is found; others read from the reports store. Empty images are
        /// logged and skipped, and images that fail to decode are ignored.
        /// </summary>
        public static void RefreshDocSignImages(Ctx context, ZDocumentImplData FDocData, Dictionary<StampKind, List<Image>> imageBindins, Dictionary<DocSignState, object[]> signImageList)
        {
            if (signImageList != null)
                foreach (KeyValuePair<DocSignState, object[]> cell in signImageList)
                    (cell.Value[1] as ReportImageCell).CanDraw = false;

            VisualDocument visDoc = FDocData.GetDocumentInstance();
            byte FDocState = FDocData.FDocState;

            SignImagesDS.CARDSIGNIMGDataTable t;
            if (FDocData.IsArchivedDoc)
            {
                ZvitInterface.Archive.IArchive _Arch = DMFEnvironment.GetObject<ZvitInterface.Archive.IArchive>();
                bool isRaZZ;
                string aPath = _Arch.GetPathforDoc(FDocData.FCardCode, out isRaZZ);
                if (!isRaZZ || String.IsNullOrEmpty(aPath))
                    return;
                _Arch.pathConn = aPath;
                t = _Arch.GetDocImages(FDocData.FCardCode);
            }
            else
                t = ObjHelper.GetReps.GetSignImages(FDocData.FCardCode);

            foreach (SignImagesDS.CARDSIGNIMGRow r in t)
            {
                if (!r.IsIMGNull())
                {
                    if (r.IMG.Length == 0)
                    {
                        Logger.LogWarning("RefreshDocSignImages", "Image is empty; cardCode = " + FDocData.FCardCode.ToString());
                        continue;
                    }
                    StampKind sk = GetReportStampKind((DocSignState)r.SIGNSTATE);
                    if (sk == StampKind.NotFill)
                        sk = StampKind.D;

                    List<System.Drawing.Image> images;
                    if (!imageBindins.TryGetValue(sk, out images))
                    {
                        images = new List<Image>();
                        imageBindins[sk] = images;
                    }

                    try
                    {
                        images.Add(new Bitmap(new System.IO.MemoryStream(r.IMG)));
                    }
                    catch { }
                }

            }
        }

        /// <summary>
        /// Scans only templates marked as having images. Each image cell whose name, without its
        /// extension, contains one of the three sign markers is hidden and recorded with its IsSign
        /// flag. A second cell of the same kind makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<DocSignState, object[]> CheckForSignImages(ZDocumentImplData FDocData, VisualDocument visualDoc)
        {
            Dictionary<DocSignState, object[]> signImageList = new Dictionary<DocSignState, object[]>();

            if (FDocData.FTmpl.HasImages)
            {
                foreach (ReportRow rr in visualDoc.Report.Rows)
                {
                    foreach (ReportCell rc in rr.Cells)
                    {
                        if (rc is ReportImageCell)
                        {
                            ReportImageCell cell = (rc as ReportImageCell);
                            string fileExt = Path.GetExtension(cell.FileName);
                            // В таблицах есть поля, оставим только эти подписи
                            if (!String.IsNullOrEmpty(fileExt))
                            {
                                // The extension is removed by string replacement before
                                // upper-casing, so 'imgbuhsign.bmp' becomes 'IMGBUHSIGN'.
                                string fn = cell.FileName.Replace(fileExt, "").ToUpper();
                                if (fn.Contains("IMGBUHSIGN"))
                                {
                                    cell.CanDraw = false;
                                    signImageList.Add(DocSignState.BuhSign, new object[] { cell.IsSign, cell });
                                }
                                else if (fn.Contains("IMGDIRSIGN"))
                                {
                                    cell.CanDraw = false;
                                    signImageList.Add(DocSignState.DirectorSign, new object[] { cell.IsSign, cell });
                                }
                                else if (fn.Contains("IMGPREDSTAMP"))
                                {
                                    cell.CanDraw = false;
                                    signImageList.Add(DocSignState.FirmStamp, new object[] { cell.IsSign, cell });
                                }
                            }
                        }
                    }
                }
            }
            return signImageList;
        }

        /// <summary>
        /// Runs only when signer info is filled and shown as a QR code, and the document has a data
        /// cell bound to SIGNERINFO. It sets the report's QR image and signer text; the text is
        /// dropped when shorter than 20 characters or when no QR image was produced.
        /// </summary>
        public static void SetDocInfoQR(Ctx ctx, ZDocumentImplData docData, VisualDocument doc)
        {
            if ((docData != null) && ctx.FillSignerInfo && ctx.ShowSignersInQR)
            {
                if (FindReportCell(docData.GetDocumentInstance().Report,
                    "SIGNERINFO") == null)
                    return;

                Image qrImage = null;

                SignersInfoQR.FillSignersInfo_QR(ctx, docData, out qrImage);

                doc.Report.QrSignerInfoImage = qrImage;
                string signersText = GetSignersText(docData.FCardCode);
                if (!String.IsNullOrEmpty(signersText))
                    if (signersText.Length < 20)
                        signersText = String.Empty;
                if (qrImage == null)
                    signersText = String.Empty;
                doc.Report.SignersText = signersText;
            }
        }

        /// <summary>
        /// Returns a new text cell styled like the first data cell bound to the given field and
        /// aligned to the bottom, or null when there is none; the report itself is not changed.
        /// </summary>
        private static ReportTextCell FindReportCell(ReportShema reportShema, string cellName)
        {
            ReportTextCell rtc = null;
            bool found = false;
            foreach (ReportRow rr in reportShema.RowList)
            {
                if (found)
                    break;

                foreach (ReportCell rc in rr.Cells)
                {
                    if (rc is ReportDBCell)
                    {
                        ReportDBCell dbC = (rc as ReportDBCell);
                        if (dbC.FieldName == cellName)
                        {
                            rtc = new ReportTextCell();
                            rtc.SetFontData(dbC.Font.Name, dbC.Font.Size, dbC.Font.Style, dbC.Font.Unit);
                            rtc.CellIndex = 0;
                            rtc.BackColor = dbC.BackColor;
                            rtc.BrushColor = dbC.BrushColor;
                            rtc.Format = new StringFormat() { LineAlignment = StringAlignment.Far };

                            found = true;
                            break;
                        }
                    }
                }
            }
            return rtc;
        }

        /// <summary>
        /// Fills signer info in auto-export mode with no rebuild.
        /// </summary>
        public static void FillSignersForSota(Ctx ctx, bool rebuildReport, ZDocumentImplData docData)
        {
            FillSigners(ctx, rebuildReport, docData, null, true);
        }

        public static void FillSigners(Ctx ctx, bool rebuildReport, ZDocumentImplData docData, MethodInvoker rebuildHandler, bool autoExport = false)
        {
            VisualDocument visualDoc = docData.GetDocumentInstance();

            DMF.Document.MetaInfo.PropertyInfo pi = visualDoc.GetPropertyInfo("SIGNERINFO");
            // The field is cleared instead of filled when a writable document is edited outside
            // auto-export, when signer info is off, or when it is shown as QR. The rebuild handler
            // runs only if a non-empty value was actually cleared and a rebuild was asked for.
            if ((!autoExport && !docData.ReadOnly) || (!ctx.FillSignerInfo || ctx.FillSignerInfo && ctx.ShowSignersInQR))
            {
                if (pi != null)
                {
                    if (!String.IsNullOrEmpty(visualDoc.GetStringValue(pi)))
                    {
                        visualDoc.SetValue(pi, null);

                        if (rebuildReport && (rebuildHandler != null))
                            rebuildHandler();
                    }
                }

                return;
            }
           
            // Под осмысленным документом понимаем документ, содержащий справочник Ф.И.О. подписантов
            // ищем поле SIGNERINFO в источнике данных документа. Если оно есть – то работаем с ним
            
                if (pi != null)
                {
                    // An existing value is kept. Otherwise signer text longer than 20 characters
                    // is written with document scripts switched off during the assignment, and the
                    // earlier script mode is restored even if setting the value throws.
                    string fieldValue = visualDoc.GetStringValue(pi);
                    if (!String.IsNullOrEmpty(fieldValue))
                        return;

                    string newValue = GetSignersText(docData.FCardCode);
                    if ((newValue != null) && (newValue.Length > 20))
                    {
                        bool oldMode = visualDoc.Script.isScriptAllow;

                        try
                        {
                            visualDoc.Script.isScriptAllow = false;
                            visualDoc.SetValue(pi, newValue);
                        }
                        finally
                        {
                            visualDoc.Script.isScriptAllow = oldMode;
                        }

                        // When sign images are printed, the first data cell bound to SIGNERINFO is
                        // marked printable, and the report is rebuilt through the handler if
                        // requested.
                        if (ctx.PrintSignImages)
                        {
                            // Для метода рисования TX текста нужно ставить свойство ReportTextCell.isPrinted = true
                            // Ищем компоненту в отчете
                            bool cellFound = false;
                            foreach (ReportRow rr in visualDoc.Report.RowList)
                            {
                                if (cellFound)
                                    break;

                                foreach (ReportCell rc in rr.Cells)
                                {
                                    if (rc is ReportDBCell)
                                    {
                                        ReportDBCell dbC = (rc as ReportDBCell);
                                        if (dbC.FieldName == "SIGNERINFO")
                                        {
                                            dbC.isPrinted = true;
                                            cellFound = true;

                                            if (rebuildReport && (rebuildHandler != null))
                                                rebuildHandler();

                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }                        
        }

        /// <summary>
        /// Variant without a rebuild handler or auto-export rule: it clears the field only when
        /// signer info is off, and after filling it always marks the SIGNERINFO cell printable,
        /// whatever the sign image flag says.
        /// </summary>
        public static void FillSigners(Ctx ctx, ZDocumentImplData docData)
        {
            VisualDocument visualDoc = docData.GetDocumentInstance();

            DMF.Document.MetaInfo.PropertyInfo pi = visualDoc.GetPropertyInfo("SIGNERINFO");
            
            if (!ctx.FillSignerInfo)
            {
                if (pi != null)
                    if (!String.IsNullOrEmpty(visualDoc.GetStringValue(pi)))
                        visualDoc.SetValue(pi, null);

                return;
            }

            // Под осмысленным документом понимаем документ, содержащий справочник Ф.И.О. подписантов
            // ищем поле SIGNERINFO в источнике данных документа. Если оно есть – то работаем с ним

            if (pi != null)
            {
                string fieldValue = visualDoc.GetStringValue(pi);
                if (!String.IsNullOrEmpty(fieldValue))
                    return;

                string newValue = GetSignersText(docData.FCardCode);
                if ((newValue != null) && (newValue.Length > 20))
                {
                    bool oldMode = visualDoc.Script.isScriptAllow;

                    try
                    {
                        visualDoc.Script.isScriptAllow = false;
                        visualDoc.SetValue(pi, newValue);
                    }
                    finally
                    {
                        visualDoc.Script.isScriptAllow = oldMode;
                    }

                    // Для метода рисования TX текста нужно ставить свойство ReportTextCell.isPrinted = true
                    // Ищем компоненту в отчете
                    bool cellFound = false;
                    foreach (ReportRow rr in visualDoc.Report.RowList)
                    {
                        if (cellFound)
                            break;

                        foreach (ReportCell rc in rr.Cells)
                        {
                            if (rc is ReportDBCell)
                            {
                                ReportDBCell dbC = (rc as ReportDBCell);
                                if (dbC.FieldName == "SIGNERINFO")
                                {
                                    dbC.isPrinted = true;
                                    cellFound = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }         
        }

        /// <summary>
        /// Renders one document to PDF bytes without dialogs, a worker thread, progress or journal
        /// entries, using a private view that is disposed before returning. No receipt sections are
        /// attached, and sign and stamp flags come straight from the context.
        /// </summary>
        public static byte[] PrintPdfRestApi(Ctx ctx, ZDocumentImplData docImplData)
        {            
            byte[] pdfBuff = null;

            VisualDocument visualDoc = docImplData.GetDocumentInstance();
            visualDoc.GlobalVar = docImplData.GlobalVar;

            // Same hide_repks rule as the export worker.
            if (docImplData.FTmpl.FormPart == 0 || docImplData.FTmpl.FormPart == 1 || docImplData.FTmpl.FormPart == 24 || docImplData.FTmpl.FormPart == 29)
                visualDoc.SetAttribute("hide_repks", true.ToString());
            else
                visualDoc.SetAttribute("hide_repks", false.ToString());

            FillSigners(ctx, docImplData);

            DMF.Designer.Control.ViewVisualDocument _ViewVisualDoc = new DMF.Designer.Control.ViewVisualDocument();
            _ViewVisualDoc.VisualDocument = visualDoc;
            _ViewVisualDoc.UmDigit = Convert.ToInt32(visualDoc.GetAttribute("um_digit"));
            if (!String.IsNullOrEmpty(docImplData.FTmpl.NullFormatedValue))
                _ViewVisualDoc.NullFormatedValue = docImplData.FTmpl.NullFormatedValue;
            _ViewVisualDoc.AllNullFormatedValue = docImplData.FTmpl.AllNullFormatedValue;
            _ViewVisualDoc.UserShortCurrencyFormat = ctx.UseShortCurrency;
            _ViewVisualDoc.AllowNegativeValue = !docImplData.FTmpl.DisableNegativeValues;
            if (docImplData.FTmpl.FormPart == 6)
                _ViewVisualDoc.PrintDocRek = ctx.PrintDocRek;

            // Инициализация экземпляра (чтобы были доступны имя отчета название подразделения и т.д.)
            PrintingBase printingBase = new PrintingBase(ctx);
            // A temporary instance borrows this view so that PlaceSigns and RefreshStatusStamps
            // write into it; the view is disposed in the finally block below.
            printingBase._ViewVisualDoc = _ViewVisualDoc;

            printingBase.PlaceSigns(docImplData);

            if (ctx.PrintStampImages)
                printingBase.RefreshStatusStamps(docImplData);
                      
            // Сохраняем значения на нумерацию страниц
            bool oldPN = _ViewVisualDoc.Report.PageNumbersOnPrint;
            bool oldPN_First = _ViewVisualDoc.Report.PrintFirstPageNumber;

            bool pn, pfn;
            // Page numbering settings are read for user id 0 here, not for the context's user.
            ObjHelper.GetUser.GetPrintPageNumsSettings(0, out pn, out pfn);

            _ViewVisualDoc.Report.PageNumbersOnPrint = pn;
            _ViewVisualDoc.Report.PrintFirstPageNumber = pfn;
            _ViewVisualDoc.Report.PrintSignImages = ctx.PrintSignImages;
            _ViewVisualDoc.Report.PrintImageStamp = ctx.PrintStampImages;

            ReportView rv = _ViewVisualDoc;
            int curPage = 1;
            DMF.Report.Control.ReportAddInfo pdfKvtInfo = null;
            try
            {
                rv.PagePrintedToPDF += (object o, EventArgs arg) =>
                {
                    curPage = (o as DMF.Report.Control.PageView).Page;
                };
                // The static report-drawing callbacks are installed only while still unset, so a
                // callback assigned elsewhere earlier is kept.
                if (DMF.Report.ReportDraw.NaklFunctionCheck == null)
                    DMF.Report.ReportDraw.NaklFunctionCheck = (string charCode) =>
                    {
                        return !ZvitInterface.NaklFunction.IsInventoryAct(charCode) && ZvitInterface.NaklFunction.IsCoveringForm(charCode);
                    };

                if (DMF.Report.ReportDraw.IsZvitMOFunctionCheck == null)
                    DMF.Report.ReportDraw.IsZvitMOFunctionCheck = (string charCode) =>
                    {
                        return ZvitInterface.ObjHelper.GetNakl.IsZvitMOForm(charCode);
                    };

                // Pages 0 to 8999 are printed with no receipt info, and the bytes are returned
                // directly.
                pdfBuff = rv.PrintPagesToPDF(0, 8999, pdfKvtInfo);

                _ViewVisualDoc.Report.PageNumbersOnPrint = oldPN;
                _ViewVisualDoc.Report.PrintFirstPageNumber = oldPN_First;
                _ViewVisualDoc.PrintDocRek = false;
                _ViewVisualDoc.NullFormatedValue = " -";
            }
            finally
            {
                _ViewVisualDoc?.Dispose();
            }

            return pdfBuff;           
        }

        /// <summary>
        /// With form code 0 and no document data, the form-specific filters are skipped and the
        /// live journal is read.
        /// </summary>
        public DMF.Report.Control.ReportAddInfo GetReportAddInfo(long cardCode, PdfKvtPrintType kvtPrintType)
        {
            return GetReportAddInfo(cardCode, kvtPrintType, 0, null);
        }
        /// <summary>
        /// Builds receipt sections from the card's operation journal. Rows are filtered by
        /// operation type, recipient type and print mode, and each remaining row's operation block
        /// is parsed into user, file name, signers and text to form one section. Most forms return
        /// after their first section; invoices and the listed form group collect all of them. The
        /// result is null when no section was built.
        /// </summary>
        public DMF.Report.Control.ReportAddInfo GetReportAddInfo(long cardCode, PdfKvtPrintType kvtPrintType, long formCode, ZDocumentImplData docImplData)
        {
            OpInfo opInfo = null;
            DocJournalDS.CARDJOURNALOPERDataTable dt = docImplData != null && docImplData.IsArchivedDoc ?
                ObjHelper.Arc.GetCardJournalOper(cardCode, true) :  
                ObjHelper.GetReps.GetMinCardJournal(cardCode);
            IZMail zmf = ObjHelper.GetIMail;

            IGlobalConfig globConf = ObjHelper.GetGlobalConfig;

            bool isColTpApp = false;

            bool isNaklForm = NaklFunction.IsNaklForm(formCode);

            // A fixed list of form codes forms one group. It sorts ascending, also accepts
            // partner-acceptance rows, keeps rows without a recipient type, and drops government
            // accept and reject rows.
            if (formCode > 0)
            {
                if ((formCode == 7304) || (formCode == 7314) || (formCode == 16857) || (formCode == 24227) || (formCode == 25428) ||
                    (formCode == 7316) || (formCode == 16858) || (formCode == 24228) || (formCode == 25429) ||
                    (formCode == 7317) || (formCode == 16863) || (formCode == 7313) || (formCode == 24229) || (formCode == 25430) ||
                    (formCode == 7315) || (formCode == 24230) || (formCode == 25431) ||
                    (formCode == 7319) || (formCode == 24231) || (formCode == 25432) ||
                    (formCode == 24233) || (formCode == 25434) ||
                    (formCode == 7320)
                    )
                    isColTpApp = true;
            }

            DMF.Report.Control.ReportAddInfo ai = new DMF.Report.Control.ReportAddInfo();
            ai.Sections = new List<DMF.Report.Control.ReportAddSection>();
            if (dt != null)
            {
                // Sorting the default view sets the loop order: descending by operation type
                // normally, ascending for that group.
                dt.DefaultView.Sort = isColTpApp ? "OPERTYPE ASC" : "OPERTYPE DESC";

                foreach (DataRowView drv in dt.DefaultView)
                {
                    DocJournalDS.CARDJOURNALOPERRow row = drv.Row as DocJournalDS.CARDJOURNALOPERRow;

                    if (row.IsOPERTYPENull())
                        continue;

                    // Invoices keep only ReturnAbob, ReturnNePriynyato, AccDebtToFirmFromPart and
                    // Declined rows; other forms keep government results, firm acceptance and
                    // approval rows.
                    if (isNaklForm && !((row.OPERTYPE == (decimal)DocSendStt.ReturnAbob) || (row.OPERTYPE == (decimal)DocSendStt.ReturnNePriynyato) ||
                                row.OPERTYPE == (decimal)DocSendStt.AccDebtToFirmFromPart || row.OPERTYPE == (decimal)DocSendStt.Declined))
                        continue;

                    if (!isNaklForm && !(row.OPERTYPE == (decimal)DocSendStt.ReturnNePriynyato || row.OPERTYPE == (decimal)DocSendStt.ReturnAbob ||
                                        row.OPERTYPE == (decimal)DocSendStt.AcceptedByGov || row.OPERTYPE == (decimal)DocSendStt.NotAcceptedByGov ||
                                        row.OPERTYPE == (decimal)DocSendStt.AccDebtToFirm || row.OPERTYPE == (decimal)DocSendStt.AccForFirm ||
                                        row.OPERTYPE == (decimal)DocSendStt.ApprovedByGov ||
                                        (isColTpApp && (row.OPERTYPE == (decimal)DocSendStt.AccForFirmFromPart))))
                        continue;

                    if (row.IsRCVTYPENull() && !isColTpApp)
                        continue;

                    DocSendStt sign = (DocSendStt)(int)row.OPERTYPE;
                    if (isColTpApp)
                        if ((row.OPERTYPE == (decimal)DocSendStt.AcceptedByGov) || (row.OPERTYPE == (decimal)DocSendStt.NotAcceptedByGov))
                            continue;

                    // Partner and Gov modes keep only rows for that recipient. For excise forms in
                    // Gov mode, unless the card's state is NotAcceptedByGov, only the
                    // ReturnNePriynyato row is kept.
                    if (kvtPrintType == PdfKvtPrintType.Partner && row.RCVTYPE != (int)RecepientType.Partner)
                        continue;
                    if (kvtPrintType == PdfKvtPrintType.Gov && row.RCVTYPE != (int)RecepientType.Gov)
                        continue;
                    if (kvtPrintType == PdfKvtPrintType.Gov && NaklFunction.IsExciseForm(formCode) && (ObjHelper.GetReps.GetDocSTT(cardCode) != DocSendStt.NotAcceptedByGov))
                        if (sign != DocSendStt.ReturnNePriynyato)
                            continue;

                    SignCheckParams scp = new SignCheckParams();
                    
                    // Archived cards parse the operation from the row's data file; live cards
                    // parse it by the row's code.
                    if (docImplData != null && docImplData.IsArchivedDoc)
                        zmf.ParseOpBlock(row.DATAFILE, globConf.InteropMode == PrgInteropMode.IsCOMLibrary, scp, _Ctx.IdUser, ref opInfo, false);
                    else
                        zmf.ParseOpBlock(row.CODE, globConf.InteropMode == PrgInteropMode.IsCOMLibrary, scp, _Ctx.IdUser, ref opInfo, false);

                    if (opInfo != null)
                    {
                        List<string> labels = new List<string>();
                        List<string> fields = new List<string>();

                        string opName;
                        string txt = opInfo.Text;
                        // XML receipt text is reduced to a readable header and may supply the file
                        // name; when it does not, the journal's FILENAME column is used.
                        txt = GetExtractedKvtText(txt, out opName, formCode, row);

                        if (opName == null)
                            opName = row["FILENAME"].ToString();

                        if (!row.IsUSERNAMENull())
                        {
                            labels.Add("Користувач:");
                            fields.Add(row.USERNAME);
                        }

                        labels.Add("Ім'я файлу:");
                        fields.Add(opName);

                        if (opInfo.Signers.Count > 0)
                        {
                            labels.Add("Підписи:");
                            StringBuilder sb = new StringBuilder();
                            foreach (OpSigner signer in opInfo.Signers)
                            {
                                string s = String.Empty;
                                // Each signer line shows title, name and DRFO, followed by a
                                // verdict only when the signature was checked as valid or
                                // corrupted.
                                if (signer.Verif == VerificationOfSignatures.SignOk)
                                    s = ". Підпис вірний.";
                                else
                                    if (signer.Verif == VerificationOfSignatures.SignCorrupted)
                                    s = ". Підпис неправильний.";
                                sb.AppendLine(signer.Title + " " + signer.Name + " " + signer.DRFO + s);
                            }
                            fields.Add(sb.ToString());
                        }

                        labels.Add("Текст:");

                        // The mail subject, without ' (не прийнято)', becomes the first line of
                        // the text unless the text already starts with it.
                        string transHeaderSubj = opInfo.TransHeader.GetValue(MailHeader.HeaderKeys.SUBJECT, "").Replace(" (не прийнято)", "");
                        if (!String.IsNullOrEmpty(txt) && !txt.StartsWith(transHeaderSubj + "\r\n"))
                            txt = transHeaderSubj + "\r\n" + txt;

                        fields.Add(opInfo.Text == null ? null : txt);

                        DMF.Report.Control.ReportAddSection ras = new DMF.Report.Control.ReportAddSection(labels, fields);
                        // Section titles: 'Квитанція' in None mode, none in Partner mode, and
                        // otherwise a title that depends on whether the row is an import.
                        switch (kvtPrintType)
                        {
                            case PdfKvtPrintType.None:
                                ras.Name = "Квитанція";
                                break;
                            case PdfKvtPrintType.Partner:
                                ras.Name = String.Empty;
                                break;
                            default:
                                ras.Name = row.OPERTYPE == (decimal)DocSendStt.Imported ? 
                                    "Квитанція про доставку документа в ДПС" : 
                                    "Квитанція про результати обробки документа в ДПС (Квитанція 1)";
                                break;
                        }

                        ai.Sections.Add(ras);

                        // Non-covering forms with a known form code ask for the receipts as a
                        // separate document; ExportPDFTh clears this again in mode None.
                        if ((formCode > 0) && !NaklFunction.IsCoveringForm(formCode))
                            ai.CreateDocument = true;

                        if (!isColTpApp && !isNaklForm)
                            return ai;
                    }
                }
            }

            // An empty section list becomes null so callers can test the result for null.
            if ((ai == null) || (ai.Sections == null) || (ai.Sections.Count <= 0))
                return null;

            return ai;
        }

        private static string GetExtractedKvtText(string rawKvtText, out string filename, long formCode, DocJournalDS.CARDJOURNALOPERRow operRow)
        {
            filename = null;
            // Text that is not XML is returned unchanged and gives no file name.
            if (!rawKvtText.StartsWith("<?xml"))
                return rawKvtText;

            try
            {
                string header = String.Empty;
                // With a known form code, the header comes from the generic helper first, then
                // from the fixed parser for the listed form codes, then from the check parser.
                if (formCode > 0)
                {
                    DocSendStt opType = (DocSendStt)(int)operRow.OPERTYPE;
                    header = DocPropsHelperCom.GetDocKVTInfo(formCode, rawKvtText, opType);
                    if (String.IsNullOrEmpty(header))
                    { 
                        IReps reps = ObjHelper.GetReps;
                        if ((formCode == 8575) || (formCode == 8566) ||
                            (formCode == 8576) || (formCode == 8567) ||
                            (formCode == 8577) || (formCode == 7314) ||
                            (formCode == 7316) || (formCode == 7317) ||
                            (formCode == 16857) || (formCode == 16858) ||
                            (formCode == 16863) || (formCode == 24227) || (formCode == 25428) ||
                            (formCode == 24228) || (formCode == 25429)
                           )
                        header = MFU426KvtParser.Parse(rawKvtText).ToString();
                    }
                    if (String.IsNullOrEmpty(header))
                        DocPropsHelperCom.CheckParseKvt(formCode, rawKvtText, out header, operRow);
                }

                // Invoices and form code 0 also append the reply comment, decoded from Base64 as
                // code page 1251 and parsed again as XML, plus the last child of the invoice reply
                // text, and take the file name from C_DOC_FNAME.
                if (formCode == 0 || NaklFunction.IsNaklForm(formCode))
                {
                    XmlDocument doc = new XmlDocument();
                    DMF.Config.XmlUtils.LoadXml(doc, rawKvtText);
                    // Получим комментарий
                    XmlNode commNode = doc.SelectSingleNode("//RTFRPLDOCINC/KVT");
                    if (commNode != null)
                    {
                        string s = System.Text.Encoding.GetEncoding(1251).GetString(Convert.FromBase64String(commNode.InnerText));
                        XmlDocument doc2 = new XmlDocument();
                        DMF.Config.XmlUtils.LoadXml(doc2, s);
                        XmlNode cNode = doc2.SelectSingleNode("//RTF_DOC_RPL/RPL_TEXT");
                        if (cNode != null)
                            header = header + Environment.NewLine + cNode.InnerText;
                    }
                    // Получим имя файла
                    XmlNode flNode = doc.SelectSingleNode("//DECLAR/DECLARBODY/C_DOC_FNAME");
                    if (flNode != null)
                        if (!String.IsNullOrEmpty(flNode.InnerText))
                            filename = flNode.InnerText;

                    XmlNode tNode = doc.SelectSingleNode("//NAKL_RPL/RPL_TEXT");
                    if (tNode != null)
                        if (tNode.LastChild != null)
                            header = header + Environment.NewLine + tNode.LastChild.Value;
                }
                // Any parsing failure returns the raw text instead of a partial header.
                return header;
            }
            catch
            { return rawKvtText; }
        }

        /// <summary>
        /// Applies version-field changes to an invoice before printing and returns the object that
        /// can revert them. A positive value in the lock field (N19 for PN forms, N14 otherwise)
        /// clears both version fields and sets CannotAlternate, which makes ExportPDFTh skip the
        /// copy pass. Otherwise the first field is filled on the original pass and the second on
        /// the copy pass, with the other cleared.
        /// </summary>
        public static NaklVerTransform PerformNaklTransform(ZDocumentImplData docImplData, bool printOrigDoc)
        {
             NaklVerTransform docTransform = new NaklVerTransform(docImplData);

             DMF.Document.MetaInfo.PropertyInfo pi = null;

             if (ZvitInterface.NaklFunction.IsPNForm(docImplData.FormCode))
             {
                 pi = docImplData.GetDocumentInstance().GetPropertyInfoByName("N19");
                 if (pi != null)
                 {
                     object objValue = docImplData.GetDocumentInstance().GetValue(pi);
                     // A DBNull value leaves the document alternatable; any other value is
                     // converted to a 16-bit integer and must be positive to lock it.
                     if (objValue != DBNull.Value)
                         if (Convert.ToInt16(objValue) > 0) // проверка того, что документ формиров. в рамках САКМ quater
                             docTransform.CannotAlternate = true;
                 }
                 if (docTransform.CannotAlternate)
                     docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "N1", NaklVerTransform.Action.Clear }, { "N2", NaklVerTransform.Action.Clear } });
                 else
                 {
                     if (printOrigDoc)
                         docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "N1", NaklVerTransform.Action.Fill }, { "N2", NaklVerTransform.Action.Clear } });
                     else
                         docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "N2", NaklVerTransform.Action.Fill }, { "N1", NaklVerTransform.Action.Clear } });
                 }

                 // Form codes below 10714 also clear N13 and N14.
                 if (docImplData.FormCode < 10714)
                     docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "N13", NaklVerTransform.Action.Clear }, { "N14", NaklVerTransform.Action.Clear } });
             }
             else
             {
                 pi = docImplData.GetDocumentInstance().GetPropertyInfoByName("N14");
                 if (pi != null)
                 {
                     object objValue = docImplData.GetDocumentInstance().GetValue(pi);
                     if (objValue != DBNull.Value)
                         if (Convert.ToInt16(objValue) > 0) // проверка того, что документ формиров. в рамках САКМ quater
                             docTransform.CannotAlternate = true;
                 }

                 if (docTransform.CannotAlternate) // проверка того, что документ формиров. в рамках САКМ quater
                     docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "K1", NaklVerTransform.Action.Clear }, { "K2", NaklVerTransform.Action.Clear } });
                 else
                 {
                     if (printOrigDoc)
                         docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "K1", NaklVerTransform.Action.Fill }, { "K2", NaklVerTransform.Action.Clear } });
                     else
                         docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "K2", NaklVerTransform.Action.Fill }, { "K1", NaklVerTransform.Action.Clear } });
                 }

                 // Form codes below 10716 also clear N17 and N18.
                 if (docImplData.FormCode < 10716)
                     docTransform.AddFieldActions(new Dictionary<string, NaklVerTransform.Action>() { { "N17", NaklVerTransform.Action.Clear }, { "N18", NaklVerTransform.Action.Clear } });
             }
             // Производим операции
             docTransform.PerformOperations();

             return docTransform;
        }

        #region IDisposable Members

        public virtual void Dispose()
        {
            // Disposes the view if one is set and clears the field, so calling Dispose a second
            // time does nothing.
            if (_ViewVisualDoc != null)
                _ViewVisualDoc.Dispose();

            _ViewVisualDoc = null;
        }

        #endregion

        /// <summary>
        /// Формирует строку со списком подписавших документ и параметрами их сертификатов
        /// </summary>
        /// <param name="cardCode">Код карточки документа</param>
        /// <returns></returns>
        internal static string GetSignersText(long cardCode)
        {
            List<byte[]> signBuffs = new List<byte[]>();
            Dictionary<int, string> dateList = new Dictionary<int, string>();

            // The form code decides whether preceding status dates are recorded and whether the
            // document-signing fallback below is used.
            long CardFormCode = ObjHelper.GetReps.GetFormCodeByCardCode(cardCode);
            // Получение подписей
           
            byte[] bSign = null;
            // The journal is scanned for the first export or partner-acceptance row whose stored
            // data is not null; that data becomes the signature buffer.
            DocJournalDS.CARDJOURNALOPERDataTable cjt = ObjHelper.GetReps.GetCardJournalWithoutDataLite(cardCode);
            foreach (DocJournalDS.CARDJOURNALOPERRow rt in cjt)
            {
                if (rt.IsOPERTYPENull())
                    continue;

                if ((CardFormCode > 0) && NaklFunction.IsPreceedingSendStatus((DocSendStt)(int)rt.OPERTYPE) && !rt.IsOPERDATENull())
                {
                    // При наличии нескольких строк с одинаковым OPERTYPE будет сохранено последнее OPERDATE
                    dateList[(int)rt.OPERTYPE] = rt.OPERDATE.ToString("dd.MM.yyyy HH:mm:ss");                     
                }

                if ((rt.OPERTYPE != (decimal)DocSendStt.ExportDone5) && (rt.OPERTYPE != (decimal)DocSendStt.AccForFirmFromPart))
                    continue;

                bSign = ObjHelper.GetReps.GetCardJournalData(rt.CODE);

                if (bSign != null)
                    break;
            }

            // The document-signing record is used instead when no buffer was found, for invoices,
            // or for cards with form code 0 whose state is AccDebtToFirm. Its first row's file is
            // unpacked from LZMA XML when possible.
            if ((bSign == null) || ((CardFormCode == 0) && (ObjHelper.GetReps.GetDocSTT(cardCode) == DocSendStt.AccDebtToFirm)) || 
                                    NaklFunction.IsNaklForm(CardFormCode))
            {
                // Документ отправлен
                RepDS.DOCSIGNDataTable dst = ObjHelper.GetReps.GetDocumentSigningData(cardCode, null);
                if (dst != null)
                    if (dst.Count > 0)
                    {
                        bSign = dst[0].SIGNFILE;
                        byte[] pbSign;
                        if (ZvitInterface.UniCrypt.ZipPacker.UnpackXmlLZMA(bSign, out pbSign))
                            bSign = pbSign;
                    }
            }

            // If the buffer is a ZIP archive, its first entry replaces it; any failure leaves the
            // buffer as it was.
            try
            {
                Dictionary<string, byte[]> uncompBuffs = ZvitInterface.UniCrypt.ZipPacker.UnpackZipInMemory(bSign);
                if ((uncompBuffs != null) && (uncompBuffs.Count > 0))
                    bSign = uncompBuffs.ElementAt(0).Value;
            }
            catch { }

            if (bSign != null)
                signBuffs.Add(bSign);

            StringBuilder sb = new StringBuilder("Підписи документа:");
            OpInfo opInfo;
            
            foreach (byte[] b in signBuffs)
            {   
                byte[] signBuff = b;

                // EDIFACT buffers are replaced by the body of their last nested item of either XML
                // item type before parsing.
                if (ZvitInterface.UniCrypt.UniCryptWrapper.Buffer_GetType(b) == ZvitInterface.UniCrypt.USCBuffType.EDIFACT_UNB)
                {
                    EDIMessage edim = new EDIMessage(b);
                    foreach (EDIMessage.MsgItem mi in edim.MessageRoot.NestedItems)
                        if ((mi.Type == EDIMessage.MsgItemType.GOV_XML) || (mi.Type == EDIMessage.MsgItemType.MEDOC_XML))
                            signBuff = mi.Body;                    
                }
                
                DocOpParser.ParseOpBlock(signBuff, false, out opInfo, false, false);
                List<string> list = new List<string>();
                sb.AppendLine();
                if ((opInfo != null) && (opInfo.Signers.Count > 0))
                {
                    for (Int32 i = 0; i < opInfo.Signers.Count; i++)
                    {
                        OpSigner os = opInfo.Signers[i];
                        // Signers are de-duplicated by serial number within a buffer; each unique
                        // one adds a line with DRFO, name, title, issuer, serial, qualification,
                        // key-in-device flag and dongle type.
                        if (!list.Contains(os.SN))
                        {
                            list.Add(os.SN);                            

                            sb.AppendFormat("{0}; {1}; {2}; {3}; SN: {4}, тип сертифікату: {5}, тип підпису: {6}, тип носія особистого ключа: {7}",
                                    os.DRFO, os.Name, os.Title, os.Issuer, os.SN, os.IsQualified, os.IsKeyInDevice, os.DongleType);
                            sb.AppendLine();
                        }
                    }
                }
            }

            // The builder always holds its 18-character heading, so the result is never null. With
            // one buffer and no signers, the added line break brings it to 20 characters, which
            // the greater-than-20 test in FillSigners rejects.
            return sb.Length != 0 ? sb.ToString() : null;
        }
       
    }
}
