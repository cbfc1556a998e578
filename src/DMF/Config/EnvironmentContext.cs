using System.Collections.Generic;

namespace DMF.Config
{
	/// <summary>
	/// The process environment: named values (host, port, remote_server, ...) and the object provider.
	/// </summary>
	public class EnvironmentContext : Dictionary<string, object>
	{
		public ObjectProvider Provider { get; } = new ObjectProvider();
	}
}
