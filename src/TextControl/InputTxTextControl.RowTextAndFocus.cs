/*
 * Fills a TX Text Control document from row data of a document model and manages which input text
 * field has focus. Template text carries markers built as "|" + MCK + "@" + property index + "|"
 * or "|name|". The row-filling methods replace these with values formatted by _Formatter, tracking
 * character offsets so per-value formats can be applied once the text is in place. FillRowText
 * rebuilds each table cell by joining literal sections and values with zero-width spaces, and in
 * OddView mode it can take values from the next data row. The focus methods resolve a field
 * through _TxtFieldMapping, in a text frame or in the main text, then select it and save or
 * restore the input position and background colors. The ReadOnly setter switches edit mode and
 * refreshes colors, cursors and button availability; Dispose detaches handlers and disposes the
 * control and buttons.
 */
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.Report;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;

namespace ZvitShared.TextControl
{
    internal partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
    {
        /// <summary>
        /// Scans the current selection for every occurrence of each property's marker and records
        /// its offset and length, keyed by property name. Returns null when no marker is found at
        /// all. A duplicate property name in props would make Add throw. Example: a 6-character
        /// marker at offset 4 and again at offset 20 gives two items, (4, 6) and (20, 6).
        /// </summary>
        protected Dictionary<string, TextFormatItem[]> GetFormatSelInTmpl(PropertyInfo[] props)
        {
            // Offsets are measured in this text with carriage returns removed, not in the raw
            // selection text.
            string strPar = _Adapter.Selection.Text.Replace("\r", "");
            Dictionary<string, TextFormatItem[]> rst = null;
            foreach (PropertyInfo pInfo in props)
            {
                string tagPar = "|" + MCK + "@" + pInfo.Index + "|";
                // Mask of '#' with the marker's exact length, used to blank out found markers
                // without shifting later offsets.
                string maskPar = new string('#', tagPar.Length);

                TextFormatItem[] tfItems = null;
                int index = strPar.IndexOf(tagPar);
                while (index >= 0)
                {
                    TextFormatItem tfi = new TextFormatItem();
                    tfi.SelStart = index;
                    tfi.SelLen = tagPar.Length;
                    // The array grows by one slot per match, so it stays null for a property that
                    // has no marker.
                    Array.Resize(ref tfItems, tfItems == null ? 1 : tfItems.Length + 1);
                    tfItems[tfItems.Length - 1] = tfi;
                    // The found marker is overwritten by the mask so the next IndexOf finds the
                    // following occurrence. Because the length is unchanged, offsets recorded for
                    // later occurrences still match the selection.
                    strPar = strPar.Substring(0, index) + maskPar + strPar.Substring(index + tagPar.Length);
                    index = strPar.IndexOf(tagPar);
                }
                if (tfItems != null)
                {
                    // The dictionary is created lazily, so a null result means no property marker
                    // occurred.
                    if (rst == null) rst = new Dictionary<string, TextFormatItem[]>();
                    rst.Add(pInfo.Name, tfItems);
                }
            }
            return rst;
        }

        /// <summary>
        /// Replaces each property marker of rowDstDoc in loadingChunk with its formatted value.
        /// When template marks are given, it works on cloned copies so the template marks can be
        /// reused for the next row. For each replaced occurrence the copied mark is resized to the
        /// value length, every other mark starting at or after it is shifted by the size change,
        /// and the row's cell format is attached. curRowSelMarks returns the adjusted marks, or
        /// null when rowTmplSelMarks is null.
        /// </summary>
        protected string FillRowTextInTmpl(int tableID, IDocumentRow rowDstDoc,
            PropertyXInfo pTableInfo, string loadingChunk,
            Dictionary<string, TextFormatItem[]> rowTmplSelMarks, out Dictionary<string, TextFormatItem[]> curRowSelMarks)
        {
            TmplSrcCache tmplSrcCach = _TablesInfo[tableID];

            StringBuilder loadingChunkSB = new StringBuilder(loadingChunk);

            if (rowTmplSelMarks != null)
            {
                // Entries with a null or empty array are not copied, so they are never adjusted or
                // returned.
                curRowSelMarks = new Dictionary<string, TextFormatItem[]>(rowTmplSelMarks.Count);
                foreach (KeyValuePair<string, TextFormatItem[]> curRowSelMark in rowTmplSelMarks)
                {
                    if ((curRowSelMark.Value != null) && (curRowSelMark.Value.Length > 0))
                    {
                        TextFormatItem[] idntTFI = new TextFormatItem[curRowSelMark.Value.Length];
                        for (int i = 0; i < curRowSelMark.Value.Length; i++)
                        {
                            // Each mark is cloned because the loop below changes SelStart, SelLen
                            // and Fmt in place.
                            idntTFI[i] = curRowSelMark.Value[i].Clone();
                        }
                        curRowSelMarks.Add(curRowSelMark.Key, idntTFI);
                    }
                }
            }
            else curRowSelMarks = null;

            foreach (PropertyXInfo prop in rowDstDoc.Properties)
            {

                string val = rowDstDoc.GetStringValue(prop);
                DocumnetRowCellFormat rowCellFormat = rowDstDoc.GetFormat(prop);

                string resVal = _Formatter.GetFormattedValue(prop, val);

                string propMarker = "|" + MCK + "@" + prop.Index + "|";
                // Without marks, every occurrence is replaced in one pass and no offsets are
                // tracked.
                if (curRowSelMarks == null) loadingChunkSB.Replace(propMarker, resVal);
                else
                {
                    TextFormatItem[] curTFI;
                    // A property with no recorded marks is replaced plainly and does not move
                    // other marks.
                    if (!curRowSelMarks.TryGetValue(prop.Name, out curTFI))
                    {
                        loadingChunkSB.Replace(propMarker, resVal);
                        continue;
                    }

                    int cnt = 0;

                    // Works on a string snapshot so each IndexOf gives the exact position of the
                    // next remaining marker.
                    string tag = loadingChunkSB.ToString();
                    int index = tag.IndexOf(propMarker);
                    while (index >= 0)
                    {
                        // A null value counts as length 0.
                        int newLenPar = (resVal ?? string.Empty).Length;
                        // Occurrences beyond the number of recorded marks are still replaced, but
                        // they are not tracked or shifted.
                        if (cnt < curTFI.Length)
                        {
                            // Example: a 6-character marker replaced by "12.50" (length 5) gives
                            // dif = 1, so every other mark at or after this start moves left by 1.
                            // A longer value gives a negative dif and moves them right.
                            int dif = curTFI[cnt].SelLen.Value - newLenPar;
                            curTFI[cnt].SelLen = newLenPar;

                            foreach (KeyValuePair<string, TextFormatItem[]> curRowSelMark in curRowSelMarks)
                            {
                                if ((curRowSelMark.Value != null) && (curRowSelMark.Value.Length > 0))
                                {
                                    for (int i = 0; i < curRowSelMark.Value.Length; i++)
                                    {
                                        // Every mark except the one just resized is checked,
                                        // including other marks of the same property.
                                        if ((i != cnt) || (curRowSelMark.Key != prop.Name))
                                            if (curRowSelMark.Value[i].SelStart.Value >= curTFI[cnt].SelStart.Value) curRowSelMark.Value[i].SelStart -= dif;
                                    }
                                }
                            }
                            // cnt pairs the n-th occurrence in the text with the n-th recorded
                            // mark of this property.
                            curTFI[cnt].Fmt = rowCellFormat; cnt++;
                        }
                        // Concatenation with a null resVal inserts nothing, which matches the
                        // length 0 counted above.
                        tag = tag.Substring(0, index) + resVal + tag.Substring(index + propMarker.Length);
                        index = tag.IndexOf(propMarker);
                    }

                    // When the row has no format for this property its marks are dropped. The
                    // offsets of the other marks have already been adjusted for its replacement.
                    if (rowCellFormat == null) curRowSelMarks.Remove(prop.Name);

                    // The builder's content is replaced with the rewritten text so the next
                    // property searches the updated chunk.
                    loadingChunkSB.Length = 0; loadingChunkSB.Append(tag);
                }
            }

            return loadingChunkSB.ToString();
        }

        /// <summary>
        /// Replaces "|name|" markers in every cell of TX table row txTabRow, using the section's
        /// header or footer item names. Each value comes from row tabRowNum of the data table named
        /// by pInfoTable and is formatted by _Formatter. A single space is written when there is no
        /// table, no matching property or a null value. Only the first occurrence of each name in a
        /// cell is replaced.
        /// </summary>
        protected void FillHeaderFooterRow(DocumentSection section, TXTextControl.Table tab, int txTabRow, bool isHeader, PropertyXInfo pInfoTable, int tabRowNum)
        {
            var items = isHeader ? section.HeaderItems : section.FooterItems;

            IDocumentRow curIDocRow = null;
            IDocumentTable curIDocTab = null;
            if (pInfoTable != null)
            {
                curIDocTab = ((AbstractDocumentRow)_DocImplData.GetDocumentInstance()).GetTable(pInfoTable.Name);
                // An index past the last data row falls back to row 0.
                if (curIDocTab.GetRowCount() <= tabRowNum) tabRowNum = 0;
                curIDocRow = curIDocTab.GetRow(tabRowNum);
            }

            for (int j = 1; j <= tab.Columns.Count; j++)
            {
                TXTextControl.TableCell tabCell = tab.Cells.GetItem(txTabRow, j);
                // Cells whose Length reports -1 are left untouched.
                if (tabCell.Length != -1)
                {
                    string txt = tabCell.Text;
                    int index = 0;
                    foreach (string pName in items)
                    {
                        string par = "|" + pName + "|";
                        index = txt.IndexOf(par);
                        if (index >= 0)
                        {
                            // The default single space replaces the marker when no value is found.
                            string val = " ";
                            PropertyInfo prop = null;
                            if (curIDocRow != null)
                            {
                                prop = curIDocTab.GetPropertyByName(pName);
                                if (prop != null)
                                {
                                    object valObj = curIDocRow.GetValue(prop);
                                    if (valObj != null)
                                        val = _Formatter.GetFormattedValue((PropertyXInfo)(object)prop, valObj.ToString());
                                }
                            }
                            // Remove then Insert replaces only this first occurrence, at the
                            // position found above.
                            txt = txt.Remove(index, par.Length);
                            txt = txt.Insert(index, val);
                        }
                    }
                    tabCell.Text = txt;
                }
            }
        }

        /// <summary>
        /// Writes data row rowDstDoc into TX table row rowDst, using the cached cell info of
        /// template row rowSrc. For each column it may copy the cell formatting, then gets the
        /// template text and property list. When _IsRebuilded it takes them from the cache and
        /// registers them in _DynCellTemplateInfoListMapping; otherwise it reads them back from
        /// that mapping. It then assembles literal sections and formatted values, tracking start as
        /// a running text position so per-value formats can be applied after the text is set.
        /// firstRowsSet 0 skips the pre-selection, field removal and coloring; 1 or -1 enable the
        /// selection length and coloring steps.
        /// </summary>
        protected void FillRowText(TXTextControl.Table tbl, int rowSrc, int rowDst, IDocumentRow rowDstDoc, PropertyXInfo pTableInfo, int firstRowsSet = -1)
        {
            TmplSrcCache tmplSrcCach = _TablesInfo[tbl.ID];
            // OddView comes from the table's extended properties. The next data row is loaded only
            // when the current row is not the last one.
            bool isOddView = pTableInfo.ExtendedProperties.Contains("OddView") && Convert.ToBoolean(pTableInfo.ExtendedProperties["OddView"]);
            IDocumentRow nextRowDstDoc = null;
            if (isOddView && rowDstDoc.RowIndex < rowDstDoc.DocumentTable.GetRowCount() - 1)
            {
                nextRowDstDoc = rowDstDoc.DocumentTable.GetRow(rowDstDoc.RowIndex + 1);
            }
            for (int txTabCol = 1; txTabCol <= tbl.Columns.Count; txTabCol++)
            {
                List<PropertyXInfo> docProps = null;
                TXTextControl.TableCell tabCell = tbl.Cells.GetItem(rowDst, txTabCol);
                var cellInfo = tmplSrcCach.GetInfo(rowSrc, txTabCol);
                bool isUseNextRow = false;
                List<TextFormatItem> formats = null;

                // In OddView, content written as "/name/" redirects to the template cell "[name]"
                // of the same row, with values taken from the next data row. Example: "/SUM/"
                // looks up "[SUM]".
                if (isOddView && cellInfo.PropContent.StartsWith("/") && cellInfo.PropContent.EndsWith("/"))
                {
                    isUseNextRow = true;
                    var nextCellInfo = tmplSrcCach.GetInfoByPropName(rowSrc, "[" + cellInfo.PropContent.Substring(1, cellInfo.PropContent.Length - 2) + "]");
                    // When no such cell exists, the original cell info is kept, but values are
                    // still read from the next row.
                    if (nextCellInfo != null) cellInfo = nextCellInfo;
                }

                if (cellInfo.CellFormat != null)
                {
                    // A fresh TableCellFormat is filled field by field from the cached format.
                    tabCell.CellFormat = new TXTextControl.TableCellFormat()
                    {
                        BackColor = cellInfo.CellFormat.BackColor,
                        BottomBorderWidth = cellInfo.CellFormat.BottomBorderWidth,
                        BottomTextDistance = cellInfo.CellFormat.BottomTextDistance,
                        LeftBorderWidth = cellInfo.CellFormat.LeftBorderWidth,
                        LeftTextDistance = cellInfo.CellFormat.LeftTextDistance,
                        RightBorderWidth = cellInfo.CellFormat.RightBorderWidth,
                        RightTextDistance = cellInfo.CellFormat.RightTextDistance,
                        TopBorderWidth = cellInfo.CellFormat.TopBorderWidth,
                        TopTextDistance = cellInfo.CellFormat.TopTextDistance,
                        VerticalAlignment = cellInfo.CellFormat.VerticalAlignment
                    };
                }

                string tmplCellTxt = cellInfo.PropContent;
                if (_IsRebuilded)
                {
                    // During a rebuild an empty template cell is skipped entirely, after its
                    // formatting was already applied above.
                    if (string.IsNullOrEmpty(tmplCellTxt)) continue;
                    docProps = cellInfo.DocProps;
                    _DynCellTemplateInfoListMapping[pTableInfo.Name].AddIfNotExists(rowSrc, txTabCol, tmplCellTxt, docProps);
                }
                else
                {
                    docProps = _DynCellTemplateInfoListMapping[pTableInfo.Name].GetCellInfoList(rowSrc, txTabCol, pTableInfo, out tmplCellTxt);
                }

                // A cell without properties just receives the template text.
                if ((null == docProps) || (docProps.Count == 0))
                {
                    tabCell.Text = tmplCellTxt; continue;
                }

                // A cell counts as first when firstRowsSet is 0 or its Length is -1; otherwise it
                // is selected before its content is replaced.
                bool isFirst = (firstRowsSet == 0) || (tabCell.Length == -1);
                if (!isFirst) tabCell.Select();

                List<string> cellTexts = new List<string>();

                bool isCurEdit = _EditorInfo != null && _EditorInfo.CurrEditedRowNum == rowDst && _EditorInfo.CurrEditedColNum == txTabCol;

                // start is the cell's Start minus one, clamped at 0. It is the base for the
                // SelStart of every recorded format in this cell.
                int start = (tabCell.Start == 0) ? 0 : tabCell.Start - 1;

                // i indexes cellInfo.SymbSections. It is advanced once per property and once per
                // literal section taken, so k = i + 1 below is the section after the current
                // property.
                int i = -1;
                // A leading literal section is emitted before the first property. The extra
                // increment for each later part accounts for the zero-width-space separator
                // inserted by the Join below.
                if (cellInfo.SymbSections[0][0] != '[')
                {
                    string txtBegin = cellInfo.SymbSections[0];
                    cellTexts.Add(txtBegin);
                    i++;
                    if (txtBegin != null) start += txtBegin.Length;
                    if (cellTexts.Count > 1) start++;
                }
                // Example: sections "Total: ", "[A]", " kg" with A = "5" and cell Start 11. start
                // becomes 10, then 17 after the literal. The separator makes it 18, so A's format
                // is recorded at 18 with length 1. Then start becomes 19, and 23 after " kg" and
                // its separator. The cell text is "Total: ", "5", " kg" joined by zero-width
                // spaces.
                foreach (PropertyXInfo prop in docProps)
                {
                    TXTextControl.TextField TxTextField = null;
                    i++;

                    if (firstRowsSet == 1 || firstRowsSet == -1)
                    {
                        // Extends the selection up to the position of
                        // RtfFieldsHelper.FieldRightChar within the cell text.
                        if (!isFirst) _Adapter.Selection.Length = tabCell.Text.IndexOf(RtfFieldsHelper.FieldRightChar);
                    }
                    // In OddView redirect mode, values come from the next row. A missing next row
                    // yields an empty string, and no format is read.
                    IDocumentRow curDocRow = isUseNextRow ? nextRowDstDoc : rowDstDoc;
                    string val = isUseNextRow ? (nextRowDstDoc == null ? string.Empty : nextRowDstDoc.GetStringValue(prop)) : rowDstDoc.GetStringValue(prop);
                    string resVal = _Formatter.GetFormattedValue(prop, val);

                    if (firstRowsSet != 0)
                    {
                        // When rebuilding, the text field returned by GetItem() with no arguments,
                        // taken from the current frame or from the main text, is removed. Outside
                        // a rebuild defTField stays null and nothing is removed.
                        TXTextControl.TextField defTField = null;
                        TXTextControl.TextFrame defTFrame = _Adapter.TextFrames.GetItem();
                        if (_IsRebuilded)
                        {
                            if (defTFrame != null) defTField = defTFrame.TextFields.GetItem();
                            else defTField = _Adapter.TextFields.GetItem();
                        }
                        if (defTField != null)
                        {
                            if (defTFrame != null) defTFrame.TextFields.Remove(defTField, false);
                            else _Adapter.TextFields.Remove(defTField, false);
                        }
                    }

                    // Finds the live editor text field whose name matches the property, if any.
                    foreach (TXTextControl.TextField mapBox in _Editors)
                    {
                        if (mapBox.Name == prop.Name)
                        {
                            TxTextField = mapBox; break;
                        }
                    }
                    // For the cell being edited, the value goes straight into the live field and
                    // is not added to cellTexts. The cell text is then not rewritten below; only
                    // the collected formats are applied.
                    if (isCurEdit && TxTextField != null)
                    {
                        DocumnetRowCellFormat textPortionFormat = null;
                        if (curDocRow != null) textPortionFormat = curDocRow.GetFormat(prop);

                        TxTextField.Text = resVal;
                        SetFieldText(TxTextField, textPortionFormat, resVal);
                        start += resVal.Length;
                    }
                    else
                    {
                        cellTexts.Add(resVal);
                        // The Join below puts a separator before every part but the first, an
                        // empty one too, so it is counted before this part's format.
                        if (cellTexts.Count > 1) start++;
                        // An empty value records no format and does not move start beyond its
                        // separator.
                        if (!string.IsNullOrEmpty(resVal))
                        {
                            DocumnetRowCellFormat format = null;
                            if (curDocRow != null)
                            {
                                format = curDocRow.GetFormat(prop);
                            }

                            if ((format != null)
                                && (!format.IsEmpty))
                            {
                                if (formats == null) formats = new List<TextFormatItem>();

                                // GetTableCellAtPosition is called once, at the position of the
                                // first recorded format.
                                if (formats.Count == 0)
                                {
                                    TXTextControl.Table curTab;
                                    GetTableCellAtPosition(new TXTextControl.InputPosition(start), out curTab);
                                }

                                formats.Add(new TextFormatItem() { Fmt = format, SelStart = start, SelLen = resVal.Length });
                            }
                            start += resVal.Length;
                        }

                        // A literal section that directly follows this property is appended right
                        // after its value.
                        int k = i + 1;
                        if (k < cellInfo.SymbSections.Count && cellInfo.SymbSections[k][0] != '[')
                        {
                            string txtPart = cellInfo.SymbSections[k];
                            cellTexts.Add(txtPart);
                            i++;
                            if (txtPart != null) start += txtPart.Length;
                            if (cellTexts.Count > 1) start++;
                        }
                    }
                }
                if (isCurEdit)
                {
                    if (formats != null) ApplyFormats(formats);
                }
                else
                {
                    // Parts are joined with a zero-width space (U+200B), which the start counting
                    // above accounts for as one character per part after the first.
                    tabCell.Text = string.Join('\u200B'.ToString(), cellTexts.ToArray());

                    // The whole cell is selected and its background set by edit mode. The
                    // foreground takes the template cell color only when writing a row other than
                    // the template row.
                    if (firstRowsSet == 1 || firstRowsSet == -1)
                    {
                        tabCell.Select();

                        if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly) _Adapter.Selection.TextBackColor = _DBCellReadOnlyBackColor;
                        else _Adapter.Selection.TextBackColor = _DBCellEditBackColor;

                        if (rowSrc != rowDst) _Adapter.Selection.ForeColor = cellInfo.CellColor;
                    }

                    // Formats are applied after the text is set, so their positions refer to the
                    // joined text.
                    if (formats != null) ApplyFormats(formats);
                }
            }
        }

        /// <summary>
        /// Detaches keyboard, button and page-data handlers before the text control is disposed, so
        /// no handler runs against a disposed control. For templates whose first RDCARD has one of
        /// the two listed CHARCODE values, the text and contents are reset first. _DocImplData is
        /// cleared only after it has been read, and each button is disposed only if it is not
        /// already disposed.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_Adapter.TextControl != null)
            {
                _Adapter.TextControl.KeyPress -= int_KeyPress;
                _Adapter.TextControl.KeyPress -= float_KeyPress;
                _Adapter.TextControl.KeyPress -= datetime_KeyPress;
                _Adapter.TextControl.KeyPress -= text_KeyPress;
            }

            _BtDic.Click -= BtDic_Click;
            _BtAddRow.Paint -= _BtAddDelRow_Paint;
            _BtAddRow.Click -= BtAddDel_Click;
            _BtDelRow.Paint -= _BtAddDelRow_Paint;
            _BtDelRow.Click -= BtAddDel_Click;

            // Unsubscribes only when PageDataChanged has at least one subscriber.
            if ((DocImpl != null)
                && (DocImpl.PageDataChanged != null)
                && (DocImpl.PageDataChanged.GetInvocationList().Length > 0))
            {
                DocImpl.PageDataChanged -= AddChangedDataPage;
            }
            if (_DocImplData != null)
            {
                ZRTFTemplateImplData rtfImplDta = _DocImplData.FTmpl as ZRTFTemplateImplData;
                if (rtfImplDta != null && rtfImplDta.TmplDS.RDCARD.Count > 0)
                    if (rtfImplDta.TmplDS.RDCARD[0].CHARCODE == "Reg_15"
                        || rtfImplDta.TmplDS.RDCARD[0].CHARCODE == "Reg_16")
                    {
                        _Adapter.TextControl.ResetText(); _Adapter.ResetContents();
                    }
            }
            if (_Adapter.TextControl != null) _Adapter.TextControl.Dispose();
            _DocImplData = null;

            if (!_BtDic.IsDisposed) _BtDic.Dispose();
            if (!_BtAddRow.IsDisposed) _BtAddRow.Dispose();
            if (!_BtDelRow.IsDisposed) _BtDelRow.Dispose();

            if (_SelectedTxtEdChanged != null) Delegate.RemoveAll(_SelectedTxtEdChanged, _SelectedTxtEdChanged);
        }

        #region Поля

        /// <summary>
        /// Текущее поле редактирования
        /// </summary>
        public TXTextControl.TextField ActiveTxtField { get { return _ActiveTxtField; } }

        /// <summary>
        /// Признак, ReadOnly
        /// </summary>
        public bool ReadOnly
        {
            // ReadOnly is true exactly when the edit mode is TextFieldReadOnly.
            get { return _TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly; }
            set
            {
                // Layout is suspended for the whole change and resumed at the end, even when the
                // mode does not change.
                SuspendLayoutInternal();

                TextFieldEditMode temp;
                if (value) temp = TextFieldEditMode.TextFieldReadOnly;
                else temp = TextFieldEditMode.TextFieldEdit;

                // Nothing but the suspend and resume happens when the requested mode equals the
                // current one.
                if (temp != _TextFieldEditMode)
                {
                    _TextFieldEditMode = temp;


                    // The active field first gets back its saved color, then all field backgrounds
                    // are repainted for the new mode.
                    if (_ActiveTxtField != null) SetTxTextFieldBackColor(_ActiveTxtField, CurrentCellBackColor);

                    RepaintTxFieldBackground(null, value);

                    if (temp == TextFieldEditMode.TextFieldEdit)
                    {
                        // Edit mode shows a hand cursor over fields; read-only shows the default
                        // cursor.
                        _Adapter.EditMode = TXTextControl.EditMode.Edit;
                        if (_Adapter.TextControl != null) _Adapter.TextControl.FieldCursor = System.Windows.Forms.Cursors.Hand;
                    }
                    else
                    {
                        _Adapter.EditMode = TXTextControl.EditMode.ReadOnly;
                        if (_Adapter.TextControl != null) _Adapter.TextControl.FieldCursor = System.Windows.Forms.Cursors.Default;
                    }
                    if (_Adapter.TextControl != null) _Adapter.TextControl.Cursor = System.Windows.Forms.Cursors.Default;

                    // Refocuses for the new mode. In read-only mode SetInputFocus only moves the
                    // selection to the start.
                    SetInputFocus();

                    if (_SelectedTxtEdChanged != null)
                    {
                        // In read-only mode both row buttons and the dictionary button are
                        // reported as unavailable. The add and delete flags share the same value.
                        bool btAdd = false, btDic = false;
                        if (!ReadOnly)
                        {
                            btAdd = CanOperateWithDocTableRow();
                            btDic = CanOperateWithDictionary();
                        }
                        SelectedTxtEdEventArgs args = new SelectedTxtEdEventArgs(btAdd, btAdd, btDic, string.Empty, string.Empty);
                        _SelectedTxtEdChanged.Invoke(this, args);
                    }
                }

                ResumeLayoutInternal();
            }
        }

        /// <summary>
        /// Обработчик обновления данных (при изменении Страницы)
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <param name="line">Номер строки</param>
        /// <param name="fieldName">Имя поля</param>
        protected virtual void AddChangedDataPage(string tableName, int line, string fieldName)
        {
            // Any active text frame is deactivated before fields are looked up.
            if (_IsTextFrameActivated) _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();

            bool isSetImage = false;
            // Counts changes that belong to the tracked table.
            if (_TrackingTableName == tableName) _TableFieldsChanged++;

            foreach (TxFieldMapInfo tfmi in _TxtFieldMapping.Values)
            {
                // Matches table and field names case-insensitively and the row index exactly.
                // Every matching mapping is processed, not just the first.
                if (string.Compare(tfmi.FieldName, fieldName, true) == 0 && string.Compare(tfmi.TableName, tableName, true) == 0 && tfmi.RowIndex == line)
                {
                    TXTextControl.TextField changedField;

                    // The field is resolved from the cached object, else by frame and field id,
                    // else by field id in the main text.
                    if (tfmi.TxtTextField != null) changedField = tfmi.TxtTextField;
                    else if (tfmi.TxtFrameID != -1)
                        changedField = _Adapter.TextFrames.GetItem(tfmi.TxtFrameID).TextFields.GetItem(tfmi.TxtTextFieldID);
                    else changedField = _Adapter.TextFields.GetItem(tfmi.TxtTextFieldID);

                    // Keyed by field object, so a field changed twice is stored once.
                    if (!_ChangedTxtFieldByScript.ContainsKey(changedField))
                        _ChangedTxtFieldByScript.Add(changedField, tfmi);

                    // The barcode flag is set when a matched field is MAIN.N8 or its property has
                    // a barcodeType extended property.
                    if (
                        (!isSetImage && tfmi.TableName == "MAIN" && tfmi.FieldName == "N8")
                        ||
                        (!isSetImage && ((PropertyXInfo)(object)tfmi.RefPropInfo).ExtendedProperties.Contains("barcodeType"))
                    )
                        isSetImage = true;
                }
            }

            // The barcode is placed once after the loop, no matter how many fields matched.
            if (isSetImage && _ImageSetter != null) _ImageSetter.PlaceBarcode(fieldName);
        }
        #endregion

        #region Методы

        /// <summary>
        /// Picks the field to focus: the currently edited field, else the active field. With no
        /// mapped fields but dynamic tables present, it enters the first cell of the first dynamic
        /// table and takes the edited field. Otherwise it takes the first field in position order.
        /// Returns early in read-only mode after moving the selection to the start. With no fields
        /// at all it sets read-only edit mode. The try/finally keeps suspend and resume paired on
        /// these early returns.
        /// </summary>
        public virtual void SetInputFocus()
        {
            TXTextControl.TextField curField = null;
            try
            {
                SuspendLayoutInternal();
                if (_BtDic != null) _BtDic.Hide();
                if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly)
                {
                    _Adapter.Select(0, 0); return;
                }
                if (_EditorInfo != null && _EditorInfo.CurrEditedField != null) curField = _EditorInfo.CurrEditedField;
                else if (_ActiveTxtField != null) curField = ActiveTxtField;
                if (curField == null && _TxtFieldSortedListByPos.Count == 0 && _DynDocTableIds.Count > 0)
                {
                    // "First" means the first key in the dictionary's enumeration order.
                    TmplSrcCache tempInfo = _TablesInfo[GetFirstKey(_DynDocTableIds)];
                    TXTextControl.TableCell cell = _Adapter.Tables.GetItem(GetFirstKey(_DynDocTableIds)).Cells.GetItem(tempInfo.StartRow, 1);
                    bool isSwitchOut;
                    CheckSwitchToAnotherCell(new TXTextControl.InputPosition(cell.Start - 1), out isSwitchOut);
                    curField = _EditorInfo.CurrEditedField;
                }
                if (curField == null)
                {
                    if (_TxtFieldSortedListByPos.Count == 0)
                    {
                        _Adapter.EditMode = TXTextControl.EditMode.ReadOnly;
                        return;
                    }
                    // The first entry of _TxtFieldSortedListByPos is used as the key into
                    // _TxtFieldMapping.
                    TxFieldMapInfo tfmi = _TxtFieldMapping[_TxtFieldSortedListByPos.ElementAt(0)];
                    if (tfmi.TxtFrameID != -1) curField = _Adapter.TextFrames.GetItem(tfmi.TxtFrameID).TextFields.GetItem(tfmi.TxtTextFieldID);
                    else curField = _Adapter.TextFields.GetItem(tfmi.TxtTextFieldID);
                }
            }
            finally
            {
                ResumeLayoutInternal();
            }

            if (curField != null)
            {
                try
                {
                    _Adapter.SuspendLayout();

                    bool isSwitchOut;
                    // When moving into the field would switch to another cell, the previous input
                    // position is restored and focus does not change.
                    CheckSwitchToAnotherCell(new TXTextControl.InputPosition(curField.Start - 1), out isSwitchOut);
                    if (isSwitchOut)
                    {
                        RestorePrevInputPosition(); return;
                    }

                    SelectTxTextField(curField, 0);

                    // The position is saved before colors change, so it records the new field's
                    // location.
                    SavePrevInputPosition();

                    // The previous active field gets back its saved color unless printing.
                    if (_ActiveTxtField != null && !ToPrint) SetTxTextFieldBackColor(_ActiveTxtField, CurrentCellBackColor);
                    _ActiveTxtField = curField;

                    PrepareTxTextFieldForInput(_ActiveTxtField);

                    if (!ToPrint) SetTxTextFieldBackColor(_ActiveTxtField, _DBCellInputEditBackColor);

                    // For an empty field, the saved text position is replaced by the current text
                    // position, marked as inside the field.
                    if (string.IsNullOrEmpty(_ActiveTxtField.Text)) _PrevInputTextPosition = new TXTextControl.InputPosition(_Adapter.InputPosition.TextPosition, TXTextControl.TextFieldPosition.InField);

                    ShowHideSprButton(_ActiveTxtField);

                    SetTextInputMask(_ActiveTxtField);

                    // Undo history is cleared after the focus move and the color changes made
                    // above.
                    _Adapter.ClearUndo();
                }
                finally
                {
                    _Adapter.ResumeLayout();
                }
            }
        }

        /// <summary>
        /// Returns the first key in enumeration order, or default(T1) for an empty dictionary.
        /// </summary>
        private T1 GetFirstKey<T1, T2>(Dictionary<T1, T2> dict)
        {
            foreach (KeyValuePair<T1, T2> pair in dict)
            {
                return pair.Key;
            }
            return default(T1);
        }

        /// <summary>
        /// Устанавливает курсор ввода данных в определенном поле
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <param name="fieldName">Имя поля</param>
        /// <param name="rowIndex">Номер строки (для неттэбл - "0")</param>
        public virtual bool SetTxTextFocus(string tableName, string fieldName, int rowIndex)
        {
            return SetTxTextFocus(tableName, fieldName, rowIndex, 0);
        }

        /// <summary>
        /// Focuses the first mapped field matching the field name (case-insensitive), the table
        /// name and the row index. A negative row index is clamped to 0, and any table other than
        /// "MAIN" returns false. With fromTextPosition &gt; 0, fields at or before that position
        /// are skipped: frame fields by the frame's TextPosition, others by the field's Start.
        /// Returns true once a field is focused.
        /// </summary>
        public virtual bool SetTxTextFocus(string tableName, string fieldName, int rowIndex, int fromTextPosition)
        {
            if (rowIndex < 0) rowIndex = 0;

            if (tableName != "MAIN") return false;

            foreach (TxFieldMapInfo tfmi in _TxtFieldMapping.Values)
            {
                if (fromTextPosition > 0)
                {
                    int pos = 0;
                    if (tfmi.TxtFrameID != -1)
                        pos = _Adapter.TextFrames.GetItem(tfmi.TxtFrameID).TextPosition;
                    else
                        pos = _Adapter.TextFields.GetItem(tfmi.TxtTextFieldID).Start;

                    if (pos <= fromTextPosition)
                        continue;
                }
                if (string.Compare(tfmi.FieldName, fieldName, true) == 0 && string.Compare(tfmi.TableName, tableName, true) == 0 && tfmi.RowIndex == rowIndex)
                {
                    TXTextControl.TextField curField;

                    if (tfmi.TxtTextField != null) curField = tfmi.TxtTextField;
                    else if (tfmi.TxtFrameID != -1)
                        curField = _Adapter.TextFrames.GetItem(tfmi.TxtFrameID).TextFields.GetItem(tfmi.TxtTextFieldID);
                    else curField = _Adapter.TextFields.GetItem(tfmi.TxtTextFieldID);

                    SetInputForTextField(curField, false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Saves both the location and the in-field text position; RestorePrevInputPosition tries
        /// the location first and falls back to the text position.
        /// </summary>
        protected virtual void SavePrevInputPosition()
        {
            _PrevInputLocation = new TXTextControl.InputPosition(_Adapter.InputPosition.Location);
            _PrevInputTextPosition = new TXTextControl.InputPosition(_Adapter.InputPosition.TextPosition, TXTextControl.TextFieldPosition.InField);
        }

        /// <summary>
        /// Remembers the field's current background unless its color name is one of
        /// InputEditColorNames, so an input highlight is never stored as CurrentCellBackColor.
        /// </summary>
        protected void SavePrevColor(TXTextControl.TextField txField)
        {
            System.Drawing.Color prevBackColor = GetCureentBackColor(txField);
            if (!InputEditColorNames.Contains(prevBackColor.Name))
                CurrentCellBackColor = prevBackColor;
        }

        /// <summary>
        /// Selects the field as a side effect. For a field that is the cell's only data item the
        /// color comes from the cell format; otherwise it comes from the selection. An unmapped
        /// field, or one outside a table, yields _DBCellEditBackColor.
        /// </summary>
        private System.Drawing.Color GetCureentBackColor(TXTextControl.TextField txField)
        {
            if ((txField == null) || (txField.Name == null) || (!_TxtFieldMapping.ContainsKey(txField.Name))) return _DBCellEditBackColor;

            SelectTxTextField(txField);
            if ((_Adapter.Tables.GetItem() != null) && (_Adapter.Tables.GetItem().Cells.GetItem() != null))
            {

                TXTextControl.TableCell tabCell = _Adapter.Tables.GetItem().Cells.GetItem();
                if ((Utils.HasTableCellSingleDBData(tabCell, txField)))
                {
                    return tabCell.CellFormat.BackColor;
                }
                else
                {
                    return _Adapter.Selection.TextBackColor;
                }
            }
            else return _DBCellEditBackColor;
        }
        /// <summary>
        /// Mirrors GetCureentBackColor: it colors the whole cell when the field is the cell's only
        /// data item, otherwise it colors the selected text, which is also the case outside tables.
        /// Unmapped fields are ignored.
        /// </summary>
        protected void SetTxTextFieldBackColor(TXTextControl.TextField txField, System.Drawing.Color contentBackColor)
        {
            if (!_TxtFieldMapping.ContainsKey(txField.Name)) return;

            SelectTxTextField(txField);
            if ((_Adapter.Tables.GetItem() != null) && (_Adapter.Tables.GetItem().Cells.GetItem() != null))
            {

                TXTextControl.TableCell tabCell = _Adapter.Tables.GetItem().Cells.GetItem();
                if ((Utils.HasTableCellSingleDBData(tabCell, txField)))
                {
                    tabCell.CellFormat.BackColor = contentBackColor;
                }
                else
                {
                    _Adapter.Selection.TextBackColor = contentBackColor;
                }
            }
            else _Adapter.Selection.TextBackColor = contentBackColor;
        }

        /// <summary>
        /// Unknown names are ignored. Any active frame is deactivated first. For a frame field,
        /// start and length apply to the frame's own selection, and nothing is selected if the
        /// frame fails to activate.
        /// </summary>
        protected void SelectTxTextField(string txFieldName, int start, int length = 0)
        {
            if (!_TxtFieldMapping.ContainsKey(txFieldName)) return;

            TxFieldMapInfo tfmi = _TxtFieldMapping[txFieldName];

            if (_IsTextFrameActivated) _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();

            if (tfmi.TxtFrameID != -1)
            {
                TXTextControl.TextFrame frame = _Adapter.TextFrames.GetItem(tfmi.TxtFrameID);
                _IsTextFrameActivated = frame.Activate(); if (!_IsTextFrameActivated) return;
                frame.Selection = new TXTextControl.Selection(start, length);
            }
            else
                _Adapter.Select(start, length);
        }

        protected void SelectTxTextField(TXTextControl.TextField txField, int length)
        {
            // The selection starts at the field's Start minus one, clamped at 0.
            SelectTxTextField(txField.Name, (txField.Start > 0) ? txField.Start - 1 : 0, length);
        }

        protected void SelectTxTextField(TXTextControl.TextField txField)
        {
            // Selects the whole field, using its Length.
            SelectTxTextField(txField, txField.Length);
        }

        protected virtual void RestorePrevInputPosition()
        {
            // Does nothing until a position has been saved.
            if (_PrevInputLocation == null) return;

            _Adapter.InputPosition = _PrevInputLocation;

            // If setting the location lands elsewhere, the saved text position is used instead.
            if (_PrevInputLocation.Location != _Adapter.InputPosition.Location) _Adapter.InputPosition = _PrevInputTextPosition;

            TXTextControl.TextField curField = _Adapter.TextFields.GetItem();

            // The dictionary button is updated for the field found at the restored position.
            if (curField != null) ShowHideSprButton(curField);
        }
        #endregion
    }
}
