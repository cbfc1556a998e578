/*
 * Defines the key enums that name the individual settings of each auto-processing job, plus the
 * export formats and one internal export-kind enum. Most members take implicit values counting
 * from 0 in declaration order, so inserting or reordering members shifts every later value. A name
 * shared by several enums does not share a value: AutoExportDocuments is 12 in
 * AutoSendToDPAPropEnum, 14 in AutoSendToContPropEnum and 10 in AutoSendPDFMailPropEnum. Keys
 * therefore cannot be cast from one enum to another.
 */
namespace ZvitShared.AutomaticProcessing.Settings
{
    /// <summary>
    /// Has 31 members valued 0 to 30; the trailing comma after ExportSplitDocsIntoFolders is
    /// allowed in C# and adds no member.
    /// </summary>
    public enum ProcessIncomingDocumentsPropEnum
    {
        DateBeg,
        DateEnd,
        SendGovQuery,
        MergeIntoSingleDocument,
        IgnoreWithKvt,
        AddrBookId,
        AllDocuments,
        UseDateBeg,
        UseDateEnd,
        RcvCertSerial,
        Export,
        ExportPath,
        ExportERPN,
        ExportPartner,
        ExportType,
        DocTypes,
        ExportGNAUPath,
        ExportGNAUEnabled,
        UseNewDBFExportFormat,
        ExportGNAURegisteredOnly,
        CharCodes,
        MergePDFIntoSingleFile,
        AutoAccept,
        JsonAutoAcceptModel,
        AutoAcceptDelay,
        AutoAcceptDelayDays,
        ExportAddDocProt,
        ExportAddDocAttach,
        SendExciseSecondCopy,
        ExportAddPartnerID,
        ExportSplitDocsIntoFolders,
    }

    /// <summary>
    /// Five formats run from DBF = 0 through PDFPlusP7S = 4, so DBF is the default value of an
    /// unset field of this type.
    /// </summary>
    public enum AutoExportFormatType
    {
        DBF,
        GNAUXml,
        NativeXmlPlusPDF,
        PDFWithSigns,
        PDFPlusP7S
    }

    public enum RegLimQryProcEnum
    {
        Charcodes,
        AllAccounts,
        Accnums,
        Export,
        ExportPath,
        GovAddrDPA,
        ItemActivationStartTime,
        Periodical,      
        Repeat,
        PDVOperations,
    }

    /// <summary>
    /// PartnerGroups (6) and PartnGroups (9) are separate members with different values, so the two
    /// are not interchangeable.
    /// </summary>
    public enum AutoSendPDFMailPropEnum
    {
        ActivationHours,
        RstStartDate,
        RecieverEmail,
        DocTypes,
        NextActivation,
        LastActivation,
        PartnerGroups,
        DocRoutes,
        Stt,
        PartnGroups,
        AutoExportDocuments,
        UseDateBeg,
        SendImmideatly,
        ExcludedDocStatuses,
        DocStatuses,
        /// <summary>Список Subject/Issuer Сert.SerialNumber одобренных для отправки подписей</summary>
        SelectedSigns,
        PrintSignInfo
    }

    /// <summary>
    /// Has 36 keys valued 0 to 35. CheckRegNakl is 27 here but 10 in AutoSendToContPropEnum, while
    /// UseOnlyStampKey (24) and UseNewDBFExportFormat (28) happen to match in both.
    /// </summary>
    public enum AutoSendToDPAPropEnum
    {
        GovAddrBookId,
        NaklRstStartDate,
        NaklRstEndDate,
        NaklRstSum,
        NaklRstUsers,
        NaklRstCheckDoc,
        NaklRstRecMailDocCounter,
        NaklRstAllDate,
        NaklRstToERPN,
        ContNums,
        DocCopies,
        CheckPtnNDSStt,
        AutoExportDocuments,
        AutoExportPath,
        AutoExportType,
        UseDateBeg,
        UseDateEnd,
        ExcludedDocStatuses,
        IncludedDocStatusGroup,
        UseFolders,
        SendEmulatingExportPath,
        LastCount,
        CanSendAgain,
        SendAgainInterval,
        UseOnlyStampKey,
        SendEDKCheckedOnly,
        ReplacePartnerWithEDKData,
        CheckRegNakl,
        UseNewDBFExportFormat,
        DocTypes,
        Notation,
        CheckNotation,
        CheckRegDelay,
        MaxRegDelay,
        GetAdd2ByMetroRules,
        Add2CorrReason
    }

    /// <summary>
    /// Has 35 keys valued 0 to 34, including export flags for partner IDs, folder splitting,
    /// protocols and attachments that AutoSendToDPAPropEnum lacks.
    /// </summary>
    public enum AutoSendToContPropEnum
    {
        RstStartDate,
        RstEndDate,
        DocTypes,
        RstUser,
        RstSendOnlyReg,
        RstAllDate,
        RstRecMailDocCounter,
        SelContInv,
        PartnWithActLic,
        CheckPtnNDSStt,
        CheckRegNakl,
        PartnNums,
        PartnGroups,
        NaklRstToERPN,
        AutoExportDocuments,
        AutoExportPath,
        AutoExportType,
        AutoExportAddPartnerID,
        AutoExportSplitDocsIntoFolders,
        AutoExportAddDocProtocol,
        AutoExportAddDocAttachment,
        UseDateBeg,
        UseDateEnd,
        ExcludedDocStatuses,
        UseOnlyStampKey,
        SendEDKCheckedOnly,
        ReplacePartnerWithEDKData,
        IncludedDocStatusGroup,
        UseNewDBFExportFormat,
        RstSendOnlyRegRK,
        Notation,
        CheckNotation,
        CreateExciseSecondCopy,
        GetAdd2ByMetroRules,
        Add2CorrReason
    }

    #region InnerTypes

    /// <summary>
    /// Values are explicit and start at 1, so a default-initialised field holds 0, which names no
    /// member. Both is 3, the sum of Gov (1) and Ptn (2), and GNAU is 4. With no access modifier
    /// shown, the type is usable only inside this assembly.
    /// </summary>
    internal enum AutoExpKind
    {
        Gov = 1,
        Ptn = 2,
        Both = 3,
        GNAU = 4
    }
    #endregion

    public enum CommonSettingsEnum
    {
        AutoProcInterval,
        ReceiveEmail,
        SendOnlyWithCorrectPartners,
        ReplacePartnerData,
        SetERPNProp,
        ThrdCnt,
        ReceiveEmailCertAll
    }

    public enum AutoExportERPDocPropEnum
    {
        ExportDocument,
        SendStatus,
        ERPGuid,
        DocTypesString
    }

    /// <summary>
    /// Has 14 keys valued 0 to 13, with two separate start-date keys: RstStartDate (9) and
    /// RstStartDateSMKOR (11).
    /// </summary>
    public enum AutoComparERPNSett
    {
        GovAddrBookId,
        SendReqForDate,
        CntForDate,
        SendReqForList,
        SendReqByAnsw,
        SendReqSMKOR,
        CntForList,
        SendAgain,
        TimeInterval,
        RstStartDate,
        RstEndDate,
        RstStartDateSMKOR,
        UseDateBeg,
        UseDateEnd
    }

    public enum AutoImpBankStatements
    {
        ImportDirNameState,
        ImportDirErrorState,
        ImportDirOkState,
        TempCharcode,
        ImportFromDir,
        TempGUID,
        TempOwnerEDRPOU
    }

    /// <summary>
    /// Has 17 keys valued 0 to 16. TempCharcode (13), TempGUID (14) and TempOwnerEDRPOU (15) also
    /// appear in AutoImpBankStatements, where they are 3, 5 and 6.
    /// </summary>
    public enum AutoImpFromDiskPropEnum
    {
        ImportDirName,
        ImportErrorDirName,
        RecalcNakl,
        SaveImportedDocs,
        ImportedDocsDirName,
        CheckDuplNakl,
        NaklRstToERPN,
        ServerImportDir,
        ImportAtt,
        ImportAttDirName,
        ImportAttErrorDirName,
        SaveImportedAttDocs,
        ImportedAttDocsDirName,
        TempCharcode,
        TempGUID,
        TempOwnerEDRPOU,
        ConvertSpecSymbols
    }

    /// <summary>
    /// Has 11 keys valued 0 to 10: seven government address keys, a start and end date, and a
    /// notation check flag with its text.
    /// </summary>
    public enum AutoSendComRepPropEnum
    {
        GovAddrDPA,
        GovAddrStat,
        GovAddrPFU,
        GovAddrDCZ,
        GovAddrFSS,
        GovAddrMERTU,
        GovAddrKMDA,
        DateStart,
        DateEnd,
        CheckNotation,
        Notation
    }

}
