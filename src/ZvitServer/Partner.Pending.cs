using System.Collections.Generic;
using System;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Partner
	{
		// Not written yet: each throws until it is.
		public PartnerSyncResult ProcessPartnerInfoResponse(long firmCode, string edrpou, string dept, byte[] response, bool updateAll) => throw new NotSupportedException();
		public (PartnerSyncResult, PartnerInfo[]) SyncWithCentralRefBook(string sdoAddr, string sdoCertInn, long firmCode, string edrpou, string dept, string prgVer, long idUser, Guid sessionId, bool withCerts, bool canAlterEDK, ref PartnerInfo[] partners) => throw new NotSupportedException();
	}
}
