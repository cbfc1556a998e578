// Stand-in for the national bank's statistical-reporting service (INBUStat): the bank's receipts on an
// organisation's reports wait in its queue folder (setting "nbu_server", one folder per organisation as
// HostFolders.Org names it); receiving moves them into the organisation's folder of messages from the
// government, where the receive processing takes them.
using System.Collections.Generic;
using System.IO;
using ZvitInterface;

namespace Hosts
{
	public class NBUStatServer : INBUStat
	{
		/// <summary>The receipts taken off the organisation's queue, by name.</summary>
		public List<string> ReceiveKVT(long firmCode, long idUser, out int received)
		{
			string edrpou, dept;
			ObjHelper.GetOrg.GetEDRPOUAndDeptByCode(firmCode, out edrpou, out dept);
			string queue = Path.Combine(HostFolders.Get("nbu_server", "NBUStat"), HostFolders.Org(edrpou, dept));
			var res = new List<string>();
			if (Directory.Exists(queue))
			{
				string dest = HostFolders.Incoming(edrpou, dept, "Incoming", RcvMethod.FromGovernment);
				foreach (string file in Directory.GetFiles(queue))
				{
					res.Add(HostFolders.Save(dest, RcvMethod.FromGovernment, Path.GetFileName(file), "NBU", File.ReadAllBytes(file)).Name);
					File.Delete(file);
				}
			}
			received = res.Count;
			return res;
		}
	}
}
