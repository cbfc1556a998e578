/*
 * Holds a single setting, the import directory, stored under the only member of a private enum
 * through the base class helpers; the getter returns the stored string without substituting an
 * empty one.
 */
using DMF.Config;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Settings
{
    public class AutoImportFromWinnerSetting : AutoProcItemSettBase
    {
        public AutoImportFromWinnerSetting(Ctx context) : base(typeof(AutoImportFromWinnerEnum),context)
        {
        }

        enum AutoImportFromWinnerEnum
        {
            ImportDir
        }

        public string ImportDir
        {
            get { return GetStringValue(AutoImportFromWinnerEnum.ImportDir); }
            set { SetPropValue(AutoImportFromWinnerEnum.ImportDir, value); }
        }

    }
}
