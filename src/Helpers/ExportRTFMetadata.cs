/*
 * Describes an RTF template's fields and exports that description in several formats. The
 * constructor that takes paths loads the template and a description template into two TX Text
 * Control instances. It indexes the description's [TEMP_...] placeholder fields in metaMap, reads
 * example values from an XML file or stream, and fills mainTable with one row per field found in
 * the template. ExportExcel writes mainTable to an .xls sheet, ExportPDF saves the template as
 * PDF, and ExportDoc fills the description's table and placeholders, then saves both documents as
 * Word files. The two-argument constructor loads only the template and its script, for
 * GetVisibleFieldsNames, GetDynamicTablesNames and SetPresentedFields.
 */
using DMF.Config;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.Document.Script;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TXTextControl;
using Table = TXTextControl.Table;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.TextControl;

namespace ZvitShared.Helpers
{
    public class ExportRTFMetadata
    {
        /// <summary>
        /// The template whose fields are being described; every method reads its RtfDocTmpl.
        /// </summary>
        private ZRTFTemplateImplData rtfTemplate;
        /// <summary>
        /// Description layout whose text fields use the form [TEMP_NAME]; only the path-based
        /// constructor sets it.
        /// </summary>
        private ZRTFTemplateImplData descrTemplate;

		private const string CHECKBOXISPRESENTED_DESCRIPTOR = "CheckBoxIsPresented";
		/// <summary>
		/// Marker searched in a property's ExtendedProperties; SetPresentedFields counts a field
		/// carrying it as presented even when the template never places it.
		/// </summary>
		private const string INVISIBLE_DESCRIPTOR = "invisible";


        /// <summary>
        /// Holds the template document; set by FillTXTextControl or taken from the caller in the
        /// second constructor.
        /// </summary>
        private TXTextControl.TextControl tc = new TXTextControl.TextControl();
        /// <summary>
        /// Holds the description document that ExportDoc fills and saves to DocPath.
        /// </summary>
        private TXTextControl.TextControl tcMeta = new TXTextControl.TextControl();
        /// <summary>
        /// Six string columns, one row per described field; the column order matches the Excel
        /// headers and the Word table columns ExportDoc writes to.
        /// </summary>
        private DataTable mainTable = new DataTable("MAIN");
        /// <summary>
        /// Maps each NAME attribute under ORG/CARD/DOCUMENT to its example text, plus the
        /// TEMP_DOCNAME and TEMP_SDOCTYPE entries.
        /// </summary>
        private Dictionary<string, string> examplesXML = new Dictionary<string, string>();
        /// <summary>
        /// Placeholder name (brackets and TEMP_ removed) to the IDs given to its text fields; one
        /// name can own several fields, and every one of them is set together.
        /// </summary>
        private Dictionary<string, List<int>> metaMap = new Dictionary<string, List<int>>();
        private XmlDocument xmlDoc = new XmlDocument();

        private string ExcelPath = string.Empty;
        private string PDFPath = string.Empty;
        private string XMLPath = string.Empty;
        private string DocPath = string.Empty;
        private string DocPath2 = string.Empty;
        /// <summary>
        /// Name prefixes that GetComment marks as system fields.
        /// </summary>
        private List<string> unusedFields = new List<string>() { "IMAGEFIELD", "SIGNERINFO" };
        private Stream xmlStream;
        /// <summary>
        /// VB script text of the template, empty when the script is not a VBDocumentScript, so the
        /// script match in SetPresentedFields then finds nothing.
        /// </summary>
        private string DocScript = string.Empty;

        /// <summary>
        /// Call order matters: both controls are loaded before InitializeRTFDatatable reads tc, and
        /// examples are read before rows pull them from examplesXML.
        /// </summary>
        public ExportRTFMetadata(ZRTFTemplateImplData _rtfTemplate, ZRTFTemplateImplData _descrtemplate,  string excelpath, string pdfPath, string xmlPath, string docPath, Stream _xmlStream)
        {
			descrTemplate = _descrtemplate;
            rtfTemplate = _rtfTemplate;
            ExcelPath = excelpath;
            XMLPath = xmlPath;
            PDFPath = pdfPath;
            DocPath = docPath;
            // With DocPath "out\a.doc" and CharCode "F01" this yields "out\Розташування полів
            // шаблону F01.doc", saved from tc by ExportDoc.
            DocPath2 = Path.Combine(Path.GetDirectoryName(DocPath), "Розташування полів шаблону " + rtfTemplate.CharCode + ".doc");
            xmlStream = _xmlStream;
            if (rtfTemplate == null)
            {
                throw new NullReferenceException();
            }

            InitializeTXTextControl();
            LoadExampleFromXML();
            InitializeRTFDatatable();
        }

        /// <summary>
        /// Leaves tcMeta, metaMap, mainTable and all paths at their initial empty values, so this
        /// instance serves the query methods.
        /// </summary>
        public ExportRTFMetadata (ZRTFTemplateImplData _rtfTemplate, TXTextControl.TextControl _tc)
        {
            rtfTemplate = _rtfTemplate;
			if (_tc == null)
			{
				// Without a supplied control, the private tc is loaded from the template; a
				// supplied control is used as it is.
				FillTXTextControl(tc, rtfTemplate);
			} else
			{
				tc = _tc;
			}
			// The cast to Document assumes RtfDocTmpl is one; a script of another kind leaves
			// DocScript empty.
			VBDocumentScript script = ((Document)rtfTemplate.RtfDocTmpl).Script as VBDocumentScript;
            if (script != null)
            {
                DocScript = script.VBScript;
            }
		}

        /// <summary>
        /// Old field syntax is rewritten before loading, and CalcTableID runs on the loaded
        /// content; later loops skip tables whose ID is 0.
        /// </summary>
        private void FillTXTextControl(TXTextControl.TextControl _tc, ZRTFTemplateImplData _rtfTemplate)
        {
			string txShema = RtfFieldsHelper.ReplaceOldFields(_rtfTemplate.RtfDocTmpl.RTFReport.RTFShema, null, null);
			_tc.CreateControl();
            _tc.Load(txShema, TXTextControl.StringStreamType.RichTextFormat);
            Utils.CalcTableID(new TXTextControlAdapterCommon(_tc), _rtfTemplate.RtfDocTmpl);
		}

        private void InitializeTXTextControl()
        {
            FillTXTextControl(tc, rtfTemplate);
            FillTXTextControl(tcMeta, descrTemplate);

			// IDs are given only to TEMP_ fields, counting from 0 in field order; fields [TEMP_A],
			// [X], [TEMP_A] give metaMap A → [0, 1].
			int i = 0;
            foreach (TextField textField in tcMeta.TextFields)
            {
                if (textField.Text.StartsWith("[TEMP_"))
                {
                    // "[TEMP_DOCNAME]" becomes the key "DOCNAME", which SetTxTableFieldByName
                    // looks up.
                    string key = textField.Text.Replace("[", "").Replace("]", "").Replace("TEMP_", "");
                    if (!metaMap.ContainsKey(key))
                    {
                        List<int> tempList = new List<int>();
                        tempList.Add(i);
                        metaMap.Add(key, tempList);
                    } else
                    {
                        metaMap[key].Add(i);
                    }
                    // The ID is stored on the field itself so SetTxTableFieldByName can fetch it
                    // with GetItem.
                    textField.ID = i;
                    i += 1;
                }
            }
        }

        private void InitializeTableColumns(DataTable dt)
        {
            dt.Columns.Add("Header", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Format", typeof(string));
            dt.Columns.Add("Example", typeof(string));
            dt.Columns.Add("Dict", typeof(string));
            dt.Columns.Add("Comment", typeof(string));
        }

        
        /// <summary>
        /// Collects the template's placed fields, sorts them by name, appends two fixed counterpart
        /// rows when absent, then appends the columns of dynamic tables found in the template's
        /// table cells.
        /// </summary>
        private void InitializeRTFDatatable()
        {
            InitializeTableColumns(mainTable);

            List<PropertyXInfo> propsMain = new List<PropertyXInfo>();
            List<string> names = new List<string>();
            foreach (TextField tf in tc.TextFields)
            {
                // Rewrites the field text inside tc itself, so later PDF or Word exports of tc
                // show names without brackets.
                tf.Text = tf.Text.Replace("[", "").Replace("]", "");
                foreach (PropertyXInfo prop in ((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.Class.Properties)
                {
                    // Only the first property with a matching name counts; a field placed twice
                    // adds one row.
                    if (tf.Text == prop.Name)
                    {
                        // костыль для пересекающихся полей INDPODPSAVER
                        if (names.Contains(prop.Name))
                        {
                            break;
                        }

                        names.Add(prop.Name);
                        propsMain.Add(prop);
                        break;
                    }
                }
            }





            // One empty column list per table property; two table properties with the same table
            // Name would make props.Add throw.
            List<IDocumentTable> tables = new List<IDocumentTable>();
            Dictionary<string, List<PropertyInfo>> props = new Dictionary<string, List<PropertyInfo>>();
            foreach (PropertyXInfo propinfo in ((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.Class.Properties)
            {
                if (propinfo.Type == TypeProperty.DocumentTableType)
                {
                    IDocumentTable table = ((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.GetTable(propinfo.Name);
                    tables.Add(table);
                    props.Add(table.Name, new List<PropertyInfo>());
                }
            }

            List<string> tablesNames = new List<string>();
            foreach (Table table in tc.Tables)
            {
                if (table.ID != 0)
                {
                    foreach (TableCell tableClass in table.Cells)
                    {
                        // Reading Text can throw for some cells; such cells are skipped like empty
                        // ones.
                        try
                        {
                            if (string.IsNullOrEmpty(tableClass.Text))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }
                        // Cell text is stored unchanged, so a cell matches a column below only
                        // when its whole text equals the column name.
                        tablesNames.Add(tableClass.Text);
                    }
                }
            }
            // Each cell name goes to the first table that has a column of that name; a name in two
            // cells is added twice.
            foreach (string tempName in tablesNames)
            {
                bool flag = false;
                foreach (IDocumentTable idt in tables)
                {
                    foreach (PropertyInfo pr in idt.Properties)
                    {
                        if (pr.Name == tempName)
                        {
                            props[idt.Name].Add(pr);
                            flag = true;
                            break;
                        }
                    }
                    if (flag)
                    {
                        break;
                    }
                }
            }
            // Only the main fields are sorted; the table columns added later keep their cell
            // order.
            propsMain.Sort((p1, p2) => p1.Name.CompareTo(p2.Name));

			foreach (PropertyXInfo pr in propsMain)
            {
                mainTable.Rows.Add(new object[] { pr.Description, pr.Name, GetPropMetaType(pr), GetExamplesFromXML(pr.Name), GetPropDictionaryName(pr), GetComment(pr.Name) });
            }
            

			// These fixed rows are appended after the sorted fields, with their example and
			// dictionary text written here.
			if (!names.Contains("SIDE_EDRPOU_K"))
			{
				mainTable.Rows.Add(new object[] { "ЄДРПОУ/ДРФО контрагента", "SIDE_EDRPOU_K", "Строка", "12345678", "Контрагенти", "" });
            }
			if (!names.Contains("SIDE_DEPT_K"))
			{
				mainTable.Rows.Add(new object[] { "Код філії контрагента", "SIDE_DEPT_K", "Строка", "0123", "Контрагенти", "" });
            }


			// Table columns follow, grouped by table in the order the tables appear among the
			// class properties, with an empty comment.
			foreach (KeyValuePair<string, List<PropertyInfo>> keyValuePair in props)
            {
                foreach (PropertyInfo pr in keyValuePair.Value)
                {
                    mainTable.Rows.Add(new object[] { pr.Description, pr.Name, GetPropMetaType(pr), GetExamplesFromXML(pr.Name), GetPropDictionaryName(pr), "" });
                }
            }
        }

        /// <summary>
        /// Field names are resolved through GetPropertyInfo, and only PropertyXInfo results count;
        /// cell texts of tables with a nonzero ID are added without that check, just trimmed by
        /// RemoveLeftAndRightCharField.
        /// </summary>
        public HashSet<string> GetVisibleFieldsNames()
        {
            HashSet<string> visibleFields = new HashSet<string>();
            foreach (TextField tf in tc.TextFields)
            {
                string sheaderWithoutBrackets = RtfFieldsHelper.RemoveLeftAndRightCharField(tf.Text);

                if (((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.GetPropertyInfo(sheaderWithoutBrackets) is PropertyXInfo propertyXInfo)
                {
                    visibleFields.Add(propertyXInfo.Name);
                }
            }
            foreach (Table table in tc.Tables)
            {
                if (table.ID != 0)
                {
                    foreach (TableCell tableClass in table.Cells)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(tableClass.Text))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }

                        visibleFields.Add(RtfFieldsHelper.RemoveLeftAndRightCharField(tableClass.Text));
                    }
                }
            }

			return visibleFields;
        }

        /// <summary>
        /// Names of all class properties typed as document tables, whether or not the template
        /// shows them.
        /// </summary>
        public HashSet<string> GetDynamicTablesNames()
        {
            HashSet<string> dinamicTables = new HashSet<string>();
            foreach (PropertyXInfo prop in ((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.Class.Properties)
            {
                if (prop.Type == TypeProperty.DocumentTableType)
                {
                    dinamicTables.Add(prop.Name);
                }
            }

            return dinamicTables;
        }

        /// <summary>
        /// A field is presented if the template places it, if it carries the invisible marker, or
        /// if the script names it as a whole word. With script "If SUMA &gt; 0", SUMA matches, but
        /// SUMA_K does not, since underscore is a word character.
        /// </summary>
        public Dictionary<string, Dictionary<string, PropertyXInfo>> SetPresentedFields()
        {
            // Столбец таблицы, столбцы значений, в виде названия столбца и PropertyInfo
            Dictionary<string, Dictionary<string, PropertyXInfo>> dict = new Dictionary<string, Dictionary<string, PropertyXInfo>>();

			// Столбец значений
			Dictionary<string, PropertyXInfo> columnPropertys = new Dictionary<string, PropertyXInfo>();
			
			foreach (TextField tf in tc.TextFields)
			{
				string fieldName = tf.Text.Replace("[", "").Replace("]", "");
				foreach (PropertyXInfo prop in ((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.Class.Properties)
				{
					if (fieldName == prop.Name)
					{
						// костыль для пересекающихся полей INDPODPSAVER
						if (columnPropertys.ContainsKey(prop.Name))
						{
							break;
						}

						columnPropertys.Add (prop.Name, prop);
						break;
					}
				}
			}



			List<IDocumentTable> dynamicTables = new List<IDocumentTable>();
			// Находим динамические таблицы и все их столбцы. Корневую таблицу пропускаем.
			foreach (PropertyXInfo propinfo in ((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.Class.Properties)
            {
                if (propinfo.Type == TypeProperty.DocumentTableType)
                {
                    IDocumentTable table = ((ZRTFTemplateImplData)rtfTemplate).RtfDocTmpl.GetTable(propinfo.Name);
                    dynamicTables.Add(table);
				} else
                {
					if (!columnPropertys.ContainsKey(propinfo.Name)) {
						// Проверка поля на invisible
						if (propinfo.ExtendedProperties.Contains (INVISIBLE_DESCRIPTOR)) {
							columnPropertys.Add (propinfo.Name, propinfo);
                        } else
                        // Проверка поля на наличие в скрипте. Как видимое, если так
                        if (Regex.IsMatch(DocScript, @"\b" + propinfo.Name + @"\b"))
                        {
                            columnPropertys.Add(propinfo.Name, propinfo);
                        }
                    }
                }
            }

            // Top-level fields go under "MAIN"; each dynamic table then adds its own key.
            dict.Add("MAIN", columnPropertys);

			// Строки динамических таблиц
			List<string> tablesNames = new List<string>();
            foreach (Table table in tc.Tables)
            {
                if (table.ID != 0)
                {
                    foreach (TableCell tableClass in table.Cells)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(tableClass.Text))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }
                        // Brackets are stripped here, so cell "[COL]" matches column COL.
                        tablesNames.Add(tableClass.Text.Replace("[", "").Replace("]", ""));
                    }
                }
            }

            foreach (IDocumentTable documentTable in dynamicTables)
            {
				Dictionary<string, PropertyXInfo> tableColumns = new Dictionary<string, PropertyXInfo>();

				foreach (PropertyInfo table in documentTable.Properties)
                {
					// Each table column is cast to PropertyXInfo; a column of another type throws
					// InvalidCastException.
					PropertyXInfo finfo = (PropertyXInfo)table;
					if (!tableColumns.ContainsKey(finfo.Name)) {
						if (tablesNames.Contains(table.Name)) {
							tableColumns.Add(table.Name, finfo);
						} else 
						// Проверка поля на invisible
						if (finfo.ExtendedProperties.Contains (INVISIBLE_DESCRIPTOR)) {
							tableColumns.Add (table.Name, finfo);
						} else 
						// Проверка поля на наличие в скрипте. Как видимое, если так
						if (Regex.IsMatch(DocScript, @"\b" + finfo.Name + @"\b"))
						{
							tableColumns.Add(table.Name, finfo);
						}
					}
				}
                dict.Add(documentTable.Name, tableColumns);
            }


            return dict;
        }

        /// <summary>
        /// Lays out CharCode in row 0, column B, headers in row 2 and data from row 3, all in
        /// columns B to G (indexes 1–6). Returns 2 when the file cannot be written, otherwise 0.
        /// </summary>
        public int ExportExcel()
        {
            HSSFWorkbook hssfworkbook = new HSSFWorkbook();
            ISheet sheet1 = hssfworkbook.CreateSheet(rtfTemplate.CharCode);
            ICellStyle headerStyle = hssfworkbook.CreateCellStyle();
            headerStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
            // cs and cs2 refer to the same object as headerStyle, so all four thin borders and
            // centred alignment end up on one style used for every cell.
            ICellStyle cs = headerStyle;
            ICellStyle cs2 = headerStyle;
            NPOI.SS.UserModel.BorderStyle borderStyle;
            // Chained assignments: BorderTop, then BorderLeft, are set to Thin; borderStyle
            // receives Thin for the bottom border.
            headerStyle.BorderLeft = (headerStyle.BorderTop = NPOI.SS.UserModel.BorderStyle.Thin);
            cs2.BorderRight = (borderStyle = NPOI.SS.UserModel.BorderStyle.Thin);
            cs.BorderBottom = borderStyle;
            sheet1.CreateRow(0).CreateCell(1).SetCellValue(rtfTemplate.CharCode);
            var headerRow = sheet1.CreateRow(2);
            headerRow.CreateCell(1).SetCellValue("Назва поля");
            headerRow.CreateCell(2).SetCellValue("Назва тега");
            headerRow.CreateCell(3).SetCellValue("Формат");
            headerRow.CreateCell(4).SetCellValue("Приклад");
            headerRow.CreateCell(5).SetCellValue("Довідник");
            headerRow.CreateCell(6).SetCellValue("Примітка");

            SetStyleOfExcelRow(headerRow, headerStyle);

            // Data starts at row 3 because row 1 is left empty between the title and the headers.
            int i = 3;
            foreach (DataRow dr in mainTable.Rows)
            {
                IRow row = sheet1.CreateRow(i);
                row.CreateCell(1).SetCellValue(dr["Header"].ToString());
                row.CreateCell(2).SetCellValue(dr["Name"].ToString());
                row.CreateCell(3).SetCellValue(dr["Format"].ToString());
                row.CreateCell(4).SetCellValue(dr["Example"].ToString());
                row.CreateCell(5).SetCellValue(dr["Dict"].ToString());
                row.CreateCell(6).SetCellValue(dr["Comment"].ToString());
                ++i;

                SetStyleOfExcelRow(row, headerStyle);
            }

            // Columns are auto-sized after filling so widths fit the written text.
            for (int j = 1; j < 7; ++j)
            {
                sheet1.AutoSizeColumn(j);
            }
            try
            {
                // FileMode.Create replaces an existing file at ExcelPath.
                using (FileStream fs = new FileStream(ExcelPath, FileMode.Create))
                {
                    hssfworkbook.Write(fs, false);
                }
            }
            catch
            {
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Saves tc as it stands; after the path-based constructor its field texts no longer have
        /// brackets. Returns 1 on any failure.
        /// </summary>
        public int ExportPDF()
        {
            try
            {
                tc.Save(PDFPath, StreamType.AdobePDF);
            }
            catch
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Finds the description table holding [TEMP_TAB1NAMEOFFIELD] and moves the input position
        /// into its data row before adding rows. Row 2 stays, so mainTable.Rows.Count − 1 new rows
        /// give one row per field: 10 fields insert 9, then rows 2–11 are filled. Any failure
        /// returns 1.
        /// </summary>
        public int ExportDoc()
        {
            try
            {
                Table tx3Table = (Table)tcMeta.Tables.GetItem(FindTableIDByNameOfFirstField("[TEMP_TAB1NAMEOFFIELD]"));

                TableCell cell = tx3Table.Cells.GetItem(2, 6);

                tcMeta.Selection.Start = cell.Start - 1;

                tx3Table.Rows.Add(TableAddPosition.Before, mainTable.Rows.Count - 1);

                for (int i = 0; i < mainTable.Rows.Count; i++)
                {
                    for (int j = 0; j < mainTable.Columns.Count; j++)
                    {
                        // Row i+2 skips the header row, and cell indexes are one-based, so columns
                        // 1–6 receive Header through Comment.
                        tx3Table.Cells.GetItem(i + 2, j + 1).Text = mainTable.Rows[i][j].ToString();
                    }
                }
                SetTxTableFieldByName("DESCRTEMPNAME", rtfTemplate.CharCode);
                SetTxTableFieldByName("DESCRTEMPNAME2", rtfTemplate.CharCode);
                // Gets the whole loaded XML, indented, including the note that replaced TEMPLATE
                // content.
                SetTxTableFieldByName("XMLCONTENT", FormatXML());

                // Values from the XML's FIELDS section take precedence; when absent or empty, the
                // template's own values are used.
                string docName = GetExamplesFromXML("TEMP_DOCNAME");
                string SDocType = GetExamplesFromXML("TEMP_SDOCTYPE");
                if (string.IsNullOrEmpty(docName))
                {
                    docName = rtfTemplate.DocName;
                }
                if (string.IsNullOrEmpty(SDocType))
                {
                    SDocType = rtfTemplate.SDocType.ToString();
                }
                SetTxTableFieldByName("DOCNAME", docName);
                SetTxTableFieldByName("SDOCTYPE", SDocType);

                tcMeta.Save(DocPath, StreamType.MSWord);
                tc.Save(DocPath2, StreamType.MSWord);
            }
            catch
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// A path is preferred over the stream. Any exception is swallowed, so loading can stop
        /// partway: a missing DOCUMENT node leaves examplesXML empty, and ExportDoc then falls back
        /// to the template's values.
        /// </summary>
        private void LoadExampleFromXML()
        {
            if (!string.IsNullOrEmpty(XMLPath) || xmlStream != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(XMLPath))
                    {
                        XmlUtils.Load(xmlDoc, XMLPath);
                    }
                    else
                    {
                        XmlUtils.Load(xmlDoc, xmlStream);
                    }

                    XmlElement root = xmlDoc.DocumentElement;

                    // Each DOCUMENT child needs a NAME attribute and a first child holding the
                    // example; for repeated names the first occurrence wins.
                    foreach (XmlNode xNode in root.SelectSingleNode("//ORG/CARD/DOCUMENT").ChildNodes)
                    {
                        string attribute = xNode.SelectSingleNode("@NAME").Value;
                        if (!examplesXML.ContainsKey(attribute))
                        {
                            examplesXML.Add(attribute, xNode.FirstChild.InnerText);
                        }
                    }

                    // Non-empty TEMPLATE content is moved into a text file next to DocPath and
                    // replaced in xmlDoc by a note naming that file, which FormatXML later
                    // outputs.
                    XmlNode template = root.SelectSingleNode("//ORG/CARD/TEMPLATE");
                    if (template != null && !string.IsNullOrEmpty(template.InnerXml.Trim()))
                    {
                        string templatePath = Path.Combine(Path.GetDirectoryName(DocPath), "TEMPLATE_" + rtfTemplate.CharCode + ".txt");
                        // The StreamWriter is opened with append off (false), so running the export
                        // again for the same CharCode replaces the existing file instead of
                        // adding to it.
                        using (StreamWriter sw = new StreamWriter(templatePath, false))
                        {
                            sw.Write(template.InnerXml);
                        }

                        template.InnerXml = " Заповнюється даними з файлу «" + Path.GetFileName(templatePath) + "» ";
                    }

                    // Add throws if a DOCUMENT child already used this name; the catch then ends
                    // loading.
                    examplesXML.Add("TEMP_DOCNAME", root.SelectSingleNode("//ORG/CARD/FIELDS/DOCNAME").InnerText);
                    examplesXML.Add("TEMP_SDOCTYPE", root.SelectSingleNode("//ORG/CARD/FIELDS/SDOCTYPE").InnerText);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Returns the ID of the first table with a nonzero ID that has any cell containing name,
        /// or -1 when none does.
        /// </summary>
        private int FindTableIDByNameOfFirstField(string name)
        {
            foreach (Table table in tcMeta.Tables)
            {
                if (table.ID != 0)
                {
                    foreach (TableCell tableClass in table.Cells)
                    {
                        try
                        {
                            if (tableClass.Text.Contains(name))
                            {
                                return table.ID;
                            }
                        }
                        catch
                        {

                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException, which is swallowed, so nothing is set.
        /// </summary>
        private void SetTxTableFieldByName(string name, string val)
        {
            try
            {
                foreach (int val_id in metaMap[name])
                {
                    tcMeta.TextFields.GetItem(val_id).Text = val;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Writes the document as indented text into memory in UTF-16 and reads it back as a
        /// string; an XmlException yields an empty string.
        /// </summary>
        private string FormatXML()
        {
            string xml = "";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter writer = new XmlTextWriter(ms, Encoding.Unicode))
                {
                    try
                    {
                        writer.Formatting = Formatting.Indented;
                        xmlDoc.WriteContentTo(writer);
                        writer.Flush();
                        ms.Position = 0;
                        xml = new StreamReader(ms).ReadToEnd();
                        return xml;
                    }
                    catch (XmlException)
                    { }
                }
            }

            return xml;
        }

        /// <summary>
        /// Unknown names give an empty string, which ExportDoc treats as "use the template value".
        /// </summary>
        private string GetExamplesFromXML(string name)
        {
            if (examplesXML.ContainsKey(name))
            {
                return examplesXML[name];
            }
            return string.Empty;
        }

        /// <summary>
        /// Prefix match: "IMAGEFIELD1" and "SIGNERINFO_X" both get the system-field note.
        /// </summary>
        private string GetComment(string name)
        {
            foreach (string unusedfield in unusedFields)
            {
                if (name.StartsWith(unusedfield))
                {
                    return "Системне поле. Не використовується в XML.";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A string with MaxLength 20 gets "(20)" after its label; dates and times append
        /// CustomDateFormat, and unlisted types give an empty string.
        /// </summary>
        private string GetPropMetaType(PropertyInfo prop)
        {
            switch (prop.Type)
            {
                case TypeProperty.Dictionary:
                case TypeProperty.FirmType:
                    return "Довідник";
                case TypeProperty.Double:
                    return "Дробове число";
                case TypeProperty.Integer:
                    return "Ціле число";
                case TypeProperty.String:
                    return "Cтрока" + (prop.MaxLength > 0 ? "(" + prop.MaxLength.ToString() + ")" : string.Empty);
                case TypeProperty.Date:
                case TypeProperty.DateTime:
                    return "Дата " + prop.CustomDateFormat;
                case TypeProperty.Time:
                    return "Час " + prop.CustomDateFormat;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The property's Note is returned as the dictionary name for dictionary or firm types, or
        /// when a Dictionary is set.
        /// </summary>
        private string GetPropDictionaryName(PropertyInfo prop)
        {
            if ((prop.Type == TypeProperty.Dictionary || prop.Type == TypeProperty.FirmType || !string.IsNullOrEmpty(prop.Dictionary)))
            {
                return prop.Note;
            }
            return string.Empty;
        }

        /// <summary>
        /// Cells 1–6 must already exist, since GetCell is used directly; both callers create all
        /// six first.
        /// </summary>
        private void SetStyleOfExcelRow(IRow row, ICellStyle cs)
        {
            for (int i = 1; i < 7; i++)
            {
                row.GetCell(i).CellStyle = cs;
            }
        }
    }
}
