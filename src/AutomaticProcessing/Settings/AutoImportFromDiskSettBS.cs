/*
 * Holds the settings for automatically importing bank statements from a directory, keyed by
 * AutoImpBankStatements members. Every string getter turns a null stored value into an empty
 * string, so callers get no null paths or template ids. ImportFromDir defaults to true in its
 * getter, and the constructor also writes true explicitly.
 */
using System;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing.Settings
{
    /// <summary>
    /// Настройки автоматического импорта выписок
    /// </summary>
    public class AutoImportFromDiskSettBS : AutoProcItemSettBase
    {
        /// <summary>
        /// Runs after the base constructor, so ImportFromDir is written as true through
        /// SetPropValue on every new instance instead of relying on the getter default.
        /// </summary>
        public AutoImportFromDiskSettBS(Ctx context) : base(typeof(AutoImpBankStatements), context) { ImportFromDir = true; }

        /// <summary>
        /// Каталог импорта
        /// </summary>
        public string ImpDirNameStates { get { return GetStringValue(AutoImpBankStatements.ImportDirNameState) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.ImportDirNameState, value); } }

        /// <summary>
        /// Каталог сообщений не загружаемых выписок
        /// </summary>
        public string ImpDirErrorStates { get { return GetStringValue(AutoImpBankStatements.ImportDirErrorState) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.ImportDirErrorState, value); } }

        /// <summary>
        /// Каталог сообщений загружаемых выписок
        /// </summary>
        public string ImpDirOkStates { get { return GetStringValue(AutoImpBankStatements.ImportDirOkState) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.ImportDirOkState, value); } }

        /// <summary>
        /// Charcode, GUID and owner EDRPOU together name the template used for import.
        /// AutoImportFromDiskSettMT reads and writes the same three AutoImpBankStatements keys.
        /// </summary>
        public string TemplateCharcode { get { return GetStringValue(AutoImpBankStatements.TempCharcode) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.TempCharcode, value); } }

        public string TemplateGUID { get { return GetStringValue(AutoImpBankStatements.TempGUID) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.TempGUID, value); } }

        public string TemplateOwnerEDRPOU { get { return GetStringValue(AutoImpBankStatements.TempOwnerEDRPOU) ?? string.Empty; } set { SetPropValue(AutoImpBankStatements.TempOwnerEDRPOU, value); } }

        /// <summary>
        /// Импортировать из каталога
        /// </summary>
        public Boolean ImportFromDir { get { return GetBoolValue(AutoImpBankStatements.ImportFromDir) ?? true; } set { SetPropValue(AutoImpBankStatements.ImportFromDir, value); } }
    }
}
