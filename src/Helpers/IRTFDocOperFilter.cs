/*
 * Reports by bool whether a special action was set for a document. The ref text and caption
 * arguments must be assigned before the call and may come back changed.
 */
using ZvitInterface;
using ZvitData;
using ZvitShared.AutomaticProcessing;
using ZvitShared.Mechanics;
using ZvitShared.Mechanics.AutomaticProcessing.Services;

namespace ZvitShared.Helpers
{
	public interface IRTFDocOperFilter
	{
        bool SetSpecialActionIfNeeded(ZDocumentImplData docData, DocSendStt sendStt, DocStatus docStatus, ref string actionText, ref string actionCaption);
	}
}
