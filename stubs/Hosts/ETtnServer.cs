// Stand-in for the central database of electronic waybills (e-TTN) behind IETtn. Its state is a folder (setting
// "ettn_server", shared by the organisations): the registered receivers, the documents it holds (each marked on
// its root with its id, CDB_ID) and, for each receiver, the list of objects addressed to it, each entry under the
// next number of the database's counter. The receiver's cursor in its list is the program's own state, kept under
// the data folder; the import of a received document is the program's own (IETtnImport, the interfaces
// configuration's class).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.ETtn;
using ZvitInterface.UniCrypt;

namespace Hosts
{
	public class ETtnServer : IETtn
	{
		const int PageSize = 100;

		static string Server => HostFolders.Get("ettn_server", "ETtnServer");

		static string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(new[] { Server }.Concat(parts).ToArray())).FullName;

		static string Cursor(long firmCode) => Path.Combine(Directory.CreateDirectory(Path.Combine(DataFolders.AppData, "ETtn")).FullName, firmCode + ".cursor");

		static IETtnImport Program => DMFEnvironment.GetObject<IETtnImport>();

		/// <summary>
		/// A party's document of the waybill <paramref name="objectId"/> registered by the database, listed for the
		/// other parties (<paramref name="receivers"/>' EDRPOU); its id.
		/// </summary>
		public static long Publish(long objectId, byte[] document, params string[] receivers)
		{
			var xml = new XmlDocument { PreserveWhitespace = true };
			using (var ms = new MemoryStream(document))
				xml.Load(ms);
			long id = Next();
			xml.DocumentElement.SetAttribute("CDB_ID", id.ToString());
			xml.Save(Path.Combine(Dir("docs"), id + ".xml"));
			foreach (string edrpou in receivers)
				File.WriteAllText(Path.Combine(Dir("list", HostFolders.Safe(edrpou)), Next().ToString("D19")), "ETTN " + objectId + " " + id);
			return id;
		}

		/// <summary>Registers the receiver the (signed) id names: its EDRPOU.</summary>
		public ETtnCbdCallResult RegisterReciever(long firmCode, long idUser, byte[] signedId, byte[] signedTransHd)
		{
			byte[] id = signedId;
			if (signedId == null || UniCryptWrapper.Buffer_GetType(signedId) == USCBuffType.UAKI_BT_SIGNED && UniCryptWrapper.SignCheckValid(signedId, out id, out _, out _) != 0)
				return new ETtnCbdCallResult { Message = "Підпис ідентифікатора недійсний" };
			string edrpou = Encoding.UTF8.GetString(id);
			if (edrpou == "")
				return new ETtnCbdCallResult { Message = "Не вказано отримувача" };
			File.WriteAllText(Path.Combine(Dir("receivers"), HostFolders.Safe(edrpou)), firmCode.ToString());
			return new ETtnCbdCallResult { Result = true };
		}

		/// <summary>The next page of the receiver's list after the program's cursor.</summary>
		public ETtnRcvList GetRcvList(long firmCode, string edrpou, long idUser, byte[] signedTransHd)
		{
			if (!File.Exists(Path.Combine(Dir("receivers"), HostFolders.Safe(edrpou ?? ""))))
				return new ETtnRcvList { Message = "Отримувача не зареєстровано" };
			string cursor = Cursor(firmCode);
			long after = File.Exists(cursor) ? long.Parse(File.ReadAllText(cursor)) : 0;
			var items = Directory.GetFiles(Dir("list", HostFolders.Safe(edrpou))).Select(f => new { Id = long.Parse(Path.GetFileName(f)), Entry = File.ReadAllText(f).Split(' ') })
				.Where(e => e.Id > after).OrderBy(e => e.Id).Take(PageSize)
				.Select(e => new ETtnRcvListItem { Id = e.Id, ObjectType = e.Entry[0], ObjectId = long.Parse(e.Entry[1]), DocumentId = long.Parse(e.Entry[2]) }).ToList();
			return new ETtnRcvList { Result = true, Items = items };
		}

		public void SetCdbCurcor(long firmCode, long cursor)
		{
			File.WriteAllText(Cursor(firmCode), cursor.ToString());
		}

		/// <summary>A document listed for the receiver.</summary>
		public ETtnRcvDoc ReceiveDoc(string edrpou, long idUser, long documentId, byte[] signedTransHd)
		{
			string file = Path.Combine(Dir("docs"), documentId + ".xml");
			var res = new ETtnRcvDoc { Url = new Uri(file).AbsoluteUri };
			bool listed = Directory.GetFiles(Dir("list", HostFolders.Safe(edrpou ?? ""))).Any(f => File.ReadAllText(f).Split(' ')[2] == documentId.ToString());
			if (!listed || !File.Exists(file))
				res.Message = "Документ не знайдено";
			else
			{
				res.Data = File.ReadAllBytes(file);
				res.Result = true;
			}
			return res;
		}

		public long? GetExistsCardCode(long firmCode, long objectId) => Program.GetExistsCardCode(firmCode, objectId);

		public ETtnImportResult Import(string edrpou, long firmCode, long idUser, byte[] data, long objectId, long cardCode) =>
			Program.Import(edrpou, firmCode, idUser, data, objectId, cardCode);

		public bool IsEttnExists(long firmCode, long objectId, long documentId, out string description, out DateTime? date) =>
			Program.IsEttnExists(firmCode, objectId, documentId, out description, out date);

		/// <summary>The database's next number, kept in a file that two processes share.</summary>
		static long Next()
		{
			using (var fs = new FileStream(Path.Combine(Server, "ids.seq"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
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
	}
}
