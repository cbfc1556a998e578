/*
 * Per file, Run calls HelperImport.ImportCommonItem, which fills a StringBuilder with messages and
 * a key/value list from which the CARDCODE entry is read to tie the log entry to a card. Successes
 * raise _ImpDocCount and are logged with the helper's text. Failed imports and exceptions go
 * through SaveError. Settings and context come from InitAfterCreate, which has to be called before
 * Run. Progress is reported per file against the total found at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ZvitInterface;
using ZvitInterface.CustomImport;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;
using ZvitShared.Resource;

namespace ZvitShared.Mechanics.AutomaticProcessing.Processors
{
  /// <summary>
  /// Background job that imports every *.xml file from ImpDirName through
  /// HelperImport.ImportCommonItem as a PelvitixSwkdImport, writing one log entry per file and a
  /// summary at the end.
  /// </summary>
  public class AutoImportFromPelvitix : IAutoProcItem
  {
    private LogEnum _LogEnumName = LogEnum.AutomaticImport_Pelvitix;

    private Type _MonitorType;
    private Ctx _Ctx;
    private AutoImportFromPelvitixSetting _Sett;
    public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
    public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
    public event EventHandler<ProgressEventArgs> ProgressEvent;
    
    /// <summary>
    /// Uses the four-argument AutoProcessLoggerEventArgs constructor; SaveError below passes the
    /// message a second time through the five-argument one, the same form used for successful
    /// imports.
    /// </summary>
    private void SaveEvent(string message)
    {
      OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, message));
    }

    private void SaveError(string message)
    {
      OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, null, message, message));
    }

    private int currentIndexDoc = 0;
    /// <summary>
    /// Files that ImportCommonItem reported as imported; read only by the closing summary.
    /// </summary>
    private int _ImpDocCount;
    private int _AllDocsCount;

    /// <summary>
    /// Adds cnt to currentIndexDoc and raises ProgressEvent with Max set to _AllDocsCount; with 5
    /// files, the third call reports Cur 3 of Max 5.
    /// </summary>
    public void AddToProcessedCnt(int cnt)
    {
      currentIndexDoc += cnt;
      
      ProgressEvent?.Invoke(null, new ProgressEventArgs
      {
        Cur = currentIndexDoc,
        Max = _AllDocsCount
      });
    }

    public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
      // A null argument makes the call do nothing.
      if ((procItem == null) || (args == null))
        return;

      LoggerEvent?.Invoke(procItem, args);
      // Only entries with text reach the debug logger; LoggerEvent subscribers get every entry.
      if (!string.IsNullOrEmpty(args.Text))
        DMF.Config.Logger.LogDebug(nameof(AutoImportFromPelvitix), "Імпорт первинних документів для Pelvitix" + args.Text);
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
      _Sett = (AutoImportFromPelvitixSetting)sett;
      _Ctx = context;
    }
    
    public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
    {
      // The empty progress args are raised before the early returns, so observers see a reset even
      // when nothing is imported.
      ProgressEvent?.Invoke(null, new ProgressEventArgs());
      if (string.IsNullOrEmpty(_Sett.ImpDirName))
        return;

      // Only the top directory is searched, and an exception from GetFiles leaves Run because it
      // is outside the per-file try.
      var files = Directory.GetFiles(_Sett.ImpDirName, "*.xml");
      if(files.Length < 1)
        return;

      _AllDocsCount = files.Length;
      // The start message gets the total file count as its one format argument.
      SaveEvent(string.Format(ZvitSharedResource.AutoImpStartMsg, _AllDocsCount));
      foreach (var file in files)
      {
        try
        {
          // Progress advances before the import, so failed files count as processed too.
          AddToProcessedCnt(1);

          var sbMessage = new StringBuilder();
          // Filled by ImportCommonItem and read only after a successful import.
          var additionalParams = new List<KeyValuePair<string, string>>();
          if (HelperImport.ImportCommonItem(file, _Ctx, sbMessage, _Sett.ImpDirName,
            CustomImportType.PelvitixSwkdImport, additionalParams))
          {
            _ImpDocCount++;

            // With no CARDCODE pair, FirstOrDefault yields a default pair whose Value is null,
            // Convert.ToInt64 turns null into 0, and the next check maps 0 to null so the entry
            // has no card; a value of "123" gives 123. A non-numeric value throws FormatException,
            // which the catch below logs through SaveError.
            long? cardCode = Convert.ToInt64(additionalParams.FirstOrDefault(x => x.Key == "CARDCODE").Value);
            if (cardCode == 0)
              cardCode = null;
            var message = string.Format("Успішно імпортовано.\n{0}", sbMessage);
            OnSaveLogEvent(this,
                        new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, message, message));
          }
          else
          {
            SaveError(string.Format("Сталася помилка при імпорті.\n{0}", sbMessage));
          }
        }
        catch (Exception ex)
        {
          // The per-file catch keeps one bad file from stopping the rest.
          SaveError("Сталася помилка при імпорті файлу " + file + ": " + ex.Message);
        }
      }

      // Total files first, then imported count: 5 files with 3 successes formats the summary with
      // 5 and 3.
      SaveEvent(string.Format(ZvitSharedResource.ImportResMessage, _AllDocsCount, _ImpDocCount));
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
