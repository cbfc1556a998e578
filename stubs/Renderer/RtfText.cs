// Part of the report renderer stand-in: reads an RTF layout as plain lines of text and field
// markers (fields as templates carry them: {\field{\*\fldinst TXFIELD NAME}{\fldrslt [NAME]}}, the
// name in the result text or else the instruction's last word; in table rows also plain [NAME] text).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DMF.DocEngine
{
	internal static class RtfText
	{
		/// <summary>Marks a field name inside a line: FieldStart + name + FieldEnd.</summary>
		public const char FieldStart = '\u0001', FieldEnd = '\u0002';

		private static readonly HashSet<string> Skipped = new HashSet<string>
		{
			"fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer", "headerl", "headerr", "headerf",
			"footerl", "footerr", "footerf", "listtable", "listoverridetable", "rsidtbl", "generator", "themedata",
			"colorschememapping", "latentstyles", "datastore", "xmlnstbl", "object", "shp", "nonshppict", "bkmkstart", "bkmkend"
		};

		private enum Dest { Text, Skip, Instruction, Result }

		public static List<string> ToLines(string rtf)
		{
			var lines = new List<string>();
			var line = new StringBuilder();
			var instruction = new StringBuilder();
			var result = new StringBuilder();
			string pendingField = null;
			var states = new Stack<Dest>();
			Dest dest = Dest.Text;
			bool star = false;
			Encoding cp1251 = Encoding.GetEncoding(1251);
			int i = 0;
			while (i < rtf.Length)
			{
				char c = rtf[i];
				if (c == '{')
				{
					states.Push(dest);
					star = false;
					i++;
				}
				else if (c == '}')
				{
					if (dest == Dest.Instruction && (states.Count == 0 || states.Peek() != Dest.Instruction))
					{
						string[] parts = instruction.ToString().Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						pendingField = parts.Length > 1 ? parts[parts.Length - 1].Trim('"') : string.Empty;
						instruction.Clear();
					}
					else if (pendingField != null && (dest == Dest.Text || (dest == Dest.Result && (states.Count == 0 || states.Peek() != Dest.Result))))
					{
						string text = result.ToString().Trim();
						string name = text.Length > 2 && text.StartsWith(ZvitInterface.RTFDoc.RtfFieldsHelper.FieldLeftChar) && text.EndsWith(ZvitInterface.RTFDoc.RtfFieldsHelper.FieldRightChar) ? text.Substring(1, text.Length - 2) : pendingField;
						if (name.Length > 0)
						{
							line.Append(FieldStart).Append(name).Append(FieldEnd);
						}
						else
						{
							line.Append(result);
						}
						pendingField = null;
						result.Clear();
					}
					dest = states.Count > 0 ? states.Pop() : Dest.Text;
					i++;
				}
				else if (c == '\\')
				{
					i++;
					if (i >= rtf.Length)
					{
						break;
					}
					char n = rtf[i];
					if (n == '*')
					{
						star = true;
						i++;
						continue;
					}
					if (n == '\'' && i + 2 < rtf.Length)
					{
						Emit(dest, line, instruction, result, cp1251.GetString(new[] { Convert.ToByte(rtf.Substring(i + 1, 2), 16) }));
						i += 3;
						continue;
					}
					if (!char.IsLetter(n))
					{
						Emit(dest, line, instruction, result, n == '~' ? " " : n.ToString());
						i++;
						continue;
					}
					int start = i;
					while (i < rtf.Length && char.IsLetter(rtf[i]))
					{
						i++;
					}
					string word = rtf.Substring(start, i - start);
					int numStart = i;
					if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
					{
						i++;
						while (i < rtf.Length && char.IsDigit(rtf[i]))
						{
							i++;
						}
					}
					string num = rtf.Substring(numStart, i - numStart);
					if (i < rtf.Length && rtf[i] == ' ')
					{
						i++;
					}
					if (dest == Dest.Skip)
					{
						continue;
					}
					if (Skipped.Contains(word) || (star && word != "fldinst"))
					{
						dest = Dest.Skip;
						continue;
					}
					switch (word)
					{
						case "fldinst":
							dest = Dest.Instruction;
							break;
						case "fldrslt":
							dest = Dest.Result;
							break;
						case "par":
						case "row":
							// A table row's cells carry their fields as plain [NAME] text, the marks the editor fills.
							lines.Add(word == "row" ? Regex.Replace(line.ToString().TrimEnd('\t'), @"\[([^\[\]]+)\]", FieldStart + "$1" + FieldEnd) : line.ToString().TrimEnd('\t'));
							line.Clear();
							break;
						case "line":
							Emit(dest, line, instruction, result, "\n");
							break;
						case "tab":
						case "cell":
							Emit(dest, line, instruction, result, "\t");
							break;
						case "u":
							Emit(dest, line, instruction, result, ((char)(short)int.Parse(num)).ToString());
							if (i < rtf.Length && rtf[i] != '\\' && rtf[i] != '{' && rtf[i] != '}')
							{
								i++;
							}
							break;
					}
				}
				else
				{
					if (c != '\r' && c != '\n')
					{
						Emit(dest, line, instruction, result, c.ToString());
					}
					i++;
				}
			}
			if (line.Length > 0)
			{
				lines.Add(line.ToString());
			}
			return lines;
		}

		private static void Emit(Dest dest, StringBuilder line, StringBuilder instruction, StringBuilder result, string text)
		{
			if (dest == Dest.Text)
			{
				line.Append(text);
			}
			else if (dest == Dest.Instruction)
			{
				instruction.Append(text);
			}
			else if (dest == Dest.Result)
			{
				result.Append(text);
			}
		}
	}
}
