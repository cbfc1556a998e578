/*
 * Declares the operations on free-form documents that callers reach through an implementation:
 * creating and importing documents, reading and updating their cards, routes, signers, images and
 * statuses, and selecting documents for export and automatic processing. Most members identify a
 * document by its long card code, and many also take the organization's firm code. Results come
 * back as typed DataTables, as lists of the RTFDoc info classes, or through ref and out
 * parameters.
 */
namespace ZvitInterface.RTFDoc
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using ZvitData;
	using ZvitInterface.CustomImport;
	using ZvitInterface.Model;
	using ZvitInterface.UniCrypt;

	/// <summary>
	/// Free-form (RTF) documents: templates, routes, signers and images.
	/// </summary>
	public interface IRTFs
	{
		void AddDocRoute(long cardCode, List<DocRoute> routes);
		void AddExportResult(long cardCode, MailAddrType addrType, int result);
		void AddRdcardLink(long cardCode, long linkedCardCode);
		/// <summary>
		/// notes is optional and defaults to null.
		/// </summary>
		void AddRejectedDoc(long cardCode, long firmCode, int signNum, int reason, bool internalRoute, string notes = null);
		void AddUncompletedReply(UncompletedReply reply);
		bool CheckCanArchiveDoc(long cardCode);
		bool CheckDocumentApproved(long cardCode);
		/// <summary>
		/// initialCardCode is passed by ref, so it must hold a value before the call and can be
		/// overwritten by the callee next to the bool result.
		/// </summary>
		bool CheckExisistsInitialDocForCancelationDoc(long cardCode, long firmCode, ref long initialCardCode);
		bool CheckIsTemplateReadOnly(long idUser, string charCode, NaklOpt naklOpt);
		ErorrInfoImpl CheckProcuratoryDocDuplicate(long cardCode, string number, string edrpou, RTFDocRoute route, long firmCode);
		void ClearUncompletedReplies(long cardCode);
		/// <summary>
		/// errorMsg is ref: the caller supplies an assigned variable that the method may replace
		/// with a message, apart from the long result.
		/// </summary>
		long CreateDocProtocol(RTFDocCrtParam param, long cardCode, string charCode, string docTitle, ref string errorMsg);
		long CreateRTFDocument(RTFDocCrtParam param, bool withBlocking);
		long CreateVerRef(long cardCode, long newCardCode, bool copySigns);
		PrimaryDocInfo FillPrimaryDocInfo(long cardCode);
		long GeCardcodeByFilename(string fileName, long firmCode);
		PrimaryDocInfoList GetAdd2DocsByMetroRules(RTFDocRstParams param, string corrReason, bool incoming, bool onlyUnsent);
		int GetAutoprocThrdCnt();
		long GetCardCodeByGuid(string guid, List<long> orgCodes);
		long GetCardCodeByOUTID(string outId, long firmCode);
		List<long> GetCardCodeListFromDocumentPartner(long firmCode, string edrpou, string dept, List<Template> templates, DateTime dateBeg, DateTime dateEnd, int delayDays);
		PartnerCheckDocResult GetCentralRefBookCheckFlag(long cardCode, long formCode);
		string GetCharcodeByCardcode(long cardCode);
		int GetCurrentPosition(long cardCode);
		string GetDeptCode(long cardCode);
		RTFTmplDS.RDIMAGEDataTable GetDocImages(long cardCode);
		string GetDocName(long cardCode);
		string GetDocNameOnly(long cardCode);
		PrnQryStt GetDocPrnStt(long cardCode);
		RTFDocRoute GetDocRoute(long cardCode);
		RTFDocRoute GetDocRouteByCardCode(long cardCode);
		List<DocRoute> GetDocRoutes(long cardCode);
		/// <summary>
		/// The returned list's AllDocsCount falls back to the number of items it holds unless the
		/// implementation sets it, which RTFDocRstParams.ReturnCount asks for.
		/// </summary>
		PrimaryDocInfoList GetDocsForAutoProc(RTFDocRstParams param);
		DataTable GetDocumentsWithUncompletedAnswers(long firmCode, DateTime dateBeg, DateTime dateEnd);
		PrimaryDocInfoList GetExciseDocsForAutoCopy(RTFDocRstParams param);
		List<PrimaryDocInfo> GetExciseDocsForReg(RTFDocRstParams param);
		/// <summary>
		/// dateEnd is nullable here and in GetGNAUExportingDocs, so null may be passed for the end
		/// of the period.
		/// </summary>
		List<PrimaryDocInfoMin> GetExportingDocs(long firmCode, MailAddrType addrType, DateTime dateBeg, DateTime? dateEnd, RTFDocRoute route, List<SDoc> sDocs, string[] charCodes, bool onlyNew);
		List<PrimaryDocInfoMin> GetGNAUExportingDocs(long firmCode, DateTime dateBeg, DateTime? dateEnd, bool onlyRegistered);
		List<RTFDocInfoMin> GetMinDocsInfo(List<long> cardCodes, List<long> naklCardCodes, long firmCode, bool pending);
		ExchangeMsgWay GetMsgWay(long cardCode, MailAddrType addrType);
		DateTime? GetPQStatusChangeTime(long cardCode);
		long GetPrimaryDocCardCodeFromJrnByFileName(string fileName, List<long> orgCodes);
		Dictionary<string, object> GetRDCardFieldsData(long cardCode, params string[] fields);
		string GetRDCardNumDate(long cardCode);
		/// <summary>
		/// Every output arrives through ref parameters, so each variable needs a value before the
		/// call; the method itself returns nothing.
		/// </summary>
		void GetRtfDocShortInfo(long cardCode, ref string docName, ref string docNum, ref DateTime perDate, ref EPeriodType perType, ref string orgEdrpouDept);
		RTFTmplDS.RDTEMPLATEDataTable GetRTFDocumentTemplate(string guid, string ownerEdrpou, string charCode, int ver, int subVer);
		byte[] GetRTFBlob(long cardCode, long idUser);
		byte[] GetRTFPDFByGuid(string guid);
		/// <summary>
		/// Three GetRTFTemplate overloads: by char code and EDRPOU with an optional blob, by char
		/// code, version and GUID, and by card code, the last returning RDCARD rows instead of
		/// RDTEMPLATE rows.
		/// </summary>
		RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(string charCode, string edrpou, bool withBlob);
		RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(string charCode, int ver, string guid);
		RTFTmplDS.RDCARDDataTable GetRTFTemplate(long cardCode);
		RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplateWithBlobCheckingByCharcode(string charCode, long idUser, string edrpou, long firmCode);
		byte[] GetRTFXSDByGuid(string guid);
		SDoc GetSDocType(long cardCode);
		void GetShortPartnerInfo(long cardCode, out string edrpou, out string name);
		/// <summary>
		/// Returns DocRouteSide values, which are structs, so callers get copies;
		/// DocRouteSide.FormListFromVisualDocument builds the same type from a document's TAB9000
		/// table sorted by Index.
		/// </summary>
		List<DocRouteSide> GetSidesFromDocument(long cardCode);
		/// <summary>
		/// fromTemplate is an out parameter, so the implementation must set it on every normal
		/// return together with the signer array for the given side.
		/// </summary>
		SignInfo[] GetSignQueueList(long cardCode, long firmCode, RTFDocumentSignersSide side, out bool fromTemplate);
		UncompletedReply GetUncompletedReply(long cardCode, OperFileType fileType);
		RTFDocDS.RDCARDDataTable GetVersionDocs(long cardCode);
		ZDocumentImplData Import_Optima(Guid streamId, RTFDocCrtParam param);
		bool Import_Winner(Guid streamId, RTFDocCrtParam param, out string message);
		/// <summary>
		/// Two ImportCommonItem overloads: this one returns the message through out and takes extra
		/// key-value pairs; the next passes message by ref, so the caller's text goes in and may be
		/// replaced.
		/// </summary>
		bool ImportCommonItem(ICustomImportedItem item, RTFDocCrtParam param, bool isLocal, CustomImportType importType, out string message, List<KeyValuePair<string, string>> values);
		bool ImportCommonItem(ICustomImportedItem item, RTFDocCrtParam param, bool isLocal, CustomImportType importType, ref string message);
		ZDocumentImplData ImportRTFDocument(RTFDocCrtParam param, string template, string document, string docName, int partCode, short sDocType, short pctType, bool templateNew, string grpId);
		void LinkDockPackages(long firmCode, Dictionary<DocLinkItem, List<long>> links, long idUser);
		PrimaryDocInfoList ReadRTFDocData(List<long> cardCodes, long firmCode);
		bool SaveMultisidedImages(long firmCode, long cardCode, List<RepSignImage> images, List<UAExtCertInfo> certs, int signNum, RTFDocRoute route, bool replace);
		/// <summary>
		/// sendStt defaults to null, so a call with only the card code passes no explicit state.
		/// </summary>
		void SaveNextSendStt(long cardCode, DocSendStt? sendStt = null);
		void SaveRDImages(long cardCode, RTFTmplDS.RDIMAGEDataTable images);
		void SetDocOutId(long cardCode, string outId);
		/// <summary>
		/// Two overloads: this one finds the document by card code and can take the sender's EDRPOU
		/// and dept, both null by default; the other takes already loaded ZDocumentImplData.
		/// </summary>
		void SetInitialDocStatusFromCancelationDoc(long cardCode, DocSendStt sendStt, long docOwnerFirmCode, string docOwnerUserIP, string senderEdrpou = null, string senderDept = null);
		void SetInitialDocStatusFromCancelationDoc(ZDocumentImplData docData, DocSendStt sendStt, long docOwnerFirmCode, string docOwnerUserIP);
		/// <summary>
		/// operations is out, so it is assigned on every normal return whatever the bool result is.
		/// </summary>
		bool TryGetApproveOps(string fileName, long firmCode, out DocJournalDS.CARDJOURNALOPERDataTable operations);
		void UpdateCentralRefBookCheckFlag(long cardCode, long formCode, PartnerCheckDocResult result);
		void UpdateCurrentPosition(long cardCode, int position);
		List<RTFDocInfoMin> UpdateDocsPrnQryInfo(List<RTFDocInfoMin> docs, long firmCode, bool getDocInfo, bool @override);
		void UpdateRDCARDField(long cardCode, string field, object value);
		void UpdateRTFLinks(RTFTmplDS.RDCARDLINKSDataTable links);
	}
}
