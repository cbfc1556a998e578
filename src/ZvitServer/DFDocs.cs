using System;
using DMF.Config;
using ZvitDocFlowInterface.Rst;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	/// <summary>
	/// The documents in the document flow's queue of documents in process (DFINPROC, kept by <see cref="Reps"/>).
	/// </summary>
	public class DFDocs : IDFDocs
	{
		/// <summary>
		/// Puts the cards in process on the route: the first exchange the organisation's flow sets for the card's
		/// kind on it, in the mode given (the flow's own mode when the default is given).
		/// </summary>
		public void DirectAddToInProc(long[] cardCodes, long firmCode, int route, int mode)
		{
			IReps reps = ObjHelper.GetReps;
			foreach (long card in cardCodes)
			{
				SDoc sDoc = Reps.CardKind(card);
				DFXchgCode code = DFXchgCode.None;
				NNXchgMode flowMode = NNXchgMode.Default;
				DMFEnvironment.GetObject<IDFDocParams>().GetFirstXchgCode(firmCode, sDoc, (RTFDocRoute)route, ref code, ref flowMode);
				reps.DirectAddToInProc(new[] { card }, firmCode, code, mode == (int)NNXchgMode.Default ? flowMode : (NNXchgMode)mode);
			}
		}

		/// <summary>The current exchange of the organisation's card; null when the card is not in process.</summary>
		public DFXchgCode? GetCurXchgCode(long firmCode, long cardCode, SDoc sDoc, RTFDocRoute route)
		{
			object code = StartupConnect.Db.Scalar("SELECT XCHGCODE FROM DFINPROC WHERE CARDCODE = @p0 AND IDORG = @p1 AND ENDED = 0 ORDER BY CODE LIMIT 1", cardCode, firmCode);
			return code == null ? (DFXchgCode?)null : (DFXchgCode)Convert.ToInt32(code);
		}
	}
}
