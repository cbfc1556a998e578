/*
 * Collects shared delegate, enum and constant-caption types used across document handling,
 * sending, printing and PDF export. Enums with explicit values starting at 1 leave 0 unnamed, and
 * 0 is what a default-initialised field of those types holds.
 */
using System;

using ZvitInterface;
using ZvitShared.MailFiltering;
using ZvitData;
using ZvitShared.Mechanics;
using System.Windows.Forms;
using ZvitShared.Mechanics.AutomaticProcessing.Services;
using ZvitShared.MailFiltering.Filters;

namespace ZvitShared.Helpers
{
    public delegate void ActionTextReceiveDelegate(string caption, string actions);

    public enum RefreshEventKind
    {
        UnreadedStatusesChanged,
        MessagesReceived,
        DocumentsRouteSwitched,
        DocumentCopied,
        PersSprUpdated,
        DocumentImported,
        FieldsValueChanged
    }
    
    /// <summary>
    /// Each member is a distinct bit, so options combine with |. For example, MSG | KVT2 is 0x5,
    /// and None (0) means no extra info.
    /// </summary>
    [Flags]
    public enum PrintDocAddInfo
    {
        None = 0,
        MSG = 0x1,
        KVT1 = 0x2,
        KVT2 = 0x4,
        PrintVarOriginal = 0x8,
        PrintVarCopy = 0x10,
        KVT3 = 0x20,

    }

    public enum SpecOpUse
    {
        NoUseMail = 0,
        YesUseDirect = 1,
        YesUseMail = 2,
        SendDirectErr = 3 
    }

    /// <summary>
    /// NotPrint is -1, so None takes the implicit value 0, the next value after -1. Partner and Gov
    /// are then set explicitly to 1 and 2.
    /// </summary>
    public enum PdfKvtPrintType
    {
        NotPrint = -1,
        None,
        Partner = 1,
        Gov = 2
    }

    public enum ContinualtionType
    {
        None,
        SendDPA,
        SendNaklPartner,
        SendRtfDoc,
        SendRtfRpl,
        SendNaklSpecOpRpl,
        SendNaklSwinedRpl
    }

    public enum SendOrgCardRes
    {
        OK = 1,
        Cancel,
        NetError
    }

    public enum BackgroundImportType
    {
        Undef,
        RDAutoproc
    }

    public enum SDOConnectErrKind
    {
        ErrWebException = 1,
        ErrServiceNotAvailable,
        ErrUniCryptMakeBlockError,
        ErrUnknown
    } 

    /// <summary>
    /// Values are implicit, 0 to 4; Undefined is 0 and is therefore the default of an unset field.
    /// </summary>
    public enum PQSendStatus
    {
        Undefined,
        SentDirect,
        SendErrors,
        NotSent,
        SentByMail
    }

    /// <summary>Вид ошибки, возникшей при экспорте PDF файлов</summary>
    public enum PdfExportErrorKind
    {
        /// <summary>Ошибки нет</summary>
        None,
        /// <summary>На целевом диске не хватает место</summary>
        NoRequiredSpace,
        /// <summary>Ошибка доступа к файлу - разлчные причины</summary>
        AccessError,
        /// <summary>Путь слишком длинный</summary>
        LongPath,
    }

    /// <summary>
    /// Ukrainian status captions for the start, the successful end and the failed end of automatic
    /// PDF export.
    /// </summary>
    public static class PdfExportStateCaptions
    {
        public const string AutoExportPdfStarted = "Розпочато автоматичний експорт в PDF";
        public const string AutoExportPdfEnded = "Автоматичний експорт в PDF завершено успішно";
        public const string AutoExportPdfFailed = "Автоматичний експорт в PDF завершено з помилками";
    }
}
