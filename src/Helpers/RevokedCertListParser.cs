using System;
using System.Collections.Generic;
using System.IO;
using DMF.Config;
using ZvitInterface;

namespace ZvitShared.Helpers
{
	/// <summary>
	/// Reads the certificate revocation lists (DER-encoded X.509 CRLs) that are kept per issuer in
	/// the CRL data folder as "&lt;issuer&gt;.crl", and tells whether a serial number is revoked.
	/// </summary>
	public static class RevokedCertListParser
	{
		private class CachedList
		{
			public DateTime FileTime;
			public HashSet<string> Serials;
		}

		private static readonly Dictionary<ACSKType, CachedList> _Cache = new Dictionary<ACSKType, CachedList>();

		private static string CrlFolder => Path.Combine(DataFolders.AppData, "CRL");

		/// <summary>Serial numbers are compared as hex without leading zeros.</summary>
		public static bool IsCertRevoked(string serialNumberHex, ACSKType issuer)
		{
			if (string.IsNullOrEmpty(serialNumberHex))
				return false;
			HashSet<string> serials = GetSerials(issuer);
			return serials != null && serials.Contains(NormalizeSerial(serialNumberHex));
		}

		private static HashSet<string> GetSerials(ACSKType issuer)
		{
			string file = Path.Combine(CrlFolder, issuer + ".crl");
			if (!File.Exists(file))
				return null;
			DateTime time = File.GetLastWriteTimeUtc(file);
			lock (_Cache)
			{
				if (_Cache.TryGetValue(issuer, out CachedList cached) && cached.FileTime == time)
					return cached.Serials;
				HashSet<string> serials;
				try
				{
					serials = Parse(File.ReadAllBytes(file));
				}
				catch (Exception ex)
				{
					Logger.LogException("RevokedCertListParser.GetSerials", ex, file);
					return null;
				}
				_Cache[issuer] = new CachedList { FileTime = time, Serials = serials };
				return serials;
			}
		}

		/// <summary>
		/// CertificateList ::= SEQUENCE { tbsCertList, signatureAlgorithm, signature };
		/// tbsCertList ::= SEQUENCE { version INTEGER OPTIONAL, signature, issuer, thisUpdate,
		/// nextUpdate OPTIONAL, revokedCertificates SEQUENCE OF SEQUENCE { userCertificate INTEGER,
		/// revocationDate, crlEntryExtensions OPTIONAL } OPTIONAL, [0] crlExtensions OPTIONAL }.
		/// </summary>
		private static HashSet<string> Parse(byte[] der)
		{
			var result = new HashSet<string>();
			int pos = 0;
			ReadHeader(der, ref pos, 0x30, out _);
			ReadHeader(der, ref pos, 0x30, out int tbsEnd);
			if (Peek(der, pos) == 0x02)
				Skip(der, ref pos);
			Skip(der, ref pos);
			Skip(der, ref pos);
			Skip(der, ref pos);
			if (pos < tbsEnd && (Peek(der, pos) == 0x17 || Peek(der, pos) == 0x18))
				Skip(der, ref pos);
			if (pos < tbsEnd && Peek(der, pos) == 0x30)
			{
				ReadHeader(der, ref pos, 0x30, out int revokedEnd);
				while (pos < revokedEnd)
				{
					ReadHeader(der, ref pos, 0x30, out int entryEnd);
					int len = ReadHeader(der, ref pos, 0x02, out int serialEnd);
					byte[] serial = new byte[len];
					Array.Copy(der, pos, serial, 0, len);
					result.Add(NormalizeSerial(BitConverter.ToString(serial).Replace("-", "")));
					pos = entryEnd;
				}
			}
			return result;
		}

		private static string NormalizeSerial(string hex)
		{
			string s = hex.Trim().Replace(" ", "").ToUpperInvariant().TrimStart('0');
			return s.Length == 0 ? "0" : s;
		}

		private static byte Peek(byte[] der, int pos)
		{
			if (pos >= der.Length)
				throw new InvalidDataException("Unexpected end of the revocation list");
			return der[pos];
		}

		/// <summary>Reads a tag and its length; returns the content length, pos at the content.</summary>
		private static int ReadHeader(byte[] der, ref int pos, byte expectedTag, out int end)
		{
			if (Peek(der, pos) != expectedTag)
				throw new InvalidDataException("Unexpected tag in the revocation list");
			pos++;
			int len = Peek(der, pos++);
			if ((len & 0x80) != 0)
			{
				int count = len & 0x7F;
				if (count == 0 || count > 4)
					throw new InvalidDataException("Unsupported length in the revocation list");
				len = 0;
				for (int i = 0; i < count; i++)
					len = (len << 8) | Peek(der, pos++);
			}
			end = pos + len;
			if (len < 0 || end > der.Length)
				throw new InvalidDataException("Length past the end of the revocation list");
			return len;
		}

		private static void Skip(byte[] der, ref int pos)
		{
			ReadHeader(der, ref pos, Peek(der, pos), out int end);
			pos = end;
		}
	}
}
