/*
 * Specializes SpecOpLikeHandler so CanUseSpecOp returns SpecOpUse.NoUseMail for every address type
 * and never asks the base class.
 */
using DMF.Document;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Services
{
    internal class SpecOpHandler : SpecOpLikeHandler
    {
        public SpecOpHandler(Ctx ctx): base (ctx)
        { }

        public override SpecOpUse CanUseSpecOp(MailAddrType addrType) => SpecOpUse.NoUseMail;
    }
}
