/*
 * Extends the mail-receiving presenter contract with the list of auto-processing items, a context
 * object, EDK-related send and replace flags, and a receive schedule made of a list of day numbers
 * plus nullable start and end times.
 */
using System;
using System.Collections.Generic;
using ZvitInterface;
using ZvitData;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing
{
	public interface IAutoProcRunner : IRcvMailProcessorPresenter
	{
		AutoProcItemList AutoItemProcList { get; }
		Ctx Ctx { get; }
		bool DuplicateLogMessagesInStatus { get; set; }
		bool SendEDKCheckedOnly { get; set; }
		bool ReplaceWithEDKData { get; set; }
		List<int> RcvMailDays { get; set; }
		DateTime? TimeRcvMailStart { get; set; }
		DateTime? TimeRcvMailEnd { get; set; }
	}
}
