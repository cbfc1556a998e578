using DMF.Document.MetaInfo;
using System.Collections.Generic;

namespace ZvitShared.TextControl
{
    /// <summary>
    ///  Список для хранения информации полей таблиць
    /// </summary>
    public class DynamicCellTemplateInfoList : List<DynamicCellTemplateInfoList.DynamicCellTemplateInfo>
    {
        /// <summary>
        /// Индексатор для доступа к элементам
        /// </summary>
        public DynamicCellTemplateInfoList.DynamicCellTemplateInfo this[int row, int coll]
        {
            // Linear scan, so each lookup costs O(n); the first entry with the same row and column
            // wins, which AddIfNotExists relies on to keep cells unique.
            get
            {
                foreach (DynamicCellTemplateInfoList.DynamicCellTemplateInfo o in this)
                {
                    if (o.CollumnIndex == coll && o.RowIndex == row)
                        return o;
                }

                return null;
            }
        }

        /// <summary>
        /// Добавление элемента в коллекцию при условии что он не 
        /// существует
        /// </summary>
        public void AddIfNotExists(int row, int coll, string cellTemplateText, List<PropertyXInfo> cellPInfoList)
        {
            // An existing entry for the cell is kept as is; later text or fields for the same cell
            // are ignored.
            if (this[row, coll] == null)
                this.Add(new DynamicCellTemplateInfo(row, coll, cellTemplateText, cellPInfoList));
        }

        /// <summary>
        /// Добавление элемента в коллекцию при условии что он не 
        /// существует
        /// </summary>
        public void AddIfNotExists(int row, int coll, string cellTemplateText)
        {
            if (this[row, coll] == null)
                this.Add(new DynamicCellTemplateInfo(row, coll, cellTemplateText));
        }

        /// <summary>
        /// Загрузка з кэша полей для указаной ячейки
        /// </summary>
        public List<PropertyXInfo> GetCellInfoList(int row, int coll, PropertyXInfo pTableInfo, out string cellText)
        {
            // Only field names are cached; full descriptions are looked up again in pTableInfo on
            // each call.
            DynamicCellTemplateInfoList.DynamicCellTemplateInfo dynamicCellInfo = this[row, coll];
            // cellText is set before the null check so the out value is an empty string when the
            // cell is not cached.
            cellText = string.Empty;
            if (dynamicCellInfo == null)
            {
                return null;
            }
            cellText = dynamicCellInfo.CellTemplateText;
            // An empty name list yields null, the same as a missing cell, so callers cannot tell
            // the two apart.
            if (dynamicCellInfo.CellPInfoList != null && dynamicCellInfo.CellPInfoList.Count > 0)
            {
                List<PropertyXInfo> pInfoList = new List<PropertyXInfo>();
                foreach (string name in dynamicCellInfo.CellPInfoList)
                {
                    // If pTableInfo has no property of that name, or it is not a PropertyXInfo, a
                    // null entry is added and the list keeps its length.
                    pInfoList.Add(pTableInfo.GetPropertyByName(name) as PropertyXInfo);
                }

                return pInfoList;
            }

            return null;
        }

        /// <summary>
        /// Загрузка з кэша назв полей для указаной ячейки
        /// </summary>
        public List<string> GetCellNameInfoList(int row, int coll)
        {
            DynamicCellTemplateInfoList.DynamicCellTemplateInfo dynamicCellInfo = this[row, coll];
            if (dynamicCellInfo == null)
                return null;

            // Returns the cached list itself, so changes by the caller alter the cache.
            return dynamicCellInfo.CellPInfoList;
        }

        #region DynamicCellTemplateInfo - внутренний класс для хранении информации ячеек

        /// <summary>
        /// Класс для хранения информации о динамике ячейки
        /// </summary>
        public class DynamicCellTemplateInfo
        {
            /// <summary>
            /// Номер строки ячейки
            /// </summary>
            public int RowIndex { get; set; }

            /// <summary>
            /// Номер колонки ячейки
            /// </summary>
            public int CollumnIndex { get; set; }

            /// <summary>
            /// Текст ячейки
            /// </summary>
            public string CellTemplateText { get; set; }

            /// <summary>
            /// Список полей в ячейке
            /// </summary>
            public List<string> CellPInfoList { get; set; }

            /// <summary>
            /// Конструктор
            /// </summary>
            public DynamicCellTemplateInfo(int rowIndex, int collIndex, string cellTemplateText, List<PropertyXInfo> pInfoList) : this(rowIndex, collIndex, cellTemplateText)
            {
                // Runs after the three-argument constructor, so CellPInfoList already exists and
                // only names are appended.
                if (pInfoList != null && pInfoList.Count > 0)
                {
                    foreach (PropertyXInfo p in pInfoList)
                    {
                        CellPInfoList.Add(p.Name);
                    }
                }
            }

            /// <summary>
            /// Конструктор
            /// </summary>
            public DynamicCellTemplateInfo(int rowIndex, int collIndex, string cellTemplateText)
            {
                RowIndex = rowIndex;
                CollumnIndex = collIndex;
                CellTemplateText = cellTemplateText;
                // Always a fresh empty list, so CellPInfoList is never null for entries built
                // here.
                CellPInfoList = new List<string>();
            }
        }

        #endregion
    }
}
