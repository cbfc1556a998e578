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
		public void ConvertToRealTable(long formCode, long firmCode) => throw new NotSupportedException();
		public List<Guid> ExportPortableDBF(List<long> cardCodes, long firmCode, long idUser, bool newFormat) => throw new NotSupportedException();
		public (long, string) GetRequestByDate(DateTime date, long firmCode, long idUser, bool isFirmJur, bool fill, bool erpn, bool dpa, ref string messageErr, bool isSMKOR) => throw new NotSupportedException();
		public List<long> GetRequestByExistAnswerSMKOR(long firmCode, long idUser, bool isFirmJur, int qryType, int timeInterval, out bool isActual) => throw new NotSupportedException();
		public List<long> GetRequestByExistReqAnswer(List<long> codes, long firmCode, long idUser, bool isFirmJur) => throw new NotSupportedException();
		public (byte[], string, long) GetRequestNaklRegInDPAByDoc(List<long> naklCodes, long firmCode, bool isFirmJur, long idUser, bool oper, bool specOwnership, ref string messageErr, ref long gqCode) => throw new NotSupportedException();
		public (byte[], string, long) GetRequestNaklRegInDPAByRiskAnsw(List<long> riskAnswCodes, long firmCode, bool isFirmJur, long idUser, bool oper, bool specOwnership, ref string messageErr, ref long gqCode) => throw new NotSupportedException();
		public List<long> GetRiskAnswWithoutNakl(long firmCode, DateTime dateBeg, DateTime dateEnd) => throw new NotSupportedException();
		public RegisterContragentInDPA.RegVATActualRow[] RegVATCheck(long idUser, List<RegisterContragentInDPA.RegVATReqRow> rows) => throw new NotSupportedException();
	}
}
