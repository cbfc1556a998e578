/*
 * Holds three lookup tables, HBPCTTYP, HBOPTYP and HBOPINTERVALTYP, each with only a short CODE
 * and a NAME string; the constructor registers them, and the properties fetch them by name and
 * cast them. None of the tables offers row-adding helpers, and every row comes from a table's
 * NewRowFromBuilder override.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Reference books of the contracts: contract, operation and interval types.
	/// </summary>
	[Serializable]
	public class PctDS : DataSet
	{
		public PctDS()
		{
			DataSetName = "PctDS";
			Tables.Add(new HBPCTTYPDataTable());
			Tables.Add(new HBOPTYPDataTable());
			Tables.Add(new HBOPINTERVALTYPDataTable());
		}

		public HBPCTTYPDataTable HBPCTTYP => (HBPCTTYPDataTable)Tables["HBPCTTYP"];

		public HBOPTYPDataTable HBOPTYP => (HBOPTYPDataTable)Tables["HBOPTYP"];

		public HBOPINTERVALTYPDataTable HBOPINTERVALTYP => (HBOPINTERVALTYPDataTable)Tables["HBOPINTERVALTYP"];

		[Serializable]
		public class HBPCTTYPDataTable : TypedTable<HBPCTTYPRow>
		{
			/// <summary>
			/// CODE is short here rather than long, so a code must lie between -32768 and 32767.
			/// </summary>
			public HBPCTTYPDataTable() : base("HBPCTTYP", new[] { "CODE" }, false,
				("CODE", typeof(short)),
				("NAME", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBPCTTYPRow(builder);
		}

		public class HBPCTTYPRow : TypedRow
		{
			internal HBPCTTYPRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// Neither column of this row class has an Is...Null method, and the same holds in
			/// HBOPTYPRow and HBOPINTERVALTYPRow.
			/// </summary>
			public short CODE { get => Get<short>("CODE"); set => Set("CODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
		}

		[Serializable]
		public class HBOPTYPDataTable : TypedTable<HBOPTYPRow>
		{
			public HBOPTYPDataTable() : base("HBOPTYP", new[] { "CODE" }, false,
				("CODE", typeof(short)),
				("NAME", typeof(string)))
			{
			}

			/// <summary>
			/// Builds HBOPTYPRow objects for every row of this table.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBOPTYPRow(builder);
		}

		public class HBOPTYPRow : TypedRow
		{
			internal HBOPTYPRow(DataRowBuilder builder) : base(builder)
			{
			}

			public short CODE { get => Get<short>("CODE"); set => Set("CODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
		}

		[Serializable]
		public class HBOPINTERVALTYPDataTable : TypedTable<HBOPINTERVALTYPRow>
		{
			/// <summary>
			/// Same two-column layout as HBPCTTYP and HBOPTYP; only the table name and row type
			/// differ.
			/// </summary>
			public HBOPINTERVALTYPDataTable() : base("HBOPINTERVALTYP", new[] { "CODE" }, false,
				("CODE", typeof(short)),
				("NAME", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBOPINTERVALTYPRow(builder);
		}

		public class HBOPINTERVALTYPRow : TypedRow
		{
			internal HBOPINTERVALTYPRow(DataRowBuilder builder) : base(builder)
			{
			}

			public short CODE { get => Get<short>("CODE"); set => Set("CODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
		}
	}
}
