/*
 * Runs an automatic reconciliation of a firm's records against a register, creating, registering,
 * signing and sending query documents to a configured recipient. Run works through up to four
 * phases in fixed order, each switched on by a setting: per-date checks for recent days,
 * list-based checks for recent days, one risk-answer check over a date window, and an SMKOR date
 * range followed by two follow-up check queries. Every send attempt follows the same pattern:
 * register the query, open the document, send it, and on failure release any block, then delete
 * the document and the query. Progress is counted in _ProcessedDatesCount against _AllDatesCount,
 * both reset at the start of Run. InitAfterCreate must run before Run, because _Sett and _Ctx are
 * used without null checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;
using DMF.Config;
using ZvitInterface;
using MessageParsingData = ZvitInterface.MessageParsingData;
using ZvitInterface.RTFDoc;
using RTFDoc = ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics;

namespace ZvitShared.AutomaticProcessing.Processors
{
	public class AutoComparisonERPNProcItem : IAutoProcItem
	{
		/// <summary>
		/// Set only by InitAfterCreate through a cast, so a settings object of another type throws
		/// there rather than later in Run.
		/// </summary>
		private AutoComparisonERPN _Sett;
		private Type _MonitorType;
		private Ctx _Ctx;

		/// <summary>
		/// Column names read from the rows returned by GetRegStatCountersDetail.
		/// </summary>
		private const string REQCODE = "REQCODE";
		private const string ANSWERCODE = "ANSWERCODE";
		private const string CNTACTUAL = "CNTACTUAL";
		private const string CHKBYDATE = "CHKBYDATE";
		private const string CHKBYLIST = "CHKBYLIST";
		private const string ISFILL = "ISFILL";

		/// <summary>
		/// Progress counters. Run resets them, and AddToProcessedCnt advances the first one and
		/// reports it against the second.
		/// </summary>
		private int _ProcessedDatesCount;
		private int _AllDatesCount;

		public event EventHandler<ZvitInterface.AutoProcessLoggerEventArgs> LoggerEvent;
		public event EventHandler<ZvitInterface.AutoProcessLoggerEventArgs> StatusEvent;
		public event EventHandler<ZvitInterface.ProgressEventArgs> ProgressEvent;

		public void Run(ProcStopImmediatelyEventHandler stopImmediately, ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
		{
			if (ProgressEvent != null)
			{
				// Sends an empty progress report before the counters are recomputed.
				ProgressEvent(null, new ZvitInterface.ProgressEventArgs());
			}
			_ProcessedDatesCount = 0;
			// Expected number of progress steps. For example, CntSendForDate = 3, list checks with
			// CntSendForList = 2, and the risk-answer check on give 3 + 2 + 1 = 6, plus the SMKOR
			// term.
			_AllDatesCount = (_Sett.SendReqForDate ? _Sett.CntSendForDate : 0) + (_Sett.SendReqForList ? _Sett.CntSendForList : 0) + (_Sett.SendReqByAnsw ? 1 : 0) +
					(_Sett.SendReqSMKOR ? (_Sett.RstStartDateSMKOR - DateTime.Today.AddDays(-2)).Days : 0);
			if (_Sett.SendReqForDate)
			{
				List<DateTime> spisokDates = new List<DateTime>();
				// Builds the dates oldest first: a count of 3 gives today-3, today-2, today-1.
				// Today itself is never included, and a count of 0 or less adds no dates.
				for (int day = _Sett.CntSendForDate; day > 0; day--)
				{
					spisokDates.Add(DateTime.Today.AddDays(-day));
				}
				foreach (DateTime date in spisokDates)
				{
					CompareForDate(date);
					AddToProcessedCnt(1);
				}
			}
			if (_Sett.SendReqForList)
			{
				List<DateTime> spisokDates = new List<DateTime>();
				for (int day = _Sett.CntSendForList; day > 0; day--)
				{
					spisokDates.Add(DateTime.Today.AddDays(-day));
				}
				foreach (DateTime date in spisokDates)
				{
					CompareForList(date);
					AddToProcessedCnt(1);
				}
			}
			if (_Sett.SendReqByAnsw)
			{
				CompareByRiskAnsw();
				AddToProcessedCnt(1);
			}
			if (_Sett.SendReqSMKOR)
			{
				DateTime dtBegComp = _Sett.RstStartDateSMKOR;
				DateTime dtEndComp = DateTime.Today.AddDays(-1);
				// Covers every day from RstStartDateSMKOR through yesterday. If the start date is
				// later than yesterday, the loop does not run.
				for (int i = 0; dtBegComp.AddDays(i) <= dtEndComp; i++)
				{
					CompareForDate(dtBegComp.AddDays(i), true);
					AddToProcessedCnt(1);
				}

				// Refreshes the counters over the whole SMKOR range and reads them back. The two
				// follow-up checks are sent only when rows exist and every row has an SMKOR answer
				// code. An empty table, or any row without one, ends Run here.
				ObjHelper.GetComparison.UpdateDocRegCounter(_Ctx.FirmCode, dtBegComp, dtEndComp, false, false, false, 0);
				DataTable dt = ObjHelper.GetComparison.GetRegStatCountersDetail(_Ctx.FirmCode, dtBegComp, dtEndComp, false, false, false);

				if (dt == null || dt.Rows.Count == 0)
					return;

				foreach (DataRow row in dt.Rows)
				{
					if (row["ANSWERCODESMKOR"] == DBNull.Value)
						return;
				}
				// перевірка для типу Перевірка стану ПН та РК (8)
				SendReqCheck(8);
				// перевірка для типу Отримати розблоковані реквізити ПН ЄРПН (1)
				SendReqCheck(1);
			}
		}

		/// <summary>
		/// Handles one date. It refreshes the counters for that day, reads its rows, and for each
		/// row either logs that the information is current or creates a request and sends it. With
		/// isSMKOR it reads the SMKOR-specific columns and registers the SMKOR form type.
		/// </summary>
		private void CompareForDate(DateTime date, bool isSMKOR = false)
		{
			ObjHelper.GetComparison.UpdateDocRegCounter(_Ctx.FirmCode, date, date, false, false, false, 0);

			OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, default(long?),
				string.Format("Звірка {1}на дату {0}", date.ToShortDateString(), isSMKOR ? "СМКОР " : null)));

			DataTable dt = ObjHelper.GetComparison.GetRegStatCountersDetail(_Ctx.FirmCode, date, date, false, false, isSMKOR);

			if (dt == null || dt.Rows.Count == 0)
				return;

			foreach (DataRow row in dt.Rows)
			{
				var reqCode = 0L;
				var answCode = 0L;
				var sendAgain = false;
				var messageErr = string.Empty;
				RTFDocRoute isFill = 0;
				DateTime? chkByDate = null;

				if (isSMKOR)
				{
					// The number column can hold this marker text instead of a number. In that
					// case reqCode stays 0, which forces a new request below. In this branch
					// isFill stays 0 (None), so both route flags below are true.
					if (row["ANSWERNUMSMKOR"] != DBNull.Value && row["ANSWERNUMSMKOR"].ToString() != "Не відправлявся")
						reqCode = Convert.ToInt64(row["ANSWERNUMSMKOR"]);
					answCode = row["ANSWERCODESMKOR"] != DBNull.Value ? Convert.ToInt64(row["ANSWERCODESMKOR"]) : 0;
					if (row["CHKBYDATESMKOR"] != DBNull.Value)
						chkByDate = Convert.ToDateTime(row["CHKBYDATESMKOR"]);
				}
				else
				{
					reqCode = row[REQCODE] != DBNull.Value ? Convert.ToInt64(row[REQCODE]) : 0;
					answCode = row[ANSWERCODE] != DBNull.Value ? Convert.ToInt64(row[ANSWERCODE]) : 0;
					isFill = row[ISFILL] != DBNull.Value ? (RTFDoc.RTFDocRoute)Convert.ToInt32(row[ISFILL]) : 0;
					if (row[CHKBYDATE] != DBNull.Value)
						chkByDate = Convert.ToDateTime(row[CHKBYDATE]);
				}

				// A check dated today or later counts as current. The row is skipped unless
				// resending is on and SendAgainTimeInterval hours have passed since the check. For
				// example, a check at 09:00 with an interval of 3 allows a resend from 12:00.
				if (chkByDate.HasValue && chkByDate >= DateTime.Today)
				{
					if (_Sett.SendAgainIsSet)
					{
						DateTime aa = Convert.ToDateTime(chkByDate);
						if (aa.AddHours(_Sett.SendAgainTimeInterval) <= DateTime.Now)
							sendAgain = true;
					}
					if (!sendAgain)
					{
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
							String.Format(msgIsActual, msgTypeDate, date.ToShortDateString(), isSMKOR ? "СМКОР " : null)));
						continue;
					}
				}

				long gqCode = 0;
				// A request is created when none exists, or when a resend is allowed and no answer
				// has arrived yet. isFill None asks for both the ERPN and DPA parts; ERPN or DPA
				// asks for that part only; any other value passes false for both. A row that
				// already has a request but does not qualify logs the "current" message, and
				// gqCode stays 0.
				if ((reqCode == 0 || sendAgain && answCode == 0))
				{
					(gqCode, messageErr) = ObjHelper.GetReps.GetRequestByDate(date, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.IsFirmJur, false,
						isFill == RTFDoc.RTFDocRoute.None || isFill == RTFDoc.RTFDocRoute.ERPN,
						isFill == RTFDoc.RTFDocRoute.None || isFill == RTFDoc.RTFDocRoute.DPA, ref messageErr, isSMKOR);
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCode,
						string.Format("Створено запит {1}на дату {0}", date.ToShortDateString(), isSMKOR ? "СМКОР " : null)));
				}
				else
				{
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
						String.Format(msgIsActual, msgTypeDate, date.ToShortDateString(), isSMKOR ? "СМКОР " : null)));
				}

				// gqCode 0 means no request was created, so nothing is registered, sent or marked
				// as checked for this row.
				if (gqCode != 0)
				{
					// The form code depends on the mode. The query is registered before it is
					// sent, so a failed send must delete this registration as well as the
					// document.
					long formCode = ObjHelper.GetGovQry.GetCurrentFormCodeForType(isSMKOR ? (int)RptQueryType.SMKORByList : (int)RptQueryType.ReceiveUnlocked, _Ctx.IsFirmJur);
					ObjHelper.GetGovQry.InsertQry((int)_Ctx.FirmCode, ZFormPart.None, DateTime.Now, DateTime.Now, null, null, gqCode, null, formCode);

					if (isSMKOR)
						ObjHelper.GetGovQry.UpdateNaklAccDateReqInGovQrySMKOR(gqCode);
					else
						ObjHelper.GetGovQry.UpdateNaklAccDateReqInGovQry(gqCode);

					var govAddrBookId = _Sett.GovAddrBookId;
					// With no recipient, the request stays created and registered but is not sent.
					// UpdateCHKBYDATE is also skipped, so the date is not marked as checked.
					if (govAddrBookId <= 0)
					{
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Не може бути визначено отримувача інформаційної довідки"));
					}
					else
					{
						try
						{
							using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(gqCode))
							{
								SendProto sendProto;
								// On failure, the last protocol message is logged if there is one.
								// A block on the document is released, with any error there
								// ignored. The document and its query registration are then
								// deleted, and continue skips the CHKBYDATE update, so a later run
								// retries this row.
								if (RepSender.SendDocumentList(_Ctx, new List<ZDocumentImplData> { doc }, SubSystems.OperationalOutput, govAddrBookId, ZFormPart.None, out sendProto))
								{
									OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCode, "Запит підписано і відправлено "));
								}
								else
								{
									if (sendProto.Count > 0)
									{
										OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCode, sendProto.Last().Message));
									}
									try
									{
										if (ObjHelper.GetReps.GetRstDocPropInfo(gqCode, (int)_Ctx.IdUser).IsBlocked)
											DMFEnvironment.GetObject<ZvitInterface.IBlockResource>().ReleaseResource(ObjHelper.GetBlockedResource.GetDocResourceID(gqCode));
									}
									catch
									{
									}
									ObjHelper.GetReps.DeleteDocument(gqCode);
									ObjHelper.GetGovQry.DeleteQryByCardcode(gqCode);
									OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, default(long?), "Запит не вдалося відправити"));
									continue;
								}
							}
						}
						catch (Exception e)
						{
							// An exception while opening or sending is only logged. Unlike the
							// failure branch, control falls through, so the counters and the check
							// date below are still updated.
							OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Сталася помилка: " + e.ToString()));
						}

						if (isSMKOR)
							ObjHelper.GetComparison.UpdateDocRegCounter(_Ctx.FirmCode, date, date, false, false, isSMKOR, gqCode);

						// Records the check time. On a later run the same day, the test above will
						// then treat this date as current.
						ObjHelper.GetComparison.UpdateCHKBYDATE(_Ctx.FirmCode, date, false, false, isFill, isSMKOR);
					}
				}
			}
		}

		/// <summary>
		/// Collects the answer codes of rows that have both a request and an answer and are not
		/// flagged current. One call then builds requests from the whole batch, and each resulting
		/// request is registered and sent. Each row's check-by-list date is updated only after that
		/// stage is reached.
		/// </summary>
		private void CompareForList(DateTime date)
		{
			ObjHelper.GetComparison.UpdateDocRegCounter(_Ctx.FirmCode, date, date, false, false, false, 0);

			OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, default(long?),
				string.Format("Звірка на дату {0}", date.ToShortDateString())));

			DataTable dt = ObjHelper.GetComparison.GetRegStatCountersDetail(_Ctx.FirmCode, date, date, false, false, false);

			if (dt == null || dt.Rows.Count == 0)
				return;

			List<long> aCode = new List<long>();
			foreach (DataRow row in dt.Rows)
			{
				var reqCode = row[REQCODE] != DBNull.Value ? Convert.ToInt64(row[REQCODE]) : 0;
				var answCode = row[ANSWERCODE] != DBNull.Value ? Convert.ToInt64(row[ANSWERCODE]) : 0;
				var isActual = row[CNTACTUAL] != DBNull.Value ? Convert.ToBoolean(row[CNTACTUAL]) : false;
				DateTime? chkByList = null;
				if (row[CHKBYLIST] != DBNull.Value)
					chkByList = Convert.ToDateTime(row[CHKBYLIST]);
				var sendAgain = false;
				// Same currency and resend-interval rule as CompareForDate, applied to CHKBYLIST.
				if (chkByList.HasValue && chkByList >= DateTime.Today)
				{
					if (_Sett.SendAgainIsSet)
					{
						DateTime aa = Convert.ToDateTime(chkByList);
						if (aa.AddHours(_Sett.SendAgainTimeInterval) <= DateTime.Now)
							sendAgain = true;
					}
					if (!sendAgain)
					{
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
							string.Format(msgIsActual, msgTypeList, date.ToShortDateString(), null)));
						continue;
					}
				}
				// Rows without a request or answer, or flagged current in CNTACTUAL, add no code
				// and log that there is no information to build from.
				if (reqCode != 0 && answCode != 0 && isActual == false)
				{
					aCode.Add(answCode);
				}
				else
				{
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser,
						string.Format(msgNoInfo, msgTypeList, date.ToShortDateString())));
				}
			}
			// If no code was collected, or no request came back, the method returns before
			// CHKBYLIST is updated.
			if (!aCode.Any())
				return;

			// The batch call can return several request codes. All of them are logged as created
			// before any is sent.
			List<long> gqCodes = ObjHelper.GetReps.GetRequestByExistReqAnswer(aCode, _Ctx.FirmCode, _Ctx.IdUser, _Ctx.IsFirmJur);
			if (!gqCodes.Any())
				return;
			foreach (long gqCode in gqCodes)
			{
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCode, "Створено запит за списком "));
			}
			foreach (long gqCode in gqCodes)
			{
				long formCode = ObjHelper.GetGovQry.GetCurrentFormCodeForType((int)RptQueryType.ReceiveUnlocked, _Ctx.IsFirmJur);
				ObjHelper.GetGovQry.InsertQry((int)_Ctx.FirmCode, ZFormPart.None, DateTime.Now, DateTime.Now, null, null, gqCode, null, formCode);

				ObjHelper.GetGovQry.UpdateNaklAccDateReqInGovQry(gqCode);

				var govAddrBookId = _Sett.GovAddrBookId;
				// A missing recipient is logged once per request, and that request stays
				// registered but unsent.
				if (govAddrBookId <= 0)
				{
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Не може бути визначено отримувача інформаційної довідки"));
				}
				else
				{
					try
					{
						using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(gqCode))
						{
							if (RepSender.SendDocumentList(_Ctx, new List<ZDocumentImplData> { doc }, SubSystems.OperationalOutput, govAddrBookId, ZFormPart.None))
							{
								OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCode, "Запит підписано і відправлено "));
							}
							else
							{
								// Same rollback as in CompareForDate: release the block if held,
								// ignoring errors, then delete the document and its registration.
								try
								{
									if (ObjHelper.GetReps.GetRstDocPropInfo(gqCode, (int)_Ctx.IdUser).IsBlocked)
										DMFEnvironment.GetObject<ZvitInterface.IBlockResource>().ReleaseResource(ObjHelper.GetBlockedResource.GetDocResourceID(gqCode));
								}
								catch
								{
								}
								ObjHelper.GetReps.DeleteDocument(gqCode);
								ObjHelper.GetGovQry.DeleteQryByCardcode(gqCode);
								OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, default(long?), "Запит не вдалося відправити"));
								continue;
							}
						}
					}
					catch (Exception e)
					{
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Сталася помилка: " + e.ToString()));
					}
				}
			}
			// Marks every row of the date as checked by list once requests were built. This
			// happens whether or not each send succeeded.
			foreach (DataRow row in dt.Rows)
			{
				RTFDocRoute ISfilltypes = row[ISFILL] != DBNull.Value ? (RTFDoc.RTFDocRoute)Convert.ToInt32(row[ISFILL]) : 0;
				ObjHelper.GetComparison.UpdateCHKBYLIST(_Ctx.FirmCode, date, false, false, ISfilltypes);
			}

		}

		/// <summary>
		/// Sends the follow-up SMKOR queries of the given type, which Run passes as 8 or 1. The
		/// request list comes from existing SMKOR answers.
		/// </summary>
		private void SendReqCheck(int qryType)
		{
			List<long> reqCodes = new List<long>();
			// With resending off, the interval passed is 0.
			int timeInterval = _Sett.SendAgainIsSet ? _Sett.SendAgainTimeInterval : 0;
			reqCodes = ObjHelper.GetReps.GetRequestByExistAnswerSMKOR(_Ctx.FirmCode, _Ctx.IdUser, _Ctx.IsFirmJur, qryType, timeInterval, out bool isActual);

			// When the source reports current information, nothing is registered or sent.
			if (isActual)
			{
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, $"Запит СМКОР{(qryType == (int)RptQueryType.SMKORByList ? " типу 'За списком'" : ", перевірка стану ПН та РК")} не було сформовано та відправлено по причині наявності актуальної інформації по вибраним параметрам"));
				return;
			}

			if (reqCodes.Count < 1)
			{
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, $"Відсутні дані для формування СМКОР запитів в ЄРПН, {(qryType == (int)RptQueryType.SMKORByList ? "перевірити стан" : "отримати розблоковані")} ПН та РК"));
				return;
			}

			// The form code and the recipient are resolved once, before the loop. A missing
			// recipient returns before any query is registered.
			long formCode = ObjHelper.GetGovQry.GetCurrentFormCodeForType(qryType, _Ctx.IsFirmJur);
			var govAddrBookId = _Sett.GovAddrBookId;
			if (govAddrBookId <= 0)
			{
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Не може бути визначено отримувача інформаційної довідки"));
				return;
			}

			foreach (long gqCode in reqCodes)
			{
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCode, $"Створено запит СМКОР, перевірка стану ПН та РК"));
				ObjHelper.GetGovQry.InsertQry((int)_Ctx.FirmCode, ZFormPart.None, DateTime.Now, DateTime.Now, null, null, gqCode, null, formCode);
				ObjHelper.GetGovQry.UpdateNaklAccDateReqInGovQry(gqCode);

				try
				{
					using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(gqCode))
					{
						if (RepSender.SendDocumentList(_Ctx, new List<ZDocumentImplData> { doc }, SubSystems.OperationalOutput, govAddrBookId, ZFormPart.None))
						{
							OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCode, $"Запит підписано і відправлено "));
						}
						else
						{
							try
							{
								if (ObjHelper.GetReps.GetRstDocPropInfo(gqCode, (int)_Ctx.IdUser).IsBlocked)
									DMFEnvironment.GetObject<ZvitInterface.IBlockResource>().ReleaseResource(ObjHelper.GetBlockedResource.GetDocResourceID(gqCode));
							}
							catch
							{
							}
							ObjHelper.GetReps.DeleteDocument(gqCode);
							ObjHelper.GetGovQry.DeleteQryByCardcode(gqCode);
							OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, default(long?), "Запит не вдалося відправити"));
							continue;
						}
					}
				}
				catch (Exception e)
				{
					OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Сталася помилка: " + e.ToString()));
					continue;
				}
			}
		}

		/// <summary>
		/// Builds one request from risk answers that have no matching record in a date window, then
		/// registers and sends it.
		/// </summary>
		private void CompareByRiskAnsw()
		{
			DateTime dtEnd, dtBeg;

			// The window end is the day after the chosen end date. With neither date setting used
			// and today D, the window runs from D 00:00 to D+1 00:00, covering one day.
			dtEnd = (_Sett.UseDateEnd ? _Sett.RstEndDate.Date : DateTime.Today).AddDays(1);
			dtBeg = _Sett.UseDateBeg ? _Sett.RstStartDate.Date : dtEnd.AddDays(-1);

			OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, default(long?), string.Format("Звірка з дати {0} по дату {1}", dtBeg, dtEnd)));
			
			string messageErr = string.Empty;
			long gqCodeNew = 0;

			var riskAnswCodes = ObjHelper.GetReps.GetRiskAnswWithoutNakl(_Ctx.FirmCode, dtBeg, dtEnd);
			(_, messageErr, gqCodeNew) = ObjHelper.GetReps.GetRequestNaklRegInDPAByRiskAnsw(riskAnswCodes, _Ctx.FirmCode, _Ctx.IsFirmJur, _Ctx.IdUser, oper: false, specOwnership: true, ref messageErr, ref gqCodeNew);

			// A returned code of 0 means no request was built, and nothing is logged or
			// registered.
			if (gqCodeNew == 0)
			{
				return;
			}
			OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCodeNew, string.Format("Створено запит на дату {0}", dtEnd.ToShortDateString())));
			long formCode = ObjHelper.GetGovQry.GetCurrentFormCodeForType((int)RptQueryType.ReceiveUnlocked, _Ctx.IsFirmJur);
			ObjHelper.GetGovQry.InsertQry((int)_Ctx.FirmCode, ZFormPart.None, DateTime.Now, DateTime.Now, null, null, gqCodeNew, null, formCode);

			ObjHelper.GetGovQry.UpdateNaklAccDateReqInGovQry(gqCodeNew);
			var govAddrBookId = _Sett.GovAddrBookId;
			// The query is already registered at this point, so a missing recipient leaves it
			// unsent.
			if (govAddrBookId <= 0)
			{
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Не може бути визначено отримувача інформаційної довідки"));
				return;
			}

			try
			{
				using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(gqCodeNew))
				{
					if (RepSender.SendDocumentList(_Ctx, new List<ZDocumentImplData> { doc }, SubSystems.OperationalOutput, govAddrBookId, ZFormPart.None))
					{
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, gqCodeNew, "Запит підписано і відправлено "));
					}
					else
					{
						// Same rollback as the other senders: release the block if held, ignoring
						// errors, then delete the document and its registration.
						try
						{
							if (ObjHelper.GetReps.GetRstDocPropInfo(gqCodeNew, (int)_Ctx.IdUser).IsBlocked)
								DMFEnvironment.GetObject<ZvitInterface.IBlockResource>().ReleaseResource(ObjHelper.GetBlockedResource.GetDocResourceID(gqCodeNew));
						}
						catch
						{
						}
						ObjHelper.GetReps.DeleteDocument(gqCodeNew);
						ObjHelper.GetGovQry.DeleteQryByCardcode(gqCodeNew);
						OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, default(long?), "Запит не вдалося відправити"));
						return;
					}
				}
			}
			catch (Exception e)
			{
				OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, "Сталася помилка: " + e.ToString()));
				return;
			}
		}

		/// <summary>
		/// Must be called before Run. The settings are cast to AutoComparisonERPN here.
		/// </summary>
		public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
		{
			this._MonitorType = monitorType;
			this._Sett = (AutoComparisonERPN)sett;
			this._Ctx = context;
		}

		public AutoProcItemSettBase Settings
		{
			get { return _Sett; }
		}

		/// <summary>
		/// Asks for signing only in the operational-output subsystem and does not allow a stamp
		/// alone.
		/// </summary>
		public PreStartResult PreStartAndGatherSignNeeds()
		{
			return new PreStartResult
			{
				SignSubSys = new List<ZFormPartSubSys> { ZFormPartSubSys.OperationalOutput },
				CanUseStampOnly = false,
			};
		}

		public bool PreStart()
		{
			return true;
		}

		private List<IMailRcvModifiedItem> _ModifiedDocs = new List<IMailRcvModifiedItem>();
		public List<IMailRcvModifiedItem> ModifiedDocs
		{
			get { return _ModifiedDocs; }
			set { _ModifiedDocs = value; }
		}

		public Type MonitorType
		{
			get { return _MonitorType; }
		}

		public bool NeedRefreshMonitor
		{
			// Always asks for the monitor to be refreshed after processing.
			get { return true; }
		}

		private LogEnum _LogEnumName = LogEnum.AutoComparisonERPN;
		public LogEnum LogEnumName
		{
			get { return _LogEnumName; }
			set { _LogEnumName = value; }
		}

		#region Logging routines

		/// <summary>
		/// Ignores a call if either argument is null. Otherwise it raises LoggerEvent and writes a
		/// debug log entry with a fixed prefix. Entries with empty text are still raised, but no
		/// debug entry is written for them.
		/// </summary>
		public void OnSaveLogEvent(IAutoProcItem procItem, ZvitInterface.AutoProcessLoggerEventArgs args)
		{
			if (procItem == null || args == null) return;
			if (LoggerEvent != null) LoggerEvent(procItem, args);
			if (!string.IsNullOrEmpty(args.Text)) Logger.LogDebug("AutoComparisonERPNProcItem.OnSaveLogEvent", "Автоматична звірка з ЄРПН#" + args.Text);
		}

		/// <summary>
		/// Only raises StatusEvent; it writes nothing to the debug log.
		/// </summary>
		public void OnUpdateStatusEvent(IAutoProcItem procItem, ZvitInterface.AutoProcessLoggerEventArgs args)
		{
			if (procItem == null || args == null) return;
			if (StatusEvent != null) StatusEvent(procItem, args);
		}
		#endregion
		/// <summary>
		/// Reports the running total against the step count fixed at the start of Run.
		/// </summary>
		public void AddToProcessedCnt(int cnt)
		{
			_ProcessedDatesCount += cnt;
			if (ProgressEvent != null)
			{
				ProgressEvent(null, new ZvitInterface.ProgressEventArgs { Cur = _ProcessedDatesCount, Max = _AllDatesCount });
			}
		}

		#region region Ресурсы

		/// <summary>
		/// Format arguments: {0} is msgTypeDate or msgTypeList, {1} is the date, and {2} is the
		/// SMKOR prefix with its trailing space, or null. msgNoInfo uses only {0} and {1}.
		/// </summary>
		private const string msgIsActual = "Запит {2}типу '{0}' за дату {1} не було сформовано та відправлено по причині наявності актуальної інформації по вибраним параметрам";
		private const string msgTypeDate = "На дату";
		private const string msgTypeList = "За списком";
		private const string msgNoInfo = "Запит типу '{0}' за дату {1} не було сформовано та відправлено по причині відсутності інформації для формування запиту";
		#endregion
	}
}
