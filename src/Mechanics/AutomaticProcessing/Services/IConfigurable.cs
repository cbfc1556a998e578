using ZvitData;
using ZvitInterface;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;
using ZvitShared.MailFiltering;
using ZvitDocFlowInterface;
using ZvitInterface.CashRegister;
using ZvitInterface.Data;
using ZvitInterface.Logger;
using ZvitInterface.Message;
using ZvitInterface.RegsXml;
using ZvitInterface.Util.Serializer;
using ZvitInterface.ZDocument;
using ZvitInterface.ZDocument.Json;
using ZvitInterface.ZDocument.Json.Serializer;
using ZvitInterface.ZDocument.Json.Serializer.Single;
using ZvitShared.AutomaticProcessing;
using ZvitShared.ExciseDecode;
using ZvitShared.Mechanics.AutomaticProcessing.Services.Messages;
using ZvitShared.UserSettings;
using static ZvitInterface.RTFDoc;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    #region Interfaces

    /// <summary>
    /// Reports whether the signing keys of the organisation are uploaded.
    /// </summary>
    interface IConfigurable
    {
        bool AreKeysUploaded(long idOrg);
    }

    /// <summary>
    /// Maps an interface name to the name of the service that implements it.
    /// </summary>
    public interface IZServiceHost
    {
        string GetServiceName(string ifaceName);
    }

    #endregion
}
