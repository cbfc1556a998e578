// Stand-in for the certificates of the native crypto library (see UniCryptWrapper.cs): a certificate in the
// stand-in's own format, "UCRT" + the owner fields as text + the issuer's RSA signature over them.
// The certificate authority's stand-in issues keys and certificates through CreateKey and Issue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZvitInterface.UniCrypt
{
	/// <summary>A certificate of the crypto library stand-in.</summary>
	public class UCCert
	{
		static readonly List<UCCert> _TrustedRoots = new List<UCCert>();
		/// <summary>The folder of roots (*.cer named by serial) also trusted when none loaded signed a certificate; set by Init.</summary>
		internal static string RootStore;

		public string Serial;
		public string Name;
		public string Surname;
		public string GivenName;
		public string Title;
		public string OrganizationName;
		public string OrganizationalUnitName;
		public string EDRPOU;
		public string DRFO;
		public string Email;
		public string PostalCode;
		public string Obl;
		public string Rayon;
		public string Adres;
		/// <summary>Signer role, numbered as DocSignState: 0 director, 1 accountant, 2 stamp, 3 employee.</summary>
		public int Type;
		public bool IsQualified;
		public bool IsKeyInDevice;
		public bool IsKeyOnSmartId;
		public KeyUsage KeyUsage = KeyUsage.DigitalSignature;
		public DateTime ValidFrom = DateTime.Today;
		public DateTime ValidTo = DateTime.Today.AddYears(2);
		/// <summary>Code of the certificate authority (ACSK) that issued the certificate.</summary>
		public int Acsk;
		public string IssuerName;
		public string IssuerSerial;
		public string SubjectKeyId;
		public string AuthorityKeyId;
		public string PublicKey;

		internal byte[] Body;
		internal byte[] Signature;
		internal byte[] Encoded;

		/// <summary>A new RSA key in the stand-in's key file format (*.sk), protected by the password.</summary>
		public static byte[] CreateKey(string pwd)
		{
			using (var rsa = new RSACryptoServiceProvider(1024))
				return UCFormat.ProtectKey(rsa.ToXmlString(true), pwd);
		}

		/// <summary>
		/// Binds the subject key to this certificate and signs it with the issuer's key; without an
		/// issuer certificate the certificate is a self-signed root. Returns the certificate bytes.
		/// </summary>
		public byte[] Issue(byte[] subjectSk, string subjectPwd, byte[] issuerCert, byte[] issuerSk, string issuerPwd)
		{
			using (var subject = UCFormat.OpenKey(subjectSk, subjectPwd, out int err))
			{
				if (subject == null)
					throw new CryptographicException(((CryptErrors)err).ToString());
				PublicKey = subject.ToXmlString(false);
			}
			SubjectKeyId = UCFormat.Hex(UCFormat.Sha256(Encoding.UTF8.GetBytes(PublicKey)));
			if (string.IsNullOrEmpty(Serial))
				Serial = (BitConverter.ToInt32(UCFormat.Random(4), 0) & 0x7FFFFFFF).ToString("X8");
			UCCert issuer = issuerCert == null ? this : Decode(issuerCert) ?? throw new CryptographicException("Bad issuer certificate");
			IssuerName = issuer.Name;
			IssuerSerial = issuer.Serial;
			AuthorityKeyId = issuer.SubjectKeyId;
			if (issuerCert != null)
				Acsk = issuer.Acsk;
			Body = Encoding.UTF8.GetBytes(string.Join("\n", Fields().Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? ""))));
			using (var key = UCFormat.OpenKey(issuerCert == null ? subjectSk : issuerSk, issuerCert == null ? subjectPwd : issuerPwd, out int err))
			{
				if (key == null)
					throw new CryptographicException(((CryptErrors)err).ToString());
				Signature = UCFormat.Sign(key, Body);
			}
			return Encoded = UCFormat.Pack(UCFormat.CertMarker, Body, Signature);
		}

		/// <summary>Trusts a root certificate of an authority for CertVerify and the signer checks.</summary>
		public static void AddTrustedRoot(byte[] cert)
		{
			UCCert c = Decode(cert);
			if (c == null)
				throw new CryptographicException("Bad root certificate");
			lock (_TrustedRoots)
			{
				_TrustedRoots.RemoveAll(r => r.Serial == c.Serial);
				_TrustedRoots.Add(c);
			}
		}

		/// <summary>Reads a certificate; null when the bytes are not one.</summary>
		public static UCCert Decode(byte[] cert) => Decode(cert, out _);

		internal static UCCert Decode(byte[] cert, out int end)
		{
			byte[][] parts = UCFormat.Unpack(cert, UCFormat.CertMarker, out end);
			if (parts == null || parts.Length != 2)
				return null;
			try
			{
				var f = Encoding.UTF8.GetString(parts[0]).Split('\n').Select(l => l.Split(new[] { '=' }, 2))
					.ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
				var c = new UCCert { Body = parts[0], Signature = parts[1], Encoded = cert.Take(end).ToArray() };
				c.Serial = f["SERIAL"]; c.Name = f["NAME"]; c.Surname = f["SURNAME"]; c.GivenName = f["GIVENNAME"];
				c.Title = f["TITLE"]; c.OrganizationName = f["ORG"]; c.OrganizationalUnitName = f["ORGUNIT"];
				c.EDRPOU = f["EDRPOU"]; c.DRFO = f["DRFO"]; c.Email = f["EMAIL"]; c.PostalCode = f["POSTALCODE"];
				c.Obl = f["OBL"]; c.Rayon = f["RAYON"]; c.Adres = f["ADRES"]; c.Type = int.Parse(f["TYPE"]);
				c.IsQualified = f["QUALIFIED"] == "1"; c.IsKeyInDevice = f["KEYINDEVICE"] == "1"; c.IsKeyOnSmartId = f["SMARTID"] == "1";
				c.KeyUsage = (KeyUsage)int.Parse(f["KEYUSAGE"]);
				c.ValidFrom = DateTime.Parse(f["FROM"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				c.ValidTo = DateTime.Parse(f["TO"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				c.Acsk = int.Parse(f["ACSK"]); c.IssuerName = f["ISSUER"]; c.IssuerSerial = f["ISSUERSERIAL"];
				c.SubjectKeyId = f["SKI"]; c.AuthorityKeyId = f["AKI"]; c.PublicKey = f["PUBLICKEY"];
				return c;
			}
			catch (Exception)
			{
				return null;
			}
		}

		IEnumerable<KeyValuePair<string, string>> Fields()
		{
			KeyValuePair<string, string> F(string k, string v) => new KeyValuePair<string, string>(k, v);
			yield return F("SERIAL", Serial); yield return F("NAME", Name); yield return F("SURNAME", Surname);
			yield return F("GIVENNAME", GivenName); yield return F("TITLE", Title); yield return F("ORG", OrganizationName);
			yield return F("ORGUNIT", OrganizationalUnitName); yield return F("EDRPOU", EDRPOU); yield return F("DRFO", DRFO);
			yield return F("EMAIL", Email); yield return F("POSTALCODE", PostalCode); yield return F("OBL", Obl);
			yield return F("RAYON", Rayon); yield return F("ADRES", Adres); yield return F("TYPE", Type.ToString());
			yield return F("QUALIFIED", IsQualified ? "1" : "0"); yield return F("KEYINDEVICE", IsKeyInDevice ? "1" : "0");
			yield return F("SMARTID", IsKeyOnSmartId ? "1" : "0"); yield return F("KEYUSAGE", ((int)KeyUsage).ToString());
			yield return F("FROM", ValidFrom.ToString("o", CultureInfo.InvariantCulture));
			yield return F("TO", ValidTo.ToString("o", CultureInfo.InvariantCulture));
			yield return F("ACSK", Acsk.ToString()); yield return F("ISSUER", IssuerName); yield return F("ISSUERSERIAL", IssuerSerial);
			yield return F("SKI", SubjectKeyId); yield return F("AKI", AuthorityKeyId); yield return F("PUBLICKEY", PublicKey);
		}

		internal bool IsSelfSigned => Serial == IssuerSerial && SubjectKeyId == AuthorityKeyId;

		internal static UCCert FindRoot(Func<UCCert, bool> match)
		{
			lock (_TrustedRoots)
				return _TrustedRoots.FirstOrDefault(match);
		}

		/// <summary>0 when a trusted authority signed the certificate (or it is a trusted root itself).</summary>
		internal int VerifyChain()
		{
			UCCert issuer = FindRoot(r => r.SubjectKeyId == AuthorityKeyId && r.Serial == IssuerSerial);
			string stored = RootStore == null || IssuerSerial == null ? null : Path.Combine(RootStore, Path.GetFileName(IssuerSerial) + ".cer");
			if (issuer == null && File.Exists(stored))
			{
				AddTrustedRoot(File.ReadAllBytes(stored));
				issuer = FindRoot(r => r.SubjectKeyId == AuthorityKeyId && r.Serial == IssuerSerial);
			}
			if (issuer == null)
				return (int)(IsSelfSigned ? CryptErrors.BDERR_NOT_TRUSTED_CERT_OR_CRL : CryptErrors.BadChain);
			using (var rsa = UCFormat.PublicKey(issuer.PublicKey))
				return UCFormat.Verify(rsa, Body, Signature) ? 0 : (int)CryptErrors.BadChain;
		}
	}
}
