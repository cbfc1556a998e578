using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using ZvitData;
using ZvitInterface;
using RTFDoc = ZvitInterface.RTFDoc;
using ZvitInterface.Utl;
using ZvitShared.Helpers;


namespace ZvitShared.Mechanics
{
  /// <summary>
  /// Колбеки (обрівнені визови код)
  /// </summary>
  public class Callbacks
  {
    /// <summary>
    /// DoEventsDelegate. Визвати Application.DoEvents()
    /// </summary>
    public delegate void DoEventsDelegate();
    /// <summary>
    /// ExitMainDelegate.
    /// </summary>
    /// <param name="check"></param>
    /// <returns></returns>
    public delegate bool ExitMainDelegate(bool check);
    /// <summary>
    /// ReSetOrgInfoDelegate. Обновити інтерфейс
    /// </summary>
    public delegate void ReSetOrgInfoDelegate();
    /// <summary>
    /// ShowFirmParamsDelegate. Показати вікно з параметрами організації
    /// </summary>
    public delegate void ShowFirmParamsDelegate(FirmParamsPage page);
    /// <summary>
    /// LockRefreshViewDelegate. Блокувати оновлення інтерфейсу
    /// </summary>
    public delegate void LockRefreshViewDelegate();
    /// <summary>
    /// RefreshViewDelegate. Перечитати та обновити дані
    /// </summary>
    /// <param name="onlyCurrent"></param>
    public delegate void RefreshViewDelegate(bool onlyCurrent);
    /// <summary>
    /// RefreshViewSpecialDelegate.
    /// </summary>
    /// <param name="kind"></param>
    /// <returns></returns>
    public delegate bool RefreshViewSpecialDelegate(RefreshEventKind kind);
    /// <summary>
    /// SetZoomControlDelegate.
    /// </summary>
    /// <param name="ultraTrackBar"></param>
    public delegate void SetZoomControlDelegate(Infragistics.Win.UltraWinEditors.UltraTrackBar ultraTrackBar);
    /// <summary>
    /// ShowGlobalToolTipDelegate.
    /// </summary>
    /// <param name="caption"></param>
    /// <param name="text"></param>
    public delegate void ShowGlobalToolTipDelegate(string caption, string text);
    /// <summary>
    /// CallFrmTextPrmDelegate.
    /// </summary>
    /// <param name="year"></param>
    /// <param name="proto"></param>
    /// <param name="caption"></param>
    /// <param name="buttons"></param>
    /// <returns></returns>
    public delegate int CallFrmTextPrmDelegate(int year, string proto, string caption, string[] buttons);
    /// <summary>
    /// DocFlowSubSysEnabledDelegate.
    /// </summary>
    /// <param name="idOrg"></param>
    /// <param name="excise"></param>
    /// <returns></returns>
    public delegate bool DocFlowSubSysEnabledDelegate(long idOrg, bool excise);
    /// <summary>
    /// ShowSelAddrDelegate.
    /// </summary>
    /// <param name="addrType"></param>
    /// <returns></returns>
    public delegate MailAddrBookDS.ADDRBOOKRow ShowSelAddrDelegate(MailAddrType addrType);
    /// <summary>
    /// ShowSelAddrDelegate3.
    /// </summary>
    /// <param name="addrType"></param>
    /// <param name="PartNum"></param>
    /// <param name="isCertReq"></param>
    /// <returns></returns>
    public delegate MailAddrBookDS.ADDRBOOKRow ShowSelAddrDelegate3(MailAddrType addrType, int PartNum, bool isCertReq);
    /// <summary>
    /// ShowSelAddrDelegate4.
    /// </summary>
    /// <param name="addrTypeA"></param>
    /// <param name="PartNum"></param>
    /// <param name="isCertReq"></param>
    /// <param name="formPrgGrp"></param>
    /// <returns></returns>
    public delegate MailAddrBookDS.ADDRBOOKRow ShowSelAddrDelegate4(MailAddrType[] addrTypeA, int PartNum, bool isCertReq, int formPrgGrp);
    /// <summary>
    /// ProcessMailTestDelegate.
    /// </summary>
    /// <param name="addrRow"></param>
    /// <param name="check"></param>
    /// <returns></returns>
    public delegate MailAddrBookDS.ADDRBOOKRow ProcessMailTestDelegate(MailAddrBookDS.ADDRBOOKRow addrRow, bool check);
    /// <summary>
    /// CheckIsDocOpenInEFORMDelegate.
    /// </summary>
    /// <param name="cardCode"></param>
    /// <returns></returns>
    public delegate bool CheckIsDocOpenInEFORMDelegate(long cardCode);
    /// <summary>
    /// AddLogEvents.
    /// </summary>
    /// <param name="cardcode"></param>
    /// <param name="signInfo"></param>
    public delegate void AddLogEvents(List<long> cardcode, SignInfo signInfo);
    /// <summary>
    /// SelectFewCertsDelegate.
    /// </summary>
    /// <param name="cetrif"></param>
    /// <param name="enciptherCerts"></param>
    /// <returns></returns>
    public delegate bool SelectFewCertsDelegate(CertDS.CERTIFDataTable cetrif, bool enciptherCerts);
    /// <summary>
    /// GetOrgCertPwdDelegate.
    /// </summary>
    /// <param name="certRow"></param>
    /// <param name="certSK"></param>
    /// <returns></returns>
    public delegate bool GetOrgCertPwdDelegate(out CertDS.CERTIFRow certRow, out CertSk certSK);
    /// <summary>
    /// ShowPDFExportStatusMessageDelegate.
    /// </summary>
    /// <param name="err"></param>
    public delegate void ShowPDFExportStatusMessageDelegate(PdfExportErrorKind err);
    /// <summary>
    /// SetMenuItemsStateDelegate.
    /// </summary>
    /// <param name="names"></param>
    /// <param name="enabled"></param>
    public delegate void SetMenuItemsStateDelegate(string[] names, bool enabled);
    /// <summary>
    /// SwitchReceiveDelegate.
    /// </summary>
    /// <param name="enable"></param>
    public delegate void SwitchReceiveDelegate(bool enable);
    /// <summary>
    /// SwitchAutoReceiveDelegate.
    /// </summary>
    /// <param name="enable"></param>
    public delegate void SwitchAutoReceiveDelegate(bool enable);
    /// <summary>
    /// FillLogZvitInfoDelegate.
    /// </summary>
    public delegate void FillLogZvitInfoDelegate();
    /// <summary>
    /// FillLastMailRCVForZvitInfoDelegate.
    /// </summary>
    public delegate void FillLastMailRCVForZvitInfoDelegate();
    /// <summary>
    /// ExportPlannedPdfDocumentsDelegate.
    /// </summary>
    public delegate void ExportPlannedPdfDocumentsDelegate();
    /// <summary>
    /// SetZoomVisible.
    /// </summary>
    /// <param name="v"></param>
    public delegate void SetZoomVisible(bool v);
    /// <summary>
    /// ClearAllKeysDelegate.
    /// </summary>
    public delegate void ClearAllKeysDelegate();
    #region MFU
    /// <summary>
    /// ShowProgressDelegate.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="maxVal"></param>
    /// <param name="curVal"></param>
    /// <returns></returns>
    public delegate object ShowProgressDelegate(string text, int maxVal, int curVal);

    /// <summary>
    /// UpdateProgressDelegate.
    /// </summary>
    /// <param name="progress"></param>
    /// <param name="progressMax"></param>
    /// <param name="progressCur"></param>
    /// <param name="newText"></param>
    public delegate void UpdateProgressDelegate(object progress, int progressMax, int progressCur, string newText);
    /// <summary>
    /// HideProgressDelegate.
    /// </summary>
    /// <param name="progress"></param>
    public delegate void HideProgressDelegate(object progress);

    /// <summary>
    /// ShowWait.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public delegate object ShowWait(string text);
    /// <summary>
    /// UpdateWaitCaptionDelagate.
    /// </summary>
    /// <param name="progress"></param>
    /// <param name="caption"></param>
    public delegate void UpdateWaitCaptionDelagate(object progress, string caption);
    /// <summary>
    /// HideWait.
    /// </summary>
    /// <param name="wait"></param>
    public delegate void HideWait(object wait);
    /// <summary>
    /// UpdateWaitCaptionDelegate.
    /// </summary>
    /// <param name="wait"></param>
    /// <param name="waitCaption"></param>
    public delegate void UpdateWaitCaptionDelegate(object wait, string waitCaption);

    /// <summary>
    /// ShowStatusProgressDelegate.
    /// </summary>
    /// <param name="text"></param>
    public delegate void ShowStatusProgressDelegate(string text);
    /// <summary>
    /// UpdateStatusProgressDelegate.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="progressMax"></param>
    /// <param name="progressCur"></param>
    public delegate void UpdateStatusProgressDelegate(string text, int progressMax, int progressCur);
    /// <summary>
    /// HideStatusProgressDelegate.
    /// </summary>
    public delegate void HideStatusProgressDelegate();
    /// <summary>
    /// ShowExportStatusDelegate.
    /// </summary>
    /// <param name="text"></param>
    public delegate void ShowExportStatusDelegate(string text);
    /// <summary>
    /// HideExportStatusDelegate.
    /// </summary>
    public delegate void HideExportStatusDelegate();

    /// <summary>
    /// CallFormPrintOtherDocInfoDelegate.
    /// </summary>
    /// <param name="arg"></param>
    public delegate bool CallFormPrintOtherDocInfoDelegate(Tuple4<bool, bool, PrintDocAddInfo, bool> arg);

    /// <summary>
    /// BeginCryptoTransDelegate.
    /// </summary>
    public delegate void BeginCryptoTransDelegate();
    /// <summary>
    /// EndCryptoTransDelegate.
    /// </summary>
    public delegate void EndCryptoTransDelegate();
    /// <summary>
    /// IsInCryptoTransDelegate.
    /// </summary>
    /// <returns></returns>
    public delegate bool IsInCryptoTransDelegate();
    #endregion

    /// <summary>
    /// SelectPdrCertDelegate.
    /// </summary>
    /// <param name="certType"></param>
    /// <param name="certTable"></param>
    /// <param name="certRow"></param>
    /// <returns></returns>
    public delegate CertSk SelectPdrCertDelegate(DocSignState certType, ref CertDS.CERTIFDataTable certTable, ref CertDS.CERTIFRow certRow);
    /// <summary>
    /// DeclareCertNeed.
    /// </summary>
    /// <param name="cert"></param>
    public delegate void DeclareCertNeed(CertDS.CERTIFRow cert);
    /// <summary>
    /// QueryAllRequiredCertDelegate.
    /// </summary>
    /// <param name="certNeeds"></param>
    /// <param name="lastSignsInCmpl"></param>
    /// <returns></returns>
    public delegate bool QueryAllRequiredCertDelegate(Dictionary<LogEnum, List<ZFormPartSubSys>> certNeeds, Dictionary<ZFormPartSubSys, int> lastSignsInCmpl);
    /// <summary>
    /// QuerySkFromListDelegate.
    /// </summary>
    /// <param name="certif"></param>
    /// <param name="signState"></param>
    /// <returns></returns>
    public delegate CertSk QuerySkFromListDelegate(CertDS.CERTIFDataTable certif, DocSignState signState);
    /// <summary>
    /// QuerySignKeyForSignStage.
    /// </summary>
    /// <param name="lx"></param>
    /// <param name="signInfo"></param>
    /// <param name="subSys"></param>
    /// <param name="cardCodes"></param>
    /// <returns></returns>
    public delegate CertSk QuerySignKeyForSignStage(Ctx lx, SignInfo signInfo, SubSystems subSys, List<long> cardCodes);
    /// <summary>
    /// ResetMailMsgCtrlDelegate.
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="c2"></param>
    public delegate void ResetMailMsgCtrlDelegate(bool c1, bool c2);
    /// <summary>
    /// ShowProtoExDelegate.
    /// </summary>
    /// <param name="prt"></param>
    public delegate void ShowProtoExDelegate(MailRcvPrt prt);
    /// <summary>
    /// ShowProtoExDelegate2.
    /// </summary>
    /// <param name="prt"></param>
    /// <param name="c1"></param>
    /// <param name="auto"></param>
    public delegate void ShowProtoExDelegate2(MailRcvPrt prt, bool c1, bool auto);
    /// <summary>
    /// AddSubPanelWithTextDelegate.
    /// </summary>
    /// <param name="text"></param>
    public delegate void AddSubPanelWithTextDelegate(string text);
    /// <summary>
    /// IncludeSignMatrixSettings.
    /// </summary>
    /// <param name="nextSign"></param>
    /// <param name="cardCode"></param>
    /// <param name="proto"></param>
    /// <param name="force"></param>
    /// <returns></returns>
    public delegate bool IncludeSignMatrixSettings(SignInfo nextSign, long cardCode, ref RTFDoc.SendProto proto, bool force = false);

    /// <summary>
    /// GetRefBookUpdaterDelegate.
    /// </summary>
    /// <returns></returns>
    public delegate RefBookUpdater GetRefBookUpdaterDelegate();
    /// <summary>
    /// QueryCommentDelegate.
    /// </summary>
    /// <param name="documentName"></param>
    /// <param name="caption"></param>
    /// <param name="check"></param>
    /// <param name="partnerEdrpou"></param>
    /// <returns></returns>
    public delegate string QueryCommentDelegate(string documentName, string caption, bool check, string partnerEdrpou);
    /// <summary>
    /// CorrectSignersDelegate.
    /// </summary>
    /// <param name="naklMainTableList"></param>
    /// <param name="checkFailedList"></param>
    /// <param name="signerChecker"></param>
    public delegate void CorrectSignersDelegate(List<NaklMainTableItem> naklMainTableList, List<NaklMainTableItem> checkFailedList, SignerChecker signerChecker);

    /// <summary>
    /// ShowShutDownStationDelegate.
    /// </summary>
    /// <param name="shutDownStation"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    public delegate object ShowShutDownStationDelegate(bool shutDownStation, object[] args);
    /// <summary>
    /// ShowErrorDelegate.
    /// </summary>
    /// <param name="valExe"></param>
    public delegate void ShowErrorDelegate(List<ExportZDocXMLValidationException> valExe);
    /// <summary>
    /// GetDocContactListDelegate.
    /// </summary>
    /// <param name="edrpou"></param>
    /// <param name="dept"></param>
    /// <param name="docName"></param>
    /// <param name="docNum"></param>
    /// <param name="docDate"></param>
    /// <returns></returns>
    public delegate List<SpecOpWebDocContact> GetDocContactListDelegate(string edrpou, string dept, string docName, string docNum, DateTime? docDate);
    /// <summary>
    /// QueryAdditionalKeyWithCert.
    /// </summary>
    /// <param name="certif"></param>
    /// <param name="signState"></param>
    /// <returns></returns>
    public delegate CertSk QueryAdditionalKeyWithCert(CertDS.CERTIFDataTable certif, DocSignState signState);
    /// <summary>
    /// QueryAdditionalKeyWithCertByInfo.
    /// </summary>
    /// <param name="certif"></param>
    /// <param name="signInfo"></param>
    /// <returns></returns>
    public delegate CertSk QueryAdditionalKeyWithCertByInfo(CertDS.CERTIFDataTable certif, SignInfo signInfo);
    /// <summary>
    /// GetKeyByAnotherCertKey.
    /// </summary>
    /// <param name="certTable"></param>
    /// <param name="certType"></param>
    /// <returns></returns>
    public delegate CertSk GetKeyByAnotherCertKey(CertDS.CERTIFDataTable certTable, DocSignState certType);
    /// <summary>
    /// QueryDecryptKey.
    /// </summary>
    /// <param name="certif"></param>
    /// <param name="certSk"></param>
    /// <param name="ignoreCurrentFiles"></param>
    /// <returns></returns>
    public delegate bool QueryDecryptKey(CertDS.CERTIFDataTable certif, out List<CertSk> certSk, ref bool ignoreCurrentFiles);
    /// <summary>
    /// ShowFormAbsentIPNDelegate.
    /// </summary>
    /// <param name="docNames"></param>
    /// <param name="caption"></param>
    public delegate void ShowFormAbsentIPNDelegate(List<string> docNames, string caption);

    /// <summary>
    /// QueryDocResponse.
    /// </summary>
    /// <param name="signInfo"></param>
    /// <param name="responseAccept"></param>
    /// <param name="responseText"></param>
    /// <returns></returns>
    public delegate bool QueryDocResponse(SignInfo signInfo, out bool responseAccept, out string responseText);

    /// <summary>
    /// QueryAutoProcParamsDelegate.
    /// </summary>
    /// <param name="assemblyName"></param>
    /// <param name="typeName"></param>
    /// <param name="paramNames"></param>
    /// <returns></returns>
    public delegate Dictionary<string, string> QueryAutoProcParamsDelegate(string assemblyName, string typeName, string[] paramNames);
    /// <summary>
    /// QueryUserSaveFileDelegate.
    /// </summary>
    /// <param name="initialDirectory"></param>
    /// <param name="fileName"></param>
    /// <param name="title"></param>
    /// <param name="checkPathExists"></param>
    /// <returns></returns>
    public delegate string QueryUserSaveFileDelegate(string initialDirectory, string fileName, string title, bool checkPathExists);

    /// <summary>
    /// QueryFolderFromUserDelegate.
    /// </summary>
    /// <returns></returns>
    public delegate string QueryFolderFromUserDelegate();
#region Для КВТ 426 МФУ
    /// <summary>
    /// GetWarnMessageDelegate.
    /// </summary>
    /// <returns></returns>
    public delegate string GetWarnMessageDelegate();
    /// <summary>
    /// GetWarnMessageRetDelegate.
    /// </summary>
    /// <returns></returns>
    public delegate string GetWarnMessageRetDelegate();
    /// <summary>
    /// ParseMFU426KvtDelegate.
    /// </summary>
    /// <param name="kvtText"></param>
    /// <param name="recordErrors"></param>
    /// <param name="fileParseErrors"></param>
    /// <param name="fileParseErrorText"></param>
    /// <returns></returns>
    public delegate string ParseMFU426KvtDelegate(string kvtText, out List<RecordError> recordErrors, out int fileParseErrors, out string fileParseErrorText);
    /// <summary>
    /// GetRefBookRecordDelegate.
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="num"></param>
    /// <param name="lblDict"></param>
    /// <returns></returns>
    public delegate Dictionary<string, object> GetRefBookRecordDelegate(DataTable dt, string num, string lblDict);
#endregion
    /// <summary>
    /// ResolvePartnerInfoMismatchDelegate.
    /// </summary>
    /// <param name="resolvePartnerFormParams"></param>
    public delegate void ResolvePartnerInfoMismatchDelegate(ResolvePartnerFormParams resolvePartnerFormParams);

    /// <summary>
    /// GetUserConfigDelegate.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public delegate Dictionary<string, string> GetUserConfigDelegate(string name);
    /// <summary>
    /// SaveUserConfigDelegate.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="config"></param>
    public delegate void SaveUserConfigDelegate(string name, Dictionary<string, string> config);

    /// <summary>
    /// SetPercentDelegate.
    /// </summary>
    /// <param name="percent"></param>
    public delegate void SetPercentDelegate(int percent);
  }
}
