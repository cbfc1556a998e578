/*
 * Runs automatic handling of incoming documents for the context's firm. For each enabled rule it
 * fetches incoming card ids for the settings' dates and partner groups, then checks each card
 * against its outgoing counterpart. A matched card gets the done tag, while a mismatched card gets
 * a denial reply and the no-action tag; every outcome is logged through LogEvent, which raises
 * LoggerEvent. InitAfterCreate must be called before Run, because Run reads the settings and
 * context stored there. The stop callback is checked before each rule and each document, and the
 * finally block always logs the processed count.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.AutomaticProcessing;
using ZvitDocFlowInterface.Rst.V2;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;
using DMF.Config;
using ZvitShared.MailFiltering;
using ZvitInterface.RTFDoc;
using ZvitShared.Mechanics;
using DbDocTypes = ZvitInterface.DbDocType.DbDocTypes;

#endregion Using directives

namespace ZvitShared.Mechanics.AutomaticProcessing.Processors
{
	//-----------------------------------------------------------------------
	public class AutoIncomingQUAVOTRAProcItem : IAutoProcItem
	{
		Ctx _Ctx;
		/// <summary>
		/// Cast from the base settings in InitAfterCreate; passing a settings object of any other
		/// type makes that cast throw InvalidCastException.
		/// </summary>
		AutoIncomingQUAVOTRASettings _Settings;
		Type _MonitorType;

		/// <summary>
		/// The setter ignores assigned values, so the log kind stays fixed.
		/// </summary>
		public LogEnum LogEnumName { get => LogEnum.AutoIncomingQUAVOTRA; set { } }
		public AutoProcItemSettBase Settings => _Settings;
		public Type MonitorType => _MonitorType;
		public bool NeedRefreshMonitor => false;
		public List<IMailRcvModifiedItem> ModifiedDocs { get; set; }

		public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
		public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
		public event EventHandler<ProgressEventArgs> ProgressEvent;

		public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
		{
			this._MonitorType = monitorType;
			this._Settings = (AutoIncomingQUAVOTRASettings)sett;
			this._Ctx = context;
		}

		public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
		{
			LoggerEvent?.Invoke(procItem, args);
		}

		public void OnStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
		{
			StatusEvent?.Invoke(procItem, args);
		}

		public void OnProgressEvent(IAutoProcItem procItem, ProgressEventArgs args)
		{
			ProgressEvent?.Invoke(procItem, args);
		}

		public bool PreStart()
		{
			return true;
		}

		public PreStartResult PreStartAndGatherSignNeeds()
		{
			return new PreStartResult();
		}

		public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
		{
			int processed = 0;

			LogEvent("Розпочато автоматичну обробку вхідних документів");
			try
			{
				// With null or empty rules Run returns at once, yet the finally block still logs
				// the summary with a count of 0.
				if (_Settings.Rules?.Any() != true)
				{
					return;
				}

				IAutoIncomingQUAVOTRA autoIncomingQUAVOTRA = DMFEnvironment.GetObject<IAutoIncomingQUAVOTRA>();
				IDFDocsV2 dfDocs = DMFEnvironment.GetObject<IDFDocsV2>();

				// This one-element array is reused for every SetDocHBTag call, so each call tags
				// exactly one card.
				long[] tag = new long[1];
				int idTag = 0, noActionIdTag = 0;
				// Fills both tag ids for the firm: idTag marks matched documents and noActionIdTag
				// marks denied ones.
				autoIncomingQUAVOTRA.GetDoneTagName(_Ctx.FirmCode, ref idTag, ref noActionIdTag);

				foreach (AutoIncomingQUAVOTRARule rule in _Settings.Rules)
				{
					// The inner stop check only leaves the document loop; this check then ends the
					// rule loop as well.
					if (stopImmediately(this))
					{
						break;
					}

					if (rule.Enabled)
					{
						List<long> lstIncomings = autoIncomingQUAVOTRA
							.GetIncomingDocs(_Ctx.FirmCode, _Settings.DateStart, _Settings.DateEnd, _Settings.PartnerGroups, rule);
						if (lstIncomings != null)
						{
							foreach (long idCard in lstIncomings)
							{
								if (stopImmediately(this))
								{
									break;
								}

								// The result has three values: true is a match, false a mismatch,
								// and null is logged and counted like a match but gets no tag.
								bool? validateRes = autoIncomingQUAVOTRA.FindOutgoing(_Ctx.FirmCode, idCard, rule);

								if (!validateRes.HasValue || validateRes.Value) // Документи співпадають
								{
									if (validateRes.HasValue && validateRes.Value)
									{
										tag[0] = idCard;
										dfDocs.SetDocHBTag(idTag, tag, _Ctx.UserLogin);
									}
									PrimaryDocInfo docInfo = ObjHelper.GetRTFs.FillPrimaryDocInfo(idCard);
									LogEvent($"Документ {docInfo.CharCode}" +
										$" № {docInfo.DocNum}" +
										$" дата {docInfo.DocDate?.ToString("dd.MM.yyyy")}" +
										$" від {docInfo.DocPtnName}" +
										" оброблено успішно");
									processed++;
								}
								else // Не співпадають
								{
									SendProto proto = new SendProto();
									string reply = string.Empty;
									// The refusal-reason heading is prepended only when the
									// document-flow subsystem is off for the firm.
									if (!_Ctx.DocFlowSubSysEnabled(_Ctx.FirmCode, false))
									{
										reply += "\r\nПРИЧИНА ВІДМОВИ:\r\n ";
									}
									reply += "Розбіжність з реквізитами документа підстави";
									RtfRpl rtfs = new RtfRpl(_Ctx);
									// Sends a denial notification for this single card; errors are
									// collected in proto.
									bool res = rtfs.SendRTFRpl(new List<long>() { idCard },
										(DocSendStt)DocSendStt.Sent_DenialNotification, reply, true, proto,
										out Dictionary<long, Mailer.SendResult> dicResults, true, false, false, true, null, false, null);
									if (res)
									{
										IRTFs rtfDoc = ObjHelper.GetRtfDoc;
										// Only for cards of this type is the initial status
										// restored from the cancelation document.
										if (rtfDoc.GetSDocType(idCard) == DbDocTypes.VidmovaVidPerevizki)
										{
											rtfDoc.SetInitialDocStatusFromCancelationDoc(idCard, DocSendStt.Sent_DenialNotification,
												_Ctx.FirmCode, _Ctx.UserLogin, null, null);
										}
									}
									// The no-action tag is set whether or not the reply was sent.
									tag[0] = idCard;
									dfDocs.SetDocHBTag(noActionIdTag, tag, _Ctx.UserLogin);
									// A failed send with an entry in proto is logged and not
									// counted; a failed send with an empty proto falls to the else
									// branch and is counted as rejected.
									if (!res && proto.Count > 0)
									{
										LogEvent($"Помилка відправки відповіді: {proto[0].Message}");
									}
									else
									{
										PrimaryDocInfo docInfo = ObjHelper.GetRTFs.FillPrimaryDocInfo(idCard);
										LogEvent($"Відхилено документ {docInfo.CharCode}" +
											$" № {docInfo.DocNum}" +
											$" дата {docInfo.DocDate?.ToString("dd.MM.yyyy")}" +
											$" від {docInfo.DocPtnName}");
										processed++;
									}

								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any exception abandons all remaining rules and documents; the finally block
				// still reports how many were processed before it.
				LogEvent($"Автоматичну обробку зупинено, помилка: {e.Message}");
				Logger.LogException(e);
				return;
			}
			finally
			{
				LogEvent($"Завершено автоматичну обробку вхідних документів, оброблено {processed}");
			}
		}

		private void LogEvent(string message)
		{
			OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, message));
		}
	}
}
