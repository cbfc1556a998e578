/*
 * Receives and sends correspondence on worker threads. Incoming message lists are gathered from an
 * input folder or from the mail interface's Popi3, Postamt and WebGate channels. They are split
 * between two worker threads running ReceiveCorProc, which fetches each message, runs
 * ProcessMessage and deletes the source on a non-negative result. RcvThProc does the download
 * side: under per-channel receive locks it runs special-operation handler threads, then the
 * Postamt receive, then a Popi3 receive thread with progress polling, then the WebGate download.
 * These threads share one RcvThParams for Error, ErrMessage, ProgressMax/ProgressCur and received
 * file names. SendThProc tries a direct WebGate send first and can fall back to e-mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitData;
using ZvitShared.MailFiltering;
using ZvitInterface.Mail;
using ZvitShared.Client;
using ZvitShared.Services;
using ZvitShared.Resource;
using ZvitInterface.DocFlowPostamtSupport;

namespace ZvitShared.Mechanics
{
	public partial class Mailer
	{
		/// <param name="subSys">Определяет, получать ли отдельные виды сообщений ZvtDM или ZvtFR. Если установлено значение ZvitFR, то из списка получаемых исключается текущая ситстема ZvitDM и наоборот.</param>
		private void ProcessReceivedByAutoProc(bool canProcessPartner, bool canProcessGov, MailXchgMode mailXchgMode, MailAddrBookDS.MAILSERVERSRow mailSettings, MessageCategory rcvCategory, IZMail mailIntf, MessageTargetSubsystem subSys, CheckStopReceiveDelegate stopImmediatelyHandler, RcvThParams thPrms, CertSk encipherCertSk, IMailReceivePrt rcvPrt, bool isBackground, MessageTargetSubsystem subSystems)
		{
			// msgFiles stays null when no source returns anything, and the null-or-empty check
			// further down then ends the method early.
			List<ZMailFile> msgFiles = null;
			// In DisketteDir mode the list comes only from the input folder and is recorded in
			// thPrms under DisketteDir; mail channels are not queried and thPrms.Error is not
			// journaled on this path.
			if (mailXchgMode == ZvitInterface.MailXchgMode.DisketteDir)
			{
				msgFiles = GetFolderMessages(mailSettings.FOLDERIN);
				thPrms.ReceivedMsgFiles[ExchangeMsgWay.DisketteDir] = msgFiles;
			}
			else
			{
				// Popi3 messages are the first source, filtered by subSys and rcvCategory; every
				// later source appends to this list or creates it.
				if (canProcessGov)
					msgFiles = mailIntf.GetMailMessages(RcvMethod.Popi3, _Ctx.FirmEDRPOU, _Ctx.FirmDept, subSys, rcvCategory);
				if (canProcessPartner)
				{
					List<ZMailFile> postamtMsgs = mailIntf.GetMailMessages(RcvMethod.Postamt, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
					if (postamtMsgs != null && postamtMsgs.Count > 0)
					{
						if (msgFiles == null)
							msgFiles = new List<ZMailFile>();
						msgFiles.AddRange(postamtMsgs);
					}
					// Messages the client has not decrypted are added except when only the
					// security category is being received.
					if (rcvCategory != MessageCategory.SecurityOnly)
					{
						List<ZMailFile> notDecryptedByClient = mailIntf.GetNotDecrypted(RcvMethod.Postamt, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
						if (notDecryptedByClient != null)
						{
							if (msgFiles == null)
								msgFiles = new List<ZMailFile>();
							msgFiles.AddRange(notDecryptedByClient);
						}
					}
					List<ZMailFile> webGateOutgoingFiles = mailIntf.GetMailMessages(RcvMethod.WebGateProposal, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
					if (webGateOutgoingFiles != null && webGateOutgoingFiles.Count > 0)
					{
						// When nothing was collected before, the returned WebGateProposal list
						// itself becomes msgFiles rather than a copy.
						if (msgFiles == null)
							msgFiles = webGateOutgoingFiles;
						else
							msgFiles.AddRange(webGateOutgoingFiles);
					}
				}
				// An error flagged by the earlier download threads is written to the journal, and
				// processing still continues with the messages that were listed.
				if (thPrms.Error)
					ZvitInterface.ObjHelper.GetJournalEvents.CurrentEvent(LogEnum.ERROR, string.Format(MailResource.ErrRcvMail, thPrms.ErrMessage), _Ctx.IdUser, Environment.MachineName, _Ctx.FirmCode);
			}

			if (msgFiles == null || msgFiles.Count == 0)
				return;

			Log("Начата обработка пакета. " + "В пакете " + msgFiles.Count.ToString() + " сообщений");
			
			IncomingMailFilters filters = new IncomingMailFilters(_Ctx);
			List<CertSk> rejectedSsCertSks = new List<CertSk>();
			
			_Ctx.UpdateStatusProgress(MailResource.MessagesProcessing, msgFiles.Count, 0);
			// One dictionary of named events is shared by both workers and handed to
			// ProcessMessage for coordination between them.
			Dictionary<string, System.Threading.ManualResetEvent> syncEvents = new Dictionary<string, System.Threading.ManualResetEvent>();
			try
			{
				int cnt = 0;
				// Worker 0 takes every non-Postamt file and worker 1 takes Postamt files with a
				// non-empty Folder. A Postamt file with no Folder is logged as routed but goes to
				// neither worker. Example: 3 Popi3 files plus 2 Postamt files, one without a
				// Folder, gives worker 0 three files and worker 1 one file.
				int threadsCount = 2;
				Dictionary<string, int> zbltodates = new Dictionary<string, int>();
				Dictionary<string, int> zhchjsondates = new Dictionary<string, int>();

				System.Threading.Thread[] tharr = new System.Threading.Thread[threadsCount];
				RcvProcProcMsgParams[] tparr = new RcvProcProcMsgParams[threadsCount];

				for (int i1 = 0; i1 < threadsCount; i1++)
				{
					tparr[i1] = new RcvProcProcMsgParams();
					tparr[i1].msgFiles = new List<ZMailFile>();
					tparr[i1].ThreadNum = i1;
				}
				for (int i = 0; i < msgFiles.Count; i++)
				{
					if (msgFiles[i].Method != ZvitInterface.RcvMethod.Postamt)
					{
						tparr[0].msgFiles.Add(msgFiles[i]);
					}
					else
					{
						if (!string.IsNullOrEmpty(msgFiles[i].Folder))
							tparr[1].msgFiles.Add(msgFiles[i]);
					}
					Log("Сообщение " + msgFiles[i].Name + " направлено на обработку ");
				}
				// threadsWorked counts only workers that received files; tharr entries for the
				// others stay null.
				int threadsWorked = 0;
				for (int i2 = 0; i2 < threadsCount; i2++)
				{
					if (tparr[i2].msgFiles.Count > 0)
					{
						threadsWorked++;
						tparr[i2].OrgCertSk = encipherCertSk;
						tparr[i2].rcvPrt = rcvPrt;
						tparr[i2].rcvThParams = thPrms;
						tparr[i2].mailXchgMode = mailXchgMode;
						tparr[i2].isBackground = isBackground;
						tparr[i2].thPrms = thPrms;
						tparr[i2].mailSettings = mailSettings;
						tparr[i2].ProcSyncEvent = new System.Threading.ManualResetEvent(true);
						// Each worker calls this once per message, before its stop check and
						// fetch, so skipped and failed messages count too. cnt is raised with
						// Interlocked, and the UI is updated only when cnt is a multiple of
						// threadsCount, which is every second message with two workers.
						tparr[i2].updDelegate = () =>
						{
							System.Threading.Interlocked.Increment(ref cnt);
							if (cnt % threadsCount == 0)
							{
								_Ctx.UpdateStatusProgress(null, msgFiles.Count, cnt);
							}
						};
						tparr[i2].SyncEvents = syncEvents;
						tparr[i2].StopImmediately = stopImmediatelyHandler;
						tparr[i2].SubSystems = subSystems;

						// The thread body unpacks the parameter object passed to Start and runs
						// ReceiveCorProc with that worker's file list.
						tharr[i2] = new System.Threading.Thread((object p) =>
						{
							RcvProcProcMsgParams prm = p as RcvProcProcMsgParams;
							ReceiveCorProc(prm.OrgCertSk, prm.rcvPrt, prm.rcvThParams, prm.mailXchgMode, prm.isBackground, prm.thPrms, prm.msgFiles, prm.mailSettings, prm.updDelegate, prm.SyncEvents, prm.ProcSyncEvent, prm.StopImmediately, prm.ThreadNum, prm.SubSystems);
						});
						tharr[i2].Start(tparr[i2]);
					}
				}
				// Each pass counts threads whose Join(10) returns true, meaning they have
				// finished; null entries are never counted. The loop ends when every started
				// thread has finished, and it exits at once when none were started (0 equals 0).
				// DoEvents keeps a running message loop responsive while waiting.
				int threadsAlive = 0;
				while (threadsAlive != threadsWorked)
				{
					threadsAlive = 0;
					for (int j = 0; j < threadsCount; j++)
					{
						if (tharr[j] != null && tharr[j].Join(10))
						{
							threadsAlive++;
						}
					}
					if (System.Windows.Forms.Application.MessageLoop)
					{
						System.Windows.Forms.Application.DoEvents();
					}
				}
			}
			catch
			{ }
			finally
			{
				// The flush runs in finally, so it also happens when an exception was swallowed by
				// the empty catch above.
				ZvitInterface.Utl.RcvSOPrmsMgr.Flush();
			}
			Log("Завершена обработка пакета. " + "В пакете " + msgFiles.Count.ToString() + " сообщений");
		}

		/// <summary>
		/// Debug-level logging under className plus "ReceiveCorrespondence", shared by the receive
		/// methods in this file.
		/// </summary>
		private static void Log(string message)
        {
			DMF.Config.Logger.LogDebug(className + "ReceiveCorrespondence", message);
		}

		/// <summary>
		/// Overload for callers that do not need the receive protocol.
		/// </summary>
		public bool COM_ReceiveCorrespondence()
		{
			MailRcvPrt outJobPrt;
			return COM_ReceiveCorrespondence(out outJobPrt);
		}
		public bool COM_ReceiveCorrespondence(out MailRcvPrt mailRcvPrt)
		{
			mailRcvPrt = null;

			// The StartRcvMail flag, the crypto transaction and the wait window all bracket the
			// receive, and they are undone in finally whether it succeeds or throws.
			_Ctx.StartRcvMail = true;
			object waitObject = null;
			_Ctx.BeginCryptoTrans();
			try
			{
				waitObject = _Ctx.ShowWait("Зачекайте, триває отримання квитанцій...");
				List<CertSk> orgSignCertSks = new List<CertSk>();
				// The key is chosen from the firm's DM sign queue: the last entry's SignState
				// selects a cached key, and an empty queue falls back to PrepArch. If the cache
				// returns null, the list stays empty and the receive still runs.
				ZvitInterface.SignInfo[] signInfoList = ZvitInterface.DocSignHelper.CreateSignQueueList(this._Ctx.FirmCode, ZvitInterface.ZFormPartSubSys.Dm);
				ZvitInterface.DocSignState lastSignState = signInfoList.Length == 0 ? ZvitInterface.DocSignState.PrepArch : signInfoList[signInfoList.Length - 1].SignState;
				ZvitInterface.CertSk osk = _Ctx.KeysCache.Get(lastSignState);
				if (osk is not null)
				{
					orgSignCertSks.Add(osk);
				}
				mailRcvPrt = ReceiveCorrespondence(orgSignCertSks, true, false, null, MessageCategory.All, MessageTargetSubsystem.Dm, false);
				// The result is true only when a protocol was returned and it has items; a null
				// protocol makes the lifted comparison false. Any exception also returns false.
				return mailRcvPrt?.Items.Count > 0;
			}
			catch
			{
				return false;
			}
			finally
			{
				_Ctx.EndCryptoTrans();
				_Ctx.StartRcvMail = false;
				if (waitObject != null)
					_Ctx.HideWait(waitObject);
			}
		}

		/// <summary>
		/// Worker body: it gets its own IZMail instance, filters and rejected-certificate list, and
		/// handles its files in order until a stop request arrives.
		/// </summary>
		private void ReceiveCorProc(CertSk orgCertSk, IMailReceivePrt rcvPrt, RcvThParams rcvThParams, MailXchgMode mailXchgMode, bool isBackground, RcvThParams thPrms, List<ZMailFile> msgFiles, MailAddrBookDS.MAILSERVERSRow mailSettings, UpdateRcvProcCounterDelegate updDelegate, Dictionary<string, System.Threading.ManualResetEvent> syncEvents, System.Threading.ManualResetEvent threadSyncEvent, CheckStopReceiveDelegate stopImmediately, int threadNum, MessageTargetSubsystem subSystems)
		{
			if (msgFiles == null || msgFiles.Count == 0)
				return;
			IZMail mailIntf = DMF.Config.DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail;
			IncomingMailFilters filters = new IncomingMailFilters(_Ctx);
			List<CertSk> rejectedSsCertSks = new List<CertSk>();
			string fromEMail = null;

			for (int i = 0; i < msgFiles.Count; ++i)
			{
				try
				{
					ZMailFile msgFile = msgFiles[i];

					updDelegate();
					// The stop handler is checked per message, so a break leaves the remaining
					// files untouched at their source.
					if (stopImmediately != null && stopImmediately())
						break;
					byte[] sg;
					
					if (mailXchgMode == ZvitInterface.MailXchgMode.DisketteDir)
						sg = GetFolderMessage(msgFile.Name, mailSettings.FOLDERIN, out fromEMail);
					else
						sg = mailIntf.GetMailMessage(msgFile, _Ctx.FirmEDRPOU, _Ctx.FirmDept, ref fromEMail);
					
					// A message that returns no content is deleted from its source and not
					// processed.
					if (sg == null)
					{
						if (mailXchgMode == ZvitInterface.MailXchgMode.DisketteDir)
							DeleteFolderMessage(msgFile.Name, mailSettings.FOLDERIN);
						else
							mailIntf.DeleteMailMessage(msgFile, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
						continue;
					}
					Log("Начата обработка сообщения " + msgFile.Name + " потоком " + threadNum);
					// BeginProcess and EndProcess bracket every message, and EndProcess is
					// guaranteed by finally.
					filters.BeginProcess(rcvPrt);
					try
					{
						MemoryStream stream = new MemoryStream(sg);
						// The source copy is deleted only when ProcessMessage returns zero or
						// more; a negative result leaves the message in the folder or mailbox for
						// a later receive. The output and input folders are passed only in
						// DisketteDir mode.
						if (ProcessMessage(orgCertSk, filters, msgFile, fromEMail, stream, rcvPrt, thPrms, true, mailXchgMode, (mailXchgMode == ZvitInterface.MailXchgMode.DisketteDir) ? mailSettings.FOLDEROUT : null, (mailXchgMode == ZvitInterface.MailXchgMode.DisketteDir) ? mailSettings.FOLDERIN : null, true, isBackground, rejectedSsCertSks, false, thPrms.RejectedCertificates, subSystems, syncEvents, threadSyncEvent, out _) >= 0)
						{
							if (mailXchgMode == ZvitInterface.MailXchgMode.DisketteDir)
								DeleteFolderMessage(msgFile.Name, mailSettings.FOLDERIN);
							else
								mailIntf.DeleteMailMessage(msgFile, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
						}
					}
					finally
					{
						filters.EndProcess(rcvPrt);
					}
				}
				catch (Exception ex)
				{
					// A failure ends only the current message. It is logged and written to the
					// shared thPrms, where the latest message overwrites earlier ones, and the
					// loop moves on.
					DMF.Config.Logger.LogException(className + "ReceiveCorProc", ex);
					thPrms.Error = true;
					thPrms.ErrMessage = ex.Message;
				}
			}
		}

	/// <summary>
	/// Download thread: crypto per-thread init and term bracket all work. The Postamt step and the
	/// Popi3 step run one after another on this thread when their bits are set in Method.
	/// </summary>
	private void RcvThProc(Object data)
		{
			RcvThData thData = data as RcvThData;

			ZvitInterface.UniCrypt.UniCryptWrapper.Crypt_ThrdInit();
			Guid? lockGuid = null;
			Guid? lockWebGateGuid = null;
			try
			{
				List<Thread> rcvSOThreads = new List<Thread>();
				if (((thData.Method & RcvMethod.Postamt) != 0))
				{
					RcvThData tdSpecOp = new RcvThData(thData.ThParams, RcvMethod.Postamt, thData.LockRcv);
					// When LockRcv is set, the lock is requested here, registered as a client
					// lifetime resource, and released in finally; otherwise the code proceeds
					// without taking a lock. If the lock is not granted (null id),
					// AllowProcessPartner is cleared so later processing skips the partner
					// channel.
					bool lockWebGateThreads = !thData.LockRcv;
					if (!lockWebGateThreads)
					{
						lockWebGateGuid = thData.ThParams.MailIntf.LockRcvThreadsAndRetId(RcvMethod.Postamt, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.BlockUserID);
						lockWebGateThreads = lockWebGateGuid != null;
						if (lockWebGateThreads)
						{
							ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(lockWebGateGuid.Value);
						}
					}
					if (lockWebGateThreads)
					{
						try
						{
							// Each special operation marked YesUseDirect with a handler gets its
							// own thread. All of these are joined before LoadPostamtMessages, so
							// the Postamt download starts only after they finish.
							foreach (SpecOpInfo so in thData.ThParams.SpecOps)
							{
								if (so.Use == ZvitShared.Helpers.SpecOpUse.YesUseDirect && so.Handler != null)
								{
									Thread thSpecOp = new Thread(RcvSOThProc);
									thSpecOp.Start(new object[] { tdSpecOp, so.Handler });
									rcvSOThreads.Add(thSpecOp);
								}
							}
							foreach (Thread thSpecOp in rcvSOThreads)
								if (thSpecOp.IsAlive) thSpecOp.Join();

							LoadPostamtMessages(thData);
						}
						finally
						{
							if (thData.LockRcv)
							{
								thData.ThParams.MailIntf.UnlockRcvThreads(RcvMethod.Postamt, _Ctx.FirmCode, _Ctx.BlockUserID);
							}
							if (lockWebGateGuid != null)
							{
								ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(lockWebGateGuid.Value);
							}
						}
					}
					else
						thData.ThParams.AllowProcessPartner = false;
					// The Postamt step adds one unit of progress under the ThParams lock whether
					// or not the lock was obtained.
					lock (thData.ThParams)
					{
						thData.ThParams.ProgressCur++;
					}
				}

				if ((thData.Method & RcvMethod.Popi3) != 0)
				{
					Thread th = new Thread(RcvMailThProc);
					RcvThData td = new RcvThData(thData.ThParams, RcvMethod.Popi3, thData.LockRcv);
					bool lockThreads = !thData.LockRcv;
					if (!lockThreads)
					{
						lockGuid = thData.ThParams.MailIntf.LockRcvThreadsAndRetId(RcvMethod.Popi3, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.BlockUserID);
						lockThreads = lockGuid != null;
						if (lockThreads)
						{
							ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(lockGuid.Value);
						}
					}
					if (lockThreads)
					{
						// With the SecurityOnly bit set, a receive session is opened and the Popi3
						// thread is started with its id. Without that bit the thread is never
						// started, and only the WebGate download can run.
						bool hasPop3ChannelStat = ((thData.ThParams.RcvCategory & MessageCategory.SecurityOnly) != 0);
						string sessId = hasPop3ChannelStat ? thData.ThParams.MailIntf.InitReceiveSession() : null;
						try
						{
							if (hasPop3ChannelStat)
							{
								bool isFirstLoop = true;
								int prevCur = 0;
								int max = 0, cur = 0;
								th.Start(new object[] { td, sessId });
								// Progress is polled every 50 ms. The first positive max is added
								// to ProgressMax once, and ProgressCur moves by the change since
								// the last poll. Example: cur reports 3 then 7, so ProgressCur
								// rises by 3 and then by 4.
								while (!th.Join(50))
								{
									if (thData.ThParams.MailIntf.GetReceiveProgress(sessId, thData.ThParams.NeedStopImmediately(), ref max, ref cur) && max > 0)
									{
										lock (thData.ThParams)
										{
											if (isFirstLoop)
											{
												thData.ThParams.ProgressMax += max;
												isFirstLoop = false;
											}
											thData.ThParams.ProgressCur += cur - prevCur;
											prevCur = cur;
										}
									}
								}
							}
							// WebGate download runs after the Popi3 thread has finished, and only
							// for the Regular category when no stop has been requested.
							if (((thData.ThParams.RcvCategory & MessageCategory.Regular) != 0)
								&& !thData.ThParams.NeedStopImmediately())
								LoadWebGateMessages(td);
						}
						finally
						{
							if (thData.LockRcv)
							{
								thData.ThParams.MailIntf.UnlockRcvThreads(RcvMethod.Popi3, _Ctx.FirmCode, _Ctx.BlockUserID);
							}
							if (lockGuid != null)
							{
								ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(lockGuid.Value);
							}
							if (hasPop3ChannelStat)
							{
								// The session is closed only when it was opened above.
								thData.ThParams.MailIntf.TermReceiveSession(sessId);
							}
						}
					}
					else
						thData.ThParams.AllowProcessGov = false;
					lock (thData.ThParams)
					{
						thData.ThParams.ProgressCur++;
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception from either step is recorded on the shared parameters instead of
				// ending the process.
				thData.ThParams.Error = true;
				thData.ThParams.ErrMessage = ex.Message;
			}
			finally
			{
				UniCryptWrapper.Crypt_ThrdTerm();
			}
		}


		private void LoadPostamtMessages(RcvThData thData)
		{
			// A non-empty result that differs, case-insensitively, from the configured
			// special-operation program name stops the Postamt receive; a null or empty result, or
			// a matching name, lets it proceed.
			string s = ZvitInterface.ObjHelper.GetOrg.UpdateAllowSwined(_Ctx.FirmEDRPOU, _Ctx.FirmCode, _Ctx.IdUser);
			if (!string.IsNullOrEmpty(s) && s.ToUpper() != ObjHelper.GetGlobalConfig.PrgNameForSpecOp)
				return;

			DocFlowPostamtRcvOperator dfRcvOp = new DocFlowPostamtRcvOperator();
			// Receive runs on its own thread so this one can poll every 500 ms. The operator's
			// counters are copied into ProgressMax/ProgressCur, replacing their values rather than
			// adding to them. An interrupt flags an error, while other exceptions are only logged.
			System.Threading.Thread th = new Thread(() =>
			{
				try
				{
					dfRcvOp.Receive(_Ctx.FirmCode, _Ctx.IdUser, _Ctx.FirmEDRPOU, _Ctx.FirmDept, ((CertInfo)thData.ThParams.OrgEncipherCertSk).Cert, thData.ThParams.OrgEncipherCertSk.Sk, thData.ThParams.OrgEncipherCertSk.Token, thData.ThParams.OrgEncipherCertSk.Pwd, thData.ThParams.NeedStopImmediatelyHandler);
				}
				catch (ThreadInterruptedException ex)
				{
					thData.ThParams.ErrMessage = "Interrupted";
					thData.ThParams.Error = true;
					DMF.Config.Logger.LogException(className + "LoadPostamtMessages", ex);
				}
				catch (Exception ex)
				{
					DMF.Config.Logger.LogException(className + "LoadPostamtMessages", ex);
				}
			});
			th.Start();
			while (!th.Join(500))
			{
				thData.ThParams.ProgressMax = dfRcvOp.MessagesAll;
				thData.ThParams.ProgressCur = dfRcvOp.MessagesReceived;
			}
		}

		private void LoadWebGateMessages(RcvThData p)
		{
			// Without an organisation e-mail there is nothing to request from the gateways.
			if (string.IsNullOrEmpty(p.ThParams.OrgEMail))
				return;
			try
			{
				IGlobalConfig gc = ObjHelper.GetGlobalConfig;
				IWebGate webGate = DMF.Config.DMFEnvironment.GetObject<IWebGate>();

				byte[] _EDRPOULat = Encoding.UTF8.GetBytes(_Ctx.FirmEDRPOU);
				List<string> webGates = p.ThParams.MailIntf.GetWebGates();
				byte[] uid;
				// uid is the organisation e-mail signed with the encipher key; any non-zero
				// MakeSign result abandons every gateway.
				if (UniCryptWrapper.MakeSign(Encoding.UTF8.GetBytes(p.ThParams.OrgEMail), out uid, p.ThParams.OrgEncipherCertSk.Sk, p.ThParams.OrgEncipherCertSk.Token, ((CertInfo)p.ThParams.OrgEncipherCertSk).Cert, p.ThParams.OrgEncipherCertSk.Pwd, false, 0, true, false, gc.InteropMode) != 0)
					return;
				foreach (string wg in webGates)
				{
					if (p.ThParams.NeedStopImmediately())
						break;
					List<string> webGateFiles;
					byte[] xml;
					try
					{
						xml = _EDRPOULat;
						// A gateway whose listing fails is skipped, and its files do not count
						// toward ProgressMax.
						webGateFiles = webGate.GetMessages(_Ctx.IdUser, wg, xml, p.ThParams.OrgEMail);
					}
					catch { continue; }
					p.ThParams.ProgressMax += webGateFiles.Count;
					int cur = 0;
					List<WebGateMessage> gateMsgs = null;
					bool hasMore = true;

					do
					{
						try
						{
							// Messages are downloaded in batches until the gateway reports no more
							// or a stop is requested; gateMsgs is passed by ref and holds the
							// latest batch.
							hasMore = webGate.DownloadMessages(_Ctx.IdUser, p.Method, wg, _Ctx.FirmEDRPOU, _Ctx.FirmDept, uid, ref gateMsgs);
							if (gateMsgs != null)
							{
								// Ids of messages that have a file name are joined by newlines,
								// signed, and sent to DeleteMessages so the gateway can drop them.
								// If signing fails, the loop for this gateway ends.
								StringBuilder sbIds = new StringBuilder();
								foreach (WebGateMessage gateMsg in gateMsgs)
								{
									if (!string.IsNullOrEmpty(gateMsg.FileName))
									{
										sbIds.Append(gateMsg.Id + Environment.NewLine);
										p.ThParams.AddReceivedMsgFileName(ExchangeMsgWay.WebGate, gateMsg.FileName, p.Method);
									}
								}
								if (sbIds.Length > 0)
								{
									byte[] signature;
									if (UniCryptWrapper.MakeSign(Encoding.UTF8.GetBytes(sbIds.ToString()), out signature, p.ThParams.OrgEncipherCertSk.Sk, p.ThParams.OrgEncipherCertSk.Token, ((CertInfo)p.ThParams.OrgEncipherCertSk).Cert, p.ThParams.OrgEncipherCertSk.Pwd, false, 0, true, false, gc.InteropMode) != 0)
										break;
									webGate.DeleteMessages(_Ctx.IdUser, wg, signature);
								}
							}
						}
						catch
						{
							// On an exception the remaining listed count is added so progress
							// still reaches the total. Example: 10 listed, 4 downloaded, so 6 is
							// added.
							p.ThParams.ProgressCur += webGateFiles.Count - cur;
							break;
						}
						if (gateMsgs != null)
						{
							p.ThParams.ProgressCur += gateMsgs.Count;
							cur += gateMsgs.Count;

						}
					} while (hasMore && !p.ThParams.NeedStopImmediately());
				}
			}
			catch (Exception ex)
			{
				p.ThParams.Error = true;
				p.ThParams.ErrMessage = ex.Message;
			}
		}

		/// <summary>
		/// Special-operation thread: it unpacks {RcvThData, handler} and sets UserData to the
		/// RcvThData so the static callbacks below can reach the shared ThParams.
		/// </summary>
		private void RcvSOThProc(Object data)
		{
			object[] prms = data as object[];
			RcvThData rcvData = prms[0] as RcvThData;
			SpecOpLikeHandler handler = prms[1] as SpecOpLikeHandler;
			try
			{
				SpecOpRcvParams prm = new SpecOpRcvParams();
				prm.OrgCertSk = rcvData.ThParams.OrgEncipherCertSk;
				prm.SpecOp = rcvData.ThParams.SpecOpIntf;
				prm.NeedStopImmediately = rcvData.ThParams.NeedStopImmediatelyHandler;
				prm.UserData = rcvData;
				prm.OnProgress = RcvSOProgress;
				prm.OnAddReceivedMsgFileName = RcvSOAddReceivedMsgFileName;
				handler.Receive2(prm, rcvData.Method);
			}
			catch (Exception ex)
			{
				rcvData.ThParams.Error = true;
				rcvData.ThParams.ErrMessage = ex.Message;
			}
		}

		/// <summary>
		/// A value of 0 announces a total that is added to ProgressMax; any other value adds
		/// exactly one to ProgressCur, whatever that value is. The lock is on the RcvThData shared
		/// by all special-operation threads.
		/// </summary>
		private static void RcvSOProgress(ZvitShared.Services.SpecOpRcvParams p, int max, int value)
		{
			RcvThData thData = p.UserData as RcvThData;
			lock (thData)
			{
				if (value == 0)
				{
					thData.ThParams.ProgressMax += max;
				}
				else
				{
					thData.ThParams.ProgressCur++;
				}
			}
		}

		/// <summary>
		/// File names reported by a handler are recorded with the exchange way and method that the
		/// handler supplies.
		/// </summary>
		private static void RcvSOAddReceivedMsgFileName(ZvitShared.Services.SpecOpRcvParams p, ExchangeMsgWay exchangeMode, string fileName, RcvMethod method)
		{
			(p.UserData as RcvThData).ThParams.AddReceivedMsgFileName(exchangeMode, fileName, method);
		}

		private void RcvMailThProc(Object data)
		{
			Object[] prms = data as Object[];
			RcvThData thData = prms[0] as RcvThData;
			string sessId = prms[1] as string;
			try
			{
				try
				{
					// Received files are recorded under the Popi3 way but with each file's own
					// Method. The inner catch rethrows the base exception, so ErrMessage carries
					// the innermost message.
					List<ZMailFile> zFiles = thData.ThParams.MailIntf.ReceiveEMail(_Ctx.FirmCode, sessId, thData.Method, _Ctx.IdUser);
					if (zFiles != null && zFiles.Count > 0)
					{
						foreach (ZMailFile zFile in zFiles)
						{
							thData.ThParams.AddReceivedMsgFileName(ExchangeMsgWay.Popi3, zFile.Name, zFile.Method);
						}
					}
				}
				catch (Exception ex)
				{
					throw ex.GetBaseException();
				}
			}
			catch (Exception ex)
			{
				thData.ThParams.Error = true;
				thData.ThParams.ErrMessage = ex.Message;
			}
		}

        public void SendThProc(Object data)
        {
            SendThParams prm = data as SendThParams;
            bool webGtError = false;

            // WebGate is tried only when the last WebGate error is unset, no interval is
            // configured, or more than CheckWebGtInterval minutes have passed. Example: interval
            // 15 and last error 10 minutes ago skips straight to e-mail.
            if (prm.UseWebGate && prm.rsvWebser != Webser.rsvNone)
            {
                DateTime wgErr;
                lock (_SyncWebGtLastSendErrorObj) wgErr = WebGtLastSendError;
                if (wgErr == DateTime.MinValue || prm.CheckWebGtInterval == null || (prm.CheckWebGtInterval != null && (DateTime.Now - wgErr).TotalMinutes > prm.CheckWebGtInterval))
                {
                    try
                    {
                        if (_Ctx.InZvit)
                            _Ctx.UpdateWaitCaption(prm.WaitObject, string.Format(MailResource.WaitSendWebGate, prm.WebGateUrl));
                        else
                            _Ctx.UpdateWaitCaption(prm.WaitObject, "Відправка повідомлення...");
                        prm.SendWay = ExchangeMsgWay.WebGate;
                        DMF.Config.DMFEnvironment.GetObject<IWebGate>().Send(
                            _Ctx.IdUser,
                            prm.WebGateUrl,
                            prm.FileName,
                            prm.SenderEMail,
                            prm.Data);
                        DMF.Config.Logger.LogInfo(className + "SendThProc", "По прямому з'єднанню: " + prm.WebGateUrl);
                        // A successful WebGate send ends the method with SendWay set to WebGate.
                        return;
                    }
                    catch (Exception webGateEx)
                    {
                        string webMsg = string.Format("Виникла помилка при відправці по прямому з'єднанню {0}", prm.EMail);
                        DMF.Config.Logger.LogException("SendThProc", webGateEx, webMsg);
                        // The failure time is stored under a lock so later sends within the
                        // interval skip WebGate. Without UsePostConnection the send fails here;
                        // otherwise it falls back to e-mail.
                        lock (_SyncWebGtLastSendErrorObj) WebGtLastSendError = DateTime.Now;
                        webGtError = true;
                        if (!ObjHelper.GetGlobalConfig.UsePostConnection)
                        {
                            prm.Error = true;
							prm.ErrMessage = webMsg;
							return;
                        }
                    }
                }
            }
            try
            {
                if (_Ctx.InZvit)
                {
                    // The wait caption uses a separate resource string when e-mail follows a
                    // failed WebGate attempt.
                    if (webGtError)
                        _Ctx.UpdateWaitCaption(prm.WaitObject, string.Format(MailResource.WaitSendByMail1, prm.EMail));
                    else
                        _Ctx.UpdateWaitCaption(prm.WaitObject, string.Format(MailResource.WaitSendByMail2, prm.EMail));
                }
                else
                    _Ctx.UpdateWaitCaption(prm.WaitObject, "Відправка повідомлення...");
                // SendWay is set before sending, so after a failed e-mail send it reads Popi3 with
                // Error set.
                prm.SendWay = ExchangeMsgWay.Popi3;
                DMF.Config.Logger.LogInfo(className + "SendThProc", "По електронній пошті: " + prm.EMail);
                try
                {
                    prm.MailIntf.SendEmail(new ZvitInterface.EmailSendOptions
                    {
                        IdOrg = _Ctx.FirmCode,
                        Recipient = prm.EMail,
                        Subject = prm.Subject,
                        Text = prm.Text,
                        IsHtml = false,
                        Attachments = new List<(string, byte[])> { (prm.FileName, prm.Data) },
                        AttachFiles = null,
                        UserId = _Ctx.IdUser
                    });
                }
                catch (Exception ex)
                {
                    // The base exception is rethrown so the outer handler stores the innermost
                    // message in ErrMessage.
                    throw ex.GetBaseException();
                }
            }
            catch (Exception ex)
            {
                prm.Error = true;
                prm.ErrMessage = ex.Message;
            }
        }
	}
}
