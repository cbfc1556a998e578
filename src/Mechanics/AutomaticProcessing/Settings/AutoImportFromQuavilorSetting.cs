/*
 * Holds five import directories, for partners, materials, invoices, bills and protocols, each
 * stored under its own private enum member through the base class helpers. The getters return
 * whatever GetStringValue gives, with no empty-string substitution.
 */
using DMF.Config;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Settings
{
    public class AutoImportFromQuavilorSetting : AutoProcItemSettBase
    {
        public AutoImportFromQuavilorSetting(Ctx context) : base(typeof(AutoImportFromQuavilorEnum),context)
        {
        }

        /// <summary>
        /// The members take the default values 0 to 4 in declaration order, so reordering them
        /// changes those values.
        /// </summary>
        enum AutoImportFromQuavilorEnum
        {
            ImportDirParnters,
            ImportDirMaterials,
            ImportDirInvoices,
            ImportDirBills,
            ImportDirProtocols
        }

        public string PartnerDir
        {
            // PartnerDir is backed by the member ImportDirParnters, not by a member named after
            // the property.
            get { return GetStringValue(AutoImportFromQuavilorEnum.ImportDirParnters); }
            set { SetPropValue(AutoImportFromQuavilorEnum.ImportDirParnters, value); }
        }

        public string MaterialsDir
        {
            get { return GetStringValue(AutoImportFromQuavilorEnum.ImportDirMaterials); }
            set { SetPropValue(AutoImportFromQuavilorEnum.ImportDirMaterials, value); }
        }

        public string InvoicesDir
        {
            get { return GetStringValue(AutoImportFromQuavilorEnum.ImportDirInvoices); }
            set { SetPropValue(AutoImportFromQuavilorEnum.ImportDirInvoices, value); }
        }

        public string BillsDir
        {
            get { return GetStringValue(AutoImportFromQuavilorEnum.ImportDirBills); }
            set { SetPropValue(AutoImportFromQuavilorEnum.ImportDirBills, value); }
        }

        public string ProtocolsDir
        {
            get { return GetStringValue(AutoImportFromQuavilorEnum.ImportDirProtocols); }
            set { SetPropValue(AutoImportFromQuavilorEnum.ImportDirProtocols, value); }
        }
    }
}
