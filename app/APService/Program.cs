using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using DMF.Config;
using DMF.Transport;
using Mono.Unix;
using Mono.Unix.Native;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitShared.Config;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace APService
{
    /// <summary>
    /// The automatic-processing service: sets up the environment as ZServiceHost.Run does, publishes
    /// APServiceControl to this machine's clients, resumes the processing saved by the last start and runs
    /// until Ctrl+C or SIGTERM. Arguments: [-d database-name].
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
                DMFEnvironment.CurrEnvironment.Provider.OnlyLocal = true;
                Connect(ServiceUtl.ParseParams(args));

                Logger.LogDir = Path.Combine(DataFolders.AppData, "LOG");
                Logger.LogPrefix = "APService";
                Logger.LogLevel = ConfigNew.LogLevel;
                Logger.Start();

                UniCryptWrapper.Init(null, null, false);

                var formatter = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
                IDictionary props = new Hashtable
                {
                    ["name"] = ConfigNew.ServiceName,
                    ["port"] = ConfigNew.Port,
                    ["bindTo"] = string.IsNullOrEmpty(ConfigNew.BindTo) ? "127.0.0.1" : ConfigNew.BindTo
                };
                ChannelServices.RegisterChannel(new TcpServerChannel(props, formatter), false);

                var control = new APServiceControl();
                // The object name the clients' ObjectProvider asks for.
                RemotingServices.Marshal(control, typeof(IAPServiceControl).FullName, typeof(IAPServiceControl));
                // The session id and the configuration hash are the instance's own: it stays published for good
                // (Mono takes a zero lease time as expired, not as endless).
                ((ILease)RemotingServices.GetLifetimeService(control)).Register(new KeepAlive());
                Logger.LogInfo("APService", string.Format("Listening on {0}:{1}", props["bindTo"], ConfigNew.Port));

                control.StartFromPermanentConfig();

                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

                // The saved configuration stays, so the next launch resumes the processing.
                if (control.State == AutoProcState.Work)
                    control.Stop(new OperationInitiator { UserId = -1, UserName = "Зупинка служби", MachineName = Environment.MachineName, OperTime = DateTime.UtcNow }, false);
                Logger.LogInfo("APService", "Stopped");
                return 0;
            }
            catch (Exception exc)
            {
                Logger.LogException("APService", exc);
                Console.Error.WriteLine(exc);
                return 1;
            }
        }

        /// <summary>
        /// Connects to the database named by -d, else to the first one the connect knows, unless it is
        /// connected already.
        /// </summary>
        private static void Connect(System.Collections.Generic.Dictionary<string, string> prms)
        {
            IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
            string dsn;
            prms.TryGetValue("d", out dsn);
            if (connect.Connected && dsn == null)
                return;

            foreach (ConnectionInfo conn in connect.Connections)
                if (dsn == null || string.CompareOrdinal(conn.Name, dsn) == 0)
                {
                    dsn = conn.Name;
                    try
                    {
                        connect.Connect(conn);
                    }
                    catch (Npgsql.PostgresException e) when (e.SqlState == Npgsql.PostgresErrorCodes.InvalidCatalogName)
                    {
                        // the configured database, listed first whether or not the server has it, is absent
                    }
                    break;
                }

            if (!connect.Connected)
                throw new Exception("Couldn't connect to the database " + dsn);
        }

        private sealed class KeepAlive : ISponsor
        {
            public TimeSpan Renewal(ILease lease)
            {
                return lease.InitialLeaseTime;
            }
        }
    }
}
