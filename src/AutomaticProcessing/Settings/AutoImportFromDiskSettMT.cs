/*
 * Holds the settings for automatic document import from disk. Most properties are keyed by
 * AutoImpFromDiskPropEnum, and string getters return an empty string instead of null. The three
 * template properties reuse AutoImpBankStatements keys, although the base is given
 * AutoImpFromDiskPropEnum. LoadAppSettings fills the server-side directories from paths supplied
 * by ObjHelper.APControl: the import directory on every call, the save directory only when
 * SaveImportedDocs is on, and the error directory whenever one is returned. With throwIfError
 * false, none of its own checks raise, and whatever the lookups produced is stored, including
 * null.
 */
using ZvitInterface;
using System;
using System.Collections.Generic;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Settings
{
    /// <summary>
    /// Настройки автоматического импорта документов
    /// </summary>
    public class AutoImportFromDiskSettMT : AutoProcItemSettBase
    {
        /// <summary>
        /// The base receives AutoImpFromDiskPropEnum as the key enum for this class.
        /// </summary>
        public AutoImportFromDiskSettMT(Ctx context) : base(typeof(AutoImpFromDiskPropEnum), context) { }

        /// <summary>
        /// Каталог импорта
        /// </summary>
        public string ImpDirName { get { return GetStringValue(AutoImpFromDiskPropEnum.ImportDirName) ?? string.Empty; } set { SetPropValue(AutoImpFromDiskPropEnum.ImportDirName, value); } }

        /// <summary>
        /// Каталог импорта серверный
        /// </summary>
        public String ImportDirServer { get { return GetStringValue(AutoImpFromDiskPropEnum.ServerImportDir) ?? string.Empty; } set { SetPropValue(AutoImpFromDiskPropEnum.ServerImportDir, value); } }

        /// <summary>
        /// Каталог импорта с сообщениями об ошибке
        /// </summary>
        public string ImpErrorDirName { get { return GetStringValue(AutoImpFromDiskPropEnum.ImportErrorDirName) ?? string.Empty; } set { SetPropValue(AutoImpFromDiskPropEnum.ImportErrorDirName, value); } }

        /// <summary>
        /// Пересчитывать накладные
        /// </summary>
        public bool RecalcNakl { get { return GetBoolValue(AutoImpFromDiskPropEnum.RecalcNakl) ?? true; } set { SetPropValue(AutoImpFromDiskPropEnum.RecalcNakl, value); } }

        /// <summary>
        /// Сохранять импортированные документы
        /// </summary>
        public Boolean SaveImportedDocs { get { return GetBoolValue(AutoImpFromDiskPropEnum.SaveImportedDocs) ?? false; } set { SetPropValue(AutoImpFromDiskPropEnum.SaveImportedDocs, value); } }

        /// <summary>
        /// Каталог сохранения импортированных документов
        /// </summary>
        public String ImportedDocsDirName { get { return GetStringValue(AutoImpFromDiskPropEnum.ImportedDocsDirName) ?? string.Empty; } set { SetPropValue(AutoImpFromDiskPropEnum.ImportedDocsDirName, value); } }

        /// <summary>
        /// Выполнять проверку на дубли импортируемых накладных
        /// </summary>
        public Boolean CheckDuplNakl { get { return GetBoolValue(AutoImpFromDiskPropEnum.CheckDuplNakl) ?? true; } set { SetPropValue(AutoImpFromDiskPropEnum.CheckDuplNakl, value); } }

        /// <summary>
        /// Defaults to true when unset.
        /// </summary>
        public Boolean NaklRstToERPN { get { return GetBoolValue(AutoImpFromDiskPropEnum.NaklRstToERPN) ?? true; } set { SetPropValue(AutoImpFromDiskPropEnum.NaklRstToERPN, value); } }


        /// <summary>
        /// Импортировать вложения
        /// </summary>
        public Boolean ImpAtt { get { return GetBoolValue(AutoImpFromDiskPropEnum.ImportAtt) ?? false; } set { SetPropValue(AutoImpFromDiskPropEnum.ImportAtt, value); } }
        /// <summary>
        /// Каталог импорта вложений
        /// </summary>
        public string ImpAttDirName { get { return GetStringValue(AutoImpFromDiskPropEnum.ImportAttDirName) ?? string.Empty; } set { SetPropValue(AutoImpFromDiskPropEnum.ImportAttDirName, value); } }
        /// <summary>
        /// Каталог импорта с сообщениями об ошибке импорта вложений
        /// </summary>
        public string ImpAttErrorDirName { get { return GetStringValue(AutoImpFromDiskPropEnum.ImportAttErrorDirName) ?? string.Empty; } set { SetPropValue(AutoImpFromDiskPropEnum.ImportAttErrorDirName, value); } }
        /// <summary>
        /// Сохранять импортированные документы от вложений
        /// </summary>
        public Boolean SaveImportedAttDocs { get { return GetBoolValue(AutoImpFromDiskPropEnum.SaveImportedAttDocs) ?? false; } set { SetPropValue(AutoImpFromDiskPropEnum.SaveImportedAttDocs, value); } }
        /// <summary>
        /// Каталог сохранения импортированных документов от вложений
        /// </summary>
        public String ImportedAttDocsDirName { get { return GetStringValue(AutoImpFromDiskPropEnum.ImportedAttDocsDirName) ?? string.Empty; } set { SetPropValue(AutoImpFromDiskPropEnum.ImportedAttDocsDirName, value); } }

        /// <summary>
        /// These keys come from AutoImpBankStatements, not AutoImpFromDiskPropEnum, so they match
        /// the template keys in AutoImportFromDiskSettBS.
        /// </summary>
        public string TemplateCharcode { get { return GetStringValue(AutoImpBankStatements.TempCharcode) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.TempCharcode, value); } }

        public string TemplateGUID { get { return GetStringValue(AutoImpBankStatements.TempGUID) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.TempGUID, value); } }

        public string TemplateOwnerEDRPOU { get { return GetStringValue(AutoImpBankStatements.TempOwnerEDRPOU) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.TempOwnerEDRPOU, value); } }



        /// <summary>
        /// Special-symbol conversion defaults to off.
        /// </summary>
        public bool ConvertSpecSymbols { get { return GetBoolValue(AutoImpFromDiskPropEnum.ConvertSpecSymbols) ?? false; } set { SetPropValue(AutoImpFromDiskPropEnum.ConvertSpecSymbols, value); } }

        /// <summary>
        /// Overrides the base loader to copy configured server paths into the directory properties.
        /// throwIfError decides whether a missing or inaccessible directory aborts with an
        /// exception or is tolerated and stored as is.
        /// </summary>
        public override void LoadAppSettings(bool throwIfError)
        {
            IAPServiceControl apControl = ObjHelper.APControl;
            // All three path types are fetched in one call, so paths holds at most these keys.
            Dictionary<LocalPathType, string> paths = apControl.GetPaths(new List<LocalPathType> { LocalPathType.ServerImpDocDir, LocalPathType.ServerImpCompleteDir, LocalPathType.ServerImpErrorDir });

            //серверный каталог импорта 
            String serverDir;
            // The nested if has no braces, so the throw is the outer if's body. If the key is
            // absent, TryGetValue leaves serverDir null and short-circuits before the indexer.
            // With throwIfError false, execution continues to the assignment.
            if (!paths.TryGetValue(LocalPathType.ServerImpDocDir, out serverDir) || String.IsNullOrEmpty(paths[LocalPathType.ServerImpDocDir]))
                if (throwIfError) throw new Exception("Не заданий серверний шлях до каталогу імпорту документів");
            // The existence check runs only when throwing is enabled. With throwIfError false, the
            // path is stored without verification.
            if (throwIfError && !apControl.CheckServerPathExists(LocalPathType.ServerImpDocDir))
                throw new FormattedException("Серверний шлях для імпорту документів ({0}) не існує або відсутні права доступу до каталогу", paths[LocalPathType.ServerImpDocDir]);
            // Assigned even when the lookup failed, so any earlier value is replaced by null or an
            // empty string.
            ImportDirServer = serverDir;

            //каталог сохранения
            if (SaveImportedDocs)
            {
                // Only resolved when saving is enabled. Otherwise ImportedDocsDirName keeps its
                // stored value.
                String serverDir2;
                if (!paths.TryGetValue(LocalPathType.ServerImpCompleteDir, out serverDir2) || String.IsNullOrEmpty(paths[LocalPathType.ServerImpCompleteDir]))
                    if (throwIfError) throw new Exception("Не заданий серверний шлях до каталогу збереження успішно імпортованих документів");
                if (throwIfError && !apControl.CheckServerPathExists(LocalPathType.ServerImpCompleteDir))
                    throw new FormattedException("Серверний шлях до каталогу збереження успішно імпортованих документів ({0}) не існує або відсутні права доступу до каталогу", paths[LocalPathType.ServerImpCompleteDir]);
                // Only the save directory is checked for write access. The import directory is
                // checked only for existence.
                if (throwIfError && !apControl.CheckServerPathWriteAccess(LocalPathType.ServerImpCompleteDir))
                    throw new FormattedException("Недостатньо прав для запису до каталогу збереження успішно імпортованих документів: ({0})", paths[LocalPathType.ServerImpCompleteDir]);
                // As with the import directory, this overwrites the stored value even if the
                // lookup found nothing.
                ImportedDocsDirName = serverDir2;
            }

            //каталог ошибок
            if (paths.ContainsKey(LocalPathType.ServerImpErrorDir))
                ImpErrorDirName = paths[LocalPathType.ServerImpErrorDir];
            else
                ImpErrorDirName = null;


        }
    }
}
