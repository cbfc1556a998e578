using System.Collections.Generic;
using System;
using ZvitData;
using ZvitInterface.UniCrypt;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Cert
	{
		// Not written yet: each throws until it is.
		public int CertVerifyCRL(byte[] cert, int certType, SignCheckParams checkParams, ref UARevCert revCert, ref DateTime thisUpdate, ref DateTime nextUpdate) => throw new NotSupportedException();
		public bool CheckActiveCertif(string serial, List<ACSKType> acskTypes, CertAppointment appointment, ref DocSignState signState) => throw new NotSupportedException();
		public void GetCertByCryptInfo(List<UACertInfo> infos, ref List<byte[]> certs, ref List<UACertInfo> notFound) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetCertReestr(string serial, string edrpou, int? signState, bool onlyActive, CertAppointment appointment, bool withExpired = false) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetCertReestr(string serial, string edrpou, List<DocSignState> signStates, bool onlyActive, CertAppointment appointment, bool withExpired, bool withData, string drfo) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetDPICert(string edrpou) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetOrgCertReestr(string edrpou, CertAppointment appointment, ACSKType? acskType = null) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetRegistratorSertReestr(int certType, bool onlyActive, CertAppointment appointment) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetSertReestr(string serial, string edrpou, DocSignState? signState, bool onlyActive) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetSertReestr(string edrpou, bool onlyActive, bool withExpired) => throw new NotSupportedException();
		public CertDS GetSertReestr(int certType, string edrpou, CertAppointment appointment = default, bool onlyActive = false) => throw new NotSupportedException();
		public CertDS.CERTIFDataTable GetUDKCert(string edrpou) => throw new NotSupportedException();
		public LoadCertResult LoadCertFromInternet(long firmCode, string serial, out List<byte[]> certs, bool save) => throw new NotSupportedException();
		public void SendUsedCertStat(string serial, long firmCode) => throw new NotSupportedException();
		public PartnerCertState UpdatePartnerCert(long firmCode, long idUser, PartnerInfo partner) => throw new NotSupportedException();
		public void UploadOrgCertificates(string edrpou, long firmCode) => throw new NotSupportedException();
	}
}
