/*
 * Declares lookups into the certificate registry, many of which return a CERTIFDataTable filtered
 * by serial, serial number, EDRPOU, sign state, appointment or activity. It also declares
 * revocation checks, loading certificates from the internet and saving them back.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using ZvitData;
	using ZvitInterface.UniCrypt;

	/// <summary>
	/// The registry of certificates.
	/// </summary>
	public interface ICert
	{
		/// <summary>
		/// Returns an int result. The revocation record and the two dates come back through ref
		/// parameters, so callers must give them values before the call.
		/// </summary>
		int CertVerifyCRL(byte[] cert, int idUser, SignCheckParams checkParams, ref UARevCert revCert, ref DateTime thisUpdate, ref DateTime loadTime);
		bool CheckActiveCertif(string serial, List<ACSKType> acskTypes, CertAppointment appointment, ref DocSignState signState);
		/// <summary>
		/// Results come back through two ref lists, certs and notFound, so callers pass initialised
		/// lists rather than receive new ones.
		/// </summary>
		void GetCertByCryptInfo(List<UACertInfo> infos, ref List<byte[]> certs, ref List<UACertInfo> notFound);
		CertDS.CERTIFDataTable GetCertBySerial(string serial, CertAppointment appointment = default);
		CertDS.CERTIFDataTable GetCertBySerialAndSn(string serial, string sn, CertAppointment appointment);
		CertDS.CERTIFDataTable GetCertBySN(string sn);
		byte[] GetCertData(long certCode);
		CertDS.CERTIFDataTable GetCertReestr(string serial, string edrpou, int? signState, bool onlyActive, CertAppointment appointment, bool withExpired = false);
		/// <summary>
		/// The second overload takes a list of sign states instead of one nullable int code and
		/// adds the withData and dept filters; its withExpired has no default.
		/// </summary>
		CertDS.CERTIFDataTable GetCertReestr(string serial, string edrpou, List<DocSignState> signStates, bool onlyActive, CertAppointment appointment, bool withExpired, bool withData, string dept);
		CertDS.CERTIFDataTable GetDPICert(string edrpou);
		long GetFirstOrgCertCode(string edrpou);
		CertDS.CERTIFDataTable GetOrgCertReestr(string edrpou, CertAppointment appointment, ACSKType? acskType = null);
		CertDS.CERTIFDataTable GetRegistratorSertReestr(int certType, bool onlyActive, CertAppointment appointment);
		/// <summary>
		/// This overload and the next two differ in key: serial with EDRPOU and a nullable state;
		/// EDRPOU alone with an expiry flag; or a certificate type, which returns the whole CertDS
		/// rather than one table.
		/// </summary>
		CertDS.CERTIFDataTable GetSertReestr(string serial, string edrpou, DocSignState? signState, bool onlyActive);
		CertDS.CERTIFDataTable GetSertReestr(string edrpou, bool onlyActive, bool withExpired);
		CertDS GetSertReestr(int certType, string edrpou, CertAppointment appointment = default, bool onlyActive = false);
		CertDS.CERTIFDataTable GetUDKCert(string edrpou);
		/// <summary>
		/// The outcome is a LoadCertResult, and the certificates themselves come back in the out
		/// list; the save flag is passed along with the request.
		/// </summary>
		LoadCertResult LoadCertFromInternet(long idUser, string edrpou, out List<byte[]> certs, bool save);
		void SaveCertReestr(CertDS.CERTIFDataTable certs);
		void SendUsedCertStat(string serial, long idUser);
		PartnerCertState UpdatePartnerCert(long firmCode, long idUser, PartnerInfo partner);
		void UploadOrgCertificates(string edrpou, long idUser);
	}
}
