/*
 * Declares queries on a program user, each keyed by its id, and an update that takes a UserInfo
 * and a blockUserId.
 */
namespace ZvitInterface
{
	using System;
	using ZvitData;

	/// <summary>
	/// The users of the program.
	/// </summary>
	public interface IUser
	{
		bool CheckUserAdministrator(long idUser);
		void GetPrintPageNumsSettings(long idUser, out bool printPageNums, out bool printTotal);
		UsersDS.UserDataTable GetUserData(int idUser);
		string GetUserLogin(int idUser);
		void UpdateUserInfo(UserInfo info, Guid blockUserId);
	}
}
