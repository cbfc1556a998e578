/*
 * Holds organisation data in memory as a DataSet of four typed tables, ORG, ORGADR, ORGADRTEL and
 * ORGHISTORY, each a TypedTable<T> subclass paired with a TypedRow subclass. The constructor
 * creates and registers the tables. Each table property finds its table again by name and casts
 * it, so the name passed to a table's base constructor and the name in its accessor must agree.
 * Each table overrides NewRowFromBuilder so the DataTable builds rows of its own row type. Every
 * row property reads and writes its column by name through Get<T> and Set.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Organisations: card, addresses, phones and history.
	/// </summary>
	[Serializable]
	public class OrgDS : DataSet
	{
		/// <summary>
		/// Registers all four tables on construction; if one were not added, its accessor's lookup
		/// by name would find nothing and return null, since the collection indexer returns null
		/// for an unknown name.
		/// </summary>
		public OrgDS()
		{
			DataSetName = "OrgDS";
			Tables.Add(new ORGDataTable());
			Tables.Add(new ORGADRDataTable());
			Tables.Add(new ORGADRTELDataTable());
			Tables.Add(new ORGHISTORYDataTable());
		}

		/// <summary>
		/// Looks the table up by name on every call instead of keeping a field; a table of another
		/// type stored under the name ORG would make the cast throw InvalidCastException.
		/// </summary>
		public ORGDataTable ORG => (ORGDataTable)Tables["ORG"];

		public ORGADRDataTable ORGADR => (ORGADRDataTable)Tables["ORGADR"];

		public ORGADRTELDataTable ORGADRTEL => (ORGADRTELDataTable)Tables["ORGADRTEL"];

		public ORGHISTORYDataTable ORGHISTORY => (ORGHISTORYDataTable)Tables["ORGHISTORY"];

		[Serializable]
		public class ORGDataTable : TypedTable<ORGRow>
		{
			/// <summary>
			/// Declares each ORG column as a name and CLR type pair, in this order; the row
			/// properties repeat these names as strings, so renaming or retyping a column means
			/// changing the matching ORGRow property too. CODE is the column named in the array
			/// passed ahead of the flag.
			/// </summary>
			public ORGDataTable() : base("ORG", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("EDRPOU", typeof(string)),
				("NAME", typeof(string)),
				("BROSPNUM", typeof(string)),
				("CATPLATNUM", typeof(int)),
				("CHIEFACCINDTAX", typeof(string)),
				("CHILDORGSEND", typeof(int)),
				("DCZNUM", typeof(string)),
				("DEPT", typeof(string)),
				("DEPTPDR", typeof(string)),
				("GOVREG", typeof(int)),
				("GOVREGDATE", typeof(DateTime)),
				("GOVREGNAME", typeof(string)),
				("INDTAXNUM", typeof(string)),
				("INSURNUM", typeof(string)),
				("ISSUES", typeof(int)),
				("JUR", typeof(int)),
				("KOATYY", typeof(string)),
				("KS", typeof(int)),
				("KTVK", typeof(string)),
				("KVEDNUM", typeof(int)),
				("KVK", typeof(string)),
				("LEADINDTAX", typeof(string)),
				("MAINORGXCHGSERT", typeof(string)),
				("ORGLEGAL", typeof(int)),
				("ORGMAIN", typeof(long)),
				("ORG_TYPE_PFU", typeof(int)),
				("OSONUM", typeof(int)),
				("PFUDEPT", typeof(string)),
				("PFUNUM", typeof(string)),
				("PFUOGU", typeof(string)),
				("PRINTIMGSIGN", typeof(int)),
				("PRINTIMGSTAMP", typeof(int)),
				("PRINTNAMEPARTNER", typeof(int)),
				("PROCPTAX", typeof(int)),
				("PROF_RISK", typeof(string)),
				("PROPERTY", typeof(int)),
				("TAXINSPNUM", typeof(string)),
				("UNEMPNUM", typeof(string)),
				("USESDOMAIL", typeof(int)),
				("USESHORTCURRENCY", typeof(int)),
				("WATER", typeof(string)),
				("DFCHECK", typeof(int)),
				("LOWEDKPRIORITY", typeof(int)),
				("NNSIGNERCHECK", typeof(int)),
				("RROSIGNERCHECK", typeof(int)),
				("RTFSIGNERCHECK", typeof(int)))
			{
			}

			/// <summary>
			/// DataTable calls this override whenever it builds a row, both for NewRow and when
			/// rows are loaded, so every row in ORG is an ORGRow and casting a row of this table to
			/// ORGRow holds.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ORGRow(builder);
		}

		/// <summary>
		/// Typed view of one ORG row: each property hands its column name to Get&lt;T&gt; or Set,
		/// and 40 of its 47 columns also have an Is...Null method for testing the column before
		/// reading it.
		/// </summary>
		public class ORGRow : TypedRow
		{
			/// <summary>
			/// Internal, so code outside this assembly obtains ORGRow objects only from the table,
			/// which creates them in NewRowFromBuilder.
			/// </summary>
			internal ORGRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// CODE has no Is...Null companion; it is read and written as long, the same type the
			/// table declares for it.
			/// </summary>
			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string EDRPOU { get => Get<string>("EDRPOU"); set => Set("EDRPOU", value); }
			/// <summary>
			/// Call this before reading EDRPOU when the column may hold no value, because the
			/// getter goes straight to Get&lt;string&gt; without testing.
			/// </summary>
			public bool IsEDRPOUNull() => IsNull("EDRPOU");

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
			public bool IsNAMENull() => IsNull("NAME");

			public string BROSPNUM { get => Get<string>("BROSPNUM"); set => Set("BROSPNUM", value); }
			public bool IsBROSPNUMNull() => IsNull("BROSPNUM");

			/// <summary>
			/// Like the other int, long and DateTime properties, this getter returns a value type
			/// and so cannot hand back null for an empty column; IsCATPLATNUMNull is the way to
			/// tell.
			/// </summary>
			public int CATPLATNUM { get => Get<int>("CATPLATNUM"); set => Set("CATPLATNUM", value); }
			public bool IsCATPLATNUMNull() => IsNull("CATPLATNUM");

			public string CHIEFACCINDTAX { get => Get<string>("CHIEFACCINDTAX"); set => Set("CHIEFACCINDTAX", value); }
			public bool IsCHIEFACCINDTAXNull() => IsNull("CHIEFACCINDTAX");

			public int CHILDORGSEND { get => Get<int>("CHILDORGSEND"); set => Set("CHILDORGSEND", value); }
			public bool IsCHILDORGSENDNull() => IsNull("CHILDORGSEND");

			public string DCZNUM { get => Get<string>("DCZNUM"); set => Set("DCZNUM", value); }
			public bool IsDCZNUMNull() => IsNull("DCZNUM");

			public string DEPT { get => Get<string>("DEPT"); set => Set("DEPT", value); }
			public bool IsDEPTNull() => IsNull("DEPT");

			public string DEPTPDR { get => Get<string>("DEPTPDR"); set => Set("DEPTPDR", value); }
			public bool IsDEPTPDRNull() => IsNull("DEPTPDR");

			public int GOVREG { get => Get<int>("GOVREG"); set => Set("GOVREG", value); }
			public bool IsGOVREGNull() => IsNull("GOVREG");

			/// <summary>
			/// GOVREGDATE is the only DateTime column in ORG; test IsGOVREGDATENull before reading
			/// it.
			/// </summary>
			public DateTime GOVREGDATE { get => Get<DateTime>("GOVREGDATE"); set => Set("GOVREGDATE", value); }
			public bool IsGOVREGDATENull() => IsNull("GOVREGDATE");

			public string GOVREGNAME { get => Get<string>("GOVREGNAME"); set => Set("GOVREGNAME", value); }
			public bool IsGOVREGNAMENull() => IsNull("GOVREGNAME");

			public string INDTAXNUM { get => Get<string>("INDTAXNUM"); set => Set("INDTAXNUM", value); }
			public bool IsINDTAXNUMNull() => IsNull("INDTAXNUM");

			public string INSURNUM { get => Get<string>("INSURNUM"); set => Set("INSURNUM", value); }
			public bool IsINSURNUMNull() => IsNull("INSURNUM");

			public int ISSUES { get => Get<int>("ISSUES"); set => Set("ISSUES", value); }
			public bool IsISSUESNull() => IsNull("ISSUES");

			/// <summary>
			/// JUR has no Is...Null method in this class, so callers have no typed check for an
			/// empty JUR; ORGADR also declares an int JUR column.
			/// </summary>
			public int JUR { get => Get<int>("JUR"); set => Set("JUR", value); }

			public string KOATYY { get => Get<string>("KOATYY"); set => Set("KOATYY", value); }
			public bool IsKOATYYNull() => IsNull("KOATYY");

			public int KS { get => Get<int>("KS"); set => Set("KS", value); }
			public bool IsKSNull() => IsNull("KS");

			public string KTVK { get => Get<string>("KTVK"); set => Set("KTVK", value); }
			public bool IsKTVKNull() => IsNull("KTVK");

			public int KVEDNUM { get => Get<int>("KVEDNUM"); set => Set("KVEDNUM", value); }
			public bool IsKVEDNUMNull() => IsNull("KVEDNUM");

			public string KVK { get => Get<string>("KVK"); set => Set("KVK", value); }
			public bool IsKVKNull() => IsNull("KVK");

			public string LEADINDTAX { get => Get<string>("LEADINDTAX"); set => Set("LEADINDTAX", value); }
			public bool IsLEADINDTAXNull() => IsNull("LEADINDTAX");

			public string MAINORGXCHGSERT { get => Get<string>("MAINORGXCHGSERT"); set => Set("MAINORGXCHGSERT", value); }
			public bool IsMAINORGXCHGSERTNull() => IsNull("MAINORGXCHGSERT");

			public int ORGLEGAL { get => Get<int>("ORGLEGAL"); set => Set("ORGLEGAL", value); }
			public bool IsORGLEGALNull() => IsNull("ORGLEGAL");

			/// <summary>
			/// Declared long like CODE, while every other numeric column of ORG is int.
			/// </summary>
			public long ORGMAIN { get => Get<long>("ORGMAIN"); set => Set("ORGMAIN", value); }
			public bool IsORGMAINNull() => IsNull("ORGMAIN");

			public int ORG_TYPE_PFU { get => Get<int>("ORG_TYPE_PFU"); set => Set("ORG_TYPE_PFU", value); }
			public bool IsORG_TYPE_PFUNull() => IsNull("ORG_TYPE_PFU");

			public int OSONUM { get => Get<int>("OSONUM"); set => Set("OSONUM", value); }
			public bool IsOSONUMNull() => IsNull("OSONUM");

			public string PFUDEPT { get => Get<string>("PFUDEPT"); set => Set("PFUDEPT", value); }
			public bool IsPFUDEPTNull() => IsNull("PFUDEPT");

			public string PFUNUM { get => Get<string>("PFUNUM"); set => Set("PFUNUM", value); }
			public bool IsPFUNUMNull() => IsNull("PFUNUM");

			public string PFUOGU { get => Get<string>("PFUOGU"); set => Set("PFUOGU", value); }
			public bool IsPFUOGUNull() => IsNull("PFUOGU");

			public int PRINTIMGSIGN { get => Get<int>("PRINTIMGSIGN"); set => Set("PRINTIMGSIGN", value); }
			public bool IsPRINTIMGSIGNNull() => IsNull("PRINTIMGSIGN");

			public int PRINTIMGSTAMP { get => Get<int>("PRINTIMGSTAMP"); set => Set("PRINTIMGSTAMP", value); }
			public bool IsPRINTIMGSTAMPNull() => IsNull("PRINTIMGSTAMP");

			public int PRINTNAMEPARTNER { get => Get<int>("PRINTNAMEPARTNER"); set => Set("PRINTNAMEPARTNER", value); }
			public bool IsPRINTNAMEPARTNERNull() => IsNull("PRINTNAMEPARTNER");

			public int PROCPTAX { get => Get<int>("PROCPTAX"); set => Set("PROCPTAX", value); }
			public bool IsPROCPTAXNull() => IsNull("PROCPTAX");

			public string PROF_RISK { get => Get<string>("PROF_RISK"); set => Set("PROF_RISK", value); }
			public bool IsPROF_RISKNull() => IsNull("PROF_RISK");

			public int PROPERTY { get => Get<int>("PROPERTY"); set => Set("PROPERTY", value); }
			public bool IsPROPERTYNull() => IsNull("PROPERTY");

			public string TAXINSPNUM { get => Get<string>("TAXINSPNUM"); set => Set("TAXINSPNUM", value); }
			public bool IsTAXINSPNUMNull() => IsNull("TAXINSPNUM");

			public string UNEMPNUM { get => Get<string>("UNEMPNUM"); set => Set("UNEMPNUM", value); }
			public bool IsUNEMPNUMNull() => IsNull("UNEMPNUM");

			public int USESDOMAIL { get => Get<int>("USESDOMAIL"); set => Set("USESDOMAIL", value); }
			public bool IsUSESDOMAILNull() => IsNull("USESDOMAIL");

			public int USESHORTCURRENCY { get => Get<int>("USESHORTCURRENCY"); set => Set("USESHORTCURRENCY", value); }
			public bool IsUSESHORTCURRENCYNull() => IsNull("USESHORTCURRENCY");

			public string WATER { get => Get<string>("WATER"); set => Set("WATER", value); }
			public bool IsWATERNull() => IsNull("WATER");

			/// <summary>
			/// DFCHECK and the four properties after it have no Is...Null methods, unlike the
			/// columns declared before them.
			/// </summary>
			public int DFCHECK { get => Get<int>("DFCHECK"); set => Set("DFCHECK", value); }

			public int LOWEDKPRIORITY { get => Get<int>("LOWEDKPRIORITY"); set => Set("LOWEDKPRIORITY", value); }

			public int NNSIGNERCHECK { get => Get<int>("NNSIGNERCHECK"); set => Set("NNSIGNERCHECK", value); }

			public int RROSIGNERCHECK { get => Get<int>("RROSIGNERCHECK"); set => Set("RROSIGNERCHECK", value); }

			public int RTFSIGNERCHECK { get => Get<int>("RTFSIGNERCHECK"); set => Set("RTFSIGNERCHECK", value); }
		}

		[Serializable]
		public class ORGADRDataTable : TypedTable<ORGADRRow>
		{
			/// <summary>
			/// ORGADR declares four columns and, like the other tables here, names CODE in the
			/// array before the flag, which is false throughout OrgDS.
			/// </summary>
			public ORGADRDataTable() : base("ORGADR", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("JUR", typeof(int)),
				("FULLORGADR", typeof(string)),
				("EMAIL", typeof(string)))
			{
			}

			/// <summary>
			/// Makes every row built by this table an ORGADRRow.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ORGADRRow(builder);
		}

		/// <summary>
		/// CODE and JUR have no null checks here; FULLORGADR and EMAIL do.
		/// </summary>
		public class ORGADRRow : TypedRow
		{
			internal ORGADRRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public int JUR { get => Get<int>("JUR"); set => Set("JUR", value); }

			public string FULLORGADR { get => Get<string>("FULLORGADR"); set => Set("FULLORGADR", value); }
			public bool IsFULLORGADRNull() => IsNull("FULLORGADR");

			public string EMAIL { get => Get<string>("EMAIL"); set => Set("EMAIL", value); }
			public bool IsEMAILNull() => IsNull("EMAIL");
		}

		[Serializable]
		public class ORGADRTELDataTable : TypedTable<ORGADRTELRow>
		{
			/// <summary>
			/// Only two columns, CODE and the TELNUM string, and only TELNUM has a null check.
			/// </summary>
			public ORGADRTELDataTable() : base("ORGADRTEL", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("TELNUM", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ORGADRTELRow(builder);
		}

		public class ORGADRTELRow : TypedRow
		{
			internal ORGADRTELRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string TELNUM { get => Get<string>("TELNUM"); set => Set("TELNUM", value); }
			public bool IsTELNUMNull() => IsNull("TELNUM");
		}

		[Serializable]
		public class ORGHISTORYDataTable : TypedTable<ORGHISTORYRow>
		{
			/// <summary>
			/// CODE is the only column, so each ORGHISTORYRow carries a single long value.
			/// </summary>
			public ORGHISTORYDataTable() : base("ORGHISTORY", new[] { "CODE" }, false,
				("CODE", typeof(long)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ORGHISTORYRow(builder);
		}

		public class ORGHISTORYRow : TypedRow
		{
			internal ORGHISTORYRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }
		}
	}
}
