using DMF.Document;
using System.Collections.Generic;
using System.Data;
using System;
using ZvitData;
using ZvitInterface.DocFlow;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Reps
	{
		// Not written yet: each throws until it is.
		public List<Guid> ExportPortableDBF(List<long> cardCodes, long firmCode, long idUser, bool newFormat) => throw new NotSupportedException();
		public (byte[], string, long) GetRequestNaklRegInDPAByRiskAnsw(List<long> riskAnswCodes, long firmCode, bool isFirmJur, long idUser, bool oper, bool specOwnership, ref string messageErr, ref long gqCode) => throw new NotSupportedException();
		public List<long> GetRiskAnswWithoutNakl(long firmCode, DateTime dateBeg, DateTime dateEnd) => throw new NotSupportedException();
	}
}
