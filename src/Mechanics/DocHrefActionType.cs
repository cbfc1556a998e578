/*
 * Both enums start at 1, so a default 0 names no member.
 */
namespace ZvitShared.Mechanics
{
    public enum DocHrefActionType
    {
        Approve = 1,
        Sign = 2,
        Reply = 3,
        Send = 4
    }

    public enum NaklSendOption
    {
        Gov = 1,
        Partner = 2,
        PartnerWithSpecOpPushing = 3
    }
}
