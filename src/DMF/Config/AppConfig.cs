using System;
using System.IO;

namespace DMF.Config
{
	public static class AppConfig
	{
		/// <summary>
		/// The interfaces configuration beside the program (see CurrentConfig).
		/// </summary>
		public static string IFacesConfigFile
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ifaces.config"); }
		}
	}
}
