/*
 * Declares data operations on tax invoices, most of them keyed by card code. They read invoice
 * fields, packets, partners and registration data, and write send statuses, registration info,
 * flags and partner data back.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Tax invoices (nakl) and their registration state.
	/// </summary>
	public interface INakl
	{
		bool CanSendDPAIncomingExciseInvoice(long cardCode);
		long CheckDocByFileName(string fileName, long firmCode);
		long CreateDeliveredByPostamtOper(byte[] data, long firmCode, string fileName);
		void FillDECLINE_DPA_DATEInNakl(string fileName, long firmCode, DateTime date);
		void FillSEND_DPA_InfoInNakl(long cardCode, DateTime sendDate, string regNum);
		/// <summary>
		/// Takes a list of card codes and returns NaklMainTableItem rows, the same shapes as
		/// GetMainTableDataList below.
		/// </summary>
		List<NaklMainTableItem> GetArcTableDataList(List<long> cardCodes);
		long GetCorrespDod1(long cardCode);
		List<long> GetDod1CorrespToNakl(long cardCode, long firmCode);
		/// <summary>
		/// The registration date and status come back through ref parameters. SetDPARegInfo writes
		/// the same pair, keyed additionally by charCode.
		/// </summary>
		void GetDPARegInfo(long cardCode, ref DateTime regDate, ref string regStatus);
		string GetExciseDpaRnByCardCode(long cardCode, SDoc sDoc);
		List<long> GetExciseRegisteredDocCodes(DateTime regDate, string regNum, bool isInvoice, long firmCode);
		string GetIPN(long cardCode, long firmCode);
		List<NaklMainTableItem> GetMainTableDataList(List<long> cardCodes);
		long GetNaklCardCodeBySignCode(long docSignCode);
		/// <summary>
		/// Needs the organisation code as well, while SaveNaklDataPacket stores a packet by card
		/// code alone.
		/// </summary>
		NaklPacketData GetNaklDataPacket(long cardCode, long firmCode);
		/// <summary>
		/// Two overloads find the document properties by card code plus either a numeric form code
		/// or a char code.
		/// </summary>
		NaklInfo2 GetNaklDocProps(long cardCode, long formCode);
		NaklInfo2 GetNaklDocProps(long cardCode, string charCode);
		string GetNaklPartnerName(long cardCode);
		/// <summary>
		/// Either date may be passed as null. ignoreWithKvt and firmCode are passed along with the
		/// card codes.
		/// </summary>
		List<NaklQueryItem> GetNaklQueries(List<long> cardCodes, DateTime? dateBeg, DateTime? dateEnd, bool ignoreWithKvt, long firmCode);
		/// <summary>
		/// firmCode is optional here. GetNaklSendStatuses takes it as nullable but required, and
		/// returns two int statuses through out parameters.
		/// </summary>
		NaklStatus GetNaklSendDPAStatus(long cardCode, long? firmCode = null);
		MailAddrType GetNaklSender(long cardCode, long formCode);
		void GetNaklSendStatuses(long cardCode, long? firmCode, out int dpaStatus, out int partnerStatus);
		int GetNaklSendStt(long cardCode);
		string GetOrigFilenamePartner(long cardCode, bool partner);
		DocPostamtRcvInfo GetPostamtDocInfo(long cardCode);
		NaklProcSpeciality GetProcSpeciality(long cardCode);
		List<long> GetRegisteredDocCodes(DateTime regDate, string regNum, bool isPN, long firmCode);
		bool HasSignAddAnybodyAction(long cardCode);
		bool IsAdd2RegisteringByBuyer(long cardCode);
		bool IsExciseRegisteringByBuyer(long cardCode, SDoc sDoc);
		bool IsZvitMOForm(string charCode);
		void SaveNaklSmkor1Field(long cardCode, long value);
		void SavePost2ProcState(long cardCode, bool processed, bool success);
		void SaveNaklDataPacket(long cardCode, NaklPacketData packet);
		/// <summary>
		/// Returns a long code found for the given invoice and organisation.
		/// </summary>
		long SeekRiskAnswerByNakl(long cardCode, long firmCode);
		void SetDPARegInfo(string charCode, long cardCode, DateTime regDate, string regStatus);
		void SetInERPNFlagD2(long cardCode);
		void SetInERPNFlagNakl(long cardCode);
		void SetNaklAdd2RcpDate(long cardCode, DateTime date, bool received);
		void SetNaklGovQuery(long cardCode, bool isMain, long qryCode);
		void SetNaklSender(long cardCode, long formCode, MailAddrType sender);
		/// <summary>
		/// Two overloads: by card code with an optional operation status alongside the main status,
		/// or by file name with the status alone.
		/// </summary>
		void SetNaklSendStatus(long cardCode, NaklStatus? operStatus, NaklStatus status);
		void SetNaklSendStatus(string fileName, NaklStatus status);
		void UpdateNaklregInRnnTab2(long cardCode, bool registered);
		void UpdateNaklRegStatusForSingleDocument(long cardCode, NaklMoveType moveType, long formCode, bool coveringForm);
		void UpdatePartnerInfo(long cardCode, long formCode, PartnerInfo partner);
		void UpdateUnblockingDate(long cardCode, string fileName, DateTime date);
	}
}
