using System;
using System.Data;
using ZvitData;

namespace ZvitDocFlowInterface.Rst.V2
{
	/// <summary>The register of primary documents a search found (DOCRST: the card codes, with the number, date and char code the callers name files by).</summary>
	[Serializable]
	public class PrimaryDocRstDS : DataSet
	{
		public PrimaryDocRstDS()
		{
			DataSetName = "PrimaryDocRstDS";
			Tables.Add(new DOCRSTDataTable());
		}

		public DOCRSTDataTable DOCRST => (DOCRSTDataTable)Tables["DOCRST"];

		[Serializable]
		public class DOCRSTDataTable : TypedTable<DOCRSTRow>
		{
			public DOCRSTDataTable() : base("DOCRST", new[] { "CODE" }, false, ("CODE", typeof(long)), ("DOCNUM", typeof(string)), ("DOCDATE", typeof(DateTime)), ("CHARCODE", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DOCRSTRow(builder);
		}

		public class DOCRSTRow : TypedRow
		{
			internal DOCRSTRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long CODE
			{
				get => Get<long>("CODE");
				set => Set("CODE", value);
			}
		}
	}
}
