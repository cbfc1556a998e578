// Stand-in for the wrapper of the native crypto library and its key tokens, which can't be had here.
// Signs, verifies, encrypts and decrypts for real with System.Security.Cryptography (RSA, AES, SHA-256)
// in the stand-in's own key, certificate and container formats (UCFormat.cs, UCCert.cs). No hardware
// token and no key depository is present: the Dongles_* calls find none and token keys can't be used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZvitInterface.UniCrypt
{
	public static class UniCryptWrapper
	{
		/// <summary>Start of an EDI exchange container.</summary>
		public static readonly byte[] cEDI_MEDOC_XCHG = Encoding.ASCII.GetBytes("EDI_XCHG\0");
		/// <summary>Start of each record in an EDI exchange container.</summary>
		public static readonly byte[] cEDI_DATA = Encoding.ASCII.GetBytes("EDI_DATA\0");

		static readonly byte[] cTransportable = Encoding.GetEncoding(1251).GetBytes("TRANSPORTABLE\0");
		static readonly byte[] cZPostTransportable = Encoding.ASCII.GetBytes("ZPOSTTRANSPORTABLE");

		/// <summary>Result of a call that needs a key token when none is connected.</summary>
		const int TokenNotPresent = 65760;
		/// <summary>Result of a call that can't reach the time-stamp service.</summary>
		const int TspConnectError = 65761;

		/// <summary>Parameters and result of one item of MakeSignPacket.</summary>
		public class MakeSignPacketParams
		{
			public byte[] InBuf;
			public byte[] SKBuf;
			public UADongleId Token;
			public byte[] CertBuf;
			public string Password;
			public bool UseOCSP_TSP;
			public bool AllowOtherCSK;
			public bool IsCertReq;
			public bool CadesSign;
			public PrgInteropMode InteropMode;
			public bool LogErrors;
			public bool RequiredOCSPTSP;
			public object UserData;
			public int Result;
			public byte[] OutBuf;
		}

		/// <summary>The machine's store of trusted roots (*.cer named by serial), where the certificate authority's stand-in publishes its root.</summary>
		public static readonly string MachineRoots = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "UniCrypt", "Roots");

		/// <summary>Loads the trusted root certificates (*.cer) of rootCertDir; without one, trusts the roots of the machine's store (MachineRoots).
		/// A log file, when given, gets the failed calls.</summary>
		public static int Init(string rootCertDir, string logFile, bool reload)
		{
			_LogFile = logFile;
			if (string.IsNullOrEmpty(rootCertDir))
				UCCert.RootStore = MachineRoots;
			if (string.IsNullOrEmpty(rootCertDir) || !Directory.Exists(rootCertDir))
				return 0;
			foreach (string f in Directory.GetFiles(rootCertDir, "*.cer"))
			{
				if (reload || UCCert.FindRoot(r => r.Encoded.SequenceEqual(File.ReadAllBytes(f))) == null)
				{
					try
					{
						UCCert.AddTrustedRoot(File.ReadAllBytes(f));
					}
					catch (CryptographicException e)
					{
						Log("Init " + f + ": " + e.Message);
					}
				}
			}
			return 0;
		}

		static string _LogFile;
		static readonly object _LogLock = new object();

		static int Log(string call, int code)
		{
			if (code != 0)
				Log(call + ": " + code);
			return code;
		}

		static void Log(string text)
		{
			if (_LogFile == null)
				return;
			try
			{
				lock (_LogLock)
					File.AppendAllText(_LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>Starts the library's use by the current thread.</summary>
		public static void Crypt_ThrdInit()
		{
			if (UCFormat.ThreadRng == null)
				UCFormat.ThreadRng = RandomNumberGenerator.Create();
		}

		/// <summary>Ends the library's use by the current thread.</summary>
		public static void Crypt_ThrdTerm()
		{
			UCFormat.ThreadRng?.Dispose();
			UCFormat.ThreadRng = null;
		}

		#region Buffer types

		public static USCBuffType Buffer_GetType(byte[] buf)
		{
			if (buf == null || buf.Length == 0)
				return USCBuffType.Undefined;
			if (UCFormat.StartsWith(buf, UCFormat.SignedMarker))
				return USCBuffType.PKCS7SignedData;
			if (UCFormat.StartsWith(buf, UCFormat.CadesMarker))
				return USCBuffType.PKCS7CAdESBesSignedData;
			if (UCFormat.StartsWith(buf, UCFormat.EncryptedMarker))
				return USCBuffType.PKCS7EncryptedData;
			if (UCFormat.StartsWith(buf, UCFormat.CadesEncryptedMarker))
				return USCBuffType.UAKI_BT_CADES_ENV_ENCRYPTED;
			if (UCFormat.StartsWith(buf, UCFormat.TimestampMarker))
				return USCBuffType.UATimestamp;
			if (UCFormat.StartsWith(buf, UCFormat.CertMarker))
				return USCBuffType.Cert;
			if (UCFormat.StartsWith(buf, cTransportable))
				return USCBuffType.PackedBlock;
			if (UCFormat.StartsWith(buf, cZPostTransportable))
				return USCBuffType.UCPost;
			if (UCFormat.StartsWith(buf, cEDI_MEDOC_XCHG))
				return USCBuffType.EDIFACT_UNB;
			using (var ms = new MemoryStream(buf, false))
				if (ZipPacker.CheckStreamPacked(ms))
					return USCBuffType.Packed;
			return USCBuffType.Undefined;
		}

		/// <summary>The buffer's crypto or transport layer, as the callers' peeling loops ask; a document container (EDI), and a
		/// transport header in front of an XML document (the answer of a service behind the special operator), are plain data to them.</summary>
		public static int Buffer_GetTypeEx(byte[] buf, ref USCBuffType bufType)
		{
			bufType = Buffer_GetType(buf);
			if (bufType == USCBuffType.EDIFACT_UNB || bufType == USCBuffType.UCPost && new Mail.TTransHd().ParseBlock(buf, out byte[] data) && data.Length > 0 && data[0] == (byte)'<')
				bufType = USCBuffType.Undefined;
			return buf == null ? (int)CryptErrors.InvalidData : 0;
		}

		#endregion

		#region Signing

		/// <summary>
		/// Signs inBuf with the key and certificate. A CAdES signature is added to a CAdES container as a
		/// further signer, otherwise the data is put into a new container; a signed container signed again
		/// is nested. With useTSP the signature carries the signing time as its time stamp.
		/// </summary>
		public static int MakeSign(byte[] inBuf, out byte[] outBuf, byte[] sk, UADongleId token, byte[] cert, string pwd,
			bool useTSP, long idUser, bool? useGovSign, bool isCertReq, bool useCades, PrgInteropMode interopMode, bool forceTSP)
		{
			outBuf = null;
			if (inBuf == null)
				return Log("MakeSign", (int)CryptErrors.InvalidData);
			UCCert c = UCCert.Decode(cert);
			if (c == null)
				return Log("MakeSign", (int)CryptErrors.NOCERTIFICATE);
			if (!isCertReq && (DateTime.Now < c.ValidFrom || DateTime.Now > c.ValidTo.AddDays(1)))
				return Log("MakeSign", (int)CryptErrors.BadChain);
			using (RSACryptoServiceProvider key = OpenKey(sk, token, pwd, out int err))
			{
				if (key == null)
					return Log("MakeSign", err);
				using (RSACryptoServiceProvider pub = UCFormat.PublicKey(c.PublicKey))
					if (!UCFormat.SameKey(key, pub))
						return Log("MakeSign", (int)CryptErrors.NOPRIVATEKEY);
				byte[] ts = useTSP || forceTSP ? UCFormat.Ticks(DateTime.Now) : new byte[0];
				if (!useCades)
				{
					outBuf = UCFormat.Pack(UCFormat.SignedMarker, inBuf, c.Encoded, UCFormat.Sign(key, UCFormat.SignedContent(inBuf, c.Encoded, ts)), ts);
					return 0;
				}
				if (!UCFormat.ReadCades(inBuf, out bool detached, out byte[] data, out List<byte[][]> signers) || detached)
				{
					data = inBuf;
					signers = new List<byte[][]>();
				}
				signers.Add(new[] { c.Encoded, UCFormat.Sign(key, UCFormat.SignedContent(data, c.Encoded, ts)), ts });
				outBuf = UCFormat.WriteCades(false, data, signers);
				return 0;
			}
		}

		public static int MakeSign(byte[] inBuf, out byte[] outBuf, byte[] sk, UADongleId token, byte[] cert, string pwd,
			bool useTSP, long idUser, bool useGovSign, bool isCertReq, PrgInteropMode interopMode) =>
			MakeSign(inBuf, out outBuf, sk, token, cert, pwd, useTSP, idUser, useGovSign, isCertReq, false, interopMode, false);

		public static int MakeSign(byte[] inBuf, out byte[] outBuf, byte[] sk, UADongleId token, byte[] cert, string pwd,
			bool useTSP, long idUser, bool useCades) =>
			MakeSign(inBuf, out outBuf, sk, token, cert, pwd, useTSP, idUser, null, false, useCades, default, false);

		public static int MakeSign(byte[] inBuf, out byte[] outBuf, byte[] sk, UADongleId token, byte[] cert, string pwd,
			PrgInteropMode interopMode = default) =>
			MakeSign(inBuf, out outBuf, sk, token, cert, pwd, false, 0, null, false, false, interopMode, false);

		public static int MakeSign(byte[] inBuf, out byte[] outBuf, byte[] sk, byte[] cert, string pwd,
			bool useTSP, long idUser, bool useGovSign, bool isCertReq, PrgInteropMode interopMode) =>
			MakeSign(inBuf, out outBuf, sk, null, cert, pwd, useTSP, idUser, useGovSign, isCertReq, false, interopMode, false);

		public static int MakeSign(byte[] inBuf, ref byte[] outBuf, byte[] sk, byte[] cert, string pwd,
			bool useTSP, long idUser, bool? useGovSign, bool isCertReq, bool useCades, PrgInteropMode interopMode, bool forceTSP) =>
			MakeSign(inBuf, out outBuf, sk, null, cert, pwd, useTSP, idUser, useGovSign, isCertReq, useCades, interopMode, forceTSP);

		public static int MakeSign(byte[] inBuf, ref byte[] outBuf, byte[] sk, byte[] cert, string pwd, PrgInteropMode interopMode) =>
			MakeSign(inBuf, out outBuf, sk, null, cert, pwd, false, 0, null, false, false, interopMode, false);

		/// <summary>Signs every item; each gets its Result and OutBuf.</summary>
		public static void MakeSignPacket(long idUser, List<MakeSignPacketParams> items)
		{
			foreach (MakeSignPacketParams p in items)
			{
				p.Result = MakeSign(p.InBuf, out p.OutBuf, p.SKBuf, p.Token, p.CertBuf, p.Password, p.UseOCSP_TSP, idUser, null,
					p.IsCertReq, p.CadesSign, p.InteropMode, p.RequiredOCSPTSP);
				if (p.LogErrors)
					Log("MakeSignPacket", p.Result);
			}
		}

		public static bool IsTSPConnectError(int code) => code == TspConnectError;

		static RSACryptoServiceProvider OpenKey(byte[] sk, UADongleId token, string pwd, out int err)
		{
			if (sk != null)
				return UCFormat.OpenKey(sk, pwd, out err);
			err = TokenError(token);
			return null;
		}

		static int TokenError(UADongleId token)
		{
			if (token == null)
				return (int)CryptErrors.NOPRIVATEKEY;
			if (!token.IsDepository)
				return TokenNotPresent;
			UniCryptDepository.LastErrorStr = "Сховище ключів недоступне";
			return (int)CryptErrors.ENCERR_DEPOSITORY;
		}

		#endregion

		#region Verification

		/// <summary>Checks a signed container (or an attached CAdES one, every signer): its data, the (first) signer's certificate and the number of signatures.</summary>
		public static int SignCheckValid(byte[] buf, out byte[] data, out byte[] cert, out int signCount)
		{
			data = cert = null;
			signCount = 0;
			if (UCFormat.ReadCades(buf, out bool detached, out byte[] d, out List<byte[][]> signers) && !detached && signers.Count > 0)
			{
				foreach (byte[][] s in signers)
				{
					int e = UCFormat.VerifySigner(d, s[0], s[1], s[2]);
					if (e != 0)
						return Log("SignCheckValid", e);
				}
				data = d;
				cert = signers[0][0];
				signCount = signers.Count;
				return 0;
			}
			byte[][] p = UCFormat.Unpack(buf, UCFormat.SignedMarker);
			if (p == null || p.Length != 4)
				return Log("SignCheckValid", (int)CryptErrors.InvalidData);
			int err = UCFormat.VerifySigner(p[0], p[1], p[2], p[3]);
			if (err != 0)
				return Log("SignCheckValid", err);
			data = p[0];
			cert = p[1];
			signCount = 1;
			return 0;
		}

		public static int SignCheckValid(byte[] buf, ref byte[] data, ref byte[] cert) => SignCheckValid(buf, out data, out cert, out _);

		/// <summary>Checks a detached signature (first signer) over the data.</summary>
		public static int SignCheckValidExt(byte[] data, byte[] p7s, ref byte[] cert)
		{
			if (!UCFormat.ReadCades(p7s, out _, out _, out List<byte[][]> signers) || signers.Count == 0)
				return Log("SignCheckValidExt", (int)CryptErrors.InvalidData);
			int err = UCFormat.VerifySigner(data, signers[0][0], signers[0][1], signers[0][2]);
			if (err == 0)
				cert = signers[0][0];
			return Log("SignCheckValidExt", err);
		}

		/// <summary>The time stamp of a signed container's signature.</summary>
		public static int UA1_GetTimestampInfo(byte[] buf, ref UATSInfo tsInfo)
		{
			byte[][] p = UCFormat.Unpack(buf, UCFormat.SignedMarker);
			if (p == null || p.Length != 4)
				return (int)CryptErrors.InvalidData;
			tsInfo = UCFormat.TimeStamp(p[3]);
			return tsInfo.status == 0 ? 0 : (int)CryptErrors.InvalidData;
		}

		/// <summary>
		/// Checks every signer of a CAdES container over its data (a detached one carries no data: only its
		/// certificates are read); validateSigners also checks each certificate against the trusted authorities.
		/// No OCSP answers are carried, so the OCSP list stays empty.
		/// </summary>
		public static int CadesCheckSign(byte[] buf, bool validateSigners, out List<byte[]> certs, out UATSInfo tsInfo,
			out List<UATSInfo> tsInfos, out List<UAOCSPCertInfo> ocsp, out byte[] data)
		{
			certs = null;
			tsInfo = new UATSInfo { status = -1 };
			tsInfos = null;
			ocsp = null;
			data = null;
			if (!UCFormat.ReadCades(buf, out bool detached, out byte[] d, out List<byte[][]> signers))
				return Log("CadesCheckSign", (int)CryptErrors.InvalidData);
			foreach (byte[][] s in signers)
			{
				int err = detached ? (UCCert.Decode(s[0]) == null ? (int)CryptErrors.NOCERTIFICATE : 0) : UCFormat.VerifySigner(d, s[0], s[1], s[2]);
				if (err == 0 && validateSigners && UCCert.Decode(s[0]).VerifyChain() != 0)
					err = (int)CryptErrors.CADES_CERT_ROOT;
				if (err != 0)
					return Log("CadesCheckSign", err);
			}
			certs = signers.Select(s => s[0]).ToList();
			tsInfos = signers.Select(s => UCFormat.TimeStamp(s[2])).ToList();
			if (tsInfos.Count > 0)
				tsInfo = tsInfos[0];
			ocsp = new List<UAOCSPCertInfo>();
			data = d;
			return 0;
		}

		public static int CadesCheckSign(byte[] buf, ref List<byte[]> certs, ref List<UATSInfo> tsInfos, ref byte[] data) =>
			CadesCheckSign(buf, false, out certs, out _, out tsInfos, out _, out data);

		/// <summary>The signers of a CAdES container in unmanaged memory (comBuf, freed by the caller).</summary>
		public static int CadesGetInfo(byte[] buf, out UACADESInfoWrapper info)
		{
			var w = info = new UACADESInfoWrapper();
			if (!UCFormat.ReadCades(buf, out _, out _, out List<byte[][]> signers))
				return Log("CadesGetInfo", (int)CryptErrors.InvalidData);
			int size = signers.Sum(s => s[0].Length + s[2].Length), pos = 0;
			w.comBuf = new UABuffer { data = Marshal.AllocHGlobal(Math.Max(size, 1)), datalen = size };
			w.infos = new UACADESInfo[signers.Count];
			UABuffer Put(byte[] b)
			{
				var r = new UABuffer { data = b.Length == 0 ? IntPtr.Zero : w.comBuf.data + pos, datalen = b.Length };
				Marshal.Copy(b, 0, w.comBuf.data + pos, b.Length);
				pos += b.Length;
				return r;
			}
			for (int i = 0; i < signers.Count; i++)
				w.infos[i] = new UACADESInfo { signerCert = Put(signers[i][0]), signatureTS = Put(signers[i][2]) };
			return 0;
		}

		public static int CadesGetTimestampInfoPtr(IntPtr ts, int tsLen, ref UATSInfo tsInfo)
		{
			if (ts == IntPtr.Zero || tsLen != 8)
				return (int)CryptErrors.InvalidData;
			var b = new byte[8];
			Marshal.Copy(ts, b, 0, 8);
			tsInfo = UCFormat.TimeStamp(b);
			return 0;
		}

		/// <summary>Removes OCSP answers that don't check out. The stand-in's containers carry none: the container is kept as it is.</summary>
		public static int CadesRemoveBadOCSP(byte[] buf, out byte[] outBuf)
		{
			outBuf = UCFormat.ReadCades(buf, out _, out _, out _) ? buf : null;
			return outBuf == null ? (int)CryptErrors.InvalidData : 0;
		}

		/// <summary>Splits a CAdES container into its data and one detached signature per signer.</summary>
		public static int P7SFromCades(byte[] buf, out byte[] data, out List<byte[]> p7s)
		{
			p7s = null;
			if (!UCFormat.ReadCades(buf, out _, out data, out List<byte[][]> signers))
				return Log("P7SFromCades", (int)CryptErrors.InvalidData);
			byte[] d = data;
			p7s = signers.Select(s => UCFormat.WriteCades(true, d, new[] { s })).ToList();
			return 0;
		}

		/// <summary>Joins the signers of CAdES containers (attached or detached) over body into one container; each must sign body.</summary>
		public static int MergeSignedData(byte[] body, List<byte[]> signs, bool detached, ref byte[] outBuf)
		{
			var all = new List<byte[][]>();
			foreach (byte[] sign in signs)
			{
				if (!UCFormat.ReadCades(sign, out _, out _, out List<byte[][]> signers))
					return Log("MergeSignedData", (int)CryptErrors.InvalidData);
				foreach (byte[][] s in signers)
				{
					int err = UCFormat.VerifySigner(body, s[0], s[1], s[2]);
					if (err != 0)
						return Log("MergeSignedData", err);
					all.Add(s);
				}
			}
			outBuf = UCFormat.WriteCades(detached, body, all);
			return 0;
		}

		/// <summary>Checks a certificate against the trusted authorities; isRoot tells that a trusted root vouches for it.</summary>
		public static int CertVerify(byte[] cert, ref bool isRoot)
		{
			UCCert c = UCCert.Decode(cert);
			if (c == null)
				return Log("CertVerify", (int)CryptErrors.NOCERTIFICATE);
			int err = c.VerifyChain();
			isRoot = err == 0;
			return Log("CertVerify", err);
		}

		#endregion

		#region Wrappers

		public static int Timestamp_RemoveP(byte[] buf, out byte[] outBuf, out DateTime time)
		{
			byte[][] p = UCFormat.Unpack(buf, UCFormat.TimestampMarker);
			outBuf = null;
			time = DateTime.MinValue;
			UATSInfo ts = p != null && p.Length == 2 ? UCFormat.TimeStamp(p[0]) : default;
			if (p == null || p.Length != 2 || ts.status != 0)
				return Log("Timestamp_RemoveP", (int)CryptErrors.InvalidData);
			outBuf = p[1];
			time = ts.GetGenTime;
			return 0;
		}

		public static int Timestamp_RemoveP(byte[] buf, out byte[] outBuf) => Timestamp_RemoveP(buf, out outBuf, out _);

		/// <summary>Strips a transport header block: the marker, an int32 header length, the header and then the data.</summary>
		public static int SkipTransportable(byte[] buf, ref byte[] outBuf)
		{
			int pos = cTransportable.Length;
			if (!UCFormat.StartsWith(buf, cTransportable) || buf.Length - pos < 4)
				return Log("SkipTransportable", (int)CryptErrors.ErrUnBase64Tra);
			int len = BitConverter.ToInt32(buf, pos);
			pos += 4;
			if (len < 0 || len > buf.Length - pos)
				return Log("SkipTransportable", (int)CryptErrors.ErrUnBase64Tra);
			outBuf = buf.Skip(pos + len).ToArray();
			return 0;
		}

		/// <summary>Takes the certificate off the front of a certificate box; buf keeps what follows it.</summary>
		public static int GetCryptCert(ref byte[] buf, ref byte[] cert)
		{
			if (UCCert.Decode(buf, out int end) == null)
				return Log("GetCryptCert", (int)CryptErrors.NOCERTIFICATE);
			cert = buf.Take(end).ToArray();
			buf = buf.Skip(end).ToArray();
			return 0;
		}

		#endregion

		#region Encryption

		/// <summary>
		/// Encrypts data for the holder of rcvCert's key (AES key wrapped with the recipient's RSA key); the
		/// sender's certificate and signature over the cipher text go with it.
		/// </summary>
		public static int CryptEncrypt(byte[] data, out byte[] outBuf, byte[] rcvCert, byte[] cert, byte[] sk, string pwd) =>
			Encrypt(data, out outBuf, rcvCert, cert, sk, null, pwd);

		public static int CryptEncrypt(long idUser, byte[] data, ref byte[] outBuf, byte[] rcvCert, byte[] cert, byte[] sk, UADongleId token, string pwd) =>
			Encrypt(data, out outBuf, rcvCert, cert, sk, token, pwd);

		/// <summary>Encrypts data for the holders of all the certificates' keys, each of whom can decrypt it.</summary>
		public static int CryptEncrypt(long idUser, byte[] data, ref byte[] outBuf, List<byte[]> rcvCerts, byte[] cert, byte[] sk, UADongleId token, string pwd) =>
			Encrypt(data, out outBuf, rcvCerts[0], cert, sk, token, pwd, rcvCerts.Skip(1).ToArray());

		static int Encrypt(byte[] data, out byte[] outBuf, byte[] rcvCert, byte[] cert, byte[] sk, UADongleId token, string pwd, params byte[][] moreRcvCerts)
		{
			outBuf = null;
			UCCert rcv = UCCert.Decode(rcvCert), sender = UCCert.Decode(cert);
			if (data == null)
				return Log("CryptEncrypt", (int)CryptErrors.InvalidData);
			if (rcv == null || moreRcvCerts.Any(c => UCCert.Decode(c) == null))
				return Log("CryptEncrypt", (int)CryptErrors.BADRECIPIENTCERT);
			if (sender == null)
				return Log("CryptEncrypt", (int)CryptErrors.NOCERTIFICATE);
			using (RSACryptoServiceProvider key = OpenKey(sk, token, pwd, out int err))
			using (RSACryptoServiceProvider rcvKey = UCFormat.PublicKey(rcv.PublicKey))
			{
				if (key == null)
					return Log("CryptEncrypt", err);
				byte[] aesKey = UCFormat.Random(32), iv = UCFormat.Random(16);
				byte[] cipher = UCFormat.Aes(true, aesKey, iv, data);
				outBuf = UCFormat.Pack(UCFormat.EncryptedMarker, new[] { rcv.Encoded, sender.Encoded, rcvKey.Encrypt(aesKey, true), iv, cipher,
					UCFormat.Sign(key, cipher) }.Concat(moreRcvCerts.SelectMany(c => { using (var k = UCFormat.PublicKey(UCCert.Decode(c).PublicKey)) return new[] { c, k.Encrypt(aesKey, true) }; })).ToArray());
				return 0;
			}
		}

		/// <summary>Decrypts with the recipient's key and certificate; senderCert gets the sender's certificate.</summary>
		static int Decrypt(string call, byte[] buf, out byte[] outBuf, ref byte[] senderCert, byte[] myCert, byte[] sk, UADongleId token, string pwd)
		{
			outBuf = null;
			byte[][] p = UCFormat.Unpack(buf, UCFormat.EncryptedMarker) ?? UCFormat.Unpack(buf, UCFormat.CadesEncryptedMarker);
			if (p == null || p.Length < 6 || p.Length % 2 != 0)
				return Log(call, (int)CryptErrors.InvalidData);
			UCCert mine = UCCert.Decode(myCert);
			// the recipient the certificate names: the first, or one of those that follow in pairs (certificate, wrapped key)
			int r = Recipients(p).FirstOrDefault(i => mine != null && UCCert.Decode(p[i])?.SubjectKeyId == mine.SubjectKeyId);
			UCCert rcv = UCCert.Decode(p[r]);
			if (rcv == null || (myCert != null && (mine == null || mine.SubjectKeyId != rcv.SubjectKeyId)))
				return Log(call, (int)CryptErrors.NOCERTIFICATE);
			UCCert sender = UCCert.Decode(p[1]);
			if (sender == null)
				return Log(call, (int)CryptErrors.NOCERTIFICATE);
			using (RSACryptoServiceProvider senderKey = UCFormat.PublicKey(sender.PublicKey))
				if (!UCFormat.Verify(senderKey, p[4], p[5]))
					return Log(call, (int)CryptErrors.UE_VERIFY);
			using (RSACryptoServiceProvider key = OpenKey(sk, token, pwd, out int err))
			{
				if (key == null)
					return Log(call, err);
				using (RSACryptoServiceProvider pub = UCFormat.PublicKey(rcv.PublicKey))
					if (!UCFormat.SameKey(key, pub))
						return Log(call, (int)CryptErrors.NOPRIVATEKEY);
				try
				{
					outBuf = UCFormat.Aes(false, key.Decrypt(p[r == 0 ? 2 : r + 1], true), p[3], p[4]);
				}
				catch (CryptographicException)
				{
					return Log(call, (int)CryptErrors.InvalidData);
				}
			}
			senderCert = p[1];
			return 0;
		}

		public static int CryptDecrypt(long idUser, byte[] buf, ref byte[] outBuf, byte[] myCert, byte[] sk, UADongleId token, string pwd, byte[] senderCert) =>
			Decrypt("CryptDecrypt", buf, out outBuf, ref senderCert, myCert, sk, token, pwd);

		public static int CryptDecrypt(byte[] buf, ref byte[] outBuf, byte[] myCert, byte[] sk, string pwd, byte[] senderCert) =>
			Decrypt("CryptDecrypt", buf, out outBuf, ref senderCert, myCert, sk, null, pwd);

		public static int CadesDecrypt(long idUser, byte[] buf, ref byte[] outBuf, ref byte[] senderCert, byte[] sk, UADongleId token, string pwd, byte[] myCert) =>
			Decrypt("CadesDecrypt", buf, out outBuf, ref senderCert, myCert, sk, token, pwd);

		public static int CadesDecrypt(byte[] buf, ref byte[] outBuf, ref byte[] senderCert, byte[] sk, string pwd, byte[] myCert) =>
			Decrypt("CadesDecrypt", buf, out outBuf, ref senderCert, myCert, sk, null, pwd);

		/// <summary>The recipients of an encrypted container.</summary>
		public static int GetCryptInfo(byte[] buf, out List<UACertInfo> recipients)
		{
			recipients = null;
			byte[][] p = UCFormat.Unpack(buf, UCFormat.EncryptedMarker) ?? UCFormat.Unpack(buf, UCFormat.CadesEncryptedMarker);
			var info = default(UACertInfo);
			if (p == null || p.Length < 6 || p.Length % 2 != 0 || Recipients(p).Any(i => UCL_Cert_GetStructB(p[i], ref info) != 0))
				return Log("GetCryptInfo", (int)CryptErrors.InvalidData);
			recipients = Recipients(p).Select(i => { UCL_Cert_GetStructB(p[i], ref info); return info; }).ToList();
			return 0;
		}

		/// <summary>Where the recipients' certificates stand in an encrypted container's parts.</summary>
		static IEnumerable<int> Recipients(byte[][] p) => Enumerable.Range(0, p.Length / 2 - 2).Select(i => i == 0 ? 0 : 4 + 2 * i);

		#endregion

		#region Certificates and keys

		public static int UCL_Cert_GetStructB(byte[] cert, ref UACertInfo info)
		{
			UCCert c = UCCert.Decode(cert);
			if (c == null)
				return (int)CryptErrors.NOCERTIFICATE;
			info = new UACertInfo
			{
				Serial = c.Serial, SN = c.Serial, SerialUSC = c.Serial, Name = c.Name, Title = c.Title, EDRPOU = c.EDRPOU,
				DRFO = c.DRFO, Email = c.Email, PostalCode = c.PostalCode, Obl = c.Obl, Rayon = c.Rayon, Adres = c.Adres,
				Issuer = c.IssuerName, IssuerSN = c.IssuerSerial, Type = c.Type, IsQualified = c.IsQualified,
				isKeyInDevice = c.IsKeyInDevice, GetDateBeg = c.ValidFrom, GetDateEnd = c.ValidTo
			};
			return 0;
		}

		public static int UCL_Cert_GetExtStructB(byte[] cert, ref UAExtCertInfo info)
		{
			UCCert c = UCCert.Decode(cert);
			if (c == null)
				return (int)CryptErrors.NOCERTIFICATE;
			info = new UAExtCertInfo
			{
				serialNumber = c.Serial, issuer = c.IssuerName, Name = c.Name, Surname = c.Surname, GivenName = c.GivenName,
				Title = c.Title, OrganizationName = c.OrganizationName, OrganizationalUnitName = c.OrganizationalUnitName,
				EDRPOU = c.EDRPOU, DRFO = c.DRFO, Email = c.Email, PostalCode = c.PostalCode, Obl = c.Obl, Rayon = c.Rayon,
				Adres = c.Adres, subjectKeyIdentifier = c.SubjectKeyId,
				authorityKeyIdentifier = c.AuthorityKeyId, Type = c.Type, isQualified = c.IsQualified ? 1 : 0,
				isKeyInDevice = c.IsKeyInDevice ? 1 : 0, IsKeyOnSmartId = c.IsKeyOnSmartId,
				iUserSerialNumber = int.TryParse(c.IssuerSerial, NumberStyles.HexNumber, null, out int n) ? n : 0,
				KeyUsage = c.KeyUsage, GetDateBeg = c.ValidFrom, GetDateEnd = c.ValidTo
			};
			return 0;
		}

		/// <summary>Where the certificate's key is kept, as the certificate says.</summary>
		public static int UCL_Cert_GetDongleType(byte[] cert, out string dongleType)
		{
			UCCert c = UCCert.Decode(cert);
			dongleType = c == null ? "" : c.IsKeyOnSmartId ? "Хмарне сховище ключів" : c.IsKeyInDevice ? "Захищений носій" : "Файловий ключ";
			return c == null ? (int)CryptErrors.NOCERTIFICATE : 0;
		}

		/// <summary>Code of the authority that issued the certificate; -1 when it is not one.</summary>
		public static int GetCertACSK(byte[] cert) => UCCert.Decode(cert)?.Acsk ?? -1;

		/// <summary>Code of the trusted authority whose certificate has the serial number; -1 when none has.</summary>
		public static int GetCertACSK(int authoritySerial) =>
			UCCert.FindRoot(r => int.TryParse(r.Serial, NumberStyles.HexNumber, null, out int n) && n == authoritySerial)?.Acsk ?? -1;

		/// <summary>0 when the key file opens with the password and holds the certificate's key.</summary>
		public static int CheckSKMatchCert(byte[] sk, byte[] cert, string pwd)
		{
			UCCert c = UCCert.Decode(cert);
			if (c == null)
				return (int)CryptErrors.NOCERTIFICATE;
			using (RSACryptoServiceProvider key = UCFormat.OpenKey(sk, pwd, out int err))
			using (RSACryptoServiceProvider pub = UCFormat.PublicKey(c.PublicKey))
				return key == null ? err : UCFormat.SameKey(key, pub) ? 0 : (int)CryptErrors.NOPRIVATEKEY;
		}

		public static int CheckSKMatchCert(UADongleId token, byte[] cert, string pwd) => TokenError(token);

		public static int CheckSKMatchCert(byte[] sk, UADongleId token, byte[] cert, string pwd) =>
			sk != null ? CheckSKMatchCert(sk, cert, pwd) : CheckSKMatchCert(token, cert, pwd);

		/// <summary>Certificate requests sent to the authority by the new interface and their answers; none is kept here.</summary>
		public static List<string> CheckNewApiCertRequestStatus(long idUser, long firmCode) => new List<string>();

		#endregion

		#region Key tokens

		/// <summary>The connected key tokens: none.</summary>
		public static int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens)
		{
			tokens = new UADonglesTokenInfo[0];
			return 0;
		}

		static bool Connected(UADongleId token) =>
			token != null && Dongles_EnumTokens(out UADonglesTokenInfo[] tokens) == 0 && tokens.Any(t => t.TokenSerialNumber == token.TokenSerialNumber);

		public static bool Dongles_Exists(UADongleId token) => Connected(token);

		/// <summary>A key on a hardware token (not in the depository) is used only while the token is connected.</summary>
		public static bool Dongles_UseConnectKey(UADongleId token) => token != null && !token.IsDepository;

		/// <summary>No token is connected, so no key is found on one.</summary>
		public static bool Dongles_NamedKeyExists(UADongleId token, string keyId) => false;

		public static int Dongles_EnumTokenKeys(UADongleId token, ref UADonglesKeyInfo[] keys) => Connected(token) ? 0 : TokenNotPresent;

		public static int Dongles_GetTokenInfo(UADongleId token, out UADonglesTokenInfo info)
		{
			info = default;
			return Connected(token) ? 0 : TokenNotPresent;
		}

		#endregion
	}
}
