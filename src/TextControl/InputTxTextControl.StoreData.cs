/*
 * Lets the user edit document values inside a rich-text control, one text field at a time.
 * Entering a field loads its document value in an editable form. It also colours the field,
 * attaches key filters and places the dictionary and row buttons. Leaving a field validates and
 * normalises the typed text and writes it back to the document. Each field is resolved either
 * through _TxtFieldMapping, which supplies table, field, row and row object, or through the layout
 * cache of the table row named by _EditorInfo. The shared flag _TxTextFieldChanged decides whether
 * a leave writes to the document at all, and the previous field is stored before the next is
 * prepared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using Infragistics.Win;
using TXTextControl;
using ZvitData;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.GUIDispatchers;
using TextField = TXTextControl.TextField;

namespace ZvitShared.TextControl
{
    /// <summary>
    /// Раширение TextControl контрола для вода данных в подключенный документ.
    /// </summary>
    internal partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
    {
        #region ITXController Members

        /// <summary>
        /// Назначает поле документа для ввода, прерывая ввод в предыдущем.
        /// </summary>
        /// <param name="txField">Текстовое поле подключенного документа.</param>
        /// <returns>признак, правильности ввода в предыдущем поле.</returns>
        protected virtual bool SetInputForTextField(TextField txField, bool ignoreFldSaving = false)
        {
            // In disabled edit mode every switch is refused with false, so nothing is stored,
            // coloured or repositioned.
            if (_TextFieldEditMode == TextFieldEditMode.Disable)
            {
                return false;
            }

            // The full switch runs only when a field is already active and a target is given; the
            // first selection and a null target take the lightweight branch below.
            if (_ActiveTxtField != null && txField != null)
            {
                // Choosing the same field again normally takes the lightweight branch;
                // ignoreFldSaving forces a full re-preparation even for the same name and skips
                // storing the old value.
                if (ignoreFldSaving || string.CompareOrdinal(_ActiveTxtField.Name, txField.Name) != 0)
                {
                    try
                    {
                        ResetActiveDocTarget();
                        //Сохранить изменения в поле
                        if (!ignoreFldSaving && !StoreTxtTextFieldValueToDoc(_ActiveTxtField))
                        {
                            // The store has already shown its error, so input returns to the
                            // previous position and _ActiveTxtField stays on the invalid field;
                            // the caller gets false.
                            RestorePrevInputPosition();
                            return false;
                        }

                        SavePrevInputPosition();
                        // The field being left goes back to the ordinary cell colour before the
                        // new field is given the edit colour.
                        SetTxTextFieldBackColor(_ActiveTxtField, CurrentCellBackColor);

                        if (txField.ID < 0)
                        {
                            // Поле документа сгенерировано активной ячейкой таблицы - выделяем этот блок
                            _EditorInfo.CurrEditedField = txField;
                            // ProcDynRowsUnlock sits in finally so the dynamic-row lock is
                            // released even if Select throws.
                            try
                            {
                                ProcDynRowsLock(true);
                                // The selection begins one character before the field's Start and
                                // spans its Length.
                                _Adapter.Select(txField.Start - 1, txField.Length);
                            }
                            finally
                            {
                                ProcDynRowsUnlock();
                            }
                        }

                        // The new field becomes active only after the old one was stored
                        // successfully, and SavePrevColor captures its colour before it is
                        // overwritten.
                        _ActiveTxtField = txField;
                        SavePrevColor(_ActiveTxtField);
                        //Подготовить поле к редактированию
                        PrepareTxTextFieldForInput(_ActiveTxtField);
                        // The edit colour is applied after PrepareTxTextFieldForInput has replaced
                        // the field text with its editable form.
                        SetTxTextFieldBackColor(_ActiveTxtField, _DBCellInputEditBackColor);

                        // Remembers the caret's current text position, placed Behind the field, as
                        // the spot to return to.
                        _PrevInputTextPosition = new TXTextControl.InputPosition(_Adapter.InputPosition.TextPosition,
                            TXTextControl.TextFieldPosition.Behind);

                        //Показать скролл кнопку.
                        ShowHideSprButton(_ActiveTxtField);

                        //Назначить редактору маску ввода.
                        SetTextInputMask(_ActiveTxtField);

                        //Чистим отмену
                        _Adapter.ClearUndo();

                        //Сообщить о выборе другого текстового поля.
                        if (_SelectedTxtEdChanged != null)
                        {
                            // Both button flags are computed for the newly active field's context
                            // before the event is raised.
                            bool bAddDelBtnEnable = CanOperateWithDocTableRow();
                            bool bDicBtnEnable = CanOperateWithDictionary();
                            string fieldName = string.Empty;
                            string tableName = string.Empty;
                            // Mapped fields supply their field and table names. The add and delete
                            // flags are both passed the same value.
                            if (_TxtFieldMapping.ContainsKey(_ActiveTxtField.Name))
                            {
                                TxFieldMapInfo info = _TxtFieldMapping[_ActiveTxtField.Name];
                                // A mapping entry that exists but is null leaves both names empty
                                // in the event arguments.
                                if (info != null)
                                {
                                    fieldName = info.FieldName;
                                    tableName = info.TableName;
                                }
                            }

                            // The last argument carries GetDocumentTarget for the newly active
                            // field.
                            SelectedTxtEdEventArgs inf = new SelectedTxtEdEventArgs(bAddDelBtnEnable, bAddDelBtnEnable, bDicBtnEnable,
                                fieldName, tableName, this.GetDocumentTarget(_ActiveTxtField));
                            _SelectedTxtEdChanged(this, inf);
                        }
                    }
                    finally
                    {
                        // Refresh runs in finally, so the control repaints even when the store
                        // fails and the method returns early.
                        _Adapter.Refresh();
                    }
                }
                else
                {
                    // No store and no recolouring happen on this path; SavePrevColor runs only
                    // when nothing was active, so the first field's colour is captured once.
                    SavePrevInputPosition();
                    if (_ActiveTxtField == null)
                    {
                        SavePrevColor(txField);
                    }
                    _ActiveTxtField = txField;
                    // The dictionary button is only repositioned if it is already visible; a
                    // hidden button stays hidden here.
                    if (_BtDic.Visible)
                    {
                        ShowHideSprButton(_ActiveTxtField);
                    }
                }
            }
            else
            {
                // Reached when either the active field or the target is null, for example on the
                // very first selection.
                SavePrevInputPosition();
                if (_ActiveTxtField == null)
                {
                    SavePrevColor(txField);
                }
                _ActiveTxtField = txField;
                if (_BtDic.Visible)
                {
                    ShowHideSprButton(_ActiveTxtField);
                }
            }
            // The row add/delete buttons are placed for the target field on every successful path,
            // but only when row operations are allowed.
            if (CanOperateWithDocTableRow())
            {
                ShowRowOperBtn(txField);
            }
            // True means input moved or stayed without a failed store.
            return true;
        }

        /// <summary>
        /// Places the add-row and delete-row buttons left of the text, level with the field, sized
        /// to the caret's line height and scaled by zoom. ZoomFactor is a percentage, so 150 gives
        /// a factor of 1.5.
        /// </summary>
        private void ShowRowOperBtn(TextField txField)
        {
            //Показать скролл кнопки.
            decimal zoomCoef = (decimal)_Adapter.ZoomFactor / 100;

            int x = 0;
            // The vertical offset is the field's formatting top minus the vertical scroll, scaled
            // and then converted to pixels. For example, top 2000 with scroll 500 at zoom 150
            // gives 1500 × 1.5 = 2250 before conversion.
            int y = ConvertToPixelValue(Convert.ToInt32((decimal)(txField.FormattingBounds.Y - _Adapter.ScrollLocation.Y) * zoomCoef));

            //Получаем размер строки и ширину поля слева
            var textBound = _Adapter.Lines.GetItem(_Adapter.InputPosition.TextPosition).TextBounds;
            // Both buttons are squares whose side is the scaled height of the line at the caret.
            int height = ConvertToPixelValue(Convert.ToInt32((decimal)textBound.Height * zoomCoef));
            int width = 0;

            //Чтобы не затронуть случаи удаленных полей - выделим последний раздел у которого Start поля<= текущему полю
            foreach (Section sec in _Adapter.Sections)
            {
                // Sections are visited in document order, and the loop keeps the left margin of
                // the last section starting at or before the field. With sections starting at 1
                // and 500, a field at 700 uses the second section's margin.
                if (sec.Start <= txField.Start)
                {
                    width = (int)sec.Format.PageMargins.Left;
                }
                else
                {
                    break;
                }
            }


            // x is the margin minus the converted horizontal scroll minus 20, all scaled by zoom.
            x = Convert.ToInt32((decimal)(width - ConvertToPixelValue(_Adapter.ScrollLocation.X) - 20) * zoomCoef);
            // The delete button sits at x and the add button one button width plus one pixel to
            // its left. With height 18 and x 100, delete is at 100 and add at 81.
            _BtAddRow.Location = new Point(x - height - 1, y);
            _BtAddRow.Size = new Size(height, height);

            _BtDelRow.Location = new Point(x, y);
            _BtDelRow.Size = new Size(height, height);

            _BtDelRow.Show();
            _BtAddRow.Show();
        }

        /// <summary>
        /// Сохраняет данные редактируемое поле.
        /// </summary>
        public virtual bool StoreData()
        {
            // Without edit mode or an active field nothing is written and false is returned.
            if (_TextFieldEditMode == TextFieldEditMode.Disable)
            {
                return false;
            }

            if (_ActiveTxtField == null)
            {
                return false;
            }

            // The result is that of the shared store routine, which may also rebuild the report.
            bool res = StoreTxtTextFieldValueToDoc(_ActiveTxtField);

            // The change flag is cleared even when the store failed. A later leave of the same
            // field without new typing then restores the document value instead of re-validating.
            _TxTextFieldChanged = false;

            //чтобы Ctrl Z не вернул
            _Adapter.ClearUndo();

            // False means validation failed and the message box was already shown.
            return res;
        }

        #endregion

        #region Сохранение изменений

        /// <summary>
        /// Извлекает данные из поля при редактировании в TextControl и сохраняет в документ.
        /// </summary>
        /// <param name="txtField">Изменненное поле.</param>
        /// <returns>признак корректности извлечения.</returns>
        protected virtual bool StoreTxtTextFieldValueToDoc(TextField txtField)
        {
            // An unnamed field has no document binding, so it counts as a successful store.
            if (string.IsNullOrEmpty(txtField.Name))
            {
                return true;
            }

            //Находим свойство поля
            DMF.Document.MetaInfo.PropertyXInfo pXInfo = null;
            TxFieldMapInfo mapInfo = null;
            int row;
            string tableName, fieldName;
            IDocumentRow docTableRow = null;
            TmplSrcCache currTableInfo = null;
            // A mapped field brings its own table, field, row index and row object. An unmapped
            // name is looked up in the layout cache of the currently edited table at the editor's
            // source row and column, with the row index taken from _EditorInfo.
            if (_TxtFieldMapping.ContainsKey(txtField.Name))
            {
                mapInfo = _TxtFieldMapping[txtField.Name];
                // A mapping entry that exists but is null means there is nothing to store.
                if (mapInfo == null)
                {
                    return true;
                }

                pXInfo = mapInfo.RefPropInfo as PropertyXInfo;
                tableName = mapInfo.TableName;
                fieldName = mapInfo.FieldName;
                row = mapInfo.RowIndex;
            }
            else
            {
                currTableInfo = _TablesInfo[_EditorInfo.CurrEditedTableID];
                // The layout entry matching the editor's source row and column supplies the
                // property description for the field name.
                TmplSrcFieldInfo layoutInfo = currTableInfo.GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum);
                pXInfo = layoutInfo.GetPXInfoByName(txtField.Name);
                tableName = currTableInfo.DocTabName;
                fieldName = txtField.Name;
                row = _EditorInfo.DocTableRow;
            }

            if (mapInfo == null)
            {
                // An unmapped field's row is fetched from the document by table name and index; a
                // mapped field reuses the row object stored in its mapping.
                docTableRow = DocImpl.GetTable(tableName).GetRow(row);
            }
            else
            {
                docTableRow = mapInfo.RefRow;
            }

            // When nothing was typed, the document's formatted display value replaces the
            // edit-form text in the field and the document is left untouched.
            if (!_TxTextFieldChanged)
            {
                // Поле не изменялось - возвращаем значение из документа

                string value = _Formatter.GetFormattedValue(pXInfo, docTableRow.GetStringValue(pXInfo));
                try
                {
                    ProcDynRowsLock(true);
                    // The lock wraps only the text write, and the finally block releases it even
                    // if SetFieldText throws.
                    SetFieldText(txtField, docTableRow.GetFormat(pXInfo), value);
                }
                finally
                {
                    ProcDynRowsUnlock();
                }

                return true;
            }
            //Получаем текст.
            string txVal = txtField.Text;

            if (!string.IsNullOrEmpty(txVal))
            {
                // Only plain Double properties lose apostrophes, the default digit separator used
                // when the field was prepared. For example, 1'234,5 becomes 1234,5.
                if (pXInfo.Type == TypeProperty.Double)
                {
                    txVal = txVal.Replace("'", "");
                }
            }

            // Проверяем поле ввода на правильность ввода

            CheckTxTextValue(ref txVal, pXInfo, out var errorMsg);

            // Any validation message stops the store before the document is touched. The false
            // result keeps the user in this field.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                MsgBox.Show(errorMsg, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            //Проверяем количество строк документа
            Dictionary<string, int> tablesSize = new Dictionary<string, int>();
            // Records the row count of every table-typed property before the write, so a row count
            // changed by the write can be detected afterwards.
            foreach (PropertyInfo pInfo in DocImpl.Properties)
            {
                if (pInfo.Type == TypeProperty.DocumentTableType)
                {
                    IDocumentTable tab = DocImpl.GetTable(pInfo.Name);
                    tablesSize[pInfo.Name] = tab.GetRowCount();
                }
            }


            //Заносим изменения в документ
            _ChangedTxtFieldByScript.Clear();
            // Empty text is stored as null. Other text is first rounded, multiplied or wrapped as
            // a dictionary value by PrepareFieldTextVal.
            if (!string.IsNullOrEmpty(txVal))
            {
                DocImpl.SetTableField(tableName, row, fieldName, PrepareFieldTextVal(txVal, pXInfo, tableName, fieldName));
            }
            else
            {
                DocImpl.SetTableField(tableName, row, fieldName, null);
            }

            // After the write, other properties sharing this field's dictionary that have no place
            // on the form are cleared.
            ClearHiddenFieldsValue(pXInfo);

            //Проверяем количество строк документа
            foreach (PropertyInfo pInfo in DocImpl.Properties)
            {
                if (pInfo.Type == TypeProperty.DocumentTableType)
                {
                    if (tablesSize.ContainsKey(pInfo.Name))
                    {
                        IDocumentTable tab = DocImpl.GetTable(pInfo.Name);
                        // The first table whose row count differs triggers a full BuildReport and
                        // returns. The row refresh and the rewriting of dependent fields are
                        // skipped, since the report is regenerated anyway. Tables missing from the
                        // snapshot are ignored.
                        if (tablesSize[pInfo.Name] != tab.GetRowCount())
                        {
                            //Количество строк таблиц документа было изменено.
                            //Перегенерируем отчет.
                            BuildReport();
                            return true;
                        }
                    }
                }
            }

            //Если поле было динамическое и список строк таблицы изменился.

            if (txtField.ID < 0 && _TxTextFieldChanged)
            {
                //Обновляем текущую строку таблицы.
                try
                {
                    // Layout is suspended and the dynamic-row lock held while the edited record's
                    // template rows are refilled; finally releases them in reverse order.
                    SuspendLayoutInternal();
                    ProcDynRowsLock(true);
                    Table editedTable = _Adapter.Tables.GetItem(_EditorInfo.CurrEditedTableID);
                    // Each document row occupies DetRows table rows starting at StartRow, so table
                    // row = i + DetRows × DocTableRow. For example, StartRow 2, DetRows 3 and
                    // document row 4 refill rows 14, 15 and 16.
                    for (int i = currTableInfo.StartRow; i < currTableInfo.StartRow + currTableInfo.DetRows; ++i)
                    {
                        // Every refilled row has page breaks allowed before its text is rewritten.
                        editedTable.Rows.GetItem(i + (currTableInfo.DetRows * _EditorInfo.DocTableRow)).AllowPageBreak =
                            true;
                        // FillRowText receives both the template row index and the shifted table
                        // row index, with the document row and the table's property description.
                        FillRowText(editedTable, i, i + (currTableInfo.DetRows * _EditorInfo.DocTableRow), docTableRow, DocImpl.GetPropertyInfoByName(_EditorInfo.DocTableName) as PropertyXInfo, -1);
                    }
                }
                finally
                {
                    ProcDynRowsUnlock();
                    ResumeLayoutInternal();
                }
            }

            // Reached only when no table changed size, so the report was not rebuilt.
            AddChangedDataPage(tableName, row, fieldName);

            //Изменяем изменённые этим полем поля документа в шаблоне.
            Dictionary<TextField, KeyValuePair<PropertyXInfo, string>> dataToSetInTable
                = new Dictionary<TextField, KeyValuePair<PropertyXInfo, string>>();
            // The dependent-field collection was cleared just before the document write, so it
            // holds only entries added since then. All values are read and formatted first, then
            // written in a separate locked pass.
            foreach (KeyValuePair<TextField, TxFieldMapInfo> item in _ChangedTxtFieldByScript)
            {
                PropertyXInfo pXInf = item.Value.RefPropInfo as PropertyXInfo;
                string fldValue = _Formatter.GetFormattedValue(pXInf, item.Value.RefRow.GetStringValue(pXInf));
                dataToSetInTable.Add(item.Key, new KeyValuePair<PropertyXInfo, string>(pXInf, fldValue));
            }

            try
            {
                ProcDynRowsLock(true);
                //Вставка в таблицу шаблона измененных данных
                foreach (TextField fld in dataToSetInTable.Keys)
                {
                    // Here the format comes from the document by property, while the
                    // unchanged-field path takes it from the row.
                    SetFieldText(
                        fld,
                        DocImpl.GetFormat(dataToSetInTable[fld].Key),
                        dataToSetInTable[fld].Value
                    );
                }
            }
            finally
            {
                ProcDynRowsUnlock();
            }

            // True also covers the case where no dependent fields were recorded.
            return true;
        }

        private void ClearHiddenFieldsValue(PropertyXInfo pxInfo)
        {
            // Acts only when the property names a dictionary other than "-"; otherwise nothing is
            // cleared.
            if (string.IsNullOrEmpty(pxInfo.Dictionary) == false && pxInfo.Dictionary != "-")
            {
                VisualDocument doc = _DocImplData.GetDocumentInstance();
                // Script execution is switched off while values are cleared, and the previous
                // setting is restored in finally even if SetValue throws.
                bool scriptAllow = doc.Script.isScriptAllow;
                doc.Script.isScriptAllow = false;
                try
                {
                    foreach (DMF.Document.MetaInfo.PropertyInfo pInfo in doc.Properties)
                    {
                        if (pInfo.Type != TypeProperty.DocumentTableType)
                        {
                            // Table properties are skipped. Dictionary names are compared
                            // case-insensitively with the invariant culture, and matching
                            // properties absent from _DocFieldsMapping are set to null.
                            if (string.Compare(pInfo.Dictionary, pxInfo.Dictionary, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                //Проверяем поле на возможный показ на форме, если оно не будет показываться на ней,то очищаем его значение
                                if (!_DocFieldsMapping.ContainsKey(pInfo.Name))
                                {
                                    doc.SetValue(pInfo, null);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    doc.Script.isScriptAllow = scriptAllow;
                }
            }
        }

        private string PrepareFieldTextVal(string txVal, PropertyXInfo pXInfo, string tableName, string fieldName, bool dictypeChange = false)
        {
            // Double values, and dictionary values of Double type, are rounded away from zero and
            // then multiplied. The number of decimals is Digits when positive, otherwise the
            // document's um_digit attribute.
            if (pXInfo.Type == TypeProperty.Double || (pXInfo.Type == TypeProperty.Dictionary && pXInfo.DicType == TypeProperty.Double))
            {
                int udm = Convert.ToInt32(DocImpl.GetAttribute("um_digit"));
                int multVal = DocImpl.GetMultiplyValue(tableName, fieldName);
                int decimals = pXInfo.Digits.HasValue && pXInfo.Digits.Value > 0 ? pXInfo.Digits.Value : udm;
                // A true "hightprec" extended property forces 6 decimals instead. For example,
                // 1.25 with 1 decimal and a multiplier of 100 rounds to 1.3 and yields 130.
                // Parsing and printing use the current culture.
                if (pXInfo.ExtendedProperties.Contains("hightprec") && Convert.ToBoolean(pXInfo.ExtendedProperties["hightprec"]))
                {
                    //точность 6 знаков
                    txVal = (Math.Round(Convert.ToDouble(txVal), 6, MidpointRounding.AwayFromZero) * multVal).ToString();
                }
                else
                {
                    txVal = (Math.Round(Convert.ToDouble(txVal), decimals, MidpointRounding.AwayFromZero) * multVal).ToString();
                }
            }
            // Unless dictypeChange is set, a dictionary-bound value is wrapped into a
            // dictionary-value element. That applies when both Dictionary and DicFieldName are
            // set, or when the type is Dictionary. The && binds tighter than ||.
            if (dictypeChange == false)
            {
                if (!string.IsNullOrEmpty(pXInfo.Dictionary) && !string.IsNullOrEmpty(pXInfo.DicFieldName) || pXInfo.Type == TypeProperty.Dictionary)
                {
                    // Both attributes receive the same cleaned text. For example, ABC becomes
                    // <dictionary-value name="ABC" value="ABC"></dictionary-value>.
                    string val = RemoveSpecXmlChar(txVal);
                    txVal = string.Format(
                        "<dictionary-value name=\"{0}\" value=\"{1}\"></dictionary-value>",
                        val,
                        val
                    );
                }
            }

            return txVal;
        }

        /// <summary>
        /// Подготавливает к выбору поле документа в TextControl.
        /// </summary>
        /// <param name="txtField">TextControl-ное поле.</param>
        protected virtual void PrepareTxTextFieldForInput(TextField txtField)
        {
            // Unnamed fields and null mapping entries leave the field text and the change flag
            // untouched.
            if (string.IsNullOrEmpty(txtField.Name))
            {
                return;
            }
            PropertyXInfo pXInfo = null;
            string tableName;
            string fieldName;
            int row;
            if (!_TxtFieldMapping.ContainsKey(txtField.Name))
            {
                TmplSrcCache currTableInfo = _TablesInfo[_EditorInfo.CurrEditedTableID];
                TmplSrcFieldInfo layoutInfo = currTableInfo.GetShiftedInfo(_EditorInfo.SrcRowNum, _EditorInfo.SrcColNum);
                // For an unmapped field, the table name is taken from _EditorInfo and the property
                // description from the layout cache entry at the editor's source row and column.
                tableName = _EditorInfo.DocTableName;
                fieldName = txtField.Name;
                row = _EditorInfo.DocTableRow;
                pXInfo = layoutInfo.GetPXInfoByName(txtField.Name);
            }
            else
            {
                TxFieldMapInfo mapInfo = _TxtFieldMapping[txtField.Name];
                if (mapInfo == null)
                {
                    return;
                }

                tableName = mapInfo.TableName;
                fieldName = mapInfo.FieldName;
                row = mapInfo.RowIndex;
                pXInfo = mapInfo.RefPropInfo as PropertyXInfo;
            }

            // A missing extended property reads as false for each of these flags.
            bool isnumsrt = pXInfo.ExtendedProperties.Contains("isnumsrt") ? Convert.ToBoolean(pXInfo.ExtendedProperties["isnumsrt"]) : false;
            bool negfrmt = pXInfo.ExtendedProperties.Contains("negfrmt") ? Convert.ToBoolean(pXInfo.ExtendedProperties["negfrmt"]) : false;
            bool thousandSeparator = pXInfo.ExtendedProperties.Contains("triads") ? Convert.ToBoolean(pXInfo.ExtendedProperties["triads"]) : false;
            // Apostrophe is the default digit separator. A non-empty "digitseparator" property
            // overrides it with its first character.
            Char digitSeparator = '\'';
            if (pXInfo.ExtendedProperties.Contains("digitseparator") && pXInfo.ExtendedProperties["digitseparator"].ToString().Length > 0)
            {
                digitSeparator = pXInfo.ExtendedProperties["digitseparator"].ToString()[0];
            }

            //Полуаем значение данных документа
            string txVal = DocImpl.GetTableField(tableName, row,
                fieldName, false);
            // A picked reference-book record is edited as the name the document shows for it.
            if (txVal != null && txVal.StartsWith("<dictionary-value"))
            {
                // The stored element is replaced by the formatter's text for it before any
                // type-specific formatting.
                txVal = _Formatter.GetFormattedValue(pXInfo, txVal);
            }
            // форматирование числового значения
            if ((pXInfo.Type == TypeProperty.Double || (pXInfo.Type == TypeProperty.Dictionary && pXInfo.DicType == TypeProperty.Double)) && !isnumsrt)
            {
                int udm = Convert.ToInt32(DocImpl.GetAttribute("um_digit"));
                // The null-format text is what GetFloatFormatedValue returns for an empty value.
                // When the result equals it, the raw document text is kept unchanged.
                string nullFrmt = _Formatter.GetNullFormatedValue(pXInfo.NullFormatVal);
                // форматирование числового значения 
                string formattedValue = _Formatter.GetFloatFormatedValue(nullFrmt, udm, pXInfo, txVal, false);
                if (formattedValue != nullFrmt)
                {
                    txVal = formattedValue;
                    // With "triads" set, the grouping separator is removed so the user edits plain
                    // digits. For example, 1'234'567.50 becomes 1234567.50.
                    if (thousandSeparator)
                    {
                        //режим без разделения на тысячи
                        txVal = txVal.Replace(digitSeparator.ToString(), "");
                    }

                    // With "negfrmt" set, a parenthesised negative becomes a minus sign. For
                    // example, (12.5) becomes -12.5.
                    if (negfrmt)
                    {
                        //режим вывода отрицательных чисел
                        txVal = txVal.Replace("(", "-").Replace(")", "");
                    }
                    // TrimFloatValue is applied last, to the already stripped text.
                    txVal = _Formatter.TrimFloatValue(txVal);
                }
            }
            else if (pXInfo.Type == TypeProperty.Date || pXInfo.Type == TypeProperty.DateTime || pXInfo.Type == TypeProperty.Time)
            {
                // DateTime uses the datetime mask, Time the time mask and Date the date mask.
                string emptyVal = pXInfo.Type == TypeProperty.DateTime ? DATETIME_MASK_INPUT : pXInfo.Type == TypeProperty.Time ? TIME_MASK_INPUT : DATE_MASK_INPUT;
                // форматирование значения даты (привязать к маске)
                if (!string.IsNullOrEmpty(txVal))
                {
                    // The stored value is parsed with the application culture. DateTime.MinValue
                    // is treated like an empty value and shows the unfilled mask.
                    DateTime date = Convert.ToDateTime(txVal, DMFEnvironment.AppCulture);

                    if (date == DateTime.MinValue)
                    {
                        txVal = emptyVal;
                    }
                    else
                    {
                        if (pXInfo.Type == TypeProperty.DateTime)
                        {
                            // For DateTime both the date and the time part are put into the field.
                            txVal = date.ToString("dd.MM.yyyy HH:mm:ss");
                        }
                        else if (pXInfo.Type == TypeProperty.Time)
                        {
                            txVal = date.ToString("HH:mm:ss");
                        }
                        else
                        {
                            txVal = date.ToString("dd.MM.yyyy");
                        }
                    }
                }
                else
                {
                    //нужно обнулить маску
                    txVal = emptyVal;
                }
            }
            else if (string.IsNullOrEmpty(txVal) == false)
            {
                // A checkbox-like boolean shows its ChkPrint text only when IsCheckBoxType is
                // true; false or null leaves the stored text.
                if (pXInfo.IsCheckBoxType != null)
                {
                    //Для логических полей поохожие на чекбоксы
                    if (pXInfo.IsCheckBoxType == true)
                    {
                        txVal = pXInfo.ChkPrint;
                    }
                }
            }

            // при форматировании, например при очистке значений полей с формулами
            if (txVal == null) txVal = string.Empty;

            // Null was turned into an empty string above, so the field always receives a string.
            txtField.Text = txVal;

            // The flag is reset after the assignment, so loading the value never counts as a user
            // edit.
            _TxTextFieldChanged = false;
        }

        /// <summary>
        /// Показывает или скрывает скролл кнопку у редактируемого поля.
        /// </summary>
        /// <param name="currTxtField">Редактируемое поле.</param>
        protected virtual void ShowHideSprButton(TextField currTxtField)
        {

            // The dictionary button is shown only for editable fields that are bound to a
            // dictionary, are of Dictionary type, or have a "dropdownlist" containing ';'. For
            // example, "a;b" shows it and "a" alone does not.
            PropertyXInfo pXInfo = null;
            if (string.IsNullOrEmpty(currTxtField.Name))
            {
                return;
            }

            if (_TxtFieldMapping.ContainsKey(currTxtField.Name))
            {
                TxFieldMapInfo mapInfo = _TxtFieldMapping[currTxtField.Name];
                if (mapInfo == null)
                {
                    return;
                }
                pXInfo = mapInfo.RefPropInfo as PropertyXInfo;
            }
            else
            {
                //Если идет обращение к динамическому полю документа - проверяем директории для скролл кнопки.
                pXInfo = _TablesInfo[_EditorInfo.CurrEditedTableID].GetShiftedInfo(_EditorInfo.SrcRowNum,
                    _EditorInfo.SrcColNum).GetPXInfoByName(currTxtField.Name);

                // An unmapped field without layout info returns early and leaves the button as it
                // was.
                if (pXInfo == null)
                {
                    return;
                }
            }

            bool res = (!string.IsNullOrEmpty(pXInfo.Dictionary) && !string.IsNullOrEmpty(pXInfo.DicFieldName)) ||
                       pXInfo.Type == TypeProperty.Dictionary;

            if (!res)
            {
                res = (pXInfo.ExtendedProperties.Contains("dropdownlist")) &&
                    (pXInfo.ExtendedProperties["dropdownlist"].ToString().Contains(';'.ToString()));
            }

            if (res && _TextFieldEditMode != TextFieldEditMode.Disable)
            {
                //Для внешних словарей показываем кнопку.
                decimal zoomCoef = (decimal)_Adapter.ZoomFactor / 100;
                System.Drawing.Point point = _Adapter.ScrollLocation;

                // Without the cell check below, the button sits at the field's scaled right edge
                // plus a gap of 5 units times zoom, level with the field's top.
                int x = ConvertToPixelValue(
                    (int)Math.Ceiling((decimal)currTxtField.Bounds.Right * zoomCoef))
                        + (int)Math.Floor(5m * zoomCoef);
                int y = ConvertToPixelValue(
                    (int)Math.Ceiling((decimal)currTxtField.Bounds.Top * zoomCoef));
                int height = ConvertToPixelValue(
                    (int)Math.Ceiling((decimal)currTxtField.Bounds.Height * zoomCoef));
                
                // When the current table cell passes HasTableCellSingleDBData2, x is recomputed
                // from FormattingBounds.Right with a gap of 2 units times zoom.
                if (_Adapter.Tables.GetItem() != null && _Adapter.Tables.GetItem().Cells.GetItem() != null
                    && HasTableCellSingleDBData2(
                        _Adapter.Tables.GetItem().Cells.GetItem(),
                        currTxtField
                ))

                {
                    _Adapter.Tables.GetItem().Cells.GetItem();

                    x = ConvertToPixelValue(
                        (int)Math.Ceiling((decimal)currTxtField.FormattingBounds.Right * zoomCoef))
                        + (int)Math.Floor(2m * zoomCoef);
                }

                decimal heightOffset = 60;
                decimal topOffset = 30;

                // Width is 16 units times zoom, capped by the field height. Height is the caret
                // line's scaled height plus heightOffset. At zoom 100 and field height 14, the
                // width is 14.
                _BtDic.Size = new Size(
                    Math.Min((int)Math.Ceiling(16m * zoomCoef), height),
                    ConvertToPixelValue((int)Math.Ceiling((decimal)_Adapter.Lines.GetItem(_Adapter.InputPosition.TextPosition).TextBounds.Height * zoomCoef + heightOffset)));
                // The position subtracts the scaled scroll offsets, and the top is raised by a
                // further topOffset.
                _BtDic.Location = new Point(
                    x - ConvertToPixelValue((int)Math.Ceiling((decimal)point.X * zoomCoef)),
                    y - ConvertToPixelValue((int)Math.Ceiling((decimal)point.Y * zoomCoef + topOffset)));
                _BtDic.Show();
            }
            else
            {
                _BtDic.Hide();
            }
        }


        /// <summary>
        /// Gives true when the field ID is 1 or less or not below the field count. This includes
        /// the negative IDs of generated fields.
        /// </summary>
        private bool HasTableCellSingleDBData2(TableCell cell, TextField txFld)
        {
            bool resRet = false;
            try
            {
                int nId = txFld.ID;
                // Within range, the result is true only if the cell ends at or before the next
                // field's start and the previous field starts before the cell.
                if (nId < _Adapter.TextFields.Count && nId > 1)
                {
                    TextField txFldPrev = _Adapter.TextFields.GetItem(nId - 1);
                    TextField txFldNext = _Adapter.TextFields.GetItem(nId + 1);
                    if (txFldNext != null)
                    {
                        if (cell.Start + cell.Length <= txFldNext.Start
                            && txFldPrev.Start < cell.Start)
                        {
                            resRet = true;
                        }
                    }
                }
                else
                {
                    resRet = true;
                }
            }
            catch
            {
            }
            // Any exception is swallowed and leaves the result false.
            return resRet;
        }

        /// <summary>
        /// Задает маску ввода в зависимости от типа поля.
        /// </summary>
        /// <param name="currTxtField"></param>
        protected virtual void SetTextInputMask(TextField currTxtField)
        {
            // All four handlers are detached first so they never pile up across field switches.
            // This happens before the name check, so an unnamed field ends with no key filter.
            if (_Adapter.TextControl != null)
            {
                _Adapter.TextControl.KeyPress -= new KeyPressEventHandler(int_KeyPress);
                _Adapter.TextControl.KeyPress -= new KeyPressEventHandler(float_KeyPress);
                _Adapter.TextControl.KeyPress -= new KeyPressEventHandler(datetime_KeyPress);
                _Adapter.TextControl.KeyPress -= new KeyPressEventHandler(text_KeyPress);
            }

            if (string.IsNullOrEmpty(currTxtField.Name))
            {
                return;
            }

            PropertyXInfo pXInfo = null;
            if (_TxtFieldMapping.ContainsKey(currTxtField.Name))
            {
                TxFieldMapInfo mapInfo = _TxtFieldMapping[currTxtField.Name];
                if (mapInfo == null)
                {
                    return;
                }
                pXInfo = mapInfo.RefPropInfo as PropertyXInfo;
            }
            else
            {
                //Если идет обращение к динамическому полю документа - проверяем директории для скролл кнопки.
                pXInfo = _TablesInfo[_EditorInfo.CurrEditedTableID].GetShiftedInfo(_EditorInfo.SrcRowNum,
                    _EditorInfo.SrcColNum).GetPXInfoByName(currTxtField.Name);
            }

            if (_Adapter.TextControl != null)
            {
                // The type-specific filter is subscribed before text_KeyPress, so it is invoked
                // first on each key press.
                if (pXInfo.Type == TypeProperty.Integer || (pXInfo.Type == TypeProperty.Dictionary && pXInfo.DicType == TypeProperty.Integer))
                {
                    _Adapter.TextControl.KeyPress += new KeyPressEventHandler(this.int_KeyPress);
                }
                else if (pXInfo.Type == TypeProperty.Double || (pXInfo.Type == TypeProperty.Dictionary && pXInfo.DicType == TypeProperty.Double))
                {
                    _Adapter.TextControl.KeyPress += new KeyPressEventHandler(this.float_KeyPress);
                }
                else if (pXInfo.Type == TypeProperty.Date || pXInfo.Type == TypeProperty.Time || pXInfo.Type == TypeProperty.DateTime)
                {
                    _Adapter.TextControl.KeyPress += new KeyPressEventHandler(this.datetime_KeyPress);
                }
                // text_KeyPress is attached for every named field whose mapping entry is not null,
                // whatever its type.
                _Adapter.TextControl.KeyPress += new KeyPressEventHandler(this.text_KeyPress);
            }
        }

        private void BtDic_Click(object sender, System.EventArgs e)
        {
            // Focus returns to the text control after the dictionary choice so typing can
            // continue.
            ProcessSelFromDictionary();

            if (_Adapter.TextControl != null)
            {
                _Adapter.TextControl.Focus();
            }
        }

        private void BtAddDel_Click(object sender, EventArgs e)
        {
            // Buttons are told apart by Name; any sender other than the add-row button deletes a
            // row.
            if ((sender as Button).Name == _BtAddRow.Name)
            {
                InsertNewDocTableRow();
            }
            else
            {
                DeleteDocTableRow();
            }
        }

        /// <summary>
		/// Проверка значений полей перед вставкой в документ визуализации
		/// </summary>
		/// <param name="txVal">Проверяемое значение</param>
		/// <param name="pInfo">Описание проверяемого свойства</param>
		/// <param name="errorMsg">Строка ошибки</param>
		protected virtual void CheckTxTextValue(ref string txVal, DMF.Document.MetaInfo.PropertyInfo pInfo, out string errorMsg)
        {
            // The error text stays empty on success, and empty input is accepted as is.
            errorMsg = string.Empty;
            if (txVal == " ")
            {
                //Пробел в дату не парсится,значит там ничего нету
                txVal = string.Empty;
            }
            if (string.IsNullOrEmpty(txVal)) return;
            if (pInfo.Type == TypeProperty.Date || pInfo.Type == TypeProperty.Time || pInfo.Type == TypeProperty.DateTime)
            {
                // Underscores, dots and colons are stripped before the check. If nothing remains,
                // the mask was never filled and the value becomes null. For example, __.__.____
                // becomes null.
                if (((txVal.Replace("_", "")).Replace(".", "")).Replace(":", "").Trim().Length == 0)
                {
                    //маска даты не заполнена или есть часть или вообще пустой пробел
                    txVal = null;
                }
                else
                {
                    DateTime date;

                    if (pInfo.Type == TypeProperty.DateTime)
                    {
                        //пробуем распарсить дату
                        //Для правильного форматирования месяца одиночного нужно чтобы все символы входили в формат
                        //Поэтому заменяем пустые символы на 0
                        string val = txVal.Substring(txVal.IndexOf(' ') + 1);
                        val = val.Replace("_", "0");
                        txVal = txVal.Remove(txVal.IndexOf(' ') + 1).Insert(txVal.IndexOf(' ') + 1, val).Replace("_", "");

                        if (!DateTime.TryParse(txVal, DMFEnvironment.AppCulture, DateTimeStyles.None, out date))
                        {
                            errorMsg = "Неправильний формат дати";
                        }
                    }
                    else
                    {
                        txVal = txVal.Replace("_", "");
                        if (!DateTime.TryParse(txVal, DMFEnvironment.AppCulture, DateTimeStyles.None, out date))
                        {
                            errorMsg = "Неправильний формат дати";
                        }
                    }

                    // On success the text is replaced by the parsed value's default ToString form
                    // in the current culture, and that form is what gets stored.
                    if (string.IsNullOrEmpty(errorMsg))
                    {
                        txVal = date.ToString();
                    }
                }
            }
            else if (pInfo.Type == TypeProperty.Integer || pInfo.Type == TypeProperty.Double || (pInfo.Type == TypeProperty.Dictionary && (pInfo.DicType == TypeProperty.Integer || pInfo.DicType == TypeProperty.Double)))
            {
                if (!string.IsNullOrEmpty(txVal))
                {
                    // A lone minus or a lone decimal separator is rejected before any parsing.
                    if (txVal == "-" || txVal == NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0].ToString())
                    {
                        errorMsg = "Неправильний формат числового типу";
                        return;
                    }

                    if (pInfo.Type == TypeProperty.Integer || (pInfo.Type == TypeProperty.Dictionary && pInfo.DicType == TypeProperty.Integer))
                    {
                        long longVal;
                        // Integers are only checked with long.TryParse; the text itself is not
                        // changed.
                        if (!long.TryParse(txVal, out longVal))
                        {
                            errorMsg = "Неправильний формат числового типу";
                            return;
                        }
                    }
                    else
                    {
                        // Both ',' and '.' become the current culture's decimal separator before
                        // parsing. Under a ',' culture, 3.5 becomes 3,5, and that normalised text
                        // is what gets stored.
                        var sep = char.Parse(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

                        txVal = txVal.Replace(',', sep).Replace('.', sep);

                        double doubleVal;
                        if (!double.TryParse(txVal, out doubleVal))
                        {
                            errorMsg = "Неправильний формат числового типу";
                            return;
                        }
                    }
                }
            }
            else
            {
                //Заменяем перевод строки visual fox из-за неправильного преобразования
                txVal = txVal.Replace(char.ConvertFromUtf32(11), "\n");
            }
        }
        #endregion

    }
}
