/*
 * Reference table of log types, each a string CODE with a NAME, held in one Logs table built on
 * the typed bases.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Journal of events: the reference book of log types.
	/// </summary>
	[Serializable]
	public class JournalEventsDS : DataSet
	{
		public JournalEventsDS()
		{
			DataSetName = "JournalEventsDS";
			Tables.Add(new LogsDataTable());
		}

		public LogsDataTable Logs => (LogsDataTable)Tables["Logs"];

		[Serializable]
		public class LogsDataTable : TypedTable<LogsRow>
		{
			/// <summary>
			/// Passes false where the other tables here pass true. It offers no typed new-row or
			/// add-row helpers, and its CODE is a string rather than a long.
			/// </summary>
			public LogsDataTable() : base("Logs", new[] { "CODE" }, false,
				("CODE", typeof(string)),
				("NAME", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new LogsRow(builder);
		}

		public class LogsRow : TypedRow
		{
			internal LogsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string CODE { get => Get<string>("CODE"); set => Set("CODE", value); }

			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }
		}
	}
}
