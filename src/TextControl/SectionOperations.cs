/*
 * Finds dynamic table sections in an RTF document and keeps their layout and vertical-table field
 * sets in step with a section view. InitTables reads the cells of each table with a TABLE_ID for
 * |item| markers and records a section when both a header and a footer marker row exist. SetTable
 * saves the view's field set for the previously chosen table and binds the newly chosen one to its
 * document property. Process writes bound sections back into property metadata, and Load rebuilds
 * sections from it.
 */
using DMF.Document;
using DMF.Document.MetaInfo;
using DMF.Document.Setter;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using TXTextControl;
using ZvitInterface;

namespace ZvitShared.TextControl
{
    public class SectionOperations
    {
        public readonly static string HEADER_TABLE_ROW = "rowheader";
        public readonly static string FOOTER_TABLE_ROW = "rowfooter";
        public readonly static string GRP_FIELD_NAME = "grpfldname";
        public readonly static string SUMMARY_FIELDS = "sumaryfields";
        public readonly static string VRT_TAB_NAME = "vrttab";
        public readonly static string TAB_HEADER_ROW = "vrttab";
        /// <summary>
        /// Added to the number taken from a table property name to form a vertical-table name, so a
        /// number of 3 gives TAB53.
        /// </summary>
        public const int VRT_TAB_START = 50;
        private RTFDocument _Doc;
        /// <summary>
        /// Id of the table currently chosen in the view; 0 means none has been chosen yet, so
        /// SetTable has no field set to save back.
        /// </summary>
        private int _DynTabId = 0;
        private ISectionView _View;
        private ITXControlAdapter _Adapter;
        /// <summary>
        /// One entry per dynamic table id, found by FindSection with a linear scan; created by
        /// InitTables, SetTable or Load.
        /// </summary>
        private List<DocumentSection> _Sections = new List<DocumentSection>();
        /// <summary>
        /// Header and footer items per table id from the latest InitTables run, handed to the view
        /// at its end.
        /// </summary>
        private Dictionary<int, DocumentSummariesContent> _TablesSummariesContent = new Dictionary<int, DocumentSummariesContent>();
        
        /// <summary>
        /// The view may be null; then Action is not subscribed, and SetTable, which calls into the
        /// view, cannot be used.
        /// </summary>
        public SectionOperations(RTFDocument doc, ITXControlAdapter adapter, ISectionView sectionView)
        {
            _Doc = doc;
            _Adapter = adapter;
            _View = sectionView;

            if (_View != null)
                _View.Action += new SectionOperHandler(Action);
        }

        /// <summary>
        /// Returns the first section with the given dynamic table id, or null when none exists.
        /// </summary>
        public DocumentSection FindSection(int tableId)
        {
            foreach (DocumentSection sect in _Sections)
                if (sect.DynTableId == tableId)
                    return sect;

            return null;
        }

        public void Action(SectionOperKind operKind)
        {
            switch (operKind)
            {
                case SectionOperKind.InitTables:
                    _TablesSummariesContent.Clear();
                    foreach(PropertyXInfo property in _Doc.Properties)
                    {
                        if (property.Type == TypeProperty.DocumentTableType && property.ExtendedProperties.Contains(Utils.TABLE_ID))
                        {
                            int tableId = Convert.ToInt32(property.ExtendedProperties[Utils.TABLE_ID]);
                            TXTextControl.Table table = _Adapter.Tables.GetItem(tableId);
                            if(table != null)
                            {
                                // 0 means no marker row seen yet; rows and columns are 1-based
                                // here.
                                int headerRow = 0, footerRow = 0;
                                DocumentSummariesContent content = new DocumentSummariesContent();
                                for(int nRow = 1; nRow <= table.Rows.Count; nRow++)
                                {
                                    for (int nCol = 1; nCol <= table.Columns.Count; nCol++)
                                    {
                                        TableCell cell = table.Cells.GetItem(nRow, nCol);
                                        // Cells reporting a length of -1 are skipped without
                                        // reading their text.
                                        if(cell.Length != -1)
                                        {
                                            List<string> list = ParseSection(cell.Text);
                                            if (list.Count > 0)
                                            {
                                                // The first row containing markers becomes the
                                                // header row and all its marked cells feed
                                                // HeaderItems; any later marked row counts as
                                                // footer, so footerRow ends as the last marked row
                                                // and FooterItems gathers items from all of them.
                                                // Example: markers in rows 2, 5 and 7 give header 2
                                                // and footer 7.
                                                if (headerRow == 0 || headerRow == nRow)
                                                {
                                                    headerRow = nRow;
                                                    if(content.HeaderItems == null)
                                                        content.HeaderItems = new List<string>();
                                                    content.HeaderItems.AddRange(list);
                                                }
                                                else
                                                {
                                                    footerRow = nRow;
                                                    if(content.FooterItems == null)
                                                        content.FooterItems = new List<string>();
                                                    content.FooterItems.AddRange(list);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Tables with markers in only one row are not sections and are not
                                // shown in the view.
                                if(headerRow > 0 && footerRow > 0)
                                {
                                    if(_View != null)
                                        _View.AddTable(property.Name, tableId);

                                    DocumentSection sect = FindSection(tableId);
                                    if (sect == null)
                                    {
                                        // FooterRowsCount counts the footer row and everything
                                        // below it: 10 rows with footer row 8 give 10 - 8 + 1 = 3.
                                        sect = new DocumentSection
                                        {
                                            DynTableId = tableId,
                                            FooterRow = footerRow,
                                            HeaderRow = headerRow,
                                            HeaderItems = content.HeaderItems,
                                            FooterItems = content.FooterItems,
                                            FooterRowsCount = table.Rows.Count - footerRow + 1
                                        };
                                        _Sections.Add(sect);
                                    }
                                    else
                                    {
                                        // An existing section keeps its DocTableInfo and field
                                        // set; only the layout data is refreshed.
                                        sect.HeaderItems = content.HeaderItems;
                                        sect.FooterItems = content.FooterItems;
                                        sect.FooterRow = footerRow;
                                        sect.HeaderRow = headerRow;
                                        sect.FooterRowsCount = table.Rows.Count - footerRow + 1;
                                    }
                                    // Dictionary.Add throws if the same table id comes from two
                                    // properties; the dictionary is cleared at the start of each
                                    // InitTables run.
                                    _TablesSummariesContent.Add(tableId, content);
                                }
                            }
                        }
                    }
                    if (_View != null)
                        _View.SetSummariesContent(_TablesSummariesContent);

                    break;
                case SectionOperKind.SetTable:
                    DocumentSection section = null;
                    // Before switching, the fields currently shown in the view are stored on the
                    // section that was selected.
                    if (_DynTabId > 0)
                    {
                        section = FindSection(_DynTabId);
                        section.VrtTabFields = _View.GetProperties();
                    }
                    int nValue = _View.GetTable();
                    // Choosing the same table again does nothing more; a different id becomes
                    // current, getting a new section if none exists.
                    if (nValue != _DynTabId)
                    {
                        _DynTabId = nValue;
                        section = FindSection(_DynTabId);
                        if (section == null)
                        {
                            section = new DocumentSection();
                            _Sections.Add(section);
                        }
                        // The document property is bound only once per section; sections from Load
                        // already carry it.
                        if(section.DocTableInfo == null)
                        {
                            section.DynTableId = _DynTabId;
                            foreach (PropertyXInfo property in _Doc.Properties)
                            {
                                if (property.Type == TypeProperty.DocumentTableType && property.ExtendedProperties.Contains(Utils.TABLE_ID)
                                    && Convert.ToInt32(property.ExtendedProperties[Utils.TABLE_ID]) == _DynTabId)
                                {
                                    section.DocTableInfo = property;
                                    // The characters after the first three of the property name
                                    // must parse as an integer, else Convert.ToInt32 throws; a
                                    // remainder of 3 yields TAB53.
                                    int nTabId = Convert.ToInt32(property.Name.Remove(0, 3));
                                    section.VrtTabName = "TAB" + (VRT_TAB_START + nTabId).ToString();

                                    break;
                                }
                            }
                        }
                        
                        // Shows the stored field set for the new table, which can be null for a
                        // table whose fields were never set.
                        _View.SetProperties(section.VrtTabFields);
                    }
                    break;
            }
        }

        /// <summary>
        /// Collects the text between successive pairs of '|' characters; a trailing unpaired '|' is
        /// ignored. Example: "a|x|b|y|" gives ["x", "y"], as pairs span positions 1 to 3 and 5 to
        /// 7, so "b" is skipped.
        /// </summary>
        private List<string> ParseSection(string text)
        {
            List<string> list = new List<string>();
            int firstStartPart = -1;
            int firstEndPart = -1;

            do
            {
                firstStartPart = text.IndexOf('|', firstEndPart + 1);
                if (firstStartPart >= 0)
                {
                    firstEndPart = text.IndexOf('|', firstStartPart + 1);
                    if (firstEndPart >= 0)
                    {
                        list.Add(text.Substring(firstStartPart + 1, firstEndPart - firstStartPart - 1));
                    }
                }
            } while (firstStartPart >= 0 && firstEndPart >= 0);
            return list;
        }

        /// <summary>
        /// Writes each bound section's layout into its table property so Load can read it back, and
        /// rebuilds the matching vertical-table property.
        /// </summary>
        public void Process()
        {
            foreach (DocumentSection section in _Sections)
            {
                // A section has no DocTableInfo until SetTable finds its matching property; such
                // sections are skipped.
                if (section.DocTableInfo == null)
                    continue;
                HybridDictionary dic = section.DocTableInfo.ExtendedProperties;
                dic[VRT_TAB_NAME] = section.VrtTabName ?? string.Empty;
                dic[HEADER_TABLE_ROW] = section.HeaderRow.ToString();
                dic[FOOTER_TABLE_ROW] = section.FooterRow.ToString();

                // A vertical-table property is built only when the section has a name and more
                // than one field.
                if (section.VrtTabName != null && section.VrtTabFields != null && section.VrtTabFields.Count > 1)
                {
                    // Any earlier property of that name is removed first, so repeated calls
                    // replace it rather than adding a second one.
                    PropertyXInfo propYInfo = (PropertyXInfo)_Doc.GetPropertyInfoByName(section.VrtTabName);
                    if (propYInfo != null)
                        SetterClassInfo.RemovePropertyInfo(_Doc.Class, propYInfo);

                    propYInfo = new PropertyXInfo();
                    SetterPropertyInfo.SetParam(propYInfo, "type", TypeProperty.DocumentTableType);
                    SetterPropertyInfo.SetParam(propYInfo, "name", section.VrtTabName);
                    SetterClassInfo.AddPropertyInfo(_Doc.Class, propYInfo);
                    // Each field becomes a child property named and described by its key, typed by
                    // its value, with sorting off.
                    foreach (KeyValuePair<string, TypeProperty> pair in section.VrtTabFields)
                    {
                        PropertyXInfo info = new PropertyXInfo();
                        info.Description = pair.Key;
                        SetterPropertyInfo.SetParam(info, "type", pair.Value);
                        SetterPropertyInfo.SetParam(info, "name", pair.Key);
                        SetterPropertyInfo.SetParam(info, "sort", false);
                        SetterPropertyInfo.AddPropertyInfo(propYInfo, info);
                    }
                }
            } 
        }

        /// <summary>
        /// Rebuilds the section list from table properties that carry GRP_FIELD_NAME; missing keys
        /// read as an empty name or row 0 through Convert.
        /// </summary>
        public void Load()
        {
            _Sections.Clear();
            foreach (PropertyXInfo property in _Doc.Properties)
            {
                if (property.Type == TypeProperty.DocumentTableType && property.ExtendedProperties.Contains(GRP_FIELD_NAME))
                {
                    DocumentSection section = new DocumentSection();
                    section.VrtTabName = Convert.ToString(property.ExtendedProperties[VRT_TAB_NAME]);
                    section.HeaderRow = Convert.ToInt32(property.ExtendedProperties[HEADER_TABLE_ROW]);
                    section.FooterRow = Convert.ToInt32(property.ExtendedProperties[FOOTER_TABLE_ROW]);
                    section.DynTableId = Convert.ToInt32(property.ExtendedProperties[Utils.TABLE_ID]);
                    section.DocTableInfo = property;
                    _Sections.Add(section);

                    // When the saved vertical-table property exists, its child names and types
                    // restore the field set; duplicate child names would make Add throw.
                    PropertyInfo vrtTabProp = _Doc.GetPropertyInfoByName(section.VrtTabName);
                    if (vrtTabProp != null)
                    {
                        section.VrtTabFields = new Dictionary<string, TypeProperty>();
                        foreach (PropertyInfo info in vrtTabProp.PropertyTable)
                        {
                            section.VrtTabFields.Add(info.Name, info.Type);
                        }
                    }
                }
            }
        }
    }

    public class DocumentSection
    {        
        /// <summary>
        /// Set by SetTable or Load; Process skips sections where it is still null.
        /// </summary>
        public PropertyXInfo DocTableInfo;
        public int DynTableId;
        public string VrtTabName;
        public Dictionary<string, TypeProperty> VrtTabFields;

        public int HeaderRow;
        public int FooterRow;
        public int FooterRowsCount;
        public List<string> HeaderItems;
        public List<string> FooterItems;

        public List<int> StartGroups = new List<int>();

        public DocumentSection()
        {
        }

        internal void AddNewGroup(int tableRow)
        {
            if (!StartGroups.Contains(tableRow))
                StartGroups.Add(tableRow);
        }
    }

    /// <summary>
    /// Header and footer marker items for one table; a list stays null when no row of that kind had
    /// markers.
    /// </summary>
    public class DocumentSummariesContent
    {
        public List<string> HeaderItems;
        public List<string> FooterItems;
    }
}
