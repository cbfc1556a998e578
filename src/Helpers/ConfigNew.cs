/*
 * Reads service settings once from an XML config file beside the assembly and exposes them through
 * read-only static properties. The static field initializer resolves the file path first; the
 * static constructor then calls Load. Load parses the first ServiceConfigSection element, keeps
 * the Sinks/add and LocalPaths/path node lists, and scans the applicationSettings entries for the
 * log level and the client channel protocol. Any exception inside Load is swallowed, so any
 * setting not yet assigned keeps its field initializer, and nothing reloads the file afterwards.
 */
using System;
using System.IO;
using System.Xml;
using DMF.Config;
using System.Collections.Generic;

namespace ZvitShared.Helpers
{
    public static class ConfigNew
    {
        /// <summary>
        /// Runs after every static field initializer, so _pathConfig already holds the resolved
        /// path and _LogLevel its Info default when Load starts, and Load's assignments are not
        /// overwritten.
        /// </summary>
        static ConfigNew()
        {
            Load();
        }

        /// <summary>
        /// Instance
        /// </summary>
        private static XmlDocument cfgDoc = null;

        /// <summary>
        /// Stays 0 when the file cannot be read or has no ServiceConfigSection; the 50000 default
        /// applies only when that section exists without a usable port attribute.
        /// </summary>
        private static int _port = 0;
        private static string _bindTo = string.Empty;        
        private static string _keyStorage = string.Empty;
        private static string _serviceName = string.Empty;
        private static string _appServerAddress = string.Empty;
        /// <summary>
        /// Becomes -1 when the section has no max-threads attribute or it is empty, and stays 0 if
        /// the section is never read.
        /// </summary>
        private static int _maxAllowedThreadCount = 0;
        private static bool _writeFileJournal = false;
        /// <summary>
        /// XPath expressions used by Load; only the first node matched by _nodes is read.
        /// </summary>
        private static readonly string _nodes = @"/configuration/ServiceConfigSection";
        private static readonly string _nodeSink = @"/configuration/ServiceConfigSection/Sinks/add";
        private static readonly string _nodeListPath = @"/configuration/ServiceConfigSection/LocalPaths/path";
        private static readonly string _nodeApplicationSettings = @"/configuration/applicationSettings/APService.Properties.Settings/setting";

        /// <summary>
        /// Stay null unless the document contains at least one matching node, because an empty
        /// match never replaces them.
        /// </summary>
        private static XmlNodeList _sink;
        private static XmlNodeList _LocalPaths;

        /// <summary>
        /// Set before the static constructor body runs; GetPathCfg also assigns this field itself
        /// and returns the same value.
        /// </summary>
        static string _pathConfig = GetPathCfg();

        private static void Load()
        {
            try
            {
                cfgDoc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the file are not
                // fetched.
                cfgDoc.XmlResolver = null;

                // A missing or malformed file throws here, and the empty catch leaves every
                // setting at its initial value.
                cfgDoc.Load(_pathConfig);
                XmlNodeList nodes = cfgDoc.SelectNodes(_nodes);
                if (nodes != null && nodes.Count > 0)
                {
                    XmlNode node = nodes[0];
                    // An empty or absent port gives 50000; a non-numeric value throws
                    // FormatException, which ends Load and leaves all later settings unread.
                    _port = !string.IsNullOrEmpty(GetAttributeValue(node, "port")) ?
                          Convert.ToInt32(GetAttributeValue(node, "port")) : 50000;

                    _bindTo = GetAttributeValue(node, "bindTo");
                    _keyStorage = GetAttributeValue(node, "keyPath");
                    _serviceName = !string.IsNullOrEmpty(GetAttributeValue(node, "serviceName")) ?
                        GetAttributeValue(node, "serviceName") : "ZvitAutoProc";
                    _appServerAddress = GetAttributeValue(node, "appServer");
                    _maxAllowedThreadCount = !string.IsNullOrEmpty(GetAttributeValue(node, "max-threads")) ?
                            Convert.ToInt32(GetAttributeValue(node, "max-threads")) : -1;

                    // Convert.ToBoolean accepts only "true" or "false" in any letter case, so a
                    // value such as "1" throws and stops the rest of Load.
                    _writeFileJournal = !string.IsNullOrEmpty(GetAttributeValue(node, "logjournal")) ?
                         Convert.ToBoolean(GetAttributeValue(node, "logjournal")) : false;
                }

                XmlNodeList sink = cfgDoc.SelectNodes(_nodeSink);
                if (sink != null && sink.Count > 0)
                {
                    _sink = sink;
                }

                XmlNodeList localPaths = cfgDoc.SelectNodes(_nodeListPath);
                if (localPaths != null && localPaths.Count > 0)
                {
                    _LocalPaths = localPaths;
                }

                // Each setting is read as <setting name="..."><value>text</value></setting>,
                // taking the text from the first child of its first child.
                XmlNodeList list = cfgDoc.SelectNodes(_nodeApplicationSettings);
                if (list != null)
                {
                    foreach (XmlNode nd in list)
                    {
                        XmlAttribute attribute = nd.Attributes.GetNamedItem("name") as XmlAttribute;
                        if (attribute != null)
                        {
                            // Setting names are matched case-insensitively by upper-casing them,
                            // and unknown names are ignored.
                            switch (attribute.Value.ToUpper())
                            {
                                // When the value element or its text is missing, continue moves on
                                // to the next setting rather than leaving the switch.
                                case "LOGLEVEL":
                                    // ReSharper disable once PossibleNullReferenceException
                                    if (nd.FirstChild == null || nd.FirstChild.FirstChild == null)
                                        continue;
                                    // int.Parse throws on non-numeric text, which stops the
                                    // remaining settings; the number is cast directly to LogLevel.
                                    _LogLevel = (DMF.Config.LogLevel)(int.Parse(nd.FirstChild.FirstChild.Value));
                                    break;
                                case "TYPECLIENTCHANNEL":
                                    // ReSharper disable once PossibleNullReferenceException
                                    if (nd.FirstChild != null && nd.FirstChild.FirstChild != null)
                                    {
                                        int result;
                                        // A non-numeric value is ignored by TryParse, and the
                                        // protocol stays unchanged.
                                        if (int.TryParse(nd.FirstChild.FirstChild.Value,out result))
                                        {
                                            // The parsed value goes both to ChannelProtocol and to
                                            // the "Protocol" entry of the current environment,
                                            // viewed as a string-keyed dictionary.
                                            DMFEnvironment.ChannelProtocol = result;
                                            ((IDictionary<string, object>)DMFEnvironment.CurrEnvironment)["Protocol"] = result;
                                        }
                                    }                                        
                                    break;                                    
                            }
                        }
                    }
                }
            }
            catch 
            {
            }
        }

        private static string GetAttributeValue(XmlNode node, string attributeName)
        {
            // Returns null for an absent attribute, which callers treat like an empty value
            // through IsNullOrEmpty.
            return node.Attributes[attributeName] != null ? node.Attributes[attributeName].Value : null;
        }

        private static string GetPathCfg()
        {
            string dirLocation = Path.GetDirectoryName(typeof(ZvitShared.Helpers.ConfigNew).Assembly.Location);
            // Prefers config\APService.client.config under the directory of the assembly that
            // holds this class.
            _pathConfig = Path.Combine(dirLocation, @"config\APService.client.config");
            if (!File.Exists(_pathConfig))
            {
                // The fallback path is returned without checking that it exists; if it does not,
                // Load fails and the defaults remain.
                _pathConfig = Path.Combine(dirLocation, @"APService.exe.config");
            }
            return _pathConfig;
        }
                       
        public static int Port
        {
            get { return _port; }
        }
        public static string BindTo
        {
            get{ return _bindTo; }
        }
        public static string KeyStorage
        {
            get{ return _keyStorage;}
        }
        public static string ServiceName
        {
            get { return _serviceName; }
        }
        public static string AppServerAddress
        {
            get { return _appServerAddress; }
        }
        public static int MaxAllowedThreadCount
        {
            get { return _maxAllowedThreadCount; }
        }
        public static bool WriteFileJournal
        {
            get { return _writeFileJournal; }
        }

        /// <summary>
        /// Remains Info unless an applicationSettings LogLevel entry parses.
        /// </summary>
        static LogLevel _LogLevel = LogLevel.Info;

        public static XmlNodeList SinkSection
        {
            get { return _sink; }
        }
        public static XmlNodeList LocalPaths
        {
            get { return _LocalPaths; }
        }

        public static LogLevel LogLevel
        {
            get { return _LogLevel; }
        }
    }
}
