// Stand-in for the executive bodies' electronic interaction system (ISevOvv). Its state is a folder
// (setting "sevovv_server"): the messages the system holds for an organisation wait in the
// organisation's folder (as HostFolders.Org names it) and are taken off by receiving; the purpose the
// system gave a document is kept in "purpose\<card code>" as an SEVOVV_PurpType name, none meaning Unknown.
using System;
using System.IO;
using System.Linq;
using System.Text;
using ZvitInterface;

namespace Hosts
{
	public class SevOvvServer : ISevOvv
	{
		private static string Root => HostFolders.Get("sevovv_server", "SevOvv");

		public SEVOVV_PurpType GetPurpTypeByCardCode(long cardCode)
		{
			string file = Path.Combine(Root, "purpose", cardCode.ToString());
			return File.Exists(file) ? (SEVOVV_PurpType)Enum.Parse(typeof(SEVOVV_PurpType), File.ReadAllText(file).Trim()) : SEVOVV_PurpType.Unknown;
		}

		/// <summary>The messages held for the organisation, oldest first, taken off its queue.</summary>
		public ReceiveAnswer Receive(long idUser, long firmCode, string edrpou)
		{
			var answer = new ReceiveAnswer();
			string queue = Path.Combine(Root, HostFolders.Org(edrpou, null));
			if (!Directory.Exists(queue))
				return answer;
			foreach (FileInfo file in new DirectoryInfo(queue).GetFiles().OrderBy(f => f.LastWriteTimeUtc))
			{
				answer.Messages.Add(File.ReadAllText(file.FullName, Encoding.UTF8));
				file.Delete();
			}
			return answer;
		}
	}
}
