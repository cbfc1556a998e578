/*
 * Stores a single import directory name under a private enum key through the base class helpers;
 * reading it never yields null, because an absent value is replaced by an empty string.
 */
using System;
using DMF.Config;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Settings
{
    public class AutoImportFromPelvitixSetting : AutoProcItemSettBase
    {
        private enum FieldAutoImportOprima
        {
            ImpDirName = 0,
        }

        public AutoImportFromPelvitixSetting(Ctx context) : base(typeof(FieldAutoImportOprima), context) { }

        public string ImpDirName
        {
            get { return GetStringValue(FieldAutoImportOprima.ImpDirName) ?? String.Empty; }
            set { SetPropValue(FieldAutoImportOprima.ImpDirName, value);  }
        }
    }
}
