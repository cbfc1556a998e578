/*
 * Bundles the inputs and callbacks of a special-operator receive. Each delegate gets the params
 * object back, so a handler can read UserData without keeping its own state.
 */
using ZvitInterface;
using ZvitShared.Mechanics;

namespace ZvitShared.Services
{
	public delegate void SpecOpRcvProgressDelegate(SpecOpRcvParams p, int max, int value);
	public delegate void SpecOpRcvAddFileNameDelegate(SpecOpRcvParams p, ExchangeMsgWay exchangeMode, string fileName, RcvMethod method);

	/// <summary>
	/// Parameters of a receive from the special-operator server (SpecOpLikeHandler.Receive2).
	/// </summary>
	public class SpecOpRcvParams
	{
		public CertSk OrgCertSk { get; set; }
		public ISpecOp SpecOp { get; set; }
		public CheckStopReceiveDelegate NeedStopImmediately { get; set; }
		public object UserData { get; set; }
		public SpecOpRcvProgressDelegate OnProgress { get; set; }
		/// <summary>
		/// Called with the exchange way, file name and receive method of a received message.
		/// </summary>
		public SpecOpRcvAddFileNameDelegate OnAddReceivedMsgFileName { get; set; }
	}
}
