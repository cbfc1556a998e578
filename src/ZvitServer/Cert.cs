/*
 * Holds the shared parts of the certificate register: the database accessor, the purpose filter
 * that the serial lookups and the register reader in Reestr append to their WHERE clauses, direct
 * lookups by key serial, serial number or row code, and saving a table of rows back to CERTIF.
 */
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The register of certificates (CERTIF).
	/// </summary>
	public partial class Cert : ICert
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		/// <summary>The condition on FORSIGN / FORCRYPT that a purpose asks for; the others take any certificate.</summary>
		private static string Purpose(CertAppointment appointment)
		{
			// The fragment begins with " AND", so it must follow a WHERE clause; a null FORSIGN or
			// FORCRYPT counts as 0, so a certificate with no flag set never matches a signing or
			// encryption purpose.
			switch (appointment)
			{
				case CertAppointment.Sign:
				case CertAppointment.EDS:
				case CertAppointment.Stamp:
				case CertAppointment.Director:
					return " AND COALESCE(FORSIGN, 0) <> 0";
				case CertAppointment.Encryption:
				case CertAppointment.CryptOnly:
				case CertAppointment.CRYPT_CERTIFICATE:
				case CertAppointment.Assymetric_For_Crypt:
					return " AND COALESCE(FORCRYPT, 0) <> 0";
				// Any other purpose, including the default value of CertAppointment, adds no
				// condition, so the query takes certificates of every use.
				default:
					return "";
			}
		}

		public CertDS.CERTIFDataTable GetCertBySerial(string serial, CertAppointment appointment = default)
		{
			return Db.Fill(new CertDS.CERTIFDataTable(), "SELECT * FROM CERTIF WHERE SERIAL = @p0" + Purpose(appointment) + " ORDER BY CODE", serial);
		}

		public CertDS.CERTIFDataTable GetCertBySerialAndSn(string serial, string sn, CertAppointment appointment)
		{
			return Db.Fill(new CertDS.CERTIFDataTable(), "SELECT * FROM CERTIF WHERE SERIAL = @p0 AND SN = @p1" + Purpose(appointment) + " ORDER BY CODE", serial, sn);
		}

		public CertDS.CERTIFDataTable GetCertBySN(string sn)
		{
			// Unlike the serial lookups, this one takes no purpose and returns every row with the
			// serial number.
			return Db.Fill(new CertDS.CERTIFDataTable(), "SELECT * FROM CERTIF WHERE SN = @p0 ORDER BY CODE", sn);
		}

		public byte[] GetCertData(long certCode)
		{
			return Db.Scalar("SELECT CERTDATA FROM CERTIF WHERE CODE = @p0", certCode) as byte[];
		}

		public long GetFirstOrgCertCode(string edrpou)
		{
			return Db.Scalar<long>("SELECT MIN(CODE) FROM CERTIF WHERE EDRPOU = @p0", edrpou);
		}

		public void SaveCertReestr(CertDS.CERTIFDataTable certs)
		{
			Db.Save(certs, "CERTIF");
		}
	}
}
