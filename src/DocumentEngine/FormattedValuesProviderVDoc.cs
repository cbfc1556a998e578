/*
 * Feeds a report view from an RTFDocument and writes its edits back. Readers set TabNum first (0
 * for the header, n for table TABn) and then RowIndex, after which TryGetValue, TryGetValueRaw,
 * TryGetProp and GetMerges read from the chosen row. SaveValue, AddTableRow and RemoveTableRow
 * wrap their changes in StartTraceChanges/StopTraceChanges and re-raise FieldChanged for each
 * traced field, while document events arrive through _VDoc_FieldChange and PageDataChangedHandler;
 * every path filters by CheckChangeProposition against the editing row kept on _MainProvider. For
 * multisided documents SaveValue also copies exchange-side fields into the TAB9000 route table.
 */
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.DocEngine;
using DMF.Report;
using DMF.Report.Control;
using DMF.Report.Document;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using ZvitInterface;
using ZvitInterface.Doc;
using static ZvitInterface.ObjHelper;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using DMF.Report.Info;

/*===============================================================================================================
 * *
 * VDoc specific implementation of the formatted values provider
 * for document population
 * 
 * *
 * ==============================================================================================================
 */

namespace ZvitShared.DocumentEngine
{
    public class FormattedValuesProviderVDoc : FormattedValuesProviderBase
    {
        private DocValueFormatter _Formatter;
        private RTFDocument _VDoc;
        private IDocumentRow _Row;
        private IDocumentTable _DocTable;
        /// <summary>
        /// Names of the document fields that hold each exchange side's EDRPOU; entry i pairs with
        /// entry i of DEPTSides and with row i of the route table.
        /// </summary>
        private List<string> EDRPOUSides
        {
            get { return _VDoc.ExchangeSidesEDRPOU; }
        }

        private List<string> DEPTSides
        {
            get { return _VDoc.ExchangeSidesDEPT; }
        }

        private bool _ForExport;
        private ZDocumentImplData _DocData;
        private RTFDocRoute _Route;
        private string _CharCode;
        public override string CharCode
        {
            get { return _CharCode; }
        }

        private string _Guid;
        public override string Guid
        {
            get { return _Guid; }
        }

        private string _DictValue;
        /// <summary>
        /// Set by GetRefBookValue and read by refBookAdapter_ShowDictionaryEvent while the
        /// dictionary dialog is open.
        /// </summary>
        private PropertyXInfo _DictField;

        private int _TabNum;
        /// <summary>Selecting a table (0 for the header) makes its columns the ones TryGetValue reads.</summary>
        public override int TabNum
        {
            get { return _TabNum; }
            // Nonzero values resolve to table TAB plus the number, e.g. 3 reads TAB3; _Row is not
            // refreshed here, so RowIndex has to be set after TabNum.
            set { _TabNum = value; _DocTable = value == 0 ? null : _VDoc.GetTable("TAB" + value.ToString()); }
        }

        private int _RowIndex;
        /// <summary>Selecting a row of the current table makes it the row TryGetValue reads.</summary>
        public override int RowIndex
        {
            get { return _RowIndex; }
            // With no table selected the document itself serves as the row and the index is only
            // stored.
            set { _RowIndex = value; _Row = _DocTable == null ? _VDoc as IDocumentRow : _DocTable.GetRow(value); }
        }

        /// <summary>
        /// Finds the side position of a changed field, checking the EDRPOU list first, and ignores
        /// fields in neither list. The first side change rebuilds the whole route table; once
        /// RouteTableChanged is set, later changes only remap their own row.
        /// </summary>
        private void CheckSidesTableFields(string fieldName, IDocumentTable sidesTable)
        {
            int rowIndex = -1;
            if (EDRPOUSides.Contains(fieldName))
            {
                rowIndex = EDRPOUSides.IndexOf(fieldName);
            }
            else if (DEPTSides.Contains(fieldName))
            {
                rowIndex = DEPTSides.IndexOf(fieldName);
            }
            else
            {
                return;
            }
            if (!RouteTableChanged)
            {
                ResetRouteTable(sidesTable);
            }
            MapRouteTableRow(sidesTable, rowIndex);
            RouteTableChanged = true;
        }

        /// <summary>
        /// Resizes the route table to one row per EDRPOUSides entry by adding or removing rows at
        /// the end, then remaps every row. For example, 2 rows and 4 sides add two rows; 5 rows and
        /// 3 sides give delta -2, so the loop removes rows 4 and 3 and leaves rows 0 to 2 in place.
        /// </summary>
        private void ResetRouteTable(IDocumentTable sidesTable)
        {
            int currentCount = sidesTable.GetRowCount();
            if (EDRPOUSides.Count != currentCount)
            {
                int delta = EDRPOUSides.Count - currentCount;
                if (delta > 0)
                {
                    for (int i = 0; i < delta; i++)
                    {
                        sidesTable.NewRow();
                    }
                }
                else
                {
                    for (int i = currentCount - 1; i > currentCount - 1 + delta; i--)
                    {
                        sidesTable.RemoveRow(i);
                    }
                }
                currentCount = sidesTable.GetRowCount();
            }
            for (int i = 0; i < currentCount; i++)
            {
                MapRouteTableRow(sidesTable, i);
            }
        }

        /// <summary>
        /// Copies the EDRPOU and department values of side index into route row index; both side
        /// lists need an entry at that index.
        /// </summary>
        private void MapRouteTableRow(IDocumentTable sidesTable, int index)
        {
            IDocumentRow row = sidesTable.GetRow(index);

            string edrpou = _VDoc.GetValue(EDRPOUSides[index]) as string;
            string dept = _VDoc.GetValue(DEPTSides[index]) as string;

            row.SetValue("DOCROUTE_EDRPOU", edrpou);
            row.SetValue("DOCROUTE_DEPT", dept);
            // Row 0 gets no partner lookup; other rows get INN and name from the partner found by
            // EDRPOU, department and the card's organisation, and only when the table has both
            // columns.
            if ((index != 0) && (sidesTable.GetPropertyByName("DOCROUTE_NAME") != null) && (sidesTable.GetPropertyByName("DOCROUTE_INN") != null))
            {
                string ipn, name;
                GetPartner.GetPartnerIPNAndNameByEDRPOU(edrpou, dept, _DocData.FCardData.IDORG, out ipn, out name);
                row.SetValue("DOCROUTE_INN", ipn);
                row.SetValue("DOCROUTE_NAME", name);
            }

            if (sidesTable.GetPropertyByName("DOCROUTE_POSITION") != null)
            {
                row.SetValue("DOCROUTE_POSITION", index);
            }
        }

        /// <summary>
        /// docData.FTmpl has to be a ZRTFTemplateImplData, whose first RDCARD row supplies the char
        /// code and GUID (empty when the GUID column is null).
        /// </summary>
        public FormattedValuesProviderVDoc(bool forExport, ZDocumentImplData docData, RTFDocument vDoc)
        {
            _ForExport = forExport;
            _DocData = docData;
            var tmplData = docData.FTmpl as ZRTFTemplateImplData;
            _Route = tmplData.Route;
            _CharCode = tmplData.TmplDS.RDCARD[0].CHARCODE;
            _Guid = tmplData.TmplDS.RDCARD[0].IsGUIDNull() ? string.Empty : tmplData.TmplDS.RDCARD[0].GUID;
            // Only char code 1010 turns this flag on; it is passed to every PropertyInfo built by
            // InitSimplifiedPropertyInfo.
            _CheckN8AsBarcode = _CharCode == "1010";
            _Formatter = new DocValueFormatter(forExport, docData.FTmpl.AllNullFormatedValue, docData.FTmpl.NullFormatedValue, vDoc.GetAttribute("um_digit"));
            _VDoc = vDoc;
            _VDoc.FieldChange += new EventDocumentReportField(_VDoc_FieldChange);
            // PageDataChanged is assigned, not added to, and only when it has no handlers, so the
            // first provider on a document keeps page-data notifications and later ones leave them
            // alone.
            if ((_VDoc.PageDataChanged == null) || (_VDoc.PageDataChanged.GetInvocationList().Length == 0))
            {
                _VDoc.PageDataChanged = new PageDataChangedEventHandler(PageDataChangedHandler);
            }
            _Row = _VDoc as IDocumentRow;
            // _MainProvider is only ever set to this instance, so the editing row checked by
            // CheckChangeProposition lives here.
            _MainProvider = this;
            // Runs last because InitializeTempStorage walks _VDoc.Properties, which needs _VDoc
            // assigned.
            InitializeTempStorage();
        }

        private void PageDataChangedHandler(string table, int row, string fieldName)
        {
            if ((FieldChanged != null) && CheckChangeProposition(row))
            {
                // An empty table name or MAIN means tab 0; otherwise the digits after TAB are the
                // tab, so TAB12 gives 12.
                int tab = string.IsNullOrEmpty(table) || (table == "MAIN") ? 0 : Convert.ToInt16(table.Substring(3));
                FieldChanged(fieldName, tab, row);
            }
        }

        private void _VDoc_FieldChange(object sender, DocumentReportFieldChangeEventArgs args)
        {
            if ((FieldChanged != null) && CheckChangeProposition(args.Row))
            {
                int tab = string.IsNullOrEmpty(args.Table) || (args.Table == "MAIN") ? 0 : Convert.ToInt16(args.Table.Substring(3));
                FieldChanged(args.Field, tab, args.Row);
            }
        }

        public override int GetTableRowsCount(int tabNum)
        {
            return _VDoc.GetTableRowCount("TAB" + tabNum.ToString());
        }

        /// <summary>
        /// In table mode a known column with no current row still counts as found, with an empty
        /// value. A cell format, when present, is merged into style via ApplyFormat; an unknown
        /// name yields an empty string and false.
        /// </summary>
        public override bool TryGetValue(string name, out string value, ref Style style)
        {
            DocumnetRowCellFormat documnetRowCellFormat = null;
            bool flag = false;
            value = null;
            if (_DocTable != null)
            {
                PropertyXInfo propertyByName = _DocTable.GetPropertyByName(name) as PropertyXInfo;
                if (propertyByName != null)
                {
                    if (_Row == null)
                    {
                        value = "";
                    }
                    else
                    {
                        value = _Formatter.GetFormattedValue(propertyByName, _Row.GetStringValue(propertyByName));
                        documnetRowCellFormat = _Row.GetFormat(propertyByName);
                    }
                    flag = true;
                }
            }
            else
            {
                PropertyXInfo propertyXInfoByName = _VDoc.GetPropertyInfoByName(name) as PropertyXInfo;
                if (propertyXInfoByName != null)
                {
                    value = _Formatter.GetFormattedValue(propertyXInfoByName, _VDoc.GetStringValue(propertyXInfoByName));
                    documnetRowCellFormat = _VDoc.GetFormat(propertyXInfoByName);
                    flag = true;
                }
            }
            if (documnetRowCellFormat != null)
            {
                style = base.ApplyFormat(style, documnetRowCellFormat);
            }
            if (!flag)
            {
                value = string.Empty;
            }
            return flag;
        }

        /// <summary>
        /// Merges exist only for table rows; the header returns null.
        /// </summary>
        public override DocumentRowMerge[] GetMerges()
        {
            if (_DocTable != null && _Row != null)
            {
                return _Row.GetMerges();
            }
            return null;
        }

        public override bool TryGetProp(string name, out SimpleVisualDocument.PropertyInfo pInfo)
        {
            PropertyXInfo propertyXInfo;
            if (_DocTable == null)
            {
                propertyXInfo = _VDoc.GetPropertyInfoByName(name) as PropertyXInfo;
                if (propertyXInfo != null)
                {
                    pInfo = InitSimplifiedPropertyInfo(propertyXInfo);
                    return true;
                }
            }
            else
            {
                propertyXInfo = _DocTable.GetPropertyByName(name) as PropertyXInfo;
                if (propertyXInfo != null)
                {
                    pInfo = InitSimplifiedPropertyInfo(propertyXInfo);
                    return true;
                }
            }
            pInfo = null;
            return false;
        }

        private SimpleVisualDocument.PropertyInfo InitSimplifiedPropertyInfo(PropertyXInfo pXInfo)
        {
            // The current TabNum goes into the info, and the format is always read from the
            // document. Fields with the hidden extended property are not printed, and
            // BlockReceiverEditing only blocks on the Send route.
            SimpleVisualDocument.PropertyInfo propertyInfo = new SimpleVisualDocument.PropertyInfo(pXInfo, TabNum, _CheckN8AsBarcode)
            {
                Format = _VDoc.GetFormat(pXInfo),
                NotPrinting = pXInfo.ExtendedProperties.Contains("hidden"),
                BlockedReceiverEditing = _Route == RTFDocRoute.Send && pXInfo.ExtendedProperties.Contains("BlockReceiverEditing")
            };
            return propertyInfo;
        }

        /// <summary>
        /// Header fields win and return 0; otherwise the table-type properties are scanned in
        /// document order and the number after the first three characters of the first table with
        /// the column is returned, e.g. TAB5 gives 5. Unknown names also return 0.
        /// </summary>
        public override int GetTableIndex(string propertyName)
        {
            if (_VDoc.GetPropertyInfoByName(propertyName) != null)
            {
                return 0;
            }
            foreach (PropertyInfo p in _VDoc.Properties)
            {
                if (p.Type == TypeProperty.DocumentTableType)
                {
                    PropertyInfo pInfo = _VDoc.GetTable(p.Name).GetPropertyByName(propertyName);
                    if (pInfo != null)
                    {
                        return int.Parse(p.Name.Substring(3));
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Records the edited row on _MainProvider so that, while the traced changes are reported,
        /// changes on other rows except row 0 are filtered out; it goes back to -1 once reporting
        /// ends.
        /// </summary>
        public override void SaveValue(SimpleVisualDocument.PropertyInfo propertyInfo, object value, bool dictionarySelection)
        {
            List<string> changedFields = new List<string>();
            _MainProvider._EditingRow = RowIndex;
            try
            {
                _VDoc.StartTraceChanges();
                if (dictionarySelection)
                {
                    // Dictionary picks go through SetTableField as text, with MAIN naming the
                    // header.
                    _VDoc.SetTableField(TabNum == 0 ? "MAIN" : "TAB" + TabNum.ToString(), RowIndex, propertyInfo.PXInfo.Name, value == null ? null : value.ToString());
                }
                else
                {
                    // Non-empty numbers for Double fields are rounded away from zero to the
                    // field's positive Digits, else to the document's um_digit attribute; e.g.
                    // 1.125 with 2 digits becomes 1.13.
                    if (((value != null) && !string.IsNullOrEmpty(value.ToString())) && (propertyInfo.PXInfo.Type == TypeProperty.Double))
                    {
                        int digit;
                        double d = Convert.ToDouble(value);
                        if (propertyInfo.PXInfo.Digits.HasValue && (propertyInfo.PXInfo.Digits.Value > 0))
                        {
                            digit = propertyInfo.PXInfo.Digits.Value;
                        }
                        else
                        {
                            digit = Convert.ToInt32(_VDoc.GetAttribute("um_digit"));
                        }
                        value = Math.Round(d, digit, MidpointRounding.AwayFromZero);
                    }
                    _Row.SetValue(propertyInfo.PXInfo, value);
                }
                if (FieldChanged != null)
                {
                    foreach (Document.ChangeField field in _VDoc.ChangedFields.Values)
                    {
                        if (CheckChangeProposition(field.Row))
                        {
                            int tabNum = string.IsNullOrEmpty(field.Table) || (field.Table == "MAIN") ? 0 : Convert.ToInt16(field.Table.Substring(3));
                            // Table changes are reported on the edited row and top-level changes
                            // on row 0, under the tab of the changed field.
                            FieldChanged(field.Field, tabNum, (tabNum > 0) ? RowIndex : 0);
                        }
                    }
                }
                // The changed field names are copied before StopTraceChanges, and the route table
                // is synced only after the editing row is cleared.
                if (DocRouteSide.IsDocMultisided(_VDoc))
                {
                    changedFields = _VDoc.ChangedFields.Values.Select(field => field.Field).ToList();
                }
            }
            finally
            {
                _VDoc.StopTraceChanges();
            }
            _MainProvider._EditingRow = -1;
            if (changedFields.Count > 0)
            {
                // TAB9000 holds the DOCROUTE side rows; without it the side sync is skipped.
                IDocumentTable sidesTable = _VDoc.GetTable("TAB9000") as IDocumentTable;
                if (sidesTable != null)
                {
                    for (int i = 0; i < changedFields.Count; i++)
                    {
                        CheckSidesTableFields(changedFields[i], sidesTable);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored string without formatting or style; in table mode RowIndex must have
        /// been set so that _Row points at a row.
        /// </summary>
        public override bool TryGetValueRaw(string name, out string value)
        {
            if (_DocTable != null)
            {
                PropertyXInfo propertyByName = _DocTable.GetPropertyByName(name) as PropertyXInfo;
                if (propertyByName != null)
                {
                    value = _Row.GetStringValue(propertyByName);
                    return true;
                }
            }
            else
            {
                PropertyXInfo propertyXInfoByName = _VDoc.GetPropertyInfoByName(name) as PropertyXInfo;
                if (propertyXInfoByName != null)
                {
                    value = _VDoc.GetStringValue(propertyXInfoByName);
                    return true;
                }
            }
            value = string.Empty;
            return false;
        }

        private string _CallingTable;
        private int _EditingRow = -1;
        private bool _CheckN8AsBarcode = false;
        /// <summary>
        /// Opens the dictionary only when the field's Dictionary is an integer index and the field
        /// is not NotEditableAndBlocking. A confirmed choice returns its value, or empty when it
        /// has none; a cancelled dialog or an unusable field returns null. The handler is detached
        /// afterwards even when the dialog throws.
        /// </summary>
        public override string GetRefBookValue(PropertyXInfo propertyXInfo, string value)
        {
            _DictValue = value;
            _DictField = propertyXInfo;

            IReportDictionary dic = DMFEnvironment.GetObject<IReportDictionary>();
            int dictIndex;

            if (int.TryParse(propertyXInfo.Dictionary, out dictIndex) && propertyXInfo.IsEditable != EEditableValue.NotEditableAndBlocking)
            {
                try
                {
                    dic.ShowDictionaryEvent += new ShowDictionaryEventHandler(refBookAdapter_ShowDictionaryEvent);
                    if (dic.ShowDictionary(dictIndex, string.Empty))
                    {
                        return dic.DictionaryDataValue != null ? dic.DictionaryDataValue : string.Empty;
                    }
                    return null;
                }
                finally
                {
                    dic.ShowDictionaryEvent -= new ShowDictionaryEventHandler(refBookAdapter_ShowDictionaryEvent);
                    _VDoc.StopTraceChanges();
                }
            }
            return null;
        }

        private void refBookAdapter_ShowDictionaryEvent(object sender, ShowDictionaryEventArgs arg)
        {
            // The dictionary date starts as the first day of the current month and is replaced by
            // DOCDATE when it has a value; any error reading DOCDATE keeps the default.
            arg.DocPerDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            try
            {
                DateTime? dtValue = _VDoc.GetDateValue("DOCDATE");
                if (dtValue != null)
                {
                    arg.DocPerDate = (DateTime)dtValue;
                }
            }
            catch { }
            // Table-type properties take their DicType, others their own type; only Integer maps
            // to the LONG dictionary type.
            var dicType = _DictField.Type == TypeProperty.DocumentTableType ? _DictField.DicType : _DictField.Type;
            arg.DicCellInfo = new CellInfo() { FieldName = _DictField.Name, DicType = dicType == TypeProperty.Integer ? "LONG" : null };
            arg.FirmCode = _DocData.InitIdOrg;
        }
        /// <summary>
        /// Lets outside code raise FieldChanged through the same row filter as the document events.
        /// </summary>
        public void CallFieldChanged(string fld, int tab, int row)
        {
            if ((FieldChanged != null) && CheckChangeProposition(row))
            {
                FieldChanged.Invoke(fld, tab, row);
            }
        }

        FormattedValuesProviderVDoc _MainProvider;

        /// <summary>
        /// Passes when no edit is in progress, for row 0, or for the row being edited; e.g. while
        /// row 3 is edited, a change on row 5 is suppressed and one on row 0 passes.
        /// </summary>
        private bool CheckChangeProposition(int row)
        {
            return ((_MainProvider._EditingRow == -1) || (row == 0) || (row == _MainProvider._EditingRow));
        }

        public override event DataFieldChanged FieldChanged;

        /// <summary>
        /// Each traced field is reported under the tab that was given and with its own row, not the
        /// current RowIndex.
        /// </summary>
        public override void AddTableRow(int table, int beforeRow)
        {
            try
            {
                _VDoc.StartTraceChanges();

                _VDoc.AddTableRow("TAB" + table.ToString(), beforeRow);

                if (FieldChanged != null)
                {
                    foreach (Document.ChangeField field in _VDoc.ChangedFields.Values)
                    {
                        if (CheckChangeProposition(field.Row))
                        {
                            int tabNum = string.IsNullOrEmpty(field.Table) || (field.Table == "MAIN") ? 0 : Convert.ToInt16(field.Table.Substring(3));
                            FieldChanged(field.Field, table, field.Row);
                        }
                    }
                }
            }
            finally
            {
                _VDoc.StopTraceChanges();
            }
        }

        /// <summary>
        /// The last remaining row is never removed: its values are cleared instead and false is
        /// returned. Table changes are then reported on the current RowIndex and header changes on
        /// row 0.
        /// </summary>
        public override bool RemoveTableRow(int table, int row)
        {
            bool res;
            try
            {
                _VDoc.StartTraceChanges();

                string tableName = "TAB" + table.ToString();

                if (_VDoc.GetTableRowCount(tableName) > 1)
                {
                    _VDoc.RemoveTableRow(tableName, row);
                    res = true;
                }
                else
                {
                    IDocumentTable tab = _VDoc.GetTable(tableName);
                    IDocumentRow r = tab.GetRow(0);
                    foreach (PropertyInfo p in tab.Properties)
                    {
                        r.SetValue(p, null);
                    }
                    res = false;
                }

                if (FieldChanged != null)
                {
                    foreach (Document.ChangeField field in _VDoc.ChangedFields.Values)
                    {
                        if (CheckChangeProposition(field.Row))
                        {
                            int tabNum = string.IsNullOrEmpty(field.Table) || (field.Table == "MAIN") ? 0 : Convert.ToInt16(field.Table.Substring(3));
                            FieldChanged(field.Field, table, (tabNum > 0) ? RowIndex : 0);
                        }
                    }
                }

                return res;
            }
            finally
            {
                _VDoc.StopTraceChanges();
            }
        }

        public override List<DMF.DocEngine.ReportSignerItem> SignerImages { get; set; }

        /// <summary>
        /// Creates empty temporary slots for signer and image fields found by name prefix; IMGFIELD
        /// properties get a slot only when they are user image fields, which are also collected in
        /// _NewImageFields.
        /// </summary>
        protected override void InitializeTempStorage()
        {
            foreach (PropertyInfo p in _VDoc.Properties)
            {
                if ((p.Name.StartsWith("IMAGEFIELD")) ||
                    (p.Name.StartsWith("POSNAME")) ||
                    (p.Name.StartsWith("SIGNERINFO")) ||
                    (p.Name.StartsWith("POSTNAME")) ||
                    (p.Name.StartsWith("IMGFIELD")))
                {
                    if (p.Name.StartsWith("IMGFIELD"))
                    {
                        var imgFld = new ReportImageFieldInfo(p as PropertyXInfo);
                        if (imgFld.UserImageField)
                        {
                            _NewImageFields.Add(imgFld);
                            _TempValueStorage[p.Name] = null;
                        }
                    }
                    else
                    {
                        _TempValueStorage[p.Name] = null;
                    }
                }
            }
        }

        public override Bitmap GetStatusStamp()
        {
            // Archived documents use the status saved with them; others read the current status by
            // card code. Statuses without their own image fall back to the approved stamp when the
            // card is approved, or null.
            var status = _DocData.IsArchivedDoc ? _DocData.FDocSendStt : GetReps.GetDocSTT(_DocData.FCardCode);
            switch (status)
            {
                case DocSendStt.DS_STT_REC:
                    return DMF.DocEngine.Resources.Images.imgDocImported;
                case DocSendStt.DS_STT_REJ:
                    return DMF.DocEngine.Resources.Images.imgDocReturned;
                case DocSendStt.DS_STT_DEL:
                    return DMF.DocEngine.Resources.Images.imgDocDelivered;
                case DocSendStt.DS_STT_RZ1:
                    return DMF.DocEngine.Resources.Images.blocked;
                case DocSendStt.DS_STT_PAC:
                    return DMF.DocEngine.Resources.Images.imgDocCanceled;
                case DocSendStt.DS_STT_RZK:
                    return DMF.DocEngine.Resources.Images.docRejected;
                default:
                    if (GetRTFs.CheckDocumentApproved(_DocData.FCardCode))
                    {
                        return ZvitInterface.Doc.DocEdit.docApproved;
                    }
                    return null;
            }
        }

        /// <summary>
        /// Delegates the record lookup to the dictionary service from DMFEnvironment.
        /// </summary>
        public override Dictionary<string, object> GetRecord(DataTable table, string num, string caption)
        {
            IReportDictionary dic = DMFEnvironment.GetObject<IReportDictionary>();
            return dic.GetRecord(table, num, caption);
        }
    }
}
