/*
 * Imports every *.xml file found directly in ImportDir through HelperImport.ImportXmlFromWinner,
 * logging the helper's message for each file and a closing total. Counters are reset at the start
 * of Run, so each run reports only its own files. An empty ImportDir leaves the file list empty,
 * and Run still logs its start and a summary of zero. Nothing here catches exceptions, so one
 * thrown by GetFiles or the helper leaves Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZvitInterface;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;

namespace ZvitShared.Mechanics.AutomaticProcessing.Processors;

internal class AutoImportFromWinner : IAutoProcItem
{
    private readonly LogEnum _LogeEnumName = LogEnum.AutomaticImportWinner;

    private List<IMailRcvModifiedItem> _ModifiedDocs = new();
    public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
    public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
    public event EventHandler<ProgressEventArgs> ProgressEvent;

    public LogEnum LogEnumName
    {
        get => _LogeEnumName;
        // The getter returns the fixed value set in the field.
        set => value = LogEnumName;
    }

    public List<IMailRcvModifiedItem> ModifiedDocs
    {
        get => _ModifiedDocs;
        set => _ModifiedDocs = value;
    }

    public AutoProcItemSettBase Settings => _Sett;
    public Type MonitorType => _MonitorType;
    public bool NeedRefreshMonitor => true;

    private Type _MonitorType;
    private Ctx _Ctx;
    private AutoImportFromWinnerSetting _Sett;
    private int _ProcessedDocsCount;
    private int _AllDocsCount;
    private int _ImportedDocsCount;
        
    public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
    {
        _MonitorType = monitorType;
        _Sett = (AutoImportFromWinnerSetting)sett;
        _Ctx = context;
    }

    public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
        if ((procItem == null) || (args == null))
            return;

        LoggerEvent?.Invoke(procItem, args);
    }

    public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
        if ((procItem == null) || (args == null))
            return;

        StatusEvent?.Invoke(procItem, args);
    }

    public bool PreStart()
    {
        return true;
    }

    public PreStartResult PreStartAndGatherSignNeeds()
    {
        return null;
    }

    public void Run(ProcStopImmediatelyEventHandler stopImmediately,
        ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
    {
        // Logged and progress reset before the directory is read, so both happen even when there
        // are no files.
        SaveEvent("Розпочато процедуру обробки файлів");
        ProgressEvent?.Invoke(null, new ProgressEventArgs());
        
        //составляем списки файлов
        var files = new List<string>();

        if (!string.IsNullOrEmpty(_Sett.ImportDir))
        {
            files.AddRange(Directory.GetFiles(_Sett.ImportDir,"*.xml"));
        }

        _AllDocsCount = files.Count;
        _ProcessedDocsCount = 0;
        // Resetting here keeps counts from a previous run out of this run's progress and summary.
        _ImportedDocsCount = 0;

        foreach (var file in files)
        {
            var message = string.Empty;
            // The helper's bool decides whether the file counts as imported; its out message is
            // logged next whatever the result.
            AddToProcessedFilesCount(HelperImport.ImportXmlFromWinner(_Ctx, file, out message));
            SaveEvent(message);
        }
        
        SaveEvent($"Оброблено файлів: {_AllDocsCount}, імпортовано файлів: {_ImportedDocsCount}");

    }

    /// <summary>
    /// Example: 3 files with 2 successes end with progress Cur 3 of Max 3 and a summary of 3 and 2.
    /// </summary>
    private void AddToProcessedFilesCount(bool result)
    {
        if (result) _ImportedDocsCount++;
        _ProcessedDocsCount++;
        ProgressEvent?.Invoke(null, new ProgressEventArgs
        {
            Cur = _ProcessedDocsCount,
            Max = _AllDocsCount
        });
    }
    
    private void SaveEvent(string message)
    {
        // The message fills both text arguments of the log entry, with no card code.
        OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, message, message));
    }
}
