/*
 * Typed address book and mail server settings. The data set owns an ADDRBOOK and a MAILSERVERS
 * table, and each table builds its own row class. Every row property reads or writes its column by
 * name. No relation is added between the two tables.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Mail address book and mail server settings.
	/// </summary>
	[Serializable]
	public class MailAddrBookDS : DataSet
	{
		/// <summary>
		/// Both tables must be added here, since the ADDRBOOK and MAILSERVERS getters find them by
		/// name and cast them.
		/// </summary>
		public MailAddrBookDS()
		{
			DataSetName = "MailAddrBookDS";
			Tables.Add(new ADDRBOOKDataTable());
			Tables.Add(new MAILSERVERSDataTable());
		}

		public ADDRBOOKDataTable ADDRBOOK => (ADDRBOOKDataTable)Tables["ADDRBOOK"];

		/// <summary>
		/// Like ADDRBOOK, this returns null if the data set lacks the table, since the indexer
		/// yields null and the cast passes null through.
		/// </summary>
		public MAILSERVERSDataTable MAILSERVERS => (MAILSERVERSDataTable)Tables["MAILSERVERS"];

		[Serializable]
		public class ADDRBOOKDataTable : TypedTable<ADDRBOOKRow>
		{
			/// <summary>
			/// Column names must match the strings used by ADDRBOOKRow. RCVTYPE and WEBSERVICE are
			/// short while RCVORG and USESPECOP are long, so callers holding int or enum values
			/// cast them to the property type.
			/// </summary>
			public ADDRBOOKDataTable() : base("ADDRBOOK", new[] { "CODE" }, true,
				("CODE", typeof(decimal)),
				("RCVPARENT", typeof(string)),
				("CERTSERIAL", typeof(string)),
				("CODENDS", typeof(string)),
				("RCVDEPT", typeof(string)),
				("RCVEMAIL", typeof(string)),
				("RCVNAME", typeof(string)),
				("RCVORG", typeof(long)),
				("RCVTYPE", typeof(short)),
				("USECRYPT", typeof(int)),
				("USESPECOP", typeof(long)),
				("WEBSERVICE", typeof(short)),
				("WEBSERVICEADDR", typeof(string)))
			{
			}

			/// <summary>
			/// Gives callers the DataColumn object itself rather than just its name.
			/// </summary>
			public DataColumn CODEColumn => Columns["CODE"];

			/// <summary>
			/// Makes the table create ADDRBOOKRow objects, which NewADDRBOOKRow returns.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ADDRBOOKRow(builder);

			public ADDRBOOKRow NewADDRBOOKRow() => NewTypedRow();

			public void AddADDRBOOKRow(ADDRBOOKRow row) => AddTypedRow(row);
		}

		public class ADDRBOOKRow : TypedRow
		{
			/// <summary>
			/// Internal, so outside code gets rows from the table helpers instead of constructing
			/// them.
			/// </summary>
			internal ADDRBOOKRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			/// <summary>
			/// Most fields from RCVPARENT to WEBSERVICEADDR offer IsNull helpers; CODENDS, RCVORG
			/// and RCVTYPE do not, so null tests on them go through DataRow.IsNull.
			/// </summary>
			public string RCVPARENT { get => Get<string>("RCVPARENT"); set => Set("RCVPARENT", value); }
			public bool IsRCVPARENTNull() => IsNull("RCVPARENT");

			public string CERTSERIAL { get => Get<string>("CERTSERIAL"); set => Set("CERTSERIAL", value); }
			public bool IsCERTSERIALNull() => IsNull("CERTSERIAL");

			public string CODENDS { get => Get<string>("CODENDS"); set => Set("CODENDS", value); }

			public string RCVDEPT { get => Get<string>("RCVDEPT"); set => Set("RCVDEPT", value); }
			public bool IsRCVDEPTNull() => IsNull("RCVDEPT");

			public string RCVEMAIL { get => Get<string>("RCVEMAIL"); set => Set("RCVEMAIL", value); }
			public bool IsRCVEMAILNull() => IsNull("RCVEMAIL");

			public string RCVNAME { get => Get<string>("RCVNAME"); set => Set("RCVNAME", value); }
			public bool IsRCVNAMENull() => IsNull("RCVNAME");

			public long RCVORG { get => Get<long>("RCVORG"); set => Set("RCVORG", value); }

			public short RCVTYPE { get => Get<short>("RCVTYPE"); set => Set("RCVTYPE", value); }

			public int USECRYPT { get => Get<int>("USECRYPT"); set => Set("USECRYPT", value); }
			public bool IsUSECRYPTNull() => IsNull("USECRYPT");

			public long USESPECOP { get => Get<long>("USESPECOP"); set => Set("USESPECOP", value); }
			public bool IsUSESPECOPNull() => IsNull("USESPECOP");

			public short WEBSERVICE { get => Get<short>("WEBSERVICE"); set => Set("WEBSERVICE", value); }
			public bool IsWEBSERVICENull() => IsNull("WEBSERVICE");

			public string WEBSERVICEADDR { get => Get<string>("WEBSERVICEADDR"); set => Set("WEBSERVICEADDR", value); }
			public bool IsWEBSERVICEADDRNull() => IsNull("WEBSERVICEADDR");
		}

		[Serializable]
		public class MAILSERVERSDataTable : TypedTable<MAILSERVERSRow>
		{
			/// <summary>
			/// Column names must match MAILSERVERSRow. IDORG is long while OAUTH and USEFOLDERS are
			/// int, so callers cast other numeric types before assigning them.
			/// </summary>
			public MAILSERVERSDataTable() : base("MAILSERVERS", new[] { "CODE" }, true,
				("CODE", typeof(long)),
				("EMAIL", typeof(string)),
				("FOLDERIN", typeof(string)),
				("FOLDEROUT", typeof(string)),
				("IDORG", typeof(long)),
				("OAUTH", typeof(int)),
				("POP3_SERVER", typeof(string)),
				("SMTP_SERVER", typeof(string)),
				("USEFOLDERS", typeof(int)))
			{
			}

			/// <summary>
			/// Makes the table create MAILSERVERSRow objects for NewMAILSERVERSRow and
			/// AddMAILSERVERSRow.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new MAILSERVERSRow(builder);

			public MAILSERVERSRow NewMAILSERVERSRow() => NewTypedRow();

			public void AddMAILSERVERSRow(MAILSERVERSRow row) => AddTypedRow(row);
		}

		public class MAILSERVERSRow : TypedRow
		{
			internal MAILSERVERSRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// CODE and IDORG have no IsNull helper, unlike the other MAILSERVERSRow fields; test
			/// them with DataRow.IsNull.
			/// </summary>
			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public string EMAIL { get => Get<string>("EMAIL"); set => Set("EMAIL", value); }
			public bool IsEMAILNull() => IsNull("EMAIL");

			public string FOLDERIN { get => Get<string>("FOLDERIN"); set => Set("FOLDERIN", value); }
			public bool IsFOLDERINNull() => IsNull("FOLDERIN");

			public string FOLDEROUT { get => Get<string>("FOLDEROUT"); set => Set("FOLDEROUT", value); }
			public bool IsFOLDEROUTNull() => IsNull("FOLDEROUT");

			public long IDORG { get => Get<long>("IDORG"); set => Set("IDORG", value); }

			public int OAUTH { get => Get<int>("OAUTH"); set => Set("OAUTH", value); }
			public bool IsOAUTHNull() => IsNull("OAUTH");

			public string POP3_SERVER { get => Get<string>("POP3_SERVER"); set => Set("POP3_SERVER", value); }
			public bool IsPOP3_SERVERNull() => IsNull("POP3_SERVER");

			public string SMTP_SERVER { get => Get<string>("SMTP_SERVER"); set => Set("SMTP_SERVER", value); }
			public bool IsSMTP_SERVERNull() => IsNull("SMTP_SERVER");

			public int USEFOLDERS { get => Get<int>("USEFOLDERS"); set => Set("USEFOLDERS", value); }
			public bool IsUSEFOLDERSNull() => IsNull("USEFOLDERS");
		}
	}
}
