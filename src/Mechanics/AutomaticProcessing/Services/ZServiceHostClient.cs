/*
 * Starts a separate ZServiceHost.exe process and reaches the services it hosts over IPC remoting.
 * Each instance takes a new GUID that names its client channel, the host's port and two named
 * events, so each client has its own host. GetObject connects on first use or after Dispose, asks
 * the host for the published name of T and returns a proxy at that URL. Connect launches the
 * process and waits up to 100 seconds for the get-in-out event. Dispose sets pre-get-out, waits up
 * to 3 seconds for get-in-out and kills the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using DMF.Config;
using ZvitInterface;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    public class ZServiceHostClient
    {
        /// <summary>
        /// Serialises GetObject and Dispose, so a reconnect and a teardown never interleave.
        /// </summary>
        private object _syncObject = new object();

        private string _SrvId;
        private Process _ServProcess;
        private bool _ChannelRegistered;
        private EventWaitHandle _EvtGetInOut;
        private EventWaitHandle _EvtPreGetOut;
        private IZServiceHost _Host;
        /// <summary>
        /// Counts connects; Dispose compares it to avoid tearing down a host started after that
        /// Dispose call began.
        /// </summary>
        private int _ReconnectCnt = 0;

        public ZServiceHostClient()
        {
            _SrvId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Reg service, if there was no service try to start one, return object reference
        /// </summary>
        public T GetObject<T>() where T : class
        {
            lock (_syncObject)
            {
                if (_Host == null)
                {
                    Connect();
                }

                // The host maps the interface's type name to the name the service is published
                // under on the connector port.
                string svcName = _Host.GetServiceName(typeof(T).Name);

                var remoteObject = Activator.GetObject(typeof(T),
                  String.Format("ipc://{0}/{1}", "connector." + _SrvId, svcName));

                return remoteObject as T;
            }
        }

        /// <summary>
        /// Starts .ZServiceHost.exe process or wait untill it registered necessary services 
        /// </summary>
        private void Connect()
        {
            CheckRegisterChannel();

            // Create-Reset -get-in-out event
            bool createdNew;
            // The events are created once per client and reset on later connects, so the wait
            // below needs a new signal from the new process.
            if (_EvtGetInOut == null)
                _EvtGetInOut = new EventWaitHandle(false, EventResetMode.ManualReset, _SrvId + "-get-in-out", out createdNew);
            else
                _EvtGetInOut.Reset();

            // Create Reset-pre-get-out event
            if (_EvtPreGetOut == null)
                _EvtPreGetOut = new EventWaitHandle(false, EventResetMode.ManualReset, _SrvId + "-pre-get-out", out createdNew);
            else
                _EvtPreGetOut.Reset();

            // Start service host
            var basePath = DMFEnvironment.CurrEnvironment.ContainsKey("server_bin_path") ? DMFEnvironment.CurrEnvironment["server_bin_path"].ToString() : AppDomain.CurrentDomain.BaseDirectory;

            var args = new List<string>();
            args.Add(_SrvId);
            // -m receives the main service address with everything up to and including the first
            // colon removed.
            if (!string.IsNullOrEmpty(DMFEnvironment.CurrEnvironment.Provider.MainServiceAddr))
            {
                args.Add("-m");
                args.Add(DMFEnvironment.CurrEnvironment.Provider.MainServiceAddr.Substring(DMFEnvironment.CurrEnvironment.Provider.MainServiceAddr.IndexOf(':') + 1));
            }

            var startupConnect = DMFEnvironment.GetObject<IStartupConnect>();

            // A database name is passed only when the startup connection is multi-database and
            // currently connected.
            if (startupConnect.IsMultiDB && startupConnect.Connected)
            {
                args.Add("-d");
                args.Add(startupConnect.CurrentConnect.Name);
            }
            
            if (!DMFEnvironment.CurrEnvironment.Provider.OnlyLocal && DMFEnvironment.CurrEnvironment.ContainsKey("remote_server"))
            {
                object remoteServer = DMFEnvironment.CurrEnvironment["remote_server"];
                if (remoteServer != null && remoteServer.ToString() != string.Empty)
                {
                    args.Add("-srv");
                    args.Add("\"" + remoteServer.ToString() + "\"");
                }
            }

            // Arguments are joined with plain spaces, so only the remote server value is protected
            // by quotes.
            _ServProcess = Process.Start(Path.Combine(basePath, "ZServiceHost.exe"), string.Join(" ", args.ToArray()));

            // Wait service receive out parameter
            if (!_EvtGetInOut.WaitOne(100000))
                throw new TimeoutException();

            // The host object is always reached at the fixed name Host on this client's connector
            // port.
            _Host = Activator.GetObject(
                typeof(IZServiceHost),
                String.Format("ipc://{0}/Host", "connector." + _SrvId)
            ) as IZServiceHost;

            _ReconnectCnt++;
        }

        private void CheckRegisterChannel()
        {
            // The client channel is registered once per instance, because registering the same
            // channel name again throws.
            if (!_ChannelRegistered)
            {
                BinaryClientFormatterSinkProvider clientProv = new BinaryClientFormatterSinkProvider();

                ChannelServices.RegisterChannel(new IpcClientChannel("client.channel." + _SrvId, clientProv), false);

                _ChannelRegistered = true;
            }
        }

        /// <summary>
        /// Set pre-get-out event, that singnal the service that wee need Ipc-Channel to free used assemblies and at exit end process
        /// </summary>
        public void Dispose()
        {
            // The counter is read before taking the lock. If GetObject reconnected while this call
            // waited, the newer host is left running.
            var lastReconnectCnt = _ReconnectCnt;
            lock (_syncObject)
            {
                if (_ReconnectCnt > lastReconnectCnt)
                {
                    // Client was reconnected from the last Dispose() methods call
                    return;
                }

                // get-in-out is reset before pre-get-out is set, so the 3-second wait below only
                // ends on a fresh signal or timeout.
                if (_EvtGetInOut != null)
                    _EvtGetInOut.Reset();

                if (_EvtPreGetOut != null)
                    _EvtPreGetOut.Set();

                if (_ServProcess != null)
                {
                    try
                    {
                        if (_EvtGetInOut != null)
                            _EvtGetInOut.WaitOne(3000);

                        // A process still running after the wait is killed and released. Any error
                        // in this block is swallowed.
                        if (!_ServProcess.HasExited)
                        {
                            _ServProcess.Kill();
                            _ServProcess.Dispose();
                            _ServProcess = null;
                        }
                    }
                    catch { }
                }

                // Clearing _Host makes the next GetObject call Connect and start a new host.
                _Host = null;
            }
        }
    }
}
