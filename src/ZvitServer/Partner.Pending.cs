using System.Collections.Generic;
using System;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Partner
	{
		// Not written yet: each throws until it is.
		public void CheckPartner(string edrpou, string dept, string name, long firmCode, string ipn, string email) => throw new NotSupportedException();
		public long[] GetPartnerCodesRgn(int count) => throw new NotSupportedException();
		public List<SpecOpWebDocContact> GetPartnerContacts(long firmCode, string edrpou, string dept, bool onlyActive) => throw new NotSupportedException();
		public PartnerInfo[] GetPartnerInfo(long firmCode, string edrpou, string dept, string ipn = null) => throw new NotSupportedException();
		public PartnerInfo GetPartnerInfoFromHistory(long partnerCode, DateTime date) => throw new NotSupportedException();
		public Dictionary<string, DateTime> GetPartnerLicStates(long firmCode) => throw new NotSupportedException();
		public PartnerSyncResult ProcessPartnerInfoResponse(long firmCode, string edrpou, string dept, byte[] response, bool updateAll) => throw new NotSupportedException();
		public (PartnerSyncResult, PartnerInfo[]) SyncWithCentralRefBook(string sdoAddr, string sdoCertInn, long idUser, string edrpou, string dept, string prgVer, long firmCode, Guid sessionId, bool withCerts, bool canAlterEDK, ref PartnerInfo[] partners) => throw new NotSupportedException();
		public void UpdatePartnerColumn(Dictionary<long, object> values, string column, Type columnType) => throw new NotSupportedException();
		public List<PartnerInfo> UpdatePartnerLicStatuses(List<PartnerInfo> partners, long firmCode, bool save) => throw new NotSupportedException();
	}
}
