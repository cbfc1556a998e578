/*
 * Builds a typed DataSet holding a single table of per-card images, keyed on CODE and read through
 * TypedRow, whose getters throw StrongTypingException on DBNull.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Images of the signatures and stamps on a document card.
	/// </summary>
	[Serializable]
	public class SignImagesDS : DataSet
	{
		public SignImagesDS()
		{
			DataSetName = "SignImagesDS";
			Tables.Add(new CARDSIGNIMGDataTable());
		}

		public CARDSIGNIMGDataTable CARDSIGNIMG => (CARDSIGNIMGDataTable)Tables["CARDSIGNIMG"];

		[Serializable]
		public class CARDSIGNIMGDataTable : TypedTable<CARDSIGNIMGRow>
		{
			/// <summary>
			/// CODE is the key and is set by the caller, as newIds is false; only IMG has a null
			/// test, so check IsIMGNull before reading the bytes.
			/// </summary>
			public CARDSIGNIMGDataTable() : base("CARDSIGNIMG", new[] { "CODE" }, false,
				("CODE", typeof(long)),
				("IMG", typeof(byte[])),
				("SIGNSTATE", typeof(int)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CARDSIGNIMGRow(builder);
		}

		public class CARDSIGNIMGRow : TypedRow
		{
			internal CARDSIGNIMGRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE { get => Get<long>("CODE"); set => Set("CODE", value); }

			public byte[] IMG { get => Get<byte[]>("IMG"); set => Set("IMG", value); }
			public bool IsIMGNull() => IsNull("IMG");

			public int SIGNSTATE { get => Get<int>("SIGNSTATE"); set => Set("SIGNSTATE", value); }
		}
	}
}
