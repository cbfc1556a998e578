// Stand-in for the container and key formats of the native crypto library (see UniCryptWrapper.cs).
// Every container is a 4-byte marker followed by length-prefixed parts:
//   UCSK key file: salt, iv, mac, AES-encrypted RSA key (PBKDF2 from the password)
//   UCSG signed: data, signer certificate, signature, time stamp (8 bytes of UTC ticks or empty)
//   UCCA CAdES: detached flag, data, then certificate, signature, time stamp for each signer
//   UCEN / UCCE encrypted: recipient certificate, sender certificate, RSA-wrapped AES key, iv, cipher text, sender's signature,
//     then a certificate and the AES key wrapped for it for each further recipient
//   UCTS time-stamped: time stamp, data
// The signature of a signer covers SHA-256 of the data and of the signer's certificate, then the time stamp part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZvitInterface.UniCrypt
{
	internal static class UCFormat
	{
		internal const string CertMarker = "UCRT", KeyMarker = "UCSK", SignedMarker = "UCSG", CadesMarker = "UCCA",
			EncryptedMarker = "UCEN", CadesEncryptedMarker = "UCCE", TimestampMarker = "UCTS";

		[ThreadStatic]
		internal static RandomNumberGenerator ThreadRng;

		internal static byte[] Random(int n)
		{
			var b = new byte[n];
			if (ThreadRng != null)
				ThreadRng.GetBytes(b);
			else
				using (var rng = RandomNumberGenerator.Create())
					rng.GetBytes(b);
			return b;
		}

		internal static byte[] Sha256(byte[] data)
		{
			using (var h = SHA256.Create())
				return h.ComputeHash(data);
		}

		internal static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

		internal static bool StartsWith(byte[] buf, byte[] prefix) =>
			buf != null && buf.Length >= prefix.Length && prefix.Select((b, i) => buf[i] == b).All(x => x);

		internal static bool StartsWith(byte[] buf, string marker) => StartsWith(buf, Encoding.ASCII.GetBytes(marker));

		internal static byte[] Pack(string marker, params byte[][] parts)
		{
			using (var ms = new MemoryStream())
			using (var w = new BinaryWriter(ms))
			{
				w.Write(Encoding.ASCII.GetBytes(marker));
				w.Write(parts.Length);
				foreach (byte[] p in parts)
				{
					w.Write(p?.Length ?? 0);
					if (p != null)
						w.Write(p);
				}
				return ms.ToArray();
			}
		}

		/// <summary>The parts of a container with the marker; null when the bytes are not one. end is where it stops.</summary>
		internal static byte[][] Unpack(byte[] buf, string marker, out int end)
		{
			end = 0;
			if (!StartsWith(buf, marker) || buf.Length < 8)
				return null;
			int pos = 4, count = BitConverter.ToInt32(buf, pos);
			pos += 4;
			if (count < 0 || count > (buf.Length - pos) / 4)
				return null;
			var parts = new byte[count][];
			for (int i = 0; i < count; i++)
			{
				if (buf.Length - pos < 4)
					return null;
				int len = BitConverter.ToInt32(buf, pos);
				pos += 4;
				if (len < 0 || len > buf.Length - pos)
					return null;
				parts[i] = new byte[len];
				Array.Copy(buf, pos, parts[i], 0, len);
				pos += len;
			}
			end = pos;
			return parts;
		}

		internal static byte[][] Unpack(byte[] buf, string marker) => Unpack(buf, marker, out _);

		static void DeriveKeys(string pwd, byte[] salt, out byte[] encKey, out byte[] macKey)
		{
			using (var kdf = new Rfc2898DeriveBytes(pwd ?? "", salt, 2000))
			{
				byte[] k = kdf.GetBytes(64);
				encKey = k.Take(32).ToArray();
				macKey = k.Skip(32).ToArray();
			}
		}

		internal static byte[] ProtectKey(string rsaXml, string pwd)
		{
			byte[] salt = Random(16);
			DeriveKeys(pwd, salt, out byte[] encKey, out byte[] macKey);
			byte[] iv = Random(16);
			byte[] cipher = Aes(true, encKey, iv, Encoding.UTF8.GetBytes(rsaXml));
			using (var mac = new HMACSHA256(macKey))
				return Pack(KeyMarker, salt, iv, mac.ComputeHash(cipher), cipher);
		}

		/// <summary>Opens a key file with its password; null with the error code when it can't.</summary>
		internal static RSACryptoServiceProvider OpenKey(byte[] sk, string pwd, out int err)
		{
			byte[][] p = Unpack(sk, KeyMarker);
			err = (int)(sk == null ? CryptErrors.NOPRIVATEKEY : CryptErrors.InvalidData);
			if (p == null || p.Length != 4)
				return null;
			DeriveKeys(pwd, p[0], out byte[] encKey, out byte[] macKey);
			using (var mac = new HMACSHA256(macKey))
				if (!mac.ComputeHash(p[3]).SequenceEqual(p[2]))
				{
					err = (int)(string.IsNullOrEmpty(pwd) ? CryptErrors.ERR_KEYPASSWORD : CryptErrors.ERR_BADKEYPASSWORD);
					return null;
				}
			var rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(Encoding.UTF8.GetString(Aes(false, encKey, p[1], p[3])));
			err = 0;
			return rsa;
		}

		internal static RSACryptoServiceProvider PublicKey(string xml)
		{
			var rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(xml);
			return rsa;
		}

		internal static bool SameKey(RSA a, RSA b) =>
			a.ExportParameters(false).Modulus.SequenceEqual(b.ExportParameters(false).Modulus);

		internal static byte[] Aes(bool encrypt, byte[] key, byte[] iv, byte[] data)
		{
			using (var aes = System.Security.Cryptography.Aes.Create())
			using (ICryptoTransform t = encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv))
				return t.TransformFinalBlock(data, 0, data.Length);
		}

		internal static byte[] Sign(RSACryptoServiceProvider key, byte[] data) => key.SignData(data, SHA256.Create());

		internal static bool Verify(RSACryptoServiceProvider key, byte[] data, byte[] signature)
		{
			try
			{
				return key.VerifyData(data, SHA256.Create(), signature);
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		/// <summary>What a signer signs: the hashes of the data and of the signer's certificate, and the time stamp part.</summary>
		internal static byte[] SignedContent(byte[] data, byte[] cert, byte[] ts) =>
			Sha256(data ?? new byte[0]).Concat(Sha256(cert)).Concat(ts ?? new byte[0]).ToArray();

		internal static byte[] Ticks(DateTime t) => BitConverter.GetBytes(t.ToUniversalTime().Ticks);

		internal static UATSInfo TimeStamp(byte[] ts) => ts != null && ts.Length == 8
			? new UATSInfo { status = 0, GetGenTime = new DateTime(BitConverter.ToInt64(ts, 0), DateTimeKind.Utc).ToLocalTime() }
			: new UATSInfo { status = -1 };

		/// <summary>Checks one signer over the data: 0, or the error code.</summary>
		internal static int VerifySigner(byte[] data, byte[] cert, byte[] sig, byte[] ts)
		{
			UCCert c = UCCert.Decode(cert);
			if (c == null)
				return (int)CryptErrors.NOCERTIFICATE;
			using (var rsa = PublicKey(c.PublicKey))
				return Verify(rsa, SignedContent(data, cert, ts), sig) ? 0 : (int)CryptErrors.UE_VERIFY;
		}

		/// <summary>A CAdES container: detached flag, data and the signers as (certificate, signature, time stamp).</summary>
		internal static bool ReadCades(byte[] buf, out bool detached, out byte[] data, out List<byte[][]> signers)
		{
			byte[][] p = Unpack(buf, CadesMarker);
			detached = false;
			data = null;
			signers = null;
			if (p == null || p.Length < 2 || (p.Length - 2) % 3 != 0)
				return false;
			detached = p[0].Length == 1 && p[0][0] == 1;
			data = p[1];
			signers = new List<byte[][]>();
			for (int i = 2; i < p.Length; i += 3)
				signers.Add(new[] { p[i], p[i + 1], p[i + 2] });
			return true;
		}

		internal static byte[] WriteCades(bool detached, byte[] data, IEnumerable<byte[][]> signers) =>
			Pack(CadesMarker, new[] { new[] { (byte)(detached ? 1 : 0) }, detached ? new byte[0] : data }.Concat(signers.SelectMany(s => s)).ToArray());
	}
}
