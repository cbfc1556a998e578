/*
 * Runs one mail-receive pass. It takes the organisation's encryption certificate and chooses
 * folder or direct exchange. In direct mode it starts worker threads for government mail, partner
 * mail and three status checks, and each one writes into its own MailRcvPrt. The calling thread
 * polls the workers with short joins and releases each server-side receive lock as that worker
 * ends. It merges every protocol into one and then reprocesses files that could not be decrypted,
 * once the user supplies keys for them. Shared context state (InRcvMail, PdfExportState, the
 * crypto transaction and the receive-thread counter) is set at the start and restored in finally
 * blocks, so it stays paired on early return or error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.ExeCryptor;
using ZvitInterface.UniCrypt;
using ZvitShared.Client;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Resource;
using ZvitShared.Services;

namespace ZvitShared.Mechanics
{
	public partial class Mailer
	{
		/// <summary>
		/// Runs on the calling thread, whose culture is set below. If param is not a
		/// RcvMailThParams, rcvParam is null and the auto-receive certificate reuse and
		/// delayed-refresh handling are skipped.
		/// </summary>
		public void ReceiveThWithParam(object param)
		{
			noShowNstMailMsg = false;
			RcvMailThParams rcvParam = param as RcvMailThParams;
			System.Threading.Thread.CurrentThread.CurrentCulture = DMFEnvironment.AppCulture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = DMFEnvironment.AppCulture;
			Guid? idGovRcvThread = null;
			Guid? idPartnerRcvThread = null;
			CertSk orgEncryptCertSk = null;
			// Cleared before any work so that a stop request left from an earlier run does not end
			// this one. The delegate in thPrms reads this flag each time it is checked.
			_Ctx.NeedStopRcvMail = false;
			try
			{
				// InRcvMail and SwitchStartReceive are undone in the outermost finally, and that
				// includes the early return when no certificate is obtained.
				_Ctx.InRcvMail = true;
				SwitchStartReceive();
				// Индивидуальный отчет по обработке одного потока
				// Результат обработки выводится или в диалог или в журнал
				MailRcvPrt totalReport = new MailRcvPrt();

				// Параметры обработки
				var thPrms = new RcvThParams()
				{
					NeedStopImmediatelyHandler = new CheckStopReceiveDelegate(() => _Ctx.NeedStopRcvMail),
				};

				// Paired with DecRcvThreadsCnt in the inner finally, just as BeginCryptoTrans is
				// paired with EndCryptoTrans there.
				IncRcvThreadsCnt();
				// Reset so that the inner finally can tell whether a PDF export in this run moved
				// the state to Complete or Errors.
				_Ctx.PdfExportState = PdfExportStatus.NoRun;
				_Ctx.BeginCryptoTrans();
				try
				{
					object progress = null;
					Application.DoEvents();

					// получаем сертификат, которым шифруются документы для отправки организации
					if (rcvParam != null && rcvParam.AutoRcv)
					{
						// Automatic runs reuse the certificate obtained on the first automatic
						// run, so it is requested only once. Manual runs request it every time.
						if (_savedCert == null)
							_savedCert = GetMailRcvCertInfo(true, false);
						orgEncryptCertSk = _savedCert;
					}
					else
						orgEncryptCertSk = GetMailRcvCertInfo(true, false);
					if (orgEncryptCertSk == null)
					{
						if (rcvParam != null)
						{
							// A refresh postponed by an earlier run (see the DelayedRefreshing
							// branch near the end) is carried out here before giving up, so the
							// view is not left stale.
							if (rcvParam.DelayRefreshing)
							{
								if (!_Ctx.RefreshViewSpecial(RefreshEventKind.MessagesReceived))
									_Ctx.RefreshView(true);
								_Ctx.ResetMailMsgCtrl(false, true);
								rcvParam.DelayRefreshing = false;
							}
							rcvParam.RcvCancel = true;
							// Stops further automatic receives. Both finally blocks still run on
							// this return, but the incoming folders are not cleared because the
							// certificate is null.
							_Ctx.NeedStopAutoRcvMail = true;
						}
						return;
					}

					// Подключение к сервису обработки сообщений
					var mailIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail; ;
					List<ZMailFile> msgFiles = null;
					MailXchgMode exchangeMode;
					MailAddrBookDS.MAILSERVERSRow serverRow = GetMailSettings();

					MailRcvPrt rcvGvMsgPrt = new MailRcvPrt();   // сообщения госорганов
					MailRcvPrt rcvPartMsgPrt = new MailRcvPrt(); // сообщения контрагентов
					MailRcvPrt rcvNBUStatPrt = new MailRcvPrt(); // статус от НБУ
					MailRcvPrt rcvSEVOVVPrt = new MailRcvPrt();  // ответ от СЭВ ОВВ
					MailRcvPrt rcvCertSignPrt = new MailRcvPrt();

					bool bDirectConn = false;
					if (orgEncryptCertSk != null)
					{
						// инициализируем специальный обработчик SdoHandler
						thPrms.SpecOps.Add(new SpecOpInfo(new SDOHandler(_Ctx)));
						string msg = MailResource.WaitCheckDirectConn;
						_Ctx.ShowStatusProgress(msg);
						// Each handler is initialised and asked whether it can work directly: the
						// SDO handler for DA addresses, any other handler for e-mail. One
						// YesUseDirect answer is enough to set bDirectConn.
						foreach (var specOp in thPrms.SpecOps)
						{
							specOp.Handler.Init();
							specOp.Use =
								specOp.Handler.CanUseSpecOp(
								(specOp.Handler is SDOHandler) ? MailAddrType.DA : MailAddrType.EMail);
							if (specOp.Use == SpecOpUse.YesUseDirect)
								bDirectConn = true;
						}

						// если прямой доступ к ЕСЭО не доступен
						// попросим пользователя установить сообщение
						if(!bDirectConn)
						{
							// проверка настройки для этого пользователя
							OrgDS.ORGRow rwPartner = (ObjHelper.GetOrg.GetOrgInfo(Convert.ToDouble(_Ctx.FirmCode), _Ctx.FirmEDRPOU).Rows[0] as OrgDS.ORGRow);
							// в настройках орг. стоит, что надо выводить сообщения
							if (!rwPartner.IsUSESDOMAILNull() && rwPartner.USESDOMAIL != 0)
							{
								// The notice runs on its own thread, so receiving continues
								// without waiting for the user to close it.
								System.Threading.Thread th = new System.Threading.Thread(NonBlockingShowTh);
								th.Start();
							}
						}
					}

					// Подключение к сервису обработки сообщений
					thPrms.MailIntf = mailIntf;
					thPrms.SpecOpIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(ISpecOp)) as ISpecOp;
					// Progress runs over two steps and is shown from zero just below.
					thPrms.ProgressMax = 2;
					thPrms.ProgressCur = 0;
					thPrms.OrgEncipherCertSk = orgEncryptCertSk;
					// Определение режима обмена
					if (serverRow != null && CheckMailFoldeSettings(serverRow))
						exchangeMode = serverRow.IsUSEFOLDERSNull() || serverRow.USEFOLDERS != 1 ? MailXchgMode.Direkt : MailXchgMode.ByFolder;
					else
						exchangeMode = MailXchgMode.Direkt;

					// Folder mode is chosen only when serverRow exists, passes
					// CheckMailFoldeSettings and has USEFOLDERS equal to 1. For example,
					// USEFOLDERS null or 0, or no settings row at all, gives Direkt.
					_Ctx.UpdateStatusProgress(MailResource.WaitRcv, thPrms.ProgressMax, 0);

					int msgCnt = 0;
					// Folder mode does all of its work in ProcRcvXchgFolder. The worker threads,
					// lock handling and reprocessing below run only in direct mode.
					if (exchangeMode == MailXchgMode.ByFolder)
					{
						// Обработка прием почты по папкам
						ProcRcvXchgFolder(thPrms, serverRow, orgEncryptCertSk, totalReport, progress);
					}
					else
					{
						// Обработка прием почты "Прямое"
						#region Прием почты непосредственно с почтового сервера

						var mailFilters = new IncomingMailFilters(_Ctx);
						// Gathers the protocols of all workers in the order they finish, then the
						// global error text and the reprocessing result.
						MailRcvPrt errPrt = new MailRcvPrt(); // общий протокол обработки
						RcvFileProcData govData = null;
						RcvFileProcData partnerData = null;
						Thread thGovPrcMail = null;
						Thread thPartnerPrcMail = null;
						Thread thNBUStatistic = null;
						Thread thReceiveNBU = null;
						Thread thCertRequestNewApiStatus = null;
						// ExitProc means that side needs no more waiting, because it finished or
						// never started. InProc means its server lock is still held and must be
						// released in finally.
						bool governmentExitProc = false, partnerExitProc = false;
						bool governmentInProc = false, partnerInProc = false;
						string globalErrorMessage = null;

						thPrms.SyncEvents = new Dictionary<string, ManualResetEvent>();
						try
						{
							// Returns null when the government receive lock is already in use.
							// That side is then treated as finished and no thread is created for
							// it.
							idGovRcvThread = mailIntf.LockRcvThreadsAndRetId(
								RcvMethod.FromGovernment,
								_Ctx.FirmCode,
								_Ctx.IdUser,
								_Ctx.BlockUserID);
							if (!idGovRcvThread.HasValue)
							{
								// Поток уже используется
								thGovPrcMail = null;
								governmentExitProc = true;
							}
							else
							{
								governmentInProc = true;
								// The lock id is registered as a client lifetime resource. The
								// finally block releases it by id whether or not the worker ran.
								ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(idGovRcvThread.Value);
								// параметры потока
								govData = new RcvFileProcData()
								{
									Method = RcvMethod.FromGovernment,
									MsgFiles = msgFiles,
									MailXchgMode = exchangeMode,
									MailSettings = serverRow,
									MailFilters = mailFilters,
									OrgEncipherCertSk = orgEncryptCertSk,
									ThPrms = thPrms,
									MailIntf = mailIntf,
									RcvPrt = rcvGvMsgPrt,
									Progress = progress,
									ThreadSyncEvent = new ManualResetEvent(true)
								};
								thGovPrcMail =
									new Thread(RcvProcFilesTh);
							}

							// Locked independently of the government side, so one side may run
							// while the other is skipped.
							idPartnerRcvThread = mailIntf.LockRcvThreadsAndRetId(
								RcvMethod.FromPartners,
								_Ctx.FirmCode,
								_Ctx.IdUser,
								_Ctx.BlockUserID);
							if (!idPartnerRcvThread.HasValue)
							{
								// Поток уже используется
								thPartnerPrcMail = null;
								partnerExitProc = true;
							}
							else
							{
								partnerInProc = true;
								ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(idPartnerRcvThread.Value);
								// параметры потока
								partnerData =  new RcvFileProcData()
								{
									Method = RcvMethod.FromPartners,
									MsgFiles = msgFiles,
									MailXchgMode = exchangeMode,
									MailSettings = serverRow,
									MailFilters = mailFilters,
									OrgEncipherCertSk = orgEncryptCertSk,
									ThPrms = thPrms,
									MailIntf = mailIntf,
									RcvPrt = rcvPartMsgPrt,
									Progress = progress,
									ThreadSyncEvent = new ManualResetEvent(true)
								};
								thPartnerPrcMail =
									new Thread(RcvProcFilesTh);
							}
							// The three status checks take no lock and always get a thread. They
							// run whenever at least one mail side was locked.
							thNBUStatistic = new Thread(ReceiveNBUStat);
							bool nbuStatFinished = false;

							thReceiveNBU = new Thread(ReceiveSEVOVV);
							bool uniCryptApiReceivedFinished = false;
							
							thCertRequestNewApiStatus = new Thread(ReceiveCertReqNewApiStat);
							bool certRequestNewApiSubmittedFinished = false;

							try
							{
								// When both locks are unavailable, only a notice is shown, none of
								// the five threads starts and the wait loop is skipped.
								if (governmentExitProc && partnerExitProc)
								{
									ZvitShared.GUIDispatchers.MsgBox.Show("Зачекайте, триває обробка пошти.");
								}
								else
								{
									// Runs synchronously before any worker starts.
									ExportPlannedPdfDocuments();
									thGovPrcMail?.Start(govData);
									thPartnerPrcMail?.Start(partnerData);
									thNBUStatistic?.Start(rcvNBUStatPrt);
									thReceiveNBU?.Start(rcvSEVOVVPrt);
									thCertRequestNewApiStatus?.Start(rcvCertSignPrt);

									// Each unfinished worker is joined for 100 ms per pass, so one
									// pass waits up to about half a second while all five are
									// running. Join is reached only while a side's flag is false,
									// and the flag starts false only when that side's thread was
									// created.
									while ((!governmentExitProc) || (!partnerExitProc) || (!nbuStatFinished) ||
									       !uniCryptApiReceivedFinished || !certRequestNewApiSubmittedFinished)
									{
										if (!governmentExitProc)
										{
											if (thGovPrcMail.Join(100))
											{
												// Обработка завершена
												governmentExitProc = true;
												// The lock is released as soon as the worker ends,
												// and InProc is cleared so that the finally block
												// does not release it again.
												mailIntf.UnlockRcvThreads(
													RcvMethod.FromGovernment,
													_Ctx.FirmCode, 
													_Ctx.BlockUserID);
												governmentInProc = false;

												thGovPrcMail = null;
												errPrt.AddFromPrt(rcvGvMsgPrt);

											}
										}
										if (!partnerExitProc)
										{
											if (thPartnerPrcMail.Join(100))
											{
												// Обработка завершена
												partnerExitProc = true;
												mailIntf.UnlockRcvThreads(
													RcvMethod.FromPartners,
													_Ctx.FirmCode, 
													_Ctx.BlockUserID);
												partnerInProc = false;

												thPartnerPrcMail = null;
												errPrt.AddFromPrt(rcvPartMsgPrt);
											}
										}
										if (!nbuStatFinished)
										{
											if (thNBUStatistic.Join(100))
											{
												// Обработка завершена
												nbuStatFinished = true;
												thNBUStatistic = null;
												errPrt.AddFromPrt(rcvNBUStatPrt);
											}    
										}
										if (!uniCryptApiReceivedFinished)
										{
											if (thReceiveNBU.Join(100))
											{
												// Обработка завершена
												uniCryptApiReceivedFinished = true;
												thReceiveNBU = null;
												errPrt.AddFromPrt(rcvSEVOVVPrt);
											}
										}
										if (!certRequestNewApiSubmittedFinished)
										{
											if (thCertRequestNewApiStatus.Join(100))
											{
												certRequestNewApiSubmittedFinished = true;
												thCertRequestNewApiStatus = null;
												errPrt.AddFromPrt(rcvCertSignPrt);
											}
										}
									}
								}
							}
							catch (Exception ex)
							{
								// An exception here ends the wait loop. Its message becomes a
								// protocol entry only after the finally block has released the
								// locks.
								Logger.LogException($"{className}ReceiveThWithParam", ex);
								globalErrorMessage = ex.Message;
							}
						}
						finally
						{
							// Releases only the locks whose workers did not finish inside the
							// loop. Lifetime resources are released for every id that was
							// obtained.
							if(governmentInProc)
								mailIntf.UnlockRcvThreads(
									RcvMethod.FromGovernment,
									_Ctx.FirmCode, 
									_Ctx.BlockUserID);
							if(partnerInProc)
								mailIntf.UnlockRcvThreads(
									RcvMethod.FromPartners,
									_Ctx.FirmCode, 
									_Ctx.BlockUserID);
							if (idPartnerRcvThread.HasValue)
								ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(idPartnerRcvThread.Value);
							if (idGovRcvThread.HasValue)
								ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(idGovRcvThread.Value);
						}
						if (!string.IsNullOrEmpty(globalErrorMessage))
							errPrt.AddText("Помилка обробки пошти", globalErrorMessage);
						// Skipped when the user chose to ignore the current files in a key query,
						// which QueryDecryptKey and ProcNoCryptCertReceivedFiles record in
						// IgnoreCurrentFiles.
						if(!IgnoreCurrentFiles)
						{
							// Shares thPrms but gets a fresh protocol. Method and MsgFiles are
							// filled per batch by ProcNoCryptCertReceivedFiles.
							RcvFileProcData noCryptData = new RcvFileProcData()
							{
								MailXchgMode = exchangeMode,
								MailSettings = serverRow,
								MailFilters = mailFilters,
								OrgEncipherCertSk = orgEncryptCertSk,
								ThPrms = thPrms,
								MailIntf = mailIntf,
								RcvPrt = new MailRcvPrt(),
								Progress = progress,
								ThreadSyncEvent = new ManualResetEvent(true),
							};
							ProcNoCryptCertReceivedFiles(errPrt, noCryptData);
							errPrt.AddFromPrt(noCryptData.RcvPrt);
						}
						// Runs only after the reprocessing step has read the certificate items of
						// errPrt.
						errPrt.RemoveNotDecrypted();
						// The broken-signature flag is queried only when there is something left
						// to show.
						if (errPrt.Items.Count > 0)
							errPrt.IsCopyOfDocWithBrokenSignature = ObjHelper.GetReps.IsUpdIncDoc(_Ctx.FirmCode, true);
						
						// The third argument marks the protocol as coming from an automatic
						// receive.
						_Ctx.ShowProtoEx(errPrt, true, rcvParam != null && rcvParam.AutoRcv);

						if (govData != null)
						{
							msgCnt += govData.MsgCnt;
							// govData and partnerData hold the same thPrms object. An error stored
							// by any worker or by the reprocessing step is therefore logged under
							// both headings when both sides ran.
							if (govData.ThPrms.Error)
							{
								Logger.LogError($"{className}ReceiveThWithParam", 
									"Gov messages receive: " + govData.ThPrms.ErrMessage);
							}
						}
						if (partnerData != null)
						{
							msgCnt += partnerData.MsgCnt;
							if (partnerData.ThPrms.Error)
							{
								Logger.LogError($"{className}ReceiveThWithParam", 
									"Partner messages receive: " + partnerData.ThPrms.ErrMessage);
							}
						}
						#endregion
					}

					// Dictionary messages are sent by mail only in direct mode, and only when no
					// special handler reported direct access.
					if (exchangeMode == MailXchgMode.Direkt && orgEncryptCertSk != null && !bDirectConn)
					{
						// послать сообщения со словарями на почту...
						SendSOCmlLst(
								thPrms,
								orgEncryptCertSk, MailAddrType.List);
					}

					// выключаем специальные обработчики
					foreach (var specOp in thPrms.SpecOps)
					{
						// Handlers are disposed and cleared once the receive is done.
						specOp.Handler.Dispose();
						specOp.Handler = null;
					}
					thPrms.SpecOpIntf.Release();
				}
				finally
				{
					DecRcvThreadsCnt();
					// Any state other than NoRun means a PDF export ran. Complete and Errors each
					// write their own journal event, and the state is reset for the next run.
					if (_Ctx.PdfExportState != PdfExportStatus.NoRun)
					{
						if(_Ctx.PdfExportState == PdfExportStatus.Complete)
						{
							ObjHelper.GetJournalEvents.CurrentEvent(
								LogEnum.pdfDocumentsSavedExported,
								"Автоматичний експорт в PDF завершено успішно",
								_Ctx.IdUser,
								System.Environment.MachineName,
								_Ctx.FirmCode);
						}
						if (_Ctx.PdfExportState == PdfExportStatus.Errors)
						{
							ObjHelper.GetJournalEvents.CurrentEvent(
								LogEnum.pdfDocumentsSavedExported,
								"Автоматичний експорт в PDF завершено з помилками",
								_Ctx.IdUser,
								System.Environment.MachineName,
								_Ctx.FirmCode);
						}

						_Ctx.PdfExportState = PdfExportStatus.NoRun;
					}

					_Ctx.EndCryptoTrans();
				}

				// With DelayedRefreshing set, the refresh is only flagged on rcvParam. A later run
				// that ends in the no-certificate branch performs it.
				if (!_Ctx.DelayedRefreshing)
				{
					if (!_Ctx.RefreshViewSpecial(RefreshEventKind.MessagesReceived))
						_Ctx.RefreshView(true);
					_Ctx.ResetMailMsgCtrl(false, true);
				}
				else
				{
					if (rcvParam != null)
						rcvParam.DelayRefreshing = true;
				}
			}
			finally
			{
				_Ctx.InRcvMail = false;
				SwitchEndReceive();
				// Incoming folders for all four receive methods are cleared after every run that
				// had a certificate, including runs that failed.
				if (orgEncryptCertSk != null)
				{
					var mailIntf = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IZMail)) as IZMail;
					mailIntf.ClearIncomingFolders(RcvMethod.None);
					mailIntf.ClearIncomingFolders(RcvMethod.FromGovernment);
					mailIntf.ClearIncomingFolders(RcvMethod.FromPartners);
					mailIntf.ClearIncomingFolders(RcvMethod.Other);
				}
			}
		}

		/// <summary>
		/// Worker thread for the statistics status check. It adds one protocol line per received
		/// message to the MailRcvPrt passed as p. It is skipped in demo mode, without a protection
		/// service, or when the module may not run. Exceptions are logged and swallowed, so the
		/// thread always ends and the wait loop can finish.
		/// </summary>
		private void ReceiveNBUStat(object p)
		{
			try
			{
				var protect = DMFEnvironment.GetObject<IProtect>();
				if (!_Ctx.DemoMode && protect != null 
					&& protect.CanRunModule(_Ctx.FirmCode, SubSystems.IsNbuStatisticSupport))
				{
					List<string> messages = ObjHelper.NBUStat.ReceiveKVT(_Ctx.FirmCode, _Ctx.IdUser,
						out _);
					if (messages.Count > 0)
					{
						MailRcvPrt report = p as MailRcvPrt;
						// сообщение(я) приняты
						foreach (var message in messages)
							report.AddText("Отримано повідомлення", message);
						
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogException("Mailer.ReceiveNBUStat", e);
			}
		}
		
		/// <summary>
		/// Uses the same gating and exception handling as ReceiveNBUStat. The service error
		/// message, if any, is added before the messages, and each message is added as one protocol
		/// line.
		/// </summary>
		private void ReceiveSEVOVV(object p)
		{
			try
			{
				var protect = DMFEnvironment.GetObject<IProtect>();
				if (!_Ctx.DemoMode && protect != null && protect.CanRunModule(_Ctx.FirmCode, SubSystems.IsSevOvvSupport))
				{
					ReceiveAnswer receiveAnswer = ObjHelper.SevOvv.Receive(_Ctx.IdUser, _Ctx.FirmCode, _Ctx.FirmEDRPOU);
					MailRcvPrt report = p as MailRcvPrt;
					if (!string.IsNullOrEmpty(receiveAnswer.ErrorMessage))
					{
						report.AddText("Помилка:\r\n", receiveAnswer.ErrorMessage);
					}
					if (receiveAnswer.Messages.Count > 0)
					{
						foreach (string m in receiveAnswer.Messages)
						{
							// если в сообщении есть текст в атрибуте AckResult-errortext, отобразим только его
							string messageTxt = string.Empty;
							try
							{
								// проверка на AckResult с ошибкой
								XmlDocument doc = new XmlDocument();
								// LoadXml throws on text that is not XML. The empty catch then
								// leaves messageTxt empty, so the raw message is shown instead.
								doc.LoadXml(m);
								// The path is relative to the document node, so it matches only
								// when Header is the root element. For a message whose AckResult
								// element has errortext "X", only "X" is reported.
								var node = doc.SelectSingleNode("Header/Acknowledgement/AckResult");
								if (node?.Attributes != null)
								{
									messageTxt = node.Attributes.GetNamedItem("errortext")?.Value;
								}
							}
							catch
							{
							}

							if (string.IsNullOrEmpty(messageTxt))
								report.AddText("", m); // сообщение(я) приняты
							else
								report.AddText("", messageTxt); // сообщение(я) приняты
						}
						
					}
				}
			}
			catch(Exception e)
			{
				Logger.LogException("Mailer.ReceiveSEVOVV", e);
			}
		}
		
		/// <summary>
		/// Unlike the other two status checks, this one has no demo or module check. A null list
		/// counts as no messages, because `?.Count &gt; 0` is false for null.
		/// </summary>
		private void ReceiveCertReqNewApiStat(object p)
		{
			try
			{
				var messages = UniCryptWrapper.CheckNewApiCertRequestStatus(
					_Ctx.IdUser, _Ctx.FirmCode);
				if (messages?.Count > 0)
				{
					var report = p as MailRcvPrt;
					// сообщение(я) приняты
					foreach (var message in messages)
						report.AddText("Отримано повідомлення", message);
				}
			}
			catch (Exception e)
			{
				Logger.LogException("Mailer.ReceiveCertReqNewApiStat", e);
			}
		}
		
		/// <summary>
		/// Returns without doing anything when export after receive is not enabled or the export
		/// resource cannot be created. Only the MessageCreate part is exported.
		/// </summary>
		private void ExportPlannedPdfDocuments()
		{
			// проверить, включен ли экспорт в pdf после получения почты
			if (ObjHelper.GetReps.CanSaveExportedDocuments(_Ctx.FirmCode) != PdfExportChkResult.OK)
				return;

			try
			{
				// создание папки в ресурсе профайла и определение количества документов на экспорт
				bool isCreatePdfExportResource = ObjHelper.GetReps.CreatePdfExportResource(_Ctx.FirmCode,_Ctx.IdUser);
				// This return is inside the try, so ReleasePdfExportResource still runs even when
				// the resource was not created.
				if (!isCreatePdfExportResource) 
					return;

				// отправка задачи на экспорт с предварительным подключением ресурса профайла
				PDFExport pproc = new PDFExport(PdfExportPart.None, _Ctx);
				pproc.Params = ObjHelper.GetReps.GetPdfExportParams(_Ctx.FirmCode, new List<PdfExportPart> { PdfExportPart.MessageCreate });
				pproc.ExportPlannedDocuments();
			}
			finally
			{
				ObjHelper.GetReps.ReleasePdfExportResource(_Ctx.FirmCode, _Ctx.IdUser);
			}
		}
		
		/// <summary>
		/// Records the receive time twice: as UTC in the mail helper, and as local-time text in the
		/// current user's registry. CreateSubKey opens the key if it exists or creates it. All
		/// errors are ignored.
		/// </summary>
		private static void FillRegZvitInfo()
		{
			// После обработки письма в реестре сделает запись:
			// HKCU\Software\RenroDor\ZvitInfo\LastReceive = XX.XX.XXXX XX:XX:XX
			// исключите все лишние действия на этом моменте или перенесите их в другой метод,
			// нельзя задерживать процесс
			try
			{
				ObjHelper.GetIMail.LastMailRecieveDate = DateTime.UtcNow;
				Microsoft.Win32.RegistryKey retVal =
					Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_ZVIT_INFO);
				if (retVal != null)
				{
					// ToString uses the current thread's culture, so the stored text follows
					// whatever culture the calling thread has.
					retVal.SetValue(REG_VALUE_LASTRECEIVE, DateTime.Now.ToString());
				}
			}
			catch
			{
			}
		}
		
		public void AddKeysToCache(List<CertSk> certSkList)
		{
			_Ctx.KeysCache.Put(certSkList);
		}

		/// <summary>
		/// Asks the context callback for keys to the given certificates. It returns false when
		/// there is no callback or the callback declines, and IgnoreCurrentFiles is then left
		/// unchanged. On success, IgnoreCurrentFiles takes the value the callback set.
		/// </summary>
		public bool QueryDecryptKey(CertDS.CERTIFDataTable certifs, out List<CertSk> certSkList)
		{
			certSkList = null;
			if (_Ctx.QueryDecryptKey == null)
				return false;
			bool needIgnoreCurrentFiles = IgnoreCurrentFiles;
			if (!_Ctx.QueryDecryptKey(certifs, out certSkList, ref needIgnoreCurrentFiles))
				return false;
			IgnoreCurrentFiles = needIgnoreCurrentFiles;
			return true;
		}

		/// <summary>
		/// Reprocesses received files that could not be decrypted. It first shows only the
		/// certificate entries, then asks for keys to the matching firm certificates. It processes
		/// the files matched by the chosen keys and the rejected files as two locked batches, and
		/// adds the results to data.RcvPrt.
		/// </summary>
		private void ProcNoCryptCertReceivedFiles(MailRcvPrt rcvPrt, RcvFileProcData data)
		{
			if (!(rcvPrt.CertProtoItems?.Any() ?? false))
			{
				// сертификатов, проект которых не обработан, нет
				return;
			}

			// выведем сертификаты, проект которых не обработан
			var partRcvPrt = new MailRcvPrt();
			// A copy with the regular items cleared, so the user first sees only the certificates
			// whose messages were not processed.
			partRcvPrt.AddFromPrt(rcvPrt);
			partRcvPrt.ClearRegularItems();
			_Ctx.ShowProtoEx(partRcvPrt);

			if (_Ctx.QueryDecryptKey == null)
			{
				return;
			}

			// Only signing certificates of the firm or its main organisation are offered. An empty
			// result ends the step without asking.
			CertDS.CERTIFDataTable certifs = GetNotDecryptCerts(rcvPrt, _Ctx.FirmEDRPOU, _Ctx.MainOrg);
			if (certifs == null || certifs.Count == 0)
				return;

			bool needIgnoreCurrentFiles = IgnoreCurrentFiles;
			if (!_Ctx.QueryDecryptKey(certifs, out var certSkList, ref needIgnoreCurrentFiles))
			{
				return;
			}

			IgnoreCurrentFiles = needIgnoreCurrentFiles;
			// Stops when no key was chosen or when the user asked to ignore the current files.
			if(certSkList == null || certSkList.Any() == false || IgnoreCurrentFiles)
			{
				// сертификат не выбран или пользователь исключил сообщения
				return;
			}
			
			// Splits the undecrypted files into those matched by the chosen keys and the rejected
			// ones. Both lists are processed below.
			GetNotDecryptedFilesBySkList(rcvPrt, data, certSkList, 
				out var proceedingList, out var rejectedList);

			_Ctx.BeginCryptoTrans();
			try
			{
				var rejectedCertificates = new RejectedCertificates();
				var globalCfg = ObjHelper.GetGlobalConfig;
				// добавим ключи в кеш ключей
				_Ctx.KeysCache.Put(certSkList);
				// обработаем вошедшие в кеш и отклоненные
				foreach (var msgFiles in new List<List<ZMailFile>>{proceedingList, rejectedList})
				{
					if (msgFiles.Any() == false)
						continue;
					
					// MsgCnt accumulates over both batches. Each batch takes its receive method
					// from its first file and uses the first chosen key for encryption.
					data.MsgCnt += msgFiles.Count;
					data.Method = msgFiles.First().Method;
					data.OrgEncipherCertSk = certSkList.First();
					data.MsgFiles = msgFiles;
					Guid? idProcessThread = data.MailIntf.LockRcvThreadsAndRetId(
						data.Method,
						_Ctx.FirmCode,
						_Ctx.IdUser,
						_Ctx.BlockUserID);
					// When the lock for this method is unavailable, a notice is shown and the
					// remaining batches are skipped. The finally block still ends the crypto
					// transaction.
					if (!idProcessThread.HasValue)
					{
						// Поток уже используется
						MsgBox.Show(
							"Обробку документів зупинено," + Environment.NewLine +
							" на іншій робочій станції виконується обробка документів." + Environment.NewLine + Environment.NewLine +
							"Запустіт прийом пошти пізніше.");
						return;
					}

					ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.AddClientLifeTimeResource(idProcessThread.Value);
					try
					{
						ProcReceived(data.Method, msgFiles, data.ThPrms, data.MailSettings, data.MailXchgMode, 
						data.OrgEncipherCertSk,
						data.RcvPrt,
						globalCfg.InteropMode == PrgInteropMode.DMS ?
							"Обробка повідомлень прийнятих раніше..." :
							"Обробка повідомлень прийнятих раніше",
						data.Progress,
						processReceived: true,
						rejectedCertificates,
						MessageTargetSubsystem.Script,
						data.ThreadSyncEvent);
					}
					finally
					{
						// The lock and its lifetime resource are released after each batch, even
						// when processing throws.
						data.MailIntf.UnlockRcvThreads(data.Method, _Ctx.FirmCode, _Ctx.BlockUserID);
						ZvitShared.Client.ResourceLifeTimeManager.ClientLifeTimeResourceInstance.ReleaseResource(idProcessThread.Value);
					}
				}
			}
			catch (Exception ex)
			{
				// Формируем общую ошибку
				data.ThPrms.Error = true;
				// Stored on the shared ThPrms, which the caller checks and logs after this method
				// returns.
				data.ThPrms.ErrMessage = ex.Message;
				Logger.LogException($"{className}RcvProcFilesTh",
					ex, $"By method {data.Method.ToString()}");
			}
			finally
			{
				_Ctx.EndCryptoTrans();
			}
		}

		/// <summary>
		/// Compares by SerialUSC, ignoring case, when both certificates have one. Otherwise it
		/// compares SN. For example, x with SerialUSC "AB" and y with an empty SerialUSC are
		/// compared by SN.
		/// </summary>
		private bool CompareCertBySerial(UACertInfo x, UACertInfo y)
		{
			if (!string.IsNullOrEmpty(x.SerialUSC) && !string.IsNullOrEmpty(y.SerialUSC))
				return string.Compare(x.SerialUSC, y.SerialUSC, true) == 0;

			return string.Compare(x.SN, y.SN, true) == 0;
		}

		/// <summary>
		/// Collects the signing certificates for the protocol's certificate items, keeping only
		/// rows whose EDRPOU (or DRFO when EDRPOU is null) equals the firm's EDRPOU or the main
		/// organisation's EDRPOU. With no certificate items it returns an empty table without any
		/// lookups.
		/// </summary>
		public static CertDS.CERTIFDataTable GetNotDecryptCerts(MailRcvPrt rcvPrt, string firmEDRPOU, long mainOrg)
		{
			if (!(rcvPrt.CertProtoItems?.Any() ?? false))
			{
				// просто возвращаем пустую таблицу без выбора
				return new CertDS.CERTIFDataTable();
			}

			string mainOrgEdrpou = null;
			// mainOrgEdrpou stays null when mainOrg is zero or negative, and becomes an empty
			// string when the lookup returns nothing.
			if (mainOrg > 0)
			{
				var data = ObjHelper.GetOrg.GetOrgFieldsByCode(mainOrg, new[] { SET_EDRPOU });
				mainOrgEdrpou = (data != null ? data.FirstOrDefault()?.ToString() : null) ?? string.Empty;
			}

			var certIntf = ObjHelper.GetCert;
			// The lookup is by SN when SerialUSC is empty, by serial when only SN is empty, and by
			// both when both are present. A null lookup result adds nothing.
			CertDS.CERTIFDataTable retVal = rcvPrt.CertProtoItems.Select(kv =>
					string.IsNullOrEmpty(kv.Value.CertInfo.SerialUSC) || string.IsNullOrEmpty(kv.Value.CertInfo.SN)
						? string.IsNullOrEmpty(kv.Value.CertInfo.SerialUSC)
							? certIntf.GetCertBySN(kv.Value.CertInfo.SN)
							: certIntf.GetCertBySerial(kv.Value.CertInfo.SerialUSC,
								CertAppointment.Sign)
						: certIntf.GetCertBySerialAndSn(kv.Value.CertInfo.SerialUSC,
							kv.Value.CertInfo.SN,
							CertAppointment.Sign)
				).Aggregate(
					new CertDS.CERTIFDataTable(),
					(tab, item) =>
					{
						if (item != null)
						{
							foreach (CertDS.CERTIFRow certif in item)
							{
								string orgEdrpou = certif.IsEDRPOUNull()
									? certif.DRFO
									: certif.EDRPOU;
								// string.Compare here is culture-sensitive and case-sensitive.
								if (string.Compare(orgEdrpou, firmEDRPOU) == 0
								    || string.Compare(orgEdrpou, mainOrgEdrpou) == 0)
								{
									// физик или юрик из основных реквизитов фирмы
									tab.ImportRow(certif);
								}
							}
							// Marks the imported rows as unchanged, so the returned table has no
							// pending changes.
							tab.AcceptChanges();
						}
						return tab;
					} );

			return retVal;
		}

		/// <summary>
		/// In folder mode it checks the file name in the inbound folder of the mail settings.
		/// Otherwise it asks the mail service, using the firm's EDRPOU and department.
		/// </summary>
		private bool IsMailFileExists(ZMailFile mf, RcvFileProcData data)
		{
			if (data.MailXchgMode == MailXchgMode.ByFolder)
			{
				return IsFolderMessageExists(mf.Name, data.MailSettings.FOLDERIN);
			}
			return data.MailIntf.IsMailMessageExists(mf, _Ctx.FirmEDRPOU, _Ctx.FirmDept);
		}
	}
}
