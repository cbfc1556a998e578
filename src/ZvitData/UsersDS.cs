/*
 * Builds a typed DataSet with one User table, reached through the User property by table name,
 * whose rows read their cells through TypedRow.Get.
 */
using System;
using System.Data;

namespace ZvitData
{
	/// <summary>
	/// Users of the program.
	/// </summary>
	[Serializable]
	public class UsersDS : DataSet
	{
		public UsersDS()
		{
			DataSetName = "UsersDS";
			Tables.Add(new UserDataTable());
		}

		public UserDataTable User => (UserDataTable)Tables["User"];

		[Serializable]
		public class UserDataTable : TypedTable<UserRow>
		{
			/// <summary>
			/// CODE is an int key here, unlike the long codes of the report tables, and is set by
			/// the caller since newIds is false.
			/// </summary>
			public UserDataTable() : base("User", new[] { "CODE" }, false,
				("CODE", typeof(int)),
				("NAME", typeof(string)),
				("FIO", typeof(string)),
				("PHONES", typeof(string)))
			{
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new UserRow(builder);
		}

		public class UserRow : TypedRow
		{
			internal UserRow(DataRowBuilder builder) : base(builder)
			{
			}

			public int CODE { get => Get<int>("CODE"); set => Set("CODE", value); }

			/// <summary>
			/// NAME has no null test, so a DBNull name throws on read.
			/// </summary>
			public string NAME { get => Get<string>("NAME"); set => Set("NAME", value); }

			public string FIO { get => Get<string>("FIO"); set => Set("FIO", value); }
			public bool IsFIONull() => IsNull("FIO");

			public string PHONES { get => Get<string>("PHONES"); set => Set("PHONES", value); }
			public bool IsPHONESNull() => IsNull("PHONES");
		}
	}
}
