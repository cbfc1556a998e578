/*
 * Exposes one RTFDocument to the visual document engine as formatted field values, property
 * metadata and table-row edits, and passes the document's change notifications on through
 * FieldChanged. Callers set TabNum first, which picks the header (0) or table "TAB<n>", and then
 * RowIndex, which picks the row that later reads and writes use. Edits run between
 * StartTraceChanges and StopTraceChanges, so the document's ChangedFields can be replayed
 * afterwards as FieldChanged events. While SaveValue runs, the edited row is recorded on the main
 * provider, and changes reported for other non-header rows are dropped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.DocEngine;
using DMF.Report;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics
{
    class DocHrefFormattedValuesProvider : FormattedValuesProviderBase
    {
        ZvitShared.Helpers.DocValueFormatter _Formatter;
        /// <summary>
        /// Current row for reads and writes. When the header is selected this is the document
        /// itself.
        /// </summary>
        DMF.Document.Data.IDocumentRow _Row;
        /// <summary>
        /// Null when the header is selected. It decides whether name lookups search table columns
        /// or the document's header properties.
        /// </summary>
        DMF.Document.Data.IDocumentTable _DocTable;
        
        bool _ForExport;
        RTFDocument _RtfDoc;
        ZvitInterface.DocSendStt _StatusImage;
        string _CharCode;
        /// <summary>
        /// Holds the shared _EditingRow that CheckChangeProposition reads. The constructor shown
        /// sets it to this instance.
        /// </summary>
        DocHrefFormattedValuesProvider _MainProvider;
        /// <summary>
        /// -1 means no save is in progress, so every change notification passes the filter.
        /// </summary>
        int _EditingRow = -1;
        /// <summary>
        /// True only when the char code is "1010". It is passed to each PropertyInfo built in
        /// TryGetProp.
        /// </summary>
        bool _CheckN8AsBarcode;
        /// <summary>
        /// Inserts a row into TAB&lt;table&gt; before beforeRow, then replays each field change
        /// recorded during the insert as a FieldChanged event.
        /// </summary>
        public override void AddTableRow(int table, int beforeRow)
        {
            try
            {
                // Tracing must start before the insert so that ChangedFields holds exactly the
                // fields it touched. The finally block stops tracing even if the insert throws.
                _RtfDoc.StartTraceChanges();
                _RtfDoc.AddTableRow("TAB" + table.ToString(), beforeRow);
                if (FieldChanged != null)
                    foreach (DMF.Document.Document.ChangeField fld in _RtfDoc.ChangedFields.Values)
                    {
                        if (!CheckChangeProposition(fld.Row))
                            continue;
                        int tb = 0;
                        if (!string.IsNullOrEmpty(fld.Table) && fld.Table != "MAIN")
                            tb = System.Convert.ToInt16(fld.Table.Substring(3));
                        FieldChanged(fld.Field, table, fld.Row);
                    }
            }
            finally
            {
                _RtfDoc.StopTraceChanges();
            }

        }

        /// <summary>
        /// Deletes a row only when the table has more than one row. Otherwise it blanks the last
        /// row and returns false, so a table never becomes empty through this method.
        /// </summary>
        public override bool RemoveTableRow(int table, int row)
        {
            try
            {
                _RtfDoc.StartTraceChanges();
                string tabName = "TAB" + table.ToString();
                bool removed = false;
                if (_RtfDoc.GetTableRowCount(tabName) > 1)
                {
                    _RtfDoc.RemoveTableRow(tabName, row);
                    removed =  true;
                }
                else
                {
                    // Keeping the single row and nulling each column leaves the table with one
                    // empty row instead of none.
                    IDocumentTable dt = _RtfDoc.GetTable(tabName);
                    IDocumentRow dr = dt.GetRow(0);
                    foreach (DMF.Document.MetaInfo.PropertyInfo pi in dt.Properties)
                    {
                        dr.SetValue(pi, null);
                    }
                }
                if (FieldChanged != null)
                    foreach (DMF.Document.Document.ChangeField fld in _RtfDoc.ChangedFields.Values)
                    {
                        if (!CheckChangeProposition(fld.Row))
                            continue;
                        int tb = 0;
                        if (!string.IsNullOrEmpty(fld.Table) && fld.Table != "MAIN")
                            tb = System.Convert.ToInt16(fld.Table.Substring(3));
                        // Table fields are reported at this provider's RowIndex, and header fields
                        // at row 0.
                        FieldChanged(fld.Field, table, tb > 0 ? RowIndex : 0);
                    }
                return removed;
            }
            finally
            {
                _RtfDoc.StopTraceChanges();
            }

        }
        public DocHrefFormattedValuesProvider(bool forExport, string charCode, RTFDocument rtfDoc, ZvitInterface.DocSendStt statusImage)
        {
            _ForExport = forExport;
            _RtfDoc = rtfDoc;
            _StatusImage = statusImage;
            _CharCode = charCode;
            _CheckN8AsBarcode = _CharCode == "1010";
            // The formatter receives the export flag, "-" for both placeholder arguments, and the
            // document's um_digit attribute.
            _Formatter = new ZvitShared.Helpers.DocValueFormatter(_ForExport, "-", "-", _RtfDoc.GetAttribute("um_digit"));

            _RtfDoc.FieldChange += _VDoc_FieldChange;
            // PageDataChanged is assigned rather than added to, so this handler is installed only
            // when no handler exists yet. An existing handler is not replaced.
            if (_RtfDoc.PageDataChanged == null || _RtfDoc.PageDataChanged.GetInvocationList().Length==0)
                _RtfDoc.PageDataChanged = PageDataChangedHandler;
            // The provider starts on the header: TabNum defaults to 0 and _DocTable to null, so
            // the document itself serves as the row.
            _Row = _RtfDoc;
            _MainProvider = this;
            InitializeTempStorage();

        }

        /// <summary>
        /// Turns the table name into a number before raising FieldChanged. Both "MAIN" and an empty
        /// name give 0, and "TAB4" gives 4.
        /// </summary>
        private void PageDataChangedHandler(string table, int row, string fieldName)
        {
            if (FieldChanged != null && CheckChangeProposition(row))
            {
                int tb = 0;
                if (!string.IsNullOrEmpty(table) && table != "MAIN")
                    tb = System.Convert.ToInt16(table.Substring(3));
                FieldChanged(fieldName, tb, row);
            }
        }

        private void _VDoc_FieldChange(object sender, DMF.Report.Document.DocumentReportFieldChangeEventArgs args)
        {
            if (FieldChanged != null && CheckChangeProposition(args.Row))
            {
                int tb = 0;
                if (!string.IsNullOrEmpty(args.Table) && args.Table != "MAIN")
                    tb = System.Convert.ToInt16(args.Table.Substring(3));
                FieldChanged(args.Field, tb, args.Row);
            }
        }
        public override event DataFieldChanged FieldChanged;

        public override int GetTableRowsCount(int tabNum)
        {
            return _RtfDoc.GetTableRowCount("TAB" + tabNum.ToString());
        }

        /// <summary>
        /// Looks the name up among the current table's columns, or among the header properties when
        /// no table is selected. It formats the value and merges the cell format into style. An
        /// unknown name returns false with an empty value and leaves style unchanged.
        /// </summary>
        public override bool TryGetValue(string name, out string value, ref Style style)
        {
            DocumnetRowCellFormat docFmt = null;
            bool found = false;
            value = null;
            if (_DocTable != null)
            {
                PropertyXInfo pi = _DocTable.GetPropertyByName(name) as PropertyXInfo;
                if (pi != null)
                {
                    // A matching column with no selected row still counts as found, with an empty
                    // value.
                    if (_Row == null)
                        value = "";
                    else
                    {
                        value = _Formatter.GetFormattedValue(pi, _Row.GetStringValue(pi));
                        docFmt = _Row.GetFormat(pi );
                    }
                    found = true;
                }
            }
            else
            {
                PropertyXInfo pi = _RtfDoc.GetPropertyInfoByName(name) as PropertyXInfo;
                if (pi != null)
                {
                    value = _Formatter.GetFormattedValue(pi, _RtfDoc.GetStringValue(pi));
                    docFmt = _RtfDoc.GetFormat(pi );
                    found = true;
                }
            }
            if (docFmt != null)
                style = ApplyFormat(style, docFmt);
            if (!found)
                value = string.Empty;
            return found;
        }

        /// <summary>
        /// Merges exist only for table rows. The header returns null.
        /// </summary>
        public override DocumentRowMerge[] GetMerges()
        {
            if (_DocTable != null && _Row != null)
                return _Row.GetMerges();
            return null;
        }

        /// <summary>
        /// Builds engine metadata for a field in the current table or the header. NotPrinting is
        /// set when the property carries the "hidden" extended property. The format always comes
        /// from the document, not from the selected row.
        /// </summary>
        public override bool TryGetProp(string name, out DMF.DocEngine.SimpleVisualDocument.PropertyInfo pInfo)
        {
            if (_DocTable != null)
            {
                PropertyXInfo pi = _DocTable.GetPropertyByName(name) as PropertyXInfo;
                if (pi != null)
                {
                    bool notprinting = pi.ExtendedProperties.Contains("hidden");
                    pInfo = new DMF.DocEngine.SimpleVisualDocument.PropertyInfo(pi, this.TabNum, _CheckN8AsBarcode)
                    {
                        Format = _RtfDoc.GetFormat(pi),
                        NotPrinting = notprinting
                    };
                    return true;
                }

            }
            else
            {
                PropertyXInfo pi = _RtfDoc.GetPropertyInfoByName(name) as PropertyXInfo;
                if (pi != null)
                {
                    bool notprinting = pi.ExtendedProperties.Contains("hidden");
                    pInfo = new DMF.DocEngine.SimpleVisualDocument.PropertyInfo(pi, this.TabNum, _CheckN8AsBarcode)
                    {
                        Format = _RtfDoc.GetFormat(pi),
                        NotPrinting = notprinting
                    };
                    return true;
                }

            }
            pInfo = null;
            return false;
        }

        /// <summary>
        /// A header property gives 0. Otherwise the method scans the table-typed properties and
        /// returns the number after "TAB" of the first table that has the column. An unknown name
        /// also gives 0, the same as the header.
        /// </summary>
        public override int GetTableIndex(string propertyName)
        {
            if (_RtfDoc.GetPropertyInfoByName(propertyName) != null)
                return 0;
            foreach (DMF.Document.MetaInfo.PropertyInfo pi in _RtfDoc.Properties)
            {
                if (pi.Type == DMF.Document.MetaInfo.TypeProperty.DocumentTableType)
                    if (_RtfDoc.GetTable(pi.Name).GetPropertyByName(propertyName) != null)
                        return int.Parse(pi.Name.Substring(3));
            }
            return 0;

        }

        public override void SaveValue(DMF.DocEngine.SimpleVisualDocument.PropertyInfo propertyInfo, object value, bool dictionarySelection)
        {
            // Recording the row on the main provider makes CheckChangeProposition drop changes
            // reported for other table rows during this save.
            _MainProvider._EditingRow = this.RowIndex;
            try
            {
                _RtfDoc.StartTraceChanges();
                // A dictionary pick is written as a string through SetTableField, addressed by
                // table name and row.
                if (dictionarySelection)
                    _RtfDoc.SetTableField(TabNum == 0 ? "MAIN" : "TAB" + TabNum.ToString(), RowIndex, propertyInfo.PXInfo.Name, value == null ? null : value.ToString());
                else
                {
                    // Double values are rounded away from zero before storing. For example,
                    // 12.3456 with 2 digits is stored as 12.35. A missing or non-positive Digits
                    // falls back to the um_digit attribute.
                    if (value != null && !string.IsNullOrEmpty(value.ToString()) && propertyInfo.PXInfo.Type == TypeProperty.Double)
                    {
                        double obj = System.Convert.ToDouble(value);
                        int digits = propertyInfo.PXInfo.Digits == null || propertyInfo.PXInfo.Digits <= 0 ? System.Convert.ToInt32(_RtfDoc.GetAttribute("um_digit")) : propertyInfo.PXInfo.Digits.Value;
                        value = Math.Round(obj, digits, MidpointRounding.AwayFromZero);
                    }
                    _Row.SetValue(propertyInfo.PXInfo, value);
                }
                if (FieldChanged != null)
                    foreach (DMF.Document.Document.ChangeField fld in _RtfDoc.ChangedFields.Values)
                    {
                        if (!CheckChangeProposition(fld.Row))
                            continue;
                        int tb = 0;
                        if (!string.IsNullOrEmpty(fld.Table) && fld.Table != "MAIN")
                            tb = System.Convert.ToInt16(fld.Table.Substring(3));
                        FieldChanged(fld.Field, tb, tb > 0 ? RowIndex : 0);
                    }
            }
            finally
            {
                _RtfDoc.StopTraceChanges();
            }
            // Back to -1, so changes from every row pass the filter again.
            _MainProvider._EditingRow = -1;
        }

        /// <summary>
        /// Same lookup as TryGetValue, but it returns the stored string unformatted and applies no
        /// style.
        /// </summary>
        public override bool TryGetValueRaw(string name, out string value)
        {
            if (_DocTable != null)
            {
                PropertyXInfo pi = _DocTable.GetPropertyByName(name) as PropertyXInfo;
                if (pi != null)
                {
                    value = _Row.GetStringValue(pi);
                    return true;
                }
            }
            else
            {
                PropertyXInfo pi = _RtfDoc.GetPropertyInfoByName(name) as PropertyXInfo;
                if (pi != null)
                {
                    value = _RtfDoc.GetStringValue(pi);
                    return true;
                }
            }
            value = string.Empty;
            return false;

        }

        public override string GetRefBookValue(PropertyXInfo propertyXInfo, string value)
        {
            throw new NotImplementedException("FormattedValuesProviderVDoc.GetRefBookValue");
        }

        /// <summary>
        /// Lets outside code raise FieldChanged through the same row filter the document's own
        /// events use.
        /// </summary>
        public void CallFieldChanged(string fld, int tab, int row)
        {
            if (FieldChanged != null && CheckChangeProposition(row))
                FieldChanged(fld, tab, row);
        }

        /// <summary>
        /// Example: while row 3 is being saved, changes on row 3 and row 0 pass and a change on row
        /// 5 is dropped. When no save is running, every row passes.
        /// </summary>
        private bool CheckChangeProposition(int row)
        {
            return _MainProvider._EditingRow == -1 || row == 0 || (row ==_MainProvider._EditingRow );
        }

        public override List<ReportSignerItem> SignerImages
        {
            get;
            set;
        }

        /// <summary>
        /// Reserves an empty slot in _TempValueStorage for each property whose name starts with one
        /// of the listed prefixes. An IMGFIELD property gets a slot only if it has an ImageType
        /// extended property and is a user image field; in that case it is also added to
        /// _NewImageFields.
        /// </summary>
        protected override void InitializeTempStorage()
        {
            foreach (DMF.Document.MetaInfo.PropertyInfo pi in _RtfDoc.Properties)
            {
                if (pi.Name.StartsWith("IMAGEFIELD") || pi.Name.StartsWith("POSNAME") ||
                    pi.Name.StartsWith("POSTNAME") || pi.Name.StartsWith("SIGNERINFO") || pi.Name.StartsWith("IMGFIELD"))
                {
                    if (pi.Name.StartsWith("IMGFIELD"))
                    {
                        PropertyXInfo pxInfo = pi as PropertyXInfo;
                        if (pxInfo.ExtendedProperties.Contains("ImageType"))
                        {
                            ReportImageFieldInfo reportImageFieldInfo = new ReportImageFieldInfo(pxInfo);
                            if (reportImageFieldInfo.UserImageField)
                            {
                                _NewImageFields.Add(reportImageFieldInfo);
                                _TempValueStorage[pi.Name] = null;
                            }
                        }
                    }
                    else
                        _TempValueStorage[pi.Name] = null;

                }
            }
        }

        /// <summary>
        /// Maps the send status to a stamp image. Statuses not listed return null, and no stamp is
        /// drawn.
        /// </summary>
        public override System.Drawing.Bitmap GetStatusStamp()
        {
            switch (_StatusImage)
            {
                case DocSendStt.Imported:
                case DocSendStt.Transferred:
                    return DMF.DocEngine.Resources.Images.imgDocImported;
                case DocSendStt.Returned:
                case DocSendStt.ReturnedFromSED:
                    return DMF.DocEngine.Resources.Images.imgDocReturned;
                case DocSendStt.Delivered:
                    return DMF.DocEngine.Resources.Images.imgDocDelivered;
                case DocSendStt.BlockedByTB:
                    return DMF.DocEngine.Resources.Images.blocked;
            }
            return null;
        }

        public override Dictionary<string, object> GetRecord(DataTable table, string num, string caption)
        {
            throw new NotImplementedException("FormattedValuesProviderVDoc.GetRecord");
        }
        /// <summary>
        /// Always null for this provider.
        /// </summary>
        public override string Guid
        {
            get
            {
                return null;
            }
        }

        int _TabNum;
        /// <summary>Selecting a table (0 for the header) makes its columns the ones TryGetValue reads.</summary>
        public override int TabNum
        {
            get { return _TabNum; }
            // Set TabNum before RowIndex, because the RowIndex setter reads _DocTable. Changing
            // TabNum alone does not refresh _Row.
            set { _TabNum = value; _DocTable = value == 0 ? null : _RtfDoc.GetTable("TAB" + value.ToString()); }
        }

        int _RowIndex;
        /// <summary>Selecting a row of the current table makes it the row TryGetValue reads.</summary>
        public override int RowIndex
        {
            get { return _RowIndex; }
            // When the header is selected, _Row becomes the document whatever the index.
            set { _RowIndex = value; _Row = _DocTable == null ? _RtfDoc as DMF.Document.Data.IDocumentRow : _DocTable.GetRow(value); }
        }

        /// <summary>
        /// Returns the char code given to the constructor.
        /// </summary>
        public override string CharCode => _CharCode;
    }
}
