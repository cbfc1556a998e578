// Stand-in for the tax service's postamt (IDocFlowPostamt): the exchange server through which documents go
// to a receiver registered there. Its state is a folder (setting "postamt_server"): its encryption key and
// certificate (issued by the certificate authority's stand-in on first use) and one folder per receiver
// holding the documents sent to it until it confirms their receipt. The receiver proves itself by its
// signed id (ISpecOp.MakeUserId).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZvitInterface;
using ZvitInterface.UniCrypt;

namespace Hosts
{
	public class PostamtServer : IDocFlowPostamt
	{
		static string Dir => HostFolders.Get("postamt_server", "PostamtServer");

		public byte[] LoadCertificate(long firmCode)
		{
			string file = Path.Combine(Dir, "postamt.cer");
			if (!File.Exists(file))
			{
				byte[] sk = UCCert.CreateKey("postamt");
				File.WriteAllBytes(Path.Combine(Dir, "postamt.sk"), sk);
				File.WriteAllBytes(file, CertificateAuthority.Issue(new UCCert { Name = "Postamt", KeyUsage = KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment }, sk, "postamt"));
			}
			return File.ReadAllBytes(file);
		}

		/// <summary>Keeps each document for its receiver as the sender's code, a zero byte and the document;
		/// an id the receiver already holds is a duplicate.</summary>
		public ProcessResult Send(DocumentInData[] docs, string edrpou, string dept, long idUser, DocumentType docType = default)
		{
			foreach (DocumentInData doc in docs)
			{
				string box = Box(HostFolders.Org(doc.EDRPOU, doc.dept == 0 ? null : doc.dept.ToString()));
				if (File.Exists(Path.Combine(box, HostFolders.Safe(doc.docId))))
					return ProcessResult.Duplicate;
				HostFolders.Save(box, RcvMethod.Postamt, HostFolders.Safe(doc.docId), HostFolders.Org(edrpou, dept), doc.document);
			}
			return ProcessResult.Sent;
		}

		public List<DocPostamtRcvInfo> GetIncomingDocs(long firmCode, string edrpou, string dept, long idUser, byte[] signedId)
		{
			string org = HostFolders.OrgOfId(signedId);
			if (org != HostFolders.Org(edrpou, dept))
				throw new UnauthorizedAccessException("The id is not the organisation's");
			return Directory.GetFiles(Box(org)).Select(f =>
			{
				HostFolders.Read(f, out string sender);
				string[] s = sender.Split('_');
				return new DocPostamtRcvInfo { DocId = Path.GetFileName(f), Edrpou = s[0], Dept = s.Length > 1 ? s[1] : null };
			}).ToList();
		}

		public byte[] ReceiveDoc(string docId, long idUser, byte[] signedId)
		{
			string file = DocFile(docId, signedId);
			return File.Exists(file) ? HostFolders.Read(file, out _) : null;
		}

		public void ConfirmDoc(string docId, long idUser, byte[] signedId)
		{
			File.Delete(DocFile(docId, signedId));
		}

		static string Box(string org)
		{
			return Directory.CreateDirectory(Path.Combine(Dir, "docs", org)).FullName;
		}

		static string DocFile(string docId, byte[] signedId)
		{
			string org = HostFolders.OrgOfId(signedId) ?? throw new UnauthorizedAccessException("The id is not signed");
			return Path.Combine(Box(org), HostFolders.Safe(docId));
		}
	}
}
