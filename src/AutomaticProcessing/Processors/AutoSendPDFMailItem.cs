/*
 * Finds primary document cards that match the configured route, start date, document types and
 * signing-journal filters, and flags the ones not yet mailed as waiting for PDF mail. When sending
 * is immediate or the scheduled activation time has come, it exports each found card to PDF and
 * emails it with its appendices. Run builds the query, works out the next activation time from the
 * configured hours, and stores the result set in sParams. ExportPdfMail walks that same result
 * set, so it depends on a prior successful Run. Each card's PDF export status decides whether the
 * card is counted, marked or sent, so a card already marked as sent is never mailed again.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ZvitDocFlowInterface.Rst.V2;
using ZvitInterface;
using ZvitInterface.RstCommon;
using ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;

namespace ZvitShared.AutomaticProcessing.Processors
{
    /// <summary>
    /// Automatic processing item for PDF mailing. InitAfterCreate must run before Run, because Run
    /// and LogEvent dereference _Sett and _Ctx.
    /// </summary>
    public class AutoSendPDFMailItem : IAutoProcItem
    {
        /// <summary>
        /// Логируем для сообщения в PBS
        /// </summary>
        private LogEnum _LogEnumName = LogEnum.SendDocsPdfMail;
        ///<inheritdoc/>
        public event EventHandler<AutoProcessLoggerEventArgs>? LoggerEvent;
        ///<inheritdoc/>
        public event EventHandler<AutoProcessLoggerEventArgs>? StatusEvent;
        public event EventHandler<ProgressEventArgs>? ProgressEvent;
        /// <summary>
        /// These service objects are resolved once, when the instance is created, and are reused by
        /// every run.
        /// </summary>
        IRTFs rtfs = ZvitInterface.ObjHelper.GetRTFs;
        IReps repsIface = DMFEnvironment.GetObject<IReps>();
        IZMail iMail = DMFEnvironment.GetObject<IZMail>();
        private AutoSendPDFMailSett _Sett;
        private Type _MonitorType;
        /// <summary>
        /// Holds the search request; after GetDocRst it is replaced by the returned parameters,
        /// which carry the result table ExportPdfMail iterates.
        /// </summary>
        private DFDocSeekRstParams sParams;

        private List<int> activationHours = new List<int>();

        /// <summary>
        /// Rebuilt on every Run from the activation hours, as the next occurrence of each hour.
        /// </summary>
        private List<DateTime> activationDates = new List<DateTime>();

        private Ctx _Ctx;

        private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();
        public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            LoggerEvent?.Invoke(procItem, args);
        }

        /// <summary>
        /// Tags the message with the firm code and user id from the context before raising
        /// LoggerEvent.
        /// </summary>
        private void LogEvent(string message)
        {
            OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, message));
        }
        public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
        {
            bool IsReserv;

            LogEvent("Розпочато автоматичну обробку первинних документів");

            // Статистика:
            int processedCount = 0;

            // Progress is signalled once at the start, with a null sender and default arguments.
            if (ProgressEvent != null)
            {
                ProgressEvent(null, new ProgressEventArgs());
            }
            
            sParams = new DFDocSeekRstParams()
            {
                IdOrg = _Ctx.FirmCode,
                IdUser = _Ctx.IdUser,               
            };

            activationHours = _Sett.ActivationHoursList;
            activationHours.Sort();
            // 1. Заполняем список дат активаций:
            activationDates.Clear();
            // Each hour maps to today at that hour, or to tomorrow when the current hour has
            // already reached it. At 14:30 with hours 9 and 17, the dates are tomorrow 09:00 and
            // today 17:00. At 17:05, hour 17 also moves to tomorrow.
            foreach(int hour in activationHours)
            {
                if(DateTime.Now.Hour >= hour)
                {
                    activationDates.Add(new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, hour, 0, 0).AddDays(1));
                }
                else
                {
                    activationDates.Add(new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, hour, 0, 0));
                }
            }           

            // 2. Обновляем дату следующей активации:
            if (_Sett.NextActivation == null || _Sett.LastActivation > _Sett.NextActivation)
            {                
                activationDates.Sort();
                foreach(DateTime date in activationDates)
                {
                    if (date >= DateTime.Now)
                    {
                        _Sett.NextActivation = date;
                        break;
                    }                    
                }                
            }
            
            // 3. Поиск первичных:
            ConditionsCollection conditions = new ConditionsCollection();
            // A route of -1 means no route filter.
            if (_Sett.DocRoutes != -1)
            {
                conditions.Add(new Condition()
                {
                    Name = "ROUTE",
                    DataType = typeof(int),
                    Type = ConditionType.Equal,
                    Value = _Sett.DocRoutes,
                    LogicalOperator = FilterConditionLogicalOperator.None,
                });
            }
            conditions.Add(new Condition()
            {
                Name = "DOCDATE",
                DataType = typeof(DateTime),
                Type = ConditionType.DateGreaterOrEqual,
                Value = _Sett.RstStartDate,
                LogicalOperator = FilterConditionLogicalOperator.None
            });
            conditions.Add(new Condition()
            {
                Name = "SDOCTYPE",
                DataType = typeof(short),
                Type = ConditionType.In,
                Value = _Sett.DocTypesList,
                LogicalOperator = FilterConditionLogicalOperator.None,
                Alias = true,
            });
            // Cards in the trash are excluded.
            conditions.Add(new Condition()
            {
                Name = "INTRASH",
                DataType = typeof(int),
                Type = ConditionType.Equal,
                Value = 0,
                LogicalOperator = FilterConditionLogicalOperator.None,
                Alias = true
            });

            // Default set of journal file types. The settings string is split on commas and only
            // items that parse as integers are kept, so only numbers reach the raw SQL below. For
            // example, "1, x,3" becomes "1, 3". If nothing parses, the default stays.
            string OperType = "0, 1, 3";
            if(!string.IsNullOrEmpty(_Sett.SelectedSignsString))
            {
                string safeOperType = string.Join(", ", _Sett.SelectedSignsString.Split(',')
                    .Select(s => int.TryParse(s.Trim(), out int v) ? v.ToString() : null)
                    .Where(s => s != null));
                if (!string.IsNullOrEmpty(safeOperType))
                {
                    OperType = safeOperType;
                }
            }

            // A card qualifies when it has at least one journal entry with a null RCVTYPE and a
            // FILETYPE in the list, and no such entry with FILETYPE 2.
            ConditionInSection cInSec = new ConditionInSection
            {
                Section = "RTF",
                RawExpression = string.Format("(SELECT COUNT(*) FROM CARDJOURNALOPER CJ WHERE CJ.CARDCODE = C.CODE AND CJ.RCVTYPE IS NULL AND CJ.FILETYPE IN ({0})) > 0 AND (SELECT COUNT(*) FROM CARDJOURNALOPER CJ WHERE CJ.CARDCODE = C.CODE AND CJ.RCVTYPE IS NULL AND CJ.FILETYPE = 2) = 0", OperType)
            };
            conditions.Add(new Condition
            {
                Name = "SELECTED_SIGN_TYPES",
                SectionConditions = new[] { cInSec },
                LogicalOperator = FilterConditionLogicalOperator.None
            });
            sParams.Conditions = conditions;
            try
            {
                IDFDocsV2 docs = DMFEnvironment.GetObject<IDFDocsV2>();
                ValueTuple<LightweightSerializableDS<DataSet>, DFDocSeekRstParams> res;
                // Asks for primary documents with files and no summary rows.
                sParams.RstType = DocRstTypes.DocPrimaryWithFiles;
                sParams.RetSummaries = false;

                res = docs.GetDocRst(sParams);

                sParams = res.Item2;
                // With no matching cards, the run ends here, leaving NextActivation and
                // LastActivation as they are.
                if (sParams.PrimaryDocRstDS.DS.DOCRST.Count == 0)
                {
                    LogEvent("Не знайдено жодного документа для відправки на пошту");
                    return;
                }
                // 4. Помечаем отфильтрованные документы:
                foreach (DataRow drDoc in sParams.PrimaryDocRstDS.DS.DOCRST.Rows)
                {
                    IAppendixRD iARD = DMF.Config.DMFEnvironment.GetObject<IAppendixRD>();

                    long idDoc = Convert.ToInt64(drDoc["CODE"]);
                    try
                    {
                        // Archived cards are counted unless already sent, and are not marked as
                        // waiting.
                        if (ZvitInterface.ObjHelper.GetRDHistory.IsCardHistory(idDoc, out IsReserv))
                        {
                            if (repsIface.GetPdfExpstt(idDoc) != Convert.ToInt64(PdfSendStt.PdfMailSent))
                                processedCount++;
                        }
                        else
                        {
                            // A live card is opened without blocking, and the using block disposes
                            // it. Only a card whose status is not yet sent is marked as waiting
                            // and counted.
                            using (repsIface.OpenDocumentWithoutBlocking(idDoc, false))
                            {
                                if (repsIface.GetPdfExpstt(idDoc) != Convert.ToInt64(PdfSendStt.PdfMailSent))
                                {
                                    repsIface.SetPdfExpStt(idDoc, Convert.ToInt64(PdfSendStt.PdfMailWaitForSend));
                                    processedCount++;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one card is logged and does not stop the loop.
                        LogEvent(ex.Message);
                        continue;
                    }
                }

                LogEvent("До відправки готово " + processedCount.ToString() + " документів");

                // 5. Если надо отправить файлы - отправляем здесь:
                if (processedCount > 0)
                {
                    // Export runs only when at least one unsent card was counted. A null
                    // NextActivation makes the time comparison false, so only the immediate flag
                    // can trigger the export then.
                    if (_Sett.SendImmideatly || (DateTime.Now >= _Sett.NextActivation))
                    {
                        ExportPdfMail();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the search or export is logged, and the run ends without updating
                // LastActivation.
                LogEvent(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Експорт PDF-файлів і відправлення на пошту
        /// </summary>
        public void ExportPdfMail() 
        {
            bool IsReserv1;
            // Every row of the last result is revisited, and the sent status is checked again per
            // card, because rows can include cards already mailed.
            foreach (DataRow drDoc in sParams.PrimaryDocRstDS.DS.DOCRST.Rows)
            {
                IAppendixRD iARD = DMF.Config.DMFEnvironment.GetObject<IAppendixRD>();
                var tempFilePath = System.IO.Path.GetTempFileName();

                long idDoc = Convert.ToInt64(drDoc["CODE"]);

                try
                {
                    // Archived cards are opened from the archive and exported without changing
                    // their status.
                    if (ZvitInterface.ObjHelper.GetRDHistory.IsCardHistory(idDoc, out IsReserv1))
                    {
                        // An archived card already sent gets no second email either.
                        if (repsIface.GetPdfExpstt(idDoc) == Convert.ToInt64(PdfSendStt.PdfMailSent))
                            continue;
                        using (ZDocumentImplData docData = ZvitInterface.ObjHelper.GetReps.OpenDocumentFromArchive(idDoc))
                        {
                            File.WriteAllBytes(tempFilePath, PDFExport.ExportToPdfWithSignsAndStamps(_Ctx, docData, _Sett.PrintSignInfo, true));
                        }
                    }
                    else
                    {

                        using (ZDocumentImplData docData = repsIface.OpenDocumentWithoutBlocking(idDoc, false))
                        {
                            // Live cards already sent are skipped, and the rest are marked as
                            // waiting again before export.
                            if (repsIface.GetPdfExpstt(idDoc) == Convert.ToInt64(PdfSendStt.PdfMailSent))
                                continue;

                            repsIface.SetPdfExpStt(idDoc, Convert.ToInt64(PdfSendStt.PdfMailWaitForSend));

                            File.WriteAllBytes(tempFilePath, PDFExport.ExportToPdfWithSignsAndStamps(_Ctx, docData, _Sett.PrintSignInfo, true));
                        }
                    }

                }
                catch (Exception ex)
                {
                    // When the export fails, the card is skipped with a log entry, and its temp
                    // file is left behind.
                    LogEvent(string.Format("Помилка експорту документа {0} : {1}", idDoc, ex.GetBaseException().Message));
                    continue;
                }

                string sPartnerCode;
                string sPartnerInf;
                rtfs.GetShortPartnerInfo(idDoc, out sPartnerCode, out sPartnerInf);
                // The document number is cut so that partner code plus number fit in 25
                // characters. With an 8-character code, lenInf is 17, so a 20-character number
                // keeps its first 17 characters.
                int lenInf = 25 - sPartnerCode.Length;

                // Takes the date part from DOCDATE and the time of day from the current clock,
                // then formats it with the current culture's DateTime.ToString.
                string sDateTime = new DateTime(Convert.ToDateTime(drDoc["DOCDATE"]).Year, Convert.ToDateTime(drDoc["DOCDATE"]).Month, Convert.ToDateTime(drDoc["DOCDATE"]).Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second).ToString();
                string sDocNum = drDoc["DOCNUM"].ToString().Length > lenInf ? drDoc["DOCNUM"].ToString().Substring(0, lenInf) : drDoc["DOCNUM"].ToString();
                // This name is also used as the email subject and the journal entry's file name.
                string fileName = sPartnerCode + "_" + sDocNum + "_" + sDateTime + ".PDF";

                // Проверяем, есть ли приложения к этому документу

                IEnumerable<RtfAppendixe> attachments = iARD.GetAppendixesForDoc(idDoc);
                // The exported PDF is read into memory before the temp file is deleted.
                List<ZMailAttachFile> attachsList = new List<ZMailAttachFile>() { new ZMailAttachFile(fileName, File.ReadAllBytes(tempFilePath)) };
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                bool isMultiDoc = false;
                // For these multi-document char codes, the single PDF is replaced by a combined
                // export with appendices, and isMultiDoc stops the plain appendix loop below from
                // adding files again.
                if (attachments.Count() > 0)
                {
                    // Если есть приложения и они скорее всего выгружены в ZM_MAIL в ZM_MAIL-ZM_ATT:
                    if (drDoc["CHARCODE"].ToString() == ("MULTIDOC") || drDoc["CHARCODE"].ToString() == ("NDT_MLT1") || drDoc["CHARCODE"].ToString() == ("NP_CRM2") || drDoc["CHARCODE"].ToString() == ("WinCoC") || drDoc["CHARCODE"].ToString() == ("2SIDEDOC"))
                    {
                        isMultiDoc = true;
                        attachsList.Clear();
                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        // The card is reopened from the archive or live, matching how it was
                        // exported above.
                        using (ZDocumentImplData docData = ZvitInterface.ObjHelper.GetRDHistory.IsCardHistory(idDoc, out IsReserv1)
                            ? ZvitInterface.ObjHelper.GetReps.OpenDocumentFromArchive(idDoc)
                            : repsIface.OpenDocumentWithoutBlocking(idDoc, false))
                        {                                                        
                            var archive = PDFExport.ExportWithAppendixesToPDF(idDoc, _Ctx.FirmCode, false, false, _Ctx.FillSignerInfo, docData, _Ctx, dict, _Sett.PrintSignInfo);
                            if (archive != null && archive.Any())
                            {
                                foreach (var f in archive)
                                {
                                    // A file name with Cyrillic letters is rebuilt from the
                                    // partner code, document number and timestamp, cut to 54
                                    // characters, and then given its extension back. A
                                    // 60-character name becomes 54 characters plus, say, ".pdf".
                                    if (Regex.Match(f.FileName, @"[А-Яа-яЁё]").Success)
                                    {
                                        var ext = Path.GetExtension(f.FileName);
                                        f.FileName = "attachment_ " + sPartnerCode + "_" + drDoc["DOCNUM"] + "_" + sDateTime;
                                        if (f.FileName.Length > 54) f.FileName = f.FileName.Substring(0, 54);
                                        f.FileName += ext;
                                    }
                                    attachsList.Add(new ZMailAttachFile(f.FileName, f.Data));
                                }
                            }
                        }
                    }
                }
                // For other cards, only non-PDF appendices are attached. They are renamed the same
                // way as above, with their import date added to the name.
                if (!isMultiDoc && attachments != null && attachments.Any())
                {
                    foreach (RtfAppendixe attachment in attachments)
                    {
                        if (!attachment.IsPDF)
                        {
                            if (Regex.Match(attachment.FileName, @"[А-Яа-яЁё]").Success)
                            {
                                var extention = Path.GetExtension(attachment.FileName);
                                attachment.FileName = "attachment_" + attachment.ImpDate + " " + sPartnerCode + "_" + drDoc["DOCNUM"] + "_" + sDateTime;
                                if (attachment.FileName.Length > 54) attachment.FileName = attachment.FileName.Substring(0, 54);
                                attachment.FileName += extention;
                            }
                            attachsList.Add(new ZMailAttachFile(attachment.FileName, attachment.Data));
                        }
                    }
                }

                try
                {
                    // Each card is sent as one email. Files go through AttachFiles, and
                    // Attachments stays null.
                    iMail.SendEmail(new EmailSendOptions()
                    {
                        IdOrg = _Ctx.FirmCode,
                        Recipient = _Sett.RecieverEmailString,
                        Subject = fileName,
                        Text = null,
                        IsHtml = false,
                        Attachments = null,
                        AttachFiles = attachsList,
                        UserId = _Ctx.IdUser
                    });

                }
                catch (Exception ex)
                {
                    // A failed send leaves the card's status as waiting, so a later export tries
                    // it again.
                    LogEvent(string.Format("Помилка відправки документа {0} : {1}", fileName, ex.GetBaseException().Message));
                    continue;
                }
                // Archived cards are marked as sent as well, so no later export sends them again.
                repsIface.SetPdfExpStt(idDoc, Convert.ToInt64(PdfSendStt.PdfMailSent));
                LogEvent(string.Format("Документ відправлено: {0}", fileName));

                // Records the email delivery in the card journal with the recipient and the user
                // login.
                repsIface.AddCardJournalOper(idDoc, fileName, OperFileType.ReservFile, DocSendStt.Apply_DocEmailSended, null, null, null, (int)CardRcvType.email, null, _Sett.RecieverEmailString, _Ctx.UserLogin, ExchangeMsgWay.WayThroughNetwork);
            }

                // LastActivation is set after the loop even if some cards failed. Because it is
                // then later than NextActivation, the next Run picks a new activation time.
                _Sett.LastActivation = DateTime.Now;
        }

        #region IAutoProcItem Members
        /// <inheritdoc/>

        public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
        {
            // The settings are cast to AutoSendPDFMailSett, so any other settings type throws
            // InvalidCastException here.
            _MonitorType = monitorType;
            _Sett = (AutoSendPDFMailSett)sett;
            _Ctx = context;
        }

        /// <inheritdoc/>

        public AutoProcItemSettBase Settings
        {
            get { return _Sett; }
        }
        
        /// <inheritdoc/>

        public PreStartResult PreStartAndGatherSignNeeds()
        {
            // Returns null; no pre-start data is gathered.
            return null;
        }

        /// <inheritdoc/>

        public bool PreStart()
        {
            // Pre-start always succeeds.
            return true;
        }

        public List<IMailRcvModifiedItem> ModifiedDocs
        {
            get => _ModifiedDocs;
            set => _ModifiedDocs = value;
        }

        public Type MonitorType
        {
            get { return _MonitorType; }
        }

        public bool NeedRefreshMonitor
        {
            // Always true, so the monitor is refreshed after each run.
            get { return true; }
        }

        public LogEnum LogEnumName
        {
            get => _LogEnumName;
            set => _LogEnumName = value;
        }

        public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
        {
            // Null sender or arguments are ignored silently instead of being raised.
            if (procItem == null || args == null)
            {
                return;
            }
            if (StatusEvent != null)
            {
                StatusEvent(procItem, args);
            }
        }
        #endregion
    }

}
