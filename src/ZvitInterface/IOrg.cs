/*
 * Declares reads and writes of organisations by firmCode. It covers whole datasets with optional
 * history, single columns or fields named by string, and EDRPOU and dept returned through out
 * parameters. It also covers the flags for syncing and for history that has been sent.
 */
namespace ZvitInterface
{
	using System.Collections.Generic;
	using System.Data;
	using ZvitData;

	/// <summary>
	/// The organisations kept by the program and their history.
	/// </summary>
	public interface IOrg
	{
		IEnumerable<long> GetAllChildOrgCodes(long firmCode);
		/// <summary>
		/// The column is named by a string and its value comes back untyped as object.
		/// GetOrgFieldsByCode reads several named fields in one call.
		/// </summary>
		object GetColValueByOrgID(string column, long firmCode);
		void GetEDRPOUAndDeptByCode(long firmCode, out string edrpou, out string dept);
		void GetFirmData(long firmCode, out string edrpou, out string dept, out byte[] stamp, out string address);
		/// <summary>
		/// This method and SetLastFolder are keyed by an int user id, not by organisation.
		/// </summary>
		int GetLastFolder(int idUser);
		OrgDS GetOrgByCode(long firmCode, bool withHistory = false);
		object[] GetOrgFieldsByCode(long firmCode, params string[] fields);
		long GetOrgCode(string edrpou);
		List<byte[]> GetOrgHistoryPackage(long firmCode, OrgDS.ORGHISTORYDataTable history);
		/// <summary>
		/// Unlike the other lookups, this one takes firmCode as a double and also takes an EDRPOU.
		/// </summary>
		OrgDS.ORGDataTable GetOrgInfo(double firmCode, string edrpou);
		string GetOrgShortName(long firmCode);
		string GetPartnersShortNameByEDRPOU(long firmCode, string edrpou);
		bool IsUserImagesUsed(long firmCode);
		bool NeedToSyncOrgSDO(long firmCode);
		void SetLastFolder(int idUser, int folder);
		void SetOrgHistorySent(long firmCode);
		void SetSyncFlag(long firmCode);
		string UpdateAllowSwined(string edrpou, long firmCode, long idUser);
		/// <summary>
		/// Takes a list of partners for the organisation, with received and replace passed as
		/// flags.
		/// </summary>
		void UpdateOrgHistory(List<PartnerInfo> partners, long firmCode, bool received, bool replace);
		void UpdateOrgParams(Dictionary<string, object> values, long firmCode);
	}
}
