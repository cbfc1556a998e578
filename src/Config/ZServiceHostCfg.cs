using System;
using System.Collections.Generic;
using System.Configuration;
using DMF.Config;
using ZvitShared.Mechanics.AutomaticProcessing.Services;

namespace ZvitShared.Config
{
	/// <summary>
	/// What the service host program publishes: its services (interface, remoting name, class) and its log level.
	/// </summary>
	public class ZServiceHostCfg
	{
		public class ServiceItem
		{
			public ServiceItem(Type iface, Type impl)
			{
				IfaceName = iface.Name;
				ServiceName = impl.Name;
				TypeName = impl.AssemblyQualifiedName;
			}

			public string IfaceName { get; }
			public string ServiceName { get; }
			public string TypeName { get; }
		}

		private static ZServiceHostCfg _Config;

		public List<ServiceItem> Services { get; } = new List<ServiceItem>
		{
			new ServiceItem(typeof(ISrvSendNaklToDPA), typeof(SrvSendNaklToDPA)),
			new ServiceItem(typeof(ISrvSendNaklToPartner), typeof(SrvSendNaklToPartner)),
			new ServiceItem(typeof(ISrvSendPrimaryDocument), typeof(SrvSendPrimaryDocument)),
			new ServiceItem(typeof(IConfigurable), typeof(Configurable))
		};

		/// <summary>
		/// A DMF.Config.LogLevel value, from the program's appSettings key "LogLevel" (a number or a name);
		/// Info when the key is missing or not understood.
		/// </summary>
		public int LogLevel { get; private set; } = (int)DMF.Config.LogLevel.Info;

		public static ZServiceHostCfg GetConfig()
		{
			if (_Config == null)
			{
				var cfg = new ZServiceHostCfg();
				DMF.Config.LogLevel level;
				if (Enum.TryParse(ConfigurationManager.AppSettings["LogLevel"], true, out level) && Enum.IsDefined(typeof(DMF.Config.LogLevel), level))
					cfg.LogLevel = (int)level;
				_Config = cfg;
			}
			return _Config;
		}
	}
}
