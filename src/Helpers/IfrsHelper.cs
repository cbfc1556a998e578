/*
 * Decides whether an IFRS report may be created for a partner by checking licence keys through the
 * protection and licence services that DMFEnvironment resolves. GetLicEdrpou first turns the
 * organisation type into the tax code to look up and the subsystem flags to require.
 * CanCreateReport validates one key against them, and DownloadLic fetches every key listed for
 * that code and runs CanCreateReport on each to pick the one with the latest end date.
 * CheckPtnIfrsLicByDoc starts instead from a stored document, reading its partner code and period
 * date, and checks either the running firm's own key or the partner's downloaded keys against that
 * date. Outcomes are reported as CheckPtnResult values.
 */
using System;
using System.Linq;
using DMF.Config;
using DMF.Document;
using ZvitInterface;
using ZvitInterface.ExeCryptor;
using static ZvitInterface.ObjHelper;

namespace ZvitShared.Helpers
{
    public static class IfrsHelper
    {
        #region base
        /// <summary>
        /// Returns OK only when the key in info.License decodes, belongs to the tax code chosen by
        /// GetLicEdrpou and carries the required subsystem with an end date no earlier than today.
        /// For WhatOrg.Children the key must also list the partner code among its corporate keys.
        /// endDate is set once the key decodes and its code matches, so a DateEnd result still
        /// reports when the key ran out, which DownloadLic relies on.
        /// </summary>
        public static CheckPtnResult CanCreateReport(PartnerIfrsInfo info, PrgInteropMode prgInteropMode, out DateTime endDate)
        {
            endDate = DateTime.MinValue;
            CheckPtnResult res = GetLicEdrpou(info, out string edrpou, out SubSystems subSys);
            if (res != CheckPtnResult.OK) return res;

            IProtect prot = DMFEnvironment.GetObject<IProtect>();
            endDate = DateTime.MinValue;
            // The boolean passed to GetLicenseInfo is true only in dynamic interop mode, and every
            // licence call in this class derives it the same way.
            if (prot.GetLicenseInfo(info.License, prgInteropMode == PrgInteropMode.InteropDynamicMode, out LicInfo lic))
            {
                // The comparison ignores case, so codes that differ only in letter case still
                // match.
                if (string.Compare(lic.EDRPOU, edrpou, true) != 0) return CheckPtnResult.InvalidEdrpou;    // Не соответствует

                endDate = lic.GetAssocSubSysEndDate(subSys);
                // An end date whose date part equals DateTime.MinValue is treated as the key
                // lacking the requested subsystem.
                if (endDate.Date == DateTime.MinValue.Date) return CheckPtnResult.SubsystemAbsent;          // Подсистема не поддержана
                // Only dates are compared, so a key that ends today still passes.
                if (endDate.Date < DateTime.Today) return CheckPtnResult.DateEnd;                           // Истек срок дествия
                // For a child organisation the key is looked up by the child's code, and the
                // partner's own code must also appear among CorpKeys; a null CorpKeys counts as
                // not found.
                if (info.OrgType == (int)WhatOrg.Children && !(lic.CorpKeys?.Any(k => string.Compare(k.EDRPOU, info.PtnEdrpou, true) == 0) ?? false)) return CheckPtnResult.EdrpouNotInList;   // Искомый партнер отсутсвует в лицензии для юр. лица

                return CheckPtnResult.OK;
            }
            else return CheckPtnResult.ChekKeyError;    // Не валидный ключ
        }

        /// <summary>
        /// Same check for callers that need only the result.
        /// </summary>
        public static CheckPtnResult CanCreateReport(PartnerIfrsInfo info, PrgInteropMode prgInteropMode) => CanCreateReport(info, prgInteropMode, out _);

        /// <summary>
        /// DownloadServerError is produced only by the catch blocks around the licence service
        /// calls.
        /// </summary>
        public enum CheckPtnResult { OK, ChekKeyError, InvalidEdrpou, EdrpouNotInList, SubsystemAbsent, DateEnd, InvalidOrgType, DownloadServerError }

        /// <summary>
        /// Downloads the keys registered for the tax code from GetLicEdrpou and returns, in key and
        /// endDate, the one with the latest end date whose CanCreateReport check passes. When none
        /// passes, the result is SubsystemAbsent and endDate holds the latest end date among keys
        /// that failed only with DateEnd. An invalid organisation type is returned unchanged, and
        /// any exception becomes DownloadServerError.
        /// </summary>
        public static CheckPtnResult DownloadLic(PartnerIfrsInfo info, long userId, PrgInteropMode prgInteropMode, out DateTime endDate, out string key)
        {
            endDate = DateTime.MinValue;
            key = null;

            try
            {
                ILicences lics = DMFEnvironment.GetObject<ILicences>();
                CheckPtnResult res = GetLicEdrpou(info, out string edrpou, out SubSystems subSys);
                if (res != CheckPtnResult.OK) return res;

                var licList = lics.GetLicList(userId, edrpou, string.Empty, prgInteropMode == PrgInteropMode.InteropDynamicMode, false, "");
                if (licList != null)
                {
                    var maxDateEnd = DateTime.MinValue;
                    var bestKey = string.Empty;
                    // A copy is checked so that setting License for each candidate key leaves the
                    // caller's info untouched.
                    var ptnInfo = new PartnerIfrsInfo()
                    {
                        PtnEdrpou = info.PtnEdrpou,
                        EdrpouChild = info.EdrpouChild,
                        OrgType = info.OrgType
                    };
                    foreach (var item in licList)
                    {
                        ptnInfo.License = item.Key;
                        res = CanCreateReport(ptnInfo, prgInteropMode, out DateTime temp);
                        if (res == CheckPtnResult.OK)
                        {
                            if (temp > DateTime.MinValue)
                            {
                                // Example: keys ending in three and in six months leave bestKey on
                                // the six-month one; on a tie the earlier key stays because the
                                // test is strict.
                                if (temp > maxDateEnd)
                                {
                                    maxDateEnd = temp;
                                    bestKey = item.Key;
                                }
                            }
                        }
                        else if (res == CheckPtnResult.DateEnd && endDate < temp)
                            endDate = temp;
                    }
                    if (maxDateEnd > DateTime.MinValue)
                    {
                        endDate = maxDateEnd;
                        key = bestKey;
                        return CheckPtnResult.OK;
                    }
                }
            }
            catch
            {
                return CheckPtnResult.DownloadServerError;
            }
            // Reached when the list is null or empty, or when no key passes.
            return CheckPtnResult.SubsystemAbsent;
        }

        /// <summary>
        /// Checks IFRS licensing for the partner named in document cardCode. When the document's
        /// EDRPOU_F equals firmEdrpou, the running firm's protection key and its stored KEY field
        /// are checked; otherwise the partner's keys are downloaded. In both branches the IFRS end
        /// date must not fall before the document's PERDATE, and isCurrentFirm tells the caller
        /// which branch ran.
        /// </summary>
        public static CheckPtnResult CheckPtnIfrsLicByDoc(long cardCode, long idorg, string firmEdrpou, long userId, PrgInteropMode prgInteropMode, out bool isCurrentFirm)
        {
            var reps = GetReps;

            var prtnEdrpou = string.Empty;
            var prtnType = string.Empty;
            var dateDocFF = default(DateTime);

            isCurrentFirm = false;
            // The document is opened without blocking and disposed at once; only the codes and the
            // period date are kept.
            using (var doc = reps.OpenDocumentWithoutBlocking(cardCode, false))
            {
                var templVD = doc.GetDocumentInstance();
                prtnEdrpou = templVD.GetStringValue("EDRPOU_F");
                prtnType = templVD.GetStringValue("EDRPOU_A");
                dateDocFF = doc.FCardData.PERDATE;
            }

            if (string.Compare(firmEdrpou, prtnEdrpou, true) == 0) //Для фирмы которая работает
            {
                IProtect protect = DMFEnvironment.GetObject<IProtect>();
                // Both the general processing check and the IFRS module check must pass before the
                // key field is read.
                bool isValid = protect.CanProcess(idorg, Client.ResourceLifeTimeManager.IsNetRealization) == KeyChkResult.NoError
                               && protect.CanRunModule(idorg, SubSystems.IFRS | SubSystems.IFRSLight);

                var orgKey = string.Empty;
                LicInfo licInfo = null;
                isCurrentFirm = true;

                if (isValid)
                {
                    // The organisation's KEY column is read by name; a missing value leaves orgKey
                    // empty and fails the check.
                    var fieldValue = GetOrg.GetOrgFieldsByCode(idorg, "\"KEY\"");
                    orgKey = fieldValue?[0]?.ToString();

                    isValid = !string.IsNullOrEmpty(orgKey);
                }

                if (isValid)
                    isValid = protect.GetLicenseParams(firmEdrpou, string.Empty, orgKey,
                            prgInteropMode == PrgInteropMode.InteropDynamicMode,  Client.ResourceLifeTimeManager.IsNetRealization, out licInfo)
                        && licInfo.IsDateValid;

                if (isValid)
                {
                    var dateEndFF = licInfo.GetAssocSubSysEndDate(SubSystems.IFRS | SubSystems.IFRSLight);
                    // The test is strictly greater, so a period equal to the end date passes.
                    if (dateDocFF > dateEndFF)
                        return CheckPtnResult.DateEnd;

                    return CheckPtnResult.OK;
                }
                return CheckPtnResult.SubsystemAbsent;
            }
            else //Проверяем лицензии для контрагента
            {
                LicList licList = null;
                try
                {
                    var licences = DMFEnvironment.GetObject<ILicences>();
                    licList = licences.GetLicList(userId, prtnEdrpou, string.Empty, prgInteropMode == PrgInteropMode.InteropDynamicMode, false, "");
                }
                catch
                {
                    return CheckPtnResult.DownloadServerError;
                }

                if (licList != null)
                {
                    var protect = DMFEnvironment.GetObject<IProtect>();
                    DateTime endEdrpouFF = DateTime.MinValue;
                    foreach (var lic in licList)
                    {
                        // Only keys that decode and belong to the partner's code count, each
                        // adding its IFRS end date if it has one.
                        if (protect.GetLicenseInfo(lic.Key, prgInteropMode == PrgInteropMode.InteropDynamicMode, out LicInfo licen) && string.Compare(licen.EDRPOU, prtnEdrpou, true) == 0)
                        {
                            var dtemp = licen.GetAssocSubSysEndDate(SubSystems.IFRS | SubSystems.IFRSLight);
                            // Keeps the latest end date, so one current key is enough even if
                            // others have expired.
                            if (dtemp.Date != DateTime.MinValue.Date && dtemp.Date > endEdrpouFF)
                                endEdrpouFF = dtemp.Date;
                        }
                    }

                    if (endEdrpouFF == DateTime.MinValue)
                        return CheckPtnResult.SubsystemAbsent;
                    // An end date equal to the period date passes.
                    if (endEdrpouFF < dateDocFF)
                        return CheckPtnResult.DateEnd;

                    return CheckPtnResult.OK;
                }
                return CheckPtnResult.SubsystemAbsent;
            }
        }
        #endregion

        #region helpers
        /// <summary>
        /// Maps info.OrgType to the tax code whose keys are checked and to the subsystem flags the
        /// key must carry. Me and Dependents use the partner code, and Dependents also requires the
        /// Dependents flag; Children uses EdrpouChild. Any other value gives InvalidOrgType and a
        /// null code.
        /// </summary>
        private static CheckPtnResult GetLicEdrpou(PartnerIfrsInfo info, out string edrpou, out SubSystems subSys)
        {
            switch ((WhatOrg)info.OrgType)
            {
                case WhatOrg.Me:
                    edrpou = info.PtnEdrpou;
                    subSys = SubSystems.IFRSLight | SubSystems.IFRS;
                    break;
                case WhatOrg.Dependents:
                    edrpou = info.PtnEdrpou;
                    subSys = SubSystems.IFRSLight | SubSystems.IFRS | SubSystems.Dependents;
                    break;
                case WhatOrg.Children:
                    edrpou = info.EdrpouChild;
                    subSys = SubSystems.IFRSLight | SubSystems.IFRS;
                    break;
                default:
                    edrpou = null;
                    subSys = SubSystems.NotSet;
                    return CheckPtnResult.InvalidOrgType;
            }
            return CheckPtnResult.OK;
        }

        #endregion
    }
}
