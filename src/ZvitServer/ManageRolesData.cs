/*
 * Decides whether a user may open a subsystem and lists the settings restrictions coming from the
 * user's roles. GetSubSystemSettings reads the restrictions that match a filter and, when user,
 * organisation and subsystem are all named, also fills in availability by calling
 * CheckIfSubSystemAccessed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.Adm;

namespace ZvitServer
{
	/// <summary>
	/// Users' roles in organisations (USERROLES): the subsystems a role opens (ROLESUBSYS) and the settings it
	/// restricts there (ROLESUBSYSSETT). A user without roles, and an administrator, is not restricted.
	/// </summary>
	public class ManageRolesData : IManageRolesData
	{
		public bool CheckIfSubSystemAccessed(long firmCode, long idUser, long subSystem, bool excludeOrgId)
		{
			// Administrators skip the role check.
			if (DMFEnvironment.GetObject<IUser>().CheckUserAdministrator(idUser))
				return true;
			// The LEFT JOIN keeps one row per role, so ROLES counts the user's roles and OPEN
			// counts only those that grant the subsystem. When excludeOrgId is true, roles in
			// every organisation count.
			DataRow r = StartupConnect.Db.Select("SELECT COUNT(*) AS ROLES, COUNT(S.SUBSYS) AS OPEN FROM USERROLES U LEFT JOIN ROLESUBSYS S ON S.IDROLE = U.IDROLE AND S.SUBSYS = @p2 " +
				"WHERE U.IDUSER = @p0 AND (@p3 OR U.IDORG = @p1)", idUser, firmCode, subSystem, excludeOrgId).Rows[0];
			// With no roles the user is not restricted; with ROLES=2 and OPEN=0 access is denied,
			// and with OPEN=1 it is granted.
			return Convert.ToInt64(r["ROLES"]) == 0 || Convert.ToInt64(r["OPEN"]) > 0;
		}

		/// <summary>The restrictions of the user's roles that match the filter (by user, organisation, subsystem, settings type and value).</summary>
		public SubSystemSettingsCollection GetSubSystemSettings(Dictionary<SubSystemSettingsProperty, object> filter)
		{
			// A missing key and a key mapped to null both give null, which turns that filter
			// condition off.
			object Arg(SubSystemSettingsProperty p) => filter.TryGetValue(p, out object v) && v != null ? v : null;
			object user = Arg(SubSystemSettingsProperty.UserId), firm = Arg(SubSystemSettingsProperty.FirmCode), subSys = Arg(SubSystemSettingsProperty.SubSystemId),
				type = Arg(SubSystemSettingsProperty.SettingsType), value = Arg(SubSystemSettingsProperty.SettingsValue);
			// Each condition passes when its parameter is null; the casts give a type to
			// parameters sent as null. DISTINCT merges the same restriction coming from several
			// roles.
			DataTable t = StartupConnect.Db.Select("SELECT DISTINCT S.SUBSYS, S.SETTTYPE, S.SETTVALUE FROM ROLESUBSYSSETT S JOIN USERROLES U ON U.IDROLE = S.IDROLE " +
				"WHERE (@p0::BIGINT IS NULL OR U.IDUSER = @p0) AND (@p1::BIGINT IS NULL OR U.IDORG = @p1) AND (@p2::BIGINT IS NULL OR S.SUBSYS = @p2) " +
				"AND (@p3::INTEGER IS NULL OR S.SETTTYPE = @p3) AND (@p4::VARCHAR IS NULL OR S.SETTVALUE = @p4)",
				user == null ? null : (object)Convert.ToInt64(user), firm == null ? null : (object)Convert.ToInt64(firm), subSys == null ? null : (object)Convert.ToInt64(subSys),
				type == null ? null : (object)Convert.ToInt32(type), value?.ToString());
			var result = new SubSystemSettingsCollection();
			result.AddRange(t.Rows.Cast<DataRow>().Select(r => new SubSystemSettings { SubSystemId = Convert.ToInt64(r["SUBSYS"]), SettingsType = (SettingsType)Convert.ToInt32(r["SETTTYPE"]), SettingsValue = r["SETTVALUE"] as string }));
			// IsAvailable is set only when user, organisation and subsystem are all given;
			// otherwise it keeps the collection's default.
			if (user != null && firm != null && subSys != null)
				result.IsAvailable = CheckIfSubSystemAccessed(Convert.ToInt64(firm), Convert.ToInt64(user), Convert.ToInt64(subSys), false);
			return result;
		}
	}
}
