namespace ZvitInterface.ExeCryptor
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// The licence protection: which modules and documents the licence of an organisation allows.
	/// </summary>
	public interface IProtect
	{
		KeyChkResult CanProcess(long firmCode, bool isNet);
		KeyChkResult CanProcessDocDate(long firmCode, string charCode, DateTime perDate, int perType, bool isNet, SubSystems subSystem, bool comLibrary);
		bool CanRunModule(long firmCode, SubSystems subSystem);
		List<int> GetEnabledModules(long firmCode);
		bool GetLicenseInfo(string license, bool dynamicMode, out LicInfo info);
		bool GetLicenseParams(string edrpou, string dept, string key, bool dynamicMode, bool isNet, out LicInfo info);
	}
}
