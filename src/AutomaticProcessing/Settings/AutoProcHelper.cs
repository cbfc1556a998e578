/*
 * Builds lists of document types for automatic processing. A static, lazily created HBSDOC table
 * is filled from ObjHelper.GetRTFTmpl and reused across calls. The organisation overload copies
 * chosen rows into a new four-column table, filtering them by IProtect licence checks for the
 * organisation and by whether primary documents are excluded. The cache is shared by all callers
 * with no locking, and passing reInit true disposes and rebuilds it.
 */
using System;
using ZvitData;
using System.Data;
using ZvitShared.Helpers;
using System.Collections.Generic;
using ZvitInterface.ExeCryptor;
using System.Linq;
using DMF.Config;

namespace ZvitShared.AutomaticProcessing.Settings
{
    public static class AutoProcHelper
    {
        /// <summary>
        /// Null until the first call. After that, only GetHBSDOCType(true) replaces it.
        /// </summary>
        private static ZvitData.RTFTmplDS.HBSDOCDataTable _HBSDocTable;

        /// <summary>
        /// Later calls return the same instance, so callers share one table. With reInit true, the
        /// old instance is disposed before the new one is loaded.
        /// </summary>
        public static ZvitData.RTFTmplDS.HBSDOCDataTable GetHBSDOCType(Boolean reInit)
        {
            if (_HBSDocTable == null || reInit)
            {
                if (_HBSDocTable != null) { _HBSDocTable.Dispose(); }
                _HBSDocTable = new ZvitData.RTFTmplDS.HBSDOCDataTable();
                // Copies the rows from GetHBSDOCSpr into a fresh typed table by merging.
                _HBSDocTable.Merge(ZvitInterface.ObjHelper.GetRTFTmpl.GetHBSDOCSpr());
            }

            return _HBSDocTable;
        }

        /// <summary>
        /// Обирати доступні для вказаної організації типи документів
        /// </summary>
        public static DataTable GetHBSDOCType(Int64 idOrg, Boolean excludePrimaryDocs, IEnumerable<ZvitInterface.SubSystems> checkLicenseOn = null)
        {
            IProtect licCtrl = DMFEnvironment.GetObject<IProtect>();
            RTFTmplDS.HBSDOCDataTable hbsDT = GetHBSDOCType(false);
            DataTable dataTable1 = new DataTable(hbsDT.TableName);
            dataTable1.Columns.Add("CHECK", typeof(Boolean));
            dataTable1.Columns.Add("CODE", typeof(Int32));
            dataTable1.Columns.Add("NUM", typeof(String));
            dataTable1.Columns.Add("NAME", typeof(String));
            IProtect ldsCtrl = DMFEnvironment.GetObject<IProtect>();
            // Module permissions for idOrg are fetched once per call and reused for every row.
            Boolean enableNakl = ldsCtrl.CanRunModule(idOrg, ZvitInterface.SubSystems.Nakl);
            Boolean enableNaklOtrim = ldsCtrl.CanRunModule(idOrg, ZvitInterface.SubSystems.NaklOtrim);
            // A null result counts as no enabled modules. The BinarySearch below requires this
            // list in ascending order.
            List<Int32> modules = licCtrl.GetEnabledModules(idOrg) ?? new List<Int32>();
            foreach (RTFTmplDS.HBSDOCRow row in hbsDT)
            {
                // CODE passes through Int16 to become an SDoc value.
                var docCode = (ZvitInterface.SDoc)Convert.ToInt16(row["CODE"]);
                if (checkLicenseOn != null)
                {
                    //Документи АС "Реєстр автоперевезень" доступні лише за наявності ліцензій на всі вказані модулі
                    if (docCode == ZvitInterface.SDoc.DocAutoPereUsr || docCode == ZvitInterface.SDoc.DocAutoPereCarrier)
                    {
                        // Drops the auto-transport rows when any requested subsystem is missing
                        // from modules. For example, requesting {A, B} with only A enabled skips
                        // them. When checkLicenseOn is null, this check is not applied.
                        if (checkLicenseOn.Any(x => modules.BinarySearch((int)x) < 0))
                        {
                            continue;
                        }
                    }
                }
                // Nakl83NR is always left out.
                if (docCode == ZvitInterface.SDoc.Nakl83NR)
                    continue;
                // These waybill types require the Nakl module licence for idOrg.
                if (docCode == ZvitInterface.SDoc.Ttn ||
                    docCode == ZvitInterface.SDoc.NaklOtrim || docCode == ZvitInterface.SDoc.NaklVydMtr || docCode == ZvitInterface.SDoc.NaklZapTtn ||
                    docCode == ZvitInterface.SDoc.NaklOtrimNobr || docCode == ZvitInterface.SDoc.NaklVydMtrNobr || docCode == ZvitInterface.SDoc.NaklOtrimTara ||
                    docCode == ZvitInterface.SDoc.NaklVydMtrTara || docCode == ZvitInterface.SDoc.NaklOtrimTTN)
                {
                    if (!enableNakl) continue;
                }


                // With excludePrimaryDocs false, every remaining row is copied. With it true, only
                // the listed codes pass.
                if (!excludePrimaryDocs || docCode == ZvitInterface.SDoc.DocAutoPereUsr || docCode == ZvitInterface.SDoc.DocAutoPereCarrier
                    || docCode == ZvitInterface.SDoc.NaklOtrim || docCode == ZvitInterface.SDoc.NaklVydMtr
                    || docCode == ZvitInterface.SDoc.Ttn || docCode == ZvitInterface.SDoc.NaklZapTtn
                    || docCode == ZvitInterface.SDoc.NaklOtrimNobr || docCode == ZvitInterface.SDoc.NaklVydMtrNobr
                    || docCode == ZvitInterface.SDoc.NaklOtrimTara || docCode == ZvitInterface.SDoc.NaklVydMtrTara
                    || docCode == ZvitInterface.SDoc.NaklOtrimTTN
                    || docCode == ZvitInterface.SDoc.PrDonCommitment || docCode == ZvitInterface.SDoc.PrDonUse)
                {
                    // DocAutoPereTtn is not in the list above, so this check only matters when
                    // excludePrimaryDocs is false. The row is then dropped without the NaklOtrim
                    // licence.
                    if ((!enableNaklOtrim) && (docCode == ZvitInterface.SDoc.DocAutoPereTtn))
                        continue;
                    DataRow newRow = dataTable1.NewRow();
                    newRow["CHECK"] = false;
                    // NaklVydMtr is shown with fixed NUM and NAME text instead of the catalogue
                    // values.
                    if (docCode == ZvitInterface.SDoc.NaklVydMtr)
                    {
                        newRow["NUM"] = "РК(АН)";
                        newRow["NAME"] = "Розрахунок кор. до АН";
                    }
                    else
                    {
                        newRow["NUM"] = row["NUM"];
                        newRow["NAME"] = row["NAME"];
                    }
                    newRow["CODE"] = row["CODE"];
                    dataTable1.Rows.Add(newRow);
                    // Marks each row Unchanged, so the returned table holds no pending Added rows.
                    newRow.AcceptChanges();
                }
            }

            return dataTable1;
        }

    }

}
