using System.Collections.Generic;
using System.Data;
using System;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Org
	{
		// Not written yet: each throws until it is.
		public void GetFirmData(long firmCode, out string edrpou, out string name, out byte[] stamp, out string dept) => throw new NotSupportedException();
		public List<byte[]> GetOrgHistoryPackage(long firmCode, OrgDS.ORGHISTORYDataTable history) => throw new NotSupportedException();
		public string GetPartnersShortNameByEDRPOU(long firmCode, string edrpou) => throw new NotSupportedException();
		public bool IsUserImagesUsed(long firmCode) => throw new NotSupportedException();
		public bool NeedToSyncOrgSDO(long firmCode) => throw new NotSupportedException();
		public void SetOrgHistorySent(long firmCode) => throw new NotSupportedException();
		public void SetSyncFlag(long firmCode) => throw new NotSupportedException();
		public string UpdateAllowSwined(string edrpou, long firmCode, long idUser) => throw new NotSupportedException();
		public void UpdateOrgHistory(List<PartnerInfo> partners, long firmCode, bool received, bool replace) => throw new NotSupportedException();
	}
}
