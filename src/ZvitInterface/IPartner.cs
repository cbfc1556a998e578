/*
 * Declares an organisation's partner book. It covers lookups by EDRPOU with dept, by IPN or by
 * partner code, whole-dataset updates, contacts, licence states, and synchronisation with a
 * central reference book through an SDO address.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using ZvitData;

	/// <summary>
	/// The book of partners (counterparties) and its synchronisation with the central reference book.
	/// </summary>
	public interface IPartner
	{
		void CheckPartner(string edrpou, string dept, string name, long firmCode, string ipn, string codeNds);
		PartnerDS DataSetUpdate(PartnerDS data);
		/// <summary>
		/// Returns the EDRPOU as the result; the partner name comes back through the ref parameter.
		/// </summary>
		string GetEdrpouByIPN(string ipn, long firmCode, ref string partnerName);
		/// <summary>
		/// Both the IPN and the name come back through out parameters.
		/// </summary>
		void GetPartnerIPNAndNameByEDRPOU(string edrpou, string dept, long firmCode, out string ipn, out string name);
		long[] GetPartnerCodesRgn(int count);
		List<SpecOpWebDocContact> GetPartnerContacts(long firmCode, string edrpou, string dept, bool onlyActive);
		PartnerDS GetPartnerDSByCode(long partnerCode, bool withAddresses = false);
		PartnerDS GetPartnerDSByEDRPOU(string edrpou, string dept, long firmCode);
		PartnerDS.HBPARTNERGRPDataTable GetPartnerGroupsForOrg(long firmCode);
		/// <summary>
		/// Returns an array, because one EDRPOU and dept may match several entries. ipn is optional
		/// and defaults to null.
		/// </summary>
		PartnerInfo[] GetPartnerInfo(long firmCode, string edrpou, string dept, string ipn = null);
		/// <summary>
		/// Reads the partner's data as of the given date from its history.
		/// </summary>
		PartnerInfo GetPartnerInfoFromHistory(long partnerCode, DateTime date);
		Dictionary<string, DateTime> GetPartnerLicStates(long firmCode);
		/// <summary>
		/// Takes the raw response bytes for one partner, identified by EDRPOU and dept, and returns
		/// a PartnerSyncResult.
		/// </summary>
		PartnerSyncResult ProcessPartnerInfoResponse(long firmCode, string edrpou, string dept, byte[] response, bool updateAll);
		(PartnerSyncResult, PartnerInfo[]) SyncWithCentralRefBook(string sdoAddr, string sdoCertInn, long firmCode, string edrpou, string dept, string prgVer, long idUser, Guid sessionId, bool withCerts, bool edkPriority, ref PartnerInfo[] partners);
		/// <summary>
		/// Values are keyed by partner code. The column is named by string, and columnType gives
		/// its Type.
		/// </summary>
		void UpdatePartnerColumn(Dictionary<long, object> values, string column, Type columnType);
		List<PartnerInfo> UpdatePartnerLicStatuses(List<PartnerInfo> partners, long idUser, bool save);
	}
}
