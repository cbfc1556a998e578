/*
 * Reads the service's settings from a custom configuration section named ServiceConfigSection. The
 * section holds the network port and bind address, key path, service name, application server,
 * thread limit, journal flag, channel sink providers and typed local paths. Cfg returns the
 * section from the running process's configuration when it exists, otherwise from the
 * configuration of APService.exe in the application base folder. Sink providers are resolved by
 * type name through the DMF environment each time their property is read.
 */
using System;
using System.Configuration;
using System.IO;
using DMF.Config;
using System.Runtime.Remoting.Channels;
using ZvitInterface;

namespace ZvitShared.Helpers
{
    public class ServiceConfig : ConfigurationSection
    {
        [ConfigurationCollection(typeof (SinkProviderCfgElement))]
        public class SinkProviderCollection : ConfigurationElementCollection
        {
            protected override ConfigurationElement CreateNewElement()
            {
                return new SinkProviderCfgElement();
            }

            protected override object GetElementKey(ConfigurationElement element)
            {
                // Sink elements are identified by their type attribute.
                return ((SinkProviderCfgElement) element).SinkTypeName;
            }
        }

        public class SinkProviderCfgElement : ConfigurationElement
        {
            [ConfigurationProperty("type",IsKey = true)]
            public string SinkTypeName
            {
                get { return (base["type"]).ToString(); }
            }
            public IServerChannelSinkProvider SinkProvider
            {
                get
                {
                     // The object is fetched from the environment's provider on every read; it is
                     // null when the provider returns something that is not an
                     // IServerChannelSinkProvider.
                     return DMFEnvironment.CurrEnvironment.Provider.GetObject(SinkTypeName) as IServerChannelSinkProvider;
                }
            }
        }
        public class LocalPath : ConfigurationElement
        {
            [ConfigurationProperty("type", IsKey = true)]
            public LocalPathType Type
            {
                // Parsed case-insensitively into LocalPathType; an attribute that names no enum
                // member makes Enum.Parse throw.
                get { return (LocalPathType) Enum.Parse(typeof (LocalPathType), (base["type"]).ToString(), true); }
            }

            [ConfigurationProperty("val")] 
            public string Val
            {
                get { return (base["val"]).ToString(); }
            }
        }

        public class LocalPaths : ConfigurationElementCollection
        {
            protected override ConfigurationElement CreateNewElement()
            {
                return new LocalPath();
            }

            protected override object GetElementKey(ConfigurationElement element)
            {
                return ((LocalPath)element).Type;
            }

            /// <summary>
            /// Linear scan that returns the val of the first entry with the requested type, or null
            /// when none matches.
            /// </summary>
            public string GetPath(LocalPathType type)
            {
                foreach (LocalPath local in this)
                {

                    if (type == local.Type)
                    {
                        return local.Val;
                    }
                }
                return null;
            }
        }


        private static System.Configuration.Configuration _ServiceCfg;

        [ConfigurationProperty("port", DefaultValue = "50000")]
        public int Port
        {
            // Read through Convert.ToUInt16, so a configured port outside 0 to 65535 throws an
            // OverflowException instead of being returned.
            get { return Convert.ToUInt16(base["port"]); }
            set { base["port"]=value; }
        }

        [ConfigurationProperty("bindTo")]
        public string BindTo
        {
            get { return Convert.ToString(base["bindTo"]); }
            set { base["bindTo"] = value; }
        }

        /// <summary>
        /// keyPath is required, so loading the section fails when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("keyPath", IsRequired = true)]
        public string KeyStorage
        {
            get { return Convert.ToString(base["keyPath"]); }
        }

        [ConfigurationProperty("serviceName", DefaultValue = "ZvitAutoProc")]
        public string ServiceName
        {
            get { return Convert.ToString(base["serviceName"]); }
        }


        [ConfigurationProperty("appServer")]
        public string AppServerAddress
        {
            get { return Convert.ToString(base["appServer"]); }
        }


        [ConfigurationProperty("max-threads", DefaultValue = -1)]
        public int MaxAllowedThreadCount
        {
            get { return Convert.ToInt32(base["max-threads"]); }
        }

        [ConfigurationProperty("logjournal", DefaultValue = false)]
        public bool WriteFileJournal
        {
            get { return Convert.ToBoolean(base["logjournal"]); }
        }

        [ConfigurationProperty("Sinks")]
        public SinkProviderCollection SinkSection
        {
            get { return base["Sinks"] as SinkProviderCollection; }
        }

        [ConfigurationProperty("LocalPaths", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(LocalPaths), AddItemName = "path", CollectionType = ConfigurationElementCollectionType.BasicMap)]
        public LocalPaths Paths
        {
            get
            {
                LocalPaths localPaths = base["LocalPaths"] as LocalPaths;

                return localPaths;
            }
        }


        public static ServiceConfig Cfg
        {
            get
            {
               
                // Checked on every access, so a section in the current process's own configuration
                // always takes precedence over the cached fallback.
                ServiceConfig res = ConfigurationManager.GetSection("ServiceConfigSection") as ServiceConfig;
                if (res != null)
                    return res;

                if (_ServiceCfg == null)
                {
                    // Double-checked locking: the APService.exe configuration is opened at most
                    // once and then reused by all later calls.
                    lock (typeof (ServiceConfig))
                    {
                        if (_ServiceCfg == null)
                        {
                            _ServiceCfg = ConfigurationManager.OpenExeConfiguration(
                                                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "APService.exe"));
                            

                        }
                    
                    }
                }
                // Returns null when the fallback configuration has no ServiceConfigSection of this
                // type.
                return _ServiceCfg.GetSection("ServiceConfigSection") as ServiceConfig;
            }
        }

       

    }
}
