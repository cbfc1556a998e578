/*
 * Declares the document-flow operations that act on a firm's document cards and look up their
 * current exchange code.
 */
namespace ZvitDocFlowInterface.Rst
{
	using ZvitInterface;
	using ZvitInterface.DocFlow;
	using ZvitInterface.RTFDoc;

	/// <summary>
	/// Documents in the document flow.
	/// </summary>
	public interface IDFDocs
	{
		void DirectAddToInProc(long[] cardCodes, long firmCode, int route, int mode);
		/// <summary>
		/// The result is nullable, so callers must handle getting no exchange code back.
		/// </summary>
		DFXchgCode? GetCurXchgCode(long firmCode, long cardCode, SDoc sDoc, RTFDocRoute route);
	}
}
