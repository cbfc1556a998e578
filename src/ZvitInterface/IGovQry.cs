/*
 * Declares the journal of queries to the tax service. InsertQry records a query with its form
 * part, optional period and send date, notes, optional card code, file name and form code. The
 * other calls update or delete rows by card code.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Queries sent to the tax service.
	/// </summary>
	public interface IGovQry
	{
		void AfterSendQry(long firmCode, long cardCode, long formCode, string fileName);
		void DeleteQryByCardcode(long cardCode);
		/// <summary>
		/// isFirmJur is nullable, so a caller can leave that choice unset.
		/// </summary>
		long GetCurrentFormCodeForType(int qryType, bool? isFirmJur);
		/// <summary>
		/// Filters combine two flags, lists of account numbers and group codes, and a periodicity
		/// value.
		/// </summary>
		List<RegLimDocItem> GetRegLimQry(long firmCode, bool onlySent, bool onlyAnswered, List<string> accNums, List<string> grpCodes, int periodical);
		void InsertQry(int firmCode, ZFormPart formPart, DateTime? dateBeg, DateTime? dateEnd, DateTime? sendDate, string notes, long? cardCode, string fileName, long formCode);
		void UpdateNaklAccDateReqInGovQry(long cardCode);
		void UpdateNaklAccDateReqInGovQrySMKOR(long cardCode);
		void UpdateSndDateByCardCode(long cardCode, DateTime date);
	}
}
