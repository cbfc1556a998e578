/*
 * Holds dictionary entries keyed by an id and an optional group id, and looks up a name or tests
 * presence by that pair.
 */
using System;
using System.Collections.Generic;
using DMF.Document.MetaInfo;

namespace ZvitShared.TextControl.RTFFieldPropsHandlers
{
    [Serializable()]
    public class DictionaryInfo
    {
        public DictionaryInfo(int id, int? grpId, string name)
        {
            this.Id = id;
            this.GroupId = grpId;
            this.Name = name;
        }

        public int Id { get; private set; }
        public int? GroupId { get; private set; }
        public string Name { get; private set; }
    }

    public class DictionaryInfoList : List<DictionaryInfo>
    {
        /// <summary>
        /// Returns the first matching entry's name, or an empty string; lifted equality on int?
        /// makes a null group match only entries with no group.
        /// </summary>
        public string GetDicName(int id, int? groupId)
        {
            foreach (DictionaryInfo info in this)
                if (info.Id == id && info.GroupId == groupId)
                    return info.Name;

            return string.Empty;
        }

        /// <summary>
        /// Applies the same id and group rule as GetDicName, spelled out with HasValue checks.
        /// </summary>
        public bool DicExists(int id, int? groupId)
        {
            foreach (DictionaryInfo info in this)
                if (info.Id == id)
                    if (groupId.HasValue == info.GroupId.HasValue)
                    {
                        if (groupId.HasValue)
                            if (groupId.Value != info.GroupId.Value)
                                continue;

                        return true;
                    }

            return false;
        }
    }
}
