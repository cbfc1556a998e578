/*
 * Keyboard handling for a TX Text Control editor: ProcessCmdKey intercepts command keys, and the
 * *_KeyPress handlers filter typed characters for plain, integer, decimal and masked date/time
 * fields. Every handler works on the shared _ActiveTxtField and the caret and selection of
 * _Adapter. Field metadata comes either from _TxtFieldMapping by field name or from the table
 * cache in _TablesInfo, and _TxTextFieldChanged is set whenever a field is rewritten. Navigation
 * moves between fields through the position-sorted name list _TxtFieldSortedListByPos and, inside
 * tables, cell by cell using the template cache, entering a table at its first field when a jump
 * crosses it. Field Start values are one-based while caret positions are zero-based, so 1 is
 * subtracted from Start whenever the two are compared.
 */
using DMF.Document;
using DMF.Document.MetaInfo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TXTextControl;
using TX_Text_Control = TXTextControl;

namespace ZvitShared.TextControl;

internal partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
{
    #region 'JUMPER'

    /// <summary>
    /// Raises _SelectedTxtEdChanged for the document target preceding textPos, activates that
    /// target and restores the vertical scroll to yScrollPos. Nothing happens when no handler is
    /// attached, there are no targets, or textPos is at or before the first target.
    /// </summary>
    protected virtual void ActivateTargetAccordingPos(int textPos, int yScrollPos)
    {
        if (_SelectedTxtEdChanged is not null)
        {
            TX_Text_Control.DocumentTargetCollection dtCollection = _Adapter.DocumentTargets;
            if (dtCollection.Count > 0)
            {
                TX_Text_Control.DocumentTarget targ = null;

                // Walks targets in collection order and keeps the last one whose zero-based start
                // (Start - 1, clamped at 0) lies before textPos; the first target at or past
                // textPos ends the scan. Example: starts 1, 10, 20 give zero-based 0, 9, 19, so
                // textPos 15 picks the target starting at 10.
                foreach (TX_Text_Control.DocumentTarget item in dtCollection)
                {
                    if (((item.Start <= 0) ? 0 : (item.Start - 1)) >= textPos)
                    {
                        break;
                    }

                    targ = item;
                }

                if (targ is not null)
                {
                    // Both command flags stay false in read-only mode, so subscribers are told
                    // that no row or dictionary commands are available.
                    bool editingCmdsAllowed = false;
                    bool addingCmdsAllowed = false;

                    if (!ReadOnly)
                    {
                        editingCmdsAllowed = CanOperateWithDocTableRow();
                        addingCmdsAllowed = CanOperateWithDictionary();
                    }

                    SelectedTxtEdEventArgs eventArgs = new(editingCmdsAllowed, editingCmdsAllowed, addingCmdsAllowed, string.Empty, string.Empty, targ);

                    // Subscribers are notified before the target is activated and focus moves.
                    _SelectedTxtEdChanged(this, eventArgs);
                    SetActiveDocTarget(targ);
                    _Adapter.TextControl?.Focus();

                    // The scroll is set last, so the vertical offset passed in is the one that
                    // remains after focusing; the horizontal offset is kept.
                    _Adapter.ScrollLocation = new Point(_Adapter.ScrollLocation.X, yScrollPos);
                }
            }
        }
    }

    #endregion 'JUMPER'

    #region functions

    /// <summary>
    /// Returns the first mapped field whose range contains the caret position, or null. Each map
    /// entry is resolved from its cached TextField when present, otherwise by ID from a text frame
    /// (TxtFrameID other than -1) or from the main text.
    /// </summary>
    protected TX_Text_Control.TextField GetTextFieldFromPosition(TX_Text_Control.InputPosition inPos)
    {
        int pos = inPos.TextPosition;

        foreach (TxFieldMapInfo item in _TxtFieldMapping.Values)
        {
            TX_Text_Control.TextField txtField;

            if (item.TxtTextField is not null)
            {
                txtField = item.TxtTextField;
            }
            else
            {
                if (item.TxtFrameID != -1)
                {
                    txtField = _Adapter.TextFrames.GetItem(item.TxtFrameID).TextFields.GetItem(item.TxtTextFieldID);
                }
                else
                {
                    txtField = _Adapter.TextFields.GetItem(item.TxtTextFieldID);
                }
            }

            // Both ends are inclusive. For Start 11 and Length 4 the zero-based range is 10..14,
            // so a caret just after the last character still matches. Where two fields touch, the
            // one enumerated first from the dictionary wins.
            if (pos >= (txtField.Start - 1) && pos <= ((txtField.Start - 1) + txtField.Length))
            {
                return txtField;
            }
        }

        return null;
    }


    /// <summary>
    /// Convert twips to the pixels according to the curren Dpi
    /// </summary>
    /// <param name="twipsValue">Value in twips</param>
    /// <returns>Pixel value according to the current dpi</returns>
    protected int ConvertToPixelValue(int twipsValue)
    {
        // One inch is 1440 twips, so pixels = twips × dpi / 1440, rounded up. For example, 1440
        // twips at 96 dpi give 96, and 10 twips at 96 dpi give 0.67, reported as 1.
        return (int)Math.Ceiling((twipsValue * PrDpi) / 1440.0f);
    }

    /// <summary>
    /// Put the characters of the value into the template, skipping the template's separators
    /// </summary>
    /// <param name="template">Date or time template</param>
    /// <param name="textVal">Entered characters</param>
    /// <returns>Template filled with the entered characters</returns>
    protected string GetPreparedDateStrTemplate(string template, string textVal)
    {
        string result = template;
        int shift = 0;

        // Each entered character overwrites the next template slot. When that slot is a '.' or ':'
        // separator, shift moves the write one position right. Example: template "__.__.____" with
        // "1203" gives "12.03.____". Only one separator is skipped per character, and textVal must
        // fit in the template, otherwise indexing past its end throws.
        for (int i = 0; i < textVal.Length; i++)
        {
            char ch = textVal[i];

            if (result[i + shift] == '.' || result[i + shift] == ':')
            {
                shift++;
            }

            // Insert followed by Remove replaces exactly one character, so the result keeps the
            // template's length.
            result = result.Insert(i + shift, ch.ToString()).Remove(i + shift + 1, 1);
        }

        return result;
    }

    #endregion functions

    #region event handlers

    protected void text_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Acts only when the key is still unhandled and the caret is collapsed exactly at the
        // field's first position.
        if (!e.Handled && _ActiveTxtField is not null && _Adapter.Selection.Length == 0 && _Adapter.Selection.Start == (_ActiveTxtField.Start - 1))
        {
            // At that boundary a typed character is prepended to the field text directly. The
            // caret is then set to Start, which in zero-based terms is just after the new
            // character, and the key is marked handled so it is not inserted twice. An empty field
            // is left to the control's default input.
            if (_ActiveTxtField.Text.Length > 0)
            {
                _ActiveTxtField.Text = _ActiveTxtField.Text.Insert(0, e.KeyChar.ToString());
                _Adapter.Select(_ActiveTxtField.Start, 0);
                e.Handled = true;
                if (!_TxTextFieldChanged)
                {
                    _TxTextFieldChanged = true;
                }
            }
        }
    }

    /// <summary>
    /// Filters keys for integer-like fields. Only digits, '-' and Backspace (char 8) pass. A single
    /// '-' is allowed only at the field start and only when the property permits negatives, and
    /// Integer properties are capped at 10 characters. Setting Handled swallows the key.
    /// </summary>
    protected void int_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (_ActiveTxtField is null)
        {
            return;
        }

        if (string.IsNullOrEmpty(_ActiveTxtField.Name))
        {
            return;
        }

        PropertyXInfo pxInfo;

        // Metadata comes from the field map by name; a name mapped to null lets the key through
        // unfiltered. A name not in the map is looked up in the table cache for the cell being
        // edited, using its source row and column.
        if (_TxtFieldMapping.TryGetValue(_ActiveTxtField.Name, out TxFieldMapInfo fldInfo))
        {
            if (fldInfo is null)
            {
                return;
            }
            pxInfo = fldInfo.RefPropInfo as PropertyXInfo;
        }
        else
        {
            pxInfo = _TablesInfo[_EditorInfo.CurrEditedTableID].GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum).GetPXInfoByName(_ActiveTxtField.Name);
        }

        // Negatives are allowed unless the extended property "negfrmt" exists and converts to
        // false.
        bool isNegativePermitted = !pxInfo.ExtendedProperties.Contains("negfrmt") || Convert.ToBoolean(pxInfo.ExtendedProperties["negfrmt"]);
        // The nested test keeps digits, '-' and Backspace; every other character is dropped.
        if (!((e.KeyChar >= '0' && e.KeyChar <= '9') || (e.KeyChar == '-')))
        {
            if (e.KeyChar != '-' && e.KeyChar != (char)8)
            {
                e.Handled = true;
                return;
            }
        }

        if (e.KeyChar == '-')
        {
            if (_ActiveTxtField.Text.Contains('-') || !isNegativePermitted)
            {
                e.Handled = true;
                return;
            }

            // The minus must be typed at the field's first position; a caret further right rejects
            // it.
            if (_Adapter.InputPosition.TextPosition > (_ActiveTxtField.Start - 1))
            {
                e.Handled = true;
                return;
            }
        }

        if (e.KeyChar != (char)8 && pxInfo.Type == TypeProperty.Integer && e.KeyChar >= '0' && e.KeyChar <= '9')
        {
            // Counts the current text, including a leading '-'. With 9 characters one more digit
            // is accepted; with 10 it is rejected. Backspace is excluded, so a full field can
            // still be shortened.
            if (_ActiveTxtField.Text.Length + 1 > 10)
            {
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Does the same filtering as int_KeyPress for decimal fields, plus a single decimal separator
    /// and a length limit. Typed ',' and '.' both become the current culture's separator.
    /// </summary>
    protected void float_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (_ActiveTxtField is null)
        {
            return;
        }

        if (string.IsNullOrEmpty(_ActiveTxtField.Name))
        {
            return;
        }

        PropertyXInfo pxInfo;

        if (_TxtFieldMapping.TryGetValue(_ActiveTxtField.Name, out TxFieldMapInfo fldInfo))
        {
            if (fldInfo is null)
            {
                return;
            }
            pxInfo = fldInfo.RefPropInfo as PropertyXInfo;
        }
        else
        {
            pxInfo = _TablesInfo[_EditorInfo.CurrEditedTableID].GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum).GetPXInfoByName(_ActiveTxtField.Name);
        }

        bool isNegativePermitted = !pxInfo.ExtendedProperties.Contains("negfrmt") || Convert.ToBoolean(pxInfo.ExtendedProperties["negfrmt"]);

        // Only the first character of the culture's separator string is used.
        char decimalSeparatorChar = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0];

        if (e.KeyChar == ',' || e.KeyChar == '.')
        {
            // KeyChar is writable, so the remapped separator is what the control inserts when the
            // key is left unhandled.
            e.KeyChar = decimalSeparatorChar;
        }

        if (!((e.KeyChar >= '0' && e.KeyChar <= '9') || (e.KeyChar == '-') || (e.KeyChar == decimalSeparatorChar)))
        {
            if (e.KeyChar != '-' && e.KeyChar != (char)8 && e.KeyChar != decimalSeparatorChar)
            {
                e.Handled = true;
                return;
            }
        }

        if (e.KeyChar == '-')
        {
            if (_ActiveTxtField.Text.Contains('-') || !isNegativePermitted)
            {
                e.Handled = true;
                return;
            }

            if (_Adapter.InputPosition.TextPosition > (_ActiveTxtField.Start - 1))
            {
                e.Handled = true;
                return;
            }
        }

        bool decSeparatorExists = _ActiveTxtField.Text.Contains(decimalSeparatorChar.ToString());

        // A second separator is swallowed. There is no return here, so the length check below
        // still runs and at most sets Handled again.
        if (e.KeyChar == decimalSeparatorChar && decSeparatorExists)
        {
            e.Handled = true;
        }

        // The check uses '>' before insertion, so text can reach 301 characters: at 300 one more
        // is accepted, at 301 every key but Backspace is dropped.
        if (e.KeyChar != (char)8 && _ActiveTxtField.Text.Length > 300)
        {
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Normalizes value against a mask in which '_' marks a digit slot and any other character is a
    /// literal, then applies the selection and the typed key and returns the new text. start is the
    /// caret offset inside the field and is updated for the caller. c fills the next slot,
    /// Backspace clears the slot left of the caret, and a non-null injection skips both.
    /// </summary>
    private string ApplyTemplate(string template, string value, char c, string injection, ref int start, int length)
    {
        StringBuilder newValue = new(value.Trim());

        // newValue.Length is re-read on every pass because inserting a literal lengthens the
        // buffer. In slots, anything that is neither a digit nor '_' becomes '_'. At a literal
        // position, a digit gets the literal inserted before it and moves right, while any other
        // mismatch is overwritten. Example with "__.__.____": "1203" becomes "12.03".
        for (int i = 0; i < Math.Min(template.Length, newValue.Length); i++)
        {
            if (template[i] == '_')
            {
                if (newValue[i] != '_' && !char.IsDigit(newValue[i]))
                {
                    newValue[i] = '_';
                }
                continue;
            }

            if (template[i] != newValue[i])
            {
                if (char.IsDigit(newValue[i]))
                {
                    newValue.Insert(i, template[i]);
                }
                else
                {
                    newValue[i] = template[i];
                }
            }
        }
        // The result always has the mask's length: extra characters are cut and a short value is
        // padded with the mask's own tail, so "12.03" becomes "12.03.____".
        if (newValue.Length > template.Length)
        {
            _ = newValue.Remove(template.Length, newValue.Length - template.Length);
        }
        else if (newValue.Length < template.Length)
        {
            _ = newValue.Append(template.Substring(newValue.Length, template.Length - newValue.Length));
        }

        // A selection is cleared by copying the mask's characters over it, which turns selected
        // digits back into '_' and restores literals.
        if (length > 0)
        {
            _ = newValue.Remove(start, length);
            _ = newValue.Insert(start, template.Substring(start, length));
        }

        if (injection is null)
        {
            if (c == (char)8)
            {
                // Backspace looks left of the caret. If a selection was just cleared, nothing more
                // is erased and the caret stays at the selection start.
                int i = length > 0 ? -1 : start - 1;
                // Literals are skipped leftwards, and start moves with i so the caret follows.
                // Example: "12.03.2___" with start 6 steps over '.' at 5 to slot 4, which becomes
                // '_', giving "12.0_.2___" with start 4.
                while (i >= 0 && template[i] != '_')
                {
                    i--;
                    start--;
                }

                if (i >= 0)
                {
                    newValue[i] = template[i];
                    start--;
                }
            }
            else
            {
                // Literals right of the caret are skipped, then c fills the next slot and the
                // caret moves past it; past the mask's end the key is ignored. Example:
                // "12.03.____" with start 5 skips '.' and gives "12.03.2___" with start 7. A typed
                // '_' blanks the slot instead.
                while (start < template.Length && template[start] != '_')
                {
                    start++;
                }

                if (start < template.Length)
                {
                    newValue[start] = c;
                    start++;
                }
            }
        }

        return newValue.ToString();
    }

    /// <summary>
    /// Processing date and time IntEdit controls
    /// </summary>
    protected void datetime_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (_ActiveTxtField is null)
        {
            return;
        }

        if (string.IsNullOrEmpty(_ActiveTxtField.Name))
        {
            return;
        }

        PropertyXInfo pxInfo;

        if (_TxtFieldMapping.TryGetValue(_ActiveTxtField.Name, out TxFieldMapInfo fldInfo))
        {
            if (fldInfo is null)
            {
                return;
            }
            pxInfo = fldInfo.RefPropInfo as PropertyXInfo;
        }
        else
        {
            pxInfo = _TablesInfo[_EditorInfo.CurrEditedTableID].GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum).GetPXInfoByName(_ActiveTxtField.Name);
        }

        // Only numeric characters (char.IsNumber, so any Unicode numeric), Backspace, '_' and char
        // 22 are processed. Every key is marked handled either way, so the control itself never
        // inserts text into a date or time field.
        if (char.IsNumber(e.KeyChar) || e.KeyChar == (char)8 || e.KeyChar == '_' || e.KeyChar == (char)22)
        {
            try
            {
                string oldValue = _ActiveTxtField.Text;
                // The caret offset inside the field is the zero-based selection start minus the
                // field's zero-based start.
                int start = _Adapter.Selection.Start - (_ActiveTxtField.Start - 1);

                // DateTime gets the datetime mask, Time, which ProcessCmdKey also routes here, the
                // time mask, and any other type the date mask.
                string areaTemplate = ((PropertyInfo)pxInfo).Type == TypeProperty.DateTime ? DATETIME_MASK_INPUT : ((PropertyInfo)pxInfo).Type == TypeProperty.Time ? TIME_MASK_INPUT : DATE_MASK_INPUT;

                // For char 22 the old text is passed as injection, so ApplyTemplate only
                // renormalizes the current text and writes no character. The selection length lets
                // a selected range be cleared before the key is applied.
                _ActiveTxtField.Text = ApplyTemplate(areaTemplate,
                                                             oldValue,
                                                             e.KeyChar,
                                                             e.KeyChar == 22 ? oldValue : null,
                                                             ref start,
                                                             _Adapter.Selection.Length);

                // start was updated by ApplyTemplate, so the collapsed caret lands after the
                // written slot or on the cleared one.
                _Adapter.Select(_ActiveTxtField.Start - 1 + start, 0);
                if (!_TxTextFieldChanged)
                {
                    _TxTextFieldChanged = true;
                }
            }
            catch
            {
                // processing was not succeeded
            }

            // The key is swallowed even when rewriting threw.
            e.Handled = true;
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Activate previous TextField that is located at the left site
    /// </summary>
    /// <returns>true - previous TextField was found successfully</returns>
    private bool SetPrevOnTable()
    {
        // Returns false unless a field is being edited. The table, row, column and source row all
        // come from _EditorInfo.
        if (_EditorInfo.CurrEditedField is null)
        {
            return false;
        }

        TX_Text_Control.Table table = _Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID);
        TmplSrcCache cache = _TablesInfo[table.ID];

        int rowNum = _EditorInfo.CurrEditedRowNum;

        int colNum = _EditorInfo.CurrEditedColNum - 1;
        int srcRow = _EditorInfo.SrcRowNum;

        // Scans columns right to left from the column before the current one, skipping cells whose
        // template info for the shifted source row has no document properties. When a row runs
        // out, the scan continues from the last column of the row above, until rows drop below
        // cache.StartRow.
        do
        {
            while ((colNum > 0) && cache.GetShiftedInfo(srcRow, colNum).DocProps.Count == 0)
            {
                colNum--;
            }

            if (colNum > 0)
            {
                break;
            }

            // if no fields in current row then up row
            colNum = table.Columns.Count;
            rowNum--;
            srcRow = cache.GetSrcRowPos(rowNum);
        }
        while (rowNum >= cache.StartRow);

        // Row or column 0 means nothing suitable was found.
        if (rowNum == 0 || colNum == 0)
        {
            return false;
        }

        // The move goes through CheckSwitchToAnotherCell with the cell's zero-based start; if that
        // call refuses, the caret stays put. CurrEditedField is read only after the call, so the
        // caret lands on the field that call leaves current.
        if (!CheckSwitchToAnotherCell(new InputPosition(table.Cells.GetItem(rowNum, colNum).Start - 1), out _))
        {
            return false;
        }

        _Adapter.InputPosition = new InputPosition(_EditorInfo.CurrEditedField.Start - 1);
        return true;
    }

    /// <summary>
    /// Activate next TextField that is located at the right site
    /// </summary>
    /// <returns>true - next TextField was found successfully</returns>
    private bool SetNextOnTable(out bool invalidValue)
    {
        // invalidValue is assigned before any early return so callers can always read it. It
        // becomes true only when the switch to the found cell is refused.
        invalidValue = false;
        if (_EditorInfo.CurrEditedField is null)
        {
            return false;
        }

        TX_Text_Control.Table table = _Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID);
        TmplSrcCache cache = _TablesInfo[table.ID];

        int rowNum = _EditorInfo.CurrEditedRowNum;

        int colNum = _EditorInfo.CurrEditedColNum + 1;
        int srcRow = _EditorInfo.SrcRowNum;

        // Left-to-right, top-to-bottom counterpart of the scan in SetPrevOnTable. The last
        // DynRowsFooter rows are never entered.
        do
        {
            while ((colNum <= table.Columns.Count) && cache.GetShiftedInfo(srcRow, colNum).DocProps.Count == 0)
            {
                colNum++;
            }

            if (colNum <= table.Columns.Count)
            {
                break;
            }

            // if no fields in current row then down row
            colNum = 1;
            rowNum++;
            srcRow = cache.GetSrcRowPos(rowNum);
        }
        while (rowNum <= table.Rows.Count - _EditorInfo.DynRowsFooter);

        if (rowNum > table.Rows.Count - _EditorInfo.DynRowsFooter || colNum > table.Columns.Count)
        {
            return false;
        }

        // A refused switch sets invalidValue, so Return and Tab in ProcessCmdKey do not fall back
        // to SetNextRight and leave the field. When the refusal came from invalid input, the
        // previous caret position is restored first.
        if (!CheckSwitchToAnotherCell(new InputPosition(table.Cells.GetItem(rowNum, colNum).Start - 1), out bool invalInput))
        {
            if (invalInput)
            {
                RestorePrevInputPosition();
            }

            invalidValue = true;
            return false;
        }

        _Adapter.InputPosition = new InputPosition(_EditorInfo.CurrEditedField.Start - 1);
        return true;
    }

    /// <summary>
    /// Activate first TextField in the current table going from upper row to lower and from left cell to right
    /// </summary>
    /// <returns>true - next TextField was found successfully</returns>
    private bool SwitchToFirstTableCell(int tabID)
    {
        // Enters a table at its first usable field. Rows and columns are 1-based.
        TX_Text_Control.Table table = _Adapter.Tables.GetItem(tabID);
        TmplSrcCache cache = _TablesInfo[table.ID];

        int rowNum = 1;
        int colNum = 1;
        int srcRow = 1;

        // Skips rows before cache.StartRow, footer rows, and rows whose source row position is not
        // positive. srcRow is assigned only when the first two tests are false, because || stops
        // at the first true test.
        while (rowNum <= table.Rows.Count &&
            (rowNum < cache.StartRow ||
            (rowNum > table.Rows.Count - cache.DynRowsFooter) ||
            ((srcRow = cache.GetSrcRowPos(rowNum)) <= 0)))
        {
            rowNum++;
        }

        if (rowNum > table.Rows.Count)
        {
            return false;
        }

        colNum = 1;

        // Column scan as in SetNextOnTable, starting from the first usable row.
        do
        {
            while ((colNum <= table.Columns.Count) && cache.GetShiftedInfo(srcRow, colNum).DocProps.Count == 0)
            {
                colNum++;
            }

            if (colNum <= table.Columns.Count)
            {
                break;
            }

            colNum = 1;
            rowNum++;
            srcRow = cache.GetSrcRowPos(rowNum);
        }
        while (rowNum <= table.Rows.Count - _EditorInfo.DynRowsFooter);

        if (rowNum > table.Rows.Count || colNum > table.Columns.Count - _EditorInfo.DynRowsFooter)
        {
            return false;
        }

        // Entering goes through CheckSwitchToAnotherCell like the other moves; false is returned
        // when it refuses.
        if (!CheckSwitchToAnotherCell(new InputPosition(table.Cells.GetItem(rowNum, colNum).Start - 1), out _))
        {
            return false;
        }

        _Adapter.InputPosition = new InputPosition(_EditorInfo.CurrEditedField.Start - 1);
        return true;
    }

    /// <summary>
    /// Activate last TextField in the current table going from lower row to upper and from right cell to left
    /// </summary>
    /// <returns>true - next TextField was found successfully</returns>
    private bool SwitchToLastTableCell(int tabID)
    {
        // Mirror of SwitchToFirstTableCell, starting from the bottom-right cell and moving up and
        // left.
        TX_Text_Control.Table table = _Adapter.Tables.GetItem(tabID);
        TmplSrcCache cache = _TablesInfo[table.ID];

        int rowNum = table.Rows.Count;
        int colNum = table.Columns.Count;
        int srcRow = rowNum;

        // Same row filter as in SwitchToFirstTableCell, applied upward from the last row.
        while (rowNum > 0 &&
            (rowNum < cache.StartRow ||
            (rowNum > table.Rows.Count - cache.DynRowsFooter) ||
            ((srcRow = cache.GetSrcRowPos(rowNum)) <= 0)))
        {
            rowNum--;
        }

        if (rowNum <= 0)
        {
            return false;
        }

        colNum = table.Columns.Count;

        do
        {
            while (colNum > 0 && cache.GetShiftedInfo(srcRow, colNum).DocProps.Count == 0)
            {
                colNum--;
            }

            if (colNum > 0)
            {
                break;
            }

            // if no fields in current row then up row
            colNum = table.Columns.Count;
            rowNum--;
            srcRow = cache.GetSrcRowPos(rowNum);
        }
        while (rowNum >= cache.StartRow);

        if (rowNum == 0 || colNum == 0)
        {
            return false;
        }

        if (!CheckSwitchToAnotherCell(new InputPosition(table.Cells.GetItem(rowNum, colNum).Start - 1), out _))
        {
            return false;
        }

        _Adapter.InputPosition = new InputPosition(_EditorInfo.CurrEditedField.Start - 1);
        return true;
    }

    /// <summary>
    /// Handles command keys before the control does. Returning true consumes the key, returning
    /// false declines it without base handling, and every other path ends in the control's base
    /// processing. Layout is suspended for the whole call and resumed in the finally block on every
    /// path, including early returns.
    /// </summary>
    public bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        try
        {
            _Adapter.SuspendLayout();

            // _ProcessedKey is stored before any branch, so it holds this key even on early
            // returns.
            _ProcessedKey = keyData;

            if (keyData == Keys.Back)
            {
                if (_ActiveTxtField is null)
                {
                    return true;
                }

                // Backspace with a collapsed caret at the field's first position is consumed, so
                // the base handler cannot delete text before the field.
                if ((_Adapter.Selection.Length == 0 && _Adapter.Selection.Start + _Adapter.Selection.Length == _ActiveTxtField.Start - 1))
                {
                    return true;
                }

                // When the selection spans the whole field text, OnTextFieldChanged(null) runs
                // before the base handler deletes it.
                if (_Adapter.Selection.Length == _ActiveTxtField.Text.Length)
                {
                    OnTextFieldChanged(null);
                }
            }
            else if (keyData == Keys.Delete)
            {
                if (_ActiveTxtField is null)
                {
                    return true;
                }

                // Delete with a collapsed caret at the field's end is consumed, as is a selection
                // longer than the field, so neither reaches the base handler.
                if ((_Adapter.Selection.Length == 0 && _Adapter.Selection.Start + _Adapter.Selection.Length == (_ActiveTxtField.Start - 1 + _ActiveTxtField.Length)))
                {
                    return true;
                }

                if (_ActiveTxtField.Length < _Adapter.Selection.Length)
                {
                    return true;
                }

                if (_ActiveTxtField is not null && !string.IsNullOrEmpty(_ActiveTxtField.Name) && _TxtFieldMapping.ContainsKey(_ActiveTxtField.Name))
                {
                    TxFieldMapInfo fldInfo = _TxtFieldMapping[_ActiveTxtField.Name];
                    // Date and time fields are edited through their mask: Delete becomes a '_'
                    // (char 95) key press, which blanks the slot right of the caret through
                    // ApplyTemplate, and the base handler is skipped.
                    if (fldInfo.RefPropInfo.Type == TypeProperty.Date || fldInfo.RefPropInfo.Type == TypeProperty.Time
                        || fldInfo.RefPropInfo.Type == TypeProperty.DateTime)
                    {
                        datetime_KeyPress(this, new KeyPressEventArgs((char)95));
                        return true;
                    }
                }
            }
            else if (keyData == Keys.Return || keyData == (Keys.Return | Keys.Control))
            {
                if (_ActiveTxtField is null)
                {
                    return true;
                }

                if (keyData == (Keys.Return | Keys.Control))
                {
                    // Ctrl+Return inserts a line break into the field text at the caret offset,
                    // TextPosition - (Start - 1), and moves the caret one position right.
                    ActiveTxtField.Text = ActiveTxtField.Text.Insert(_Adapter.InputPosition.TextPosition - _ActiveTxtField.Start + 1, "\n");
                    _Adapter.InputPosition = new InputPosition(_Adapter.InputPosition.TextPosition + 1, TextFieldPosition.OutsideTextField);
                    return true;
                }

                if (keyData == Keys.Return)
                {
                    // Return moves to the next table cell. Outside a table, or past the last
                    // usable cell, it moves to the next field in position order, except when the
                    // cell switch was refused for an invalid value.
                    if (SetNextOnTable(out bool invalidValue))
                    {
                        return true;
                    }

                    if (!invalidValue)
                    {
                        _ = SetNextRight(_ActiveTxtField);
                    }

                    return true;
                }
            }
            else if (keyData == Keys.Home || keyData == Keys.End)
            {
                // Home and End put the caret at the field's bounds, and the key then still goes to
                // the base handler.
                if (_ActiveTxtField is not null)
                {
                    if (keyData == Keys.Home)
                    {
                        _Adapter.InputPosition = new InputPosition(_ActiveTxtField.Start - 1, TextFieldPosition.OutsideTextField);
                    }
                    else if (keyData == Keys.End)
                    {
                        _Adapter.InputPosition = new InputPosition(_ActiveTxtField.Start - 1 + _ActiveTxtField.Length, TextFieldPosition.OutsideTextField);
                    }
                }
            }
            else if (keyData == Keys.Tab)
            {
                if (_ActiveTxtField is null)
                {
                    return true;
                }


                // Tab takes the same path as Return.
                if (SetNextOnTable(out bool invalidValue))
                {
                    return true;
                }

                if (!invalidValue)
                {
                    _ = SetNextRight(_ActiveTxtField);
                }

                return true;
            }
            else if (keyData == (Keys.Shift | Keys.Tab))
            {
                if (_ActiveTxtField is null)
                {
                    return true;
                }

                // Shift+Tab tries the previous table cell, then the previous field through
                // SetNextLeft, with no invalid-value check.
                if (SetPrevOnTable())
                {
                    return true;
                }

                _ = SetNextLeft(_ActiveTxtField);
                return true;
            }
            else if (keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Next || keyData == Keys.Prior)
            {
                // arrows/pagedn/pageup keys are processed by the base handler
            }
            else if (keyData == (Keys.Home | Keys.Control))
            {
                // Ctrl+Home selects the first field of the position-sorted list. The key is
                // declined outside field edit mode or when the field cannot be resolved; on
                // success it still reaches the base handler.
                if (_TextFieldEditMode != TextFieldEditMode.None)
                {
                    TxFieldMapInfo fldInfo = _TxtFieldMapping[_TxtFieldSortedListByPos[0]];

                    if (fldInfo is null)
                    {
                        return false;
                    }

                    // An active text frame is deactivated first, and the flag takes
                    // DeactivateItem's result.
                    if (_IsTextFrameActivated)
                    {
                        _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();
                    }

                    TX_Text_Control.TextField txtField = null;

                    if (fldInfo.TxtFrameID != -1)
                    {
                        txtField = _Adapter.TextFrames.GetItem(fldInfo.TxtFrameID).TextFields.GetItem(fldInfo.TxtTextFieldID);
                    }
                    else
                    {
                        txtField = _Adapter.TextFields.GetItem(fldInfo.TxtTextFieldID);
                    }

                    if (txtField is null)
                    {
                        return false;
                    }

                    SelectTxTextField(txtField);
                    SetInputForTextField(txtField);
                }
                else
                {
                    return false;
                }
            }
            else if (keyData == (Keys.End | Keys.Control))
            {
                // Ctrl+End does the same with the last field of the sorted list.
                if (_TextFieldEditMode != TextFieldEditMode.None)
                {
                    TxFieldMapInfo fldInfo = _TxtFieldMapping[_TxtFieldSortedListByPos[_TxtFieldSortedListByPos.Count - 1]];

                    if (fldInfo is null)
                    {
                        return false;
                    }

                    if (_IsTextFrameActivated)
                    {
                        _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();
                    }

                    TX_Text_Control.TextField txtField = null;

                    if (fldInfo.TxtFrameID != -1)
                    {
                        txtField = _Adapter.TextFrames.GetItem(fldInfo.TxtFrameID).TextFields.GetItem(fldInfo.TxtTextFieldID);
                    }
                    else
                    {
                        txtField = _Adapter.TextFields.GetItem(fldInfo.TxtTextFieldID);
                    }

                    if (txtField is null)
                    {
                        return false;
                    }

                    SelectTxTextField(txtField);
                    SetInputForTextField(txtField);
                }
                else
                {
                    return false;
                }
            }
            else if (keyData == Keys.F3 || keyData == (Keys.Back | Keys.Space | Keys.Alt))
            {
                // Keys.Back | Keys.Space has the value of Keys.Down, so besides F3 this matches
                // Alt+Down. Both open the dictionary selection and then continue to the base
                // handler.
                ProcessSelFromDictionary();
            }
            else if (keyData == (Keys.Y | Keys.Control))
            {
                DeleteDocTableRow();
                return true;
            }
            else if (keyData == (Keys.I | Keys.Control))
            {
                InsertNewDocTableRow();
                return true;
            }
            else if (keyData == (Keys.J | Keys.Control) || keyData == (Keys.M | Keys.Control) || keyData == (Keys.J | Keys.Shift | Keys.Control) || keyData == (Keys.M | Keys.Shift | Keys.Control) ||
                       keyData == (Keys.I | Keys.Shift | Keys.Control) || keyData == (Keys.Y | Keys.Shift | Keys.Control))
            {
                // These Ctrl and Ctrl+Shift combinations are consumed, so the base control does
                // nothing with them.
                return true;
            }

            // Keys not consumed above, including arrows and page keys, get the control's base
            // handling.
            return _Adapter.ProcessCmdKeyBase(ref msg, keyData);
        }
        finally
        {
            _Adapter.ResumeLayout();
        }
    }

    #endregion event handlers

    #region navigation

    /// <summary>
    /// Finds a field map entry near textPosition by binary search over the position-sorted names. A
    /// single-element hit is returned as it is; otherwise the lower neighbour MapInfoL is returned
    /// when it is above 0, and null otherwise.
    /// </summary>
    public TxFieldMapInfo GetFieldMapBeforePos(int textPosition)
    {
        FoundMapInfo found = GetFieldMapBeforePos_R(textPosition, 0, _TxtFieldSortedListByPos.Count - 1);

        if (found is null)
        {
            return null;
        }

        if (found.MapInfoSingle >= 0)
        {
            return _TxtFieldMapping[_TxtFieldSortedListByPos[found.MapInfoSingle]];
        }
        else if (found.MapInfoL > 0)
        {
            return _TxtFieldMapping[_TxtFieldSortedListByPos[found.MapInfoL]];
        }

        return null;
    }

    /// <summary>
    /// Recursive binary search on [l, r] comparing textPosition with each probed field's Start; the
    /// list must be ordered by Start, and every probed entry needs a cached TxtTextField. Narrowing
    /// to one index returns it as MapInfoSingle and records it in PosInSortedList. An empty range
    /// returns its neighbours, MapInfoL = r and MapInfoR = l. Example: Starts 5, 20, 40, 60 with
    /// textPosition 10 probe index 1, then 0..0, returning index 0.
    /// </summary>
    public FoundMapInfo GetFieldMapBeforePos_R(int textPosition, int l, int r)
    {
        if (r < l)
        {
            return new FoundMapInfo() { MapInfoL = r, MapInfoR = l };
        }

        int curr = l + ((r - l) / 2);
        string currName = _TxtFieldSortedListByPos[curr];

        TxFieldMapInfo currInfo = _TxtFieldMapping[currName];

        if (l == r)
        {
            // одно поле
            currInfo.PosInSortedList = curr;
            return new FoundMapInfo() { MapInfoSingle = curr };
        }

        if (textPosition < currInfo.TxtTextField.Start)
        {
            return GetFieldMapBeforePos_R(textPosition, l, curr - 1);
        }
        else
        {
            return GetFieldMapBeforePos_R(textPosition, curr + 1, r);
        }
    }

    /// <summary>
    /// Uses the same search to find the entry after textPosition. A single-element hit above index
    /// 0 yields the following entry, or null at the list's end; otherwise the upper neighbour
    /// MapInfoR is used when above 0. Example: Starts 5, 20, 40, 60 with textPosition 45 end on
    /// index 3, the last, so null is returned.
    /// </summary>
    public TxFieldMapInfo GetFieldMapAfterPos(int textPosition)
    {
        FoundMapInfo found = GetFieldMapBeforePos_R(textPosition, 0, _TxtFieldSortedListByPos.Count - 1);

        if (found is null)
        {
            return null;
        }

        if (found.MapInfoSingle > 0)
        {
            return found.MapInfoSingle + 1 < _TxtFieldSortedListByPos.Count ? _TxtFieldMapping[_TxtFieldSortedListByPos[found.MapInfoSingle + 1]] : null;
        }
        else if (found.MapInfoR > 0)
        {
            return _TxtFieldMapping[_TxtFieldSortedListByPos[found.MapInfoR]];
        }

        return null;
    }

    /// <summary>
    /// Activate next TextField that is located at the right site
    /// </summary>
    /// <param name="txtFieldFrom">TextField which is current</param>
    /// <returns>true - next TextField was found successfully</returns>
    protected bool SetNextRight(TX_Text_Control.TextField txtFieldFrom)
    {
        // Moves to the next editable field in document order, and only in field edit mode.
        if (_TextFieldEditMode == TextFieldEditMode.None)
        {
            return false;
        }

        TxFieldMapInfo fldInfo;
        bool canBeEquel = true;

        // A field with a non-negative ID is found by name in the sorted list and its successor is
        // taken, so the last field returns false. Other fields are located by position through
        // GetFieldMapAfterPos, and the table-entry check below is skipped for them.
        if (txtFieldFrom.ID >= 0)
        {
            int idTXTFnum = _TxtFieldSortedListByPos.IndexOf(txtFieldFrom.Name);
            if (idTXTFnum + 1 == _TxtFieldSortedListByPos.Count)
            {
                return false;
            }

            fldInfo = _TxtFieldMapping[_TxtFieldSortedListByPos[idTXTFnum + 1]];
        }
        else
        {
            fldInfo = GetFieldMapAfterPos(txtFieldFrom.Start);
            canBeEquel = false;
        }

        if (fldInfo is null)
        {
            return false;
        }

        if (_IsTextFrameActivated)
        {
            _IsTextFrameActivated = _Adapter.TextFrames.DeactivateItem();
        }

        TX_Text_Control.TextField txtField = null;

        // The cached TextField is preferred; otherwise the field is fetched by ID from its text
        // frame or from the main text.
        if (fldInfo.TxtTextField is not null)
        {
            txtField = fldInfo.TxtTextField;
        }
        else
        {
            if (fldInfo.TxtFrameID != -1)
            {
                txtField = _Adapter.TextFrames.GetItem(fldInfo.TxtFrameID).TextFields.GetItem(fldInfo.TxtTextFieldID);
            }
            else
            {
                txtField = _Adapter.TextFields.GetItem(fldInfo.TxtTextFieldID);
            }
        }

        if (txtField is null)
        {
            return false;
        }

        // Non-editable fields are skipped by recursing from them, one field per call, until an
        // editable field or the end of the list is reached.
        if (!IsEditableField(txtField))
        {
            return SetNextRight(txtField);
        }

        if (canBeEquel)
        {
            // When the hop from the current field to the next one passes the first cell of a table
            // known to _TablesInfo, the table is entered at its first field instead. If that
            // fails, the loop stops and the next field is selected normally. Empty tables are
            // ignored.
            foreach (TX_Text_Control.Table table in _Adapter.Tables)
            {
                if (table.Rows.Count == 0 || table.Columns.Count == 0 || !_TablesInfo.ContainsKey(table.ID))
                {
                    continue;
                }

                TX_Text_Control.TableCell cellFrom = table.Cells.GetItem(1, 1);

                if (txtFieldFrom.Start < cellFrom.Start && txtField.Start > cellFrom.Start)
                {
                    if (!SwitchToFirstTableCell(table.ID))
                    {
                        break;
                    }

                    return true;
                }
            }
        }

        // The field is selected before input is set on it, the same order used for Ctrl+Home and
        // Ctrl+End.
        SelectTxTextField(txtField);
        SetInputForTextField(txtField);
        return true;
    }

    #endregion navigation

}
