// Stand-in for the licence protection (ExeCryptor.IProtect): no licence key can be checked here, so every
// check refuses: no module may run, no document be processed, no key is valid.
using System;
using System.Collections.Generic;
using ZvitInterface;
using ZvitInterface.ExeCryptor;

namespace Hosts
{
	public class Protect : IProtect
	{
		public KeyChkResult CanProcess(long firmCode, bool isNet)
		{
			return KeyChkResult.KeyInvalid;
		}

		public KeyChkResult CanProcessDocDate(long firmCode, string charCode, DateTime perDate, int perType, bool isNet, SubSystems subSystem, bool comLibrary)
		{
			return KeyChkResult.KeyInvalid;
		}

		public bool CanRunModule(long firmCode, SubSystems subSystem)
		{
			return false;
		}

		public List<int> GetEnabledModules(long firmCode)
		{
			return new List<int>();
		}

		public bool GetLicenseInfo(string license, bool dynamicMode, out LicInfo info)
		{
			info = null;
			return false;
		}

		public bool GetLicenseParams(string edrpou, string dept, string key, bool dynamicMode, bool isNet, out LicInfo info)
		{
			info = null;
			return false;
		}
	}
}
