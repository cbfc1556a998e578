/*
 * Supports the input text editor: it answers dictionary and permission queries for the field under
 * the caret, nests layout suspension, blanks and restores print-hidden cells and fields, and
 * applies cell and text formatting to a selection. Field lookups first try the name-keyed field
 * mapping and otherwise fall back to the template cache of the table being edited, located through
 * the current editor state. The helper types keep that state. A comparer orders mapped fields by
 * their position in the text, a snapshot records where editing happens, and a per-table cache
 * holds each template cell's parsed property names, format and color.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win.UltraWinEditors;
using TXTextControl;
using DocumentTable = TXTextControl.Table;
using DMF.Report.Control;
using DMF.Document;
using DMF.Document.MetaInfo;
using DocumnetRowCellFormat = DMF.Document.Data.DocumnetRowCellFormat;
using DMF.Document.Data;

namespace ZvitShared.TextControl
{
    internal partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
    {

        #region Methods

        #region UI event handling

        /// <summary>
        /// Fills the dictionary request for the active field and lets the document complete it.
        /// Table, field and row come from the field mapping when the field name is mapped.
        /// Otherwise they come from the template cache of the edited table and the current editor
        /// state. Nothing is filled, and IsDicInited stays unset, when there is no document.
        /// </summary>
        protected virtual void BeforeSpr(object sender, ShowDictionaryEventArgs arg)
        {
            string tab;
            string fld;
            int row;

            if (this._TxtFieldMapping.ContainsKey(_ActiveTxtField.Name))
            {
                TxFieldMapInfo info = this._TxtFieldMapping[_ActiveTxtField.Name];
                tab = info.TableName;
                fld = info.FieldName;
                row = info.RowIndex;
            }
            else
            {
                TmplSrcCache tableCache = this._TablesInfo[_EditorInfo.CurrEditedTableID];
                TmplSrcFieldInfo srcCell = tableCache.GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum);
                tab = tableCache.DocTabName;
                fld = _EditorInfo.CurrEditedField.Name;
                row = _EditorInfo.DocTableRow;
            }


            var doc = this.DocImpl;
            if (doc != null)
            {
                arg.Filter = string.Empty;
                arg.FirmCode = _Ctx.FirmCode;
                doc.CallBeforeSpr(arg, tab, fld, row);

                // A period date the document left unset falls back to the first day of the current
                // month and year.
                if (arg.DocPerDate == default(DateTime))
                    arg.DocPerDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

                // Resolves the value of each linked data item the document asked for. Items named
                // "MAIN" read a document-level field, while other items read a row of the named
                // table at their own line.
                for (int i = 0; i < arg.DicDocData.Count; i++)
                {
                    DocDicData data = arg.DicDocData[i];

                    // Items with an empty table name keep whatever value they already had.
                    if (!string.IsNullOrEmpty(data.Table))
                    {
                        if (data.Table != "MAIN")
                            data.Value = doc.GetTableField(data.Table, data.Line, data.FieldName, false);
                        else
                            data.Value = doc.GetField(data.FieldName, false);
                    }
                }

                arg.IsDicInited = true;
            }
        }


        /// <summary>
        /// Визначає, чи дозволені операції з документ-рядками
        /// </summary>
        /// <returns></returns>
        public virtual bool CanOperateWithDocTableRow()
        {
            // Row operations need the caret inside a table row and an active field with a name.
            if (this._Adapter.Tables.GetItem() == null || this._Adapter.Tables.GetItem().Rows.GetItem() == null || this._ActiveTxtField == null || string.IsNullOrEmpty(this._ActiveTxtField.Name))
            {
                return false;
            }

            TxFieldMapInfo info;
            if (!_TxtFieldMapping.TryGetValue(_ActiveTxtField.Name, out info))
            {
                // An unmapped field is a template-table cell, so row operations are allowed for
                // it.
                return true;
            }

            if (info == null)
            {
                return false;
            }

            // Fields mapped to the document body ("MAIN") belong to no table row.
            return info.TableName != "MAIN";
        }


        /// <summary>
        /// Визначає, чи дозволені операції з документ-словниками
        /// Залежно від поля, операції будуть проводитись відносно таблиці, чи документа в цілому
        /// </summary>
        /// <returns></returns>
        public virtual bool CanOperateWithDictionary()
        {
            // Gives true when the resolved property names both a dictionary and a dictionary
            // field, or when its type is Pasport. Gives false when there is no active field, when
            // a mapped entry is null, or when no property can be resolved.
            if (this._ActiveTxtField == null)
            {
                return false;
            }
            PropertyXInfo p;
            if (!this._TxtFieldMapping.ContainsKey(_ActiveTxtField.Name))
            {
                // For unmapped fields the property is resolved through the template cell that the
                // caret maps to. If the name is not in that cell, p is null and false is returned.
                p = this._TablesInfo[_EditorInfo.CurrEditedTableID].GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum).GetPXInfoByName(_ActiveTxtField.Name);
            }
            else
            {
                TxFieldMapInfo info = this._TxtFieldMapping[_ActiveTxtField.Name];
                if (info == null)
                {
                    return false;
                }
                p = info.RefPropInfo as PropertyXInfo;
            }
            if (p == null)
            {
                return false;
            }
            return (!string.IsNullOrEmpty(p.Dictionary) && !string.IsNullOrEmpty(p.DicFieldName)) || (p.Type == TypeProperty.Pasport);
        }


        /// <summary>
        /// Поєднення [ctrl]+[space]
        /// Можливість відображення dropdown-списку вибору з заготовленими значеннями
        /// </summary>
        /// <returns></returns>
        public virtual bool CanOperateWithDropDownList()
        {
            // Only mapped fields qualify. The field's property needs a "dropdownlist" extended
            // property whose text holds at least one ';'. For example, "a;b" passes, while "a" or
            // a missing entry gives false.
            if (this._ActiveTxtField == null)
            {
                return false;
            }
            if (!this._TxtFieldMapping.ContainsKey(_ActiveTxtField.Name))
            {
                return false;
            }

            TxFieldMapInfo info = this._TxtFieldMapping[_ActiveTxtField.Name];
            if (info == null)
            {
                return false;
            }

            if (!(info.RefPropInfo is PropertyXInfo))
            {
                return false;
            }

            PropertyXInfo p = (PropertyXInfo)info.RefPropInfo;
            if (!p.ExtendedProperties.Contains("dropdownlist"))
            {
                return false;
            }
            if (!p.ExtendedProperties["dropdownlist"].ToString().Contains(';'.ToString()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Повертає DocumentTarget, в області якого перебуває поточе поле 
        /// </summary>
        /// <param name="activeTextField"></param>
        /// <returns></returns>
        public virtual DocumentTarget GetDocumentTarget(TextField activeTextField)
        {
            // Finds the document target whose start is the last one at or before the field. Starts
            // are 1-based, so each is shifted to 0-based and clamped at 0. The result is null for
            // a null field, when there are no targets, or when the field lies before the first
            // target.
            DocumentTarget docTarget = null;
            if (activeTextField == null)
            {
                return docTarget;
            }

            DocumentTargetCollection targets = this._Adapter.DocumentTargets;
            if (targets.Count <= 0)
            {
                return docTarget;
            }

            int TextFieldStart;
            if (activeTextField.Start <= 0)
            {
                TextFieldStart = 0;
            }
            else
            {
                TextFieldStart = activeTextField.Start - 1;
            }

            // Copies the targets into a list so that neighbouring items can be reached by index.
            List<DocumentTarget> targetsList = new List<DocumentTarget>();
            foreach (DocumentTarget target in targets)
            {
                targetsList.Add(target);
            }

            // The loop stops one item early because it reads i + 1. A single target is handled
            // before the loop, since the loop does not run for it.
            if (targetsList.Count == 1 && Math.Max(targetsList[0].Start - 1, 0) <= TextFieldStart)
            {
                return targetsList[0];
            }
            for (int i = 0; i < targetsList.Count - 1; i++)
            {
                int TargetStart;
                if (targetsList[i].Start <= 0)
                {
                    TargetStart = 0;
                }
                else
                {
                    TargetStart = targetsList[i].Start - 1;
                }

                int NextTargetStart;
                if (targetsList[i + 1].Start <= 0)
                {
                    NextTargetStart = 0;
                }
                else
                {
                    NextTargetStart = targetsList[i + 1].Start - 1;
                }

                // Trace with target starts 1, 11 and 21 (shifted to 0, 10 and 20). A field at
                // Start 25 gives 24, and at i = 1 (the last pair) 20 <= 24, so the third target is
                // chosen.
                if ((i == targetsList.Count - 2) && (NextTargetStart <= TextFieldStart))
                {
                    docTarget = targetsList[i + 1];
                    break;
                }

                // Continuing the trace, a field at Start 15 gives 14, which falls in [10, 20] at i
                // = 1, so the second target is chosen. Both bounds are inclusive, so a field
                // exactly at an inner target's start matches the earlier target.
                if ((TextFieldStart >= TargetStart) && (TextFieldStart <= NextTargetStart))
                {
                    docTarget = targetsList[i];
                    break;
                }
            }

            return docTarget;
        }

        #endregion

        #region Service methods

        /// <summary>
        /// Nestable suspension. Only the outermost call, made while the counter is 0, suspends
        /// layout and sends WM_SETREDRAW with 0 to stop painting. Every call needs a matching
        /// ResumeLayoutInternal.
        /// </summary>
        protected void SuspendLayoutInternal()
        {
            if (_LayoutLock == 0)
            {
                _Adapter.SuspendLayout();

                if (this._Adapter.TextControl != null)
                {
                    WinApi.SendMessage(this._Adapter.TextControl.Handle, WM_SETREDRAW, new IntPtr(0), new IntPtr(0));
                }
            }
            ++_LayoutLock;
        }

        protected void ResumeLayoutInternal()
        {
            // Redraw is turned back on, layout resumed and the control refreshed only when the
            // last nested suspension ends.
            --_LayoutLock;
            if (_LayoutLock == 0)
            {
                if (this._Adapter.TextControl != null)
                {
                    WinApi.SendMessage(this._Adapter.TextControl.Handle, WM_SETREDRAW, new IntPtr(1), new IntPtr(0));
                }
                this._Adapter.ResumeLayout();

                this._Adapter.Refresh();
            }
            // A resume with no matching suspend takes the counter to -1, which does nothing, and
            // the counter is then put back to 0.
            if (_LayoutLock < 0)
            {
                _LayoutLock = 0;
            }
        }


        /// <summary>
        /// This overload restores WM_SETREDRAW but does not refresh.
        /// </summary>
        protected void ResumeLayoutInternal(bool performLayout)
        {
            --_LayoutLock;
            if (_LayoutLock == 0)
            {
                if (this._Adapter.TextControl != null)
                {
                    WinApi.SendMessage(this._Adapter.TextControl.Handle, WM_SETREDRAW, new IntPtr(1), new IntPtr(0));
                }
                // Passes performLayout on to the adapter, and unlike the parameterless overload it
                // does not call Refresh.
                _Adapter.ResumeLayout(performLayout);
            }
            if (_LayoutLock < 0)
            {
                _LayoutLock = 0;
            }
        }


        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Отримати доступ до словника полів, що необхідний як джерело-словник для доступу до властивостего полів
        /// </summary>
        public Dictionary<TextField, PropertyXInfo> GetPropDictionary
        {
            // Builds a new dictionary on every read, keyed by each mapping's TextField. When
            // several mappings share one TextField, the first one in mapping order is kept. The
            // value is null when the mapped property is not a PropertyXInfo.
            get
            {
                Dictionary<TextField, PropertyXInfo> Result = new Dictionary<TextField, PropertyXInfo>();
                foreach (KeyValuePair<string, TxFieldMapInfo> kvp in _TxtFieldMapping)
                {
                    if (!Result.ContainsKey(kvp.Value.TxtTextField))
                    {
                        Result.Add(kvp.Value.TxtTextField, kvp.Value.RefPropInfo as PropertyXInfo);
                    }
                }
                return Result;
            }
        }


        /// <summary>
        /// Скриття, або відображення рядків та комірок таблиці
        /// </summary>
        public void SetHiddenOnPrintCellsState(bool hide)
        {
            // Works on each table that has a template cache, in two passes. The first pass
            // collects the columns whose template cells carry a not-printing mark. The second pass
            // blanks or restores those columns in every data row. The caret position and the
            // dynamic-row lock are restored in the finally block, even on failure.
            InputPosition oldpos = null;
            try
            {
                ProcDynRowsLock(true);

                oldpos = _Adapter.InputPosition;

                foreach (DocumentTable tbl in _Adapter.Tables)
                {
                    List<int> cellsTrack = new List<int>();
                    TmplSrcCache cache;
                    if (_TablesInfo.TryGetValue(tbl.ID, out cache))
                    {
                        int startTxtRow = cache.StartRow;
                        // Scans the template detail rows, starting at StartRow and running for
                        // DetRows rows, across 1-based columns. A column is added once for each
                        // template row that marks it, so it can appear more than once.
                        for (int rowIdx = startTxtRow; rowIdx < startTxtRow + cache.DetRows; rowIdx++)
                        {
                            for (int columnIdx = 1; columnIdx <= tbl.Columns.Count; columnIdx++)
                            {
                                TmplSrcFieldInfo fieldInfo = cache.GetInfo(rowIdx, columnIdx);

                                if (fieldInfo != null && fieldInfo.HasNotPrintingMark)
                                {
                                    cellsTrack.Add(columnIdx);
                                }
                            }
                        }

                        if (cellsTrack.Count == 0)
                        {
                            continue;
                        }

                        // The rows run from the template start up to the last row before the
                        // footer, inclusive. For example, with StartRow 3, 10 table rows and
                        // DynRowsFooter 2, rows 3 to 8 are processed.
                        for (int rowIdx = startTxtRow; rowIdx <= tbl.Rows.Count - cache.DynRowsFooter; rowIdx++)
                        {
                            foreach (int colIdx in cellsTrack)
                            {
                                var cell = tbl.Cells.GetItem(rowIdx, colIdx);
                                // The cell is selected before its text is read or replaced.
                                cell.Select();
                                if (hide)
                                {
                                    string oldCellContent;
                                    string newCellContent;

                                    if (cell.Length > -1)
                                    {
                                        oldCellContent = cell.Text;
                                        // Replaces the text with the same number of spaces so the
                                        // cell keeps its width. For example, "abc" becomes three
                                        // spaces.
                                        newCellContent = new string(' ', oldCellContent.Length).ToString();
                                    }
                                    else
                                    {
                                        oldCellContent = newCellContent = string.Empty;
                                    }

                                    // Stores the original text under the table ID, row and column,
                                    // replacing any earlier entry for that cell.
                                    _HiddenCellDescription[new HiddenField(tbl.ID, rowIdx, colIdx)] = oldCellContent;
                                    cell.Text = newCellContent;
                                }
                                else
                                {
                                    string oldText;
                                    // Only a stored, non-empty text is written back, so cells that
                                    // were empty, or never hidden, are left alone.
                                    if (this._HiddenCellDescription.TryGetValue(new HiddenField(tbl.ID, rowIdx, colIdx), out oldText) && !string.IsNullOrEmpty(oldText))
                                    {
                                        cell.Text = oldText;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                this._Adapter.InputPosition = oldpos;

                ProcDynRowsUnlock();
            }

            // The saved texts are discarded only after showing, so a hide followed by a show
            // restores them.
            if (!hide)
            {
                _HiddenCellDescription.Clear();
            }
        }

        #endregion


        /// <summary>
        /// Приховування або відображення прихованих полів документа
        /// </summary>
        public void SetVisibleFields(bool visible)
        {
            // Hides or shows the fields listed in HiddenFieldsMapping, keyed by field ID, and then
            // blanks or restores print-hidden table cells with the opposite flag.
            Dictionary<int, string> visPair = this.HiddenFieldsMapping;
            Selection old = _Adapter.Selection;

            // The keys are copied first because the loop writes to the same dictionary, which
            // would invalidate a live enumeration of its keys.
            List<int> keys = new List<int>(visPair.Keys);
            foreach (int fieldId in keys)
            {
                TextField actFld = _Adapter.TextFields.GetItem(fieldId);
                if (actFld != null)
                {
                    if (visible)
                    {
                        // Showing restores only a non-empty saved text. Hiding saves the current
                        // text and then clears the field.
                        if (!string.IsNullOrEmpty(visPair[actFld.ID]))
                        {
                            actFld.Text = visPair[actFld.ID];
                        }
                    }
                    else
                    {
                        visPair[actFld.ID] = actFld.Text;
                        actFld.Text = string.Empty;
                    }
                }
            }


            SetHiddenOnPrintCellsState(!visible);

            // Reselects the start and length of the selection that was read before the changes.
            if (old != null)
            {
                _Adapter.Select(old.Start, old.Length);
            }
        }

        #region Формати

        /// <summary>
        /// Describes one formatting job. The target is either a text field or an explicit selection
        /// start and length, and Fmt holds the properties to set.
        /// </summary>
        protected class TextFormatItem
        {
            public TextField Field;
            public int? SelStart;
            public int? SelLen;
            public DocumnetRowCellFormat Fmt;
            public TextFormatItem Clone()
            {
                return new TextFormatItem { Field = this.Field, SelStart = this.SelStart, SelLen = this.SelLen, Fmt = this.Fmt };
            }
        }


        /// <summary>
        /// Selects the target, using the field when one is set and otherwise the explicit range,
        /// and does nothing when neither is given. Each format property is applied only when it is
        /// non-null, so null means "leave unchanged". The cell under the selection, if any, also
        /// takes the back color and borders.
        /// </summary>
        private void ApplyFormat(TextFormatItem item)
        {
            if (item.Field != null)
            {
                _Adapter.Select(item.Field.Start, item.Field.Length);
            }
            else if (item.SelStart.HasValue && item.SelLen.HasValue)
            {
                _Adapter.Select(item.SelStart.Value, item.SelLen.Value);
            }
            else
            {
                return;
            }

            // Reads the table and cell at the new selection. Cell-level formatting is applied only
            // when the selection is inside a table.
            DocumentTable tbl = _Adapter.Tables.GetItem();
            TableCell tblCell = tbl != null ? tbl.Cells.GetItem() : null;

            if (item.Fmt.FontSize != null)
            {
                _Adapter.Selection.FontSize = item.Fmt.FontSize.Value;
            }

            if (item.Fmt.FontBold != null)
            {
                _Adapter.Selection.Bold = (bool)item.Fmt.FontBold;
            }

            if (item.Fmt.FontItalic != null)
            {
                _Adapter.Selection.Italic = (bool)item.Fmt.FontItalic;
            }

            if (item.Fmt.FontUnderline != null)
            {
                _Adapter.Selection.Underline = ((bool)item.Fmt.FontUnderline ? FontUnderlineStyle.Single : FontUnderlineStyle.None);
            }

            if (item.Fmt.ForeColor != null)
            {
                _Adapter.Selection.ForeColor = (Color)item.Fmt.ForeColor;
            }

            if (item.Fmt.BackColor != null)
            {
                if (tblCell != null)
                {
                    // Inside a table, the back color goes to both the whole cell and the text. The
                    // cell is selected for this step, and the original selection is restored
                    // afterwards so the later paragraph settings hit the intended range.
                    int start = _Adapter.Selection.Start;
                    int length = _Adapter.Selection.Length;
                    tblCell.Select();

                    tblCell.CellFormat.BackColor = (Color)item.Fmt.BackColor;
                    _Adapter.Selection.TextBackColor = (Color)item.Fmt.BackColor;

                    _Adapter.Select(start, length);
                }
                else
                {
                    _Adapter.Selection.TextBackColor = (Color)item.Fmt.BackColor;
                }
            }

            if (tblCell != null)
            {
                // In each border, true draws a black line of width 15, and false sets a
                // transparent line of width 0.
                if (item.Fmt.BorderLeft != null)
                {
                    tblCell.CellFormat.LeftBorderColor = ((bool)item.Fmt.BorderLeft ? Color.Black : Color.Transparent);
                    tblCell.CellFormat.LeftBorderWidth = ((bool)item.Fmt.BorderLeft ? 15 : 0);
                }

                if (item.Fmt.BorderRight != null)
                {
                    tblCell.CellFormat.RightBorderColor = ((bool)item.Fmt.BorderRight ? Color.Black : Color.Transparent);
                    tblCell.CellFormat.RightBorderWidth = ((bool)item.Fmt.BorderRight ? 15 : 0);
                }

                if (item.Fmt.BorderTop != null)
                {
                    tblCell.CellFormat.TopBorderColor = ((bool)item.Fmt.BorderTop ? Color.Black : Color.Transparent);
                    tblCell.CellFormat.TopBorderWidth = ((bool)item.Fmt.BorderTop ? 15 : 0);
                }

                if (item.Fmt.BorderBottom != null)
                {
                    tblCell.CellFormat.BottomBorderColor = ((bool)item.Fmt.BorderBottom ? Color.Black : Color.Transparent);
                    tblCell.CellFormat.BottomBorderWidth = ((bool)item.Fmt.BorderBottom ? 15 : 0);
                }
            }

            if (item.Fmt.Align != null)
            {
                // Only Center, Right and Left are mapped. Any other value leaves the alignment
                // unchanged.
                switch (item.Fmt.Align)
                {
                    case DocumnetRowCellFormat.HAlign.Center:
                        _Adapter.Selection.ParagraphFormat.Alignment = TXTextControl.HorizontalAlignment.Center;
                        break;
                    case DocumnetRowCellFormat.HAlign.Right:
                        _Adapter.Selection.ParagraphFormat.Alignment = TXTextControl.HorizontalAlignment.Right;
                        break;
                    case DocumnetRowCellFormat.HAlign.Left:
                        _Adapter.Selection.ParagraphFormat.Alignment = TXTextControl.HorizontalAlignment.Left;
                        break;
                }
            }

            if (item.Fmt.LeftIdent != null)
            {
                _Adapter.Selection.ParagraphFormat.LeftIndent = item.Fmt.LeftIdent.Value;
            }
        }

        /// <summary>
        /// A null list does nothing. Items are applied in order, so a later item overrides an
        /// earlier one on overlapping ranges. The selection is left on the last item's target.
        /// </summary>
        private void ApplyFormats(List<TextFormatItem> items)
        {
            if (items != null)
                foreach (TextFormatItem fmt in items)
                {
                    ApplyFormat(fmt);
                }
        }

        private void SetFieldText(TextField fld, DocumnetRowCellFormat fmt, string text)
        {
            // The text is set first so that the format covers the field's new extent. The format
            // step is skipped when fmt is null or reports IsEmpty.
            fld.Text = text;
            if (fmt != null && !fmt.IsEmpty)
            {
                ApplyFormat(new TextFormatItem { Field = fld, Fmt = fmt });
            }
        }

        #endregion
        /// <summary>
        /// Creates the tooltip components and the zoom trackbar, between BeginInit/EndInit and a
        /// layout suspension. The trackbar runs from 40 to 150, has its midpoint and start value at
        /// 100, and moves by 10 per small step.
        /// </summary>
        public void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            tpField = new System.Windows.Forms.ToolTip(components);
            tpMgr = new Infragistics.Win.UltraWinToolTip.UltraToolTipManager(components);
            tbZoom = new Infragistics.Win.UltraWinEditors.UltraTrackBar();
            ((System.ComponentModel.ISupportInitialize)(tbZoom)).BeginInit();
            _Adapter.SuspendLayout();
            this.tpField.ShowAlways = true;
            this.tpMgr.ContainingControl = this._Adapter.TextControl;
            this.tpMgr.DisplayStyle = Infragistics.Win.ToolTipDisplayStyle.Office2007;
            this.tpMgr.ToolTipTextStyle = Infragistics.Win.ToolTipTextStyle.UseControlStyle;
            this.tbZoom.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbZoom.AutoSize = false;
            this.tbZoom.BackColor = System.Drawing.Color.Transparent;
            this.tbZoom.BackColorInternal = System.Drawing.Color.Transparent;
            this.tbZoom.ButtonSettings.ButtonSize = new System.Drawing.Size(19, 19);
            this.tbZoom.ButtonSettings.ShowIncrementButtons = Infragistics.Win.DefaultableBoolean.True;
            this.tbZoom.LargeChange = 100;
            this.tbZoom.Location = new System.Drawing.Point(612, 3);
            this.tbZoom.MaxValue = 150;
            appearance1.BackColor = System.Drawing.Color.DimGray;
            this.tbZoom.MidpointSettings.Appearance = appearance1;
            this.tbZoom.MidpointSettings.Value = 100;
            this.tbZoom.MinValue = 40;
            this.tbZoom.Name = "tbZoom";
            this.tbZoom.Padding = new System.Drawing.Size(0, 0);
            this.tbZoom.Size = new System.Drawing.Size(120, 20);
            this.tbZoom.SmallChange = 10;
            this.tbZoom.TabIndex = 3;
            this.tbZoom.TickmarkSettingsMajor.TrackOffset = 1;
            appearance2.BackColor = System.Drawing.Color.Silver;
            appearance2.BackColor2 = System.Drawing.Color.Silver;
            this.tbZoom.TrackAppearance = appearance2;
            this.tbZoom.Value = 100;
            this.tbZoom.ValueObject = 100;
            ((System.ComponentModel.ISupportInitialize)(tbZoom)).EndInit();
            _Adapter.ResumeLayout(false);
        }

        /// <summary>
        /// Groups what template parsing produces: the per-table template caches, the dynamic
        /// document-table names keyed by number, and the build parameters keyed by name.
        /// </summary>
        internal class TmplParseResults
        {
            public Dictionary<int, TmplSrcCache> TableCache;
            public Dictionary<int, string> DynDocTableIds;
            public Dictionary<string, DynTableBuildParams> DynBuildTableMapping;
        }

        private static List<string> InputEditColorNames = new List<string>()
        {//поле ввода
            "fff0fff0"  // заливка ячейки и текста
            , "Honeydew"  // имя цвета
        };

        private static List<string> EditColorNames = new List<string>()
        {//колонка с текстом для ввода
            "ffffefd5" // PapayaWhip
            , "PapayaWhip"
        };

        private static readonly string MCK = "txtextmock"; // префикс макросов таблицы
    }

    /// <summary>
    /// Порівняння полів за позицією в тексті.
    /// Для полів, розміщених у фреймі, береться позиція фрейму.
    /// </summary>
    class TxFieldPosComparer : IComparer<string>
    {
        /// <summary>
        /// Orders field-mapping keys by their position in the document text. A field inside a frame
        /// is placed at the frame's text position. Both constructor arguments are kept by
        /// reference.
        /// </summary>
        public TxFieldPosComparer(SortedDictionary<string, TxFieldMapInfo> txtFieldMapping, InputTxTextControl txtControl)
        {
            _TxtFieldMapping = txtFieldMapping;
            _TxtControl = txtControl;
        }

        SortedDictionary<string, TxFieldMapInfo> _TxtFieldMapping;

        InputTxTextControl _TxtControl;

        #region IComparer<string> Members

        /// <summary>
        /// Both keys must exist in the mapping, or the SortedDictionary indexer throws. The result
        /// is 0, meaning equal, when either mapping is null or when either text field cannot be
        /// found.
        /// </summary>
        public int Compare(string x, string y)
        {
            TxFieldMapInfo mapx = _TxtFieldMapping[x];
            TxFieldMapInfo mapy = _TxtFieldMapping[y];
            if (mapx != null && mapy != null)
            {
                TextField txt1 = null;
                TextField txt2 = null;
                TextFrame frm1 = null;
                TextFrame frm2 = null;

                // The frame and text field are looked up on first use and written back into the
                // mapping info, so later comparisons reuse them. A field in a frame is looked up
                // in that frame's own field collection.
                if (mapx.TxtFrameID != -1)
                {
                    if (mapx.TxtFrame == null)
                    {
                        mapx.TxtFrame = frm1 = _TxtControl.Adapter.TextFrames.GetItem(mapx.TxtFrameID);
                    }
                    else
                    {
                        frm1 = mapx.TxtFrame;
                    }
                    if (mapx.TxtTextField == null)
                    {
                        mapx.TxtTextField = txt1 = frm1.TextFields.GetItem(mapx.TxtTextFieldID);
                    }
                    else
                    {
                        txt1 = mapx.TxtTextField;
                    }
                }
                else
                {
                    if (mapx.TxtTextField == null)
                    {
                        mapx.TxtTextField = txt1 = _TxtControl.Adapter.TextFields.GetItem(mapx.TxtTextFieldID);
                    }
                    else
                    {
                        txt1 = mapx.TxtTextField;
                    }
                }
                if (mapy.TxtFrameID != -1)
                {
                    if (mapy.TxtFrame == null)
                    {
                        mapy.TxtFrame = frm2 = _TxtControl.Adapter.TextFrames.GetItem(mapy.TxtFrameID);
                    }
                    else
                    {
                        frm2 = mapy.TxtFrame;
                    }
                    if (mapy.TxtTextField == null)
                    {
                        mapy.TxtTextField = txt2 = frm2.TextFields.GetItem(mapy.TxtTextFieldID);
                    }
                    else
                    {
                        txt2 = mapy.TxtTextField;
                    }
                }
                else
                {
                    if (mapy.TxtTextField == null)
                    {
                        mapy.TxtTextField = txt2 = _TxtControl.Adapter.TextFields.GetItem(mapy.TxtTextFieldID);
                    }
                    else
                    {
                        txt2 = mapy.TxtTextField;
                    }
                }
                // Mixed pairs compare a frame's text position with a field's Start. For example, a
                // framed field whose frame sits at 40 sorts after a plain field starting at 12.
                if (txt1 != null && txt2 != null)
                {
                    if (frm1 != null && frm2 != null)
                    {
                        return frm1.TextPosition.CompareTo(frm2.TextPosition);
                    }
                    else if (frm1 != null && frm2 == null)
                    {
                        return frm1.TextPosition.CompareTo(txt2.Start);
                    }
                    else if (frm1 == null && frm2 != null)
                    {
                        return txt1.Start.CompareTo(frm2.TextPosition);
                    }
                    else
                    {
                        return txt1.Start.CompareTo(txt2.Start);
                    }
                }
            }
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Інформація з поточного стану редагування в редакторі. 
    /// </summary>
    class DocEditorInfo : ICloneable
    {
        /// <summary>
        /// The caret's field, its 1-based template row and column, the edited table and row, and
        /// the matching document table and row together describe where editing is happening.
        /// </summary>
        public TextField CurrEditedField;

        public int SrcRowNum;
        public int SrcColNum;
        public int StartRow;

        public int CurrEditedTableID;
        public int CurrEditedRowNum, CurrEditedColNum;

        public string DocTableName;
        public int DocTableRow;

        public TextField LastTextField;
        public int EditedFieldsNum;

        public int SymbSectCnt;
        public int DynRowsFooter;

        #region ICloneable Members

        /// <summary>
        /// Copies ten of the fields. StartRow, SymbSectCnt and DynRowsFooter stay 0 in the copy,
        /// and the TextField references are shared with the original.
        /// </summary>
        public object Clone()
        {
            return new DocEditorInfo
            {
                CurrEditedField = this.CurrEditedField,
                SrcRowNum = this.SrcRowNum,
                SrcColNum = this.SrcColNum,
                CurrEditedTableID = this.CurrEditedTableID,
                CurrEditedRowNum = this.CurrEditedRowNum,
                CurrEditedColNum = this.CurrEditedColNum,
                DocTableName = this.DocTableName,
                DocTableRow = this.DocTableRow,
                LastTextField = this.LastTextField,
                EditedFieldsNum = this.EditedFieldsNum
            };
        }

        #endregion
    }


    /// <summary>
    /// Кеш таблиці-шаблону
    /// </summary>
    class TmplSrcCache
    {
        /// <summary>
        /// Holds the template cells of one table, indexed by [row offset from StartRow, column -
        /// 1].
        /// </summary>
        TmplSrcFieldInfo[,] _CacheData;
        int _StartRow;
        int _DynRowsFooter;
        string _RTFChunk;

        public string DocTabName { get; set; }
        public int StartRow
        {
            get
            {
                return _StartRow;
            }
        }
        public int DynRowsFooter { get { return _DynRowsFooter; } }
        /// <summary>
        /// The number of template rows making up one detail record.
        /// </summary>
        public int DetRows
        {
            get
            {
                return _CacheData.GetLength(0);
            }
        }

        public string RTFChunk { get { return _RTFChunk; } set { _RTFChunk = value; } }

        /// <summary>
        /// srcRow is the table row where the template begins, and the counts fix the size of the
        /// cache.
        /// </summary>
        public TmplSrcCache(int srcRow, int srcRowsCount, int srcColsCount, int dynRowsFooter)
        {
            _StartRow = srcRow;
            _DynRowsFooter = dynRowsFooter;
            _CacheData = new TmplSrcFieldInfo[srcRowsCount, srcColsCount];
        }

        /// <summary>
        /// Takes an absolute table row and a 1-based column. For example, with StartRow 3, Add(4,
        /// 2, ...) fills slot [1, 1].
        /// </summary>
        public TmplSrcFieldInfo Add(int srcRow, int srcCol, string val, IDocumentTable docTable)
        {
            TmplSrcFieldInfo res = new TmplSrcFieldInfo(val, docTable);
            _CacheData[srcRow - _StartRow, srcCol - 1] = res;
            return res;
        }

        /// <summary>
        /// Walks every template cell and caches its parsed content, cell format and text color.
        /// Each cell is selected to read its color, so the adapter selection moves.
        /// </summary>
        public void Init(ITXControlAdapter adapter, DocumentTable table, IDocumentTable docTable)
        {
            for (int i = 0; i < _CacheData.GetLength(0); i++)
            {
                for (int j = 0; j < _CacheData.GetLength(1); j++)
                {
                    int prRow = _StartRow + i;
                    int prCol = j + 1;

                    TableCell oCell = table.Cells.GetItem(prRow, prCol);
                    // A cell whose Length is -1 is stored with empty content and no format, and
                    // its color stays at the white default.
                    if (oCell.Length == -1)
                    {
                        this.Add(prRow, prCol, string.Empty, docTable);
                        continue;
                    }

                    string cellContent;
                    try
                    {
                        cellContent = oCell.Text;
                    }
                    catch
                    {
                        cellContent = string.Empty;
                    }

                    TmplSrcFieldInfo tsfi = this.Add(prRow, prCol, cellContent, docTable);

                    tsfi.CellFormat = oCell.CellFormat;

                    // Failures while reading the color are ignored, and the default white is kept.
                    try
                    {
                        oCell.Select();
                        tsfi.CellColor = adapter.Selection.ForeColor;
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// Takes an absolute table row and a 1-based column.
        /// </summary>
        public TmplSrcFieldInfo GetInfo(int row, int col)
        {
            return _CacheData[row - _StartRow, col - 1];
        }

        /// <summary>
        /// Takes a 1-based row within the template and a 1-based column, such as SrcRowNum and
        /// SrcColNum.
        /// </summary>
        public TmplSrcFieldInfo GetShiftedInfo(int shiftedRow, int col)
        {
            return _CacheData[shiftedRow - 1, col - 1];
        }

        /// <summary>
        /// Вичислення позиції рядку шаблона
        /// </summary>
        /// <param name="tableRow"></param>
        /// <returns></returns>
        public int GetSrcRowPos(int tableRow)
        {
            // Maps a table row to its 1-based template row, repeating every DetRows rows. With
            // StartRow 3 and DetRows 2, rows 3, 4, 5 and 6 give 1, 2, 1 and 2. Rows above StartRow
            // give values below 1.
            return (tableRow - this.StartRow) % this.DetRows + 1;
        }

        /// <summary>
        /// Takes an absolute table row and returns the first cell in it that names propName, or
        /// null when none does. The 0-based column is recorded in the cached object's ColIndex.
        /// </summary>
        public TmplSrcFieldInfo GetInfoByPropName(int row, string propName)
        {
            for (int colIdx = 0; colIdx < _CacheData.GetLength(1); colIdx++)
            {
                TmplSrcFieldInfo fieldInfo = _CacheData[row - _StartRow, colIdx];
                if (fieldInfo.Props.Contains(propName))
                {
                    fieldInfo.ColIndex = colIdx;
                    return fieldInfo;
                }
            }
            return null;
        }
    }

    class TmplSrcFieldInfo
    {
        public List<string> Props { get { return _Props; } }
        public int ColIndex { get; set; }
        public string PropContent { get; set; }
        public TableCellFormat CellFormat { get; set; }

        /// <summary>
        /// Kept when the cell's color could not be read.
        /// </summary>
        private Color _CellColor = Color.White;//default color 

        public Color CellColor
        {
            get { return _CellColor; }
            set { _CellColor = value; }
        }

        public List<PropertyXInfo> DocProps { get { return _DocTabProps; } }
        public List<string> SymbSections
        {
            get
            {
                return _SymbItems;
            }
        }

        /// <summary>
        /// This cell's field representation will appear empty on print
        /// </summary>
        public bool HasNotPrintingMark { get; set; }

        private List<string> _Props;
        private List<string> _SymbItems;
        private List<PropertyXInfo> _DocTabProps;

        /// <summary>
        /// With this constructor, Props, SymbSections and DocProps stay null.
        /// </summary>
        public TmplSrcFieldInfo()
        {
        }

        public TmplSrcFieldInfo(string propContents, IDocumentTable docTable)
        {
            _Props = new List<string>();
            _SymbItems = new List<string>();
            PropContent = propContents;

            int lastParentesisIndex = -1;
            int partEnd = 0;
            // Splits the content into bracketed property names and the literal text between them.
            // For example, "a[X]b[Y]" gives Props [X, Y] and SymbItems ["a", "[X]", "b", "[Y]"].
            // Brackets next to each other add no empty text piece.
            for (int i = 0; i < propContents.Length; i++)
            {
                char currInstance = propContents[i];
                if (currInstance == '[')
                {
                    lastParentesisIndex = i + 1;
                    if (lastParentesisIndex - 1 > partEnd)
                    {
                        _SymbItems.Add(propContents.Substring(partEnd, lastParentesisIndex - partEnd - 1));
                    }
                }
                else if (currInstance == ']')
                {
                    partEnd = (i + 1);
                    string propName = propContents.Substring(lastParentesisIndex, i - lastParentesisIndex);
                    _Props.Add(propName);
                    _SymbItems.Add('[' + propName + ']');
                }
            }

            // Literal text after the last ']' is kept as the final piece.
            if (partEnd < propContents.Length)
            {
                _SymbItems.Add(propContents.Substring(partEnd, propContents.Length - partEnd));
            }

            // Добавление ссылок на объекты свойств документа
            _DocTabProps = new List<PropertyXInfo>();
            // Names that the document table does not know are skipped, so Props can list more
            // names than DocProps.
            foreach (string propName in _Props)
            {
                PropertyXInfo propInfo = (PropertyXInfo)docTable.GetPropertyByName(propName);
                if (propInfo == null)
                {
                    continue;
                }

                // Any property with a "hidden" extended property marks the whole cell, which
                // SetHiddenOnPrintCellsState then blanks.
                if ( !HasNotPrintingMark && propInfo.ExtendedProperties.Contains("hidden"))
                {
                    HasNotPrintingMark = true;
                }

                _DocTabProps.Add(propInfo);
            }


        }

        /// <summary>
        /// Searches only the properties resolved for this cell, by exact name, and returns the
        /// first match or null.
        /// </summary>
        public PropertyXInfo GetPXInfoByName(string name)
        {
            PropertyXInfo outProp = null;
            foreach (PropertyXInfo srcProp in DocProps)
            {
                if (srcProp.Name == name)
                {
                    outProp = srcProp;
                    break;
                }
            }
            return outProp;
        }

    }

    /// <summary>
    /// Параметры построения нового кеша
    /// </summary>
    public class DynTableBuildParams
    {
        /// <summary>
        /// Индекс строки в которой расположены поля
        /// </summary>
        public int StartRowPos { get; set; }
        /// <summary>
        /// Высота области детального отчета в строках шаблона
        /// </summary>
        public int DetRowCount { get; set; }
    }
}
