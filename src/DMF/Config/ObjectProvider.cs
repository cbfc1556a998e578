using System;
using System.Collections.Generic;

namespace DMF.Config
{
	/// <summary>
	/// Creates the service objects named in the interfaces configuration and keeps one instance per class.
	/// </summary>
	public class ObjectProvider
	{
		private readonly object _Lock = new object();
		private readonly Dictionary<string, string> _Map = new Dictionary<string, string>(StringComparer.Ordinal);
		private readonly Dictionary<string, object> _Instances = new Dictionary<string, object>(StringComparer.Ordinal);

		public bool OnlyLocal { get; set; } = true;

		public string MainServiceAddr { get; set; }

		/// <summary>
		/// Maps an interface (full name) to the assembly-qualified name of the class implementing it.
		/// </summary>
		public void Register(string ifaceName, string typeName)
		{
			lock (_Lock)
				_Map[ifaceName] = typeName;
		}

		public object GetObject(Type type)
		{
			return GetObject(type.FullName, type);
		}

		/// <summary>
		/// An interface name of the configuration, or else the name of a class to create.
		/// </summary>
		public object GetObject(string name)
		{
			return GetObject(name, null);
		}

		public void Clear()
		{
			lock (_Lock)
				_Instances.Clear();
		}

		private object GetObject(string name, Type iface)
		{
			lock (_Lock)
			{
				string typeName;
				if (!_Map.TryGetValue(name, out typeName))
				{
					if (iface != null && !OnlyLocal && !string.IsNullOrEmpty(MainServiceAddr))
						return Activator.GetObject(iface, string.Format("{0}://{1}/{2}", DMFEnvironment.ChannelProtocol == 1 ? "http" : "tcp", MainServiceAddr, iface.FullName));
					if (iface != null && !iface.IsInterface && !iface.IsAbstract)
						typeName = iface.AssemblyQualifiedName;
					else if (iface == null)
						typeName = name;
					else
						throw new InvalidOperationException("The interfaces configuration names no class for " + name);
				}
				object obj;
				if (!_Instances.TryGetValue(typeName, out obj))
				{
					Type type = Type.GetType(typeName, true);
					obj = Activator.CreateInstance(type);
					_Instances[typeName] = obj;
				}
				return obj;
			}
		}
	}
}
