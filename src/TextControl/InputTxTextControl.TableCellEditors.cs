using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using TXTextControl;
using DMF.Document;
using DMF.Document.MetaInfo;
using DMF.Document.Data;
using ZvitShared.GUIDispatchers;

namespace ZvitShared.TextControl
{
  /// <summary>
  /// Класс управления полями ввода и редактированием документа
  /// </summary>
  internal partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
  {
    // -----------------------------------------------------------------------------
    #region Перекрытие - отображение документа

    /// <summary>
    /// Перекрашивает область поля ввода
    /// </summary>
    /// <param name="sectionOper">Объект, управляющий копиями секций документа</param>
    /// <param name="toWhite">белый цвет?</param>
    protected virtual void RepaintTxFieldBackground(SectionOperations sectionOper, bool toWhite = false)
    {
      if (Export)
        return;
      try
      {
        SuspendLayoutInternal();
        _IsRepainting = true;

        Color needEditBackcolor = _DBCellEditBackColor;
        // In read-only mode every area gets the read-only colour, otherwise the edit colour.
        if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly)
          needEditBackcolor = _DBCellReadOnlyBackColor;

        foreach (TXTextControl.TextField txField in _Adapter.TextFields)
        {
          if (txField.Name.Contains(IMAGEFIELD)
           || txField.Name.Contains(POSNAME)
           || txField.Name.Contains(SIGNERINFO)
           || (!_TxtFieldMapping.ContainsKey(txField.Name)))
            continue;

          // The field start is reduced by one to get the selection offset and clamped at zero, so
          // the table and cell queries below see the field's own position.
          _Adapter.Select(txField.Start <= 0 ? 0 : txField.Start - 1, txField.Length);
          if (_Adapter.Tables.GetItem() != null && _Adapter.Tables.GetItem().Cells.GetItem() != null)
          {
            TXTextControl.TableCell cell = _Adapter.Tables.GetItem().Cells.GetItem();
            Color cellBackcolor = cell.CellFormat.BackColor;
            string backColorARGB = cellBackcolor.Name;

            // When the cell holds a single database value the whole cell background is coloured;
            // otherwise only the selected text background changes.
            if (Utils.HasTableCellSingleDBData(cell, txField))
            {
              // With toWhite false, only a cell whose current ARGB name equals this literal is
              // recoloured; with toWhite true, only a cell whose name is one of EditColorNames. A
              // cell in any other colour is left unchanged.
              if ((!toWhite && backColorARGB == "ffffffff")
                || (toWhite && EditColorNames.Contains(backColorARGB)))
                cell.CellFormat.BackColor = needEditBackcolor;
            }
            else
              _Adapter.Selection.TextBackColor = needEditBackcolor;
          }
          else
            _Adapter.Selection.TextBackColor = needEditBackcolor;
        }

        foreach (TXTextControl.TextFrame tFrame in _Adapter.TextFrames)
        {
          foreach (TXTextControl.TextField txField in tFrame.TextFields)
          {
            // Text-frame fields are not filtered by name or mapping, and their cells are
            // recoloured without checking the current colour.
            tFrame.Selection = new Selection(txField.Start <= 0 ? 0 : txField.Start - 1, txField.Length);
            if (tFrame.Tables.GetItem() != null && tFrame.Tables.GetItem().Cells.GetItem() != null)
            {
              TXTextControl.TableCell cell = tFrame.Tables.GetItem().Cells.GetItem();
              if (Utils.HasTableCellSingleDBData(cell, txField))
                cell.CellFormat.BackColor = needEditBackcolor;
              else
                tFrame.Selection.TextBackColor = needEditBackcolor;
            }
            else
              tFrame.Selection.TextBackColor = needEditBackcolor;
          }
        }

        foreach (TXTextControl.Table tab in _Adapter.Tables)
        {
          if (_TablesInfo.ContainsKey(tab.ID))
          {
            // A section copy, when one exists for this table ID, determines the painted rows;
            // otherwise the cached template start row is used further down.
            DocumentSection secCopy = sectionOper == null ? null : sectionOper.FindSection(tab.ID);
            if (secCopy != null)
            {
              foreach (int startGrp in secCopy.StartGroups)
              {
                // IndexOf returns the first match, so duplicate start values in StartGroups map to
                // the same range.
                int indGrp = secCopy.StartGroups.IndexOf(startGrp);
                // The range ends before the next group, less the header row and footer rows, or at
                // the table's last row less the footer rows. Example: StartGroups [2,7], HeaderRow
                // 1, FooterRowsCount 1, 12 rows gives rows 2..5 for the first group and 7..11 for
                // the second.
                int toGrp = indGrp < secCopy.StartGroups.Count - 1
                    ? secCopy.StartGroups[indGrp + 1] - secCopy.HeaderRow - secCopy.FooterRowsCount
                      : tab.Rows.Count - secCopy.FooterRowsCount;

                TXTextControl.TableCell cellFrom = tab.Cells.GetItem(startGrp, 1);
                TXTextControl.TableCell cellTill = tab.Cells.GetItem(toGrp, tab.Columns.Count);

                // The selection spans from the first cell of the start row to the end of the last
                // column in the end row.
                _Adapter.Select(cellFrom.Start - 1, cellTill.Start + cellTill.Length - cellFrom.Start);
                _Adapter.Selection.TextBackColor = needEditBackcolor;
              }
              continue;
            }

            TmplSrcCache tmplSrcCache = _TablesInfo[tab.ID];
            if (tab.Rows.Count >= tmplSrcCache.StartRow && tab.Columns.Count > 0)
            {
              TXTextControl.TableCell cellFrom = tab.Cells.GetItem(tmplSrcCache.StartRow, 1);
              TXTextControl.TableCell cellTill = tab.Cells.GetItem(tab.Rows.Count, tab.Columns.Count);
              // When the bottom-right cell is empty, the loop walks up the last column from the
              // second-to-last row and stops at the first non-empty cell or after checking row 1.
              if (cellTill.Length == 0 && tab.Rows.Count > 1)
              {
                int rInd = tab.Rows.Count - 1;
                while (rInd > 0 && cellTill.Length == 0)
                {
                  cellTill = tab.Cells.GetItem(rInd, tab.Columns.Count);
                  rInd--;
                }
              }
              _Adapter.Select(cellFrom.Start - 1, cellTill.Start + cellTill.Length - cellFrom.Start);
              _Adapter.Selection.TextBackColor = needEditBackcolor;
            }
          }
        }
      }
      finally
      {
        // Runs even if painting throws, so layout is always resumed and the repaint flag cleared.
        ResumeLayoutInternal();
        _IsRepainting = false;
      }
    }

    /// <summary>
    /// The edit colour that repainting uses; SetDocTargetBackColor also takes it as its default
    /// background argument.
    /// </summary>
    public Color DBCellBackColor
    {
      get { return _DBCellEditBackColor; }
      set { _DBCellEditBackColor = value; }
    }

    /// <summary>
    /// The read-only colour for repainting; SetDocTargetBackColor also uses it as the default
    /// colour for the surrounding text.
    /// </summary>
    public Color DBCellReadOnlyBackColor
    {
      get { return _DBCellReadOnlyBackColor; }
      set { _DBCellReadOnlyBackColor = value; }
    }

    /// <summary>
    /// Sets the foreground colour of all text before and after the target's span, leaving the span
    /// itself untouched. It returns at once on a null target, which lets ResetActiveDocTarget run
    /// when no target is active.
    /// </summary>
    public virtual void SetDocTargetBackColor(TXTextControl.DocumentTarget docTarget, Color? backColor, Color? foreColor)
    {
      if (docTarget == null)
        return;

      try
      {
        // While this flag is set, OnInputPositionChanged ignores the selection moves made below.
        _IsSetDocTargetBackColor = true;
        Color bkgColor = _DBCellEditBackColor;
        Color tgtTxtColor = _DBCellReadOnlyBackColor;

        if (backColor.HasValue)
          bkgColor = backColor.Value;
        if (foreColor.HasValue)
          tgtTxtColor = foreColor.Value;

        int start = docTarget.Start <= 0 ? 0 : docTarget.Start - 1;
        // The span length comes from the text field with the target's ID.
        int end = start + _Adapter.TextFields.GetItem(docTarget.ID).Length;
        // For a zero-length span the end is taken from the start of the target that follows the
        // first one starting at or after this start. If that target is the last one, the end
        // becomes the end of the text; if none matches, the span stays empty and nothing is
        // recoloured.
        if (start == end)
        {
          DocumentTargetCollection dtc = _Adapter.DocumentTargets;
          bool foundEq = false;
          foreach (TXTextControl.DocumentTarget nextDt in dtc)
          {
            int nextStart = nextDt.Start <= 0 ? 0 : nextDt.Start - 1;
            if (foundEq)
            {
              end = nextStart;
              break;
            }
            if (nextStart >= start)
              foundEq = true;
          }

          if (foundEq && start == end)
            end = _Adapter.Text.Length;
        }

        // Only a non-empty span changes colours and becomes the active target.
        if (end > start)
        {
          SavePrevInputPosition();
          _Adapter.Select(0, start);
          _Adapter.Selection.ForeColor = tgtTxtColor;
          _Adapter.Select(end, _Adapter.Text.Length - end);
          _Adapter.Selection.ForeColor = tgtTxtColor;
          _ActiveDocTarget = docTarget;
        }

      }
      finally
      {
        _IsSetDocTargetBackColor = false;
        RestorePrevInputPosition();
      }
    }

    /// <summary>Установка активной цели документа</summary>
    /// <param name="docTarget">цель документа</param>
    public void SetActiveDocTarget(TXTextControl.DocumentTarget docTarget)
    {
      try
      {
        SuspendLayoutInternal();
        // The previous target's surroundings are restored first, so only one target is dimmed at a
        // time.
        ResetActiveDocTarget();

        // Each component of the system highlight colour is divided by its own factor, scaled by
        // 1.2 and clamped to 255. Example: a highlight of (51,153,255) gives 231, 267 and 304, so
        // the result is (231,255,255).
        int rd = (int)(SystemColors.Highlight.R / 0.264d * 1.2);
        int gr = (int)(SystemColors.Highlight.G / 0.686d * 1.2);
        int bl = (int)(SystemColors.Highlight.B / 1.004d * 1.2);
        Color backColor = Color.FromArgb(rd > 255 ? 255 : rd, gr > 255 ? 255 : gr, bl > 255 ? 255 : bl);
        // The surrounding text is drawn in gray.
        SetDocTargetBackColor(docTarget, backColor, Color.Gray);
      }
      finally
      {
        ResumeLayoutInternal();
      }
    }

    public void ResetActiveDocTarget()
    {
      // Recolours the text around the current target with the control's own fore colour and
      // forgets it; this does nothing when no target is active.
      SetDocTargetBackColor(_ActiveDocTarget, _DBCellReadOnlyBackColor, _Adapter.ForeColor);
      _ActiveDocTarget = null;
    }

    /// <summary>
    /// Returns false while the document is being rebuilt. Otherwise it undoes the last change when
    /// undo is available, restores the caret, and returns true whether or not anything was undone.
    /// </summary>
    public  bool OnTableFormatChanged(TXTextControl.TableEventArgs e)
    {
      if (_IsRebuilded)
        return false;

      // изментие форматирование таблицы
      if (_Adapter.CanUndo)
      {
        _Adapter.Undo();
        RestorePrevInputPosition();
      }
      return true;
    }

    #endregion

    // -----------------------------------------------------------------------------
    #region Поля ввода в таблицах документа

    /// <summary>Получить ячейку таблицы с заданной позицией вставки текста</summary>
    /// <param name="position">позиция вставки</param>
    /// <returns>искомая ячейка</returns>
    private TXTextControl.TableCell GetTableCellAtPosition(TXTextControl.InputPosition position, out TXTextControl.Table tab)
    {
      int prevSelStart = _Adapter.Selection.Start;
      int prevSelLength = _Adapter.Selection.Length;
      TXTextControl.TableCell cell = null;
      try
      {
        // The row-processing lock pair brackets the temporary selection move.
        ProcDynRowsLock(true);
        _Adapter.Select(position.TextPosition, 0);
        tab = _Adapter.Tables.GetItem();
        if (tab == null)
          return null;
        cell = tab.Cells.GetItem();
      }
      finally
      {
        _Adapter.Selection.Start = prevSelStart;
        _Adapter.Selection.Length = prevSelLength;
        ProcDynRowsUnlock();
      }
      return cell;
    }

    /// <summary>
    /// Returns true when the caret stays in the currently edited cell or has moved to editors in a
    /// new dynamic-table cell. needRestorePos is set when saving the previous value or placing the
    /// new editors fails, and the caller then returns the caret to its previous place.
    /// </summary>
    private bool CheckSwitchToAnotherCell(TXTextControl.InputPosition position, out bool needRestorePos)
    {
      needRestorePos = false;
      if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly)
        return false;

      TXTextControl.Table tab;
      TXTextControl.TableCell cell = GetTableCellAtPosition(position, out tab);
      // Outside a table listed in _DynDocTableIds, any open editor's value is saved and its
      // editors are folded back into the cell text, leaving no cell in edit mode.
      if (cell == null || !_DynDocTableIds.ContainsKey(tab.ID))
      {
        if (_EditorInfo.CurrEditedField != null)
        {
          CheckSaveEditorValue(_EditorInfo.CurrEditedField);
          List<TXTextControl.TextField> editors = new List<TXTextControl.TextField>();
          if (_Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID) != null)
          {
            RestoreCellText(_Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID), editors);
            _Editors = editors;
            _EditorInfo.CurrEditedField = null;
          }
        }
        return false;
      }

      // A new cell is entered when no editor is active or the row or column differs from the one
      // recorded.
      if (_EditorInfo.CurrEditedField == null
       || cell.Row != _EditorInfo.CurrEditedRowNum
       || cell.Column != _EditorInfo.CurrEditedColNum)
      {
        // 1. Надо бы сохранить значение для предыдущего текстового поля
        if (_EditorInfo.CurrEditedField != null && !StoreTxtTextFieldValueToDoc(_EditorInfo.CurrEditedField)
          || (_ActiveTxtField != _EditorInfo.CurrEditedField && _ActiveTxtField != null && !StoreTxtTextFieldValueToDoc(_ActiveTxtField)))
        {
          // Не удалось сохранить значение, отменяем
          needRestorePos = true;
        }
        else
        {
          // 2. Обнуляем ячейку
          // 3. Перерисовываем ячейку - выводим имена полей + формируем их
          int startRow = _EditorInfo.StartRow;
          // Row limits come from the recorded editor state for the same table, or from that
          // table's template cache for a different one.
          int dynRowsFooter = _EditorInfo.DynRowsFooter;
          if (tab.ID != _EditorInfo.CurrEditedTableID)
          {
            TmplSrcCache tmplSrcCache = _TablesInfo[tab.ID];
            startRow = tmplSrcCache.StartRow;
            dynRowsFooter = tmplSrcCache.DynRowsFooter;
          }

          // Only rows from the template start row down to the last row above the dynamic footer
          // can be edited. Example: start row 3, 10 rows and a footer of 2 allow rows 3 to 8.
          if (cell.Row >= startRow && cell.Row <= tab.Rows.Count - dynRowsFooter)
          {
            // The values were stored above, and the editors (the active field among them) are
            // reused under the new cell's names, so the new field is set up without comparing
            // its name with the active field's.
            if (!PlaceTableCellEditors(cell, tab)
              || !SetInputForTextField(_EditorInfo.CurrEditedField, true))
            {
              needRestorePos = true;
            }
          }
          else // Не удалось перейти сюда
          {
            _EditorInfo.CurrEditedField = null;
            return false;
          }
        }
        return !needRestorePos;
      }
      return true;
    }

    /// <summary>
    /// Holds the row-processing lock around editor placement and releases it even when placement
    /// throws.
    /// </summary>
    private bool PlaceTableCellEditors(TXTextControl.TableCell cell, TXTextControl.Table tab)
    {
      try
      {
        ProcDynRowsLock(true);
        return PlaceTableCellEditorsNested(cell, tab);
      }
      finally
      {
        ProcDynRowsUnlock();
      }
    }

    /// <summary>
    /// Turns one table cell into a row of text fields, one per template symbol section, and records
    /// where they are in _EditorInfo. Returns false when the table has no cache, the row is above
    /// the data area, or the template cell has no document properties.
    /// </summary>
    private bool PlaceTableCellEditorsNested(TXTextControl.TableCell cell, TXTextControl.Table tab)
    {
      if (!_TablesInfo.ContainsKey(tab.ID))
        return false;

      // A negative cell length is treated as empty text.
      string cellText = (cell.Length > -1) ? cell.Text : string.Empty;

      TmplSrcCache tmplSrcCache = _TablesInfo[tab.ID];
      if (cell.Row < tmplSrcCache.StartRow)
        return false;

      // The template row is found by the offset within repeating detail blocks. Example: start row
      // 3, DetRows 2 and cell row 6 give (3 % 2) + 1 = 2.
      int srcRowPos = (cell.Row - tmplSrcCache.StartRow) % tmplSrcCache.DetRows + 1;
      int srcColPos = cell.Column;

      TmplSrcFieldInfo srcInfo = tmplSrcCache.GetShiftedInfo(srcRowPos, srcColPos);
      if (srcInfo.DocProps.Count == 0)
        return false;

      List<TXTextControl.TextField> editors = new List<TXTextControl.TextField>();
      // создаём ещё редакторы для случаев, когда в шаблоне ячейка - одно текстовое поле, а в документе - несколько свойств
      for (int i = _Editors.Count; i < srcInfo.SymbSections.Count; i++)
      {
        TXTextControl.TextField txtField = new TXTextControl.TextField();
        editors.Add(txtField);
        txtField.ID = (_EditorFieldIndex--);
      }

      // Writes the previous cell's editor text back into that cell and appends the old editors to
      // the list after the new ones, so both are reused below.
      RestoreCellText(tab.ID == _EditorInfo.CurrEditedTableID ? tab : _Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID), editors);

      _Editors = editors;

      int programmCounter = 0;
      int docPropsCounter = 0;
      // The cell text is split on the zero-width space that RestoreCellText puts between sections,
      // and each piece goes into the editor with the same index.
      string[] questionSigns = cellText.Split('\x200b');
      cell.Text = string.Empty;

      bool needCurrentFieldAsSelection = true;

      try
      {
        foreach (var sign in questionSigns)
        {
          var txtField = _Editors[programmCounter];

          // A section starting with '[' maps to the next document property; the first such field
          // becomes the current edited field.
          if (srcInfo.SymbSections[programmCounter][0] == '[') // это переменное значение
          {
            txtField.Editable = IsEditable(srcInfo.DocProps[docPropsCounter]);
            txtField.Name = ((PropertyInfo)srcInfo.DocProps[docPropsCounter++]).Name;

            if (needCurrentFieldAsSelection)
            {
              needCurrentFieldAsSelection = false;
              _EditorInfo.CurrEditedField = txtField;
            }
          }
          else
          {
            // Literal sections get the negated index as their name (index 2 gives "-2") and are
            // not editable or highlighted.
            txtField.Name = (-programmCounter).ToString();
            txtField.Editable = false;
            txtField.HighlightMode = TXTextControl.HighlightMode.Never;
            txtField.HighlightColor = Color.Transparent;
          }
          txtField.Text = sign;

          programmCounter++;
        }
      }
      catch { }

      for(int i = 0; i < srcInfo.SymbSections.Count; i++) 
      {
        TXTextControl.TextField txtField = _Editors[i];
        TXTextControl.TextField prev = null;
        // The first field is added over the whole cell; each later one is added from the end of
        // the previous field to the end of the cell.
        if (i == 0)
          _Adapter.Select(cell.Start - 1, cell.Length);
        else
        {
          prev = _Editors[i - 1];
          _Adapter.Select(prev.Start + prev.Length - 1, cell.Start + cell.Length - (prev.Start + prev.Length));
        }
        _Adapter.TextFields.Add(txtField);
      }

      // LastTextField marks the right edge that HandleInputForEditor checks for Right-arrow
      // movement.
      if (programmCounter > 0)
        _EditorInfo.LastTextField = _Editors[programmCounter - 1];
      else
        _EditorInfo.LastTextField = null;

      // After insertion each editor is given a new ID by decrementing _EditorFieldIndex again.
      foreach (var txf in _Editors)
        txf.ID = (--_EditorFieldIndex);

      _EditorInfo.SrcRowNum = srcRowPos;
      _EditorInfo.SrcColNum = srcColPos;
      _EditorInfo.DocTableName = tmplSrcCache.DocTabName;
      _EditorInfo.CurrEditedTableID = tab.ID;
      _EditorInfo.StartRow = tmplSrcCache.StartRow;
      _EditorInfo.CurrEditedColNum = cell.Column;
      _EditorInfo.CurrEditedRowNum = cell.Row;
      _EditorInfo.EditedFieldsNum = srcInfo.DocProps.Count;
      // The document row is the index of the detail block. Example: start row 3, DetRows 2 and
      // cell row 6 give (6 - 3) / 2 = 1.
      _EditorInfo.DocTableRow = ((_EditorInfo.CurrEditedRowNum - tmplSrcCache.StartRow) / tmplSrcCache.DetRows);
      _EditorInfo.SymbSectCnt = srcInfo.SymbSections.Count;
      _EditorInfo.DynRowsFooter = tmplSrcCache.DynRowsFooter;

      return true;
    }

    /// <summary>
    /// Joins the text of the first SymbSectCnt editors with zero-width spaces (for example "a" and
    /// "b" become "a" U+200B "b"), removes all editors from the control, appends them to the given
    /// list, and writes the joined text into the recorded cell. A recorded row of 0 means no cell
    /// has been edited yet, and nothing happens.
    /// </summary>
    public void RestoreCellText(TXTextControl.Table tab, List<TXTextControl.TextField> editors)
    {
      if (_EditorInfo.CurrEditedRowNum == 0)
        return;
      string cellText = null;
      for (int i = 0; i < _EditorInfo.SymbSectCnt; i++)
      {
        TXTextControl.TextField txtField = _Editors[i];
        if (cellText == null)
          cellText = txtField.Text;
        else
          cellText += '\x200b' + txtField.Text;
      }
      foreach (var txf in _Editors)
      {
        editors.Add(txf);
        _Adapter.TextFields.Remove(txf, false);
      }
      // The text is written only when the table still exists and at least one editor was removed.
      if (tab != null && _Editors.Count > 0)
        tab.Cells.GetItem(_EditorInfo.CurrEditedRowNum, _EditorInfo.CurrEditedColNum).Text = cellText;
    }

    /// <summary>
    /// Writes an editor's text into the recorded document row, but only after a text change.
    /// Literal sections, which match no property, count as success; a missing row or a failed value
    /// check returns false.
    /// </summary>
    private bool CheckSaveEditorValue(TXTextControl.TextField txtField)
    {
      if (!_TxTextFieldChanged)
        return true;

      IDocumentRow drow = DocImpl.GetTable(_EditorInfo.DocTableName).GetRow(_EditorInfo.DocTableRow);
      TmplSrcFieldInfo srcInfo = _TablesInfo[_EditorInfo.CurrEditedTableID].GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum);
      PropertyXInfo editedField = null;
      foreach (PropertyXInfo fld in srcInfo.DocProps)
        if (fld.Name == txtField.Name)
        {
          editedField = fld;
          break;
        }

      if (editedField == null)
        return true;

      if (drow == null)
        return false;

      // Empty text stores null instead of an empty string.
      if (string.IsNullOrEmpty(txtField.Text))
        drow.SetValue(editedField, null);
      else
      {
        string txt = txtField.Text;
        // Apostrophes are removed from date values before checking.
        if (!string.IsNullOrEmpty(txt) && editedField.Type == TypeProperty.DateTime)
          txt = txt.Replace("'", string.Empty);

        string checkMsg;
        CheckTxTextValue(ref txt, editedField, out checkMsg);
        // A check message is shown as an error box and the value is not stored.
        if (!string.IsNullOrEmpty(checkMsg))
        {
          MsgBox.Show(checkMsg, MessageBoxButtons.OK, MessageBoxIcon.Hand);

          return false;
        }

        bool dicDataCheked = false;

        // The dictionary flag is passed only when the property names both a dictionary and a
        // dictionary field.
        if (!string.IsNullOrEmpty(editedField.Dictionary) &&
            !string.IsNullOrEmpty(editedField.DicFieldName))
          dicDataCheked = true;

        drow.SetValue(editedField, PrepareFieldTextVal(txt, editedField, _EditorInfo.DocTableName, txtField.Name, dicDataCheked));
      }
      return true;
    }

    /// <summary>
    /// Handles caret moves while a cell has editors. A click or move onto another editable editor
    /// simply makes it current. Otherwise arrow keys move to the neighbouring editable section in
    /// the cell, or across cells and rows to the nearest template cell with document properties.
    /// Returns true when the move was handled, including when it was undone.
    /// </summary>
    private bool HandleInputForEditor(ref TXTextControl.TextField txtField)
    {
      if (_EditorInfo.CurrEditedField == null)
        return false;

      if (txtField != null && _Editors.Contains(txtField) && (txtField.Name[0] != '-'))
      {
        _EditorInfo.CurrEditedField = txtField;
        SetInputForTextField(txtField, false);
        return true;
      }

      if (txtField == null || (_EditorInfo.CurrEditedField != txtField && _Editors.Contains(txtField)))
      {
        TXTextControl.Table tab = _Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID);
        TmplSrcCache tmplSrcCache = _TablesInfo[_EditorInfo.CurrEditedTableID];

        int editedRow = _EditorInfo.CurrEditedRowNum;
        int editedCol = _EditorInfo.CurrEditedColNum;
        int selRow;
        int selCol;
        int selRow2;
        int selCol2;

        TXTextControl.TextField selectEditorField = null;

        int curRow = -1;
        int curCol = -1;
        Table curTab = null;

        // Left first looks for an earlier editable section in the cell; only when there is none
        // and the caret is before the first editor does it scan earlier columns, wrapping to the
        // last column of the row above, until the data start row.
        if (_ProcessedKey == Keys.Left)
        {
          // Стрелка влево
          for (int i = _Editors.IndexOf(_EditorInfo.CurrEditedField) - 1; i >= 0; i--)
          {
            if (_Editors[i].Name[0] != '-')
            {
              selectEditorField = _Editors[i];
              break;
            }
          }
          if (selectEditorField == null && _Adapter.InputPosition.TextPosition < _Editors[0].Start - 1)
          {
            selCol = _EditorInfo.CurrEditedColNum - 1;
            selRow2 = _EditorInfo.CurrEditedRowNum;
            selRow = _EditorInfo.SrcRowNum;
            while (true)
            {
              while (selCol > 0 && tmplSrcCache.GetShiftedInfo(selRow, selCol).DocProps.Count == 0)
                selCol--;
              if (selCol > 0)
                break;
              selRow2--;
              selRow = tmplSrcCache.GetSrcRowPos(selRow2);
              selCol = tab.Columns.Count;
              if (selRow2 < tmplSrcCache.StartRow)
                break;
            }

            if (selCol == 0 || selRow2 < tmplSrcCache.StartRow)
              return false;

            curRow = selRow2;
            curCol = selCol;
            curTab = tab;
          }
        }
        else if (_ProcessedKey == Keys.Right)
        {
          // Стрелка вправо
          for (int i = _Editors.IndexOf(_EditorInfo.CurrEditedField) + 1; i < _EditorInfo.SymbSectCnt; i++)
          {
            if (_Editors[i].Name[0] != '-')
            {
              selectEditorField = _Editors[i];
              break;
            }
          }
          // Right mirrors Left, leaving the cell only when the caret is at or past the end of the
          // last filled editor, and stops above the dynamic footer rows.
          if (selectEditorField == null && _EditorInfo.LastTextField.Start + _EditorInfo.LastTextField.Length <= _Adapter.InputPosition.TextPosition)
          {
            selCol2 = _EditorInfo.CurrEditedColNum + 1;
            selRow2 = _EditorInfo.CurrEditedRowNum;
            selRow = _EditorInfo.SrcRowNum;
            while (true)
            {
              while (selCol2 <= tab.Columns.Count && tmplSrcCache.GetShiftedInfo(selRow, selCol2).DocProps.Count == 0)
                selCol2++;
              if (selCol2 <= tab.Columns.Count)
                break;
              selRow2++;
              selRow = tmplSrcCache.GetSrcRowPos(selRow2);
              selCol2 = 1;
              if (selRow2 > tab.Rows.Count - _EditorInfo.DynRowsFooter)
                break;
            }

            if (selCol2 > tab.Columns.Count || selRow2 > tab.Rows.Count - _EditorInfo.DynRowsFooter)
              return false;

            curRow = selRow2;
            curCol = selCol2;
            curTab = tab;
          }
        }
        // Down tries the same column in the next row and, if that has no properties, moves left
        // within the row. Example: from column 3, row 5, if columns 3, 2 and 1 of row 6 are empty
        // the search restarts at column 3 of row 7.
        if (_ProcessedKey == Keys.Down)
        {
          // Стрелка вниз
          selCol2 = _EditorInfo.CurrEditedColNum;
          selRow2 = _EditorInfo.CurrEditedRowNum + 1;
          selRow = tmplSrcCache.GetSrcRowPos(selRow2);
          while (selRow2 <= tab.Rows.Count - _EditorInfo.DynRowsFooter)
          {
            while (selCol2 > 0 && tmplSrcCache.GetShiftedInfo(selRow, selCol2).DocProps.Count == 0)
              selCol2--;
            if (selCol2 > 0)
              break;
            selRow2++;
            selRow = tmplSrcCache.GetSrcRowPos(selRow2);
            selCol2 = _EditorInfo.CurrEditedColNum;
          }
          if (selCol2 == 0 || selRow2 > tab.Rows.Count - _EditorInfo.DynRowsFooter)
            return false;

          curRow = selRow2;
          curCol = selCol2;
          curTab = tab;
        }
        else if (_ProcessedKey == Keys.Up)
        {
          // Стрелка вверх
          selCol2 = _EditorInfo.CurrEditedColNum;
          selRow2 = _EditorInfo.CurrEditedRowNum - 1;
          selRow = tmplSrcCache.GetSrcRowPos(selRow2);
          // Up is the same search going upward, stopping at the template start row.
          while (selRow2 >= tmplSrcCache.StartRow)
          {
            while (selCol2 > 0 && tmplSrcCache.GetShiftedInfo(selRow, selCol2).DocProps.Count == 0)
              selCol2--;
            if (selCol2 > 0)
              break;
            selRow2--;
            selRow = tmplSrcCache.GetSrcRowPos(selRow2);
            selCol2 = _EditorInfo.CurrEditedColNum;
          }
          if (selCol2 == 0 || selRow2 < tmplSrcCache.StartRow)
            return false;

          curRow = selRow2;
          curCol = selCol2;
          curTab = tab;
        }
        if (curTab != null)
        {
          // Moving to another cell saves the current value first; if saving fails the caret goes
          // back and the move counts as handled.
          if (curRow != editedRow || curCol != editedCol)
          {
            if (curRow != -1)
            {
              // Надо бы сохранить значение для предыдущего текстового поля
              if (!CheckSaveEditorValue(_EditorInfo.CurrEditedField))
              {
                RestorePrevInputPosition();
                return true;
              }
              // Storing, placing the new cell's editors and focusing its first variable field must
              // all succeed, or the caret is restored.
              if (!(StoreTxtTextFieldValueToDoc(_EditorInfo.CurrEditedField)
                  && PlaceTableCellEditors(curTab.Cells.GetItem(curRow, curCol), curTab)
                  && SetInputForTextField(_EditorInfo.CurrEditedField, true)))
              {
                RestorePrevInputPosition();
              }
              return true;
            }
          }
          // иначе ничего не меняется
        }

        if (selectEditorField != null)
        {
          SetInputForTextField(selectEditorField, false);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns early while rebuilding, repainting, recolouring a target, processing hidden fields
    /// or while the row-processing lock is held, so selection moves made by this class are not
    /// treated as user input.
    /// </summary>
    public void OnInputPositionChanged(EventArgs e)
    {
      if (_IsRebuilded)
        return;
      if (_IsRepainting)
        return;
      if (_IsSetDocTargetBackColor)
        return;
      if (_IsHiddenFieldsProcessing)
        return;
      if (ProcDynRowsLock())
        return;

      _BtAddRow.Hide();
      _BtDelRow.Hide();
      _BtDic.Hide();

      _Adapter.OnInputPositionChangedBase(e);

      TXTextControl.TextField txtField = null;
      // The editor under the caret is found by binary search over the first EditedFieldsNum
      // editors.
      if (_EditorInfo.CurrEditedField != null)
        txtField = GetEditorFieldAtPosition(_Adapter.InputPosition.TextPosition, 0, _EditorInfo.EditedFieldsNum - 1);

      // A field under the caret whose name does not start with '-' gets input directly, or the
      // caret is sent back when it is not editable.
      if (_Adapter.TextFields.GetItem() != null || txtField != null)
      {
        TXTextControl.TextField curField = txtField ?? _Adapter.TextFields.GetItem();
        if (!string.IsNullOrEmpty(curField.Name) && curField.Name[0] != '-')
        {
          if (!IsEditableField(curField))
          {
            RestorePrevInputPosition();
            return;
          }

          SetInputForTextField(curField, false);
          // For a field whose ID is zero or more, the cell-editor state is dropped.
          if (curField.ID >= 0) _EditorInfo.CurrEditedField = null;
          return;
        }
      }

      if (txtField == null)
        txtField = GetTextFieldFromPosition(_Adapter.InputPosition);

      if (HandleInputForEditor(ref txtField))
        return;

      bool needRestorePos;
      if (CheckSwitchToAnotherCell(_Adapter.InputPosition, out needRestorePos))
      {
        SetInputForTextField(_EditorInfo.CurrEditedField, false);
        return;
      }
      if (needRestorePos)
      {
        RestorePrevInputPosition();
        return;
      }

      if (txtField != null && !string.IsNullOrEmpty(txtField.Name) && IsEditableField(txtField))
      {
        SetInputForTextField(txtField, false);
        return;
      }

      // As the last resort, the pressed arrow key chooses the nearest field in that direction; if
      // none is found the caret returns to its previous place.
      if (_ProcessedKey == Keys.Up)
      {
        if (SetNextTop(_ActiveTxtField))
          return;
      }
      else if (_ProcessedKey == Keys.Down)
      {
        if (SetNextBottom(_ActiveTxtField))
          return;
      }
      else if (_ProcessedKey == Keys.Left)
      {
        if (SetNextLeft(_ActiveTxtField))
          return;
      }
      else if (_ProcessedKey == Keys.Right)
      {
        if (SetNextRight(_ActiveTxtField))
          return;
      }

      // Иначе всё плохо
      RestorePrevInputPosition();
    }

    /// <summary>
    /// Rejects null and non-editable fields, image, position and signer fields, and the field
    /// mapped to "FIRM_EDRPOU".
    /// </summary>
    private bool IsEditableField(TXTextControl.TextField field)
    {
      if (field == null)
        return false;

      if (!field.Editable)
        return false;

      string fName = field.Name;
      if (fName.Contains(InputTxTextControl.IMAGEFIELD)
       || fName.Contains(InputTxTextControl.POSNAME)
       || fName.Contains(InputTxTextControl.SIGNERINFO)
       || (_TxtFieldMapping.ContainsKey(fName) && _TxtFieldMapping[fName].FieldName == "FIRM_EDRPOU"))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Binary search over _Editors[l..r], which must be ordered by position; each field covers
    /// Start - 1 up to, but not including, Start + Length. Example: fields starting at 10 (length
    /// 3) and 14 (length 2) put position 13 in the second field.
    /// </summary>
    public TXTextControl.TextField GetEditorFieldAtPosition(int pos, int l, int r)
    {
      if (r < l)
        return null;
      int m = l + (r - l) / 2;
      TXTextControl.TextField field = _Editors[m];
      if (field.Start - 1 > pos)
        return GetEditorFieldAtPosition(pos, l, m - 1);
      if (field.Start + field.Length <= pos)
        return GetEditorFieldAtPosition(pos, m + 1, r);
      return field;
    }
    /// <summary>Поле ввода изменилось</summary>
    /// <param name="e">Параметры изменившегося поля ввода</param>
    public bool OnTextFieldChanged(TXTextControl.TextFieldEventArgs e)
    {
      if (_IsRebuilded)
        return false;

      if (_IsHiddenFieldsProcessing)
        return false;

      return true;
    }

    #endregion

    /// <summary>
    /// Filters window messages before passing them to the base control and does nothing while the
    /// control is being disposed.
    /// </summary>
    public void FromWndProc(ref Message message)
    {
      if (_Adapter.TextControl != null && _Adapter.TextControl.Disposing)
        return;

      switch (message.Msg)
      {
        case WM_HSCROLL:
        case WM_VSCROLL:
        // события прокрутки
        case WM_MOUSEWHEEL:   // Точка на колесе мыши прокручена вверх или вниз
          // Scrolling redraws the row buttons when they are shown.
          if (_BtAddRow.Visible)
          {
            _BtAddRow.Refresh();
            _BtDelRow.Refresh();
          }
          break;
        case WM_LBUTTONDOWN: // Нажата левая кнопка мыши
        case WM_LBUTTONDBLCLK: // Дважды нажата левая кн0пка мыши
          Cursor currCursor = Cursor.Current;
          // In read-only mode, or while the column-split cursor is shown, the click goes to the
          // base control, the selection is reset, and the method returns so the message is not
          // passed on a second time.
          if (_TextFieldEditMode == TextFieldEditMode.TextFieldReadOnly || currCursor.Equals(Cursors.VSplit))      // VSplit
          {
            // если находимся в режиме просмотра, то не обрабатываем события мыши
            _Adapter.WndProcBase(ref message);
            _Adapter.Select(0, 0);      // сбрасываем выделение, чтоб уменьшить картину перемещения по документу
            return;
          }
          else
            _ProcessedKey = Keys.None;
          break;
      }
      _Adapter.WndProcBase(ref message);
    } //  FromWndProc()
  }
}
