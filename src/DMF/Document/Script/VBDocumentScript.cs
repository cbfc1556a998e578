/*
 * Splits "Sub NAME ... End Sub" blocks of script text into DocumentScript methods and keeps the
 * source text for writing back.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DMF.Document.Script
{
	/// <summary>
	/// A template script written as "Sub NAME ... End Sub" blocks.
	/// </summary>
	[Serializable]
	public class VBDocumentScript : DocumentScript
	{
		private readonly string _VBScript;

		public VBDocumentScript(string vbScript)
		{
			_VBScript = vbScript ?? string.Empty;
			// Multiline anchors ^ at line starts, Singleline lets the body span lines, and the
			// lazy body stops at the first End Sub; empty body lines are dropped.
			foreach (Match m in Regex.Matches(_VBScript, @"^\s*Sub\s+(\w+)[^\r\n]*\r?\n(.*?)^\s*End\s+Sub", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline))
			{
				AddMethod(m.Groups[1].Value, new List<string>(m.Groups[2].Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
			}
		}

		public string VBScript
		{
			get { return _VBScript; }
		}
	}
}
