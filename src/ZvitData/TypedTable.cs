using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;

namespace ZvitData
{
	/// <summary>
	/// Common part of the typed tables of the ZvitData DataSets: columns given by name and type,
	/// typed rows, count, index and enumeration.
	/// </summary>
	[Serializable]
	public abstract class TypedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
	{
		/// <param name="key">Primary key columns, or null.</param>
		/// <param name="newIds">The single key column hands out negative temporary ids to new rows;
		/// the server replaces them with generated ones when it saves.</param>
		protected TypedTable(string tableName, string[] key, bool newIds, params (string Name, Type Type)[] columns)
		{
			TableName = tableName;
			foreach (var c in columns)
				Columns.Add(c.Name, c.Type);
			if (key == null)
				return;
			PrimaryKey = Array.ConvertAll(key, k => Columns[k]);
			if (newIds)
			{
				DataColumn id = Columns[key[0]];
				id.AutoIncrement = true;
				id.AutoIncrementSeed = -1;
				id.AutoIncrementStep = -1;
			}
		}

		/// <summary>A table that crossed remoting: its columns and rows come with it.</summary>
		protected TypedTable(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public int Count => Rows.Count;

		public TRow this[int index] => (TRow)Rows[index];

		protected override Type GetRowType() => typeof(TRow);

		protected override DataTable CreateInstance() => (DataTable)Activator.CreateInstance(GetType());

		protected TRow NewTypedRow() => (TRow)NewRow();

		protected void AddTypedRow(TRow row) => Rows.Add(row);

		protected TRow AddTypedRow(params object[] values) => (TRow)Rows.Add(values);
	}
}
