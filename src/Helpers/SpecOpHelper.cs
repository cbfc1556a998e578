/*
 * Asks a new SDOHandler built on the context whether special operations can be used for the
 * SerOperator address type. The handler's answer is returned, and its error kind and message are
 * passed back through the out parameters.
 */
using ZvitInterface.RTFDoc;
using ZvitShared.Services;
using ZvitInterface;
using ZvitInterface.Mail;
using static ZvitData.CertDS;
using ZvitShared.GUIDispatchers;
using System.Windows.Forms;
using DMF.Document;

namespace ZvitShared.Helpers
{
    public class SpecOpHelper
    {
        public static SpecOpUse CanUseSpecOp(Ctx lx, out SDOConnectErrKind errKind, out string errMessage)
        {
            SDOHandler handler = new SDOHandler(lx);
            return handler.CanUseSpecOp(MailAddrType.SerOperator, out errKind, out errMessage);
        }
    }
}
