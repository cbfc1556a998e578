using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;

namespace ZvitShared.AutomaticProcessing
{
	/// <summary>
	/// Runs an organisation's automatic processing on a worker thread: every Interval milliseconds it receives
	/// mail (when allowed, on the allowed days and hours) and then runs the planned items one after another,
	/// each on its own allowed days and hours. The items' log goes to the journal, and log, status and
	/// progress go to the state subscriber.
	/// </summary>
	public class AutoProcRunner : IAutoProcRunner
	{
		private const int DefaultInterval = 900000;
		private static readonly TimeSpan StopWait = TimeSpan.FromMinutes(5);
		private static readonly DocSignState[] StampStates = { DocSignState.Stamp, DocSignState.FirmStamp, DocSignState.SIGN_STAMP, DocSignState.STS_Stamp };

		private readonly object _Sync = new object();
		private readonly ManualResetEvent _WakeEvent = new ManualResetEvent(false);
		private readonly StateEventSubscriber _Subscriber;
		private readonly JournalEventsDS.LogsDataTable _LogNames;
		private IUCAutoRefreshView _RefreshView;
		private Thread _Thread;
		private volatile bool _Stop;
		private volatile bool _IsWorking;
		private volatile bool _InProcessing;
		private bool _Prepared;
		private int _Interval;

		public AutoProcRunner(Ctx context, IUCAutoRefreshView refreshView, StateEventSubscriber subscriber, JournalEventsDS.LogsDataTable logNameTable, SubSystems subSystems)
		{
			Ctx = context;
			_RefreshView = refreshView;
			_Subscriber = subscriber;
			_LogNames = logNameTable;
			AutoItemProcList = new AutoProcItemList(context, subSystems);

			CommonSettings common = AutoItemProcList.CommonSettings;
			_Interval = common != null ? common.AutoProcInterval : DefaultInterval;
			AllowReceiveMail = common == null || common.ReceiveEmail;
			ReceiveEmailCertAll = common != null && common.ReceiveEmailCertAll;

			foreach (IAutoProcItem item in AutoItemProcList)
			{
				IAutoProcItem procItem = item;
				procItem.LoggerEvent += (sender, args) => OnItemLog(procItem, args);
				procItem.StatusEvent += (sender, args) => OnItemStatus(args);
				procItem.ProgressEvent += (sender, args) => OnItemProgress(procItem, args);
			}
		}

		#region IAutoProcRunner

		public AutoProcItemList AutoItemProcList { get; }
		public Ctx Ctx { get; }
		/// <summary>
		/// Log lines also become the status text (start-of-processing lines always do).
		/// </summary>
		public bool DuplicateLogMessagesInStatus { get; set; }
		/// <summary>
		/// Forced on for the items whose settings know it (IPartnerSettingsProvider) at PreStart.
		/// </summary>
		public bool SendEDKCheckedOnly { get; set; }
		public bool ReplaceWithEDKData { get; set; }
		/// <summary>
		/// 1 is Monday ... 7 (or 0) is Sunday; null or empty means every day.
		/// </summary>
		public List<int> RcvMailDays { get; set; }
		public DateTime? TimeRcvMailStart { get; set; }
		public DateTime? TimeRcvMailEnd { get; set; }

		#endregion

		#region IRcvMailProcessorPresenter

		/// <summary>
		/// Pause between runs in milliseconds; a value below 1 falls back to the common settings' interval.
		/// </summary>
		public int Interval
		{
			get { return _Interval; }
			set { _Interval = value > 0 ? value : (AutoItemProcList.CommonSettings?.AutoProcInterval ?? DefaultInterval); }
		}

		public bool NotReceiveByMail { get; set; }
		public bool AllowReceiveMail { get; set; }
		public bool ReceiveEmailCertAll { get; set; }
		public bool QueryEncipherCert { get; set; }
		public bool QuerySignCert { get; set; }

		public bool IsWorking
		{
			get { return _IsWorking; }
		}

		/// <summary>
		/// True while a run (mail receive or an item) is going on, false while the runner waits.
		/// </summary>
		public bool CurrentlyInProcessing
		{
			get { return _InProcessing; }
		}

		public bool StartReceive(int? rcvInterval)
		{
			return StartReceive(rcvInterval, true);
		}

		/// <summary>
		/// Starts the worker thread; PreStart runs first unless a PreStart(true) already prepared this start.
		/// </summary>
		public bool StartReceive(int? rcvInterval, bool savePwd, SubSystems subSystem = SubSystems.ZVIT)
		{
			lock (_Sync)
			{
				if (_IsWorking)
					return true;
				if (rcvInterval.HasValue)
					Interval = rcvInterval.Value;
				if (!_Prepared && !PreStart(savePwd, subSystem))
					return false;

				_Prepared = false;
				_Stop = false;
				_WakeEvent.Reset();
				_IsWorking = true;
				_Thread = new Thread(WorkLoop) { IsBackground = true, Name = "AutoProc " + Ctx.FirmEDRPOU };
				_Thread.Start();
				Logger.LogInfo("AutoProcRunner.StartReceive", string.Format("Started for {0} {1}, interval {2} ms", Ctx.FirmEDRPOU, Ctx.FirmName, Interval));
				return true;
			}
		}

		/// <summary>
		/// Asks the worker to stop and waits for it (the current item is asked to stop at once).
		/// </summary>
		public void StopReceive()
		{
			SetStop(true);
			Thread thread = _Thread;
			if (thread != null && thread != Thread.CurrentThread && !thread.Join(StopWait))
				Logger.LogError("AutoProcRunner.StopReceive", "The worker of " + Ctx.FirmEDRPOU + " did not stop in time");
		}

		/// <summary>
		/// Stops this organisation's processing alone (the others keep running).
		/// </summary>
		public void StopCurrentReceive()
		{
			StopReceive();
		}

		public void SetStop(bool value)
		{
			_Stop = value;
			if (value)
				_WakeEvent.Set();
		}

		public void DisposeUC()
		{
			StopReceive();
			_RefreshView = null;
		}

		/// <summary>
		/// Prepares a start: applies the common EDK flags, lets every planned item prepare, gathers the
		/// signing keys the items need through the context's key query (stamp-only items need only the keys
		/// from the stamp on) and the keys for mail receipt. False when an item is not ready or a key query
		/// gave no key (then StoppedAtKeyQuery is set). Only a successful PreStart(true) counts as the
		/// preparation of the next StartReceive.
		/// </summary>
		public bool PreStart(bool savePwd, SubSystems subSystem = SubSystems.ZVIT)
		{
			StoppedAtKeyQuery = false;
			_Prepared = false;

			var needs = new Dictionary<LogEnum, List<ZFormPartSubSys>>();
			var lastSigns = new Dictionary<ZFormPartSubSys, int>();
			var fullSigns = new List<ZFormPartSubSys>();
			foreach (IAutoProcItem item in AutoItemProcList.RunAutoProcList)
			{
				if (item.Settings is IPartnerSettingsProvider partnerSett)
				{
					if (SendEDKCheckedOnly)
						partnerSett.SendEDKCheckedOnly = true;
					if (ReplaceWithEDKData)
						partnerSett.ReplacePartnerWithEDKData = true;
				}

				if (!item.PreStart())
					return false;
				PreStartResult res = item.PreStartAndGatherSignNeeds();
				if (res == null)
					continue;
				if (res.HasError)
					return false;
				if (res.SignSubSys == null || res.SignSubSys.Count == 0)
					continue;

				needs[item.LogEnumName] = res.SignSubSys;
				foreach (ZFormPartSubSys sub in res.SignSubSys)
				{
					if (!res.CanUseStampOnly)
						fullSigns.Add(sub);
					else if (!lastSigns.ContainsKey(sub))
					{
						SignInfo[] signs = DMFEnvironment.GetObject<IRTFSignSettings>().GetDocSignSettingsForAutoProc(Ctx.FirmCode, sub, RTFDocRoute.None);
						int stamp = signs == null ? -1 : Array.FindIndex(signs, s => Array.IndexOf(StampStates, s.SignState) >= 0);
						if (stamp > 0)
							lastSigns[sub] = stamp - 1;
					}
				}
			}
			foreach (ZFormPartSubSys sub in fullSigns)
				lastSigns.Remove(sub);

			if (needs.Count > 0 && !Ctx.QueryAllRequiredCert(needs, lastSigns))
			{
				StoppedAtKeyQuery = true;
				return false;
			}

			if (AllowReceiveMail && !NotReceiveByMail)
			{
				var mailer = new Mailer(Ctx);
				if ((QueryEncipherCert && mailer.GetMailRcvCertInfo(true, true) == null) ||
					(QuerySignCert && mailer.GetMailRcvCertInfo(false, true) == null))
				{
					StoppedAtKeyQuery = true;
					return false;
				}
			}

			_Prepared = savePwd;
			return true;
		}

		#endregion

		/// <summary>
		/// The last PreStart ended because a key query gave no key.
		/// </summary>
		public bool StoppedAtKeyQuery { get; private set; }

		/// <summary>
		/// When the next run starts; null while a run goes on or the runner does not work.
		/// </summary>
		public DateTime? NextStart { get; private set; }

		/// <summary>
		/// The item running now; null between items and during mail receipt.
		/// </summary>
		public LogEnum? CurrentProcessor { get; private set; }

		private void WorkLoop()
		{
			Thread.CurrentThread.CurrentCulture = DMFEnvironment.AppCulture;
			Thread.CurrentThread.CurrentUICulture = DMFEnvironment.AppCulture;
			try
			{
				while (!_Stop)
				{
					NextStart = null;
					_InProcessing = true;
					try
					{
						RunCycle();
					}
					finally
					{
						_InProcessing = false;
					}
					if (_Stop)
						break;
					NextStart = DateTime.Now.AddMilliseconds(Interval);
					_WakeEvent.WaitOne(Interval);
				}
			}
			catch (Exception exc)
			{
				SaveJournal(LogEnum.Autoproc_Error, Ctx.FirmCode, Ctx.IdUser, null, exc.Message);
				Logger.LogException("AutoProcRunner.WorkLoop", exc);
			}
			finally
			{
				NextStart = null;
				CurrentProcessor = null;
				_Subscriber?.SetProcessor(null);
				_IsWorking = false;
				Logger.LogInfo("AutoProcRunner.WorkLoop", "Stopped for " + Ctx.FirmEDRPOU);
			}
		}

		private void RunCycle()
		{
			DateTime now = DateTime.Now;
			if (AllowReceiveMail && !NotReceiveByMail && AutoItemProcList.RunRcvMail && IsActive(RcvMailDays, TimeRcvMailStart, TimeRcvMailEnd, now))
				ReceiveMail();

			foreach (IAutoProcItem item in AutoItemProcList.RunAutoProcList)
			{
				if (_Stop)
					return;
				// The folder import waits while a client uploads into the import folder (ExtendImportBlocking).
				// It is the current processor before the check, so that from then on ExtendImportBlocking refuses.
				CurrentProcessor = item.LogEnumName;
				if (!(item.LogEnumName == LogEnum.IMPORT_FROM_DIR && Client.Blockings.IsBlocked(Ctx.FirmCode, Client.Blockings.BlockingKind.Import))
					&& IsActive(item.Settings.ActivationDays, item.Settings.ActivationStart, item.Settings.ActivationEnd, DateTime.Now))
					RunItem(item);
				CurrentProcessor = null;
			}
		}

		private void RunItem(IAutoProcItem item)
		{
			CurrentProcessor = item.LogEnumName;
			_Subscriber?.SetProcessor(item.LogEnumName);
			item.ModifiedDocs?.Clear();
			try
			{
				item.Run(sender => _Stop, ReceiveMailImmediately);
			}
			catch (Exception exc)
			{
				SaveJournal(LogEnum.Autoproc_Error, Ctx.FirmCode, Ctx.IdUser, null, GetLogName(item.LogEnumName) + ": " + exc.Message);
				_Subscriber?.AddMessage(exc.Message);
				Logger.LogException("AutoProcRunner.RunItem", exc);
			}
			finally
			{
				CurrentProcessor = null;
				_Subscriber?.SetProcessor(null);
			}

			if (_RefreshView != null && (item.NeedRefreshMonitor || item.ModifiedDocs?.Count > 0))
			{
				try
				{
					_RefreshView.AutoRefreshView();
				}
				catch (Exception exc)
				{
					Logger.LogException("AutoProcRunner.RunItem", exc);
				}
			}
		}

		/// <summary>
		/// An item asks for mail now: it gets the documents the receipt created or changed.
		/// </summary>
		private void ReceiveMailImmediately(IAutoProcItem sender, List<IMailRcvModifiedItem> modifiedDocs)
		{
			MailRcvPrt prt = ReceiveMail();
			if (prt != null && modifiedDocs != null)
				modifiedDocs.AddRange(prt.ModifiedDocs);
		}

		private MailRcvPrt ReceiveMail()
		{
			var keys = new List<CertSk>();
			foreach (CertSk key in Ctx.KeysCache)
				keys.Add(key);

			if (_Subscriber != null)
				_Subscriber.InProgressRcvMail = true;
			try
			{
				MailRcvPrt prt = new Mailer(Ctx).ReceiveCorrespondence(keys, true, needUseSignCert: QuerySignCert,
					stopImmediatelyExt: () => _Stop, omitQueryCryptKey: !QueryEncipherCert);
				string text = string.Format("Отримання пошти завершено, записів протоколу: {0}", prt.Items.Count);
				SaveJournal(LogEnum.AutomaticProcessing, Ctx.FirmCode, Ctx.IdUser, null, text);
				_Subscriber?.AddMessage(text);
				return prt;
			}
			catch (Exception exc)
			{
				SaveJournal(LogEnum.Autoproc_Error, Ctx.FirmCode, Ctx.IdUser, null, "Отримання пошти: " + exc.Message);
				_Subscriber?.AddMessage(exc.Message);
				Logger.LogException("AutoProcRunner.ReceiveMail", exc);
				return null;
			}
			finally
			{
				if (_Subscriber != null)
					_Subscriber.InProgressRcvMail = false;
			}
		}

		/// <summary>
		/// A line that starts with AutoProcConst.START_PROC_MACROS opens a stage of the item: the mark is
		/// dropped and the line also becomes the status. Lines with an error text go to the journal as errors.
		/// </summary>
		private void OnItemLog(IAutoProcItem item, AutoProcessLoggerEventArgs args)
		{
			if (args == null)
				return;
			string text = args.Text ?? string.Empty;
			bool stageStart = text.Length > 0 && text[0] == AutoProcConst.START_PROC_MACROS;
			if (stageStart)
				text = text.Substring(1);
			bool isError = !string.IsNullOrEmpty(args.ErrText);
			if (isError && args.ErrText != text)
				text = (text + " " + args.ErrText).Trim();

			SaveJournal(isError ? LogEnum.Autoproc_Error : item.LogEnumName, args.IdOrg ?? Ctx.FirmCode, args.IdUser, args.CardCode, text, GetLogName(item.LogEnumName));
			_Subscriber?.AddMessage(text);
			if (stageStart || DuplicateLogMessagesInStatus)
				_Subscriber?.UpdateStatus(text);
		}

		private void OnItemStatus(AutoProcessLoggerEventArgs args)
		{
			if (args?.Text != null)
				_Subscriber?.UpdateStatus(args.Text.TrimStart(AutoProcConst.START_PROC_MACROS));
		}

		private void OnItemProgress(IAutoProcItem item, ProgressEventArgs args)
		{
			if (args != null)
				_Subscriber?.Update(GetLogName(item.LogEnumName), args.Cur, args.Max);
		}

		/// <summary>
		/// A journal that fails must not stop the processing: the failure goes to the program log.
		/// </summary>
		private void SaveJournal(LogEnum kind, long idOrg, long idUser, long? cardCode, string message, string objectName = null)
		{
			try
			{
				ObjHelper.GetJournalEvents.SaveUserEvent(idOrg, idUser, kind, objectName, message, null, cardCode, Ctx.FirmEDRPOU, Ctx.FirmDept, Environment.MachineName);
			}
			catch (Exception exc)
			{
				Logger.LogException("AutoProcRunner.SaveJournal", exc, message);
			}
		}

		private string GetLogName(LogEnum logEnum)
		{
			DataRow[] rows = _LogNames?.Select(string.Format("CODE = '{0}'", logEnum));
			return rows != null && rows.Length > 0 ? rows[0]["NAME"].ToString() : logEnum.ToString();
		}

		/// <summary>
		/// Days: 1 is Monday ... 7 (or 0) is Sunday, none given means every day. Only the time of day of
		/// start and end counts, either may be missing, and a start later than the end spans midnight.
		/// </summary>
		private static bool IsActive(List<int> days, DateTime? start, DateTime? end, DateTime now)
		{
			if (days != null && days.Count > 0 && !days.Exists(d => d % 7 == (int)now.DayOfWeek))
				return false;

			TimeSpan time = now.TimeOfDay;
			if (start.HasValue && end.HasValue && start.Value.TimeOfDay > end.Value.TimeOfDay)
				return time >= start.Value.TimeOfDay || time <= end.Value.TimeOfDay;
			return (!start.HasValue || time >= start.Value.TimeOfDay) && (!end.HasValue || time <= end.Value.TimeOfDay);
		}
	}
}
