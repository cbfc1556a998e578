using System.Collections.Generic;
using System.Data;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using DMF.Transport;
using Npgsql;

namespace ZvitServer
{
	/// <summary>
	/// The database connection: the database of the "db_connection" setting first, then the other databases its
	/// server holds (by name, the role may connect to); the schema (Schema.sql) is applied when the database is empty.
	/// </summary>
	public class StartupConnect : IStartupConnect
	{
		private static SQLKeeper _Keeper;

		public bool IsMultiDB => true;

		public IEnumerable<ConnectionInfo> Connections
		{
			get
			{
				var configured = new SQLKeeper(SQLKeeper.ConfiguredConnection);
				// read through the server's maintenance database, so that the list needs no configured database
				var server = new SQLKeeper(new NpgsqlConnectionStringBuilder(SQLKeeper.ConfiguredConnection) { Database = "postgres" }.ConnectionString);
				return new[] { configured.Database }.Concat(server.Select("SELECT DATNAME FROM PG_DATABASE WHERE NOT DATISTEMPLATE AND HAS_DATABASE_PRIVILEGE(DATNAME, 'CONNECT') ORDER BY 1")
					.Rows.Cast<DataRow>().Select(r => (string)r[0])).Distinct().Select(name => new ConnectionInfo { Name = name }).ToList();
			}
		}

		public void Connect(ConnectionInfo connection)
		{
			var keeper = new SQLKeeper(new NpgsqlConnectionStringBuilder(SQLKeeper.ConfiguredConnection) { Database = connection.Name }.ConnectionString);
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
