/*
 * Loads the interfaces configuration into the process environment: each interface entry is
 * registered with the object provider, and then each environment entry is stored as a named value.
 */
using System;
using System.IO;
using System.Xml;

namespace DMF.Config
{
	/// <summary>
	/// Reads the interfaces configuration:
	/// &lt;configuration&gt;&lt;interfaces&gt;&lt;add interface="ZvitInterface.IReps" type="Namespace.Class, Assembly"/&gt;&lt;/interfaces&gt;
	/// &lt;environment&gt;&lt;add key="app_data" value="..."/&gt;&lt;/environment&gt;&lt;/configuration&gt;
	/// </summary>
	public static class CurrentConfig
	{
		public static void LoadConfig(string fileName)
		{
			if (!File.Exists(fileName))
				throw new FileNotFoundException("The interfaces configuration is missing", fileName);
			XmlDocument doc = new XmlDocument();
			XmlUtils.Load(doc, fileName);
			ObjectProvider provider = DMFEnvironment.CurrEnvironment.Provider;
			foreach (XmlElement item in doc.SelectNodes("/configuration/interfaces/add"))
			{
				string iface = item.GetAttribute("interface"), type = item.GetAttribute("type");
				// GetAttribute returns an empty string for a missing attribute, so an entry
				// lacking either one stops the load, while the entries before it stay registered.
				if (iface == "" || type == "")
					throw new FormatException("Interface entry without interface or type in " + fileName);
				// A later entry for the same interface replaces the earlier mapping.
				provider.Register(iface, type);
			}
			foreach (XmlElement item in doc.SelectNodes("/configuration/environment/add"))
				DMFEnvironment.CurrEnvironment[item.GetAttribute("key")] = item.GetAttribute("value");
		}
	}
}
