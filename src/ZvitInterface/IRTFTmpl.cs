/*
 * Declares template storage looked up by GUID, char code or card code. It has local and published
 * variants and supports publishing and refreshing global templates.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using ZvitData;
	using ZvitInterface.RTFDoc;

	/// <summary>
	/// Templates of free-form documents.
	/// </summary>
	public interface IRTFTmpl
	{
		bool CheckIfTemplateExistsByGUID(string guid);
		/// <summary>
		/// Returns a nullable DateTime rather than a bool.
		/// </summary>
		DateTime? CheckIfTemplatePublished(string guid);
		/// <summary>
		/// Builds a ZRTFTemplateImplData from a type code, organisation, user and version.
		/// SaveRTFTemplate takes the same type back.
		/// </summary>
		ZRTFTemplateImplData CreateRTFTemplate(int ptCode, long firmCode, int idUser, int ver);
		string GetBarcodeByCardcode(long cardCode);
		string GetGroupName(string grpCode);
		string GetGUIDByCardCode(long cardCode);
		RTFTmplDS.HBSDOCDataTable GetHBSDOCSpr();
		RTFTemplate GetLocalRTFTemplate(byte[] data, string guid);
		RTFTemplate GetPublishedRTFTemplate(string guid, long idUser);
		RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(long firmCode, string charCode, string guid);
		void InsertDocExpPdf(long cardCode, long firmCode);
		/// <summary>
		/// Signatures travel as byte arrays keyed by string. Error text comes back through the ref
		/// string, so callers read it after the call.
		/// </summary>
		void PublishGlobalTemplate(long idUser, string grpCode, GlobalTemplateOperations operation, GlobalTemplateItem item, Dictionary<string, byte[]> signs, bool force, ref string error);
		void RefreshGlobalTemplateList(long idUser, bool force);
		void SaveRTFTemplate(ZRTFTemplateImplData template);
		byte[] SelectRTFBlob(string guid);
		void UpdateGlobalRTFTemplate(GlobalTemplateItem item, string grpCode);
	}
}
