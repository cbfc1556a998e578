// Part of the servers' stand-ins: where each keeps its state (a folder named by a setting of the interfaces
// configuration's environment section, else one under the data folder), and the organisation's incoming
// message folders into which the mail and special-operator stand-ins deliver.
using System.IO;
using System.Text;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.UniCrypt;

namespace Hosts
{
	internal static class HostFolders
	{
		/// <summary>The folder the setting <paramref name="key"/> names (a relative one under AppData), else AppData\<paramref name="name"/>; created.</summary>
		public static string Get(string key, string name)
		{
			object v;
			string dir = Path.Combine(DataFolders.AppData, DMFEnvironment.CurrEnvironment.TryGetValue(key, out v) && v != null && v.ToString() != ""
				? v.ToString() : name);
			return Directory.CreateDirectory(dir).FullName;
		}

		/// <summary>A name safe for a file or folder (an address, an EDRPOU with its department).</summary>
		public static string Safe(string s)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
				s = s.Replace(c, '_');
			return s.Trim().ToLowerInvariant();
		}

		public static string Org(string edrpou, string dept)
		{
			return Safe(string.IsNullOrEmpty(dept) ? edrpou ?? "" : edrpou + "_" + dept);
		}

		/// <summary>The organisation (as Org names it) whose id (ISpecOp.MakeUserId: "EDRPOU/dept") the bytes
		/// hold, under its signature when signed; null when they hold none or the signature fails.</summary>
		public static string OrgOfId(byte[] id)
		{
			if (UniCryptWrapper.Buffer_GetType(id) == USCBuffType.UAKI_BT_SIGNED && UniCryptWrapper.SignCheckValid(id, out id, out _, out _) != 0)
				return null;
			string[] org = Encoding.UTF8.GetString(id ?? new byte[0]).Split('/');
			return org.Length == 2 ? Org(org[0], org[1]) : null;
		}

		/// <summary>The organisation's folder of messages received in a way: kind "Incoming" (received),
		/// "NotDecrypted" or "NotParsed", then the way's number.</summary>
		public static string Incoming(string edrpou, string dept, string kind, RcvMethod method)
		{
			return Directory.CreateDirectory(Path.Combine(DataFolders.AppData, "Mail", Org(edrpou, dept), kind, ((int)method).ToString())).FullName;
		}

		/// <summary>Stores a message as the program's exchange folders do: the sender's address in
		/// Windows-1251, a zero byte, the body. A name already there gets a counter.</summary>
		public static ZMailFile Save(string folder, RcvMethod method, string name, string sender, byte[] data)
		{
			string file = Path.GetFileName(name);
			for (int i = 1; File.Exists(Path.Combine(folder, file)); i++)
				file = Path.GetFileNameWithoutExtension(name) + "(" + i + ")" + Path.GetExtension(name);
			byte[] from = Encoding.GetEncoding(1251).GetBytes(sender ?? "");
			using (FileStream fs = new FileStream(Path.Combine(folder, file), FileMode.CreateNew))
			{
				fs.Write(from, 0, from.Length);
				fs.WriteByte(0);
				fs.Write(data, 0, data.Length);
			}
			return new ZMailFile { Name = file, Folder = folder, Method = method };
		}

		/// <summary>Reads a message stored by Save: its body, and its sender in <paramref name="sender"/>.</summary>
		public static byte[] Read(string path, out string sender)
		{
			byte[] all = File.ReadAllBytes(path);
			int zero = System.Array.IndexOf(all, (byte)0);
			sender = Encoding.GetEncoding(1251).GetString(all, 0, zero);
			byte[] body = new byte[all.Length - zero - 1];
			System.Buffer.BlockCopy(all, zero + 1, body, 0, body.Length);
			return body;
		}
	}
}
