/*
 * The document is its own header row and owns its tables, each created on first access by name.
 * Every value change, header or table, goes through RaiseChanged. RaiseChanged records the change
 * while tracing is on, fires FieldChange and PageDataChanged, and passes the field to the script
 * when auto-calculation is on. WriteXml and ReadXml move values to and from ROW elements, and
 * ReadXml turns off auto-calculation while it loads. Row helpers treat "MAIN", null or an empty
 * table name as the header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.Document.Script;
using DMF.Report.Control;
using DMF.Report.Document;

namespace DMF.Document
{
	/// <summary>
	/// A document: its class (the property list), attributes, the header values, the tables of
	/// rows, the template script, change tracing and the check results. "MAIN" names the header,
	/// "TABn" the tables.
	/// </summary>
	[Serializable]
	public class Document : AbstractDocumentRow
	{
		/// <summary>One field changed while changes were traced.</summary>
		[Serializable]
		public class ChangeField
		{
			public string Table { get; set; }
			public int Row { get; set; }
			public string Field { get; set; }
		}

		public const string MainTable = "MAIN";

		/// <summary>
		/// The Class setter replaces null with an empty ClassInfo, so _Class itself is never null.
		/// </summary>
		private ClassInfo _Class = new ClassInfo();
		private readonly Dictionary<string, string> _Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, DocumentTable> _Tables = new Dictionary<string, DocumentTable>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The key "table|row|field" means repeated changes to one cell keep a single entry.
		/// </summary>
		private readonly Dictionary<string, ChangeField> _ChangedFields = new Dictionary<string, ChangeField>();
		private readonly List<ErorrInfo> _ErrorInfoList = new List<ErorrInfo>();
		private readonly List<ErorrInfo> _WarningList = new List<ErorrInfo>();
		private readonly List<ErorrInfo> _InfoList = new List<ErorrInfo>();
		private int _TraceLevel;
		private DocumentScript _Script;

		/// <summary>
		/// The handlers of this event are left out of serialization.
		/// </summary>
		[field: NonSerialized]
		public event EventDocumentReportField FieldChange;

		[NonSerialized]
		public PageDataChangedEventHandler PageDataChanged;

		public string Name { get; set; }

		public ClassInfo Class
		{
			get { return _Class; }
			set { _Class = value ?? new ClassInfo(); }
		}

		public override PropertyInfo[] Properties
		{
			get { return _Class.Properties; }
		}

		public Dictionary<string, string> Attributes
		{
			get { return _Attributes; }
		}

		/// <summary>The template's script; a template without one has an empty script.</summary>
		public DocumentScript Script
		{
			// The first read creates an empty script and attaches it through the setter, so its
			// Document is set. Check and RaiseChanged read _Script directly and do not create one.
			get { return _Script ?? (Script = new DocumentScript()); }
			set
			{
				_Script = value;
				if (_Script != null)
				{
					_Script.Document = this;
				}
			}
		}

		/// <summary>When false, value changes do not start the template's calculation.</summary>
		public bool AutoCalcEnabled { get; set; } = true;

		public object GlobalVar { get; set; }

		public List<ErorrInfo> ErrorInfoList
		{
			get { return _ErrorInfoList; }
		}

		public List<ErorrInfo> WarningList
		{
			get { return _WarningList; }
		}

		public List<ErorrInfo> InfoList
		{
			get { return _InfoList; }
		}

		public Dictionary<string, ChangeField> ChangedFields
		{
			get { return _ChangedFields; }
		}

		public string GetAttribute(string name)
		{
			string value;
			return _Attributes.TryGetValue(name, out value) ? value : null;
		}

		public void SetAttribute(string name, string value)
		{
			// Setting null removes the attribute, so GetAttribute then returns null as if it had
			// never been set.
			if (value == null)
			{
				_Attributes.Remove(name);
			}
			else
			{
				_Attributes[name] = value;
			}
		}

		/// <summary>A header field or, failing that, a table column by name; null when neither exists.</summary>
		public PropertyInfo GetPropertyInfo(string name)
		{
			PropertyInfo info = GetPropertyInfoByName(name);
			// A header field wins. Otherwise the loop stops at the first table property that has a
			// column of that name.
			foreach (PropertyInfo p in Properties)
			{
				if (info != null)
				{
					break;
				}
				info = p.IsTable ? p.GetPropertyByName(name) : null;
			}
			return info;
		}

		public bool FieldExists(string name)
		{
			return GetPropertyInfoByName(name) != null;
		}

		public override object GetValue(PropertyInfo info)
		{
			// Reading a table property returns the table object, creating it if needed, instead of
			// a stored value.
			if (info != null && info.IsTable)
			{
				return GetTable(info.Name);
			}
			return base.GetValue(info);
		}

		public override IDocumentTable GetTable(string name)
		{
			DocumentTable table;
			// A table is created only for a table property and cached under the property's name.
			// An unknown name returns null and caches nothing.
			if (!_Tables.TryGetValue(name, out table))
			{
				PropertyInfo info = GetPropertyInfoByName(name);
				if (info == null || !info.IsTable)
				{
					return null;
				}
				table = new DocumentTable(this, info);
				_Tables[info.Name] = table;
			}
			return table;
		}

		public int GetTableRowCount(string table)
		{
			IDocumentTable t = GetTable(table);
			return t == null ? 0 : t.GetRowCount();
		}

		/// <summary>Inserts an empty row before beforeRow; an index past the end appends.</summary>
		public void AddTableRow(string table, int beforeRow)
		{
			// RequireTable throws ArgumentException for a table the class lacks.
			RequireTable(table).InsertRow(beforeRow);
		}

		public void RemoveTableRow(string table, int row)
		{
			RequireTable(table).RemoveRow(row);
		}

		public void SetTableField(string table, int row, string field, string value)
		{
			// Writing grows the table as needed. Setting row 4 of a 2-row table first appends rows
			// 2, 3 and 4, and each append reports its cells.
			GetRowOf(table, row, true).SetValue(field, value);
		}

		public string GetTableField(string table, int row, string field)
		{
			return GetTableField(table, row, field, false);
		}

		/// <summary>The stored text of a cell; with formatted set, dates and numbers in the current culture.</summary>
		public string GetTableField(string table, int row, string field, bool formatted)
		{
			IDocumentRow r = GetRowOf(table, row, false);
			if (r == null)
			{
				return null;
			}
			PropertyInfo info = r.GetPropertyInfoByName(field);
			// Unformatted reads return the stored text. An unknown field passes null, which gives
			// null.
			if (!formatted || info == null)
			{
				return r.GetStringValue(info);
			}
			object v = r.GetValue(info);
			// Formatted text uses the current culture, so a decimal separator may be a comma.
			return v == null ? null : Convert.ToString(v, CultureInfo.CurrentCulture);
		}

		public string GetField(string field, bool formatted)
		{
			return GetTableField(MainTable, 0, field, formatted);
		}

		/// <summary>Scale of a numeric field: values are stored multiplied by it.</summary>
		public int GetMultiplyValue(string table, string field)
		{
			IDocumentRow r = GetRowOf(table, 0, false);
			// With no row 0 in the table, the column comes from the table definition. An unknown
			// field gives a scale of 1.
			PropertyXInfo info = (r == null ? GetTableColumn(table, field) : r.GetPropertyInfoByName(field)) as PropertyXInfo;
			return info == null ? 1 : info.MultiplyValue;
		}

		private PropertyInfo GetTableColumn(string table, string field)
		{
			IDocumentTable t = GetTable(table);
			return t == null ? null : t.GetPropertyByName(field);
		}

		/// <summary>
		/// Prepares a dictionary call on a field: the document period and the values of the
		/// fields the field's "dicfilter" extended property names ("TAB1.CODE;N2").
		/// </summary>
		public void CallBeforeSpr(ShowDictionaryEventArgs arg, string table, string field, int row)
		{
			DateTime? date = FieldExists("DOCDATE") ? GetDateValue("DOCDATE") : null;
			if (date.HasValue)
			{
				// The period is the first day of DOCDATE's month, so the 17th of a month becomes
				// the 1st.
				arg.DocPerDate = new DateTime(date.Value.Year, date.Value.Month, 1);
			}
			bool isMain = string.IsNullOrEmpty(table) || table == MainTable;
			PropertyXInfo info = (isMain ? GetPropertyInfoByName(field) : GetTableColumn(table, field)) as PropertyXInfo;
			if (info == null || !info.ExtendedProperties.Contains("dicfilter"))
			{
				return;
			}
			// "TAB1.CODE;N2" yields TAB1/CODE and, with no dot, MAIN/N2. Empty entries between
			// semicolons are dropped.
			foreach (string item in Convert.ToString(info.ExtendedProperties["dicfilter"]).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int dot = item.IndexOf('.');
				var data = new DocDicData { Table = dot < 0 ? MainTable : item.Substring(0, dot), FieldName = dot < 0 ? item : item.Substring(dot + 1) };
				data.Line = data.Table == MainTable ? 0 : (string.Equals(data.Table, table, StringComparison.OrdinalIgnoreCase) ? row : 0);
				arg.DicDocData.Add(data);
			}
		}

		/// <summary>Runs the template's CHECK method, which fills ErrorInfoList.</summary>
		public void Check()
		{
			// Without an assigned script, nothing runs and the lists stay as they are.
			if (_Script != null)
			{
				_Script.RunFunction("CHECK");
			}
		}

		/// <summary>Empties the header values and every table.</summary>
		public void Clear()
		{
			// Values are dropped without change reports.
			ClearValues();
			foreach (PropertyInfo p in Properties)
			{
				// GetTable creates any table not yet made, so each table is left with one empty
				// row, or none when the attribute is "1".
				if (p.IsTable)
				{
					((DocumentTable)GetTable(p.Name)).Clear(GetAttribute("doc_ban_creation_first_row") != "1");
				}
			}
		}

		public void StartTraceChanges()
		{
			// Starts nest: only the outermost start clears the record. Each stop decrements, never
			// below 0, and tracing lasts until every start is matched.
			if (_TraceLevel++ == 0)
			{
				_ChangedFields.Clear();
			}
		}

		public void StopTraceChanges()
		{
			if (_TraceLevel > 0)
			{
				_TraceLevel--;
			}
		}

		protected override void OnValueChanged(PropertyInfo info, object oldValue, object newValue)
		{
			// A header change is reported as table "MAIN", row 0.
			RaiseChanged(MainTable, 0, info.Name);
		}

		internal void RaiseChanged(string table, int row, string field)
		{
			if (_TraceLevel > 0)
			{
				_ChangedFields[table + "|" + row.ToString(CultureInfo.InvariantCulture) + "|" + field] = new ChangeField { Table = table, Row = row, Field = field };
			}
			if (FieldChange != null)
			{
				FieldChange(this, new DocumentReportFieldChangeEventArgs(table, row, field));
			}
			if (PageDataChanged != null)
			{
				PageDataChanged(table, row, field);
			}
			// The script runs last, after recording and both events, and only when
			// auto-calculation is on and a script is already assigned.
			if (AutoCalcEnabled && _Script != null)
			{
				_Script.OnFieldChanged(field);
			}
		}

		private DocumentTable RequireTable(string table)
		{
			DocumentTable t = GetTable(table) as DocumentTable;
			if (t == null)
			{
				throw new ArgumentException("Table " + table + " is not in document " + Name);
			}
			return t;
		}

		private IDocumentRow GetRowOf(string table, int row, bool create)
		{
			if (string.IsNullOrEmpty(table) || table == MainTable)
			{
				return this;
			}
			// When creating, an unknown table throws; when reading, it gives null.
			DocumentTable t = create ? RequireTable(table) : GetTable(table) as DocumentTable;
			if (t == null)
			{
				return null;
			}
			// Rows are appended until the index exists.
			while (create && t.GetRowCount() <= row)
			{
				t.NewRow();
			}
			return t.GetRow(row);
		}

		/// <summary>Writes the values as the document XML: ROW elements with TAB, LINE, NAME and VALUE.</summary>
		public void WriteXml(XmlElement documentNode)
		{
			foreach (PropertyInfo p in Properties)
			{
				if (!p.IsTable)
				{
					WriteRow(documentNode, 0, 0, p.Name, GetStringValue(p));
					continue;
				}
				IDocumentTable t = GetTable(p.Name);
				int tab = ParseTabNumber(p.Name);
				for (int i = 0; i < t.GetRowCount(); i++)
				{
					IDocumentRow r = t.GetRow(i);
					foreach (PropertyInfo c in t.Properties)
					{
						WriteRow(documentNode, tab, i, c.Name, r.GetStringValue(c));
					}
				}
			}
		}

		private static void WriteRow(XmlElement parent, int tab, int line, string name, string value)
		{
			// Null values write no ROW, so absent values read back as absent.
			if (value == null)
			{
				return;
			}
			XmlElement row = parent.OwnerDocument.CreateElement("ROW");
			row.SetAttribute("LINE", line.ToString(CultureInfo.InvariantCulture));
			row.SetAttribute("TAB", tab.ToString(CultureInfo.InvariantCulture));
			row.SetAttribute("NAME", name);
			XmlElement v = parent.OwnerDocument.CreateElement("VALUE");
			v.InnerText = value;
			row.AppendChild(v);
			parent.AppendChild(row);
		}

		/// <summary>Reads the values from the ROW elements under a node; fields the class lacks are skipped.</summary>
		public void ReadXml(XmlNode documentNode)
		{
			// Auto-calculation stays off while loading so the script does not react to each field.
			// The finally block restores it even if parsing throws, while change events and
			// tracing still fire.
			bool trace = AutoCalcEnabled;
			AutoCalcEnabled = false;
			try
			{
				foreach (XmlNode n in documentNode.SelectNodes(".//ROW"))
				{
					XmlElement el = (XmlElement)n;
					int tab, line;
					// A missing or non-numeric TAB or LINE parses as 0, so a ROW without TAB is
					// read as a header field.
					int.TryParse(el.GetAttribute("TAB"), out tab);
					int.TryParse(el.GetAttribute("LINE"), out line);
					XmlNode v = el.SelectSingleNode("VALUE");
					string value = v == null ? null : v.InnerText;
					if (tab == 0)
					{
						// Names the class lacks are skipped without error.
						if (FieldExists(el.GetAttribute("NAME")))
						{
							SetValue(el.GetAttribute("NAME"), value);
						}
					}
					else
					{
						IDocumentTable t = GetTable("TAB" + tab.ToString(CultureInfo.InvariantCulture));
						if (t != null && t.GetPropertyByName(el.GetAttribute("NAME")) != null)
						{
							// SetTableField appends rows until LINE exists.
							SetTableField(t.Name, line, el.GetAttribute("NAME"), value);
						}
					}
				}
			}
			finally
			{
				AutoCalcEnabled = trace;
			}
		}

		internal static int ParseTabNumber(string tableName)
		{
			int n;
			// "TAB12" gives 12, while "MAIN" or "TABX" gives 0.
			return tableName.StartsWith("TAB", StringComparison.OrdinalIgnoreCase) && int.TryParse(tableName.Substring(3), out n) ? n : 0;
		}
	}
}
