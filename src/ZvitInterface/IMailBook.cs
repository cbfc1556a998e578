namespace ZvitInterface
{
	using ZvitData;
	using ZvitInterface.MessageParsingData;

	/// <summary>
	/// The database side of the mail: address book, organisations' mail settings, gateway certificates and
	/// the operation blocks of the documents' journal.
	/// </summary>
	public interface IMailBook
	{
		MailAddrBookDS.ADDRBOOKDataTable GetAddrByCode(long addrCode);
		MailAddrBookDS.ADDRBOOKDataTable GetAddrListByType(MailAddrType addrType, long firmCode, string edrpou, bool withDeleted = false, string dept = null);
		byte[] GetGateCertByGovType(int govType, string edrpou);
		MailAddrBookDS.MAILSERVERSDataTable GetMailSettings(long firmCode);
		long GetPartnerRecCode(long firmCode, string edrpou, bool create, string dept, bool updateName);
		void ParseOpBlock(byte[] data, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners);
		void ParseOpBlock(long journalCode, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners);
		MailAddrBookDS.ADDRBOOKDataTable SaveAddrList(MailAddrBookDS.ADDRBOOKDataTable addrList, MailAddrType addrType, long firmCode, string edrpou = null, int part = 0, bool replace = false);
		void UpdateCertSerial(long addrCode, string serial);
	}
}
