/*
 * Three signing operation kinds with implicit values 0, 1 and 2.
 */
namespace ZvitShared.MailFiltering.Filters
{
    public enum SignOper
    {
        OPER_QUEST,
        OPER_SPONSE,
        OPER_POST
    }
}
