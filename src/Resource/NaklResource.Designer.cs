namespace ZvitShared.Resource {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class NaklResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal NaklResource() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZvitShared.Resource.NaklResource", typeof(NaklResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ActAcceptedByPartner {
            get {
                return ResourceManager.GetString("ActAcceptedByPartner", resourceCulture);
            }
        }
        
        public static string ActAcepted {
            get {
                return ResourceManager.GetString("ActAcepted", resourceCulture);
            }
        }
        
        public static string ActAcepted1 {
            get {
                return ResourceManager.GetString("ActAcepted1", resourceCulture);
            }
        }
        
        public static string ActChecked {
            get {
                return ResourceManager.GetString("ActChecked", resourceCulture);
            }
        }
        
        public static string ActChecked1 {
            get {
                return ResourceManager.GetString("ActChecked1", resourceCulture);
            }
        }
        
        public static string ActChecked2 {
            get {
                return ResourceManager.GetString("ActChecked2", resourceCulture);
            }
        }
        
        public static string ActDelivered {
            get {
                return ResourceManager.GetString("ActDelivered", resourceCulture);
            }
        }
        
        public static string ActDelivered1 {
            get {
                return ResourceManager.GetString("ActDelivered1", resourceCulture);
            }
        }
        
        public static string ActDelivered2 {
            get {
                return ResourceManager.GetString("ActDelivered2", resourceCulture);
            }
        }
        
        public static string ActError {
            get {
                return ResourceManager.GetString("ActError", resourceCulture);
            }
        }
        
        public static string ActError1 {
            get {
                return ResourceManager.GetString("ActError1", resourceCulture);
            }
        }
        
        public static string ActForBuhSign {
            get {
                return ResourceManager.GetString("ActForBuhSign", resourceCulture);
            }
        }
        
        public static string ActForBuhSign1 {
            get {
                return ResourceManager.GetString("ActForBuhSign1", resourceCulture);
            }
        }
        
        public static string ActForBuhSign2 {
            get {
                return ResourceManager.GetString("ActForBuhSign2", resourceCulture);
            }
        }
        
        public static string ActForDirSign {
            get {
                return ResourceManager.GetString("ActForDirSign", resourceCulture);
            }
        }
        
        public static string ActForDirSign1 {
            get {
                return ResourceManager.GetString("ActForDirSign1", resourceCulture);
            }
        }
        
        public static string ActForDirSign2 {
            get {
                return ResourceManager.GetString("ActForDirSign2", resourceCulture);
            }
        }
        
        public static string ActForEmployeeSign {
            get {
                return ResourceManager.GetString("ActForEmployeeSign", resourceCulture);
            }
        }
        
        public static string ActForEmployeeSign1 {
            get {
                return ResourceManager.GetString("ActForEmployeeSign1", resourceCulture);
            }
        }
        
        public static string ActForEmployeeSign2 {
            get {
                return ResourceManager.GetString("ActForEmployeeSign2", resourceCulture);
            }
        }
        
        public static string ActForStampSign {
            get {
                return ResourceManager.GetString("ActForStampSign", resourceCulture);
            }
        }
        
        public static string ActForStampSign1 {
            get {
                return ResourceManager.GetString("ActForStampSign1", resourceCulture);
            }
        }
        
        public static string ActForStampSign2 {
            get {
                return ResourceManager.GetString("ActForStampSign2", resourceCulture);
            }
        }
        
        public static string ActForVOSign {
            get {
                return ResourceManager.GetString("ActForVOSign", resourceCulture);
            }
        }
        
        public static string ActForVOSign1 {
            get {
                return ResourceManager.GetString("ActForVOSign1", resourceCulture);
            }
        }
        
        public static string ActImported {
            get {
                return ResourceManager.GetString("ActImported", resourceCulture);
            }
        }
        
        public static string ActImported1 {
            get {
                return ResourceManager.GetString("ActImported1", resourceCulture);
            }
        }
        
        public static string ActionArchive {
            get {
                return ResourceManager.GetString("ActionArchive", resourceCulture);
            }
        }
        
        public static string ActionArchive2 {
            get {
                return ResourceManager.GetString("ActionArchive2", resourceCulture);
            }
        }
        
        public static string ActionImported {
            get {
                return ResourceManager.GetString("ActionImported", resourceCulture);
            }
        }
        
        public static string ActionImported2 {
            get {
                return ResourceManager.GetString("ActionImported2", resourceCulture);
            }
        }
        
        public static string ActionImportedCanERP {
            get {
                return ResourceManager.GetString("ActionImportedCanERP", resourceCulture);
            }
        }
        
        public static string ActionImportedCanERP1 {
            get {
                return ResourceManager.GetString("ActionImportedCanERP1", resourceCulture);
            }
        }
        
        public static string ActionReceived {
            get {
                return ResourceManager.GetString("ActionReceived", resourceCulture);
            }
        }
        
        public static string ActionReceived1 {
            get {
                return ResourceManager.GetString("ActionReceived1", resourceCulture);
            }
        }
        
        public static string ActionReceived2 {
            get {
                return ResourceManager.GetString("ActionReceived2", resourceCulture);
            }
        }
        
        public static string ActionReceived4 {
            get {
                return ResourceManager.GetString("ActionReceived4", resourceCulture);
            }
        }
        
        public static string ActionReturned {
            get {
                return ResourceManager.GetString("ActionReturned", resourceCulture);
            }
        }
        
        public static string ActionReturned1 {
            get {
                return ResourceManager.GetString("ActionReturned1", resourceCulture);
            }
        }
        
        public static string ActNeedSendToGov {
            get {
                return ResourceManager.GetString("ActNeedSendToGov", resourceCulture);
            }
        }
        
        public static string ActNeedSendToGovExcise {
            get {
                return ResourceManager.GetString("ActNeedSendToGovExcise", resourceCulture);
            }
        }
        
        public static string ActNeedSendToGovWaybill {
            get {
                return ResourceManager.GetString("ActNeedSendToGovWaybill", resourceCulture);
            }
        }
        
        public static string ActNeedSentToPartnerForRegister {
            get {
                return ResourceManager.GetString("ActNeedSentToPartnerForRegister", resourceCulture);
            }
        }
        
        public static string ActNeedSentToPartnerRegistered {
            get {
                return ResourceManager.GetString("ActNeedSentToPartnerRegistered", resourceCulture);
            }
        }
        
        public static string ActNeedToCheckWithGov {
            get {
                return ResourceManager.GetString("ActNeedToCheckWithGov", resourceCulture);
            }
        }
        
        public static string ActNeedToCheckWithGovExcise {
            get {
                return ResourceManager.GetString("ActNeedToCheckWithGovExcise", resourceCulture);
            }
        }
        
        public static string ActNew {
            get {
                return ResourceManager.GetString("ActNew", resourceCulture);
            }
        }
        
        public static string ActNew1 {
            get {
                return ResourceManager.GetString("ActNew1", resourceCulture);
            }
        }
        
        public static string ActProcessingEnded {
            get {
                return ResourceManager.GetString("ActProcessingEnded", resourceCulture);
            }
        }
        
        public static string ActReceived2 {
            get {
                return ResourceManager.GetString("ActReceived2", resourceCulture);
            }
        }
        
        public static string ActRegisteredGov {
            get {
                return ResourceManager.GetString("ActRegisteredGov", resourceCulture);
            }
        }
        
        public static string ActRegisteredGovExcise {
            get {
                return ResourceManager.GetString("ActRegisteredGovExcise", resourceCulture);
            }
        }
        
        public static string ActRejected {
            get {
                return ResourceManager.GetString("ActRejected", resourceCulture);
            }
        }
        
        public static string ActRejectedByGov {
            get {
                return ResourceManager.GetString("ActRejectedByGov", resourceCulture);
            }
        }
        
        public static string ActReturnedExplanationIncoming {
            get {
                return ResourceManager.GetString("ActReturnedExplanationIncoming", resourceCulture);
            }
        }
        
        public static string ActReturnedPartner {
            get {
                return ResourceManager.GetString("ActReturnedPartner", resourceCulture);
            }
        }
        
        public static string ActReturnedPartnerIncoming {
            get {
                return ResourceManager.GetString("ActReturnedPartnerIncoming", resourceCulture);
            }
        }
        
        public static string ActReturnedPartnerRegistered {
            get {
                return ResourceManager.GetString("ActReturnedPartnerRegistered", resourceCulture);
            }
        }
        
        public static string ActReturnedPartnerWithoutRegGov {
            get {
                return ResourceManager.GetString("ActReturnedPartnerWithoutRegGov", resourceCulture);
            }
        }
        
        public static string ActReturnedPartnerWithRegGov {
            get {
                return ResourceManager.GetString("ActReturnedPartnerWithRegGov", resourceCulture);
            }
        }
        
        public static string ActSaveSignedDocGov {
            get {
                return ResourceManager.GetString("ActSaveSignedDocGov", resourceCulture);
            }
        }
        
        public static string ActSendPartner {
            get {
                return ResourceManager.GetString("ActSendPartner", resourceCulture);
            }
        }
        
        public static string ActSendPartnerAgain {
            get {
                return ResourceManager.GetString("ActSendPartnerAgain", resourceCulture);
            }
        }
        
        public static string ActSent {
            get {
                return ResourceManager.GetString("ActSent", resourceCulture);
            }
        }
        
        public static string ActSent1 {
            get {
                return ResourceManager.GetString("ActSent1", resourceCulture);
            }
        }
        
        public static string ActSent1Email {
            get {
                return ResourceManager.GetString("ActSent1Email", resourceCulture);
            }
        }
        
        public static string ActSent1ToGov {
            get {
                return ResourceManager.GetString("ActSent1ToGov", resourceCulture);
            }
        }
        
        public static string ActSent2 {
            get {
                return ResourceManager.GetString("ActSent2", resourceCulture);
            }
        }
        
        public static string ActSent3 {
            get {
                return ResourceManager.GetString("ActSent3", resourceCulture);
            }
        }
        
        public static string ActSetNaklEditForReSend {
            get {
                return ResourceManager.GetString("ActSetNaklEditForReSend", resourceCulture);
            }
        }
        
        public static string ActSignAddAnybody {
            get {
                return ResourceManager.GetString("ActSignAddAnybody", resourceCulture);
            }
        }
        
        public static string ActSigned {
            get {
                return ResourceManager.GetString("ActSigned", resourceCulture);
            }
        }
        
        public static string ActSigned1 {
            get {
                return ResourceManager.GetString("ActSigned1", resourceCulture);
            }
        }
        
        public static string ActSigned2 {
            get {
                return ResourceManager.GetString("ActSigned2", resourceCulture);
            }
        }
        
        public static string ActSigned3 {
            get {
                return ResourceManager.GetString("ActSigned3", resourceCulture);
            }
        }
        
        public static string ActSuggestionToSendToPartner {
            get {
                return ResourceManager.GetString("ActSuggestionToSendToPartner", resourceCulture);
            }
        }
        
        public static string ActUnarchiveSendDpa {
            get {
                return ResourceManager.GetString("ActUnarchiveSendDpa", resourceCulture);
            }
        }
        
        public static string AddRows {
            get {
                return ResourceManager.GetString("AddRows", resourceCulture);
            }
        }
        
        public static string AskLoadAbsentDocs {
            get {
                return ResourceManager.GetString("AskLoadAbsentDocs", resourceCulture);
            }
        }
        
        public static string AutoSendDPA {
            get {
                return ResourceManager.GetString("AutoSendDPA", resourceCulture);
            }
        }
        
        public static string BlockDocCopy {
            get {
                return ResourceManager.GetString("BlockDocCopy", resourceCulture);
            }
        }
        
        public static string BlockDocRstMessage {
            get {
                return ResourceManager.GetString("BlockDocRstMessage", resourceCulture);
            }
        }
        
        public static string BuhCertifMissing {
            get {
                return ResourceManager.GetString("BuhCertifMissing", resourceCulture);
            }
        }
        
        public static string CannotCheckRespPers {
            get {
                return ResourceManager.GetString("CannotCheckRespPers", resourceCulture);
            }
        }
        
        public static string CannotGetPostamtDocId {
            get {
                return ResourceManager.GetString("CannotGetPostamtDocId", resourceCulture);
            }
        }
        
        public static string captionNalRisk {
            get {
                return ResourceManager.GetString("captionNalRisk", resourceCulture);
            }
        }
        
        public static string CaptionRes {
            get {
                return ResourceManager.GetString("CaptionRes", resourceCulture);
            }
        }
        
        public static string ChangeRNNState {
            get {
                return ResourceManager.GetString("ChangeRNNState", resourceCulture);
            }
        }
        
        public static string CheckBindNN {
            get {
                return ResourceManager.GetString("CheckBindNN", resourceCulture);
            }
        }
        
        public static string CheckDoc {
            get {
                return ResourceManager.GetString("CheckDoc", resourceCulture);
            }
        }
        
        public static string CheckNDSNoDifferences {
            get {
                return ResourceManager.GetString("CheckNDSNoDifferences", resourceCulture);
            }
        }
        
        public static string CheckReg {
            get {
                return ResourceManager.GetString("CheckReg", resourceCulture);
            }
        }
        
        public static string CmplAdd2 {
            get {
                return ResourceManager.GetString("CmplAdd2", resourceCulture);
            }
        }
        
        public static string CmplNakl {
            get {
                return ResourceManager.GetString("CmplNakl", resourceCulture);
            }
        }
        
        public static string Consolidating {
            get {
                return ResourceManager.GetString("Consolidating", resourceCulture);
            }
        }
        
        public static string CopyDate {
            get {
                return ResourceManager.GetString("CopyDate", resourceCulture);
            }
        }
        
        public static string CopyExistsRNN {
            get {
                return ResourceManager.GetString("CopyExistsRNN", resourceCulture);
            }
        }
        
        public static string Copying {
            get {
                return ResourceManager.GetString("Copying", resourceCulture);
            }
        }
        
        public static string CopyRNNSuccessed {
            get {
                return ResourceManager.GetString("CopyRNNSuccessed", resourceCulture);
            }
        }
        
        public static string CptAdd2DocFromOtherSystem {
            get {
                return ResourceManager.GetString("CptAdd2DocFromOtherSystem", resourceCulture);
            }
        }
        
        public static string CptPNDocFromOtherSystem {
            get {
                return ResourceManager.GetString("CptPNDocFromOtherSystem", resourceCulture);
            }
        }
        
        public static string CreateDN {
            get {
                return ResourceManager.GetString("CreateDN", resourceCulture);
            }
        }
        
        public static string CreatePack {
            get {
                return ResourceManager.GetString("CreatePack", resourceCulture);
            }
        }
        
        public static string CreatePN {
            get {
                return ResourceManager.GetString("CreatePN", resourceCulture);
            }
        }
        
        public static string CreateRNN {
            get {
                return ResourceManager.GetString("CreateRNN", resourceCulture);
            }
        }
        
        public static string DBFImportCancel {
            get {
                return ResourceManager.GetString("DBFImportCancel", resourceCulture);
            }
        }
        
        public static string DelNaklRegPrevInfo {
            get {
                return ResourceManager.GetString("DelNaklRegPrevInfo", resourceCulture);
            }
        }
        
        public static string DelPortionErr {
            get {
                return ResourceManager.GetString("DelPortionErr", resourceCulture);
            }
        }
        
        public static string delq {
            get {
                return ResourceManager.GetString("delq", resourceCulture);
            }
        }
        
        public static string delqStatus {
            get {
                return ResourceManager.GetString("delqStatus", resourceCulture);
            }
        }
        
        public static string delrow {
            get {
                return ResourceManager.GetString("delrow", resourceCulture);
            }
        }
        
        public static string delrows {
            get {
                return ResourceManager.GetString("delrows", resourceCulture);
            }
        }
        
        public static string DirCertifMissing {
            get {
                return ResourceManager.GetString("DirCertifMissing", resourceCulture);
            }
        }
        
        public static string DocInDPAProcessing {
            get {
                return ResourceManager.GetString("DocInDPAProcessing", resourceCulture);
            }
        }
        
        public static string DocIsAccepted {
            get {
                return ResourceManager.GetString("DocIsAccepted", resourceCulture);
            }
        }
        
        public static string DocPreparing {
            get {
                return ResourceManager.GetString("DocPreparing", resourceCulture);
            }
        }
        
        public static string DocReceivedKVT {
            get {
                return ResourceManager.GetString("DocReceivedKVT", resourceCulture);
            }
        }
        
        public static string DocsCount {
            get {
                return ResourceManager.GetString("DocsCount", resourceCulture);
            }
        }
        
        public static string EditRstWarningMessage {
            get {
                return ResourceManager.GetString("EditRstWarningMessage", resourceCulture);
            }
        }
        
        public static string EmpCertifMissing {
            get {
                return ResourceManager.GetString("EmpCertifMissing", resourceCulture);
            }
        }
        
        public static string ErrNaklPartnerIsCurrentOrg {
            get {
                return ResourceManager.GetString("ErrNaklPartnerIsCurrentOrg", resourceCulture);
            }
        }
        
        public static string error {
            get {
                return ResourceManager.GetString("error", resourceCulture);
            }
        }
        
        public static string ErrorThereIsNoSKey {
            get {
                return ResourceManager.GetString("ErrorThereIsNoSKey", resourceCulture);
            }
        }
        
        public static string ErrPartnerAbsent {
            get {
                return ResourceManager.GetString("ErrPartnerAbsent", resourceCulture);
            }
        }
        
        public static string ErrPartnerEDRPOUIsEmpty {
            get {
                return ResourceManager.GetString("ErrPartnerEDRPOUIsEmpty", resourceCulture);
            }
        }
        
        public static string ErrPartnerEDRPOUIsEmptySingle {
            get {
                return ResourceManager.GetString("ErrPartnerEDRPOUIsEmptySingle", resourceCulture);
            }
        }
        
        public static string ErrPartnerLicNotExists {
            get {
                return ResourceManager.GetString("ErrPartnerLicNotExists", resourceCulture);
            }
        }
        
        public static string ErrPartnerLicOutdated {
            get {
                return ResourceManager.GetString("ErrPartnerLicOutdated", resourceCulture);
            }
        }
        
        public static string ExchangeNakl {
            get {
                return ResourceManager.GetString("ExchangeNakl", resourceCulture);
            }
        }
        
        public static string ExpErr {
            get {
                return ResourceManager.GetString("ExpErr", resourceCulture);
            }
        }
        
        public static string ExportErpQst {
            get {
                return ResourceManager.GetString("ExportErpQst", resourceCulture);
            }
        }
        
        public static string ExportOk {
            get {
                return ResourceManager.GetString("ExportOk", resourceCulture);
            }
        }
        
        public static string ExpWait {
            get {
                return ResourceManager.GetString("ExpWait", resourceCulture);
            }
        }
        
        public static string ImpNakl {
            get {
                return ResourceManager.GetString("ImpNakl", resourceCulture);
            }
        }
        
        public static string ImpNaklProtocol {
            get {
                return ResourceManager.GetString("ImpNaklProtocol", resourceCulture);
            }
        }
        
        public static string ImpOk {
            get {
                return ResourceManager.GetString("ImpOk", resourceCulture);
            }
        }
        
        public static string ImportedJrnString {
            get {
                return ResourceManager.GetString("ImportedJrnString", resourceCulture);
            }
        }
        
        public static string ImpWait {
            get {
                return ResourceManager.GetString("ImpWait", resourceCulture);
            }
        }
        
        public static string InRstNav1 {
            get {
                return ResourceManager.GetString("InRstNav1", resourceCulture);
            }
        }
        
        public static string InRstNav10 {
            get {
                return ResourceManager.GetString("InRstNav10", resourceCulture);
            }
        }
        
        public static string InRstNav11 {
            get {
                return ResourceManager.GetString("InRstNav11", resourceCulture);
            }
        }
        
        public static string InRstNav11_S {
            get {
                return ResourceManager.GetString("InRstNav11_S", resourceCulture);
            }
        }
        
        public static string InRstNav12 {
            get {
                return ResourceManager.GetString("InRstNav12", resourceCulture);
            }
        }
        
        public static string InRstNav12_S {
            get {
                return ResourceManager.GetString("InRstNav12_S", resourceCulture);
            }
        }
        
        public static string InRstNav13 {
            get {
                return ResourceManager.GetString("InRstNav13", resourceCulture);
            }
        }
        
        public static string InRstNav2 {
            get {
                return ResourceManager.GetString("InRstNav2", resourceCulture);
            }
        }
        
        public static string InRstNav3 {
            get {
                return ResourceManager.GetString("InRstNav3", resourceCulture);
            }
        }
        
        public static string InRstNav4 {
            get {
                return ResourceManager.GetString("InRstNav4", resourceCulture);
            }
        }
        
        public static string InRstNav5 {
            get {
                return ResourceManager.GetString("InRstNav5", resourceCulture);
            }
        }
        
        public static string IsOkRegNakl {
            get {
                return ResourceManager.GetString("IsOkRegNakl", resourceCulture);
            }
        }
        
        public static string Nakl {
            get {
                return ResourceManager.GetString("Nakl", resourceCulture);
            }
        }
        
        public static string NaklAlreadyReceivedFromERAN {
            get {
                return ResourceManager.GetString("NaklAlreadyReceivedFromERAN", resourceCulture);
            }
        }
        
        public static string NaklAlreadyReceivedFromQry {
            get {
                return ResourceManager.GetString("NaklAlreadyReceivedFromQry", resourceCulture);
            }
        }
        
        public static string NaklBindToRNN {
            get {
                return ResourceManager.GetString("NaklBindToRNN", resourceCulture);
            }
        }
        
        public static string NaklCheckMsg1 {
            get {
                return ResourceManager.GetString("NaklCheckMsg1", resourceCulture);
            }
        }
        
        public static string NaklCheckMsg2 {
            get {
                return ResourceManager.GetString("NaklCheckMsg2", resourceCulture);
            }
        }
        
        public static string NaklCheckMsg3 {
            get {
                return ResourceManager.GetString("NaklCheckMsg3", resourceCulture);
            }
        }
        
        public static string NaklIn {
            get {
                return ResourceManager.GetString("NaklIn", resourceCulture);
            }
        }
        
        public static string NaklKvt1 {
            get {
                return ResourceManager.GetString("NaklKvt1", resourceCulture);
            }
        }
        
        public static string NaklKvt1Raw {
            get {
                return ResourceManager.GetString("NaklKvt1Raw", resourceCulture);
            }
        }
        
        public static string NaklKvtBanFailed {
            get {
                return ResourceManager.GetString("NaklKvtBanFailed", resourceCulture);
            }
        }
        
        public static string NaklKvtBanSuccess {
            get {
                return ResourceManager.GetString("NaklKvtBanSuccess", resourceCulture);
            }
        }
        
        public static string NaklOut {
            get {
                return ResourceManager.GetString("NaklOut", resourceCulture);
            }
        }
        
        public static string NaklPDocsRst {
            get {
                return ResourceManager.GetString("NaklPDocsRst", resourceCulture);
            }
        }
        
        public static string NaklRegReq {
            get {
                return ResourceManager.GetString("NaklRegReq", resourceCulture);
            }
        }
        
        public static string NaklRPLBlocked {
            get {
                return ResourceManager.GetString("NaklRPLBlocked", resourceCulture);
            }
        }
        
        public static string NaklRPLImport {
            get {
                return ResourceManager.GetString("NaklRPLImport", resourceCulture);
            }
        }
        
        public static string NaklRPLImportCont {
            get {
                return ResourceManager.GetString("NaklRPLImportCont", resourceCulture);
            }
        }
        
        public static string NaklRplReturedWithoutReason {
            get {
                return ResourceManager.GetString("NaklRplReturedWithoutReason", resourceCulture);
            }
        }
        
        public static string NaklRPLReturned {
            get {
                return ResourceManager.GetString("NaklRPLReturned", resourceCulture);
            }
        }
        
        public static string NaklSignCheckImpossible {
            get {
                return ResourceManager.GetString("NaklSignCheckImpossible", resourceCulture);
            }
        }
        
        public static string Nav1 {
            get {
                return ResourceManager.GetString("Nav1", resourceCulture);
            }
        }
        
        public static string Nav10 {
            get {
                return ResourceManager.GetString("Nav10", resourceCulture);
            }
        }
        
        public static string Nav11 {
            get {
                return ResourceManager.GetString("Nav11", resourceCulture);
            }
        }
        
        public static string Nav11_S {
            get {
                return ResourceManager.GetString("Nav11_S", resourceCulture);
            }
        }
        
        public static string Nav12 {
            get {
                return ResourceManager.GetString("Nav12", resourceCulture);
            }
        }
        
        public static string Nav12_S {
            get {
                return ResourceManager.GetString("Nav12_S", resourceCulture);
            }
        }
        
        public static string Nav13 {
            get {
                return ResourceManager.GetString("Nav13", resourceCulture);
            }
        }
        
        public static string Nav2 {
            get {
                return ResourceManager.GetString("Nav2", resourceCulture);
            }
        }
        
        public static string Nav3 {
            get {
                return ResourceManager.GetString("Nav3", resourceCulture);
            }
        }
        
        public static string Nav4 {
            get {
                return ResourceManager.GetString("Nav4", resourceCulture);
            }
        }
        
        public static string Nav5 {
            get {
                return ResourceManager.GetString("Nav5", resourceCulture);
            }
        }
        
        public static string NavOne5 {
            get {
                return ResourceManager.GetString("NavOne5", resourceCulture);
            }
        }
        
        public static string NoAddrBookRow {
            get {
                return ResourceManager.GetString("NoAddrBookRow", resourceCulture);
            }
        }
        
        public static string NoCert {
            get {
                return ResourceManager.GetString("NoCert", resourceCulture);
            }
        }
        
        public static string NoCopyRNNOtherRstType {
            get {
                return ResourceManager.GetString("NoCopyRNNOtherRstType", resourceCulture);
            }
        }
        
        public static string NoDataRegNakl {
            get {
                return ResourceManager.GetString("NoDataRegNakl", resourceCulture);
            }
        }
        
        public static string NoDataToSend {
            get {
                return ResourceManager.GetString("NoDataToSend", resourceCulture);
            }
        }
        
        public static string NoDoc {
            get {
                return ResourceManager.GetString("NoDoc", resourceCulture);
            }
        }
        
        public static string NoEdrpou {
            get {
                return ResourceManager.GetString("NoEdrpou", resourceCulture);
            }
        }
        
        public static string NoError {
            get {
                return ResourceManager.GetString("NoError", resourceCulture);
            }
        }
        
        public static string NoQuarterlyRNN {
            get {
                return ResourceManager.GetString("NoQuarterlyRNN", resourceCulture);
            }
        }
        
        public static string NoRNN {
            get {
                return ResourceManager.GetString("NoRNN", resourceCulture);
            }
        }
        
        public static string notset {
            get {
                return ResourceManager.GetString("notset", resourceCulture);
            }
        }
        
        public static string OpenERPNExtraction {
            get {
                return ResourceManager.GetString("OpenERPNExtraction", resourceCulture);
            }
        }
        
        public static string OpenExtractionAction {
            get {
                return ResourceManager.GetString("OpenExtractionAction", resourceCulture);
            }
        }
        
        public static string OpenZvit {
            get {
                return ResourceManager.GetString("OpenZvit", resourceCulture);
            }
        }
        
        public static string PortionNum {
            get {
                return ResourceManager.GetString("PortionNum", resourceCulture);
            }
        }
        
        public static string RejectedDuplicate {
            get {
                return ResourceManager.GetString("RejectedDuplicate", resourceCulture);
            }
        }
        
        public static string ReNumByDateProcess {
            get {
                return ResourceManager.GetString("ReNumByDateProcess", resourceCulture);
            }
        }
        
        public static string ReNumHNP {
            get {
                return ResourceManager.GetString("ReNumHNP", resourceCulture);
            }
        }
        
        public static string ReNumProcess {
            get {
                return ResourceManager.GetString("ReNumProcess", resourceCulture);
            }
        }
        
        public static string RepalceRows {
            get {
                return ResourceManager.GetString("RepalceRows", resourceCulture);
            }
        }
        
        public static string RespPersCertMissing {
            get {
                return ResourceManager.GetString("RespPersCertMissing", resourceCulture);
            }
        }
        
        public static string ReturnedJrnrString {
            get {
                return ResourceManager.GetString("ReturnedJrnrString", resourceCulture);
            }
        }
        
        public static string RNNCaption {
            get {
                return ResourceManager.GetString("RNNCaption", resourceCulture);
            }
        }
        
        public static string RNNIsBloked {
            get {
                return ResourceManager.GetString("RNNIsBloked", resourceCulture);
            }
        }
        
        public static string RNNKvWarning {
            get {
                return ResourceManager.GetString("RNNKvWarning", resourceCulture);
            }
        }
        
        public static string RNNSigned {
            get {
                return ResourceManager.GetString("RNNSigned", resourceCulture);
            }
        }
        
        public static string rsttype0 {
            get {
                return ResourceManager.GetString("rsttype0", resourceCulture);
            }
        }
        
        public static string rsttype1 {
            get {
                return ResourceManager.GetString("rsttype1", resourceCulture);
            }
        }
        
        public static string rsttype10 {
            get {
                return ResourceManager.GetString("rsttype10", resourceCulture);
            }
        }
        
        public static string rsttype11 {
            get {
                return ResourceManager.GetString("rsttype11", resourceCulture);
            }
        }
        
        public static string rsttype12 {
            get {
                return ResourceManager.GetString("rsttype12", resourceCulture);
            }
        }
        
        public static string rsttype13 {
            get {
                return ResourceManager.GetString("rsttype13", resourceCulture);
            }
        }
        
        public static string rsttype2 {
            get {
                return ResourceManager.GetString("rsttype2", resourceCulture);
            }
        }
        
        public static string rsttype3 {
            get {
                return ResourceManager.GetString("rsttype3", resourceCulture);
            }
        }
        
        public static string rsttype4 {
            get {
                return ResourceManager.GetString("rsttype4", resourceCulture);
            }
        }
        
        public static string rsttype5 {
            get {
                return ResourceManager.GetString("rsttype5", resourceCulture);
            }
        }
        
        public static string rsttype6 {
            get {
                return ResourceManager.GetString("rsttype6", resourceCulture);
            }
        }
        
        public static string rsttype7 {
            get {
                return ResourceManager.GetString("rsttype7", resourceCulture);
            }
        }
        
        public static string rsttype8 {
            get {
                return ResourceManager.GetString("rsttype8", resourceCulture);
            }
        }
        
        public static string rsttype9 {
            get {
                return ResourceManager.GetString("rsttype9", resourceCulture);
            }
        }
        
        public static string RVODCaption {
            get {
                return ResourceManager.GetString("RVODCaption", resourceCulture);
            }
        }
        
        public static string SaveDoc {
            get {
                return ResourceManager.GetString("SaveDoc", resourceCulture);
            }
        }
        
        public static string SearchWait {
            get {
                return ResourceManager.GetString("SearchWait", resourceCulture);
            }
        }
        
        public static string selectcode {
            get {
                return ResourceManager.GetString("selectcode", resourceCulture);
            }
        }
        
        public static string SendPack {
            get {
                return ResourceManager.GetString("SendPack", resourceCulture);
            }
        }
        
        public static string SendRNNFromOtherModule {
            get {
                return ResourceManager.GetString("SendRNNFromOtherModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованный ресурс типа System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap show {
            get {
                object obj = ResourceManager.GetObject("show", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string SignCmplForAdd2FillQry {
            get {
                return ResourceManager.GetString("SignCmplForAdd2FillQry", resourceCulture);
            }
        }
        
        public static string SignCmplForAdd2isEmpty {
            get {
                return ResourceManager.GetString("SignCmplForAdd2isEmpty", resourceCulture);
            }
        }
        
        public static string SignDocCopy {
            get {
                return ResourceManager.GetString("SignDocCopy", resourceCulture);
            }
        }
        
        public static string SignPack {
            get {
                return ResourceManager.GetString("SignPack", resourceCulture);
            }
        }
        
        public static string SignRNNFromOtherModule {
            get {
                return ResourceManager.GetString("SignRNNFromOtherModule", resourceCulture);
            }
        }
        
        public static string StopSendRNNbyDate {
            get {
                return ResourceManager.GetString("StopSendRNNbyDate", resourceCulture);
            }
        }
        
        public static string StuckedNaklDocs {
            get {
                return ResourceManager.GetString("StuckedNaklDocs", resourceCulture);
            }
        }
        
        public static string ThreeMonthLimit {
            get {
                return ResourceManager.GetString("ThreeMonthLimit", resourceCulture);
            }
        }
        
        public static string ThrereInNoDocsForDuplicating {
            get {
                return ResourceManager.GetString("ThrereInNoDocsForDuplicating", resourceCulture);
            }
        }
        
        public static string UpdateGridProcess {
            get {
                return ResourceManager.GetString("UpdateGridProcess", resourceCulture);
            }
        }
        
        public static string Waiting {
            get {
                return ResourceManager.GetString("Waiting", resourceCulture);
            }
        }
        
        public static string WaitingCheck {
            get {
                return ResourceManager.GetString("WaitingCheck", resourceCulture);
            }
        }
        
        public static string WaitingSave {
            get {
                return ResourceManager.GetString("WaitingSave", resourceCulture);
            }
        }
        
        public static string WaitReceivingRegNakl {
            get {
                return ResourceManager.GetString("WaitReceivingRegNakl", resourceCulture);
            }
        }
        
        public static string waittextopendoc {
            get {
                return ResourceManager.GetString("waittextopendoc", resourceCulture);
            }
        }
        
        public static string warning {
            get {
                return ResourceManager.GetString("warning", resourceCulture);
            }
        }
        
        public static string WarnReplDemoMode {
            get {
                return ResourceManager.GetString("WarnReplDemoMode", resourceCulture);
            }
        }
        
        public static string WrongDate {
            get {
                return ResourceManager.GetString("WrongDate", resourceCulture);
            }
        }
        
        public static string WrongNaklSigner {
            get {
                return ResourceManager.GetString("WrongNaklSigner", resourceCulture);
            }
        }
        
        public static string WrongSelectedPeriod {
            get {
                return ResourceManager.GetString("WrongSelectedPeriod", resourceCulture);
            }
        }
        
        public static string WrongXmlStruct {
            get {
                return ResourceManager.GetString("WrongXmlStruct", resourceCulture);
            }
        }
        
        public static string ErrorSendViaGNAU {
            get {
                return ResourceManager.GetString("ErrorSendViaGNAU", resourceCulture);
            }
        }
        
        public static string NaklCheckMsg5 {
            get {
                return ResourceManager.GetString("NaklCheckMsg5", resourceCulture);
            }
        }
        
        public static string UnknownError {
            get {
                return ResourceManager.GetString("UnknownError", resourceCulture);
            }
        }
    }
}
