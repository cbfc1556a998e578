/*
 * Decides whether the user in a CtxBase may use a subsystem or one of its settings, caching
 * results per firm code and subsystem in a static dictionary locked on itself. Each cache item is
 * built once by GetItemBySubSystem from role data and records restricted settings types plus an
 * optional availability flag. The two-argument IsAccess fills that flag from
 * CheckIfSubSystemAccessed whenever it is unset. The value-specific overload bypasses the cache
 * and queries on each call. Entries are keyed by firm code, not by user, so they persist until
 * ResetCache.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using ZvitInterface;
using ZvitInterface.Adm;
using ZvitShared.GUIDispatchers;


namespace ZvitShared.Mechanics
{
    public static class SubSystemAccessShared
    {
        /// <summary>
        /// Maps firm code to subsystem to cached item; the dictionary also serves as the lock
        /// object for every read and write.
        /// </summary>
        private static Dictionary<long, Dictionary<SubSystems, SubSysCacheItem>> _SettingsCache = new Dictionary<long, Dictionary<SubSystems, SubSysCacheItem>>();

        /// <summary>
        /// These texts are shown in the warning box when a check fails and showMsg is true.
        /// </summary>
        public static string BodyMsgText = "Доступ заборонено.";
        public static string HeaderMsgText = "Повідомлення";

        /// <summary>
        /// Для того, щоб користуватись кешем по підсистемам. Обов'язково викликати,   якщо зміниться користувач, перепривязаний до іншої кодсистеми
        /// </summary>
        public static void ResetCache()
        {
            lock (_SettingsCache)
            {
                _SettingsCache.Clear();
            }
        }
        /// <summary>
        /// The role check result is stored in IsAvailable. For a new item, it overwrites the flag
        /// that GetItemBySubSystem copied from the settings collection. External calls run while
        /// the lock is held, so concurrent checks wait for them.
        /// </summary>
        public static bool IsAccess(CtxBase ctx, SubSystems ss, bool excludeOrgId = false)
        {
            bool res;

            lock (_SettingsCache)
            {
                Dictionary<SubSystems, SubSysCacheItem> firmDict;
                if (!_SettingsCache.TryGetValue(ctx.FirmCode, out firmDict))
                {
                    firmDict = new Dictionary<SubSystems, SubSysCacheItem>();
                    _SettingsCache.Add(ctx.FirmCode, firmDict);
                }

                SubSysCacheItem accessItem;

                bool notExists = !firmDict.TryGetValue(ss, out accessItem);
                // An item whose flag is still null also triggers the role check, for example one
                // that the settings overload created first.
                if (notExists || !accessItem.IsAvailable.HasValue)
                {
                    res = ObjHelper.GetManageRolesData.CheckIfSubSystemAccessed(ctx.FirmCode, ctx.IdUser, (long)ss, excludeOrgId);

                    if (notExists)
                    {
                        accessItem = GetItemBySubSystem(ctx, ss);
                        firmDict.Add(ss, accessItem);
                    }

                    accessItem.IsAvailable = res;
                }
                else
                    res = accessItem.IsAvailable.Value;
            }

            return res;

        }

        /// <summary>
        /// Settings works as a set of restricted settings types, and its stored values are always
        /// false. A null IsAvailable means availability is not yet known.
        /// </summary>
        private class SubSysCacheItem
        {
            public Dictionary<SettingsType, bool> Settings;
            bool? _IsAvailable;
            public bool? IsAvailable { get { return _IsAvailable; } set { _IsAvailable = value; } }

            public SubSysCacheItem()
            {
                Settings = new Dictionary<SettingsType, bool>();
                IsAvailable = null;
            }
        }
        public static bool IsAccess(CtxBase ctx, SubSystems ss, SettingsType st, bool showMsg)
        {
            bool res;
            lock (_SettingsCache)
            {
                Dictionary<SubSystems, SubSysCacheItem> firmDict;
                if (!_SettingsCache.TryGetValue(ctx.FirmCode, out firmDict))
                {
                    firmDict = new Dictionary<SubSystems, SubSysCacheItem>();
                    _SettingsCache.Add(ctx.FirmCode, firmDict);
                }

                SubSysCacheItem accessItem;
                if (!firmDict.TryGetValue(ss, out accessItem))
                {
                    accessItem = GetItemBySubSystem(ctx, ss);
                    firmDict.Add(ss, accessItem);
                }

                // Access is denied if availability is known to be false; otherwise it is allowed
                // only when st is not among the restricted types. Example: with IsAvailable null
                // and Settings holding X, st = X gives false and any other type gives true.
                res = accessItem.IsAvailable.HasValue && !accessItem.IsAvailable.Value ? false : !accessItem.Settings.ContainsKey(st);
            }

            // The message box is shown after the lock is released, so other checks are not blocked
            // while it is open.
            if (!res & showMsg)
                MsgBox.Show(BodyMsgText, HeaderMsgText, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            return res;
        }

        private static SubSysCacheItem GetItemBySubSystem(CtxBase ctx, SubSystems ss)
        {
            SubSysCacheItem item = new SubSysCacheItem();

            SubSystemSettingsCollection ssc;

            // Administrators get an empty collection, so no settings type is restricted for them.
            if (DMF.Config.DMFEnvironment.GetObject<IUser>().CheckUserAdministrator(ctx.IdUser))
                ssc = new SubSystemSettingsCollection() { };
            else
            {
                Dictionary<SubSystemSettingsProperty, object> filterDict = new Dictionary<SubSystemSettingsProperty, object>()
                {
                    {SubSystemSettingsProperty.UserId, ctx.IdUser},
                    {SubSystemSettingsProperty.FirmCode, ctx.FirmCode},
                    {SubSystemSettingsProperty.SubSystemId, (long)ss}
                };
                ssc = ObjHelper.GetManageRolesData.GetSubSystemSettings(filterDict);
                // A null query result is treated like an empty collection, meaning no
                // restrictions.
                if (ssc == null)
                    ssc = new SubSystemSettingsCollection() { };
            }

            foreach (SubSystemSettings ss_var in ssc)
            {
                // Repeated settings types collapse into a single key.
                if (!item.Settings.ContainsKey(ss_var.SettingsType))
                    item.Settings.Add(ss_var.SettingsType, false);
            }
            

            item.IsAvailable = ssc.IsAvailable;
            return item;
        }

        /// <summary>
        /// This overload is not cached: it queries settings for this exact type and value on each
        /// call. Any returned row denies access, while a null or empty result allows it.
        /// </summary>
        public static bool IsAccess(CtxBase ctx, SubSystems ss, SettingsType st, object sv, bool showMsg)
        {
            bool res = true;
            Dictionary<SubSystemSettingsProperty, object> filterDict = new Dictionary<SubSystemSettingsProperty, object>()
                {
                    {SubSystemSettingsProperty.UserId, ctx.IdUser},
                    {SubSystemSettingsProperty.FirmCode, ctx.FirmCode},
                    {SubSystemSettingsProperty.SettingsType, st},
                    {SubSystemSettingsProperty.SubSystemId, (long)ss},
                    {SubSystemSettingsProperty.SettingsValue, sv}
                };
            SubSystemSettingsCollection ssc = ObjHelper.GetManageRolesData.GetSubSystemSettings(filterDict);

            if (ssc != null && ssc.Count != 0)
                res = false;

            if (!res && showMsg)
                MsgBox.Show(BodyMsgText, HeaderMsgText, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            return res;
        }

        /// <summary>
        /// Delegates to the cached two-argument check with excludeOrgId left false.
        /// </summary>
        public static bool IsAccessReceiveAll(CtxBase ctx)
        {
            return IsAccess(ctx, SubSystems.ReceiveAll);
        }
    }
}
