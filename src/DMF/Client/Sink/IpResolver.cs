/*
 * Picks this machine's IPv4 address from its network interfaces, in the order the system lists
 * them.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DMF.Client.Sink
{
	public static class IpResolver
	{
		/// <summary>
		/// The first IPv4 address of an active non-loopback interface, else 127.0.0.1.
		/// </summary>
		public static string GetLocalIp()
		{
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				// Down and loopback interfaces are skipped and IPv6 addresses are passed over, so
				// the loopback fallback means no other interface offered IPv4.
				if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
					if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
						return addr.Address.ToString();
			}
			return IPAddress.Loopback.ToString();
		}
	}
}
