using ZvitData;
using ZvitInterface;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Параметры отправки
    /// </summary>
   public class SendParams
    {
        /// <summary>
        /// Only the constructor taking a SendRecipientList sets this field; the block-list
        /// constructors leave it null.
        /// </summary>
        private Mailer.SendRecipientList _SendRecipients;
        private Mailer.SendBlockRecipientList _SendBlockRecipientss;
        private Mailer.SendBlockRecipientList _SendBlockMultisided;
        private MailAddrType _AddrType;
        /// <summary>
        /// Defaults to true, so a view refresh happens unless a caller clears it for bulk sends or
        /// receipt sends.
        /// </summary>
        private bool _RefreshView = true;
        public SendParams(Mailer.SendRecipientList docSignIds, MailAddrType addrType)
        {
            _SendRecipients = docSignIds;
            _AddrType = addrType;
        }

        /// <summary>
        /// Leaves SendRecipients and SendBlockMultisided null, so readers must check which list was
        /// supplied.
        /// </summary>
        public SendParams(Mailer.SendBlockRecipientList docSignIds, MailAddrType addrType)
        {
            _SendBlockRecipientss = docSignIds;
            _AddrType = addrType;
        }

        /// <summary>
        /// Only this constructor fills SendBlockMultisided; the property has no setter, so it
        /// cannot be set later.
        /// </summary>
        public SendParams(Mailer.SendBlockRecipientList docSignIds, Mailer.SendBlockRecipientList docSignIdMultisided, MailAddrType addrType)
        {
            _SendBlockRecipientss = docSignIds;
            _SendBlockMultisided = docSignIdMultisided;
            _AddrType = addrType;
        }

        public Mailer.SendRecipientList SendRecipients
        {
            get { return _SendRecipients; }
            set { _SendRecipients = value; }
        }

        public Mailer.SendBlockRecipientList SendBlockRecipients
        {
            get { return _SendBlockRecipientss; }
            set { _SendBlockRecipientss = value; }
        }

        /// <summary>
        /// Null for instances built by the other two constructors.
        /// </summary>
        public Mailer.SendBlockRecipientList SendBlockMultisided
        {
            get { return _SendBlockMultisided; }
        }
        /// <summary>
        /// Отправляется почта или доступ через СО
        /// </summary>
        public MailAddrType AddrType
        {
            get { return _AddrType; }
            set { _AddrType = value; }
        }
        /// <summary>
        /// id Квитанции, на которую отправляется ответ.
        /// </summary>
        public string RcvId { get; set; }
        /// <summary>
        /// Содержит ли отправляемое письмо окончательный ответ
        /// </summary>
        public bool IsFinalAnsw { get; set; }
        /// <summary>
        /// Дополнительный заголовок
        /// </summary>
        public ZvitInterface.Mail.MailHeader AddHdr { get; set; }
        /// <summary>
        /// Признак "Скрыть сообщения окон." при подписании ЭП
        /// </summary>
        public bool HideMsgBoxes { get; set; }
        /// <summary>
        /// Is Ответ на запрос МГУ?
        /// </summary>
        public bool IsSOAnsw { get; set; }
        /// <summary>
        /// Отправлять подробный список полнах документов 
        /// </summary>
        public bool SendOkDetailedList { get; set; }

        public bool HideResultSendMsgBox { get; set; }
        /// <summary>
        /// Enable SO
        /// </summary>
        public bool SoEnabled { get; set; }
        /// <summary>
        /// ByRef, Счетчики для процесса отправки
        /// </summary>
        public SendingMsgCounters Counters { get; set; }
        /// <summary>
        /// Параметры почтового сервера из почтовой адресной книги
        /// </summary>
        public MailAddrBookDS.MAILSERVERSRow MailSettings { get; set; }
        /// <summary>
        /// Local Folder for Export
        /// </summary>
        public FolderExportCounters FolderExportCounters { get; set; }
        /// <summary>
        /// Если Массовая отправка то RefreshView = false 
        /// Если отправка квитанций то RefreshView = false
        /// </summary>
        public bool RefreshView
        {
            get { return _RefreshView; }
            set { _RefreshView = value; }
        }

        public bool UseCadesCrypt { get; set; }

        public bool DontSetStatuses { get; set; }

        public int SDocType { get; set; }

        public bool Multisided { get; set; }
    }
}
