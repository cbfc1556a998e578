/*
 * Wraps a single PHYSPERSONS table keyed by a long CODE, with EMAIL, NAME and NUMTEL strings that
 * each have an Is...Null check.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Physical persons (signers) of the organisations.
	/// </summary>
	[Serializable]
	public class PersonDS : DataSet
	{
		/// <summary>
		/// Registers the one table that the PHYSPERSONS property later finds by name.
		/// </summary>
		public PersonDS()
		{
			DataSetName = "PersonDS";
			Tables.Add(new PHYSPERSONSDataTable());
		}

		public PHYSPERSONSDataTable PHYSPERSONS => (PHYSPERSONSDataTable)Tables["PHYSPERSONS"];

		[Serializable]
		public class PHYSPERSONSDataTable : TypedTable<PHYSPERSONSRow>
		{
			/// <summary>
			/// Four columns; the row properties repeat these names as strings.
			/// </summary>
			public PHYSPERSONSDataTable() : base("PHYSPERSONS", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("EMAIL", typeof(string)),
				("NAME", typeof(string)),
				("NUMTEL", typeof(string)))
			{
			}

			/// <summary>
			/// Makes every row created by this table a PHYSPERSONSRow.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new PHYSPERSONSRow(builder);
		}

		public class PHYSPERSONSRow : TypedRow
		{
			internal PHYSPERSONSRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// CODE is the only property here without a null check.
			/// </summary>
			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string EMAIL { get => Get<string>("EMAIL"); set => Set("EMAIL", value); }
			public bool IsEMAILNull() => IsNull("EMAIL");

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
			public bool IsNAMENull() => IsNull("NAME");

			public string NUMTEL { get => Get<string>("NUMTEL"); set => Set("NUMTEL", value); }
			public bool IsNUMTELNull() => IsNull("NUMTEL");
		}
	}
}
