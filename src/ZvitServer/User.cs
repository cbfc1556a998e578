/*
 * Reads the rights, print options and contact details of users in USERS through the shared
 * StartupConnect.Db connection, and updates the contact details the client reports.
 */
using System;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The program's users (USERS).
	/// </summary>
	public class User : IUser
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		public bool CheckUserAdministrator(long idUser)
		{
			// A nonzero ISADMIN means administrator; the user code is cast to int for the query.
			return Db.Scalar<int>("SELECT ISADMIN FROM USERS WHERE CODE = @p0", (int)idUser) != 0;
		}

		public void GetPrintPageNumsSettings(long idUser, out bool printPageNums, out bool printTotal)
		{
			object[] v = Reps.Fields("USERS", idUser, new[] { "PRINTPAGENUMS", "PRINTTOTAL" });
			// A null field counts as off, as does zero.
			printPageNums = v[0] != null && Convert.ToInt32(v[0]) != 0;
			printTotal = v[1] != null && Convert.ToInt32(v[1]) != 0;
		}

		public UsersDS.UserDataTable GetUserData(int idUser)
		{
			return Db.Fill(new UsersDS.UserDataTable(), "SELECT CODE, NAME, FIO, PHONES FROM USERS WHERE CODE = @p0", idUser);
		}

		public string GetUserLogin(int idUser)
		{
			return Db.Scalar<string>("SELECT NAME FROM USERS WHERE CODE = @p0", idUser);
		}

		/// <summary>Keeps the user's name and phone as the client reports them.</summary>
		public void UpdateUserInfo(UserInfo info, Guid blockUserId)
		{
			// COALESCE keeps the stored FIO or PHONES when the client sends null, so a partial
			// report never erases a known value.
			Db.Execute("UPDATE USERS SET FIO = COALESCE(@p1, FIO), PHONES = COALESCE(@p2, PHONES) WHERE CODE = @p0", (int)info.userCode, info.userName, info.Phone);
		}
	}
}
