/*
 * Bundles two wait handles, a stop-immediately handler and a list of modified mail items into one
 * object.
 */
using System.Collections.Generic;
using System.Threading;
using ZvitShared.MailFiltering;

namespace ZvitShared.AutomaticProcessing.Processors
{
	internal class ProcSendThrParamBase
	{
		public AutoResetEvent BeginSendWaitHandle { get; set; }
		public ManualResetEvent SendWaitHandle { get; set; }
		public ProcStopImmediatelyEventHandler StopImmediatelyEventHandler { get; set; }
		/// <summary>
		/// Starts empty rather than null, so callers can add items at once.
		/// </summary>
		public List<IMailRcvModifiedItem> ModifiedDocs = new List<IMailRcvModifiedItem>();
	}
}
