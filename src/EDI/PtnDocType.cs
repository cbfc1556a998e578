/*
 * Two partner document kinds: Doc is 1 and Ans takes the next value, 2, which leaves 0 unnamed.
 */
using ZvitInterface;
using ZvitData;

using ZvitShared.Const;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering.Filters;

namespace ZvitShared.EDI
{
    public enum PtnDocType { Doc = 1, Ans }
}
