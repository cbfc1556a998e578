/*
 * Defines the contract for one auto-processing item. The item is initialised with a monitor type,
 * settings and a context, and can be checked before it starts. It runs with stop and receive-mail
 * callbacks and reports through logger, status and progress events.
 */
using System;
using System.Collections.Generic;
using ZvitInterface;
using ZvitData;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;

namespace ZvitShared.AutomaticProcessing.Processors
{
    /// <summary>
    /// Has the same signature as OnSaveLogEvent, so that method can be wrapped in this delegate.
    /// </summary>
    public delegate void SaveLogEventHandler(IAutoProcItem procItem, AutoProcessLoggerEventArgs args);
    
    public delegate void RegisterImportedWeightIncreasedDelegate(Int64 amount);

    public enum SendReqType
    {
        SendByDate,
        SendByList
    }

    public interface IAutoProcItem
    {
        event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
        event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
        event EventHandler<ProgressEventArgs> ProgressEvent;
        void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args);
        void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context);
        /// <summary>
        /// ModifiedDocs has the same List&lt;IMailRcvModifiedItem&gt; type that
        /// receiveMailImmediately takes, so an item's own list can be passed to that callback.
        /// </summary>
        void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately);
        LogEnum LogEnumName { get; set; }
        AutoProcItemSettBase Settings { get; }
        Type MonitorType { get; }
        bool NeedRefreshMonitor { get; }
        bool PreStart();
        PreStartResult PreStartAndGatherSignNeeds();
        List<IMailRcvModifiedItem> ModifiedDocs { get; set; }
    }
}
