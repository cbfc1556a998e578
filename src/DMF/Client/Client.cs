using System;
using DMF.Config;

namespace DMF.Client
{
	/// <summary>
	/// The client connection to the main application service (DMFEnvironment.CurrEnvironment.Provider.MainServiceAddr).
	/// </summary>
	public static class Client
	{
		private static bool Started;

		public static void Start()
		{
			ObjectProvider provider = DMFEnvironment.CurrEnvironment.Provider;
			if (provider.OnlyLocal || string.IsNullOrEmpty(provider.MainServiceAddr))
				throw new InvalidOperationException("No main service to connect to: the environment is local-only");
			ConfigServer.RegisterChannel();
			Started = true;
		}

		/// <summary>
		/// Drops the connection and the service objects obtained so far.
		/// </summary>
		public static void StopAndClear()
		{
			if (Started)
				ConfigServer.UnregisterChannel();
			Started = false;
			DMFEnvironment.CurrEnvironment.Provider.Clear();
		}
	}
}
