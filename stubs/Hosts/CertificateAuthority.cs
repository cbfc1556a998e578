// Stand-in for the certificate authority (its OCSP service behind IUniCryptSrvReq, and the issuing of
// certificates that the crypto library's stand-in offers through UCCert). Its state is a folder (setting
// "ca_server"): its root key and certificate, made on first use, trusted by the process and published to the machine's
// store of roots (UniCryptWrapper.MachineRoots) when the user may write there, the register of the certificates it
// issued and the list of those it revoked. OCSP answers from that register.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZvitInterface;
using ZvitInterface.UniCrypt;

namespace Hosts
{
	public class CertificateAuthority : IUniCryptSrvReq
	{
		const string Pwd = "ca";

		static string Dir => HostFolders.Get("ca_server", "CAServer");

		/// <summary>The authority's root certificate, with its key in <paramref name="sk"/>.</summary>
		public static byte[] Root(out byte[] sk)
		{
			string cert = Path.Combine(Dir, "root.cer"), key = Path.Combine(Dir, "root.sk");
			if (!File.Exists(cert))
			{
				sk = UCCert.CreateKey(Pwd);
				File.WriteAllBytes(key, sk);
				File.WriteAllBytes(cert, new UCCert { Name = "Test CA" }.Issue(sk, Pwd, null, null, null));
			}
			sk = File.ReadAllBytes(key);
			byte[] root = File.ReadAllBytes(cert);
			UCCert.AddTrustedRoot(root);
			// published to the machine's store, which a process started without a folder of roots trusts; a user who may not
			// write there still has certificates issued, under the root trusted in this process only
			try
			{
				string published = Path.Combine(Directory.CreateDirectory(UniCryptWrapper.MachineRoots).FullName, UCCert.Decode(root).Serial + ".cer");
				if (!File.Exists(published))
					File.WriteAllBytes(published, root);
			}
			catch (UnauthorizedAccessException)
			{
			}
			return root;
		}

		/// <summary>Issues the subject's certificate for its key and enters it in the register.</summary>
		public static byte[] Issue(UCCert subject, byte[] subjectSk, string subjectPwd)
		{
			byte[] root = Root(out byte[] rootSk), cert = subject.Issue(subjectSk, subjectPwd, root, rootSk, Pwd);
			File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, "issued")).FullName, subject.Serial + ".cer"), cert);
			return cert;
		}

		/// <summary>The certificates the authority issued to the organisation.</summary>
		public static IEnumerable<byte[]> Issued(string edrpou)
		{
			string dir = Path.Combine(Dir, "issued");
			return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllBytes).Where(c => UCCert.Decode(c)?.EDRPOU == edrpou).ToList() : new List<byte[]>();
		}

		public static void Revoke(string serial, DateTime date)
		{
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, "revoked")).FullName, serial), date.ToString("o"));
		}

		/// <summary>The certificate's status in the register: unknown when this authority did not issue it.</summary>
		public int OCSP_CheckUnsigned(long idUser, byte[] cert, string ocspUrl, int port, uint timeout, out OcspCertInfo info)
		{
			info = new OcspCertInfo { Status = OcspCertStatus.CertStatusUnknown };
			UCCert c = UCCert.Decode(cert);
			if (c == null)
				return (int)CryptErrors.InvalidData;
			string revoked = Path.Combine(Dir, "revoked", c.Serial);
			if (File.Exists(revoked))
				info = new OcspCertInfo { Status = OcspCertStatus.CertStatusRevoked, RevokationDate = DateTime.Parse(File.ReadAllText(revoked), null, System.Globalization.DateTimeStyles.RoundtripKind) };
			else if (File.Exists(Path.Combine(Dir, "issued", c.Serial + ".cer")))
				info.Status = OcspCertStatus.CertStatusGood;
			return (int)CryptErrors.OK;
		}
	}
}
