using ZvitInterface;

namespace ZvitShared.Helpers
{
    public abstract partial class Ctx
    {
        /// <summary>
        /// The address dialog for one address type, preselected on the given part (form part, or
        /// the recipient's code where the caller knows no part); no certificate is required.
        /// </summary>
        public ZvitData.MailAddrBookDS.ADDRBOOKRow ShowSelAddr(MailAddrType addrType, int PartNum)
        {
            return ShowSelAddr(addrType, PartNum, false);
        }
    }
}
