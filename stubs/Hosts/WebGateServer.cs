// Stand-in for the web gateways (IWebGate): the direct exchange of messages through a gateway at an address (the
// receiver's address book entry names it, WEBSERVICEADDR; the receiving organisation lists the gateways it reads in
// the setting "web_gates"). Its state is a folder (setting "webgate_server", shared by the organisations that
// exchange) with one folder per gateway address holding the messages sent to it, each as the sender's address, a
// zero byte and the message. A download, under the organisation's signed address, copies a page of the gateway's
// messages into the organisation's incoming folder; a delete signed by the organisation takes the messages whose
// ids it lists off the gateway.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZvitInterface;
using ZvitInterface.UniCrypt;

namespace Hosts
{
	public class WebGateServer : IWebGate
	{
		const int PageSize = 100;

		static string Gate(string gateUrl)
		{
			return Directory.CreateDirectory(Path.Combine(HostFolders.Get("webgate_server", "WebGate"), HostFolders.Safe(gateUrl ?? ""))).FullName;
		}

		/// <summary>The gateway's messages, oldest first.</summary>
		static List<string> Messages(string gateUrl)
		{
			return Directory.GetFiles(Gate(gateUrl)).OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f, StringComparer.Ordinal).ToList();
		}

		/// <summary>The data under a valid signature; throws when the signature fails.</summary>
		static byte[] Signed(byte[] signed)
		{
			byte[] data;
			if (signed == null || UniCryptWrapper.SignCheckValid(signed, out data, out _, out _) != 0)
				throw new UnauthorizedAccessException("The gateway refuses a request without a valid signature");
			return data;
		}

		public void Send(long idUser, string gateUrl, string fileName, string senderEMail, byte[] data)
		{
			if (string.IsNullOrEmpty(gateUrl))
				throw new ArgumentException("No gateway address");
			HostFolders.Save(Gate(gateUrl), RcvMethod.None, fileName, senderEMail, data);
		}

		/// <summary>The names of the messages waiting at the gateway.</summary>
		public List<string> GetMessages(long idUser, string gateUrl, byte[] edrpou, string email)
		{
			return Messages(gateUrl).Select(Path.GetFileName).ToList();
		}

		/// <summary>Copies up to a page of the gateway's messages into the organisation's incoming folder of the way
		/// given; <paramref name="messages"/> gets their ids at the gateway and their names there. True while more wait.</summary>
		public bool DownloadMessages(long idUser, RcvMethod method, string gateUrl, string edrpou, string dept, byte[] uid, ref List<WebGateMessage> messages)
		{
			Signed(uid);
			List<string> files = Messages(gateUrl);
			string dest = HostFolders.Incoming(edrpou, dept, "Incoming", method);
			messages = new List<WebGateMessage>();
			foreach (string file in files.Take(PageSize))
			{
				string from;
				byte[] body = HostFolders.Read(file, out from);
				messages.Add(new WebGateMessage { Id = Path.GetFileName(file), FileName = HostFolders.Save(dest, method, Path.GetFileName(file), from, body).Name });
			}
			return files.Count > PageSize;
		}

		/// <summary>Takes the messages whose ids the signed text lists, one a line, off the gateway.</summary>
		public void DeleteMessages(long idUser, string gateUrl, byte[] signedIds)
		{
			string dir = Gate(gateUrl);
			foreach (string id in Encoding.UTF8.GetString(Signed(signedIds)).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				File.Delete(Path.Combine(dir, Path.GetFileName(id)));
		}
	}
}
