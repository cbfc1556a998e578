/*
 * Builds a typed DataSet of five report tables and exposes each through a property that looks it
 * up by the name its constructor passed to TypedTable. Each table's columns, primary key and row
 * class come from its constructor and NewRowFromBuilder override. Row properties read through
 * TypedRow.Get, which throws StrongTypingException on DBNull, so callers test the Is...Null method
 * first where one exists. Only DOCSIGN hands out temporary ids to new rows.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Reports: document cards, their signing data, signed packets and the register of documents for automatic processing.
	/// </summary>
	[Serializable]
	public class RepDS : DataSet
	{
		public RepDS()
		{
			DataSetName = "RepDS";
			Tables.Add(new CARDDataTable());
			Tables.Add(new CARDFULLDataTable());
			Tables.Add(new DOCSIGNDataTable());
			Tables.Add(new PACKETDOCSIGNDataTable());
			Tables.Add(new AutoProcRstDataTable());
		}

		/// <summary>
		/// Lookup is by name on each call; if no table named CARD is present, casting the null
		/// result gives null rather than an exception.
		/// </summary>
		public CARDDataTable CARD => (CARDDataTable)Tables["CARD"];

		public CARDFULLDataTable CARDFULL => (CARDFULLDataTable)Tables["CARDFULL"];

		public DOCSIGNDataTable DOCSIGN => (DOCSIGNDataTable)Tables["DOCSIGN"];

		public PACKETDOCSIGNDataTable PACKETDOCSIGN => (PACKETDOCSIGNDataTable)Tables["PACKETDOCSIGN"];

		public AutoProcRstDataTable AutoProcRst => (AutoProcRstDataTable)Tables["AutoProcRst"];

		[Serializable]
		public class CARDDataTable : TypedTable<CARDRow>
		{
			/// <summary>
			/// CODE is the primary key and newIds is false, so callers set CODE themselves; it
			/// cannot be DBNull, and adding a second row with the same CODE throws
			/// ConstraintException.
			/// </summary>
			public CARDDataTable() : base("CARD", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("FLAGS", typeof(int)),
				("INTRASH", typeof(int)),
				("INTRASHDATE", typeof(DateTime)),
				("PERDATE", typeof(DateTime)),
				("PERTYPE", typeof(int)),
				("FORM", typeof(long)),
				("IDORG", typeof(long)),
				("MODUSER", typeof(long)),
				("DOC_OUTID", typeof(string)),
				("CHARCODE", typeof(string)),
				("FORMNAME", typeof(string)),
				("DOCID", typeof(string)))
			{
			}

			/// <summary>
			/// DataTable.NewRow calls this, so every row of the table is a CARDRow and the casts in
			/// TypedTable succeed.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CARDRow(builder);
		}

		public class CARDRow : TypedRow
		{
			internal CARDRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// As the key column it cannot hold DBNull once the row is in the table, so it needs no
			/// null test.
			/// </summary>
			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public int FLAGS { get => Get<int>("FLAGS"); set => Set("FLAGS", value); }
			public bool IsFLAGSNull() => IsNull("FLAGS");

			public int INTRASH { get => Get<int>("INTRASH"); set => Set("INTRASH", value); }
			public bool IsINTRASHNull() => IsNull("INTRASH");

			/// <summary>
			/// Reading throws StrongTypingException while the cell is DBNull, so check
			/// IsINTRASHDATENull first.
			/// </summary>
			public DateTime INTRASHDATE { get => Get<DateTime>("INTRASHDATE"); set => Set("INTRASHDATE", value); }
			public bool IsINTRASHDATENull() => IsNull("INTRASHDATE");

			/// <summary>
			/// PERDATE, PERTYPE, IDORG, MODUSER, FORMNAME and DOCID have no null test, so reading
			/// one that is DBNull throws StrongTypingException.
			/// </summary>
			public DateTime PERDATE { get => Get<DateTime>("PERDATE"); set => Set("PERDATE", value); }

			public int PERTYPE { get => Get<int>("PERTYPE"); set => Set("PERTYPE", value); }

			public long FORM { get => Get<long>("FORM"); set => Set("FORM", value); }
			public bool IsFORMNull() => IsNull("FORM");

			public long IDORG { get => Get<long>("IDORG"); set => Set("IDORG", value); }

			public long MODUSER { get => Get<long>("MODUSER"); set => Set("MODUSER", value); }

			/// <summary>
			/// The setter goes through Set, which turns null into DBNull, so assigning null makes
			/// IsDOC_OUTIDNull true and a later read throw.
			/// </summary>
			public string DOC_OUTID { get => Get<string>("DOC_OUTID"); set => Set("DOC_OUTID", value); }
			public bool IsDOC_OUTIDNull() => IsNull("DOC_OUTID");

			public string CHARCODE { get => Get<string>("CHARCODE"); set => Set("CHARCODE", value); }
			public bool IsCHARCODENull() => IsNull("CHARCODE");

			public string FORMNAME { get => Get<string>("FORMNAME"); set => Set("FORMNAME", value); }

			public string DOCID { get => Get<string>("DOCID"); set => Set("DOCID", value); }
		}

		[Serializable]
		public class CARDFULLDataTable : TypedTable<CARDFULLRow>
		{
			/// <summary>
			/// Same CODE key as CARD and no temporary ids; only FORM has a null test.
			/// </summary>
			public CARDFULLDataTable() : base("CARDFULL", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("FORM", typeof(long)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CARDFULLRow(builder);
		}

		public class CARDFULLRow : TypedRow
		{
			internal CARDFULLRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public long FORM { get => Get<long>("FORM"); set => Set("FORM", value); }
			public bool IsFORMNull() => IsNull("FORM");
		}

		[Serializable]
		public class DOCSIGNDataTable : TypedTable<DOCSIGNRow>
		{
			/// <summary>
			/// newIds is true, so CODE counts down from -1: the first new row gets -1, the next -2,
			/// and so on, keeping new codes apart from positive ones.
			/// </summary>
			public DOCSIGNDataTable() : base("DOCSIGN", new[] { "CODE" }, true,
				("CODE", typeof(long)),
				("CARDCODE", typeof(long)),
				("STATE", typeof(decimal)),
				("FILENAME", typeof(string)),
				("SIGNFILE", typeof(byte[])),
				("SIGNTYPE", typeof(int)),
				("GOVFILENM", typeof(string)),
				("SIGNNUM", typeof(int)),
				("FILETYPE", typeof(int)),
				("TSPOCSP", typeof(int)),
				("HREFWASSEND", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DOCSIGNRow(builder);

			/// <summary>
			/// Returns a detached DOCSIGNRow; it joins the table only when passed to AddDOCSIGNRow.
			/// </summary>
			public DOCSIGNRow NewDOCSIGNRow() => NewTypedRow();

			public void AddDOCSIGNRow(DOCSIGNRow row) => AddTypedRow(row);

			/// <summary>
			/// The values go to Rows.Add in column order, so the parameter order must follow the
			/// column list above; a duplicate CODE throws ConstraintException.
			/// </summary>
			public DOCSIGNRow AddDOCSIGNRow(long CODE, long CARDCODE, decimal STATE, string FILENAME, byte[] SIGNFILE, int SIGNTYPE, string GOVFILENM, int SIGNNUM, int FILETYPE, int TSPOCSP, string HREFWASSEND) => AddTypedRow(CODE, CARDCODE, STATE, FILENAME, SIGNFILE, SIGNTYPE, GOVFILENM, SIGNNUM, FILETYPE, TSPOCSP, HREFWASSEND);
		}

		public class DOCSIGNRow : TypedRow
		{
			internal DOCSIGNRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public long CARDCODE { get => Get<long>("CARDCODE"); set => Set("CARDCODE", value); }
			public bool IsCARDCODENull() => IsNull("CARDCODE");

			/// <summary>
			/// STATE is decimal here while PACKETDOCSIGN.STATE is int, so the two are read with
			/// different types.
			/// </summary>
			public decimal STATE { get => Get<decimal>("STATE"); set => Set("STATE", value); }
			public bool IsSTATENull() => IsNull("STATE");

			public string FILENAME { get => Get<string>("FILENAME"); set => Set("FILENAME", value); }
			public bool IsFILENAMENull() => IsNull("FILENAME");

			public byte[] SIGNFILE { get => Get<byte[]>("SIGNFILE"); set => Set("SIGNFILE", value); }
			public bool IsSIGNFILENull() => IsNull("SIGNFILE");
			/// <summary>
			/// Stores DBNull through Set, so IsSIGNFILENull then returns true and reading SIGNFILE
			/// throws.
			/// </summary>
			public void SetSIGNFILENull() => Set("SIGNFILE", null);

			/// <summary>
			/// SIGNTYPE has no null test; reading it while DBNull throws.
			/// </summary>
			public int SIGNTYPE { get => Get<int>("SIGNTYPE"); set => Set("SIGNTYPE", value); }

			public string GOVFILENM { get => Get<string>("GOVFILENM"); set => Set("GOVFILENM", value); }
			public bool IsGOVFILENMNull() => IsNull("GOVFILENM");

			public int SIGNNUM { get => Get<int>("SIGNNUM"); set => Set("SIGNNUM", value); }
			public bool IsSIGNNUMNull() => IsNull("SIGNNUM");

			public int FILETYPE { get => Get<int>("FILETYPE"); set => Set("FILETYPE", value); }
			public bool IsFILETYPENull() => IsNull("FILETYPE");

			public int TSPOCSP { get => Get<int>("TSPOCSP"); set => Set("TSPOCSP", value); }
			public bool IsTSPOCSPNull() => IsNull("TSPOCSP");

			public string HREFWASSEND { get => Get<string>("HREFWASSEND"); set => Set("HREFWASSEND", value); }
			public bool IsHREFWASSENDNull() => IsNull("HREFWASSEND");

			/// <summary>
			/// Names for FILETYPE values; the column is int, so compare with a cast, e.g.
			/// (int)FileType.TTN is 5.
			/// </summary>
			public enum FileType
			{
				Xml = 0,
				TTN = 5
			}

			public enum TimeServerType
			{
				ProxySign = 2
			}
		}

		[Serializable]
		public class PACKETDOCSIGNDataTable : TypedTable<PACKETDOCSIGNRow>
		{
			/// <summary>
			/// No column here has a null test, so reading any DBNull cell throws
			/// StrongTypingException.
			/// </summary>
			public PACKETDOCSIGNDataTable() : base("PACKETDOCSIGN", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("DATA", typeof(byte[])),
				("FILENAME", typeof(string)),
				("STATE", typeof(int)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new PACKETDOCSIGNRow(builder);
		}

		public class PACKETDOCSIGNRow : TypedRow
		{
			internal PACKETDOCSIGNRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public byte[] DATA { get => Get<byte[]>("DATA"); set => Set("DATA", value); }

			public string FILENAME { get => Get<string>("FILENAME"); set => Set("FILENAME", value); }

			public int STATE { get => Get<int>("STATE"); set => Set("STATE", value); }
		}

		[Serializable]
		public class AutoProcRstDataTable : TypedTable<AutoProcRstRow>
		{
			/// <summary>
			/// Keyed on CARDCODE rather than CODE, so the register holds one row per card; a second
			/// row for the same card throws ConstraintException.
			/// </summary>
			public AutoProcRstDataTable() : base("AutoProcRst", new[] { "CARDCODE" }, false,
				("CARDCODE", typeof(long)),
				("FORM", typeof(long)),
				("PART", typeof(long)),
				("CHILD_COUNT", typeof(int)),
				("DOCNAME", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new AutoProcRstRow(builder);
		}

		public class AutoProcRstRow : TypedRow
		{
			internal AutoProcRstRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CARDCODE { get => Get<long>("CARDCODE"); set => Set("CARDCODE", value); }

			public long FORM { get => Get<long>("FORM"); set => Set("FORM", value); }

			public long PART { get => Get<long>("PART"); set => Set("PART", value); }

			public int CHILD_COUNT { get => Get<int>("CHILD_COUNT"); set => Set("CHILD_COUNT", value); }

			public string DOCNAME { get => Get<string>("DOCNAME"); set => Set("DOCNAME", value); }
		}
	}
}
