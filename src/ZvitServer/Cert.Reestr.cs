using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;

namespace ZvitServer
{
	/// <summary>
	/// Reading the register by holder, level and purpose; certificates of parties from the authority.
	/// </summary>
	public partial class Cert
	{
		/// <summary>
		/// The certificates of the register: <paramref name="id"/> names the holder (the key's serial, a personal or
		/// organisation code of the holder), <paramref name="edrpou"/> the organisation; the states that are sign levels
		/// (CERTIF.SIGNLEVEL, 0-5 and 20-29) select by level, CertExpired the expired ones; the others take any.
		/// Active certificates are not blocked, may sign (levels 20-29 may not) and, unless <paramref name="withExpired"/>, still valid.
		/// </summary>
		private static CertDS.CERTIFDataTable Reestr(string id, string edrpou, IEnumerable<DocSignState> states, bool onlyActive, CertAppointment appointment,
			bool withExpired = false, bool withData = true, string dept = null, bool gov = false, IEnumerable<int> certTypes = null)
		{
			var where = new StringBuilder(" WHERE 1 = 1");
			var args = new List<object>();
			Func<object, string> p = v => { args.Add(v); return "@p" + (args.Count - 1); };
			if (!string.IsNullOrEmpty(id))
			{
				string s = p(id);
				where.Append(" AND (SERIAL = " + s + " OR DRFO = " + s + " OR SN = " + s + ")");
			}
			if (!string.IsNullOrEmpty(edrpou))
				where.Append(" AND EDRPOU = " + p(edrpou));
			if (!string.IsNullOrEmpty(dept))
				where.Append(" AND COALESCE(DEPT, '') = " + p(dept));
			List<DocSignState> list = states?.ToList() ?? new List<DocSignState>();
			if (list.Count > 0 && list.All(s => IsLevel(s) || s == DocSignState.DirectorBookkeeper || s == DocSignState.CertExpired))
			{
				var levels = list.Where(IsLevel).Select(s => (int)s).ToList();
				if (list.Contains(DocSignState.DirectorBookkeeper))
					levels.AddRange(new[] { (int)DocSignState.Director, (int)DocSignState.Accountant });
				var any = new List<string>();
				if (levels.Count > 0)
					any.Add("SIGNLEVEL = ANY(" + p(levels.Distinct().ToArray()) + ")");
				if (list.Contains(DocSignState.CertExpired))
				{
					any.Add("DTEND < " + p(DateTime.Now));
					withExpired = true;
				}
				where.Append(" AND (" + string.Join(" OR ", any) + ")");
			}
			if (onlyActive)
			{
				where.Append(" AND COALESCE(CERTBLOCK, 0) = 0 AND COALESCE(SIGNLEVEL, 0) NOT BETWEEN 20 AND 29");
				if (!withExpired)
					where.Append(" AND (DTEND IS NULL OR DTEND >= " + p(DateTime.Now) + ")");
			}
			if (gov)
				where.Append(" AND COALESCE(ISGOV, 0) <> 0");
			if (certTypes != null)
				where.Append(" AND CERTTYPE = ANY(" + p(certTypes.ToArray()) + ")");
			string cols = withData ? "*" : string.Join(", ", Db.Columns("CERTIF").Where(c => c != "CERTDATA"));
			return Db.Fill(new CertDS.CERTIFDataTable(), "SELECT " + cols + " FROM CERTIF" + where + Purpose(appointment) + " ORDER BY DTEND DESC NULLS LAST, CODE", args.ToArray());
		}

		/// <summary>Sign levels are 0-5 and 20-29; the other states are not kept in the register.</summary>
		private static bool IsLevel(DocSignState s) => (int)s <= 5 || (int)s >= 20 && (int)s <= 29;

		private static DocSignState[] State(int? signState) => signState.HasValue ? new[] { (DocSignState)signState.Value } : null;

		public CertDS.CERTIFDataTable GetCertReestr(string serial, string edrpou, int? signState, bool onlyActive, CertAppointment appointment, bool withExpired = false)
		{
			return Reestr(serial, edrpou, State(signState), onlyActive, appointment, withExpired);
		}

		public CertDS.CERTIFDataTable GetCertReestr(string serial, string edrpou, List<DocSignState> signStates, bool onlyActive, CertAppointment appointment, bool withExpired, bool withData, string dept)
		{
			return Reestr(serial, edrpou, signStates, onlyActive, appointment, withExpired, withData, dept);
		}

		public CertDS.CERTIFDataTable GetSertReestr(string serial, string edrpou, DocSignState? signState, bool onlyActive)
		{
			return Reestr(serial, edrpou, State((int?)signState), onlyActive, CertAppointment.Any);
		}

		public CertDS.CERTIFDataTable GetSertReestr(string edrpou, bool onlyActive, bool withExpired)
		{
			return Reestr(null, edrpou, null, onlyActive, CertAppointment.Any, withExpired);
		}

		/// <summary>The certificates of a holder named by its organisation code, personal code or key serial, as a data set.</summary>
		public CertDS GetSertReestr(int certType, string edrpou, CertAppointment appointment = default, bool onlyActive = false)
		{
			var ds = new CertDS();
			ds.CERTIF.Merge(Reestr(null, edrpou, null, onlyActive, appointment));
			ds.CERTIF.Merge(Reestr(edrpou, null, null, onlyActive, appointment));
			return ds;
		}

		/// <summary>The organisation's certificates for the purpose, of the authority when one is named (CERTIF.CERTTYPE keeps the authority's code).</summary>
		public CertDS.CERTIFDataTable GetOrgCertReestr(string edrpou, CertAppointment appointment, ACSKType? acskType = null)
		{
			return Reestr(null, edrpou, null, false, appointment, certTypes: acskType.HasValue && acskType != ACSKType.Any ? new[] { (int)acskType.Value } : null);
		}

		/// <summary>The certificates of the register's keeper (the government's, CERTIF.ISGOV) of a type (-1: any).</summary>
		public CertDS.CERTIFDataTable GetRegistratorSertReestr(int certType, bool onlyActive, CertAppointment appointment)
		{
			return Reestr(null, null, null, onlyActive, appointment, gov: true, certTypes: certType >= 0 ? new[] { certType } : null);
		}

		/// <summary>The valid certificates of the tax inspection with the code, newest first.</summary>
		public CertDS.CERTIFDataTable GetDPICert(string edrpou) => Reestr(null, edrpou, null, true, CertAppointment.Any, gov: true);

		/// <summary>The valid certificates of the treasury body with the code, newest first.</summary>
		public CertDS.CERTIFDataTable GetUDKCert(string edrpou) => GetDPICert(edrpou);

		/// <summary>Whether the holder (a key serial or a code) has an active certificate for the purpose; its level goes to <paramref name="signState"/>.</summary>
		public bool CheckActiveCertif(string serial, List<ACSKType> acskTypes, CertAppointment appointment, ref DocSignState signState)
		{
			int[] types = acskTypes == null || acskTypes.Contains(ACSKType.Any) ? null : acskTypes.Select(a => (int)a).ToArray();
			CertDS.CERTIFDataTable t = Reestr(serial, null, null, true, appointment, certTypes: types);
			if (t.Count == 0)
				t = Reestr(null, serial, null, true, appointment, certTypes: types);
			if (t.Count == 0)
				return false;
			if (!t[0].IsSIGNLEVELNull())
				signState = (DocSignState)t[0].SIGNLEVEL;
			return true;
		}

		/// <summary>The certificates of the register for the recipients' key descriptions; those not in it go to <paramref name="notFound"/>.</summary>
		public void GetCertByCryptInfo(List<UACertInfo> infos, ref List<byte[]> certs, ref List<UACertInfo> notFound)
		{
			certs = certs ?? new List<byte[]>();
			notFound = notFound ?? new List<UACertInfo>();
			foreach (UACertInfo info in infos)
			{
				byte[] data = Db.Scalar("SELECT CERTDATA FROM CERTIF WHERE CERTDATA IS NOT NULL AND (SERIAL = @p0 OR SN = @p1) ORDER BY CODE DESC LIMIT 1", info.Serial ?? "", info.SN ?? "") as byte[];
				if (data != null)
					certs.Add(data);
				else
					notFound.Add(info);
			}
		}

		/// <summary>
		/// The certificate's revocation state as the authority's list gives it (asked through its OCSP service): OK, or
		/// ErrCAStateInvalid when it is revoked or unknown to the authority; the list is the authority's current one.
		/// </summary>
		public int CertVerifyCRL(byte[] cert, int idUser, SignCheckParams checkParams, ref UARevCert revCert, ref DateTime thisUpdate, ref DateTime loadTime)
		{
			OcspCertInfo info;
			int res = DMFEnvironment.GetObject<IUniCryptSrvReq>().OCSP_CheckUnsigned(idUser, cert, null, 80, 10000, out info);
			if (res != (int)CryptErrors.OK)
				return res;
			loadTime = DateTime.Now;
			thisUpdate = loadTime.Date.AddDays(1);
			return info.Status == OcspCertStatus.CertStatusGood ? (int)CryptErrors.OK : (int)CryptErrors.ErrCAStateInvalid;
		}

		/// <summary>
		/// The party's certificates from the authority, asked through the special operator (a LoadCert block); with
		/// <paramref name="save"/> those not in the register yet are entered.
		/// </summary>
		public LoadCertResult LoadCertFromInternet(long idUser, string edrpou, out List<byte[]> certs, bool save)
		{
			certs = null;
			if (string.IsNullOrEmpty(edrpou))
				return LoadCertResult.InvalidParams;
			ISpecOp specOp = DMFEnvironment.GetObject<ISpecOp>();
			byte[] answer;
			try
			{
				byte[] request = new TTransHd { DOC_TYPE = (int)ZDocRelation.LoadCert, FILENAME = Guid.NewGuid().ToString("N").ToUpper() + ".XML", RCV_EDRPOU = edrpou }.MakeBlock();
				if ((specOp.TransBlock(idUser, ObjHelper.GetGlobalConfig.SDOAddr, specOp.MakeUserId(edrpou, null), request, out answer) & 0x80000000L) != 0 || answer == null)
					return LoadCertResult.NotRecived;
			}
			finally
			{
				specOp.Release();
			}
			byte[] body;
			if (!new TTransHd().ParseBlock(answer, out body) || body == null || body.Length < 9 || Encoding.ASCII.GetString(body, 0, 5) != "CERT\0")
				return LoadCertResult.NotRecived;
			int len = BitConverter.ToInt32(body, 5);
			if (len <= 0 || 9 + len > body.Length)
				return LoadCertResult.NotRecived;
			certs = new List<byte[]> { body.Skip(9).Take(len).ToArray() };
			if (save)
				foreach (byte[] c in certs)
					Register(c);
			return LoadCertResult.cOk;
		}

		/// <summary>Enters a certificate in the register unless its key is there already.</summary>
		private void Register(byte[] cert)
		{
			var info = new UAExtCertInfo();
			if (UniCryptWrapper.UCL_Cert_GetExtStructB(cert, ref info) != (int)CryptErrors.OK || GetCertBySerial(info.subjectKeyIdentifier).Count > 0)
				return;
			var t = new CertDS.CERTIFDataTable();
			CertDS.CERTIFRow row = t.NewCERTIFRow();
			row.CERTBLOCK = 0;
			row.SERIAL = info.subjectKeyIdentifier;
			row.SN = info.serialNumber;
			row.CERTDATA = cert;
			row.DTFROM = info.GetDateBeg;
			row.DTEND = info.GetDateEnd;
			row.DTIMP = DateTime.Now.Date;
			row.EDRPOU = info.EDRPOU;
			row.DRFO = string.IsNullOrEmpty(info.DRFO) ? info.EDRPOU : info.DRFO;
			row.ISNAME = info.Name;
			row.ISSUERNAME = info.issuer;
			row.FORCRYPT = (info.KeyUsage & (KeyUsage.DataEncipherment | KeyUsage.KeyEncipherment | KeyUsage.KeyAgreement)) != 0 ? 1 : 0;
			row.FORSIGN = (info.KeyUsage & KeyUsage.DigitalSignature) != 0 ? 1 : 0;
			row.SIGNLEVEL = row.DRFO == row.EDRPOU ? (int)DocSignState.Stamp : (int)DocSignState.Employee;
			t.AddCERTIFRow(row);
			SaveCertReestr(t);
		}

		/// <summary>Brings the partner's certificates from the authority into the register.</summary>
		public PartnerCertState UpdatePartnerCert(long firmCode, long idUser, PartnerInfo partner)
		{
			List<byte[]> certs;
			return LoadCertFromInternet(idUser, partner?.EDRPOU, out certs, true) == LoadCertResult.cOk && certs.Count > 0 ? PartnerCertState.cUpdReceived : PartnerCertState.cCertNotFound;
		}

		/// <summary>Brings the organisation's own certificates from the authority into the register.</summary>
		public void UploadOrgCertificates(string edrpou, long idUser)
		{
			List<byte[]> certs;
			LoadCertFromInternet(idUser, edrpou, out certs, true);
		}

		/// <summary>Notes in the register when the certificate was last used.</summary>
		public void SendUsedCertStat(string serial, long idUser)
		{
			Db.Execute("UPDATE CERTIF SET LASTUSED = @p1 WHERE SERIAL = @p0", serial, DateTime.Now);
		}
	}
}
