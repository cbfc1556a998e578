using System.Collections.Generic;
using DMF.Transport;

namespace DMF.Config
{
	/// <summary>
	/// The database connection at program start.
	/// </summary>
	public interface IStartupConnect
	{
		bool IsMultiDB { get; }

		IEnumerable<ConnectionInfo> Connections { get; }

		void Connect(ConnectionInfo connection);

		bool Connected { get; }

		ConnectionInfo CurrentConnect { get; }

		bool isGlobalFB { get; }
	}
}
