using System.Collections.Generic;
using System.Data;
using System;
using ZvitData;
using ZvitInterface.CustomImport;
using ZvitInterface.Model;
using ZvitInterface.UniCrypt;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitServer
{
	public partial class RTFs
	{
		// Not written yet: each throws until it is.
		public void AddDocRoute(long cardCode, List<DocRoute> routes) => throw new NotSupportedException();
		public void AddExportResult(long cardCode, MailAddrType addrType, int result) => throw new NotSupportedException();
		public void AddRejectedDoc(long cardCode, long firmCode, int signNum, int reason, bool internalRoute, string notes = null) => throw new NotSupportedException();
		public void AddUncompletedReply(UncompletedReply reply) => throw new NotSupportedException();
		public bool CheckCanArchiveDoc(long cardCode) => throw new NotSupportedException();
		public bool CheckDocumentApproved(long cardCode) => throw new NotSupportedException();
		public bool CheckExisistsInitialDocForCancelationDoc(long cardCode, long firmCode, ref long initialCardCode) => throw new NotSupportedException();
		public bool CheckIsTemplateReadOnly(long idUser, string charCode, NaklOpt naklOpt) => throw new NotSupportedException();
		public ErorrInfoImpl CheckProcuratoryDocDuplicate(long cardCode, string number, string edrpou, RTFDocRoute route, long firmCode) => throw new NotSupportedException();
		public void ClearUncompletedReplies(long cardCode) => throw new NotSupportedException();
		public long CreateDocProtocol(RTFDocCrtParam param, long cardCode, string charCode, string docTitle, ref string errorMsg) => throw new NotSupportedException();
		public long CreateRTFDocument(RTFDocCrtParam param, bool withBlocking) => throw new NotSupportedException();
		public long CreateVerRef(long cardCode, long newCardCode, bool copySigns) => throw new NotSupportedException();
		public PrimaryDocInfo FillPrimaryDocInfo(long cardCode) => throw new NotSupportedException();
		public PrimaryDocInfoList GetAdd2DocsByMetroRules(RTFDocRstParams param, string edrpou, bool incoming, bool onlyUnsent) => throw new NotSupportedException();
		public List<long> GetCardCodeListFromDocumentPartner(long firmCode, string edrpou, string dept, List<Template> templates, DateTime dateBeg, DateTime dateEnd, int sendStt) => throw new NotSupportedException();
		public PartnerCheckDocResult GetCentralRefBookCheckFlag(long cardCode, long firmCode) => throw new NotSupportedException();
		public string GetDeptCode(long cardCode) => throw new NotSupportedException();
		public PrnQryStt GetDocPrnStt(long cardCode) => throw new NotSupportedException();
		public List<DocRoute> GetDocRoutes(long cardCode) => throw new NotSupportedException();
		public PrimaryDocInfoList GetDocsForAutoProc(RTFDocRstParams param) => throw new NotSupportedException();
		public DataTable GetDocumentsWithUncompletedAnswers(long firmCode, DateTime dateBeg, DateTime dateEnd) => throw new NotSupportedException();
		public PrimaryDocInfoList GetExciseDocsForAutoCopy(RTFDocRstParams param) => throw new NotSupportedException();
		public List<PrimaryDocInfo> GetExciseDocsForReg(RTFDocRstParams param) => throw new NotSupportedException();
		public List<PrimaryDocInfoMin> GetExportingDocs(long firmCode, MailAddrType addrType, DateTime dateBeg, DateTime? dateEnd, RTFDocRoute route, List<SDoc> sDocs, string[] charCodes, bool onlyNew) => throw new NotSupportedException();
		public List<PrimaryDocInfoMin> GetGNAUExportingDocs(long firmCode, DateTime dateBeg, DateTime? dateEnd, bool onlyNew) => throw new NotSupportedException();
		public List<RTFDocInfoMin> GetMinDocsInfo(List<long> cardCodes, List<long> orgCodes, long idUser, bool withSigns) => throw new NotSupportedException();
		public ExchangeMsgWay GetMsgWay(long cardCode, MailAddrType addrType) => throw new NotSupportedException();
		public DateTime? GetPQStatusChangeTime(long cardCode) => throw new NotSupportedException();
		public long GetPrimaryDocCardCodeFromJrnByFileName(string fileName, List<long> orgCodes) => throw new NotSupportedException();
		public string GetRDCardNumDate(long cardCode) => throw new NotSupportedException();
		public void GetRtfDocShortInfo(long cardCode, ref string docName, ref string docNum, ref DateTime docDate, ref EPeriodType periodType, ref string charCode) => throw new NotSupportedException();
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFDocumentTemplate(string charCode, string edrpou, string guid, int ver, int subVer) => throw new NotSupportedException();
		public byte[] GetRTFBlob(long cardCode, long idUser) => throw new NotSupportedException();
		public byte[] GetRTFPDFByGuid(string guid) => throw new NotSupportedException();
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(string charCode, string edrpou, bool withBlob) => throw new NotSupportedException();
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(string charCode, int ver, string guid) => throw new NotSupportedException();
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplateWithBlobCheckingByCharcode(string charCode, long idUser, string edrpou, long firmCode) => throw new NotSupportedException();
		public byte[] GetRTFXSDByGuid(string guid) => throw new NotSupportedException();
		public List<DocRouteSide> GetSidesFromDocument(long cardCode) => throw new NotSupportedException();
		public SignInfo[] GetSignQueueList(long cardCode, long firmCode, RTFDocumentSignersSide side, out bool fromTemplate) => throw new NotSupportedException();
		public UncompletedReply GetUncompletedReply(long cardCode, OperFileType fileType) => throw new NotSupportedException();
		public RTFDocDS.RDCARDDataTable GetVersionDocs(long cardCode) => throw new NotSupportedException();
		public bool Import_Winner(Guid streamId, RTFDocCrtParam param, out string message) => throw new NotSupportedException();
		public bool ImportCommonItem(ICustomImportedItem item, RTFDocCrtParam param, bool isLocal, CustomImportType importType, out string message, List<KeyValuePair<string, string>> values) => throw new NotSupportedException();
		public bool ImportCommonItem(ICustomImportedItem item, RTFDocCrtParam param, bool isLocal, CustomImportType importType, ref string message) => throw new NotSupportedException();
		public ZDocumentImplData ImportRTFDocument(RTFDocCrtParam param, string fileName, string charCode, string guid, int ver, short periodYear, short periodMonth, bool withBlocking, string outId) => throw new NotSupportedException();
		public PrimaryDocInfoList ReadRTFDocData(List<long> cardCodes, long firmCode) => throw new NotSupportedException();
		public bool SaveMultisidedImages(long firmCode, long cardCode, List<RepSignImage> images, List<UAExtCertInfo> certs, int signNum, RTFDocRoute route, bool replace) => throw new NotSupportedException();
		public void SaveNextSendStt(long cardCode, DocSendStt? sendStt = null) => throw new NotSupportedException();
		public void SetInitialDocStatusFromCancelationDoc(long cardCode, DocSendStt sendStt, long docOwnerFirmCode, string docOwnerUserIP, string senderEdrpou = null, string senderDept = null) => throw new NotSupportedException();
		public void SetInitialDocStatusFromCancelationDoc(ZDocumentImplData docData, DocSendStt sendStt, long docOwnerFirmCode, string docOwnerUserIP) => throw new NotSupportedException();
		public bool TryGetApproveOps(string fileName, long firmCode, out DocJournalDS.CARDJOURNALOPERDataTable operations) => throw new NotSupportedException();
		public void UpdateCentralRefBookCheckFlag(long cardCode, long firmCode, PartnerCheckDocResult result) => throw new NotSupportedException();
		public List<RTFDocInfoMin> UpdateDocsPrnQryInfo(List<RTFDocInfoMin> docs, long idUser, bool print, bool query) => throw new NotSupportedException();
		public void UpdateRTFLinks(RTFTmplDS.RDCARDLINKSDataTable links) => throw new NotSupportedException();
	}
}
