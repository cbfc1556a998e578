/*
 * Runs a line-based template script against Document. Each named method is a list of lines run in
 * order by RunFunction, and each line is an IF, an ERROR or an assignment. Expressions are
 * evaluated by replacing field names with literals of their current values and passing the text to
 * DataTable.Compute. The _Running flag means that a RunFunction call made while a method runs,
 * such as CALC from OnFieldChanged, returns without doing anything. Subclasses fill the method
 * table through AddMethod.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using DMF.Document.MetaInfo;
using DMF.Report.Document;

namespace DMF.Document.Script
{
	/// <summary>
	/// The calculation script of a document template: named methods ("OPEN", "SAVE", "IMPORT",
	/// "CHECK", "CALC") of lines "FIELD = expression", "ERROR FIELD, "text"" and
	/// "IF condition THEN statement". Expressions use the header fields by name.
	/// </summary>
	[Serializable]
	public class DocumentScript
	{
		/// <summary>
		/// Matches quoted literals as well as identifiers, so words inside quotes are consumed
		/// whole and never taken for field names.
		/// </summary>
		private static readonly Regex _Ident = new Regex(@"'[^']*'|""[^""]*""|\b[A-Za-z_][A-Za-z0-9_]*\b");
		/// <summary>
		/// These words are left as they are because they are keywords or functions of the DataTable
		/// expression syntax.
		/// </summary>
		private static readonly string[] _Words = { "AND", "OR", "NOT", "LIKE", "IN", "IS", "NULL", "TRUE", "FALSE", "LEN", "ISNULL", "IIF", "TRIM", "SUBSTRING", "CONVERT" };
		private readonly Dictionary<string, List<string>> _ScriptMethodList = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		private bool _Running;

		public bool isScriptAllow = true;

		public Document Document { get; internal set; }

		public Dictionary<string, List<string>> ScriptMethodList
		{
			get { return _ScriptMethodList; }
		}

		public void OpenDocument()
		{
			RunFunction("OPEN");
		}

		public void SaveDocument()
		{
			RunFunction("SAVE");
		}

		public void Import()
		{
			RunFunction("IMPORT");
		}

		internal void OnFieldChanged(string field)
		{
			RunFunction("CALC");
		}

		/// <summary>Runs a method if it exists and scripts are allowed; nested runs are ignored.</summary>
		public void RunFunction(string method)
		{
			List<string> lines;
			// Disabled scripts, no Document, a run already in progress or an unknown method name
			// all return without doing anything.
			if (!isScriptAllow || _Running || Document == null || !_ScriptMethodList.TryGetValue(method, out lines))
			{
				return;
			}
			_Running = true;
			try
			{
				foreach (string line in lines)
				{
					Execute(line.Trim());
				}
			}
			finally
			{
				// Reset in finally, so a line that throws does not block every later run.
				_Running = false;
			}
		}

		protected void AddMethod(string name, List<string> lines)
		{
			// Stored upper-cased; lookups ignore case anyway.
			_ScriptMethodList[name.ToUpperInvariant()] = lines;
		}

		private void Execute(string line)
		{
			// Empty lines and lines starting with an apostrophe are treated as comments.
			if (line.Length == 0 || line.StartsWith("'"))
			{
				return;
			}
			// The lazy condition stops at the first THEN; the rest runs through Execute again, so
			// it may be another IF, an ERROR or an assignment.
			Match m = Regex.Match(line, @"^IF\s+(.+?)\s+THEN\s+(.+)$", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				if (Convert.ToBoolean(Evaluate(m.Groups[1].Value)))
				{
					Execute(m.Groups[2].Value.Trim());
				}
				return;
			}
			m = Regex.Match(line, @"^ERROR\s+([A-Za-z_][A-Za-z0-9_]*)\s*,\s*""(.*)""$", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				Document.ErrorInfoList.Add(new ErorrInfo(m.Groups[1].Value, m.Groups[2].Value, null));
				return;
			}
			m = Regex.Match(line, @"^([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(.+)$");
			// An assignment to a name that isn't a field falls through to the exception, which
			// stops the rest of the method.
			if (m.Success && Document.FieldExists(m.Groups[1].Value))
			{
				object v = Evaluate(m.Groups[2].Value);
				// A DBNull result from Compute is stored as null.
				Document.SetValue(m.Groups[1].Value, v is DBNull ? null : v);
				return;
			}
			throw new InvalidOperationException("Script line not understood: " + line);
		}

		private object Evaluate(string expression)
		{
			string expr = _Ident.Replace(expression, x =>
			{
				string t = x.Value;
				if (t.StartsWith("\""))
				{
					// A double-quoted literal becomes a single-quoted one with its inner
					// apostrophes doubled, as the expression syntax expects.
					return "'" + t.Substring(1, t.Length - 2).Replace("'", "''") + "'";
				}
				if (t.StartsWith("'") || Array.IndexOf(_Words, t.ToUpperInvariant()) >= 0)
				{
					return t;
				}
				PropertyInfo p = Document.GetPropertyInfoByName(t);
				if (p == null)
				{
					return t;
				}
				object v = Document.GetValue(p);
				if (v is double || v is long || v is int)
				{
					return Convert.ToString(v, CultureInfo.InvariantCulture);
				}
				TypeProperty type = p.Type == TypeProperty.Dictionary ? p.DicType : p.Type;
				// An empty Integer or Double field becomes 0 so arithmetic still works: with QTY
				// empty and PRICE 2.5, "QTY * PRICE" becomes "0 * 2.5".
				if (v == null && (type == TypeProperty.Integer || type == TypeProperty.Double))
				{
					return "0";
				}
				return "'" + (Document.GetStringValue(p) ?? string.Empty).Replace("'", "''") + "'";
			});
			using (var dt = new DataTable())
			{
				// The invariant locale makes "2.5" parse the same under every current culture.
				dt.Locale = CultureInfo.InvariantCulture;
				return dt.Compute(expr, null);
			}
		}
	}
}
