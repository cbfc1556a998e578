using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DMF.Config;
using Npgsql;

namespace DMF.Storage.SQLKeeper
{
	/// <summary>
	/// Data access over PostgreSQL: parameterised queries (@p0, @p1, ... in the order of the arguments),
	/// filling typed DataTables and saving their changes, generated ids from the sequences GEN_&lt;table&gt;.
	/// </summary>
	public class SQLKeeper
	{
		/// <summary>The "db_connection" setting of the interfaces configuration's environment.</summary>
		public const string ConnectionSetting = "db_connection";
		public const string DefaultConnection = "Host=localhost;Username=zvit;Password=zvit;Database=zvit";

		private readonly Dictionary<string, HashSet<string>> _Columns = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

		public SQLKeeper(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; }

		public string Database => new NpgsqlConnectionStringBuilder(ConnectionString).Database;

		public static string ConfiguredConnection
		{
			get
			{
				object value;
				return DMFEnvironment.CurrEnvironment.TryGetValue(ConnectionSetting, out value) && value != null && value.ToString() != ""
					? value.ToString() : DefaultConnection;
			}
		}

		public NpgsqlConnection Open()
		{
			var conn = new NpgsqlConnection(ConnectionString);
			conn.Open();
			return conn;
		}

		private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] args)
		{
			var cmd = new NpgsqlCommand(sql, conn);
			for (int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("p" + i, DbValue(args[i]));
			return cmd;
		}

		private static object DbValue(object value)
		{
			if (value == null)
				return DBNull.Value;
			if (value is Enum)
				return Convert.ToInt32(value);
			if (value is uint || value is ulong)
				return Convert.ToInt64(value);
			return value;
		}

		public int Execute(string sql, params object[] args)
		{
			using (var conn = Open())
			using (var cmd = Command(conn, sql, args))
				return cmd.ExecuteNonQuery();
		}

		/// <summary>The first value of the first row; null when there is no row or the value is NULL.</summary>
		public object Scalar(string sql, params object[] args)
		{
			using (var conn = Open())
			using (var cmd = Command(conn, sql, args))
			{
				object value = cmd.ExecuteScalar();
				return value == DBNull.Value ? null : value;
			}
		}

		public T Scalar<T>(string sql, params object[] args)
		{
			object value = Scalar(sql, args);
			return value == null ? default(T) : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
		}

		/// <summary>Adds the rows of the query to the table; columns are matched by name, the others are left out
		/// (an empty table takes the query's columns, named in upper case).</summary>
		public T Fill<T>(T table, string sql, params object[] args) where T : DataTable
		{
			using (var conn = Open())
			using (var cmd = Command(conn, sql, args))
			using (var adapter = new NpgsqlDataAdapter(cmd))
			{
				bool typed = table.Columns.Count > 0;
				adapter.MissingSchemaAction = typed ? MissingSchemaAction.Ignore : MissingSchemaAction.Add;
				adapter.Fill(table);
				if (!typed)
					foreach (DataColumn c in table.Columns)
						c.ColumnName = c.ColumnName.ToUpperInvariant();
			}
			return table;
		}

		public DataTable Select(string sql, params object[] args)
		{
			return Fill(new DataTable(), sql, args);
		}

		public long NextId(string table)
		{
			return Scalar<long>("SELECT nextval('GEN_" + table + "')");
		}

		/// <summary>The columns of a database table (upper case).</summary>
		public HashSet<string> Columns(string table)
		{
			lock (_Columns)
			{
				HashSet<string> cols;
				if (!_Columns.TryGetValue(table, out cols))
				{
					cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (DataRow row in Select("SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @p0", table.ToLowerInvariant()).Rows)
						cols.Add(row[0].ToString().ToUpperInvariant());
					_Columns[table] = cols;
				}
				return cols;
			}
		}

		/// <summary>
		/// Writes the changed rows of the table to the database table: new rows get an id from the table's
		/// sequence when their key is not positive, changed rows are updated and deleted ones removed by key.
		/// Columns absent from the database table are left out.
		/// </summary>
		public void Save(DataTable table, string dbTable, string key = "CODE")
		{
			HashSet<string> dbCols = Columns(dbTable);
			var cols = table.Columns.Cast<DataColumn>().Where(c => dbCols.Contains(c.ColumnName) && c.ColumnName != key).ToList();
			using (var conn = Open())
			using (var tx = conn.BeginTransaction())
			{
				foreach (DataRow row in table.Rows.Cast<DataRow>().ToList())
				{
					if (row.RowState == DataRowState.Added)
					{
						if (row.IsNull(key) || Convert.ToInt64(row[key]) <= 0)
						{
							using (var next = new NpgsqlCommand("SELECT nextval('GEN_" + dbTable + "')", conn, tx))
								row[key] = Convert.ChangeType(next.ExecuteScalar(), table.Columns[key].DataType);
						}
						Run(conn, tx, string.Format("INSERT INTO {0} ({1}, {2}) VALUES (@p0, {3})", dbTable, key,
							string.Join(", ", cols.Select(c => c.ColumnName)), string.Join(", ", cols.Select((c, i) => "@p" + (i + 1)))),
							new[] { row[key] }.Concat(cols.Select(c => row[c])).ToArray());
					}
					else if (row.RowState == DataRowState.Modified && cols.Count > 0)
						Run(conn, tx, string.Format("UPDATE {0} SET {1} WHERE {2} = @p0", dbTable,
							string.Join(", ", cols.Select((c, i) => c.ColumnName + " = @p" + (i + 1))), key),
							new[] { row[key, DataRowVersion.Original] }.Concat(cols.Select(c => row[c])).ToArray());
					else if (row.RowState == DataRowState.Deleted)
						Run(conn, tx, string.Format("DELETE FROM {0} WHERE {1} = @p0", dbTable, key), row[key, DataRowVersion.Original]);
				}
				tx.Commit();
			}
			table.AcceptChanges();
		}

		private static void Run(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, params object[] args)
		{
			using (var cmd = Command(conn, sql, args))
			{
				cmd.Transaction = tx;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>Runs the script when the database has no tables yet; true when it ran.</summary>
		public bool ApplySchemaIfEmpty(Stream script)
		{
			using (var conn = Open())
			{
				using (var lockCmd = new NpgsqlCommand("SELECT pg_advisory_lock(4711)", conn))
					lockCmd.ExecuteNonQuery();
				try
				{
					using (var count = new NpgsqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = current_schema()", conn))
						if (Convert.ToInt64(count.ExecuteScalar()) > 0)
							return false;
					string sql = new StreamReader(script).ReadToEnd();
					using (var tx = conn.BeginTransaction())
					using (var cmd = new NpgsqlCommand(sql, conn, tx))
					{
						cmd.ExecuteNonQuery();
						tx.Commit();
					}
					return true;
				}
				finally
				{
					using (var unlock = new NpgsqlCommand("SELECT pg_advisory_unlock(4711)", conn))
						unlock.ExecuteNonQuery();
				}
			}
		}
	}
}
