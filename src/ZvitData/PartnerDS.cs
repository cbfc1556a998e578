/*
 * Keeps partner reference data in a DataSet of four typed tables: HBPARTNER with a lone CODE
 * column, HBPARTNERONE with NAME, SHORTNAME and further detail columns, HBPARTNERGRP and
 * HBPARTNERADR. The constructor registers the tables, and the properties find each one by name and
 * cast it. The last three tables pass true as the base constructor's flag and add New...Row and
 * Add...Row helpers, so a caller creates a typed row, fills it and then adds it; HBPARTNER has
 * neither helper. The long IDPARTNERGRP and IDPARTNER columns match the long CODE of the group and
 * partner tables by type.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Reference book of partners: partners, groups and addresses.
	/// </summary>
	[Serializable]
	public class PartnerDS : DataSet
	{
		/// <summary>
		/// Adds the four tables in this order; the accessors look them up by name, so the order
		/// matters only to code that reads Tables by index.
		/// </summary>
		public PartnerDS()
		{
			DataSetName = "PartnerDS";
			Tables.Add(new HBPARTNERDataTable());
			Tables.Add(new HBPARTNERONEDataTable());
			Tables.Add(new HBPARTNERGRPDataTable());
			Tables.Add(new HBPARTNERADRDataTable());
		}

		public HBPARTNERDataTable HBPARTNER => (HBPARTNERDataTable)Tables["HBPARTNER"];

		public HBPARTNERONEDataTable HBPARTNERONE => (HBPARTNERONEDataTable)Tables["HBPARTNERONE"];

		public HBPARTNERGRPDataTable HBPARTNERGRP => (HBPARTNERGRPDataTable)Tables["HBPARTNERGRP"];

		public HBPARTNERADRDataTable HBPARTNERADR => (HBPARTNERADRDataTable)Tables["HBPARTNERADR"];

		[Serializable]
		public class HBPARTNERDataTable : TypedTable<HBPARTNERRow>
		{
			/// <summary>
			/// HBPARTNER carries just CODE and, unlike the other three tables, passes false as the
			/// flag and exposes no row-adding helpers.
			/// </summary>
			public HBPARTNERDataTable() : base("HBPARTNER", new[] { "CODE" }, false,
				("CODE", typeof(long)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBPARTNERRow(builder);
		}

		public class HBPARTNERRow : TypedRow
		{
			internal HBPARTNERRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }
		}

		[Serializable]
		public class HBPARTNERONEDataTable : TypedTable<HBPARTNERONERow>
		{
			/// <summary>
			/// Thirteen columns mixing strings, ints, a DateTime and a short; the row properties
			/// must use these same names and types.
			/// </summary>
			public HBPARTNERONEDataTable() : base("HBPARTNERONE", new[] { "CODE" }, true,
				("CODE", typeof(long)),
				("NAME", typeof(string)),
				("SHORTNAME", typeof(string)),
				("IDPARTNERGRP", typeof(long)),
				("ADR", typeof(string)),
				("ALTERED", typeof(int)),
				("CHECKSTATUS", typeof(int)),
				("CODENDS", typeof(string)),
				("DEPT", typeof(string)),
				("INDTAXNUM", typeof(string)),
				("LASTCH", typeof(DateTime)),
				("NUM", typeof(string)),
				("QRYSTT", typeof(short)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBPARTNERONERow(builder);

			/// <summary>
			/// Row creation for HBPARTNERONE: take a row here, set its columns, then hand it to
			/// AddHBPARTNERONERow.
			/// </summary>
			public HBPARTNERONERow NewHBPARTNERONERow() => NewTypedRow();

			public void AddHBPARTNERONERow(HBPARTNERONERow row) => AddTypedRow(row);
		}

		/// <summary>
		/// Only NAME, SHORTNAME and IDPARTNERGRP have Is...Null checks; the others, including the
		/// value-type ALTERED, CHECKSTATUS, LASTCH and QRYSTT, are read without one.
		/// </summary>
		public class HBPARTNERONERow : TypedRow
		{
			internal HBPARTNERONERow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
			public bool IsNAMENull() => IsNull("NAME");

			public string SHORTNAME { get => Get<string>("SHORTNAME"); set => Set("SHORTNAME", value); }
			public bool IsSHORTNAMENull() => IsNull("SHORTNAME");

			/// <summary>
			/// Declared long, the type of HBPARTNERGRP.CODE, so a group code can be stored here
			/// without conversion.
			/// </summary>
			public long IDPARTNERGRP { get => Get<long>("IDPARTNERGRP"); set => Set("IDPARTNERGRP", value); }
			public bool IsIDPARTNERGRPNull() => IsNull("IDPARTNERGRP");

			public string ADR { get => Get<string>("ADR"); set => Set("ADR", value); }

			public int ALTERED { get => Get<int>("ALTERED"); set => Set("ALTERED", value); }

			public int CHECKSTATUS { get => Get<int>("CHECKSTATUS"); set => Set("CHECKSTATUS", value); }

			public string CODENDS { get => Get<string>("CODENDS"); set => Set("CODENDS", value); }

			public string DEPT { get => Get<string>("DEPT"); set => Set("DEPT", value); }

			public string INDTAXNUM { get => Get<string>("INDTAXNUM"); set => Set("INDTAXNUM", value); }

			public DateTime LASTCH { get => Get<DateTime>("LASTCH"); set => Set("LASTCH", value); }

			public string NUM { get => Get<string>("NUM"); set => Set("NUM", value); }

			/// <summary>
			/// QRYSTT is the table's one short column; assigning an int to it needs an explicit
			/// cast.
			/// </summary>
			public short QRYSTT { get => Get<short>("QRYSTT"); set => Set("QRYSTT", value); }
		}

		[Serializable]
		public class HBPARTNERGRPDataTable : TypedTable<HBPARTNERGRPRow>
		{
			public HBPARTNERGRPDataTable() : base("HBPARTNERGRP", new[] { "CODE" }, true,
				("CODE", typeof(long)),
				("NAME", typeof(string)),
				("IDORG", typeof(long)),
				("NUM", typeof(int)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBPARTNERGRPRow(builder);

			public HBPARTNERGRPRow NewHBPARTNERGRPRow() => NewTypedRow();

			/// <summary>
			/// Adds a row that was obtained from NewHBPARTNERGRPRow.
			/// </summary>
			public void AddHBPARTNERGRPRow(HBPARTNERGRPRow row) => AddTypedRow(row);
		}

		public class HBPARTNERGRPRow : TypedRow
		{
			internal HBPARTNERGRPRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }

			/// <summary>
			/// IDORG is long, the same type as ORG.CODE in OrgDS.
			/// </summary>
			public long IDORG { get => Get<long>("IDORG"); set => Set("IDORG", value); }

			public int NUM { get => Get<int>("NUM"); set => Set("NUM", value); }
		}

		[Serializable]
		public class HBPARTNERADRDataTable : TypedTable<HBPARTNERADRRow>
		{
			public HBPARTNERADRDataTable() : base("HBPARTNERADR", new[] { "CODE" }, true,
				("CODE", typeof(long)),
				("IDPARTNER", typeof(long)),
				("ADDADDRESS", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBPARTNERADRRow(builder);

			public HBPARTNERADRRow NewHBPARTNERADRRow() => NewTypedRow();

			public void AddHBPARTNERADRRow(HBPARTNERADRRow row) => AddTypedRow(row);
		}

		public class HBPARTNERADRRow : TypedRow
		{
			internal HBPARTNERADRRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			/// <summary>
			/// Declared long, the same type as HBPARTNERONE.CODE, so partner codes can be assigned
			/// here directly.
			/// </summary>
			public long IDPARTNER { get => Get<long>("IDPARTNER"); set => Set("IDPARTNER", value); }

			public string ADDADDRESS { get => Get<string>("ADDADDRESS"); set => Set("ADDADDRESS", value); }
			public bool IsADDADDRESSNull() => IsNull("ADDADDRESS");
		}
	}
}
