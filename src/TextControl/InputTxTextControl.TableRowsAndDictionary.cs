/*
 * Handles three editor jobs: moving between text fields with the arrow keys, adding and removing
 * repeating record blocks in tables bound to the document, and filling a field from a drop-down
 * list or a numbered dictionary. The navigation methods turn a TxFieldMapInfo into a live
 * TextField and pick the target either by stream order or by on-screen bounds. When a move crosses
 * the start of a tracked table, they hand off to SwitchToFirstTableCell or SwitchToLastTableCell.
 * Row and dictionary changes update the document model first and then rewrite the rendered text,
 * under ProcDynRowsLock with layout suspended, and a finally block releases both. These paths
 * share _ActiveTxtField, _EditorInfo, _TxTextFieldChanged and _ChangedTxtFieldByScript.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.Report.Control;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using TXTextControl;
using Table = TXTextControl.Table;
using ZvitInterface;
using DMF.Config;
using DMF.Report;
using System.Drawing.Printing;
using System.Linq;
using ZvitShared.Helpers;
using static ZvitShared.TextControl.BaseRtfTx;
using ZvitShared.GUIDispatchers;
using static ZvitInterface.ObjHelper;

namespace ZvitShared.TextControl
{
    partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
	{
        #region Navigation Between Fields

        /// <summary>
        /// Moves input to the field before txtFieldFrom. A mapped field (ID &gt;= 0) takes the
        /// previous entry of _TxtFieldSortedListByPos. A field with a negative ID takes
        /// GetFieldMapBeforePos at its start position and skips the table-entry check. Returns
        /// false in read-only mode, at the first field, or when the target cannot be resolved.
        /// </summary>
        protected bool SetNextLeft(TextField txtFieldFrom)
        {
            if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly)
                return false;

            TxFieldMapInfo  fieldInfo;
            bool    inDocTableProc = true;
            if (txtFieldFrom.ID >= 0)
            {
                int sourceFldposIndex = _TxtFieldSortedListByPos.IndexOf(txtFieldFrom.Name);
                // IndexOf gives -1 for a name that is not listed and 0 for the first field;
                // neither has a predecessor.
                if (sourceFldposIndex <= 0)
                    return false;
                fieldInfo = _TxtFieldMapping[_TxtFieldSortedListByPos[sourceFldposIndex - 1]];
            }
            else
            {
                fieldInfo = GetFieldMapBeforePos(txtFieldFrom.Start);
                inDocTableProc = false;
            }
            if (fieldInfo == null)
                return false;


            // The result of DeactivateItem is stored back, so the flag reflects whether a frame is
            // still active before a new field is selected.
            if (_IsTextFrameActivated)
                _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();

            TextField   txField = null;

            // The field is resolved in this order: the cached TextField, then the frame's own
            // collection when the frame ID is not the page, then the page-level collection.
            if (fieldInfo.TxtTextField != null)
                txField = fieldInfo.TxtTextField;
            else if (fieldInfo.TxtFrameID != (int)TextFrameID.Page)
                txField = _Adapter.TextFrames.GetItem(fieldInfo.TxtFrameID).TextFields.GetItem(fieldInfo.TxtTextFieldID);
            else
                txField = _Adapter.TextFields.GetItem(fieldInfo.TxtTextFieldID);
            if (txField == null)
                return false;

            // A non-editable target is passed over by recursing from it. A run of read-only fields
            // is skipped one step at a time until an editable field is found or a call returns
            // false.
            if (!IsEditableField(txField))
                return SetNextLeft(txField);

            if (inDocTableProc)
            {
                foreach (Table tx_table in _Adapter.Tables)
                {
                    if (tx_table.Rows.Count == 0 || tx_table.Columns.Count == 0)
                        continue;
                    if (!_TablesInfo.ContainsKey(tx_table.ID))
                        continue;

                    // Cell coordinates are 1-based, so cell (1,1) gives the table's starting
                    // stream position.
                    TableCell firstTblCell = tx_table.Cells.GetItem(1, 1);

                    // If the origin lies past the table start and the target lies before it, input
                    // goes to the table's last cell instead of jumping over the table. Example:
                    // origin 500, table start 300, target 200 switches to the last cell. If the
                    // switch fails, the loop breaks and the plain target is selected.
                    if (txtFieldFrom.Start > firstTblCell.Start && txField.Start < firstTblCell.Start)
                    {
                        if (!SwitchToLastTableCell(tx_table.ID))
                            break;
                        return true;
                    }
                }
            }

            SelectTxTextField(txField);
            SetInputForTextField(txField, false);

			return true;
		}

        /// <summary>
        /// Finds the field visually above the active one. It walks backward in stream order from
        /// the origin. The first field whose bottom lies above the active field's top fixes a row
        /// line. Fields are scanned until one's bottom is higher than that line, and among
        /// candidates the one horizontally closest to _PrevInputLocation is kept. Bounds are always
        /// compared with _ActiveTxtField, also on recursive calls.
        /// </summary>
        protected bool SetNextTop(TextField txtFieldFrom)
        {
            if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly)
                return false;

            int fieldInDocAbstractStreamPosIndex = _TxtFieldSortedListByPos.IndexOf(txtFieldFrom.Name);
            // An index of -1 (not found) or 0 (first field) leaves nothing earlier to visit.
            if (fieldInDocAbstractStreamPosIndex - 1 < 0)
                return false;

            if (_IsTextFrameActivated)
                _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();

            TextField   nFld = null;
            int         fld_bottomOffset    = 0;
            int         fld_xLeftPixDist    = 0;
            int         fld_xRightPixDist   = 0;

            for (int fldPosIndex = fieldInDocAbstractStreamPosIndex - 1; fldPosIndex >= 0; fldPosIndex--)
            {
                TextField   txField = null;
                TxFieldMapInfo field = _TxtFieldMapping[_TxtFieldSortedListByPos[fldPosIndex]];
                if (field == null)
                    continue;
                if (field.TxtTextField != null)
                    txField = field.TxtTextField;
                else if (field.TxtFrameID != (int)TextFrameID.Page)
                    txField = _Adapter.TextFrames.GetItem(field.TxtFrameID).TextFields.GetItem(field.TxtTextFieldID);
                else
                    txField = _Adapter.TextFields.GetItem(field.TxtTextFieldID);
                if (txField == null)
                    continue;

                // Zero serves as the not-yet-found marker for the row line.
                if (fld_bottomOffset == 0)
                {
                    if (txField.Bounds.Bottom < _ActiveTxtField.Bounds.Top)
                        fld_bottomOffset = txField.Bounds.Bottom;
                }

                if (fld_bottomOffset == 0)
                    continue;

                // Example: the active field's top is 400, and the first field found with bottom
                // 380 sets the line at 380. Later fields with bottom 380 or 390 remain candidates,
                // while one with bottom 350 ends the scan.
                if (txField.Bounds.Bottom < fld_bottomOffset)
                    break;

                if (txField.Bounds.Bottom >= fld_bottomOffset)
                {
                    if (txField.Bounds.Bottom < _ActiveTxtField.Bounds.Top)
                    {
                        // Both distances being zero means no candidate is held yet, so the first
                        // qualifying field is taken without comparison.
                        if (fld_xLeftPixDist == 0 && fld_xRightPixDist == 0)
                        {
                            fld_xLeftPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Left);
                            fld_xRightPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Right);
                            nFld = txField;
                            continue;
                        }

                        // A candidate replaces the current one only when both edge distances
                        // shrink. Example with X = 120: A (100–200) gives 20 and 80. B (110–150)
                        // gives 10 and 30 and replaces A. C (50–130) gives 70 and 10, and its left
                        // distance is not smaller, so B stays.
                        if (Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Left) < fld_xLeftPixDist &&
                            Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Right) < fld_xRightPixDist)
                        {
                            fld_xLeftPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Left);
                            fld_xRightPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Right);
                            nFld = txField;
                            continue;
                        }
                        continue;
                    }
                }
            }

            if (nFld == null)
                return false;

            // The recursion starts from nFld but still measures against _ActiveTxtField, which has
            // not moved yet.
            if (!IsEditableField(nFld))
                return SetNextTop(nFld);


            foreach (Table tx_table in _Adapter.Tables)
            {
                if (tx_table.Rows.Count == 0 || tx_table.Columns.Count == 0)
                    continue;
                if (!_TablesInfo.ContainsKey(tx_table.ID))
                    continue;

                TableCell firstTblCell = tx_table.Cells.GetItem(1, 1);

                // Entering a tracked table from below goes to its last cell, with the same
                // position test as in SetNextLeft.
                if (txtFieldFrom.Start > firstTblCell.Start && nFld.Start < firstTblCell.Start)
                {
                    if (!SwitchToLastTableCell(tx_table.ID))
                        break;
                    return true;
                }
            }

            // When the remembered caret X is right of the target's left edge, the caret is placed
            // at the field end, (Start - 1) + Length. Example: Start 51 and Length 10 give 60, and
            // a Start of 0 or less gives 0. Otherwise the whole field is selected.
            if (_PrevInputLocation.Location.X > nFld.Bounds.Location.X)
                SelectTxTextField(nFld.Name, nFld.Start <= 0 ? 0 : (nFld.Start - 1) + nFld.Length);
            else
                SelectTxTextField(nFld);
            SetInputForTextField(nFld, false);

            return true;
        }

        /// <summary>
        /// Mirror of SetNextTop going downward. It walks forward in stream order and fixes a row
        /// line at the first top below the active field's bottom. It stops at the first field whose
        /// top is lower than that line and keeps the horizontally closest candidate.
        /// </summary>
        protected bool SetNextBottom(TextField txtFieldFrom)
		{
            if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly)
                return false;

            int fieldInDocAbstractStreamPosIndex = _TxtFieldSortedListByPos.IndexOf(txtFieldFrom.Name);
            // When txtFieldFrom is the last field in position order, there is nothing after it.
            if (fieldInDocAbstractStreamPosIndex + 1 == _TxtFieldSortedListByPos.Count)
                return false;

            if (_IsTextFrameActivated)
                _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();

            TextField   nFld = null;
            int         fld_topOffset = 0;
            int         fld_xLeftPixDist = 0;
            int         fld_xRightPixDist = 0;

            for (int fldPosIndex = fieldInDocAbstractStreamPosIndex + 1; fldPosIndex < _TxtFieldSortedListByPos.Count; fldPosIndex++)
            {
                TextField txField = null;
                TxFieldMapInfo field = _TxtFieldMapping[_TxtFieldSortedListByPos[fldPosIndex]];
                if (field == null)
                    continue;
                if (field.TxtTextField != null)
                    txField = field.TxtTextField;
                else if (field.TxtFrameID != (int)TextFrameID.Page)
                    txField = _Adapter.TextFrames.GetItem(field.TxtFrameID).TextFields.GetItem(field.TxtTextFieldID);
                else
                    txField = _Adapter.TextFields.GetItem(field.TxtTextFieldID);
                if (txField == null)
                    continue;

                if (fld_topOffset == 0)
                {
                    if (txField.Bounds.Top > _ActiveTxtField.Bounds.Bottom)
                        fld_topOffset = txField.Bounds.Top;
                }

                if (fld_topOffset == 0)
                    continue;

                // Example: the active field's bottom is 200, and the first top found below it is
                // 230. Fields with top 230 or 215 stay candidates, and one with top 260 ends the
                // scan.
                if (txField.Bounds.Top > fld_topOffset)
                    break;

                if (txField.Bounds.Top <= fld_topOffset)
                {
                    if (txField.Bounds.Top > _ActiveTxtField.Bounds.Bottom)
                    {
                        if (fld_xLeftPixDist == 0 && fld_xRightPixDist == 0)
                        {
                            fld_xLeftPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Left);
                            fld_xRightPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Right);
                            nFld = txField;
                            continue;
                        }

                        if (Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Left) < fld_xLeftPixDist && 
                            Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Right) < fld_xRightPixDist)
                        {
                            fld_xLeftPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Left);
                            fld_xRightPixDist = Math.Abs(_PrevInputLocation.Location.X - txField.Bounds.Right);
                            nFld = txField;
                            continue;
                        }
                        continue;
                    }
                }
            }

            if (nFld == null)
                return false;

            if (!IsEditableField(nFld))
                return SetNextBottom(nFld);

            foreach (Table tx_table in _Adapter.Tables)
            {
                if (tx_table.Rows.Count == 0 || tx_table.Columns.Count == 0)
                    continue;
                if (!_TablesInfo.ContainsKey(tx_table.ID))
                    continue;

                TableCell firstTblCell = tx_table.Cells.GetItem(1, 1);

                // If the origin lies before a tracked table and the target lies after its start,
                // input enters the table's first cell instead of skipping past it.
                if (txtFieldFrom.Start < firstTblCell.Start && nFld.Start > firstTblCell.Start)
                {
                    if (!SwitchToFirstTableCell(tx_table.ID))
                        break;
                    return true;
                }
            }

            if (_PrevInputLocation.Location.X > nFld.Bounds.Location.X)
                SelectTxTextField(nFld.Name, nFld.Start <= 0 ? 0 : (nFld.Start - 1) + nFld.Length);
            else
                SelectTxTextField(nFld);
            SetInputForTextField(nFld, false);

            return true;
		}

		#endregion

		#region Table Rows Processing

        /// <summary>
        /// Inserts a new document record after the one being edited and renders its block of
        /// detrows text rows. The pending edit is stored first. Then the table under the caret is
        /// found and its cached template is read. The record is added to the document and filled
        /// template RTF is loaded after the previous block. Finally FillRowText fills the new rows.
        /// </summary>
        public virtual void InsertNewDocTableRow()
        {
            if (!CanOperateWithDocTableRow())
                return;

            try
            {
                ProcDynRowsLock(true);
                SuspendLayoutInternal();

                // The pending edit is committed before record indexes shift. If storing fails, the
                // caret is restored and nothing is inserted, while finally still unlocks and
                // resumes layout.
                if (!StoreTxtTextFieldValueToDoc(_ActiveTxtField))
                {
                    RestorePrevInputPosition();
                    return;
                }
                _TxTextFieldChanged = false;

                // Moving input to just before the active field places it inside that field's
                // table, so the parameterless GetItem returns the table being edited.
                _Adapter.InputPosition = new InputPosition(_ActiveTxtField.Start - 1);
                Table tx_table = _Adapter.Tables.GetItem();

                #region Document Table Row Processing

                RTFDocument doc = DocImpl;

                int startRow, detrows, insertRowDocTableRow, newTableRowIndx;
                string docTableName;
                PropertyXInfo prop = null;
                IDocumentTable dTable = null;
                int dTabRowCount = 0;
                int destColNum = _EditorInfo.DocTableRow;

                TmplSrcCache cachedTable = _TablesInfo[tx_table.ID];
                startRow = cachedTable.StartRow;
                detrows = cachedTable.DetRows;
                docTableName = cachedTable.DocTabName;
                insertRowDocTableRow = destColNum;
                prop = doc.Class.GetPropertyByName(docTableName) as PropertyXInfo;
                dTable = doc.GetTable(cachedTable.DocTabName);

                _TableFieldsChanged = 0;
                _TrackingTableName = docTableName;
                // The new record ends up at insertRowDocTableRow + 1, which is why the row is read
                // at newTableRowIndx below.
                doc.AddTableRow(docTableName, insertRowDocTableRow);

                newTableRowIndx = insertRowDocTableRow + 1;
                IDocumentRow r = dTable.GetRow(newTableRowIndx);

                // Finds the last text row of the preceding record's block. Example: startRow 3,
                // detrows 2 and current record 0 give new index 1, so row 3 + 2·1 - 1 = 4, the end
                // of block 3–4. The last column gives that row's final cell.
                TableCell c = tx_table.Cells.GetItem(startRow + detrows * newTableRowIndx - 1, tx_table.Columns.Count);

                // Start - 1 + Length is the stream offset at that cell's end, and the new rows are
                // loaded just after it.
                int newStreamPos = c.Start - 1 + c.Length;

                //for placing cursor in new cell in next operation
                _Adapter.Selection.Start = (newStreamPos + 1);
                _Adapter.Selection.Length = 0;

                Dictionary<string, TextFormatItem[]>    tblFmt;
                // Fills the cached RTF chunk with the new record's values, and fcharset0
                // declarations in the result are rewritten as fcharset204 before loading.
                string strBef = FillRowTextInTmpl(tx_table.ID, r, prop, cachedTable.RTFChunk, null, out tblFmt).Replace("fcharset0", "fcharset204");

                _Adapter.Selection.Load(strBef, StringStreamType.RichTextFormat);

                // Collapses the selection to the end of the loaded text, so the caret sits after
                // the inserted block.
                _Adapter.Selection.Start = _Adapter.Selection.Start + _Adapter.Selection.Length;
                _Adapter.Selection.Length = 0;

                dTabRowCount = doc.GetTableRowCount(docTableName);

                // _TableFieldsChanged is zeroed before AddTableRow. When it ends non-zero and an
                // exact multiple of the record count, every record from the new one to the last is
                // re-rendered. Example: 4 records and a count of 8 with new index 1 refill records
                // 1–3.
                if (_TableFieldsChanged > 0 && _TableFieldsChanged % dTabRowCount == 0)
                {
                    for (int indHelping = newTableRowIndx; indHelping < dTabRowCount; indHelping++)
                    {
                        if (indHelping > newTableRowIndx)
                            r = dTable.GetRow(indHelping);

                        for (int i = startRow; i < startRow + detrows; i++)
                        {
                            // Template row i maps to row i + detrows·record of that record's copy.
                            // Example: startRow 3, detrows 2 and record 2 give rows 7 and 8.
                            tx_table.Rows.GetItem(i + detrows * indHelping).AllowPageBreak = true;
                            FillRowText(tx_table, i, i + detrows * indHelping, r, prop, -1);
                        }
                    }
                    return;
                }
                
                for (int i = startRow; i < startRow + detrows; i++)
                {
                    tx_table.Rows.GetItem(i + detrows * newTableRowIndx).AllowPageBreak = true;
                    FillRowText(tx_table, i, i + detrows * newTableRowIndx, r, prop, -1);
                }
                

                #endregion
            }
            finally
            {
                // Runs on every exit, including the early returns above, so locks and layout
                // suspension never stay in effect.
                ProcDynRowsUnlock();
                ResumeLayoutInternal();
                _Adapter.Refresh();
            }
        }

        #region table row refresh automincrement

        /// <summary>
        /// Rewrites the text of every mapped field of the named table whose property is flagged
        /// auto-increment, using its row's raw string value without _Formatter. The table name
        /// comparison ignores case, and a property with no flag is skipped.
        /// </summary>
        private void RefreshhAutoIncFld(string TableName) 
        {
            foreach (var item in _TxtFieldMapping.Values)
            {
                if (string.Compare(item.TableName, TableName, true) == 0)
                {
                    if (item.RefPropInfo.IsAutoIncType.HasValue)
                    {
                        if (item.RefPropInfo.IsAutoIncType.Value) 
                        {
                            TextField txField = item.TxtTextField;
                            if (txField == null)
                                txField = item.TxtFrameID != (int)TextFrameID.Page
                                    ? _Adapter.TextFrames.GetItem(item.TxtFrameID).TextFields.GetItem(item.TxtTextFieldID)
                                    : _Adapter.TextFields.GetItem(item.TxtTextFieldID);
                            if (txField != null)
                                txField.Text = item.RefRow.GetStringValue(item.RefPropInfo);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Removes the record under the caret. A mapped field (ID &gt;= 0) takes table data from
        /// _TxtFieldMapping and _DynBuildTableMapping. Other fields take it from the template cache
        /// and _EditorInfo. With more than one record, the editor is moved off the block, the text
        /// rows are removed, and then the document row is removed. A lone record is cleared
        /// instead, so the table keeps one record.
        /// </summary>
        public virtual void DeleteDocTableRow()
        {
            if (!CanOperateWithDocTableRow())
                return;

            try
            {
                ProcDynRowsLock(true);
                _Adapter.SuspendLayout();

                Table tx_table = _Adapter.Tables.GetItem();

                #region Document Table Row Processing

                RTFDocument doc = DocImpl;

                PropertyXInfo   prop;
                string          docTableName;
                int             startRow,
                                detrows,
                                deleteRowDocTableRow;
                IDocumentTable  dTable;

                if (_ActiveTxtField.ID >= 0)
                {
                    TxFieldMapInfo info = _TxtFieldMapping[_ActiveTxtField.Name];
                    prop = doc.Class.GetPropertyByName(info.TableName) as PropertyXInfo;
                    dTable = (doc.GetValue(prop) as IDocumentTable);

                    DynTableBuildParams dParam = _DynBuildTableMapping[info.TableName];

                    startRow = dParam.StartRowPos;
                    detrows = dParam.DetRowCount;
                    docTableName = info.TableName;
                    deleteRowDocTableRow = info.RowIndex;
                }
                else
                {
                    TmplSrcCache cachedTable = _TablesInfo[tx_table.ID];
                    startRow    = cachedTable.StartRow;
                    detrows     = cachedTable.DetRows;
                    docTableName = cachedTable.DocTabName;
                    deleteRowDocTableRow = _EditorInfo.DocTableRow;
                    dTable = doc.GetTable(cachedTable.DocTabName);
                }

                int destColNum = deleteRowDocTableRow;


                if (dTable.GetRowCount() > 1)
                {
                    // The cell editor first moves to the same column in the block above. If that
                    // lies before the table's start row, it moves to the block below. The counters
                    // are then decremented because that block shifts up once this block is removed.
                    int selectRowNum = (_EditorInfo.CurrEditedRowNum - detrows);
                    bool needRestoreSelectRowNum = false;
                    if (selectRowNum < _EditorInfo.StartRow)
                    {
                        selectRowNum = (_EditorInfo.CurrEditedRowNum + detrows);
                        needRestoreSelectRowNum = true;
                    }
                    // If the editor cannot be placed on the neighbouring block, the method aborts
                    // before anything is deleted.
                    if (!PlaceTableCellEditors(tx_table.Cells.GetItem(selectRowNum, _EditorInfo.CurrEditedColNum), tx_table))
                        return;

                    // Example: startRow 3, detrows 2 and editing row 3 (record 0) give 1 < 3, so
                    // the editor goes to row 5. Row 5 becomes row 3 after deletion and record 1
                    // becomes record 0, hence both decrements.
                    if (needRestoreSelectRowNum)
                    {
                        _EditorInfo.CurrEditedRowNum -= detrows;
                        _EditorInfo.DocTableRow--;
                    }

                    // Each pass removes the row at the same index, because the next row of the
                    // block shifts up into it. Example: startRow 3, detrows 2 and record 1 remove
                    // row 5 twice, covering original rows 5 and 6.
                    for (int i = 1; i <= detrows; i++)
                    {
                        TableCell tc = tx_table.Cells.GetItem(startRow + (detrows * destColNum), 1);

                        TextField   Tempfld = null;

                        // When a row follows and its first cell is empty but holds a text field,
                        // that field gets a temporary space, which is cleared again after the
                        // removal.
                        if (startRow + (detrows * destColNum) + 1 <= tx_table.Rows.Count)
                        {
                            TableCell tcTmp = tx_table.Cells.GetItem(startRow + (detrows * destColNum) + 1, 1);
                            _Adapter.Select(tcTmp.Start - 1, 0);
                            if (String.IsNullOrEmpty(tcTmp.Text) && _Adapter.TextFields.GetItem() != null)
                            {
                                Tempfld = _Adapter.TextFields.GetItem();
                                Tempfld.Text = " ";
                            }
                        }

                        _Adapter.Select(tc.Start, 0);

                        if (tx_table.Rows.CanRemove)
                        {
                            // Every text field at the cell position is removed one by one,
                            // reselecting after each removal, before Rows.Remove deletes the row
                            // at the selection.
                            while (_Adapter.TextFields.GetItem() != null)
                            {
                                _Adapter.TextFields.Remove(_Adapter.TextFields.GetItem());
                                _Adapter.Select(tc.Start, 0);
                            }

                            tx_table.Rows.Remove();
                        }

                        if (Tempfld != null)
                            Tempfld.Text = String.Empty;
                    }
                    // The document row is removed after the text rows, using the index captured
                    // before _EditorInfo was adjusted.
                    doc.RemoveTableRow(docTableName, deleteRowDocTableRow);
                }
                else
                {
                    // Clearing each property and recording it through AddChangedDataPage gathers
                    // the affected text fields in _ChangedTxtFieldByScript. Their text is then
                    // rewritten from the formatted cleared values.
                    IDocumentRow r = dTable.GetRow(0);
                    _ChangedTxtFieldByScript.Clear();
                    foreach (var item in dTable.Properties)
                    {
                        r.SetValue(item, null);
                        AddChangedDataPage(docTableName, 0, item.Name);
                    }
                    foreach (var item in _ChangedTxtFieldByScript)
                    {
                        PropertyXInfo info = item.Value.RefPropInfo as PropertyXInfo;
                        item.Key.Text = _Formatter.GetFormattedValue(info, item.Value.RefRow.GetStringValue(info));
                    }
                    // For template table cells, record 0's rows are also re-rendered from the
                    // now-empty row.
                    if (_ActiveTxtField.ID < 0)
                    {
                        PropertyXInfo tabProp = doc.Class.GetPropertyByName(docTableName) as PropertyXInfo;
                        for (int i = startRow; i < startRow + detrows; i++)
                        {
                            tx_table.Rows.GetItem(i).AllowPageBreak = true;
                            FillRowText(tx_table, i, i, r, tabProp, -1);
                        }
                    }
                    _ChangedTxtFieldByScript.Clear();
                }

                // The changed flag is forced on so the editor's current field is stored to the
                // document. On success its input is reattached, and the flag is reset either way.
                _TxTextFieldChanged = true;
                if (StoreTxtTextFieldValueToDoc(_EditorInfo.CurrEditedField))
                {
                    SetInputForTextField(_EditorInfo.CurrEditedField, false);
                }
                _TxTextFieldChanged = false;
                #endregion
            }
            finally
            {
                ProcDynRowsUnlock();
                _Adapter.ResumeLayout();
                _Adapter.Refresh();
            }
        }

        #endregion

        #region dictionary support

        /// <summary>
        /// Lets the user pick a value for the active field. Either a semicolon list in the
        /// property's "dropdownlist" extended property is used, or a numbered dictionary named by
        /// the property's Dictionary. Field context comes from _TxtFieldMapping when the field is
        /// mapped, otherwise from the template cache through _EditorInfo's source row and column.
        /// </summary>
        protected virtual void ProcessSelFromDictionary()
        {
            bool    IsDropDownList = CanOperateWithDropDownList();
            if (!IsDropDownList && !CanOperateWithDictionary())
                return;

            PropertyXInfo prop;
            string        tabName,
                          fldName;
            int           docTableRow;
            IDocumentRow  docTableRowObject;

            TmplSrcCache  cachedTable = null;

            if (_TxtFieldMapping.ContainsKey(_ActiveTxtField.Name))
            {
                TxFieldMapInfo info = _TxtFieldMapping[_ActiveTxtField.Name];
                prop                = info.RefPropInfo as PropertyXInfo;
                tabName             = info.TableName;
                fldName             = info.FieldName;
                docTableRow         = info.RowIndex;
                docTableRowObject   = info.RefRow;
            }
            else
            {
                cachedTable = _TablesInfo[_EditorInfo.CurrEditedTableID];

                // The template's shifted info at the source row and column supplies the property
                // named like the active field.
                prop                = cachedTable.GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum).GetPXInfoByName(_ActiveTxtField.Name);
                tabName             = cachedTable.DocTabName;
                fldName             = prop.Name;
                docTableRow         = _EditorInfo.DocTableRow;
                docTableRowObject   = DocImpl.GetTable(cachedTable.DocTabName).GetRow(_EditorInfo.DocTableRow);

            }


            if (IsDropDownList)
            {
                // Builds the pick table: CODE and NUM are marked invisible, NAME is the visible
                // column, and the whole table is flagged read-only.
                DataTable   dt = new DataTable(prop.Description);
                dt.Columns.Add("CODE", typeof(int));
                dt.Columns["CODE"].ExtendedProperties.Add("invisible", 1);
                dt.Columns.Add("NUM", typeof(string));
                dt.Columns["NUM"].ExtendedProperties.Add("invisible", 1);
                dt.Columns.Add("NAME", typeof(string));
                dt.Columns["NAME"].Caption = "Значення";
                dt.ExtendedProperties.Add("dtreadonly", true);
                
                
                // Empty entries are dropped, so "A;;B" gives rows (1,"1","A") and (2,"2","B").
                string[] sources = prop.ExtendedProperties["dropdownlist"].ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                int counter = 1;
                int currentIndex = 1;

                foreach (var item in sources)
                {
                    dt.Rows.Add(counter, counter.ToString(), item);
                    // Matching ignores case and surrounding spaces. With no match the first row is
                    // preselected, and with duplicates the last match wins.
                    if (item.ToUpper().Trim() == _ActiveTxtField.Text.ToUpper().Trim())
                        currentIndex = counter;
                    counter++;
                }

                // The list is shown only when the context is a Ctx, and the method returns after
                // the drop-down branch in every case.
                if (_Ctx is Ctx)
                {
                    Dictionary<string, object> retVal = (_Ctx as Ctx).GetRecord(dt, currentIndex.ToString(), prop.Description);

                    if (retVal != null && retVal.Count > 0 && retVal.ContainsKey("NAME"))
                    {
                        _ChangedTxtFieldByScript.Clear();

                        DocImpl.SetTableField(tabName, docTableRow, fldName, retVal["NAME"].ToString());
                        // Every property of the row is recorded, so any field affected by the new
                        // value gets refreshed text below.
                        foreach (var item in docTableRowObject.Properties)
                        {
                            AddChangedDataPage(tabName, docTableRow, item.Name);
                        }
                        // replace all values from script
                        foreach (var item in _ChangedTxtFieldByScript)
                        {
                            PropertyXInfo   info = item.Value.RefPropInfo as PropertyXInfo;                                                                             
                            string          val = _Formatter.GetFormattedValue(info, item.Value.RefRow.GetStringValue(info));

                            item.Key.Text = val;
                        }


                        _TxTextFieldChanged = false;
                        _ChangedTxtFieldByScript.Clear();

                        SetInputForTextField(_ActiveTxtField, false);
                        // Places the caret at the active field's end, Start + Length - 1, with no
                        // selection.
                        _Adapter.Select(_ActiveTxtField.Start + _ActiveTxtField.Length - 1, 0);
                    }
                }

                return;
            }

            int dictIndex;
            // A non-numeric Dictionary value leaves the method with nothing done.
            if (int.TryParse(prop.Dictionary, out dictIndex))
            {
                // For this dictionary ID inside Zvit, when the document route is incoming and the
                // user confirms, fields sharing the dictionary are filled from the current firm's
                // system data. _FirmFieldsCorr maps property names to that table's column names,
                // and only its first row is read. If the user cancels, the regular dictionary
                // dialog follows.
                if (dictIndex == PARTNER_SPR_ID && _Ctx.InZvit)
                {
                    if (ZvitInterface.ObjHelper.GetRTFs.GetDocRouteByCardCode(_DocImplData.FCardCode) == ZvitInterface.RTFDoc.RTFDocRoute.Incoming)
                    {
                        DataTable dtFirmSysInfo = ZvitInterface.ObjHelper.GetReps.FillSysFields(_Ctx.FirmCode);

                        if (MsgBox.Show("Оскільки редагується вхідний документ, поля, що відносяться\nдо реквізитів контрагента, будуть заповнені даними поточної організації.\nВиконати операцію?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                        {
                            foreach (var item in docTableRowObject.Properties)
                            {
                                if (item.Dictionary == prop.Dictionary && _FirmFieldsCorr.ContainsKey(item.Name))
                                {
                                    string colName = _FirmFieldsCorr[item.Name];
                                    if(dtFirmSysInfo.Columns.Contains(colName))
                                    {
                                        object value = dtFirmSysInfo.Rows[0][colName];
                                        _DocImplData.GetDocumentInstance().SetValue(item, value);
                                        AddChangedDataPage(tabName, docTableRow, item.Name);
                                    }                                    
                                }
                            }

                            // replace all values from script
                            foreach (var item in _ChangedTxtFieldByScript)
                            {
                                PropertyXInfo info = item.Value.RefPropInfo as PropertyXInfo;
                                string scriptVal = _Formatter.GetFormattedValue(info, item.Value.RefRow.GetStringValue(info));

                                item.Key.Text = scriptVal;
                            }

                            _TxTextFieldChanged = false;
                            _ChangedTxtFieldByScript.Clear();

                            SetInputForTextField(_ActiveTxtField, false);
                            _Adapter.Select(_ActiveTxtField.Start + _ActiveTxtField.Length - 1, 0);
                            _Adapter.Update();

                            return;
                        }
                    }
                }


                // Without a dictionary service, or when the ID is unknown to it, nothing is shown.
                IReportDictionary   dict = DMFEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReportDictionary)) as IReportDictionary;
                if (dict == null)
                    return;
                if (!dict.IsDicExists(dictIndex))
                    return;


                string              val = _ActiveTxtField.Text;


                // With no unsaved edit, the dialog starts from the formatted document value rather
                // than the raw text in the field.
                if (!_TxTextFieldChanged) val = _Formatter.GetFormattedValue(prop, docTableRowObject.GetStringValue(prop));
                   


                // BeforeSpr is attached for the dialog's lifetime and detached after Update.
                // Removing with a new delegate works because delegates compare by target and
                // method.
                dict.ShowDictionaryEvent += new ShowDictionaryEventHandler(BeforeSpr);
				if (dictIndex == 7)
				{
                    // For this ID, a null, blank or "-" value is passed as an empty string.
                    if (val == null || val.Trim().Length == 0  || val.Trim() == "-") val = string.Empty;
                    
				}
                
                
                if (dict.ShowDictionary(dictIndex, val))
                {
                    _ChangedTxtFieldByScript.Clear();

                    string processedDicValue = string.Empty;

                    if (DocImpl.FieldExists("SIDE_TEL_K") && dictIndex != 303) //telephone auto parse
                    {
                        // Example: CITYCODE "44" and TELNUM "1234567" give "(44)1234567". That
                        // value also replaces the TELNUM value attribute inside the dictionary
                        // string. SIDE_TEL_K gets the plain value if its property has no
                        // dictionary, otherwise the rewritten string.
                        string CITYCODE = parseOutPhoneNumber(dict.DictionaryDataValue, "CITYCODE");
                        string TELNUM = parseOutPhoneNumber(dict.DictionaryDataValue, "TELNUM");

                        if (!string.IsNullOrEmpty(CITYCODE))
                        {
                            string newTelVal = string.Format("({0}){1}", CITYCODE, TELNUM);

                            PropertyXInfo telProp = DocImpl.Class.GetPropertyByName("SIDE_TEL_K") as PropertyXInfo;

                            processedDicValue = dict.DictionaryDataValue.Replace("TELNUM\" value=\"" + TELNUM + "\" type", "TELNUM\" value=\"" + newTelVal + "\" type");

                            DocImpl.SetTableField(tabName, docTableRow, "SIDE_TEL_K", string.IsNullOrEmpty(telProp.Dictionary) ? newTelVal : processedDicValue);
                            AddChangedDataPage(tabName, docTableRow, "SIDE_TEL_K");
                        }
                    }


                    // The chosen field gets the rewritten string when the phone step produced one,
                    // otherwise the raw dictionary data.
                    DocImpl.SetTableField(tabName, docTableRow, fldName, string.IsNullOrEmpty(processedDicValue) ? dict.DictionaryDataValue : processedDicValue);

                    foreach (var item in docTableRowObject.Properties)
                    {
                        // Only properties bound to the same dictionary are recorded for text
                        // refresh.
                        if (item.Dictionary == prop.Dictionary)
                        {
                            AddChangedDataPage(tabName, docTableRow, item.Name);
                        }
                    }

                    foreach (var item in _ChangedTxtFieldByScript)
                    {
                        PropertyXInfo info = item.Value.RefPropInfo as PropertyXInfo;
                        string val1 = _Formatter.GetFormattedValue(info, item.Value.RefRow.GetStringValue(info));

                        item.Key.Text = val1;
                    }

                    // For template table cells, the edited record's rows are re-rendered under
                    // lock so every cell of the block shows the new values.
                    if (cachedTable != null)
                    {
                        try
                        {
                            SuspendLayoutInternal();
                            ProcDynRowsLock(true);
                            Table tx_table = _Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID);

                            for (int i = cachedTable.StartRow; i < cachedTable.StartRow + cachedTable.DetRows; i++)
                            {
                                tx_table.Rows.GetItem(i + cachedTable.DetRows * _EditorInfo.DocTableRow).AllowPageBreak = true;
                                FillRowText(tx_table, i, i + cachedTable.DetRows * _EditorInfo.DocTableRow, docTableRowObject, DocImpl.GetPropertyInfoByName(_EditorInfo.DocTableName) as PropertyXInfo, -1);
                            }
                        }
                        finally
                        {
                            ProcDynRowsUnlock();
                            ResumeLayoutInternal();
                        }
                    }


                    _TxTextFieldChanged = false;
                    _ChangedTxtFieldByScript.Clear();

                    SetInputForTextField(_ActiveTxtField, false);
                    _Adapter.Select(_ActiveTxtField.Start + _ActiveTxtField.Length - 1, 0);
                }

                _Adapter.Update();

                dict.ShowDictionaryEvent -= new ShowDictionaryEventHandler(BeforeSpr);
            }
        }

        /// <summary>
        /// Returns the text between the pattern FieldName" value=" and the next double quote.
        /// Example: `TELNUM" value="1234567" type` yields "1234567". Returns an empty string when
        /// the pattern is absent.
        /// </summary>
        private string parseOutPhoneNumber(string dicStr, string FieldName)
        {
            int position = 0;
            int endPos = 0;
           string quote = "\"";
            string field2find = FieldName + quote + " value=" + quote;
            position = dicStr.IndexOf(field2find);
            if(position<0)
                return string.Empty;
            position += field2find.Length;
            endPos = dicStr.IndexOf(quote, position);

            return dicStr.Substring(position, endPos - position);

        }

        #endregion
    }
}
