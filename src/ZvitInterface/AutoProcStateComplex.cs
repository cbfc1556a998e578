using System;

namespace ZvitInterface
{
	/// <summary>
	/// State of one organisation's automatic processing as a client sees it.
	/// </summary>
	[Serializable]
	public class AutoProcStateComplex
	{
		public AutoProcState State { get; set; }
		public OperationInitiator LastOperationInitiator { get; set; }
		public StateEventSubscriber SubscriptionStates { get; set; }
	}
}
