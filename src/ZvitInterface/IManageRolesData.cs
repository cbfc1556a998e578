namespace ZvitInterface
{
	using System.Collections.Generic;
	using ZvitInterface.Adm;

	/// <summary>
	/// Roles of users and the access they give to subsystems.
	/// </summary>
	public interface IManageRolesData
	{
		bool CheckIfSubSystemAccessed(long firmCode, long idUser, long subSystem, bool excludeOrgId);
		SubSystemSettingsCollection GetSubSystemSettings(Dictionary<SubSystemSettingsProperty, object> filter);
	}
}
