using DMF.Config;
using ZvitInterface;
using ZvitInterface.ExeCryptor;

namespace ZvitShared.Helpers
{
	/// <summary>
	/// Licence check of a subsystem for an organisation, through the protection service.
	/// </summary>
	public static class IDDSubSys
	{
		/// <summary>
		/// In the dedicated interop mode the subsystem must be among the organisation's enabled
		/// modules; otherwise the protection service decides whether the module may run.
		/// </summary>
		public static bool Check(long idOrg, SubSystems subSys, bool dedicatedMode)
		{
			IProtect protect = DMFEnvironment.GetObject<IProtect>();
			if (protect == null)
				return false;
			if (dedicatedMode)
			{
				var modules = protect.GetEnabledModules(idOrg);
				return modules != null && modules.Contains((int)subSys);
			}
			return protect.CanRunModule(idOrg, subSys);
		}
	}
}
