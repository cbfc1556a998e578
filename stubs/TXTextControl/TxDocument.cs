// Part of the TX Text Control stand-in: the in-memory document (text, fields, tables, images, targets, formats) behind a control, frame or header.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace TXTextControl
{
	internal class TxDocument
	{
		/// <summary>The plain layout: every character is CharWidth twips wide, every text line LineHeight twips high.</summary>
		public const int CharWidth = 120, LineHeight = 280, PageWidth = 11906, PageHeight = 16838, PageMargin = 1134;
		/// <summary>
		/// Lines break only at '\n' and every character has the same width, so in this stub a line
		/// never wraps at the page edge, unlike TX Text Control, which measures text with its fonts
		/// and wraps it within the page width.
		/// </summary>
		public const int LinesPerPage = (PageHeight - 2 * PageMargin) / LineHeight;

		public TxDocument(TextControl owner)
		{
			Owner = owner;
			TextFields = new TextFieldCollection(this);
			Tables = new TableCollection(this);
			Images = new ImageCollection(this);
			Selection = new Selection(this);
		}

		public readonly TextControl Owner;
		public readonly StringBuilder Text = new StringBuilder();
		public readonly List<TxRange> Ranges = new List<TxRange>();
		public readonly List<KeyValuePair<TxRange, TxFormat>> Formats = new List<KeyValuePair<TxRange, TxFormat>>();
		public readonly TextFieldCollection TextFields;
		public readonly TableCollection Tables;
		public readonly ImageCollection Images;
		public readonly List<DocumentTarget> Targets = new List<DocumentTarget>();
		public readonly List<KeyValuePair<TxRange, HypertextLink>> Links = new List<KeyValuePair<TxRange, HypertextLink>>();
		public readonly Selection Selection;
		public int SelStart, SelLength;

		public TxRange Track(int start, int length, bool container)
		{
			var range = new TxRange(start, length, container);
			Ranges.Add(range);
			return range;
		}

		public void Untrack(TxRange range) => Ranges.Remove(range);

		public string GetText(TxRange range) => GetText(range.Start, range.Length);

		public string GetText(int start, int length)
		{
			start = Math.Max(0, Math.Min(start, Text.Length));
			return Text.ToString(start, Math.Max(0, Math.Min(length, Text.Length - start)));
		}

		/// <summary>
		/// Inserts <paramref name="s"/> at <paramref name="pos"/>. The <paramref name="owner"/> range always takes the text;
		/// when <paramref name="between"/> is set, no range takes text at its edges (new table rows go between the old ones).
		/// </summary>
		public void Insert(int pos, string s, TxRange owner = null, bool between = false)
		{
			if (string.IsNullOrEmpty(s))
				return;
			pos = Math.Max(0, Math.Min(pos, Text.Length));
			Text.Insert(pos, s);
			int n = s.Length;
			foreach (TxRange r in Ranges)
			{
				bool grows = r == owner
					|| (pos > r.Start && pos < r.End)
					|| (r.Container && !between && pos >= r.Start && pos <= r.End);
				if (grows)
					r.Length += n;
				else if (pos <= r.Start)
					r.Start += n;
			}
			if (pos <= SelStart)
				SelStart += n;
			Owner?.Invalidate();
		}

		/// <summary>Deletes text; fields wholly inside it go with it, except the one whose range is <paramref name="keep"/>.</summary>
		public void Remove(int pos, int n, TxRange keep = null)
		{
			pos = Math.Max(0, Math.Min(pos, Text.Length));
			n = Math.Max(0, Math.Min(n, Text.Length - pos));
			if (n == 0)
				return;
			foreach (TextField field in TextFields.Items.Where(f => f.Range != keep && f.Range.Length > 0 && f.Range.Start >= pos && f.Range.End <= pos + n).ToList())
				TextFields.Detach(field);
			Text.Remove(pos, n);
			int Map(int b) => b <= pos ? b : (b >= pos + n ? b - n : pos);
			foreach (TxRange r in Ranges)
			{
				int end = Map(r.End);
				r.Start = Map(r.Start);
				r.Length = end - r.Start;
			}
			int selEnd = Map(SelStart + SelLength);
			SelStart = Map(SelStart);
			SelLength = selEnd - SelStart;
			Owner?.Invalidate();
		}

		public void Replace(TxRange range, string s)
		{
			int start = range.Start;
			Remove(start, range.Length, range);
			range.Start = start;
			range.Length = 0;
			Insert(start, s, range);
		}

		public void Clear()
		{
			Text.Clear();
			Ranges.Clear();
			Formats.Clear();
			TextFields.Items.Clear();
			Tables.Items.Clear();
			Images.Items.Clear();
			Targets.Clear();
			Links.Clear();
			SelStart = SelLength = 0;
			Owner?.Invalidate();
		}

		public void Select(int start, int length)
		{
			SelStart = Math.Max(0, Math.Min(start, Text.Length));
			SelLength = Math.Max(0, Math.Min(length, Text.Length - SelStart));
		}

		/// <summary>The format of the last run that covers <paramref name="pos"/>, or a new run over the given span when <paramref name="create"/> is set.</summary>
		public TxFormat FormatAt(int pos, int length, bool create)
		{
			if (create)
			{
				TxFormat format = FormatAt(pos, 0, false).Clone();
				Formats.Add(new KeyValuePair<TxRange, TxFormat>(Track(pos, length, true), format));
				return format;
			}
			for (int i = Formats.Count - 1; i >= 0; i--)
				if (Formats[i].Key.Start <= pos && pos <= Formats[i].Key.End)
					return Formats[i].Value;
			return new TxFormat();
		}

		/// <summary>The top-left corner of the character at <paramref name="pos"/>, in twips.</summary>
		public Point Location(int pos)
		{
			pos = Math.Max(0, Math.Min(pos, Text.Length));
			int line = 0, lineStart = 0;
			for (int i = 0; i < pos; i++)
				if (Text[i] == '\n')
				{
					line++;
					lineStart = i + 1;
				}
			int column = 0;
			for (int i = lineStart; i < pos; i++)
				column += Text[i] == '\t' ? 8 - column % 8 : 1;
			int page = line / LinesPerPage;
			// A line longer than the page gives an X here that lies beyond the page's right edge,
			// where TX Text Control would already have wrapped the text onto the next line.
			return new Point(PageMargin + column * CharWidth, page * PageHeight + PageMargin + line % LinesPerPage * LineHeight);
		}

		/// <summary>The text position nearest to <paramref name="location"/> (twips).</summary>
		public int PositionAt(Point location)
		{
			int page = Math.Max(0, location.Y / PageHeight);
			int line = page * LinesPerPage + Math.Max(0, Math.Min(LinesPerPage - 1, (location.Y - page * PageHeight - PageMargin) / LineHeight));
			int pos = 0;
			for (; pos < Text.Length && line > 0; pos++)
				if (Text[pos] == '\n')
					line--;
			int columns = Math.Max(0, (location.X - PageMargin + CharWidth / 2) / CharWidth);
			for (int column = 0; pos < Text.Length && Text[pos] != '\n'; pos++)
			{
				column += Text[pos] == '\t' ? 8 - column % 8 : 1;
				if (column > columns)
					break;
			}
			return pos;
		}

		public Rectangle Bounds(int start, int length)
		{
			Point from = Location(start), to = Location(start + length);
			int width = to.Y == from.Y ? to.X - from.X : PageWidth - PageMargin - from.X;
			return new Rectangle(from, new Size(Math.Max(width, 0), LineHeight));
		}

		/// <summary>
		/// Lines and pages are counted from '\n' characters alone, so text that TX Text Control
		/// would wrap onto extra lines or pages adds none here.
		/// </summary>
		public int LineCount => Text.ToString().Count(c => c == '\n') + 1;

		public int PageCount => (LineCount - 1) / LinesPerPage + 1;

		/// <summary>Copies a loaded fragment in at <paramref name="pos"/>; table rows next to a table's rows join that table.</summary>
		public void InsertDocument(int pos, TxDocument fragment)
		{
			pos = Math.Max(0, Math.Min(pos, Text.Length));
			bool hasTables = fragment.Tables.Items.Count > 0;
			Insert(pos, fragment.Text.ToString(), null, hasTables);
			foreach (TextField source in fragment.TextFields.Items)
				TextFields.Attach(source.CopyTo(this, pos + source.Range.Start));
			foreach (DocumentTarget target in fragment.Targets)
				Targets.Add(new DocumentTarget(this, pos + target.Range.Start, target.TargetName));
			foreach (Image image in fragment.Images.Items)
			{
				if (image.Anchor == null)
					Images.Add(image, image.FixedLocation, image.InsertionMode);
				else
					Images.Add(image, image.Alignment, pos + image.Anchor.Start, image.InsertionMode);
			}
			foreach (var link in fragment.Links)
				Links.Add(new KeyValuePair<TxRange, HypertextLink>(Track(pos + link.Key.Start, link.Key.Length, false), link.Value));
			foreach (var run in fragment.Formats)
				Formats.Add(new KeyValuePair<TxRange, TxFormat>(Track(pos + run.Key.Start, run.Key.Length, true), run.Value.Clone()));
			int fragmentEnd = pos + fragment.Text.Length;
			foreach (Table source in fragment.Tables.Items)
			{
				int first = pos + source.Rows.Items[0].Cells[0].Range.Start;
				Table joined = null;
				int index = 0;
				foreach (Table table in Tables.Items)
				{
					int after = table.Rows.Items.FindIndex(r => r.End + 1 == first);
					int before = table.Rows.Items.FindIndex(r => r.Cells[0].Range.Start == fragmentEnd);
					if (after >= 0 || before >= 0)
					{
						joined = table;
						index = after >= 0 ? after + 1 : before;
						break;
					}
				}
				if (joined == null)
				{
					joined = new Table(this, source.ID);
					Tables.Items.Add(joined);
					Tables.Items.Sort((a, b) => a.Start.CompareTo(b.Start));
				}
				foreach (TableRow row in source.Rows.Items)
					joined.Rows.Items.Insert(index++, row.CopyTo(joined, pos));
			}
		}
	}
}
