using System;
using System.Collections.Generic;
using System.Text;
using ZvitInterface;
using ZvitInterface.DocFlow;
using ZvitShared.Helpers;
using ZvitShared.Resource;

namespace ZvitShared.AutomaticProcessing.Settings
{
    /// <summary>
    /// Настройки автоматических расчетов при отправке в ДПА (конструктор, секция AI)
    /// </summary>
    public class AutoSendToDPASett : AutoProcItemSettBase, IAutoExpParamProvider, IPartnerSettingsProvider
    {
        /// <summary>
        /// All values are stored as properties keyed by AutoSendToDPAPropEnum. Several members
        /// below use AutoSendToContPropEnum keys instead, so those values sit under the other
        /// enum's keys.
        /// </summary>
        public AutoSendToDPASett(Ctx context)
            : base(typeof(AutoSendToDPAPropEnum), context)
        {
        }

        /// <summary>
        /// Id записи в адресной книге контролирующих органов, которая будет заменять данные о получателе
        /// </summary>
        public long GovAddrBookId
        {
            // When nothing is stored the result is -1, not 0, so callers can tell that no address
            // book entry is chosen.
            get { return this.GetLongValue(AutoSendToDPAPropEnum.GovAddrBookId) ?? -1; }
            set { SetPropValue(AutoSendToDPAPropEnum.GovAddrBookId, value); }
        }

        /// <summary>
        /// Период выписки накладных начало
        /// </summary>
        public DateTime RstStartDate
        {
            get
            {
                // When no start date is stored the period is open at the start, using
                // DateTime.MinValue.
                var dt = this.GetDateTimeValue(AutoSendToDPAPropEnum.NaklRstStartDate);
                return dt.HasValue ? dt.Value : DateTime.MinValue;
            }
            set { SetPropValue(AutoSendToDPAPropEnum.NaklRstStartDate, value); }
        }

        /// <summary>
        /// Период выписки накладных конец
        /// </summary>
        public DateTime RstEndDate
        {
            get
            {
                var dtVal = this.GetDateTimeValue(AutoSendToDPAPropEnum.NaklRstEndDate);
                if (dtVal == null)
                    return DateTime.MaxValue;
                // Year 1 is treated as an unset end date, so DateTime.MinValue stored here opens
                // the period at the end with DateTime.MaxValue.
                return dtVal.Value.Year == 1 ? DateTime.MaxValue : dtVal.Value;
            }
            set { SetPropValue(AutoSendToDPAPropEnum.NaklRstEndDate, value); }
        }

        /// <summary>
        /// Булево значение включения все даты
        /// </summary>
        public bool RstAllDate
        {
            get
            {
                // The getter always returns false and the setter discards its value, so this flag
                // never reaches storage.
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Проверка состояния плательщика НДС
        /// </summary>
        public bool CheckNDSPayerStt
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.CheckPtnNDSStt) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.CheckPtnNDSStt, value); }
        }

        /// <summary>
        /// Минимальная сумма накладной
        /// </summary>
        public decimal NaklRstSum
        {
            get { return this.GetDecimalValue(AutoSendToDPAPropEnum.NaklRstSum) ?? 0; }
            set { SetPropValue(AutoSendToDPAPropEnum.NaklRstSum, value); }
        }

        /// <summary>
        /// Группы контрагентов
        /// </summary>
        public List<long> PartnerGroups
        {
            get
            {
                // The stored form is ids joined by ';', for example "3;17;42". Empty pieces are
                // skipped, so ";;5;" gives [5] and a missing value gives an empty list. A piece
                // that is not a number makes Convert.ToInt64 throw.
                string Val = GetStringValue(AutoSendToDPAPropEnum.ContNums);
                if (Val == null)
                    Val = ""; string[] Ids = Val.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<long> Ret = new List<long>();
                foreach (string Id in Ids)
                    Ret.Add(Convert.ToInt64(Id));
                return Ret;
            }
            set
            {
                // Writes the ids in list order with ';' between them and no trailing separator,
                // matching what the getter splits. An empty list stores an empty string.
                StringBuilder b = new StringBuilder();
                for (int i = 0; i < value.Count; i++)
                {
                    if (i > 0)
                        b.Append(";");
                    b.Append(value[i].ToString());
                }
                SetPropValue(AutoSendToDPAPropEnum.ContNums, b.ToString());
            }
        }

        /// <summary>
        /// Список логинов пользователей, для которых должен выполняться поиск первых неподписанных накладных
        /// </summary>
        public string NaklRstUsers
        {
            get { return GetStringValue(AutoSendToDPAPropEnum.NaklRstUsers) ?? ""; }
            set { SetPropValue(AutoSendToDPAPropEnum.NaklRstUsers, value); }
        }


        /// <summary>
        /// Holds a comma-separated string. DocCopiesList splits it on ','.
        /// </summary>
        public string DocCopies
        {
            get { return GetStringValue(AutoSendToDPAPropEnum.DocCopies) ?? ""; }
            set { SetPropValue(AutoSendToDPAPropEnum.DocCopies, value); }
        }

        public List<string> DocCopiesList
        {
            get
            {
                var ret = new List<string>();
                // Pieces are not trimmed, so "a, b" gives "a" and " b".
                var st = DocCopies;
                if (!string.IsNullOrEmpty(st))
                    ret.AddRange(st.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                return ret;
            }
        }

        public List<string> NaklRstUsersList
        {
            get
            {
                var ret = new List<string>();
                // The stored value is a comma-separated login list. Empty pieces are dropped, and
                // a missing value gives an empty list.
                var st = NaklRstUsers;
                if (!string.IsNullOrEmpty(st))
                    ret.AddRange(st.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                return ret;
            }
        }

        /// <summary>
        /// Проверять наличие 1 экземпляра при выборке записей для поиска первых неподписанных накладных
        /// </summary>
        public bool NaklRstCheckDoc
        {
            // When unset this defaults to true, unlike most flags here.
            get { return GetBoolValue(AutoSendToDPAPropEnum.NaklRstCheckDoc) ?? true; }
            set { SetPropValue(AutoSendToDPAPropEnum.NaklRstCheckDoc, value); }
        }

        /// <summary>
        /// Флаг выгрузки расходных накладных в ЕРПН
        /// </summary>
        public bool NaklRstToERPN
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.NaklRstToERPN) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.NaklRstToERPN, value); }
        }

        /// <summary>
        /// Автоматический экспорт документов
        /// </summary>
        public bool AutoExportDocuments
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.AutoExportDocuments) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.AutoExportDocuments, value); }
        }

        /// <summary>
        /// Место сохранения экспортированных документов
        /// </summary>
        public string AutoExportPath
        {
            // May return null. LoadAppSettings overwrites this from the server export path.
            get { return GetStringValue(AutoSendToDPAPropEnum.AutoExportPath); }
            set { SetPropValue(AutoSendToDPAPropEnum.AutoExportPath, value); }
        }

        /// <summary>
        /// Формат экспортированных документов
        /// </summary>
        public AutoExportFormatType AutoExportType
        {
            // When unset the stored value is 0, cast to AutoExportFormatType.
            get { return (AutoExportFormatType)(GetIntValue(AutoSendToDPAPropEnum.AutoExportType) ?? 0); }
            set { SetPropValue(AutoSendToDPAPropEnum.AutoExportType, (int)value); }
        }

        /// <summary>
        /// Extend filename to id and register date
        /// </summary>
        public bool AutoExportAddPartnerID
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportAddPartnerID) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportAddPartnerID, value); }
        }

        /// <summary>
        /// Splits documents into folders by status
        /// </summary>
        public bool AutoExportSplitDocsIntoFolders
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportSplitDocsIntoFolders) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportSplitDocsIntoFolders, value); }
        }

        public bool AutoExportAddDocProt
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportAddDocProtocol) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportAddDocProtocol, value); }
        }

        public bool AutoExportAddDocAttach
        {
            get { return GetBoolValue(AutoSendToContPropEnum.AutoExportAddDocAttachment) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.AutoExportAddDocAttachment, value); }
        }

        /// <summary>
        /// Начальная дата периода обработки накладных
        /// </summary>
        public bool UseDateBeg
        {
            // When unset the start date is used by default and the end date is not, so the period
            // is open-ended at the end.
            get { return GetBoolValue(AutoSendToDPAPropEnum.UseDateBeg) ?? true; }
            set { SetPropValue(AutoSendToDPAPropEnum.UseDateBeg, value); }
        }

        /// <summary>
        /// Конечная дата периода обработки накладных
        /// </summary>
        public bool UseDateEnd
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.UseDateEnd) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.UseDateEnd, value); }
        }

        /// <summary>
        /// Используем разделение на каталоги по статусам
        /// </summary>
        public bool UseFolders
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.UseFolders) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.UseFolders, value); }
        }

        /// <summary>
        /// Количество
        /// В колонку последнее записывается сколько нашло и обработало накладных
        /// </summary>
        public int LastCount
        {
            get { return GetIntValue(AutoSendToDPAPropEnum.LastCount) ?? 0; }
            set { SetPropValue(AutoSendToDPAPropEnum.LastCount, value); }
        }

        /// <summary>
        /// Путь к папке с файлами для эмуляции ответов ДПА
        /// </summary>
        public string SendEmulatingExportPath
        {
            get { return GetStringValue(AutoSendToDPAPropEnum.SendEmulatingExportPath); }
            set { SetPropValue(AutoSendToDPAPropEnum.SendEmulatingExportPath, value); }
        }

        /// <summary>
        /// Статусы накладных, которые не нужно отправлять в НК
        /// </summary>
        public DocStatus[] ExcludedDocStatuses
        {
            get
            {
                // A missing or empty value gives null, not an empty array, so callers must check
                // for null. Values are ';'-separated integers, for example "2;5".
                var val = GetStringValue(AutoSendToContPropEnum.ExcludedDocStatuses);
                if (string.IsNullOrEmpty(val))
                    return null;
                var statuses = new List<DocStatus>();
                foreach (var s in val.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    statuses.Add((DocStatus)Convert.ToInt16(s));
                return statuses.ToArray();
            }
            set
            {
                if (value == null)
                {
                    // null is stored as an empty string, which the getter reads back as null.
                    SetPropValue(AutoSendToContPropEnum.ExcludedDocStatuses, string.Empty);
                    return;
                }
                var b = new StringBuilder();
                for (int i = 0; i < value.Length; i++)
                {
                    if (i > 0)
                        b.Append(";");
                    // Each status is written as its integer value so the getter can cast it back.
                    b.Append((int)value[i]);
                }
                SetPropValue(AutoSendToContPropEnum.ExcludedDocStatuses, b.ToString());
            }
        }

        public bool CanSendAgain
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.CanSendAgain) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.CanSendAgain, value); }
        }

        public int SendAgainInterval
        {
            // When unset the interval defaults to 1.
            get { return GetIntValue(AutoSendToDPAPropEnum.SendAgainInterval) ?? 1; }
            set { SetPropValue(AutoSendToDPAPropEnum.SendAgainInterval, value); }
        }

        public bool UseOnlyStampKey
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.UseOnlyStampKey) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.UseOnlyStampKey, value); }
        }

        public bool SendEDKCheckedOnly
        {
            get { return GetBoolValue(AutoSendToContPropEnum.SendEDKCheckedOnly) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.SendEDKCheckedOnly, value); }
        }

        public bool ReplacePartnerWithEDKData
        {
            get { return GetBoolValue(AutoSendToContPropEnum.ReplacePartnerWithEDKData) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.ReplacePartnerWithEDKData, value); }
        }

        public List<int> IncludedDocStatusGroups
        {
            get
            {
                // Unlike ExcludedDocStatuses, this list is ','-separated. An empty or missing
                // value gives null rather than an empty list.
                var val = GetStringValue(AutoSendToDPAPropEnum.IncludedDocStatusGroup);
                if (string.IsNullOrEmpty(val))
                    return null;
                string[] ss = val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<int> ii = new List<int>();
                foreach (string s in ss)
                    ii.Add(Convert.ToInt32(s));
                return ii;
            }
            set
            {
                // null is stored as an empty string, so it reads back as null. An empty list is
                // passed to NaklFunction.GetJoinedVals.
                var val = value == null ? string.Empty : NaklFunction.GetJoinedVals(value);
                SetPropValue(AutoSendToDPAPropEnum.IncludedDocStatusGroup, val);
            }
        }

        /// <summary>
        /// Реєстрація (проста ЕЦП) вихідних накладних перед відправкою
        /// </summary>
        public bool CheckRegNakl
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.CheckRegNakl) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.CheckRegNakl, value); }
        }

        /// <summary>
        /// Список типов документов для отправки. В строке через запятую.
        /// </summary>
        public List<SDoc> DocTypes
        {
            get
            {
                var val = GetStringValue(AutoSendToDPAPropEnum.DocTypes);
                // Same ','-separated integer form as IncludedDocStatusGroups. An empty value gives
                // null.
                if (string.IsNullOrEmpty(val))
                    return null;
                string[] ss = val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<SDoc> ii = new List<SDoc>();
                foreach (string s in ss)
                    ii.Add((SDoc)Convert.ToInt32(s));
                return ii;
            }
            set
            {
                // Both null and an empty list store an empty string, so either reads back as null.
                if (value == null || value.Count == 0)
                {
                    SetPropValue(AutoSendToDPAPropEnum.DocTypes, string.Empty);
                    return;
                }
                var b = new StringBuilder();
                for (int i = 0; i < value.Count; i++)
                {
                    if (i > 0)
                        b.Append(',');
                    b.Append((int)value[i]);
                }
                SetPropValue(AutoSendToDPAPropEnum.DocTypes, b.ToString());
            }
        }

        /// <summary>
        /// Использовать новый формат [ДатаЭкспорта]_Rozrah.dbf (раньше был [ДатаЭкспорта].dbf)
        /// </summary>
        public bool UseNewDBFExportFormat
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.UseNewDBFExportFormat) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.UseNewDBFExportFormat, value); }
        }

        /// <summary>
        /// Загрузка пришедших значений
        /// </summary>
        public override void LoadAppSettings(bool throwIfError)
        {
            // Server paths are read for both folders at once. The export path is assigned even
            // when it is missing, so AutoExportPath may become null.
            IAPServiceControl control = ObjHelper.APControl;
            var paths = control.GetPaths(new List<LocalPathType>() { LocalPathType.TXTFilesExportSendDir, LocalPathType.TXTFilesExportDir });
            string path;
            paths.TryGetValue(LocalPathType.TXTFilesExportDir, out path);
            AutoExportPath = path;
            // The export folder is checked only when throwIfError is set and automatic export is
            // on. Otherwise a missing or unwritable folder is accepted silently.
            if (throwIfError && AutoExportDocuments)
            {
                // The checks run in order: the path is set, then it exists, then it can be
                // written, so each message names the first failing condition.
                if (string.IsNullOrEmpty(path))
                    throw new Exception("Не заданий серверний шлях до каталогу експорту документів");
                else if (!control.CheckServerPathExists(LocalPathType.TXTFilesExportDir))
                    throw new FormattedException("Серверний шлях до каталогу експорту документів ({0}) не існує або відсутні права доступу до каталогу", paths[LocalPathType.TXTFilesExportDir]);
                else if (!control.CheckServerPathWriteAccess(LocalPathType.TXTFilesExportDir))
                    throw new FormattedException("Недостатньо прав для запису до каталогу експорту документів: ({0})", paths[LocalPathType.TXTFilesExportDir]);
            }

            // TryGetValue leaves path null if the key is absent, so the earlier value is not
            // carried over.
            paths.TryGetValue(LocalPathType.TXTFilesExportSendDir, out path);
            SendEmulatingExportPath = path;
            // Like the export folder check, this one runs only when throwIfError is set. With
            // UseFolders on, a missing or unwritable send folder then throws.
            if (throwIfError && UseFolders)
            {
                if (string.IsNullOrEmpty(path))
                    throw new Exception("Не заданий серверний шлях до каталогу збереження готових до відправки документів");
                else if (!control.CheckServerPathExists(LocalPathType.TXTFilesExportSendDir))
                    throw new FormattedException("Серверний шлях до каталогу збереження готових до відправки документів ({0}) не існує або відсутні права доступу до каталогу", paths[LocalPathType.TXTFilesExportSendDir]);
                else if (!control.CheckServerPathWriteAccess(LocalPathType.TXTFilesExportSendDir))
                    throw new FormattedException("Недостатньо прав для запису до каталогу збереження готових до відправки документів: ({0})", paths[LocalPathType.TXTFilesExportSendDir]);
            }
        }

        /// <summary>
        /// Примечание, автоматически добавляемое к отправляемым накладным
        /// </summary>
        public string Notation
        {
            get { return GetStringValue(AutoSendToContPropEnum.Notation); }
            set { SetPropValue(AutoSendToContPropEnum.Notation, value); }
        }

        /// <summary>
        /// Отправляем только накладные с дополнительной отметкой
        /// </summary>
        public bool CheckNotation
        {
            get { return GetBoolValue(AutoSendToContPropEnum.CheckNotation) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.CheckNotation, value); }
        }

        /// <summary>
        /// Отправляем только накладные с задержкой регистрации не больше указанного порога
        /// </summary>
        public bool CheckRegDelay
        {
            get { return GetBoolValue(AutoSendToDPAPropEnum.CheckRegDelay) ?? false; }
            set { SetPropValue(AutoSendToDPAPropEnum.CheckRegDelay, value); }
        }

        /// <summary>
        /// Порог задержки регистрации
        /// </summary>
        public int MaxRegDelay
        {
            // When unset the threshold is 0.
            get { return GetIntValue(AutoSendToDPAPropEnum.MaxRegDelay) ?? 0; }
            set { SetPropValue(AutoSendToDPAPropEnum.MaxRegDelay, value); }
        }

        /// <summary>
        /// Формирование тега «CAdd2» при отправке корректировочных накладных по особым правилам
        /// </summary>
        public bool GetAdd2ByMetroRules
        {
            get { return GetBoolValue(AutoSendToContPropEnum.GetAdd2ByMetroRules) ?? false; }
            set { SetPropValue(AutoSendToContPropEnum.GetAdd2ByMetroRules, value); }
        }

        /// <summary>
        /// Причина корректировки, если значение в справочнике причин корректировок в ЕРПН отсутствует
        /// </summary>
        public string Add2CorrReason
        {
            get { return GetStringValue(AutoSendToContPropEnum.Add2CorrReason); }
            set { SetPropValue(AutoSendToContPropEnum.Add2CorrReason, value); }
        }
    }

    /// <summary>
    /// Группа статусов накладных для выпадающего списка отправки в ДПА
    /// </summary>
    public class NaklSndStatusGroup
    {
        /// <summary>
        /// Наименование группы
        /// </summary>
        public string Name;

        /// <summary>
        /// Короткое наименование, для выпадающего списка
        /// </summary>
        public string SName;

        /// <summary>
        /// Список статусов отправки
        /// </summary>
        public List<DocSendStt> SendStatuses;

        /// <summary>
        /// Список статусов накладных, если необходимо. Если пустой - то любой, не равный статусу отправки = Отправлен(0)
        /// </summary>
        public List<NaklStatus> NaklStatuses;

        /// <summary>
        /// Список статусов документов, которые подходят для отправки. Задается для наладной и ее корректировок в отдельности. Если не задан - любой, кроме "Удален".
        /// Если статус накладной равен 1 и в списке статусов документов нет блокированных - то они добавляются автоматически.
        /// </summary>
        public List<DocStatus> Statuses;

        /// <summary>
        /// Номер появления в списке
        /// </summary>
        public int Num;

        public bool CanUseForSplittedSigning;
    }

    /// <summary>
    /// Навигатор стандартных статусов
    /// </summary>
    public class NaklStatusNav : List<NaklSndStatusGroup>
    {
        // Статусы документов, которые чаще всего при выборе необходимы
        private static List<DocStatus> CmnStatusList = new List<DocStatus> { DocStatus.Blocked, DocStatus.Normal, DocStatus.Imported, DocStatus.Valid };
        private int Num;

        /// <summary>
        /// Builds the fixed list of status groups in display order. The last two groups, registered
        /// in the ERPN and needing approval, are added only when isModeDPA is false.
        /// </summary>
        public NaklStatusNav(bool isModeDPA)
        {
            Add(new NaklSndStatusGroup() { Name = DocRst.PrepSttOne, SName = "Гот.", SendStatuses = new List<DocSendStt>() { DocSendStt.Unsent }, Statuses = new List<DocStatus>() { DocStatus.Normal } });
            Add(new NaklSndStatusGroup() { Name = DocRst.RstNavOne3, SName = "Вірн.", SendStatuses = new List<DocSendStt>() { DocSendStt.Unsent }, Statuses = new List<DocStatus>() { DocStatus.Valid } });
            Add(new NaklSndStatusGroup() { Name = DocRst.DocStt4, SName = "Імп.", SendStatuses = new List<DocSendStt>() { DocSendStt.Unsent }, Statuses = new List<DocStatus>() { DocStatus.Imported } });
            // Groups without a Statuses list here get the common status list in Add.
            Add(new NaklSndStatusGroup() { Name = DocRst.RstNav24, SName = "На підп. відп.", SendStatuses = new List<DocSendStt>() { DocSendStt.OtpSignedByWarehouseMan, DocSendStt.OtpWaitingNextSign }, });
            Add(new NaklSndStatusGroup() { Name = DocRst.RstNav6, SName = "На підп. бух.", SendStatuses = new List<DocSendStt>() { DocSendStt.OtpSignedByEmployee }, });
            Add(new NaklSndStatusGroup() { Name = DocRst.RstNav7, SName = "На підп. дир.", SendStatuses = new List<DocSendStt>() { DocSendStt.OtpSignedByBuh }, });
            Add(new NaklSndStatusGroup() { Name = DocRst.RstNavOne19, SName = "На підп. співр.", SendStatuses = new List<DocSendStt>() { DocSendStt.SignedByOthers }, });
            Add(new NaklSndStatusGroup() { Name = DocRst.RstNav8, SName = "На підп. печ.", SendStatuses = new List<DocSendStt>() { DocSendStt.OtpSignedByDir }, CanUseForSplittedSigning = true });
            // This group and the one registered in the ERPN share the same send statuses. They
            // differ only by the NaklStatuses filter of the latter.
            Add(new NaklSndStatusGroup() { Name = "Підписаний, очікує відправки", SName = "Очік. відпр.", SendStatuses = new List<DocSendStt>() { DocSendStt.Waiting, DocSendStt.NotFullSigned }, CanUseForSplittedSigning = true, });
            if (!isModeDPA)
            {
                Add(new NaklSndStatusGroup() { Name = NaklResource.InRstNav13, SName = "Зареєст. в ЄРПН", NaklStatuses = new List<NaklStatus>() { NaklStatus.Accepted }, SendStatuses = new List<DocSendStt>() { DocSendStt.Waiting, DocSendStt.NotFullSigned }, CanUseForSplittedSigning = true });
                Add(new NaklSndStatusGroup() { Name = DocFlowRes.DocNeedApprove, SName = DocFlowRes.DocNeedApprove, SendStatuses = new List<DocSendStt>() { DocSendStt.WaitingNeedApproval } });
            }
        }

        /// <summary>
        /// Добавление группы
        /// </summary>
        /// <param name="grp">Группа</param>
        public new void Add(NaklSndStatusGroup grp)
        {
            // Num counts up from zero per navigator instance, so the first group added gets 0 and
            // the order of Add calls fixes each group's position in the list.
            grp.Num = Num++;
            // A group with no statuses shares the single static CmnStatusList instance rather than
            // a copy, so every such group, in every navigator, points at the same list object.
            grp.Statuses = grp.Statuses == null || grp.Statuses.Count == 0 ? CmnStatusList : grp.Statuses;
            // Any group that accepts Normal also accepts Blocked. If Blocked is already present
            // nothing is added, so repeated Add calls never duplicate it.
            if (grp.Statuses.Contains(DocStatus.Normal) && !grp.Statuses.Contains(DocStatus.Blocked))
                grp.Statuses.Add(DocStatus.Blocked);
            // The base Add runs only after numbering and status defaults are applied, so every
            // stored group has Num and a non-empty Statuses list.
            base.Add(grp);
        }
    }

    /// <summary>
    /// Настройки автоматической обработки - общие
    /// </summary>
    public class CommonSettings : AutoProcItemSettBase
    {
        /// <summary>
        /// The thread count lives only in this field and is not stored through SetPropValue, so it
        /// is not kept with the other settings.
        /// </summary>
        private int _ThrdCnt;
        public CommonSettings(Ctx context)
            : base(typeof(CommonSettingsEnum), context)
        {
        }

        /// <summary>
        /// Интервал автоматической обработки 
        /// </summary>
        public int AutoProcInterval
        {
            // The value is stored as a long and narrowed to int. When unset it defaults to 900000.
            get { return (int?)this.GetLongValue(CommonSettingsEnum.AutoProcInterval) ?? 900000; }
            set { SetPropValue(CommonSettingsEnum.AutoProcInterval, value); }
        }

        /// <summary>
        /// Производить получение email
        /// </summary>
        public bool ReceiveEmail
        {
            // When unset, email receiving is on.
            get { return GetBoolValue(CommonSettingsEnum.ReceiveEmail) ?? true; }
            set { SetPropValue(CommonSettingsEnum.ReceiveEmail, value); }
        }

        /// <summary>
        /// Производить получение email квитанций  с подписями пользователей верховного АСЦ
        /// (файл квит. Err вида UF790114_Checksum_*.xml)
        /// </summary>
        public bool ReceiveEmailCertAll
        {
            get { return GetBoolValue(CommonSettingsEnum.ReceiveEmailCertAll) ?? false; }
            set { SetPropValue(CommonSettingsEnum.ReceiveEmailCertAll, value); }
        }

        /// <summary>
        /// Не отправлять накладные, у которых отсутствует хотя бы одно полное ИНН (основное или дополнительное)
        /// </summary>
        public bool SendOnlyWithCorrectPartners
        {
            // When unset this defaults to true, so invoices are held back unless the setting is
            // switched off.
            get { return GetBoolValue(CommonSettingsEnum.SendOnlyWithCorrectPartners) ?? true; }
            set { SetPropValue(CommonSettingsEnum.SendOnlyWithCorrectPartners, value); }
        }

        /// <summary>
        /// Заменять полные ИНН из адресной книги при отправке накладных
        /// </summary>
        public bool ReplacePartnerData
        {
            get { return GetBoolValue(CommonSettingsEnum.ReplacePartnerData) ?? false; }
            set { SetPropValue(CommonSettingsEnum.ReplacePartnerData, value); }
        }

        /// <summary>
        /// Обновлять статус документа, зарегистрированного в ЕРПН, полученный по email
        /// </summary>
        public bool SetERPNProp
        {
            // When unset, the ERPN status update is on.
            get { return GetBoolValue(CommonSettingsEnum.SetERPNProp) ?? true; }
            set { SetPropValue(CommonSettingsEnum.SetERPNProp, value); }
        }

        /// <summary>
        /// Количество потоков
        /// </summary>
        public int ThrdCnt { get { return _ThrdCnt; } set { _ThrdCnt = value; } }
    }
}
