/*
 * Holds one RDCARD table with two long columns, CODE and CARDCODE; its RDCARDDataTable is a
 * different type from the one nested in RTFTmplDS, though both use the table name RDCARD.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// RTF documents: the cards of a document and its versions.
	/// </summary>
	[Serializable]
	public class RTFDocDS : DataSet
	{
		public RTFDocDS()
		{
			DataSetName = "RTFDocDS";
			Tables.Add(new RDCARDDataTable());
		}

		public RDCARDDataTable RDCARD => (RDCARDDataTable)Tables["RDCARD"];

		[Serializable]
		public class RDCARDDataTable : TypedTable<RDCARDRow>
		{
			public RDCARDDataTable() : base("RDCARD", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("CARDCODE", typeof(long)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new RDCARDRow(builder);
		}

		public class RDCARDRow : TypedRow
		{
			internal RDCARDRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			/// <summary>
			/// CARDCODE has no null check and, like CODE, is read as long.
			/// </summary>
			public long CARDCODE { get => Get<long>("CARDCODE"); set => Set("CARDCODE", value); }
		}
	}
}
