// Stand-in for the mail server (SMTP/POP3) behind the product's mail transport (IZMail's send and receive).
// Its state is a folder (setting "mail_server", shared by the organisations that exchange) with one mailbox
// folder per address: a sent message's files land in each recipient's mailbox as the sender's address, a
// zero byte and the file; a receive moves the organisation's own mailbox (its MAILSERVERS address) into its
// incoming folder, where the receive processing reads, keeps aside and deletes them. The address book and
// mail settings live in the database: those members (IMailBook) go to the class the setting "mail_book" names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.MessageParsingData;

namespace Hosts
{
	public class MailServer : IZMail
	{
		const RcvMethod ByMail = RcvMethod.Mail | RcvMethod.Popi3;
		static readonly Dictionary<string, Guid> _Locks = new Dictionary<string, Guid>();
		static readonly Dictionary<string, int[]> _Sessions = new Dictionary<string, int[]>();

		static string Boxes => HostFolders.Get("mail_server", "MailServer");

		static IMailBook Book
		{
			get
			{
				object type;
				if (!DMFEnvironment.CurrEnvironment.TryGetValue("mail_book", out type) || string.IsNullOrEmpty(type as string))
					throw new InvalidOperationException("The interfaces configuration names no address book (environment \"mail_book\")");
				return (IMailBook)DMFEnvironment.CurrEnvironment.Provider.GetObject((string)type);
			}
		}

		public DateTime LastMailRecieveDate { get; set; }

		public void SendEmail(EmailSendOptions options)
		{
			var files = new List<(string, byte[])>(options.Attachments ?? new List<(string, byte[])>());
			if (options.AttachFiles != null)
				files.AddRange(options.AttachFiles.Select(f => (f.FileName, f.Data)));
			if (files.Count == 0)
				files.Add(((options.Subject ?? "message") + ".txt", System.Text.Encoding.UTF8.GetBytes(options.Text ?? "")));
			string from = OwnAddress(options.IdOrg);
			string[] recipients = (options.Recipient ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// as a server does, a message without a recipient is refused
			if (recipients.Length == 0)
				throw new InvalidOperationException("No recipient address");
			foreach (string to in recipients)
			{
				string box = Directory.CreateDirectory(Path.Combine(Boxes, HostFolders.Safe(to))).FullName;
				foreach (var f in files)
					HostFolders.Save(box, RcvMethod.Mail, f.Item1, from, f.Item2);
			}
		}

		/// <summary>Moves the organisation's mailbox into its incoming folder; <paramref name="sessionId"/>
		/// (InitReceiveSession, may be null) follows the progress and can stop it.</summary>
		public List<ZMailFile> ReceiveEMail(long firmCode, string sessionId, RcvMethod method, long idUser)
		{
			string edrpou, dept;
			ObjHelper.GetOrg.GetEDRPOUAndDeptByCode(firmCode, out edrpou, out dept);
			string box = Path.Combine(Boxes, HostFolders.Safe(OwnAddress(firmCode) ?? "")), dest = HostFolders.Incoming(edrpou, dept, "Incoming", method);
			string[] mails = Directory.Exists(box) ? Directory.GetFiles(box) : new string[0];
			int[] progress = null;
			if (sessionId != null)
				lock (_Sessions)
					if (_Sessions.TryGetValue(sessionId, out progress))
						progress[1] = mails.Length;
			var res = new List<ZMailFile>();
			foreach (string mail in mails)
			{
				if (progress != null && progress[2] != 0)
					break;
				string from;
				byte[] body = HostFolders.Read(mail, out from);
				res.Add(HostFolders.Save(dest, method, Path.GetFileName(mail), from, body));
				File.Delete(mail);
				if (progress != null)
					progress[0]++;
			}
			LastMailRecieveDate = DateTime.UtcNow;
			return res;
		}

		public string InitReceiveSession()
		{
			string id = Guid.NewGuid().ToString();
			lock (_Sessions)
				_Sessions[id] = new int[3];
			return id;
		}

		/// <summary>Received and total of the session; <paramref name="stop"/> asks the receive to stop.</summary>
		public bool GetReceiveProgress(string sessionId, bool stop, ref int received, ref int total)
		{
			int[] p;
			lock (_Sessions)
				if (sessionId == null || !_Sessions.TryGetValue(sessionId, out p))
					return false;
			if (stop)
				p[2] = 1;
			received = p[0];
			total = p[1];
			return true;
		}

		public void TermReceiveSession(string sessionId)
		{
			lock (_Sessions)
				_Sessions.Remove(sessionId ?? "");
		}

		/// <summary>One receive of a kind at a time per organisation: the lock's id, or null when it is held.</summary>
		public Guid? LockRcvThreadsAndRetId(RcvMethod method, long firmCode, long idUser, Guid blockUserId)
		{
			lock (_Locks)
			{
				string key = firmCode + "/" + method;
				if (_Locks.ContainsKey(key))
					return null;
				return _Locks[key] = blockUserId == Guid.Empty ? Guid.NewGuid() : blockUserId;
			}
		}

		public void UnlockRcvThreads(RcvMethod method, long firmCode, Guid blockUserId)
		{
			lock (_Locks)
				_Locks.Remove(firmCode + "/" + method);
		}

		public List<ZMailFile> GetMailMessages(string edrpou, string dept)
		{
			return List(edrpou, dept, "Incoming", ~RcvMethod.None);
		}

		public List<ZMailFile> GetMailMessages(RcvMethod method, string edrpou, string dept, MessageTargetSubsystem subsystem = default, MessageCategory category = default)
		{
			return List(edrpou, dept, "Incoming", method);
		}

		public List<ZMailFile> GetNotDecrypted(RcvMethod method, string edrpou, string dept)
		{
			return List(edrpou, dept, "NotDecrypted", method);
		}

		public byte[] GetMailMessage(ZMailFile file, string edrpou, string dept, ref string fileName)
		{
			string path = PathOf(file, edrpou, dept);
			return File.Exists(path) ? HostFolders.Read(path, out fileName) : null;
		}

		public bool IsMailMessageExists(ZMailFile file, string edrpou, string dept)
		{
			return File.Exists(PathOf(file, edrpou, dept));
		}

		public bool IsReceivedByMail(ZMailFile file, string edrpou, string dept)
		{
			return (file.Method & ByMail) != 0 && IsMailMessageExists(file, edrpou, dept);
		}

		public void DeleteMailMessage(ZMailFile file, string edrpou, string dept)
		{
			File.Delete(PathOf(file, edrpou, dept));
		}

		/// <summary>Keeps the message aside until a key decrypts it (GetNotDecrypted).</summary>
		public void SaveNotDecrypted(ZMailFile file, string edrpou, string dept)
		{
			MoveTo(file, edrpou, dept, "NotDecrypted");
		}

		public void SaveNotParssedFile(ZMailFile file, string edrpou, string dept)
		{
			MoveTo(file, edrpou, dept, "NotParsed");
		}

		/// <summary>Empties the incoming folders of the way for every organisation.</summary>
		public void ClearIncomingFolders(RcvMethod method)
		{
			string root = Path.Combine(DataFolders.AppData, "Mail");
			if (Directory.Exists(root))
				foreach (string dir in Directory.GetDirectories(root, ((int)method).ToString(), SearchOption.AllDirectories))
					if (Path.GetFileName(Path.GetDirectoryName(dir)) == "Incoming")
						foreach (string f in Directory.GetFiles(dir))
							File.Delete(f);
		}

		/// <summary>The web gates the setting "web_gates" lists (separated by ';').</summary>
		public List<string> GetWebGates()
		{
			object gates;
			DMFEnvironment.CurrEnvironment.TryGetValue("web_gates", out gates);
			return ((gates as string) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
		}

		public MailAddrBookDS.ADDRBOOKDataTable GetAddrByCode(long addrCode) => Book.GetAddrByCode(addrCode);

		public MailAddrBookDS.ADDRBOOKDataTable GetAddrListByType(MailAddrType addrType, long firmCode, string edrpou, bool withDeleted = false, string dept = null) =>
			Book.GetAddrListByType(addrType, firmCode, edrpou, withDeleted, dept);

		public byte[] GetGateCertByGovType(int govType, string edrpou) => Book.GetGateCertByGovType(govType, edrpou);

		public MailAddrBookDS.MAILSERVERSDataTable GetMailSettings(long firmCode) => Book.GetMailSettings(firmCode);

		public long GetPartnerRecCode(long firmCode, string edrpou, bool create, string dept, bool updateName) =>
			Book.GetPartnerRecCode(firmCode, edrpou, create, dept, updateName);

		public void ParseOpBlock(byte[] data, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners) =>
			Book.ParseOpBlock(data, comLibrary, checkParams, idUser, ref opInfo, saveSigners);

		public void ParseOpBlock(long journalCode, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners) =>
			Book.ParseOpBlock(journalCode, comLibrary, checkParams, idUser, ref opInfo, saveSigners);

		public MailAddrBookDS.ADDRBOOKDataTable SaveAddrList(MailAddrBookDS.ADDRBOOKDataTable addrList, MailAddrType addrType, long firmCode, string edrpou = null, int part = 0, bool replace = false) =>
			Book.SaveAddrList(addrList, addrType, firmCode, edrpou, part, replace);

		public void UpdateCertSerial(long addrCode, string serial) => Book.UpdateCertSerial(addrCode, serial);

		/// <summary>The organisation's address in its mail settings (MAILSERVERS), null without one.</summary>
		string OwnAddress(long firmCode)
		{
			var settings = GetMailSettings(firmCode);
			return settings.Rows.Count == 0 || settings[0].IsEMAILNull() ? null : settings[0].EMAIL;
		}

		/// <summary>The messages of a kind whose way shares a flag with <paramref name="method"/>.</summary>
		static List<ZMailFile> List(string edrpou, string dept, string kind, RcvMethod method)
		{
			string root = Path.Combine(DataFolders.AppData, "Mail", HostFolders.Org(edrpou, dept), kind);
			var res = new List<ZMailFile>();
			if (Directory.Exists(root))
				foreach (string dir in Directory.GetDirectories(root))
				{
					RcvMethod m = (RcvMethod)int.Parse(Path.GetFileName(dir));
					if ((m & method) != 0)
						res.AddRange(Directory.GetFiles(dir).Select(f => new ZMailFile { Name = Path.GetFileName(f), Folder = dir, Method = m, NotDecrypted = kind == "NotDecrypted" }));
				}
			return res;
		}

		static string PathOf(ZMailFile file, string edrpou, string dept)
		{
			return Path.Combine(HostFolders.Incoming(edrpou, dept, file.NotDecrypted ? "NotDecrypted" : "Incoming", file.Method), Path.GetFileName(file.Name));
		}

		static void MoveTo(ZMailFile file, string edrpou, string dept, string kind)
		{
			string path = PathOf(file, edrpou, dept), dest = Path.Combine(HostFolders.Incoming(edrpou, dept, kind, file.Method), Path.GetFileName(file.Name));
			if (File.Exists(path) && path != dest)
			{
				File.Delete(dest);
				File.Move(path, dest);
			}
		}
	}
}
