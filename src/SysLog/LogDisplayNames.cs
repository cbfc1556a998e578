/*
 * Eight members with implicit values, Client 0 through Backup 7.
 */
namespace ZvitShared.SysLog
{
    public enum LogDisplayNames
    {
        Client, 
        APService,
        AppServer,
        Update,
        WebApi,
        Planner,
        Mail,
        Backup
    }
}
