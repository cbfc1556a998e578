/*
 * Specializes SpecOpLikeHandler for a Ctx without changing behaviour: CanUseSpecOp just returns
 * whatever the base class decides.
 */
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Services
{
    internal class SDOHandler : SpecOpLikeHandler
    {
        public SDOHandler(Ctx ctx) : base(ctx)
        { }

        public override SpecOpUse CanUseSpecOp(MailAddrType addrType) => base.CanUseSpecOp(addrType);
    }
}
