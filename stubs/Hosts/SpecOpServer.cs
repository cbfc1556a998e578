// Stand-in for the special operator's (SDO) exchange server behind ISpecOp. Its state is a folder (setting
// "sdo_server", shared by the organisations that exchange): one queue folder per organisation holding the
// blocks sent to it, each under a version number the server counts up. A delivered block is the operator's: the
// sender's block signed with the operator's own key (its certificate from the certificate authority, its number the
// setting "SDOCertInn" that the program reads as its operator's) behind a transport header that repeats the sender's
// with the operator's number and an id of the delivery (ANSWERID); a ticket from the receiver takes the block off its
// queue, and the receiver's receipt naming that id is taken by the operator. The program's own side of the exchange (the last version
// received, the database id, the received messages) is kept under the data folder. Without that setting the
// server does not answer: the ping fails and no block is taken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using DocFlowPublic;
using DMF.Config;

namespace Hosts
{
	public class SpecOpServer : ISpecOp
	{
		/// <summary>Result codes; an error has the high bit set as the callers test it, none is one of the program's own (DataReceiveError).</summary>
		const int ErrBadBlock = unchecked((int)0x80000021), ErrNoRecipient = unchecked((int)0x80000022), ErrNotServed = unchecked((int)0x80000023), ErrNoAnswer = unchecked((int)0x80000024);
		const int PageSize = 100;
		const string OperatorPwd = "sdo";
		static readonly object OperatorLock = new object();

		static string Server => HostFolders.Get("sdo_server", "SDOServer");

		static string Local => Directory.CreateDirectory(Path.Combine(DataFolders.AppData, "SpecOp")).FullName;

		/// <summary>The server answers when its setting names its folder.</summary>
		static bool Answers => DMFEnvironment.CurrEnvironment.TryGetValue("sdo_server", out object dir) && !string.IsNullOrEmpty(dir as string);

		public bool Ping(long idUser, string sdoAddr)
		{
			return !string.IsNullOrEmpty(sdoAddr) && Answers;
		}

		public void Release()
		{
			// no connection is held between calls
		}

		public byte[] MakeUserId(string edrpou, string dept)
		{
			return Encoding.UTF8.GetBytes(edrpou + "/" + dept);
		}

		public long? GetDbId()
		{
			string file = Path.Combine(Local, "dbid");
			return File.Exists(file) ? long.Parse(File.ReadAllText(file)) : (long?)null;
		}

		/// <summary>Registers this program's database with the server once.</summary>
		public void CheckDbId(long idUser, string sdoAddr)
		{
			if (GetDbId() == null)
				File.WriteAllText(Path.Combine(Local, "dbid"), NextNumber("dbid").ToString());
		}

		public long GetDocLastVer(long cardCode)
		{
			string file = Path.Combine(Local, cardCode + ".ver");
			return File.Exists(file) ? long.Parse(File.ReadAllText(file)) : 0;
		}

		public void SetDocLastVer(long cardCode, long docVer)
		{
			File.WriteAllText(Path.Combine(Local, cardCode + ".ver"), docVer.ToString());
		}

		public string GetRegErrMessage(int result)
		{
			switch (result)
			{
				case ErrBadBlock: return "Блок не містить транспортного заголовка";
				case ErrNoRecipient: return "Не вказано одержувача";
				case ErrNotServed: return "Запит не обслуговується";
				case ErrNoAnswer: return "[[System.Net.WebException::Сервер не відповідає]]";
				default: return string.Format("Код 0x{0:X}", result);
			}
		}

		public int SendBlock(long idUser, string sdoAddr, byte[] userId, byte[] data, out string message)
		{
			return SendBlockVer(idUser, sdoAddr, userId, data, out message, out _);
		}

		/// <summary>Queues the block for its recipient (an answer naming no other party goes back to the
		/// sender of the block it answers); a probe (DOC_TYPE_SO_CANUSE) only answers.</summary>
		public int SendBlockVer(long idUser, string sdoAddr, byte[] userId, byte[] data, out string message, out long docVer)
		{
			message = null;
			docVer = 0;
			TTransHd hd;
			if (!Answers)
			{
				message = GetRegErrMessage(ErrNoAnswer);
				return ErrNoAnswer;
			}
			if (!ReadHeader(data, out hd))
			{
				message = GetRegErrMessage(ErrBadBlock);
				return ErrBadBlock;
			}
			if (hd.DOC_TYPE == DocFlowCore.DOC_TYPE_SO_CANUSE)
				return 0;
			string rcv = HostFolders.Org(hd.RCV_EDRPOU, hd.RCV_DEPT), snd = HostFolders.Org(hd.EDRPOU, hd.DEPT);
			// a party's receipt for a delivery (an answer naming the id the delivery carried, the party itself its receiver) is the
			// operator's own each time it comes
			string delivered = Path.Combine(Directory.CreateDirectory(Path.Combine(Server, "delivered", snd)).FullName, HostFolders.Safe(hd.ANSWERID ?? ""));
			if (hd.DOC_TYPE == DocFlowCore.DOC_TYPE_SERVICE && !string.IsNullOrEmpty(hd.ANSWERID) && (File.Exists(delivered) || hd.RCV_EDRPOU == hd.EDRPOU))
			{
				File.Delete(delivered);
				return 0;
			}
			string sentIndex = Path.Combine(Directory.CreateDirectory(Path.Combine(Server, "sent")).FullName, HostFolders.Safe(hd.FILENAME ?? ""));
			if ((rcv == "" || rcv == snd) && File.Exists(sentIndex))
				rcv = File.ReadAllText(sentIndex);
			// a taxpayer card is meant for the operator itself and goes to its own queue
			if (rcv == "" && (hd.DOC_TYPE == (int)DOCTYPE.ZPND_PAYER_INFO || hd.DOC_TYPE == (int)DOCTYPE.ZPND_PAYER_INFO_PARTRST))
				rcv = OperatorQueue;
			if (rcv == "" || rcv == snd)
			{
				message = GetRegErrMessage(ErrNoRecipient);
				return ErrNoRecipient;
			}
			if (!string.IsNullOrEmpty(hd.FILENAME) && !File.Exists(sentIndex))
				File.WriteAllText(sentIndex, snd);
			docVer = NextNumber("ver");
			hd.VER_DATA = docVer;
			// a party's document or answer reaches its receiver as a request to take it, which the receiver answers with
			// a ticket and, naming the delivery's id (its ANSWERID, else its file name or version), with a receipt; an answer to
			// the receiver's own document (the file it sent) comes back in that document's header, the receiver its sender, with
			// the answer's id, the name the receive gives it
			if (hd.REQ_DCTP == 0)
			{
				bool answer = !string.IsNullOrEmpty(hd.ANSWERID) && File.Exists(sentIndex) && File.ReadAllText(sentIndex) == rcv;
				hd.REQ_DCTP = (byte)(answer ? ZvitShared.EDI.EDIDocumentType.LicenseRequest : ZvitShared.EDI.EDIDocumentType.Request);
				if (answer)
					(hd.EDRPOU, hd.DEPT, hd.RCV_EDRPOU, hd.RCV_DEPT) = (hd.RCV_EDRPOU, hd.RCV_DEPT, hd.EDRPOU, hd.DEPT);
				if (string.IsNullOrEmpty(hd.ANSWERID))
					hd.ANSWERID = string.IsNullOrEmpty(hd.FILENAME) ? docVer.ToString() : hd.FILENAME;
				File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Server, "delivered", rcv)).FullName, HostFolders.Safe(hd.ANSWERID)), docVer.ToString());
			}
			// the operator delivers under its own number and signature
			byte[] sdoCert, sdoSk, signed;
			hd.SDO_EDRPOU = OperatorKey(out sdoCert, out sdoSk);
			if (UniCryptWrapper.MakeSign(data, out signed, sdoSk, sdoCert, OperatorPwd, false, idUser, true, false, PrgInteropMode.STANDALONE) != 0)
				throw new InvalidOperationException("The special operator cannot sign with its key");
			byte[] head = hd.MakeBlock(), block = new byte[head.Length + signed.Length];
			head.CopyTo(block, 0);
			signed.CopyTo(block, head.Length);
			string ticket = string.IsNullOrEmpty(hd.ANSWERID) ? hd.FILENAME : Path.GetFileNameWithoutExtension(hd.FILENAME) + "_" + hd.ANSWERID;
			File.WriteAllBytes(Path.Combine(Queue(rcv), docVer.ToString("D19") + "~" + HostFolders.Safe(ticket ?? "")), block);
			return 0;
		}

		/// <summary>Answers a request for a party's certificate (ZDocRelation.LoadCert) with the newest
		/// encryption certificate the authority issued to it: a header, then "CERT", a zero byte, the
		/// certificate's length and the certificate; queries of the central reference book and the register of VAT
		/// payers go to CentralRefBook, print-status queries to the operator's queue. Other requests are not served.</summary>
		public int TransBlock(long idUser, string sdoAddr, byte[] userId, byte[] data, out byte[] answer)
		{
			answer = null;
			TTransHd hd;
			if (!ReadHeader(data, out hd))
				return ErrBadBlock;
			if (hd.DOC_TYPE == DocFlowCore.DOC_TYPE_EDK_QUERY || hd.DOC_TYPE == DocFlowCore.DOC_TYPE_VATREG_QUERY)
			{
				new TTransHd().ParseBlock(data, out byte[] body);
				answer = CentralRefBook.Answer(hd, body);
				return 0;
			}
			if (hd.DOC_TYPE == PrintQuery)
				return TakePrintQuery(hd, data, out answer);
			if (hd.DOC_TYPE != (int)ZDocRelation.LoadCert)
				return ErrNotServed;
			byte[] cert = CertificateAuthority.Issued(hd.RCV_EDRPOU).OrderBy(c => (UCCert.Decode(c).KeyUsage & (KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment)) != 0)
				.ThenBy(c => UCCert.Decode(c).ValidFrom).LastOrDefault();
			if (cert == null)
				return ErrNoRecipient;
			using (var ms = new MemoryStream())
			{
				byte[] head = new TTransHd { DOC_TYPE = hd.DOC_TYPE, FILENAME = hd.FILENAME, EDRPOU = hd.RCV_EDRPOU, RCV_EDRPOU = hd.EDRPOU }.MakeBlock();
				ms.Write(head, 0, head.Length);
				ms.Write(Encoding.ASCII.GetBytes("CERT\0"), 0, 5);
				ms.Write(BitConverter.GetBytes(cert.Length), 0, 4);
				ms.Write(cert, 0, cert.Length);
				answer = ms.ToArray();
			}
			return 0;
		}

		/// <summary>The print-status query's document type, and the queue of what is meant for the operator itself.</summary>
		const int PrintQuery = 118;
		const string OperatorQueue = "operator";

		/// <summary>Keeps a print-status query (under a transport header, as a delivery) in the operator's queue and answers that each document it names is
		/// in process: "ZPOSTTRANSPORTABLE", a zero byte, the header's length, a header back to the asker and the XML.</summary>
		static int TakePrintQuery(TTransHd hd, byte[] data, out byte[] answer)
		{
			answer = null;
			byte[] inner = data;
			if (UniCryptWrapper.Buffer_GetType(data) == USCBuffType.UAKI_BT_SIGNED)
				UniCryptWrapper.SignCheckValid(data, out inner, out _, out _);
			new TTransHd().ParseBlock(inner, out byte[] body);
			System.Xml.Linq.XElement query = System.Xml.Linq.XElement.Parse(Encoding.GetEncoding(1251).GetString(body));
			File.WriteAllBytes(Path.Combine(Queue(OperatorQueue), NextNumber("ver").ToString("D19") + "~" + HostFolders.Safe(hd.FILENAME ?? "")), hd.MakeBlock().Concat(data).ToArray());
			var docs = new System.Xml.Linq.XElement("DOCS", query.Elements("DOC").Select(d => new System.Xml.Linq.XElement("DOC", d.Elements().Where(e => e.Name != "OVERRIDE"),
				new System.Xml.Linq.XElement("RESULT", (int)PrnQryStt.InProcess))));
			byte[] head = new TTransHd { DOC_TYPE = hd.DOC_TYPE, FILENAME = hd.FILENAME, EDRPOU = hd.SDO_EDRPOU, RCV_EDRPOU = hd.EDRPOU, RCV_DEPT = hd.DEPT }.MakeBlock(),
				xml = Encoding.GetEncoding(1251).GetBytes(docs.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
			using (var ms = new MemoryStream())
			{
				ms.Write(Encoding.ASCII.GetBytes("ZPOSTTRANSPORTABLE\0"), 0, 19);
				ms.Write(BitConverter.GetBytes(head.Length), 0, 4);
				ms.Write(head, 0, head.Length);
				ms.Write(xml, 0, xml.Length);
				answer = ms.ToArray();
			}
			return 0;
		}

		public int SendUrl(long idUser, string sdoAddr, byte[] signId, byte[] data, IEnumerable<SpecOpWebDocContact> contacts, out string message, out long docVer, out string docUrl)
		{
			docUrl = null;
			int rc = SendBlockVer(idUser, sdoAddr, signId, data, out message, out docVer);
			if (rc == 0)
			{
				string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Server, "web")).FullName, docVer + ".blk");
				File.WriteAllBytes(file, data);
				docUrl = new Uri(file).AbsoluteUri;
			}
			return rc;
		}

		/// <summary>Publishes the document uploaded under the file name (the program passes it as sdoAddr): the
		/// newest block queued under it (or under an answer id of that name), opened with the key of the web-support
		/// service it is encrypted for, is kept as the sender's header and the signed document under a link the
		/// receiving side reads it from; the link is the message.</summary>
		public int SendWebDoc(long idUser, string sdoAddr, List<SpecOpWebDocContact> contacts, out string message)
		{
			string name = HostFolders.Safe(sdoAddr ?? "");
			string block = name == "" ? null : Directory.GetFiles(Directory.CreateDirectory(Path.Combine(Server, "queue")).FullName, "*", SearchOption.AllDirectories)
				.Where(f => Path.GetFileName(f).EndsWith("~" + name) || Path.GetFileName(f).EndsWith("_" + name)).OrderBy(VerOf).LastOrDefault();
			if (block == null)
			{
				message = GetRegErrMessage(ErrNoRecipient);
				return ErrNoRecipient;
			}
			new TTransHd().ParseBlock(File.ReadAllBytes(block), out byte[] signed);
			UniCryptWrapper.SignCheckValid(signed, out byte[] upload, out _, out _);
			new TTransHd().ParseBlock(upload, out byte[] encrypted);
			byte[] opened = WebSupport.Open(encrypted);
			if (opened == null)
			{
				message = GetRegErrMessage(ErrBadBlock);
				return ErrBadBlock;
			}
			string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Server, "web")).FullName, name);
			File.WriteAllBytes(file, upload.Take(upload.Length - encrypted.Length).Concat(opened).ToArray());
			message = new Uri(file).AbsoluteUri;
			return 0;
		}

		/// <summary>The blocks queued for the organisation after the version the request block names
		/// (VER_DATA; a negative one: all), a page at a time.</summary>
		public List<SpecOpMessage> ReceiveAll(string sdoAddr, string edrpou, string dept, long idUser, byte[] userId, RcvMethod method, byte[] sign, out bool hasMore, out long lastId)
		{
			TTransHd req = new TTransHd();
			long after = req.ParseBlock(sign, out _) && req.VER_DATA > 0 ? req.VER_DATA.Value : 0;
			var files = Directory.GetFiles(Queue(HostFolders.Org(edrpou, dept))).Select(f => new { Path = f, Ver = VerOf(f) })
				.Where(f => f.Ver > after).OrderBy(f => f.Ver).ToList();
			hasMore = files.Count > PageSize;
			var page = files.Take(PageSize).ToList();
			lastId = page.Count == 0 ? 0 : page[page.Count - 1].Ver;
			var res = new List<SpecOpMessage>();
			foreach (var f in page)
			{
				TTransHd hd = new TTransHd();
				byte[] block = File.ReadAllBytes(f.Path);
				hd.ParseBlock(block, out _);
				res.Add(new SpecOpMessage { FileName = hd.FILENAME, Body = block });
			}
			return res;
		}

		/// <summary>Tickets of the organisation the signed id names: each takes the block it names off that
		/// organisation's queue.</summary>
		public int SendAllTickets(string sdoAddr, byte[] sign, List<SpecOpMessage> tickets, long idUser)
		{
			string org = HostFolders.OrgOfId(sign);
			if (org == null)
				return ErrBadBlock;
			string queue = Queue(org);
			foreach (SpecOpMessage t in tickets)
				foreach (string f in Directory.GetFiles(queue, "*~" + HostFolders.Safe(t.FileName ?? "")))
					File.Delete(f);
			return 0;
		}

		/// <summary>Keeps a received message in the organisation's incoming folder for the receive to process.</summary>
		public void SaveIncoming(string fileName, char kind, RcvMethod method, string edrpou, string dept, byte[] data)
		{
			HostFolders.Save(HostFolders.Incoming(edrpou, dept, "Incoming", method), method, fileName, "", data);
		}

		/// <summary>The operator's number (the setting "SDOCertInn", which the program reads as its operator's), with the
		/// certificate the authority issued to it under that number and its key, made on first use in the server's folder.</summary>
		static string OperatorKey(out byte[] cert, out byte[] sk)
		{
			object v;
			string number = DMFEnvironment.CurrEnvironment.TryGetValue("SDOCertInn", out v) ? v as string ?? "" : "";
			string certFile = Path.Combine(Server, "operator" + HostFolders.Safe(number) + ".cer"), skFile = Path.ChangeExtension(certFile, ".sk");
			lock (OperatorLock)
			{
				if (!File.Exists(certFile))
				{
					sk = UCCert.CreateKey(OperatorPwd);
					File.WriteAllBytes(skFile, sk);
					File.WriteAllBytes(certFile, CertificateAuthority.Issue(new UCCert { Name = "Special operator", EDRPOU = number, DRFO = number }, sk, OperatorPwd));
				}
				cert = File.ReadAllBytes(certFile);
				sk = File.ReadAllBytes(skFile);
			}
			return number;
		}

		static string Queue(string org)
		{
			return Directory.CreateDirectory(Path.Combine(Server, "queue", org)).FullName;
		}

		static long VerOf(string file)
		{
			string name = Path.GetFileName(file);
			return long.Parse(name.Substring(0, name.IndexOf('~')));
		}

		/// <summary>The block's transport header, under a signature if it is signed.</summary>
		static bool ReadHeader(byte[] data, out TTransHd hd)
		{
			hd = new TTransHd();
			byte[] inner = data;
			if (UniCryptWrapper.Buffer_GetType(data) == USCBuffType.UAKI_BT_SIGNED && UniCryptWrapper.SignCheckValid(data, out inner, out _, out _) != 0)
				return false;
			return hd.ParseBlock(inner, out _);
		}

		/// <summary>The server's next number of a counter, kept in a file that two processes share.</summary>
		static long NextNumber(string counter)
		{
			string file = Path.Combine(Server, counter + ".seq");
			for (int i = 0; ; i++)
			{
				try
				{
					using (FileStream fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
					{
						byte[] buf = new byte[fs.Length];
						fs.Read(buf, 0, buf.Length);
						long n = (buf.Length == 0 ? 0 : long.Parse(Encoding.ASCII.GetString(buf))) + 1;
						byte[] text = Encoding.ASCII.GetBytes(n.ToString());
						fs.SetLength(0);
						fs.Write(text, 0, text.Length);
						return n;
					}
				}
				catch (IOException) when (i < 100)
				{
					Thread.Sleep(20);
				}
			}
		}
	}
}
