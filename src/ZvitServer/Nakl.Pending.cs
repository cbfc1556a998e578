using System.Collections.Generic;
using System;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Nakl
	{
		// Not written yet: each throws until it is.
		public bool CanSendDPAIncomingExciseInvoice(long cardCode) => throw new NotSupportedException();
		public long CreateDeliveredByPostamtOper(byte[] data, long cardCode, string fileName) => throw new NotSupportedException();
		public List<NaklMainTableItem> GetArcTableDataList(List<long> cardCodes) => throw new NotSupportedException();
		public long GetCorrespDod1(long cardCode) => throw new NotSupportedException();
		public List<long> GetDod1CorrespToNakl(long cardCode, long firmCode) => throw new NotSupportedException();
		public string GetExciseDpaRnByCardCode(long cardCode, SDoc sDoc) => throw new NotSupportedException();
		public List<long> GetExciseRegisteredDocCodes(DateTime regDate, string regNum, bool isInvoice, long firmCode) => throw new NotSupportedException();
		public List<NaklMainTableItem> GetMainTableDataList(List<long> cardCodes) => throw new NotSupportedException();
		public long GetNaklCardCodeBySignCode(long docSignCode) => throw new NotSupportedException();
		public NaklPacketData GetNaklDataPacket(long cardCode, long firmCode) => throw new NotSupportedException();
		public NaklInfo2 GetNaklDocProps(long cardCode, long formCode) => throw new NotSupportedException();
		public NaklInfo2 GetNaklDocProps(long cardCode, string charCode) => throw new NotSupportedException();
		public List<NaklQueryItem> GetNaklQueries(List<long> cardCodes, DateTime? dateBeg, DateTime? dateEnd, bool ignoreWithKvt, long firmCode) => throw new NotSupportedException();
		public string GetOrigFilenamePartner(long cardCode, bool partner) => throw new NotSupportedException();
		public DocPostamtRcvInfo GetPostamtDocInfo(long cardCode) => throw new NotSupportedException();
		public NaklProcSpeciality GetProcSpeciality(long cardCode) => throw new NotSupportedException();
		public bool HasSignAddAnybodyAction(long cardCode) => throw new NotSupportedException();
		public bool IsAdd2RegisteringByBuyer(long cardCode) => throw new NotSupportedException();
		public bool IsExciseRegisteringByBuyer(long cardCode, SDoc sDoc) => throw new NotSupportedException();
		public bool IsZvitMOForm(string charCode) => throw new NotSupportedException();
		public void SaveNaklDataPacket(long cardCode, NaklPacketData packet) => throw new NotSupportedException();
		public long SeekRiskAnswerByNakl(long cardCode, long firmCode) => throw new NotSupportedException();
		public void UpdateNaklregInRnnTab2(long cardCode, bool registered) => throw new NotSupportedException();
		public void UpdateNaklRegStatusForSingleDocument(long cardCode, NaklMoveType moveType, long formCode, bool coveringForm) => throw new NotSupportedException();
		public void UpdatePartnerInfo(long cardCode, long formCode, PartnerInfo partner) => throw new NotSupportedException();
	}
}
