/*
 * Typed certificate register built on the TypedTable and TypedRow bases. The data set owns one
 * CERTIF table, and the table builds CERTIFRow objects. Each row property reads or writes its
 * column by name through Get and Set, and some columns also get an IsXNull test built on
 * DataRow.IsNull.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace ZvitData
{
	/// <summary>
	/// Register of certificates.
	/// </summary>
	[Serializable]
	public class CertDS : DataSet
	{
		/// <summary>
		/// The table must be added here, since the CERTIF getter finds it by name and casts it;
		/// without it that getter would yield null.
		/// </summary>
		public CertDS()
		{
			DataSetName = "CertDS";
			Tables.Add(new CERTIFDataTable());
		}

		public CERTIFDataTable CERTIF => (CERTIFDataTable)Tables["CERTIF"];

		[Serializable]
		public class CERTIFDataTable : TypedTable<CERTIFRow>
		{
			/// <summary>
			/// The column names here must match the strings that the CERTIFRow properties pass to
			/// Get, Set and IsNull; a renamed column that is left unmatched fails only at run time.
			/// </summary>
			public CERTIFDataTable() : base("CERTIF", new[] { "CODE" }, true,
				("CODE", typeof(long)),
				("SERIAL", typeof(string)),
				("EDRPOU", typeof(string)),
				("DRFO", typeof(string)),
				("SIGNLEVEL", typeof(int)),
				("CERTDATA", typeof(byte[])),
				("CERTBLOCK", typeof(int)),
				("CERTTYPE", typeof(int)),
				("DEPT", typeof(string)),
				("DTEND", typeof(DateTime)),
				("DTFROM", typeof(DateTime)),
				("DTIMP", typeof(DateTime)),
				("FORCRYPT", typeof(int)),
				("FORSIGN", typeof(int)),
				("ISKEYINDEVICE", typeof(int)),
				("ISNAME", typeof(string)),
				("ISSMARTID", typeof(int)),
				("ISSUERNAME", typeof(string)),
				("SN", typeof(string)),
				("ISGOV", typeof(int)))
			{
			}

			/// <summary>
			/// Deserialization constructor, needed because the table is marked Serializable and a
			/// DataTable restores itself through this signature.
			/// </summary>
			protected CERTIFDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Makes the table's NewRow produce CERTIFRow instead of a plain DataRow, so the typed
			/// helpers and their casts get CERTIFRow.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CERTIFRow(builder);

			public CERTIFRow NewCERTIFRow() => NewTypedRow();

			public void AddCERTIFRow(CERTIFRow row) => AddTypedRow(row);

			/// <summary>
			/// Takes the row out of the Rows collection itself instead of only marking it deleted,
			/// so no Deleted state is left for a later update.
			/// </summary>
			public void RemoveCERTIFRow(CERTIFRow row) => Rows.Remove(row);
		}

		public class CERTIFRow : TypedRow
		{
			/// <summary>
			/// Internal, so code outside the assembly gets rows from the table rather than building
			/// them.
			/// </summary>
			internal CERTIFRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string SERIAL { get => Get<string>("SERIAL"); set => Set("SERIAL", value); }
			public bool IsSERIALNull() => IsNull("SERIAL");

			public string EDRPOU { get => Get<string>("EDRPOU"); set => Set("EDRPOU", value); }
			public bool IsEDRPOUNull() => IsNull("EDRPOU");

			public string DRFO { get => Get<string>("DRFO"); set => Set("DRFO", value); }
			public bool IsDRFONull() => IsNull("DRFO");

			public int SIGNLEVEL { get => Get<int>("SIGNLEVEL"); set => Set("SIGNLEVEL", value); }
			public bool IsSIGNLEVELNull() => IsNull("SIGNLEVEL");

			public byte[] CERTDATA { get => Get<byte[]>("CERTDATA"); set => Set("CERTDATA", value); }
			public bool IsCERTDATANull() => IsNull("CERTDATA");

			/// <summary>
			/// CERTBLOCK, CERTTYPE, DEPT, DTIMP, ISNAME, ISSUERNAME, SN and ISGOV have no IsNull
			/// helper; to test them for null, a caller uses DataRow.IsNull with the column name.
			/// </summary>
			public int CERTBLOCK { get => Get<int>("CERTBLOCK"); set => Set("CERTBLOCK", value); }

			public int CERTTYPE { get => Get<int>("CERTTYPE"); set => Set("CERTTYPE", value); }

			public string DEPT { get => Get<string>("DEPT"); set => Set("DEPT", value); }

			public DateTime DTEND { get => Get<DateTime>("DTEND"); set => Set("DTEND", value); }
			public bool IsDTENDNull() => IsNull("DTEND");

			public DateTime DTFROM { get => Get<DateTime>("DTFROM"); set => Set("DTFROM", value); }
			public bool IsDTFROMNull() => IsNull("DTFROM");

			public DateTime DTIMP { get => Get<DateTime>("DTIMP"); set => Set("DTIMP", value); }

			public int FORCRYPT { get => Get<int>("FORCRYPT"); set => Set("FORCRYPT", value); }
			public bool IsFORCRYPTNull() => IsNull("FORCRYPT");

			public int FORSIGN { get => Get<int>("FORSIGN"); set => Set("FORSIGN", value); }
			public bool IsFORSIGNNull() => IsNull("FORSIGN");

			public int ISKEYINDEVICE { get => Get<int>("ISKEYINDEVICE"); set => Set("ISKEYINDEVICE", value); }
			public bool IsISKEYINDEVICENull() => IsNull("ISKEYINDEVICE");

			public string ISNAME { get => Get<string>("ISNAME"); set => Set("ISNAME", value); }

			public int ISSMARTID { get => Get<int>("ISSMARTID"); set => Set("ISSMARTID", value); }
			public bool IsISSMARTIDNull() => IsNull("ISSMARTID");

			public string ISSUERNAME { get => Get<string>("ISSUERNAME"); set => Set("ISSUERNAME", value); }

			public string SN { get => Get<string>("SN"); set => Set("SN", value); }

			public int ISGOV { get => Get<int>("ISGOV"); set => Set("ISGOV", value); }
		}
	}
}
