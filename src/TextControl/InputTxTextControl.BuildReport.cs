/*
 * Builds the editable report view inside a TX Text Control from the document's RTF template. It
 * loads the template, binds template text fields to document properties, and expands each table
 * that holds a document-table template into one block of rows per document row. It then runs
 * image, zoom and signature post-processing. BuildReport drives the whole pass:
 * FillTxtFieldCollection fills the field mappings that later sorting and image placement read, and
 * InitStartAndCountRowTablePosition with GetCellPropertyInfoList finds each table's repeating
 * template rows. In export mode the table-parse results are shared between builds through _Cache,
 * keyed by CharCode.
 */
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TXTextControl;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.GUIDispatchers;
using ZvitShared.Helpers;

namespace ZvitShared.TextControl
{
	internal partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
	{
		/// <summary>
		/// Rebuilds the whole control content from oDoc.RTFReport.RTFShema. The control is cleared
		/// before the empty-template check, so an empty template leaves the control blank. The
		/// order matters: fields are mapped before tables are expanded, section operations are
		/// loaded before the row loop that queries them, and post-processing runs only after every
		/// generated row is in place.
		/// </summary>
		public virtual void BuildReport()
		{
			_Adapter.Tables.GridLines = false;
			_Adapter.Clear();
			RTFDocument oDoc = DocImpl;
			string content = oDoc.RTFReport.RTFShema;
			if (String.IsNullOrEmpty(content))
			{
				return;
			}

			// The handler is attached only when nothing at all is subscribed, so repeated builds
			// do not add AddChangedDataPage again; if another handler is already attached, this
			// one is not added.
			if (oDoc.PageDataChanged == null || oDoc.PageDataChanged.GetInvocationList().Length == 0)
			{
				oDoc.PageDataChanged += AddChangedDataPage;
			}

			InputPosition cursorPos = null;
			// The caret position is captured only while a field is being edited. It is put back
			// after the layout resumes, at the end of the method.
			if ((_EditorInfo != null && _EditorInfo.CurrEditedField != null) || _ActiveTxtField != null)
			{
				cursorPos = _Adapter.InputPosition;
			}
			

			SuspendLayoutInternal();
			// Necessary to preserve the original scroll value between edits
			try
			{
				Point oldScrollPosition = _Adapter.ScrollLocation;
				// Per-build editor state is reset. The active field is dropped only when it
				// belongs to the editor list being cleared.
				_EditorInfo = new DocEditorInfo();
				_EditorFieldIndex = -1;
				if (_Editors != null)
				{
					if (_Editors.Contains(_ActiveTxtField))
					{
						_ActiveTxtField = null;
					}
					_Editors.Clear();
				}

				// Reset in the finally block, so the flag is lowered even if loading or filling
				// throws.
				_IsRebuilded = true;
				content = ZvitInterface.RTFDoc.RtfFieldsHelper.ReplaceOldFields(content, CharCode, DocName);

				this._Adapter.Load(content, StringStreamType.RichTextFormat);
				_ImageSetter.SetDpi(PrDpi);
				// The field mappings are always rebuilt, because text field IDs are reassigned
				// below from _FieldIndexCounter, which restarts at zero.
				this._TxtFieldMapping.Clear();
				this._DocFieldsMapping.Clear();
				// In export mode these three collections may be the same instances stored in _Cache,
				// so a new set is started instead of clearing them, which would empty the cached results.
				if (!Export)
				{
					this._DynBuildTableMapping.Clear();
					this._DynDocTableIds.Clear();
					this._TablesInfo.Clear();
				}
				else
				{
					this._DynBuildTableMapping = new Dictionary<string, DynTableBuildParams>();
					this._DynDocTableIds = new Dictionary<int, string>();
					this._TablesInfo = new Dictionary<int, TmplSrcCache>();
				}

				this._DynCellTemplateInfoListMapping.Clear();
				this._TxtFieldSortedListByPos.Clear();
				this._FieldIndexCounter = 0;
				int frameIdCounter = 0;

				// Runs before any lookup by table.ID, since the parsing loop matches table.ID
				// against each property's tableid extended property.
				Utils.CalcTableID(this._Adapter, oDoc);

				//Сначала заменяются основные поля
				this.FillTxtFieldCollection(this._Adapter.TextFields);

				//Следует заменить поля в рамках
				foreach (TextFrame frame in this._Adapter.TextFrames)
				{
					// Frames are locked against moving and resizing and numbered from 1 in
					// enumeration order before their fields are mapped.
					frame.Moveable = false;
					frame.Sizeable = false;
					++frameIdCounter;
					frame.ID = frameIdCounter;
					this.FillTxtFieldCollection(frame.TextFields);
				}

				foreach (Section section in this._Adapter.Sections)
				{
					// Header and footer fields are mapped too, but FillTxtFieldCollection keeps
					// them out of the position-sorted list.
					foreach (HeaderFooter headerFooter in section.HeadersAndFooters)
					{
						this.FillTxtFieldCollection(headerFooter.TextFields);
					}
				}

				//Сначала номера строк, необходимо правильно определить режим секции
				SectionOperations auxSectionOperations = new SectionOperations(oDoc, this._Adapter, null);
				// Load and InitTables must run before the row loop, which calls FindSection and
				// AddNewGroup on this instance; RepaintTxFieldBackground also receives it at the
				// end.
				auxSectionOperations.Load();
				auxSectionOperations.Action(SectionOperKind.InitTables);


				TmplParseResults cachedTableInfo;

				// In normal mode tables are parsed on every build. In export mode they are parsed
				// only the first time a CharCode is seen, and later builds reuse the stored
				// dictionaries.
				if (!Export|| !(_Cache.TryGetValue(CharCode, out cachedTableInfo)))
				{
					foreach (TXTextControl.Table table in this._Adapter.Tables)
					{
						// Only tables whose ID is above 10 are checked against the document-table
						// properties.
						if (table.ID <= 10)
						{
							continue;
						}

						PropertyXInfo pFindedTableInfo = null;
						//разбираем каждую таблицу
						foreach (PropertyXInfo property in oDoc.Class.Properties)
						{
							if (property.Type == TypeProperty.DocumentTableType && Convert.ToInt32(property.ExtendedProperties["tableid"]) == table.ID)
							{
								pFindedTableInfo = property;
							}
						}

						if (pFindedTableInfo == null)
						{
							//Не найден документ в таблице, значит таблица представляет из себя шаблон для представления документа другого типа в виде таблиц
							continue;
						}

						int startPos;
						int detRowCount;
						//Находим заполняемый шаблон
						InitStartAndCountRowTablePosition(table, pFindedTableInfo, out startPos, out detRowCount);
						// startPos stays -1 when no cell holds a field of this document table, so
						// such tables are not registered and are not expanded later.
						if (startPos != -1 && detRowCount != -1)
						{
							this._DynDocTableIds[table.ID] = pFindedTableInfo.Name;
							// Dictionary.Add throws if two tables resolve to the same
							// document-table property name.
							this._DynBuildTableMapping.Add(pFindedTableInfo.Name, new DynTableBuildParams
							{
								StartRowPos = startPos,
								DetRowCount = detRowCount
							});
							// The fourth argument counts the rows after the template block, plus
							// one. For a 10-row table whose template starts at row 3 with 2 detail
							// rows it is 10 - 3 - 2 + 1 = 6.
							var auxTabCache = new TmplSrcCache(startPos, detRowCount, table.Columns.Count,
								table.Rows.Count - startPos - detRowCount + 1);

							IDocumentTable auxDst = oDoc.GetValue(pFindedTableInfo) as IDocumentTable;
							int drw = auxDst.GetRowCount();
							auxTabCache.DocTabName = auxDst.Name;
							auxTabCache.Init(this._Adapter, table, auxDst);
							this._TablesInfo[table.ID]= auxTabCache;
						}

					}

					if (Export)
					{
						// The cache keeps references to the same dictionaries now held in the
						// fields, not copies.
						_Cache.Add(CharCode, new TmplParseResults
						{
							TableCache = _TablesInfo,
							DynBuildTableMapping = _DynBuildTableMapping,
							DynDocTableIds = _DynDocTableIds
						});
					}
				}
				else
				{
					this._TablesInfo = cachedTableInfo.TableCache;
					this._DynBuildTableMapping = cachedTableInfo.DynBuildTableMapping;
					this._DynDocTableIds = cachedTableInfo.DynDocTableIds;
				}


				//генерим документы в строки
				foreach (TXTextControl.Table table in this._Adapter.Tables)
				{
					int nHeader = 1;
					// Only tables registered in _DynDocTableIds are expanded. Document rows from 1
					// on are rendered from the saved template RTF and inserted after the template
					// block. The template rows stay in place and are filled with row 0 after the
					// loop, and nHeader counts the groups.
					if (this._DynDocTableIds.TryGetValue(table.ID, out string docTableName))
					{
						PropertyXInfo pTable = (PropertyXInfo)oDoc.Class.GetPropertyByName(docTableName);

						IDocumentTable docTable = oDoc.GetValue(pTable) as IDocumentTable;

						DynamicCellTemplateInfoList dynTemplInfoList = new DynamicCellTemplateInfoList();
						this._DynCellTemplateInfoListMapping.Add(pTable.Name, dynTemplInfoList);

						int nRowCount = docTable.GetRowCount();
						// OddView is read from the table property's extended properties and
						// defaults to false when the key is absent.
						bool oddView = pTable.ExtendedProperties.Contains("OddView") ? Convert.ToBoolean(pTable.ExtendedProperties["OddView"]) : false;

						//Load template on first
						TmplSrcCache tInfo = _TablesInfo[table.ID];
						this.LoadProperties(tInfo.StartRow, tInfo.DetRows, table, docTable, oddView);


						//Подзаголовок
						DocumentSection section = auxSectionOperations.FindSection(table.ID);
						PropertyXInfo pGroupInfo = null;
						string vrTab = null;
						if (section != null)
						{
							pGroupInfo = (PropertyXInfo)docTable.GetPropertyByName(section.HeaderItems[0]);
							vrTab = section.DocTableInfo.ExtendedProperties[SectionOperations.VRT_TAB_NAME].ToString();
							IDocumentTable vrTable = oDoc.GetTable(vrTab);
						}


						int vrTabStart, vrTabStop;

						//пробуем записывать в таблицу кешененные заголовки строки и окончания группы, когда расчетные
						//таблицы расташены геометрично в строках БД
						string groupTemplate = null;
						string groupFinish = null;
						if (section != null)
						{
							// Both rows are captured only when the section defines a header and a
							// footer row. The FooterRow RTF becomes groupTemplate and the
							// HeaderRow RTF becomes groupFinish.
							if (section.HeaderRow > 0 && section.FooterRow > 0)
							{
								// Cell.Start is used as 1-based, so Start - 1 gives the selection
								// start, and the stop is the last character of the row's last
								// cell. For example, a first cell at Start 101 and a last cell at
								// Start 140 with Length 9 select from 100 for 148 - 100 + 1 = 49
								// characters.
								vrTabStart = table.Cells.GetItem(section.FooterRow, 1).Start - 1;
								TableCell vrTabLastCell = table.Cells.GetItem(section.FooterRow, table.Columns.Count);
								vrTabStop = vrTabLastCell.Start - 1 + vrTabLastCell.Length;
								this._Adapter.Select(vrTabStart, vrTabStop - vrTabStart + 1);
								this._Adapter.Selection.Save(out groupTemplate, StringStreamType.RichTextFormat);

								vrTabStart = table.Cells.GetItem(section.HeaderRow, 1).Start - 1;
								vrTabLastCell = table.Cells.GetItem(section.HeaderRow, table.Columns.Count);
								vrTabStop = vrTabLastCell.Start - 1 + vrTabLastCell.Length;
								this._Adapter.Select(vrTabStart, vrTabStop - vrTabStart + 1);
								this._Adapter.Selection.Save(out groupFinish, StringStreamType.RichTextFormat);
							}
						}


						// The same arithmetic spans every template row, from the first cell of
						// StartRow to the last cell of the last detail row.
						vrTabStart = table.Cells.GetItem(tInfo.StartRow, 1).Start - 1;
						TableCell lastCell = table.Cells.GetItem(tInfo.StartRow + tInfo.DetRows - 1, table.Columns.Count);
						vrTabStop = lastCell.Start - 1 + lastCell.Length;
						this._Adapter.Select(vrTabStart, vrTabStop - vrTabStart + 1);
						string loadingChunk;
						/*
						 * загружаем кусок шаблонизированного документа в тейтбокс
						 * он будет в итоге весь зачищен и в него будет записан обработанный документ
						 */
						this._Adapter.Selection.Save(out loadingChunk, StringStreamType.RichTextFormat);
						var cachedFormatSel = GetFormatSelInTmpl(docTable.Properties);
						// After saving, the caret is collapsed just past the template block. Each
						// generated row is inserted there and the caret then advances past it, so
						// rows appear in document order.
						_Adapter.Selection.Start = vrTabStop + 1;
						_Adapter.Selection.Length = 0;
						tInfo.RTFChunk = loadingChunk;
						//clear & start filling

						IDocumentRow dr = null;
						object oldValue = null;
						int dynamicRowsHeader = -1;


						// Row 0's group value seeds the comparison; row 0 itself is written into
						// the template rows after the loop.
						if (nRowCount > 0 && pGroupInfo != null)
						{
							dr = docTable.GetRow(0);
							oldValue = dr.GetValue(pGroupInfo);
						}

						IDocumentRow dst;
						// The loop starts at row 1 and stops below MAX_TAB_ROWS, so, counting row
						// 0, at most MAX_TAB_ROWS rows appear. The message box below reports when
						// rows were cut.
						for (int rw = 1; rw < Math.Min(this.MAX_TAB_ROWS, nRowCount); ++rw)
						{

							dst = docTable.GetRow(rw);
							//Разбор группы если нужно
							if (pGroupInfo != null)
							{
								object tempValue = dst.GetValue(pGroupInfo);
								// A group break is found by an ordinal comparison of the string
								// forms. A null on either side never starts a new group.
								if (tempValue != null && oldValue != null && string.CompareOrdinal(tempValue.ToString(), oldValue.ToString()) != 0)
								{
									oldValue = tempValue;

									// rowContent is derived from the current row count, so it
									// moves down as rows are inserted. The group-finish RTF goes
									// after that row and the group template after the next one.
									// Row rowContent + 1 is then filled from pTable for row rw,
									// and rowContent + 2 from the vrTab property with the running
									// group number.
									int rowContent = table.Rows.Count - tInfo.DynRowsFooter + 1;

									if (section != null)
									{
										// On the first break, if no groups were recorded yet, the
										// group that begins right under the section header row is
										// registered first.
										if (section.StartGroups.Count == 0)
										{
											//корректировка первой строки таблицы - подгруппировка
											section.AddNewGroup(section.HeaderRow + 1);
										}

									}


									//Добавляем новую группу строк в простую групповую
									if (section != null)
									{
										section.AddNewGroup(rowContent + section.HeaderRow);
									}

									// Remembers the row of the first group break, so the closing
									// row of the first group can be filled after the loop. Without
									// any break, it is computed after the loop instead.
									if (dynamicRowsHeader == -1)
									{
										dynamicRowsHeader = rowContent;
									}

									TableCell cellLast = table.Cells.GetItem(rowContent, table.Columns.Count);
									vrTabStop = cellLast.Start - 1 + cellLast.Length;
									this._Adapter.Selection.Start = vrTabStop + 1;
									this._Adapter.Selection.Length = 0;
									//fill group finish
									this._Adapter.Selection.Load(groupFinish, StringStreamType.RichTextFormat);

									TableCell lastCell1 = table.Cells.GetItem(rowContent + 1, table.Columns.Count);
									vrTabStop = lastCell1.Start - 1 + lastCell1.Length;
									this._Adapter.Select(vrTabStop + 1, 0);
									this._Adapter.Selection.Load(groupTemplate, StringStreamType.RichTextFormat);

									FillHeaderFooterRow(section, table, rowContent + 2, false, (PropertyXInfo)oDoc.GetPropertyInfoByName(vrTab), nHeader);
									FillHeaderFooterRow(section, table, rowContent + 1, true, pTable, rw);

									lastCell1 = table.Cells.GetItem(rowContent + 1, table.Columns.Count);
									vrTabStop = lastCell1.Start - 1 + lastCell1.Length;
									this._Adapter.Select(vrTabStop + 1, 0);

									nHeader++;
								}
								oldValue = tempValue;
							}


							// FillRowTextInTmpl returns the row's RTF and the format runs to
							// apply. The replacement turns fcharset0 font declarations into
							// fcharset204, the Cyrillic charset in RTF.
							string rowContentTxt = FillRowTextInTmpl(table.ID, dst, pTable, loadingChunk, cachedFormatSel, out Dictionary<string, TextFormatItem[]> formatSel).Replace("fcharset0", "fcharset204");


							if (oddView)
							{
								//Для чередующихся строк есть отдельный символ - odd, поэтому заполняем оба типа)
								if (rw == 1)
								{
									//Обработаем первую строку, когда будем обрабатывать чередующиюся, а также учтём в rowContentTxt
									continue;
								}

								// One inserted chunk carries two consecutive rows: the next row's
								// values replace the /Name/ placeholders left after the first
								// fill. rw is advanced here, so the loop's own increment moves
								// past the pair. If there is no next row, or it starts a new
								// group, the second half is filled with empty values; in the group
								// case rw steps back so that row is handled on the next pass.
								bool isLastOddRow = false;
								if (++rw < nRowCount)
								{
									dst = docTable.GetRow(rw);
									if (pGroupInfo != null)
									{
										object tempValue = dst.GetValue(pGroupInfo);
										if (tempValue != null && oldValue != null && string.CompareOrdinal(tempValue.ToString(), oldValue.ToString()) != 0)
										{
											//Текущая чётная строка->ODD-строка будет последней в группе
											rw--;
											isLastOddRow = true;
										}
									}
								}
								else
								{
									isLastOddRow = true;
								}
								rowContentTxt = FillRowTextInTmplOdd(table.ID, dst, pTable, rowContentTxt, isLastOddRow);

							}

							//заменяем шаблон документом
							int selStartPos = this._Adapter.Selection.Start;
							int selLen = this._Adapter.Selection.Length;
							this._Adapter.Selection.Load(rowContentTxt, StringStreamType.RichTextFormat);

							//применяем какое-то форматирование выделений
							if (formatSel != null)
							{
								List<TextFormatItem> spreadFormatItemList = new List<TextFormatItem>(formatSel.Count);
								foreach (var kvp in formatSel)
								{
									if (kvp.Value != null && kvp.Value.Length > 0)
									{
										spreadFormatItemList.AddRange(kvp.Value);
									}
								}

								foreach (var spreadFormatItem in spreadFormatItemList)
								{
									spreadFormatItem.SelStart += selStartPos;

								}
								// The selection after loading is saved around ApplyFormats and
								// restored, so the caret move below still starts from the loaded
								// chunk.
								selStartPos = this._Adapter.Selection.Start;
								selLen = this._Adapter.Selection.Length;
								ApplyFormats(spreadFormatItemList);
								this._Adapter.Selection.Start = selStartPos;
								this._Adapter.Selection.Length = selLen;

							}
							// The caret moves past the loaded text so the next row is inserted
							// after it.
							this._Adapter.Selection.Start = this._Adapter.Selection.Start + this._Adapter.Selection.Length;
							this._Adapter.Selection.Length = 0;
						}

						// An empty document table gets one new row, so the template rows always
						// have a row 0 to show.
						if (docTable.GetRowCount() == 0)
						{
							docTable.NewRow();
						}
						dr = docTable.GetRow(0);

						// The template rows are filled in place with row 0 and allowed to break
						// across pages.
						for (int i = tInfo.StartRow; i < tInfo.StartRow + tInfo.DetRows; ++i)
						{
							table.Rows.GetItem(i).AllowPageBreak = true;
							FillRowText(table, i, i, dr, pTable, 1);
						}

						if (section != null)
						{

							// For grouped tables, the row above the template gets row 0's header.
							// The first group's closing row is filled with the final group count.
							FillHeaderFooterRow(section, table, tInfo.StartRow - 1, true, pTable, 0);
							if (dynamicRowsHeader < 0)
							{
								dynamicRowsHeader = table.Rows.Count - tInfo.DynRowsFooter + 1;
							}

							FillHeaderFooterRow(section, table, dynamicRowsHeader, false, (PropertyXInfo)oDoc.GetPropertyInfoByName(vrTab), nHeader);
						}

						// вывод сообщений о бреке
						if (nRowCount > this.MAX_TAB_ROWS)
						{
							// Shown once for each table whose row count exceeds MAX_TAB_ROWS,
							// after its visible rows are built.
							MsgBox.Show("Технічні обмеження не дозволяють відобразити всі строки документа!", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}

				}

				// Backgrounds, images and zoom are handled only after all rows are inserted.
				RepaintTxFieldBackground(auxSectionOperations, false);
				this.BuildedReportPostproc();

				if (!Export)
				{
					// The positional sort runs only outside export mode, after every field has
					// been queued.
					this._TxtFieldSortedListByPos.Sort(new TxFieldPosComparer(_TxtFieldMapping, this));
				}

				// The scroll location is written back only when the rebuild moved it.
				if (_Adapter.ScrollLocation != oldScrollPosition)
				{
					_Adapter.ScrollLocation = oldScrollPosition;
				}
			}
			finally
			{
				_IsRebuilded = false;
				ResumeLayoutInternal();
			}

			if (cursorPos != null)
			{
				// The caret is restored only after ResumeLayoutInternal, outside the try block.
				_Adapter.InputPosition = cursorPos;
			}

			if (_ImageSetter != null)
			{
				_ImageSetter.PlaceBarcode("BARCODE");
			}
		}

		/// <summary>
		/// Replaces every /PropertyName/ placeholder still in the chunk with that property's
		/// formatted value from the given row. When emptyVals is set, it uses the formatted empty
		/// string instead. StringBuilder.Replace handles all occurrences of each placeholder.
		/// </summary>
		private string FillRowTextInTmplOdd(int tableID, IDocumentRow rowDstDoc, PropertyXInfo pFindedTableInfo, string loadingChunk, bool emptyVals)
		{
			var cachedTableInfo = _TablesInfo[tableID];
			StringBuilder loadingChunkbb = new StringBuilder(loadingChunk);//Выходной шаблон. Для каждого значения, свойства документа производим сопоставление по имени свойства, и если находим вставляем в выходные данные в нужное место
			foreach (PropertyXInfo property in rowDstDoc.Properties)
			{
				string value = _Formatter.GetFormattedValue(property, emptyVals?string.Empty: rowDstDoc.GetStringValue(property));
				loadingChunkbb.Replace($"/{property.Name}/", value);
			}

			return loadingChunkbb.ToString();
		}

		/// <summary>
		/// Maps each text field whose marker-stripped text names a document property to a
		/// TxFieldMapInfo under a unique key, numbers it, and writes the formatted value into it.
		/// Fields naming no property are left as they are, except empty ones. Those are collected
		/// and removed after the loop, because the collection cannot change while it is being
		/// enumerated.
		/// </summary>
		private void FillTxtFieldCollection(TextFieldCollection coll)						//Обработка textbox поля
		{
			List<TextField> emptyToRemoveObjs = new List<TextField>();

			//заполняем тек. частью _TxtFieldMapping
			//идем по всем комбинациям бокс/ поле

			foreach (TextField txtField in coll)
			{
				string fieldName = ZvitInterface.RTFDoc.RtfFieldsHelper.RemoveLeftAndRightCharField(txtField.Text);
                PropertyXInfo pInfo = this.DocImpl.Class.GetPropertyByName(fieldName) as PropertyXInfo;
                if (pInfo == null)
                {
                    if (string.IsNullOrEmpty(txtField.Text))
                    {
                        emptyToRemoveObjs.Add(txtField);
                    }

                    continue;
				}


				// The counter carries across calls, so fields in the body, frames, headers and
				// footers get distinct IDs starting at 1.
				this._FieldIndexCounter++;
				txtField.ID = (int)this._FieldIndexCounter;

				if (_FillHiddenFiledsMapping && pInfo.ExtendedProperties.Contains( HIDDEN_ATTRIBUTE))
				{
					_HiddenFieldsMapping[(int)_FieldIndexCounter] = null;
				}

				var pair = new TxFieldMapInfo(this.DocImpl, pInfo,
						this._FieldIndexCounter, txtField.ID, null, null, txtField);
				string key = pair.GetUniqueStrKey();

				// Add throws if GetUniqueStrKey repeats. _DocFieldsMapping keeps only the last key
				// when one property appears in several fields.
				this._TxtFieldMapping.Add(key, pair);
				this._DocFieldsMapping[pInfo.Name] = key;

				// Image, position and signer fields are not queued for the later position sort,
				// and their text is blanked to a single space. All other fields are queued unless
				// found in a header or footer.
				if ( !pInfo.Name.StartsWith( InputTxTextControl.IMAGEFIELD ) &&
					!pInfo.Name.StartsWith( InputTxTextControl.POSNAME ) &&
					!pInfo.Name.StartsWith( InputTxTextControl.SIGNERINFO ) )
				{

					//Список полей, которые требуется перегенерировать после построения формы
					//В последствии необходимо отсортировать, чтобы поля не затирались
					bool isHeaderOrFooter = false;
					// The nested search stops at the first header or footer field whose ID equals
					// the mapped field's ID.
					foreach (Section section in this._Adapter.Sections)
					{
						foreach (HeaderFooter headerFooter in section.HeadersAndFooters)
						{
							foreach (TextField headerFooterFLd in headerFooter.TextFields)
							{
								if (pair.TxtTextFieldID == headerFooterFLd.ID)
								{
									isHeaderOrFooter = true;
									break;
								}
							}
							if (isHeaderOrFooter)
							{
								break;
							}
						}
						if (isHeaderOrFooter)
						{
							break;
						}
					}
					if (!isHeaderOrFooter)
					{
						this._TxtFieldSortedListByPos.Add(key);
					}
				}

				else
				{
					txtField.Text = " ";
				}

                // For the signer field only the bracketed placeholder text is cleared. Every other
                // field gets the formatted document value, transparent highlighting and the
                // property's editability.
                if (fieldName == InputTxTextControl.SIGNERINFO)
                {
                	if (txtField.Text == "[" + InputTxTextControl.SIGNERINFO + "]")
                	{
                		txtField.Text = string.Empty;
                	}
                }
                else
                {
					string sValue = this.DocImpl.GetStringValue(pInfo);
					var sText = _Formatter.GetFormattedValue(pInfo, sValue);
					this.SetFieldText(txtField, this.DocImpl.GetFormat(pInfo), sText);
					// The field's Name is the same key stored in _TxtFieldMapping and
					// _DocFieldsMapping.
					txtField.Name = key;
					txtField.HighlightMode = HighlightMode.Activated;
	                txtField.HighlightColor = Color.Transparent;
	                txtField.Editable = this.IsEditable( pInfo );
					txtField.DoubledInputPosition = false;
                }
            
            }
            foreach (TextField emptyTxtField in emptyToRemoveObjs)
            {
                this._Adapter.TextFields.Remove(emptyTxtField);
            }

        }

        /// <summary>
        /// Does nothing in export mode. Otherwise it hands the field mapping to the image setter
        /// and draws the graphical signs, with map images whenever the document has an isMapImages
        /// attribute, whatever its value. It then syncs the zoom bar and locks every image,
        /// including those inside text frames, against moving and resizing.
        /// </summary>
        public void BuildedReportPostproc()
		{
			if (Export)
			{
				return;
			}
			bool isMapImages = false;
			if (DocImpl.Attributes.ContainsKey("isMapImages"))
			{
				isMapImages = true;

			}
			_ImageSetter.SetMapping(this._TxtFieldMapping);
			_ImageSetter.ShowGraphicalSignsOnControl(this._Adapter, isMapImages);
			ImagesUpdated = true;

			if (_ZoomControlEnabled)
			{
				var leg = this._Ctx as Ctx;
				if (leg != null)
				{
					leg.SetZoomCtrl(this.tbZoom);
					leg.SetZoomVisible(true);
					leg.SetPercentTxt(this.tbZoom.Value);
				}


				// The zoom factor is clamped into the track bar's range: with a range of 10 to
				// 400, a zoom of 500 shows as 400.
				tbZoom.Value = Math.Max(tbZoom.MinValue, Math.Min(tbZoom.MaxValue, _Adapter.ZoomFactor));
			}
			foreach (TXTextControl.Image imgFrame in _Adapter.Images)
			{
				imgFrame.Moveable = false;
				imgFrame.Sizeable = false;
			}

			foreach (TextFrame txtFrame in _Adapter.TextFrames)
			{
				foreach (TXTextControl.Image imgFrame in txtFrame.Images)
				{
					imgFrame.Moveable = false;
					imgFrame.Sizeable = false;
				}
			}
		}

		public void TempBreakSigns(bool option)
		{
			_ImageSetter.BreakSigns = option;
		}

		public void SetForPrint(bool isSet)
		{
			// Keeps the image setter's print flag and this control's ToPrint in step.
			_ImageSetter.ForPrint = isSet;
			ToPrint = isSet;
		}

		public void UpdateGraphStamps()
		{
			// Post-processing is re-run only when the template mentions an image field.
			if (IsReportHasNoImageSigns())
			{
				return;
			}
			BuildedReportPostproc();
		}

		public bool IsReportHasNoImageSigns()
		{
			bool noImageSigns = true;
			// Looks for IMAGEFIELD followed by 1, 2 or 3 anywhere in the raw template text. Any
			// one hit makes the result false.
			for (int signNum = 1; signNum <= 3; signNum++)
			{
				if (DocImpl.RTFReport.RTFShema.IndexOf(IMAGEFIELD + signNum.ToString()) >= 0)
				{
					noImageSigns = false;
					break;
				}
			}
			return noImageSigns;
		}

		protected bool IsEditable(PropertyXInfo pInfo)
		{
			// Any value other than No counts as editable.
			return pInfo.IsEditable != DMF.Report.Info.EEditableValue.No;
		}

		#region other
	

		internal string RemoveSpecXmlChar(string text)
		{
			// The ampersand is escaped first, so the entities produced by the later replacements
			// are not escaped again. A vertical tab becomes a newline.
			return text.Replace("&", "&amp;")
				.Replace("<", "&lt;")
				.Replace(">", "&gt;")
				.Replace("\"", "&quot;")
				.Replace("'", "&apos;")
				.Replace("\u000B", "\n");

		}


		/// <summary>
		/// Определение позиции в шаблоне - начало строк повтора и кол-во строк необходимых для повтора строки
		/// </summary>
		/// <param name="table"></param>
		/// <param name="pTableInfo"></param>
		/// <param name="startPos"></param>
		/// <param name="detRowCount"></param>
		protected void InitStartAndCountRowTablePosition(TXTextControl.Table table, PropertyXInfo pTableInfo, out int startPos, out int detRowCount)
		{
			// Scans every cell in enumeration order: startPos is the row of the first cell holding
			// a field of the table property, and storedRowPos the row of the last. Fields in rows
			// 3 and 4 give startPos 3 and detRowCount 2, and fields only in row 3 give 1. Without
			// any match startPos stays -1 while detRowCount becomes 1, and BuildReport skips the
			// table on startPos.
			int storedRowPos = -1;
			startPos = -1;
			detRowCount = -1;

			foreach (TableCell cell in table.Cells)
			{
				string cellText = string.Empty;
				
					
					if (cell.Length > -1)
					{
						cellText = cell.Text;

					}

				if (!String.IsNullOrEmpty(cellText) && this.GetCellPropertyInfoList(cellText, pTableInfo).Count > 0)
				{
					string fieldName = cellText.Substring(cellText.IndexOf(ZvitInterface.RTFDoc.RtfFieldsHelper.FieldLeftChar), cellText.IndexOf(ZvitInterface.RTFDoc.RtfFieldsHelper.FieldRightChar) - cellText.IndexOf(ZvitInterface.RTFDoc.RtfFieldsHelper.FieldLeftChar));

					if (startPos == -1)
					{
						startPos = cell.Row;
					}
					storedRowPos = cell.Row;
				}
			}

			detRowCount = (startPos != storedRowPos) ? storedRowPos - startPos + 1 : 1;
		}

		/// <summary>
		/// Список свойств таблицы, поля которых найдены в тексте ячейки
		/// </summary>
		/// <param name="cellText"></param>
		/// <param name="pTableInfo"></param>
		/// <returns></returns>
		protected List<PropertyXInfo> GetCellPropertyInfoList(string cellText, PropertyXInfo pTableInfo)
		{

			// A left marker opens a field, the characters after it build the name, and the next
			// right marker closes it. Each closed, non-empty name that the table property resolves
			// adds that property, so repeats are kept. A cell holding marked Qty and Price fields
			// yields both properties when the table defines them.
			List<PropertyXInfo> pinfoList = new List<PropertyXInfo>();

			string left = ZvitInterface.RTFDoc.RtfFieldsHelper.FieldLeftChar;
			string right = ZvitInterface.RTFDoc.RtfFieldsHelper.FieldRightChar;

			if (cellText.Contains(left) && cellText.Contains(right))
			{
				int l_pos = -1;
				int pos = 0;
				string field = string.Empty;

				foreach (char c in cellText)
				{
					// Each character is compared as a string with the whole marker, so only
					// one-character markers can match. A left marker met while a field is already
					// open is added to the name instead of restarting it.
					if (l_pos == -1 && c.ToString() == left)
					{
						l_pos = pos;
					}
					else
					{
						if (l_pos != -1 && c.ToString() == right)
						{
							if (!String.IsNullOrEmpty(field))
							{
								if (pTableInfo.GetPropertyByName(field) is PropertyXInfo pinfo)
								{
									pinfoList.Add(pinfo);
								}
							}
							l_pos = -1;
							field = string.Empty;
						}
						else
						{
							if (l_pos != -1)
								field += c;

							pos++;
						}
					}
				}
			}

			return pinfoList;
		}
		#endregion // other
	}
}
