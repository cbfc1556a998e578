/*
 * Declares two small contracts: an internal check of whether keys are uploaded for an organisation
 * id, and a public lookup of a service name by interface name.
 */
using ZvitData;
using ZvitInterface;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;
using ZvitShared.MailFiltering;
using ZvitDocFlowInterface;
using ZvitShared.AutomaticProcessing;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    #region Interfaces

    interface IConfigurable
    {
        bool AreKeysUploaded(long idOrg);
    }

    public interface IZServiceHost
    {
        string GetServiceName(string ifaceName);
    }

    #endregion
}
