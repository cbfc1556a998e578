/*
 * Gathers RTF template data in one DataSet of five typed tables: RDCARD with document metadata and
 * a DATA byte array, RDTEMPLATE with the RTFDOC byte array, RDIMAGE with image bytes and signer
 * text, the HBSDOC lookup, and RDCARDLINKS. The constructor registers all five, and the properties
 * fetch each one by name and cast it. RDIMAGE and RDCARDLINKS are the only tables with helpers for
 * adding rows: RDIMAGE has a create-then-add pair, and RDCARDLINKS has one method taking every
 * column value. Every row type is produced by its table's NewRowFromBuilder override.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Templates of the RTF documents: card, template, images, links and document types.
	/// </summary>
	[Serializable]
	public class RTFTmplDS : DataSet
	{
		/// <summary>
		/// Adds all five tables; the accessors below depend on each one being present under its
		/// name.
		/// </summary>
		public RTFTmplDS()
		{
			DataSetName = "RTFTmplDS";
			Tables.Add(new RDCARDDataTable());
			Tables.Add(new RDTEMPLATEDataTable());
			Tables.Add(new RDIMAGEDataTable());
			Tables.Add(new HBSDOCDataTable());
			Tables.Add(new RDCARDLINKSDataTable());
		}

		public RDCARDDataTable RDCARD => (RDCARDDataTable)Tables["RDCARD"];

		public RDTEMPLATEDataTable RDTEMPLATE => (RDTEMPLATEDataTable)Tables["RDTEMPLATE"];

		public RDIMAGEDataTable RDIMAGE => (RDIMAGEDataTable)Tables["RDIMAGE"];

		public HBSDOCDataTable HBSDOC => (HBSDOCDataTable)Tables["HBSDOC"];

		public RDCARDLINKSDataTable RDCARDLINKS => (RDCARDLINKSDataTable)Tables["RDCARDLINKS"];

		[Serializable]
		public class RDCARDDataTable : TypedTable<RDCARDRow>
		{
			/// <summary>
			/// This RDCARD has sixteen columns, against two in the RDCARD of RTFDocDS; the two
			/// nested types cannot be cast to each other.
			/// </summary>
			public RDCARDDataTable() : base("RDCARD", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("CHARCODE", typeof(string)),
				("SDOCTYPE", typeof(int)),
				("ROUTE", typeof(short)),
				("ROUTEPOSITION", typeof(int)),
				("GUID", typeof(string)),
				("DOCDATE", typeof(DateTime)),
				("NUM", typeof(string)),
				("OUTID", typeof(string)),
				("PCTPEXCFIO", typeof(string)),
				("PARTCODE", typeof(int)),
				("PNAME", typeof(string)),
				("PEDRPOU", typeof(string)),
				("PDEPT", typeof(string)),
				("DATA", typeof(byte[])),
				("PSNDEDRPOU", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new RDCARDRow(builder);
		}

		/// <summary>
		/// Most properties have an Is...Null check; CODE, DOCDATE, OUTID, PCTPEXCFIO and PSNDEDRPOU
		/// do not.
		/// </summary>
		public class RDCARDRow : TypedRow
		{
			internal RDCARDRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string CHARCODE { get => Get<string>("CHARCODE"); set => Set("CHARCODE", value); }
			public bool IsCHARCODENull() => IsNull("CHARCODE");

			public int SDOCTYPE { get => Get<int>("SDOCTYPE"); set => Set("SDOCTYPE", value); }
			public bool IsSDOCTYPENull() => IsNull("SDOCTYPE");

			/// <summary>
			/// ROUTE is short, while ROUTEPOSITION after it is int.
			/// </summary>
			public short ROUTE { get => Get<short>("ROUTE"); set => Set("ROUTE", value); }
			public bool IsROUTENull() => IsNull("ROUTE");

			public int ROUTEPOSITION { get => Get<int>("ROUTEPOSITION"); set => Set("ROUTEPOSITION", value); }
			public bool IsROUTEPOSITIONNull() => IsNull("ROUTEPOSITION");

			public string GUID { get => Get<string>("GUID"); set => Set("GUID", value); }
			public bool IsGUIDNull() => IsNull("GUID");

			/// <summary>
			/// A DateTime getter cannot return null, and no IsDOCDATENull exists, so this class
			/// gives no way to test DOCDATE before reading it.
			/// </summary>
			public DateTime DOCDATE { get => Get<DateTime>("DOCDATE"); set => Set("DOCDATE", value); }

			public string NUM { get => Get<string>("NUM"); set => Set("NUM", value); }
			public bool IsNUMNull() => IsNull("NUM");

			public string OUTID { get => Get<string>("OUTID"); set => Set("OUTID", value); }

			public string PCTPEXCFIO { get => Get<string>("PCTPEXCFIO"); set => Set("PCTPEXCFIO", value); }

			public int PARTCODE { get => Get<int>("PARTCODE"); set => Set("PARTCODE", value); }
			public bool IsPARTCODENull() => IsNull("PARTCODE");

			public string PNAME { get => Get<string>("PNAME"); set => Set("PNAME", value); }
			public bool IsPNAMENull() => IsNull("PNAME");

			public string PEDRPOU { get => Get<string>("PEDRPOU"); set => Set("PEDRPOU", value); }
			public bool IsPEDRPOUNull() => IsNull("PEDRPOU");

			public string PDEPT { get => Get<string>("PDEPT"); set => Set("PDEPT", value); }
			public bool IsPDEPTNull() => IsNull("PDEPT");

			/// <summary>
			/// DATA is the card's byte array; check IsDATANull before reading it when the column
			/// may be empty.
			/// </summary>
			public byte[] DATA { get => Get<byte[]>("DATA"); set => Set("DATA", value); }
			public bool IsDATANull() => IsNull("DATA");

			public string PSNDEDRPOU { get => Get<string>("PSNDEDRPOU"); set => Set("PSNDEDRPOU", value); }
		}

		[Serializable]
		public class RDTEMPLATEDataTable : TypedTable<RDTEMPLATERow>
		{
			/// <summary>
			/// Carries the template body in the RTFDOC byte array, along with CHARCODE, NAME and
			/// four int columns.
			/// </summary>
			public RDTEMPLATEDataTable() : base("RDTEMPLATE", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("CHARCODE", typeof(string)),
				("NAME", typeof(string)),
				("PCTTYPE", typeof(int)),
				("SDOCTYPE", typeof(int)),
				("PARTCODE", typeof(int)),
				("RTFDOC", typeof(byte[])),
				("GB_ACCESS", typeof(int)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new RDTEMPLATERow(builder);
		}

		/// <summary>
		/// Only NAME and RTFDOC have null checks; CHARCODE and the int properties PCTTYPE,
		/// SDOCTYPE, PARTCODE and GB_ACCESS are read without one.
		/// </summary>
		public class RDTEMPLATERow : TypedRow
		{
			internal RDTEMPLATERow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string CHARCODE { get => Get<string>("CHARCODE"); set => Set("CHARCODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
			public bool IsNAMENull() => IsNull("NAME");

			public int PCTTYPE { get => Get<int>("PCTTYPE"); set => Set("PCTTYPE", value); }

			public int SDOCTYPE { get => Get<int>("SDOCTYPE"); set => Set("SDOCTYPE", value); }

			public int PARTCODE { get => Get<int>("PARTCODE"); set => Set("PARTCODE", value); }

			public byte[] RTFDOC { get => Get<byte[]>("RTFDOC"); set => Set("RTFDOC", value); }
			public bool IsRTFDOCNull() => IsNull("RTFDOC");

			public int GB_ACCESS { get => Get<int>("GB_ACCESS"); set => Set("GB_ACCESS", value); }
		}

		[Serializable]
		public class RDIMAGEDataTable : TypedTable<RDIMAGERow>
		{
			/// <summary>
			/// Uses int for CODE and CARDCODE where the RDCARD table above uses long, and passes
			/// true as the flag, the only table of this DataSet to do so.
			/// </summary>
			public RDIMAGEDataTable() : base("RDIMAGE", new[] { "CODE" }, true,
				("CODE", typeof(int)),
				("CARDCODE", typeof(int)),
				("SIGNSTATE", typeof(short)),
				("DRFO", typeof(string)),
				("ROUTE", typeof(short)),
				("SIDE", typeof(short)),
				("IMGDATA", typeof(byte[])),
				("SIGNERNAME", typeof(string)),
				("SIGNERPOSNAME", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new RDIMAGERow(builder);

			/// <summary>
			/// Create a row here, fill its columns, then add it with AddRDIMAGERow.
			/// </summary>
			public RDIMAGERow NewRDIMAGERow() => NewTypedRow();

			public void AddRDIMAGERow(RDIMAGERow row) => AddTypedRow(row);
		}

		public class RDIMAGERow : TypedRow
		{
			internal RDIMAGERow(DataRowBuilder builder) : base(builder)
			{
			}

			public int CODE { get => Get<int>("CODE"); set => Set("CODE", value); }

			/// <summary>
			/// Declared int here, so storing an RDCARD CODE, which is long, needs an explicit cast
			/// and a value within int's range.
			/// </summary>
			public int CARDCODE { get => Get<int>("CARDCODE"); set => Set("CARDCODE", value); }

			public short SIGNSTATE { get => Get<short>("SIGNSTATE"); set => Set("SIGNSTATE", value); }
			public bool IsSIGNSTATENull() => IsNull("SIGNSTATE");

			public string DRFO { get => Get<string>("DRFO"); set => Set("DRFO", value); }
			public bool IsDRFONull() => IsNull("DRFO");

			/// <summary>
			/// ROUTE has no null check here, unlike SIGNSTATE and SIDE, the other short columns.
			/// </summary>
			public short ROUTE { get => Get<short>("ROUTE"); set => Set("ROUTE", value); }

			public short SIDE { get => Get<short>("SIDE"); set => Set("SIDE", value); }
			public bool IsSIDENull() => IsNull("SIDE");

			/// <summary>
			/// Image bytes; IsIMGDATANull tells whether the column holds any.
			/// </summary>
			public byte[] IMGDATA { get => Get<byte[]>("IMGDATA"); set => Set("IMGDATA", value); }
			public bool IsIMGDATANull() => IsNull("IMGDATA");

			public string SIGNERNAME { get => Get<string>("SIGNERNAME"); set => Set("SIGNERNAME", value); }
			public bool IsSIGNERNAMENull() => IsNull("SIGNERNAME");

			public string SIGNERPOSNAME { get => Get<string>("SIGNERPOSNAME"); set => Set("SIGNERPOSNAME", value); }
			public bool IsSIGNERPOSNAMENull() => IsNull("SIGNERPOSNAME");
		}

		[Serializable]
		public class HBSDOCDataTable : TypedTable<HBSDOCRow>
		{
			/// <summary>
			/// HBSDOC keeps a short CODE with NUM and NAME strings, and HBSDOCRow has no null check
			/// for any of them.
			/// </summary>
			public HBSDOCDataTable() : base("HBSDOC", new[] { "CODE" }, false,
				("CODE", typeof(short)),
				("NUM", typeof(string)),
				("NAME", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new HBSDOCRow(builder);
		}

		public class HBSDOCRow : TypedRow
		{
			internal HBSDOCRow(DataRowBuilder builder) : base(builder)
			{
			}

			public short CODE { get => Get<short>("CODE"); set => Set("CODE", value); }

			public string NUM { get => Get<string>("NUM"); set => Set("NUM", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
		}

		[Serializable]
		public class RDCARDLINKSDataTable : TypedTable<RDCARDLINKSRow>
		{
			/// <summary>
			/// Passes null where every other table passes a CODE array, and has no CODE column;
			/// CARDCODE and LINKCARDCODE are both long.
			/// </summary>
			public RDCARDLINKSDataTable() : base("RDCARDLINKS", null, false,
				("CARDCODE", typeof(long)),
				("NAME", typeof(string)),
				("LINKTYPE", typeof(int)),
				("IDUSER", typeof(int)),
				("MODDATE", typeof(DateTime)),
				("NOTES", typeof(string)),
				("DATA", typeof(byte[])),
				("LINKCARDCODE", typeof(long)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new RDCARDLINKSRow(builder);

			/// <summary>
			/// Takes one value per column and forwards them in the order the columns are declared
			/// above, returning the row from AddTypedRow; keep the parameter order and the column
			/// order in step when editing either.
			/// </summary>
			public RDCARDLINKSRow AddRDCARDLINKSRow(long CARDCODE, string NAME, int LINKTYPE, int IDUSER, DateTime MODDATE, string NOTES, byte[] DATA, long LINKCARDCODE) => AddTypedRow(CARDCODE, NAME, LINKTYPE, IDUSER, MODDATE, NOTES, DATA, LINKCARDCODE);
		}

		/// <summary>
		/// None of the eight properties has an Is...Null method.
		/// </summary>
		public class RDCARDLINKSRow : TypedRow
		{
			internal RDCARDLINKSRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CARDCODE { get => Get<long>("CARDCODE"); set => Set("CARDCODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }

			public int LINKTYPE { get => Get<int>("LINKTYPE"); set => Set("LINKTYPE", value); }

			public int IDUSER { get => Get<int>("IDUSER"); set => Set("IDUSER", value); }

			public DateTime MODDATE { get => Get<DateTime>("MODDATE"); set => Set("MODDATE", value); }

			public string NOTES { get => Get<string>("NOTES"); set => Set("NOTES", value); }

			public byte[] DATA { get => Get<byte[]>("DATA"); set => Set("DATA", value); }

			public long LINKCARDCODE { get => Get<long>("LINKCARDCODE"); set => Set("LINKCARDCODE", value); }
		}
	}
}
