/*
 * Runs a service host that another process reaches over .NET Remoting. Run reads its parameters,
 * sets up the DMF environment for local or remote mode, and can connect to a named database. It
 * registers itself and the configured service types as singletons, opens an IPC channel named
 * after the "default" parameter, and signals a named event. It then blocks until a second named
 * event is signalled, so both events must already exist when the host opens them. GetServiceName
 * maps an interface name to the name under which its service was registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Threading;
using System.Xml;

using DMF.Client;
using DMF.Config;
using DMF.Transport;

using ZvitInterface;
using ZvitInterface.Utl;
using ZvitInterface.UniCrypt;

using ZvitShared.Config;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    public class ZServiceHost : MarshalByRefObject, IZServiceHost
    {
        public static void Run(string[] prms)
        {
            try
            {
                var dicPrms = ServiceUtl.ParseParams(prms);

                string port;
                // "default" supplies the name from which the channel, the IPC port and both event
                // names are derived; without it the host refuses to start.
                if (!dicPrms.TryGetValue("default", out port))
                    throw new Exception("Channel name is not passed to the service.");

                DMF.Config.CurrentConfig.LoadConfig(DMF.Config.AppConfig.IFacesConfigFile);

                string servers;
                // "srv" switches the environment to client mode against the given servers; without
                // it the provider works locally only.
                if (dicPrms.TryGetValue("srv", out servers))
                {
                    DMFEnvironment.IsClient = true;
                    ((IDictionary<string, object>)DMFEnvironment.CurrEnvironment)["remote_server"] = servers;
                    DMFEnvironment.CurrEnvironment.Provider.OnlyLocal = false;
                }
                else
                    DMFEnvironment.CurrEnvironment.Provider.OnlyLocal = true;

                string master_port;
                if (dicPrms.TryGetValue("m", out master_port))
                {
                    // config\ezvit.client.config is preferred, and ezvit.exe.config is the
                    // fallback.
                    string appСfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config\\ezvit.client.config");
                    if (!File.Exists(appСfg))
                        appСfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ezvit.exe.config");

                    XmlDocument doc = new XmlDocument();
                    XmlUtils.Load(doc, appСfg);
                    XmlNode appSetNode = doc.SelectSingleNode("/configuration/applicationSettings/ezvit.Properties.Settings/setting[@name='RemoteServer']");
                    // The RemoteServer setting is used when present, taking the text of the
                    // setting's first child element; otherwise the address is this machine plus
                    // the m value, so m=5000 on host PC1 gives "PC1:5000".
                    DMFEnvironment.CurrEnvironment.Provider.MainServiceAddr = appSetNode != null ? appSetNode.FirstChild.FirstChild.Value : Environment.MachineName + ":" + master_port;
                    ((IDictionary<string, object>)DMFEnvironment.CurrEnvironment)["main_service"] = DMFEnvironment.CurrEnvironment.Provider.MainServiceAddr;
                    int channelProtocol = 0;
                    // A missing or non-numeric ChannelProtocol leaves
                    // DMFEnvironment.ChannelProtocol unchanged.
                    if (int.TryParse(doc.SelectSingleNode("/configuration/applicationSettings/ezvit.Properties.Settings/setting[@name='ChannelProtocol']")?.FirstChild?.FirstChild?.Value ?? "", out channelProtocol))
                        DMFEnvironment.ChannelProtocol = channelProtocol;
                }

                if (master_port != null || servers != null)
                {
                    // An address such as "srv:7000" sets host "srv" and port 7000. An address
                    // without a colon sets neither, and a non-numeric port part makes
                    // Convert.ToInt32 throw.
                    var hostInfo = DMFEnvironment.CurrEnvironment.Provider.MainServiceAddr.Split(':');
                    if (hostInfo.Length > 1)
                    {
                        ((IDictionary<string, object>)DMFEnvironment.CurrEnvironment)["host"] = hostInfo[0];
                        ((IDictionary<string, object>)DMFEnvironment.CurrEnvironment)["port"] = Convert.ToInt32(hostInfo[1]);
                    }

                    // needStdProtocol becomes true only when Client.Start succeeds, and then the
                    // core proxy is used. When Start throws, ConfigServer.RegisterChannel is tried
                    // instead, and its own failures are ignored.
                    bool needStdProtocol = false;
                    try
                    {
                        DMF.Client.Client.Start();

                        DMFEnvironment.UseCoreProxy = true;
                        needStdProtocol = true;
                    }
                    catch
                    {
                    }

                    if (!needStdProtocol)
                        try { ConfigServer.RegisterChannel(); } catch { }
                }

                string dsn;
                if (dicPrms.TryGetValue("d", out dsn))
                {
                    IStartupConnect iStartupConnectImpl = DMFEnvironment.GetObject<IStartupConnect>();
                    // Only multi-database setups are handled: the first connection whose name
                    // matches the d value ordinally is used, and no match or a failed connect
                    // aborts startup. For a single database the d value has no effect.
                    if (iStartupConnectImpl.IsMultiDB)
                    {
                        foreach (ConnectionInfo conn in iStartupConnectImpl.Connections)
                            if (string.CompareOrdinal(conn.Name, dsn) == 0)
                            {
                                iStartupConnectImpl.Connect(conn);
                                break;
                            }

                        if (!iStartupConnectImpl.Connected)
                            throw new Exception("Couldn't connect by the DSN name: " + dsn);
                    }
                }

                // OpenExisting throws when the event does not exist, so startup aborts before
                // anything is registered or any channel exists.
                EventWaitHandle createEvent = EventWaitHandle.OpenExisting(port + "-get-in-out");

                // Registers this class as the "Host" singleton so that clients can call
                // GetServiceName.
                RemotingConfiguration.RegisterWellKnownServiceType(new WellKnownServiceTypeEntry(typeof(ZServiceHost), "Host", WellKnownObjectMode.Singleton));

                var serviceHostCfg = ZServiceHostCfg.GetConfig();
                var services = serviceHostCfg.Services;

                Logger.LogDir = Path.Combine(DataFolders.AppData, "LOG");
                Logger.LogPrefix = "ZServiceHost";
                Logger.LogLevel = (LogLevel)serviceHostCfg.LogLevel;
                Logger.Start();

                //  регистрация .net remoting объектов служб
                foreach (var item in services)
                    RemotingConfiguration.RegisterWellKnownServiceType(new WellKnownServiceTypeEntry(Type.GetType(item.TypeName), item.ServiceName, WellKnownObjectMode.Singleton));

                //  регистрация .net remoting канала службы
                BinaryServerFormatterSinkProvider binSinkProvider = new BinaryServerFormatterSinkProvider();
                // Full lets the binary formatter deserialize types that the default Low level
                // rejects, such as object references passed in by clients.
                binSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
                var channelProps = new Dictionary<string, object>();
                channelProps["name"] = "channel." + port;
                channelProps["portName"] = "connector." + port;
                // With authorizedGroup set to the current Windows account, only that account may
                // connect; for example, port "42" gives the IPC port "connector.42".
                channelProps["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
                ChannelServices.RegisterChannel(new IpcServerChannel(channelProps, binSinkProvider), false);

                UniCryptWrapper.Init(null, null, false);

                // First signal: the services are registered and the channel is listening.
                createEvent.Set();

                EventWaitHandle destroyEterr = EventWaitHandle.OpenExisting(port + "-pre-get-out");
                // Blocks until another process signals "<port>-pre-get-out"; the second Set on the
                // same event then acknowledges shutdown.
                destroyEterr.WaitOne();

                createEvent.Set();
            }
            finally
            {
                // Client state is cleared on every exit, including startup failures.
                DMF.Client.Client.StopAndClear();
            }
        }

        /// <summary>
        /// Reads the configuration on every call and compares names ordinally, so the match is
        /// case-sensitive; null means no service is configured for the interface.
        /// </summary>
        public string GetServiceName(string ifaceName)
        {
            foreach (var item in ZServiceHostCfg.GetConfig().Services)
                if (string.CompareOrdinal(item.IfaceName, ifaceName) == 0)
                    return item.ServiceName;

            return null;
        }
    }
}
