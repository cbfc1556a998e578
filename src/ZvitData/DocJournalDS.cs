/*
 * Typed journal of card operations. The data set holds one CARDJOURNALOPER table whose rows expose
 * each column as a property that reads or writes by column name. Rows are made through
 * NewCARDJOURNALOPERRow and added with AddCARDJOURNALOPERRow, and both hand off to the TypedTable
 * base.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Journal of the operations on documents.
	/// </summary>
	[Serializable]
	public class DocJournalDS : DataSet
	{
		public DocJournalDS()
		{
			DataSetName = "DocJournalDS";
			Tables.Add(new CARDJOURNALOPERDataTable());
		}

		public CARDJOURNALOPERDataTable CARDJOURNALOPER => (CARDJOURNALOPERDataTable)Tables["CARDJOURNALOPER"];

		[Serializable]
		public class CARDJOURNALOPERDataTable : TypedTable<CARDJOURNALOPERRow>
		{
			/// <summary>
			/// Same text as the CARDCODE column below, so code that filters or sorts by card can
			/// use the constant instead of a literal; renaming one without the other breaks such
			/// lookups.
			/// </summary>
			public const string CARDCODEFieldName = "CARDCODE";
			/// <summary>
			/// Column names must match the strings used by the CARDJOURNALOPERRow properties;
			/// DATAFILE and TEXTFILE hold whole files as byte arrays inside the row.
			/// </summary>
			public CARDJOURNALOPERDataTable() : base("CARDJOURNALOPER", new[] { "CODE" }, true,
				("CODE", typeof(long)),
				("CARDCODE", typeof(long)),
				("OPERTYPE", typeof(int)),
				("OPERDATE", typeof(DateTime)),
				("FILENAME", typeof(string)),
				("DATAFILE", typeof(byte[])),
				("FILETYPE", typeof(int)),
				("KVTNUM", typeof(int)),
				("NOTES", typeof(string)),
				("PDEPT", typeof(string)),
				("RCVCERTSERIAL", typeof(string)),
				("RCVTYPE", typeof(int)),
				("REASON", typeof(string)),
				("RECEPTDATE", typeof(DateTime)),
				("TEXTFILE", typeof(byte[])),
				("USERNAME", typeof(string)),
				("EXCHANGEWAY", typeof(int)))
			{
			}

			/// <summary>
			/// Lets the table create CARDJOURNALOPERRow objects, so the rows returned by
			/// NewCARDJOURNALOPERRow are typed.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CARDJOURNALOPERRow(builder);

			public CARDJOURNALOPERRow NewCARDJOURNALOPERRow() => NewTypedRow();

			public void AddCARDJOURNALOPERRow(CARDJOURNALOPERRow row) => AddTypedRow(row);
		}

		public class CARDJOURNALOPERRow : TypedRow
		{
			internal CARDJOURNALOPERRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			/// <summary>
			/// Links the entry to a card by its code; CARDCODEFieldName names this column.
			/// </summary>
			public long CARDCODE { get => Get<long>("CARDCODE"); set => Set("CARDCODE", value); }

			/// <summary>
			/// OPERTYPE, FILETYPE, RCVTYPE and EXCHANGEWAY are stored as int, so any enum value
			/// written to them must be cast to int.
			/// </summary>
			public int OPERTYPE { get => Get<int>("OPERTYPE"); set => Set("OPERTYPE", value); }
			public bool IsOPERTYPENull() => IsNull("OPERTYPE");

			public DateTime OPERDATE { get => Get<DateTime>("OPERDATE"); set => Set("OPERDATE", value); }
			public bool IsOPERDATENull() => IsNull("OPERDATE");

			/// <summary>
			/// FILENAME, FILETYPE, RCVCERTSERIAL, REASON, RECEPTDATE, TEXTFILE and EXCHANGEWAY get
			/// no IsNull helper; to test them for null, use DataRow.IsNull with the column name.
			/// </summary>
			public string FILENAME { get => Get<string>("FILENAME"); set => Set("FILENAME", value); }

			public byte[] DATAFILE { get => Get<byte[]>("DATAFILE"); set => Set("DATAFILE", value); }
			public bool IsDATAFILENull() => IsNull("DATAFILE");

			public int FILETYPE { get => Get<int>("FILETYPE"); set => Set("FILETYPE", value); }

			public int KVTNUM { get => Get<int>("KVTNUM"); set => Set("KVTNUM", value); }
			public bool IsKVTNUMNull() => IsNull("KVTNUM");

			public string NOTES { get => Get<string>("NOTES"); set => Set("NOTES", value); }
			public bool IsNOTESNull() => IsNull("NOTES");

			public string PDEPT { get => Get<string>("PDEPT"); set => Set("PDEPT", value); }
			public bool IsPDEPTNull() => IsNull("PDEPT");

			public string RCVCERTSERIAL { get => Get<string>("RCVCERTSERIAL"); set => Set("RCVCERTSERIAL", value); }

			public int RCVTYPE { get => Get<int>("RCVTYPE"); set => Set("RCVTYPE", value); }
			public bool IsRCVTYPENull() => IsNull("RCVTYPE");

			public string REASON { get => Get<string>("REASON"); set => Set("REASON", value); }

			public DateTime RECEPTDATE { get => Get<DateTime>("RECEPTDATE"); set => Set("RECEPTDATE", value); }

			public byte[] TEXTFILE { get => Get<byte[]>("TEXTFILE"); set => Set("TEXTFILE", value); }

			public string USERNAME { get => Get<string>("USERNAME"); set => Set("USERNAME", value); }
			public bool IsUSERNAMENull() => IsNull("USERNAME");

			public int EXCHANGEWAY { get => Get<int>("EXCHANGEWAY"); set => Set("EXCHANGEWAY", value); }
		}
	}
}
