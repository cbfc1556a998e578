using System.Collections.Generic;
using ZvitData;
using ZvitInterface;
using ZvitShared.AutomaticProcessing;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics
{
  /// <summary>
  /// Ініціалізація для процесора завдань по організаціях
  /// </summary>
  class OrgTasksProcessor
  {
    /// <summary>
    /// Основний процесор
    /// </summary>
    public AutoProcRunner Runner;
    /// <summary>
    /// Підписник на внутрішні події
    /// </summary>
    public StateEventSubscriber StateEvtSubscriber;
    /// <summary>
    /// Параметри основного процесора
    /// </summary>
    public AutoProcCommonParams CommonParams;
    /// <summary>
    /// Параметри обробки об'єктів
    /// </summary>
    public Dictionary<LogEnum, Dictionary<string, object>> ItemParams;

    /// <summary>
    /// Ініціалізація процесора по організаціях
    /// </summary>
    /// <param name="commonParams"></param>
    /// <param name="context"></param>
    /// <param name="logNameTable"></param>
    public OrgTasksProcessor(AutoProcCommonParams commonParams, Ctx context, JournalEventsDS.LogsDataTable logNameTable)
    {
      // Created first because the same subscriber instance is handed both to the context and to
      // the runner, so mail-receive events and runner state events reach one place.
      StateEvtSubscriber = new StateEventSubscriber();

      CommonParams = commonParams;
      context.SetMailRcvEventsSubscriber(StateEvtSubscriber);
      // The runner is limited to the postcards, hubUser and Other subsystems. Every setting below
      // is copied once here, so later changes to commonParams do not reach the runner.
      Runner = new AutoProcRunner(context, null, StateEvtSubscriber, logNameTable, (SubSystems.postcards | SubSystems.hubUser | SubSystems.Other));
      Runner.AllowReceiveMail = commonParams.ReceiveMail;
      Runner.ReceiveEmailCertAll = commonParams.ReceiveEmailCertAll;
      Runner.Interval = commonParams.Interval;
      Runner.DuplicateLogMessagesInStatus = commonParams.DuplicateProtocolMessages;
      Runner.SendEDKCheckedOnly = commonParams.CheckEDK;
      Runner.ReplaceWithEDKData = commonParams.ReplaceDocDataWithEDKData;
      Runner.QuerySignCert = commonParams.QuerySignCert;
      Runner.QueryEncipherCert = commonParams.QueryCryptCert;
      Runner.RcvMailDays = commonParams.RcvMailDays;
      Runner.TimeRcvMailStart = commonParams.RcvMailTimeStart;
      Runner.TimeRcvMailEnd = commonParams.RcvMailTimeEnd;
    }

    /// <summary>
    /// Параметри запуску
    /// </summary>
    /// <returns></returns>
    public AutoProcStartParams CreateStartParams()
    {
      // ItemParams is passed as it stands and is null unless the caller set it. Organisation and
      // user come from the runner's context, not from commonParams.
      return new AutoProcStartParams() { ItemParams = ItemParams, CommonParams = CommonParams, IdOrg = Runner.Ctx.FirmCode, IdUser = Runner.Ctx.IdUser };
    }
  }
}
