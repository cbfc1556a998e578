using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Common part of the typed rows of the ZvitData DataSets: typed reads that throw
	/// <see cref="StrongTypingException"/> on DBNull, as typed DataSets do.
	/// </summary>
	public abstract class TypedRow : DataRow
	{
		protected TypedRow(DataRowBuilder builder) : base(builder)
		{
		}

		protected T Get<T>(string column)
		{
			object v = this[column];
			if (v is DBNull)
				throw new StrongTypingException($"The value for column '{column}' in table '{Table.TableName}' is DBNull.");
			return v is T t ? t : (T)Convert.ChangeType(v, typeof(T));
		}

		protected void Set(string column, object value) => this[column] = value ?? DBNull.Value;
	}
}
