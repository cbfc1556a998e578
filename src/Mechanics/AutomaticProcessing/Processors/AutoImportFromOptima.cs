/*
 * Imports every *.xml file found directly in the configured import directory through
 * HelperImport.ImportXmlFromOptimaFarm, one file at a time, and logs the message the helper
 * returns for each file. InitAfterCreate must run before Run, because Run reads the settings and
 * SaveEvent reads the context stored there. Progress goes through AddToProcessedCnt, which
 * advances a running counter against the file count set at the start of Run. Log entries pass
 * through OnSaveLogEvent to LoggerEvent subscribers and the debug logger, and a file that throws
 * is logged while the loop moves on.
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

namespace ZvitShared.Mechanics.AutomaticProcessing.Processors
{
  public class AutoImportFromOptima : IAutoProcItem
  {
    private LogEnum _LogEnumName = LogEnum.AutomaticImport_Optima;

    private Type _MonitorType;
    private Ctx _Ctx;
    private AutoImportFromOptimaSetting _Sett;
    public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
    public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
    public event EventHandler<ProgressEventArgs> ProgressEvent;

    private int currentIndexDoc = 0;
    private int CountAllDoc = 0;
    
    private void SaveEvent(string message)
    {
      SaveEvent(message, null, null);
    }

    private void SaveEvent(string message, long cardCode)
    {
      SaveEvent(message, cardCode, null);
    }
    /// <summary>
    /// Both shorter overloads end here; the message fills both text arguments of the log entry, and
    /// card code and appendix id stay null unless given.
    /// </summary>
    private void SaveEvent(string message, long? cardCode, long? idAppendix)
    {
      OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, message, message, null, idAppendix));
    }

    /// <summary>
    /// Adds cnt to currentIndexDoc and raises ProgressEvent with Max set to CountAllDoc; with 4
    /// files, the first call from Run reports Cur 1 of Max 4.
    /// </summary>
    public void AddToProcessedCnt(int cnt)
    {
      currentIndexDoc += cnt;

      ProgressEvent?.Invoke(null, new ProgressEventArgs
      {
        Cur = currentIndexDoc,
        Max = CountAllDoc
      });
    }


    public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
      // A null argument makes the call do nothing, so no event is raised and nothing is logged.
      if ((procItem == null) || (args == null))
        return;

      LoggerEvent?.Invoke(procItem, args);
      // Only entries with text reach the debug logger, while LoggerEvent subscribers get every
      // entry.
      if (!string.IsNullOrEmpty(args.Text))
        DMF.Config.Logger.LogDebug(nameof(AutoImportFromOptima), "Імпорт первинних документів для Dralelio-Фарм" + args.Text);
    }

    public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
      if ((procItem == null) || (args == null))
        return;

      StatusEvent?.Invoke(procItem, args);
    }

    public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
    {
      _MonitorType = monitorType;
      // Direct cast, so a settings object of another type throws InvalidCastException here.
      _Sett = (AutoImportFromOptimaSetting)sett;
      _Ctx = context;
    }

    public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
    {
      // The empty progress args are raised before any early return, so observers see a reset even
      // when there is nothing to import.
      ProgressEvent?.Invoke(null, new ProgressEventArgs());
      if (string.IsNullOrEmpty(_Sett.ImpDirName))
        return;

      // Only the top directory is searched, and an exception from GetFiles leaves Run because it
      // is outside the per-file try.
      var files = Directory.GetFiles(_Sett.ImpDirName, "*.xml");
      if (files.Length < 1)
        return;

      CountAllDoc = files.Length;
      foreach (var file in files)
      {
        try
        {
          // Progress advances before the import, so a file that then fails still counts as
          // processed.
          AddToProcessedCnt(1);

          string message = string.Empty;
          HelperImport.ImportXmlFromOptimaFarm(_Ctx, file, out message);
          SaveEvent(String.Format(message));
        }
        catch (Exception ex)
        {
          // The per-file catch keeps one bad file from stopping the rest and logs its path with
          // the exception text.
          SaveEvent(String.Format("Не вдалося імпортувати файл : {0} {1} ", file, ex.Message));
        }
      }
    }

    public LogEnum LogEnumName { get => _LogEnumName; set => _LogEnumName = value; }
    public AutoProcItemSettBase Settings => _Sett;
    public Type MonitorType => _MonitorType;
    public bool NeedRefreshMonitor => true;
    private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();
    public List<IMailRcvModifiedItem> ModifiedDocs { get => _ModifiedDocs; set => _ModifiedDocs = value; }

    public bool PreStart()
    {
      return true;
    }

    public PreStartResult PreStartAndGatherSignNeeds()
    {
      return null;
    }
  }
}
