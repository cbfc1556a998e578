/*
 * Provides static helpers for document properties. GetCloneProperty makes an independent copy of a
 * PropertyXInfo by serializing it to memory and reading it back. GetDicList scans an RTFDocument's
 * properties and builds a list of the dictionaries they refer to, labelled by GetFormattedDicName.
 */
using DMF.Document.MetaInfo;
using DMF.Document;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using static ZvitInterface.ObjHelper;
using ZvitShared.TextControl.RTFFieldPropsHandlers;

namespace ZvitShared.TextControl
{
    public static class PropertyHelper
    {
        public const int START_USER_GRP = 1000;

        public static PropertyXInfo GetCloneProperty(PropertyXInfo source)
        {
            PropertyXInfo target;
            using (MemoryStream mem = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // BinaryFormatter needs PropertyXInfo and everything it references to be
                // serializable, or this throws.
                formatter.Serialize(mem, source);
                // Serialize leaves the position at the end of the stream, so it is rewound before
                // reading back.
                mem.Seek(0, SeekOrigin.Begin);

                target = (PropertyXInfo)formatter.Deserialize(mem);
            }

            return target;
        }
        
        public static DictionaryInfoList GetDicList(RTFDocument doc)
        {
            DictionaryInfoList list = new DictionaryInfoList();
            foreach (PropertyInfo info in doc.Properties)
            {
                int dicIdx;
                // Properties with an empty or non-integer Dictionary are skipped, as are
                // index/group pairs DicExists already reports, so repeats add nothing.
                if (!string.IsNullOrEmpty(info.Dictionary) && int.TryParse(info.Dictionary, out dicIdx) && !list.DicExists(dicIdx, info.GroupIdx))
                {
                    // Label example: dicIdx 5 in group 2 gives the formatted dictionary name
                    // followed by " (2)".
                    list.Add(new DictionaryInfo(dicIdx, info.GroupIdx, $"{PropertyHelper.GetFormattedDicName(dicIdx)} ({info.GroupIdx})"));
                }
            }

            return list;
        }

        public static string GetFormattedDicName(int dicID)
        {
            string name = "Довідник";
            Dictionary<string, string> dicParams = GetRefBook.GetDictParamByCode(dicID);
            // Code 47 is checked before the lookup result, so it keeps this fixed caption whatever
            // the dictionary parameters hold.
            if (dicID == 47)
            {
                name = "Контрагент";
            }
            else if (dicParams.ContainsKey("dictTableName"))
            {
                name = GetRefBook.GetDictCaptionByName(dicParams["dictTableName"]);
            }
            return name;
        }
    }
}
