// Stand-in for TXTextControl.TextControl: a Windows Forms control over the plain in-memory document model, drawn as monospaced lines, with caret, typing and the events the editor overrides.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TXTextControl
{
	public class TextControl : Control
	{
		private const float TwipsPerPixel = 15f;
		internal readonly TxDocument Doc;
		private readonly Stack<string> _Undo = new Stack<string>();
		private int _ZoomFactor = 100;
		private Point _ScrollLocation;

		public TextControl()
		{
			Doc = new TxDocument(this);
			TextFrames = new TextFrameCollection();
			Sections = new SectionCollection();
			Lines = new LineCollection(Doc);
			DocumentTargets = new DocumentTargetCollection(Doc);
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
			BackColor = SystemColors.Window;
		}

		public class Colors
		{
			public Color DesktopColor { get; set; } = SystemColors.AppWorkspace;
		}

		public event HypertextLinkEventHandler HypertextLinkClicked;

		public int ZoomFactor
		{
			get => _ZoomFactor;
			set
			{
				value = Math.Max(10, Math.Min(400, value));
				if (value == _ZoomFactor)
					return;
				_ZoomFactor = value;
				OnZoomed(EventArgs.Empty);
			}
		}

		/// <summary>
		/// ViewMode, ScrollBars, AllowDrag, FieldCursor and DisplayColors are only stored, and this
		/// class never reads them, whereas in TX Text Control they change the view, scrolling,
		/// dragging and cursors.
		/// </summary>
		public EditMode EditMode { get; set; }
		public ViewMode ViewMode { get; set; }
		public Color TextBackColor { get; set; } = Color.Empty;
		public Colors DisplayColors { get; set; } = new Colors();
		public bool AllowDrag { get; set; }
		public bool AcceptsTab { get; set; }
		public ScrollBars ScrollBars { get; set; }
		public Cursor FieldCursor { get; set; }
		public Selection Selection => Doc.Selection;
		public TextFieldCollection TextFields => Doc.TextFields;
		public TextFrameCollection TextFrames { get; }
		public SectionCollection Sections { get; }
		public TableCollection Tables => Doc.Tables;
		public ImageCollection Images => Doc.Images;
		public LineCollection Lines { get; }
		public DocumentTargetCollection DocumentTargets { get; }
		public int Pages => Doc.PageCount;
		public bool CanUndo => _Undo.Count > 0;

		/// <summary>The scroll offset, in twips.</summary>
		public Point ScrollLocation
		{
			get => _ScrollLocation;
			set
			{
				_ScrollLocation = new Point(Math.Max(0, value.X), Math.Max(0, value.Y));
				Invalidate();
			}
		}

		public override string Text
		{
			get => Doc?.Text.ToString() ?? string.Empty;
			set
			{
				ResetContents();
				Doc.Insert(0, (value ?? string.Empty).Replace("\r\n", "\n"));
			}
		}

		/// <summary>The caret: its text position and its location in twips. A position set by location goes to the nearest character.</summary>
		public InputPosition InputPosition
		{
			get
			{
				int caret = Doc.SelStart + Doc.SelLength;
				return new InputPosition(caret, Doc.Location(caret));
			}
			set
			{
				Doc.Select(value.TextPosition >= 0 ? value.TextPosition : Doc.PositionAt(value.Location), 0);
				Invalidate();
			}
		}

		public void Load(string data, StringStreamType stringStreamType)
		{
			ResetContents();
			Doc.InsertDocument(0, TxRtf.Read(data ?? string.Empty, stringStreamType, this));
			Doc.Select(0, 0);
			ClearUndo();
		}

		public void Save(out string data, StringStreamType stringStreamType)
		{
			data = stringStreamType == StringStreamType.RichTextFormat ? TxRtf.Write(Doc, 0, Doc.Text.Length) : Text;
		}

		/// <summary>Writes the document to a file: PDF as plain text pages, Word as RTF.</summary>
		public void Save(string path, StreamType streamType)
		{
			// The PDF written here is the bare text, with no formatting or images, and the Word
			// type writes RTF in ASCII. TX Text Control's export keeps the layout, and its MSWord
			// type writes a binary .doc file.
			if (streamType == StreamType.AdobePDF)
			{
				using (FileStream file = File.Create(path))
					DevExpress.PdfText.WriteDocument(file, Text, Enumerable.Empty<(byte[], double)>());
			}
			else
				File.WriteAllText(path, TxRtf.Write(Doc, 0, Doc.Text.Length), Encoding.ASCII);
		}

		public void Select(int start, int length)
		{
			Doc.Select(start, length);
			Invalidate();
		}

		public PageCollection GetPages() => new PageCollection(Doc.PageCount);

		public void ClearUndo() => _Undo.Clear();

		public void Undo()
		{
			if (!CanUndo)
				return;
			int caret = Doc.SelStart;
			ResetContents();
			Doc.InsertDocument(0, TxRtf.Read(_Undo.Pop(), StringStreamType.RichTextFormat, this));
			Doc.Select(caret, 0);
		}

		public void ResetContents()
		{
			Doc.Clear();
			TextFrames.Items.Clear();
			TextFrames.Active = null;
		}

		/// <summary>Deletes the selected text.</summary>
		public void Clear()
		{
			RecordUndo();
			Doc.Remove(Doc.SelStart, Doc.SelLength);
		}

		protected virtual void OnZoomed(EventArgs e) => Invalidate();

		protected virtual void OnTableFormatChanged(TableEventArgs e) => Invalidate();

		protected virtual void OnTextFieldChanged(TextFieldEventArgs e) => Invalidate();

		protected virtual void OnInputPositionChanged(EventArgs e) => Invalidate();

		private void RecordUndo() => _Undo.Push(TxRtf.Write(Doc, 0, Doc.Text.Length));

		protected override bool IsInputKey(Keys keyData)
		{
			Keys key = keyData & Keys.KeyCode;
			return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || (key == Keys.Tab && AcceptsTab) || base.IsInputKey(keyData);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			if (e.Handled || EditMode != EditMode.Edit || (char.IsControl(e.KeyChar) && e.KeyChar != '\r' && e.KeyChar != '\t'))
				return;
			Edit(e.KeyChar == '\r' ? "\n" : e.KeyChar.ToString(), false);
			e.Handled = true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Handled)
				return;
			int caret = Doc.SelStart;
			// Up and Down are accepted as input keys but fall to the default case, so the caret
			// stays put, unlike TX Text Control, where they move it a line.
			switch (e.KeyCode)
			{
				case Keys.Left:
					MoveCaret(Doc.SelLength > 0 ? caret : caret - 1);
					break;
				case Keys.Right:
					MoveCaret(Doc.SelLength > 0 ? caret + Doc.SelLength : caret + 1);
					break;
				case Keys.Home:
					MoveCaret(Doc.Text.ToString().LastIndexOf('\n', Math.Max(0, caret - 1)) + 1);
					break;
				case Keys.End:
					int lineEnd = Doc.Text.ToString().IndexOf('\n', caret);
					MoveCaret(lineEnd < 0 ? Doc.Text.Length : lineEnd);
					break;
				case Keys.Back:
				case Keys.Delete:
					if (EditMode != EditMode.Edit)
						return;
					if (Doc.SelLength == 0)
					{
						int from = e.KeyCode == Keys.Back ? caret - 1 : caret;
						if (from < 0 || from >= Doc.Text.Length)
							return;
						Doc.Select(from, 1);
					}
					Edit(string.Empty, true);
					break;
				default:
					return;
			}
			e.Handled = true;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// A click only places the caret, and no mouse-move handling exists, so dragging
			// selects nothing, unlike TX Text Control.
			base.OnMouseDown(e);
			Focus();
			float scale = _ZoomFactor / 100f;
			int pos = Doc.PositionAt(new Point((int)(e.X * TwipsPerPixel / scale) + _ScrollLocation.X, (int)(e.Y * TwipsPerPixel / scale) + _ScrollLocation.Y));
			MoveCaret(pos);
			foreach (var link in Doc.Links.Where(l => l.Key.Start <= pos && pos < l.Key.End).ToList())
				HypertextLinkClicked?.Invoke(this, new HypertextLinkEventArgs(link.Value));
		}

		private void MoveCaret(int position)
		{
			Doc.Select(position, 0);
			OnInputPositionChanged(EventArgs.Empty);
		}

		/// <summary>Replaces the selection with typed text. Text typed into a field belongs to it; a read-only field is left alone.</summary>
		private void Edit(string text, bool deleting)
		{
			int start = Doc.SelStart, end = Doc.SelStart + Doc.SelLength;
			TextField field = Doc.TextFields.Items.FirstOrDefault(f => f.Range.Start <= start && end <= f.Range.End && (deleting || f.Range.Start < start || f.Range.Length == 0 || start < f.Range.End))
				?? Doc.TextFields.Items.FirstOrDefault(f => f.Range.End == start && !deleting);
			if (field != null && !field.Editable)
				return;
			RecordUndo();
			Doc.Remove(start, end - start, field?.Range);
			if (field != null && !Doc.TextFields.Items.Contains(field))
				field = null;
			Doc.Insert(start, text, field?.Range);
			Doc.Select(start + text.Length, 0);
			if (field != null)
				OnTextFieldChanged(new TextFieldEventArgs(field));
			OnInputPositionChanged(EventArgs.Empty);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			float scale = _ZoomFactor / 100f;
			float Px(int twips, int scroll) => (twips - scroll) * scale / TwipsPerPixel;
			Graphics g = e.Graphics;
			g.Clear(BackColor);
			// All text is drawn in one monospaced 10-point font scaled by the zoom, with tabs as
			// eight spaces. Bold, size, colour and underline are ignored, though TX Text Control
			// draws them.
			using (var font = new Font(FontFamily.GenericMonospace, Math.Max(1f, 10f * scale * 96f / g.DpiY), GraphicsUnit.Point))
			{
				foreach (var run in Doc.Formats.Where(r => !r.Value.TextBackColor.IsEmpty && r.Key.Length > 0))
				{
					Rectangle b = Doc.Bounds(run.Key.Start, run.Key.Length);
					using (var brush = new SolidBrush(run.Value.TextBackColor))
						g.FillRectangle(brush, Px(b.X, _ScrollLocation.X), Px(b.Y, _ScrollLocation.Y), b.Width * scale / TwipsPerPixel, b.Height * scale / TwipsPerPixel);
				}
				string[] lines = Doc.Text.ToString().Split('\n');
				for (int i = 0, pos = 0; i < lines.Length; pos += lines[i].Length + 1, i++)
				{
					Point at = Doc.Location(pos);
					g.DrawString(lines[i].Replace("\t", "        "), font, SystemBrushes.WindowText, Px(at.X, _ScrollLocation.X), Px(at.Y, _ScrollLocation.Y));
				}
			}
			foreach (Image image in Doc.Images.Items)
			{
				Point at = image.Anchor != null ? Doc.Location(image.Anchor.Start) : image.FixedLocation;
				g.DrawImage(image.Picture, Px(at.X, _ScrollLocation.X), Px(at.Y, _ScrollLocation.Y), image.Picture.Width * scale, image.Picture.Height * scale);
			}
			if (Focused)
			{
				Point caret = Doc.Location(Doc.SelStart + Doc.SelLength);
				g.DrawLine(SystemPens.WindowText, Px(caret.X, _ScrollLocation.X), Px(caret.Y, _ScrollLocation.Y), Px(caret.X, _ScrollLocation.X), Px(caret.Y + TxDocument.LineHeight, _ScrollLocation.Y));
			}
		}
	}
}
