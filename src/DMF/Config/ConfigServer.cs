/*
 * Keeps at most one client remoting channel registered for the process, with one lock so that
 * registering and unregistering do not interleave.
 */
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;

namespace DMF.Config
{
	public static class ConfigServer
	{
		private static readonly object _Lock = new object();
		private static IChannel _Channel;

		/// <summary>
		/// (Re)registers the client remoting channel of DMFEnvironment.ChannelProtocol.
		/// </summary>
		public static void RegisterChannel()
		{
			lock (_Lock)
			{
				// Drops any earlier channel first, so a repeated call replaces it; the nested lock
				// is reentrant and does not block.
				UnregisterChannel();
				IDictionary props = new Hashtable { ["name"] = "dmf.client" };
				var formatter = new BinaryClientFormatterSinkProvider();
				// Protocol 1 gives HTTP, and any other value gives TCP.
				_Channel = DMFEnvironment.ChannelProtocol == 1 ? (IChannel)new HttpClientChannel(props, formatter) : new TcpClientChannel(props, formatter);
				ChannelServices.RegisterChannel(_Channel, false);
			}
		}

		public static void UnregisterChannel()
		{
			lock (_Lock)
			{
				if (_Channel != null)
					ChannelServices.UnregisterChannel(_Channel);
				_Channel = null;
			}
		}
	}
}
