using System.Collections.Generic;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using DMF.Transport;

namespace ZvitServer
{
	/// <summary>
	/// The database connection: one database given by the "db_connection" setting; its schema
	/// (Schema.sql) is applied when the database is empty.
	/// </summary>
	public class StartupConnect : IStartupConnect
	{
		private static SQLKeeper _Keeper;

		public bool IsMultiDB => false;

		public IEnumerable<ConnectionInfo> Connections
		{
			get { yield return new ConnectionInfo { Name = new SQLKeeper(SQLKeeper.ConfiguredConnection).Database }; }
		}

		public void Connect(ConnectionInfo connection)
		{
			var keeper = new SQLKeeper(SQLKeeper.ConfiguredConnection);
			using (var schema = typeof(StartupConnect).Assembly.GetManifestResourceStream("ZvitShared.ZvitServer.Schema.sql"))
				keeper.ApplySchemaIfEmpty(schema);
			_Keeper = keeper;
			CurrentConnect = connection;
		}

		public bool Connected => _Keeper != null;

		public ConnectionInfo CurrentConnect { get; private set; }

		public bool isGlobalFB => false;

		/// <summary>The database of the server classes; connects through the configured IStartupConnect on first use.</summary>
		internal static SQLKeeper Db
		{
			get
			{
				if (_Keeper == null)
				{
					IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
					if (!connect.Connected)
						connect.Connect(connect.Connections.First());
				}
				return _Keeper;
			}
		}
	}
}
