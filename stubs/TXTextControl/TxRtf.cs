// Part of the TX Text Control stand-in: reads and writes the model as RTF (text, paragraphs, tables, fields and bookmarks) or plain text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TXTextControl
{
	internal static class TxRtf
	{
		private static readonly HashSet<string> Skipped = new HashSet<string>
		{
			"fonttbl", "colortbl", "stylesheet", "info", "header", "footer", "headerl", "headerr", "headerf",
			"footerl", "footerr", "footerf", "listtable", "listoverridetable", "rsidtbl", "generator", "themedata",
			"colorschememapping", "latentstyles", "datastore", "xmlnstbl", "object", "shp", "nonshppict"
		};

		/// <summary>Writes the span [<paramref name="start"/>, start + length) with the fields, bookmarks and whole table rows inside it.</summary>
		public static string Write(TxDocument doc, int start, int length)
		{
			int end = Math.Min(doc.Text.Length, start + Math.Max(0, length));
			// The header always names one Arial font and code page 1251, and doc.Formats is never
			// read, so bold, italic, sizes, colors, underline and alignment are lost on save,
			// unlike TX Text Control, whose RTF keeps the text's formatting.
			var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg1251\deff0{\fonttbl{\f0\fcharset204 Arial;}}");
			List<TableRow> rows = doc.Tables.Items.SelectMany(t => t.Rows.Items).Where(r => r.Cells[0].Range.Start >= start && r.End < end).ToList();
			Dictionary<int, TableRow> rowStarts = rows.ToDictionary(r => r.Cells[0].Range.Start);
			var rowEnds = new HashSet<int>(rows.Select(r => r.End));
			var cellEnds = new HashSet<int>(rows.SelectMany(r => r.Cells.Take(r.Cells.Count - 1)).Select(c => c.Range.End));
			List<TextField> fields = doc.TextFields.Items.Where(f => f.Range.Start >= start && f.Range.End <= end).ToList();
			if (start == 0)
				foreach (Image image in doc.Images.Items.Where(m => m.Anchor == null))
					WritePicture(rtf, image, $@"\posx{image.FixedLocation.X}\posy{image.FixedLocation.Y}");
			var spans = fields.Select(f => (Range: f.Range, Instruction: "TXFIELD " + f.Name))
				.Concat(doc.Links.Where(l => l.Key.Start >= start && l.Key.End <= end).Select(l => (Range: l.Key, Instruction: "HYPERLINK \"" + l.Value.Target + "\""))).ToList();
			for (int i = start; i <= end; i++)
			{
				foreach (var span in spans.Where(f => f.Range.End == i && f.Range.Length > 0))
					rtf.Append("}}");
				foreach (DocumentTarget target in doc.Targets.Where(t => t.Range.Start == i && i < end))
					rtf.Append(@"{\*\bkmkstart ").Append(Escape(target.TargetName)).Append('}');
				if (rowStarts.TryGetValue(i, out TableRow row))
				{
					rtf.Append(@"\trowd");
					for (int c = 1; c <= row.Cells.Count; c++)
						rtf.Append(@"\cellx").Append(c * 2000);
					rtf.Append(@"\intbl ");
				}
				foreach (var span in spans.Where(f => f.Range.Start == i))
				{
					rtf.Append(@"{\field{\*\fldinst ").Append(Escape(span.Instruction)).Append(@"}{\fldrslt ");
					if (span.Range.Length == 0)
						rtf.Append("}}");
				}
				foreach (Image image in doc.Images.Items.Where(m => m.Anchor != null && m.Anchor.Start == i))
					WritePicture(rtf, image, string.Empty);
				if (i == end)
					break;
				char ch = doc.Text[i];
				if (ch == '\n')
					rtf.Append(rowEnds.Contains(i) ? @"\cell\row " : @"\par ");
				else if (ch == '\t')
					rtf.Append(cellEnds.Contains(i) ? @"\cell " : @"\tab ");
				else
					rtf.Append(Escape(ch.ToString()));
			}
			return rtf.Append('}').ToString();
		}

		private static void WritePicture(StringBuilder rtf, Image image, string position)
		{
			using (var png = new System.IO.MemoryStream())
			{
				image.Picture.Save(png, System.Drawing.Imaging.ImageFormat.Png);
				rtf.Append(@"{\pict\pngblip").Append(position)
					.Append(@"\picw").Append(image.Picture.Width).Append(@"\pich").Append(image.Picture.Height).Append(' ')
					.Append(BitConverter.ToString(png.ToArray()).Replace("-", string.Empty)).Append('}');
			}
		}

		private static string Escape(string text)
		{
			var result = new StringBuilder();
			foreach (char c in text ?? string.Empty)
			{
				if (c == '\\' || c == '{' || c == '}')
					result.Append('\\').Append(c);
				else if (c > 127)
					result.Append(@"\u").Append((short)c).Append('?');
				else if (c != '\r')
					result.Append(c);
			}
			return result.ToString();
		}

		public static TxDocument Read(string data, StringStreamType type, TextControl owner)
		{
			var doc = new TxDocument(owner);
			if (type == StringStreamType.PlainText || !data.TrimStart().StartsWith(@"{\rtf"))
				doc.Text.Append(data.Replace("\r\n", "\n").Replace('\r', '\n'));
			else
				new Reader(doc, data).Run();
			return doc;
		}

		private class Reader
		{
			private enum Dest { Text, Skip, Instruction, Bookmark, Picture }

			private class State
			{
				public Dest Dest;
				public bool Star;
				public int Uc = 1;
				public State Copy() => new State { Dest = Dest, Uc = Uc };
			}

			private class PendingField
			{
				public int Depth, Start = -1;
				public readonly StringBuilder Instruction = new StringBuilder();
			}

			private readonly TxDocument _Doc;
			private readonly string _Rtf;
			private readonly Stack<State> _States = new Stack<State>();
			private readonly Stack<PendingField> _Fields = new Stack<PendingField>();
			private readonly StringBuilder _BookmarkName = new StringBuilder();
			private readonly StringBuilder _PictureHex = new StringBuilder();
			private System.Drawing.Point? _PicturePosition;
			private readonly List<List<TxRange>> _Rows = new List<List<TxRange>>();
			private List<TxRange> _Cells;
			private int _CellStart, _SkipChars;
			private Encoding _Encoding = Encoding.GetEncoding(1251);
			private State _State = new State();

			public Reader(TxDocument doc, string rtf)
			{
				_Doc = doc;
				_Rtf = rtf;
			}

			private int Length => _Doc.Text.Length;

			public void Run()
			{
				for (int i = 0; i < _Rtf.Length; i++)
				{
					char c = _Rtf[i];
					if (c == '{')
					{
						_States.Push(_State);
						_State = _State.Copy();
					}
					else if (c == '}')
						CloseGroup();
					else if (c == '\\')
						i = Control(i + 1) - 1;
					else if (c != '\r' && c != '\n')
						Emit(c);
				}
				BuildTables();
			}

			private void CloseGroup()
			{
				if (_Fields.Count > 0 && _Fields.Peek().Depth == _States.Count)
				{
					PendingField pending = _Fields.Pop();
					int start = pending.Start >= 0 ? pending.Start : Length;
					string[] words = pending.Instruction.ToString().Trim().Split(new[] { ' ' }, 2);
					string argument = words.Length > 1 ? words[1].Trim().Trim('"') : string.Empty;
					TxRange range = _Doc.Track(start, Length - start, false);
					if (words[0] == "HYPERLINK")
						_Doc.Links.Add(new KeyValuePair<TxRange, HypertextLink>(range, new HypertextLink(argument)));
					else
						_Doc.TextFields.Attach(new TextField { Doc = _Doc, Range = range, Name = argument });
				}
				if (_State.Dest == Dest.Bookmark && _States.Count > 0 && _States.Peek().Dest != Dest.Bookmark)
				{
					_Doc.Targets.Add(new DocumentTarget(_Doc, Length, _BookmarkName.ToString()));
					_BookmarkName.Clear();
				}
				if (_State.Dest == Dest.Picture && _States.Count > 0 && _States.Peek().Dest != Dest.Picture)
					AddPicture();
				if (_States.Count > 0)
					_State = _States.Pop();
			}

			private int Control(int i)
			{
				if (i >= _Rtf.Length)
					return i;
				char c = _Rtf[i];
				if (!char.IsLetter(c))
				{
					if (c == '\'' && i + 2 < _Rtf.Length)
					{
						Emit(_Encoding.GetString(new[] { Convert.ToByte(_Rtf.Substring(i + 1, 2), 16) })[0]);
						return i + 3;
					}
					if (c == '*')
						_State.Star = true;
					else if (c == '~')
						Emit('\u00A0');
					else if (c == '_')
						Emit('-');
					else if (c == '\r' || c == '\n')
						Emit('\n');
					else if (c == '\\' || c == '{' || c == '}')
						Emit(c);
					return i + 1;
				}
				int from = i;
				while (i < _Rtf.Length && char.IsLetter(_Rtf[i]))
					i++;
				string word = _Rtf.Substring(from, i - from);
				int numberFrom = i;
				if (i < _Rtf.Length && _Rtf[i] == '-')
					i++;
				while (i < _Rtf.Length && char.IsDigit(_Rtf[i]))
					i++;
				int? number = i > numberFrom && int.TryParse(_Rtf.Substring(numberFrom, i - numberFrom), out int n) ? n : (int?)null;
				if (i < _Rtf.Length && _Rtf[i] == ' ')
					i++;
				Word(word, number);
				return i;
			}

			private void Word(string word, int? number)
			{
				_SkipChars = 0;
				if (_State.Dest == Dest.Skip)
					return;
				if (Skipped.Contains(word) || (_State.Star && word != "fldinst" && word != "bkmkstart"))
				{
					_State.Dest = Dest.Skip;
					return;
				}
				// Control words not listed here, such as \b, \i, \fs, \cf or \pard, are ignored,
				// so loading keeps text, fields, hyperlinks, bookmarks, pictures and table rows
				// but drops all character and paragraph formatting that TX Text Control would
				// apply.
				switch (word)
				{
					case "field":
						_Fields.Push(new PendingField { Depth = _States.Count });
						break;
					case "fldinst":
						_State.Dest = Dest.Instruction;
						break;
					case "fldrslt":
						if (_Fields.Count > 0)
							_Fields.Peek().Start = Length;
						_State.Dest = Dest.Text;
						break;
					case "bkmkstart":
						_State.Dest = Dest.Bookmark;
						break;
					case "pict":
						_State.Dest = Dest.Picture;
						_PictureHex.Clear();
						_PicturePosition = null;
						break;
					case "posx":
						if (_State.Dest == Dest.Picture)
							_PicturePosition = new System.Drawing.Point(number ?? 0, 0);
						break;
					case "posy":
						if (_State.Dest == Dest.Picture)
							_PicturePosition = new System.Drawing.Point(_PicturePosition?.X ?? 0, number ?? 0);
						break;
					case "par":
					case "line":
						Emit('\n');
						break;
					case "tab":
						Emit('\t');
						break;
					case "trowd":
					case "intbl":
						if (_Cells == null)
						{
							_Cells = new List<TxRange>();
							_CellStart = Length;
						}
						break;
					case "cell":
						if (_Cells == null)
						{
							_Cells = new List<TxRange>();
							_CellStart = Length;
						}
						_Cells.Add(_Doc.Track(_CellStart, Length - _CellStart, true));
						_Doc.Text.Append('\t');
						_CellStart = Length;
						break;
					case "row":
						if (_Cells != null && _Cells.Count > 0 && _CellStart == Length)
						{
							_Doc.Text[Length - 1] = '\n';
							_Rows.Add(_Cells);
						}
						_Cells = null;
						break;
					case "u":
						if (number.HasValue)
						{
							Emit((char)(number.Value < 0 ? number.Value + 65536 : number.Value));
							_SkipChars = _State.Uc;
						}
						break;
					case "uc":
						_State.Uc = number ?? 1;
						break;
					case "ansicpg":
						try
						{
							_Encoding = Encoding.GetEncoding(number ?? 1251);
						}
						catch (ArgumentException)
						{
						}
						catch (NotSupportedException)
						{
						}
						break;
					case "emdash":
						Emit('\u2014');
						break;
					case "endash":
						Emit('\u2013');
						break;
					case "bullet":
						Emit('\u2022');
						break;
					case "lquote":
						Emit('\u2018');
						break;
					case "rquote":
						Emit('\u2019');
						break;
					case "ldblquote":
						Emit('\u201C');
						break;
					case "rdblquote":
						Emit('\u201D');
						break;
				}
			}

			private void Emit(char c)
			{
				if (_SkipChars > 0)
				{
					_SkipChars--;
					return;
				}
				switch (_State.Dest)
				{
					case Dest.Text:
						_Doc.Text.Append(c);
						break;
					case Dest.Instruction:
						if (_Fields.Count > 0)
							_Fields.Peek().Instruction.Append(c);
						break;
					case Dest.Bookmark:
						_BookmarkName.Append(c);
						break;
					case Dest.Picture:
						if (Uri.IsHexDigit(c))
							_PictureHex.Append(c);
						break;
				}
			}

			/// <summary>A picture at a fixed page position or at the current text position; data that is not an image is dropped.</summary>
			private void AddPicture()
			{
				var data = new byte[_PictureHex.Length / 2];
				for (int i = 0; i < data.Length; i++)
					data[i] = Convert.ToByte(_PictureHex.ToString(i * 2, 2), 16);
				try
				{
					var image = new Image(System.Drawing.Image.FromStream(new System.IO.MemoryStream(data)));
					if (_PicturePosition.HasValue)
						_Doc.Images.Add(image, _PicturePosition.Value, ImageInsertionMode.FixedOnPage);
					else
						_Doc.Images.Add(image, HorizontalAlignment.Left, Length, ImageInsertionMode.MoveWithText);
				}
				catch (ArgumentException)
				{
				}
			}

			/// <summary>Rows that follow each other directly make one table.</summary>
			private void BuildTables()
			{
				Table table = null;
				int lastEnd = -2;
				foreach (List<TxRange> cells in _Rows)
				{
					if (table == null || cells[0].Start != lastEnd + 1)
					{
						// Loaded tables always get ID 0, so the IDs that TX Text Control gives its
						// tables are not restored when a document is read.
						table = new Table(_Doc, 0);
						_Doc.Tables.Items.Add(table);
					}
					var row = new TableRow();
					foreach (TxRange range in cells)
						row.Cells.Add(new TableCell(table, range));
					table.Rows.Items.Add(row);
					lastEnd = row.End;
				}
			}
		}
	}
}
