using System.Globalization;

namespace DMF.Config
{
	/// <summary>
	/// The service registry of the process.
	/// </summary>
	public static class DMFEnvironment
	{
		public static EnvironmentContext CurrEnvironment { get; } = new EnvironmentContext();

		public static bool IsClient { get; set; }

		public static bool UseCoreProxy { get; set; }

		/// <summary>
		/// Remoting channel kind: 0 tcp, 1 http.
		/// </summary>
		public static int ChannelProtocol { get; set; }

		/// <summary>
		/// Ukrainian formats (dd.MM.yyyy, decimal comma), invariant where the runtime lacks them.
		/// </summary>
		public static CultureInfo AppCulture { get; set; } = DefaultCulture();

		private static CultureInfo DefaultCulture()
		{
			try
			{
				return CultureInfo.GetCultureInfo("uk-UA");
			}
			catch (CultureNotFoundException)
			{
				return CultureInfo.InvariantCulture;
			}
		}

		public static T GetObject<T>()
		{
			return (T)CurrEnvironment.Provider.GetObject(typeof(T));
		}

		/// <summary>
		/// Points the provider at another application service; false when nothing changes (local-only
		/// mode, no address, or the same address).
		/// </summary>
		public static bool SwitchToService(ServiceDescription service)
		{
			ObjectProvider provider = CurrEnvironment.Provider;
			if (provider.OnlyLocal || service == null || service.Address == null)
				return false;
			string addr = service.Address.Host + ":" + service.Address.Port;
			if (addr == provider.MainServiceAddr)
				return false;
			provider.MainServiceAddr = addr;
			provider.Clear();
			CurrEnvironment["main_service"] = addr;
			CurrEnvironment["host"] = service.Address.Host;
			CurrEnvironment["port"] = service.Address.Port;
			return true;
		}
	}
}
