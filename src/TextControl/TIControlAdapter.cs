using System;
using System.Drawing;
using System.Windows.Forms;
using TXTextControl;
using ZvitInterface;


namespace ZvitShared.TextControl
{
    /// <summary>
    /// The TX Text Control itself acts as the adapter. Its behaviour hooks go to the
    /// InputTxTextControl controller.
    /// </summary>
    [System.ComponentModel.ToolboxItem(true)]
    public class TXTextDesktopControlAdapter : TXTextControl.TextControl, ITXControlAdapter
    {
        private InputTxTextControl _InputControl;

        public TXTextDesktopControlAdapter(Helpers.Ctx context, ZDocumentImplData docData)
        {
            // The controller gets this control in its constructor, so it must be created here and
            // not assigned later.
            _InputControl = new InputTxTextControl(context, this, docData);

            _InputControl.InitializeComponent();
        }

        public ITXController Controller
        {
            get { return this._InputControl; }
            set
            {
                // Only an InputTxTextControl is accepted, because every override below depends on
                // that controller.
                if (value is InputTxTextControl)
                {
                    this._InputControl = value as InputTxTextControl;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        protected override void OnZoomed(System.EventArgs e)
        {
            base.OnZoomed(e);
            this.Controller.OnZoomed(e);
        }

        protected override void OnTableFormatChanged(TableEventArgs e)
        {
            // The controller can veto the event. When it returns false, the base handlers and
            // subscribers are not raised.
            if (!this.Controller.OnTableFormatChanged(e)) return;
            base.OnTableFormatChanged(e);
        }

        protected override void OnTextFieldChanged(TextFieldEventArgs e)
        {
            if (!this.Controller.OnTextFieldChanged(e)) return;
            base.OnTextFieldChanged(e);
            // The flag is only ever set here, never cleared. Resetting it is up to the controller.
            if (!this.Controller.TxTextFieldChanged)
                this.Controller.TxTextFieldChanged = true;
        }

        protected override void OnInputPositionChanged(System.EventArgs e)
        {
            // The base handler is not called here. The controller decides and calls
            // OnInputPositionChangedBase when it is needed.
            Controller.OnInputPositionChanged(e);
        }

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // All window messages go to the controller. Default processing happens only if it
            // calls WndProcBase, otherwise the control does not handle the message.
            this.Controller.FromWndProc(ref message);
        }

        protected override void OnParentChanged(System.EventArgs e)
        {
            Controller.OnParentChanged(e);
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // The controller fully decides key handling. ProcessCmdKeyBase gives it access to the
            // default behaviour.
            return Controller.ProcessCmdKey(ref msg, keyData);
        }


        /// <summary>
        /// The adapter is the control, so the wrapped control cannot be replaced.
        /// </summary>
        public TXTextControl.TextControl TextControl { get => this; set => throw new NotSupportedException(); }

        /// <summary>
        /// The *Base methods let the controller run the default behaviour it has taken over in the
        /// overrides above.
        /// </summary>
        public void OnInputPositionChangedBase(EventArgs e)

        {

            base.OnInputPositionChanged(e);

        }        

        public void WndProcBase(ref Message message)
        {
            base.WndProc(ref message);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // When the controller shows a tooltip, the base mouse-move handling is skipped.
            if (this.Controller.CheckShowToolTip(e))
                return;
            base.OnMouseMove(e);
        }


        /// <summary>
        /// Nullable so that callers can pass "no change". A null value leaves the colour unchanged.
        /// </summary>
        public new Color? ForeColor { get => base.ForeColor; set { if (value.HasValue) base.ForeColor = value.Value; } }

        public void OnParentChangedBase(EventArgs e) => base.OnParentChanged(e);
        
        public bool ProcessCmdKeyBase(ref Message msg, Keys keyData)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Explicit implementations send the interface members to the base control and keep them
        /// off the public surface.
        /// </summary>
        int ITXControlAdapter.ZoomFactor { get => base.ZoomFactor; set => base.ZoomFactor = value; }
        EditMode ITXControlAdapter.EditMode { get => base.EditMode; set => base.EditMode = value; }
        ViewMode ITXControlAdapter.ViewMode { get => base.ViewMode; set => base.ViewMode = value; }
        Color ITXControlAdapter.TextBackColor { get => base.TextBackColor; set => base.TextBackColor = value; }
        TXTextControl.TextControl.Colors ITXControlAdapter.DisplayColors { get => base.DisplayColors; set => base.DisplayColors = value; }
        bool ITXControlAdapter.AllowDrag { get => base.AllowDrag; set => base.AllowDrag = value; }
        bool ITXControlAdapter.AcceptsTab { get => base.AcceptsTab; set => base.AcceptsTab = value; }        
        TextFrameCollection ITXControlAdapter.TextFrames => base.TextFrames;

        SectionCollection ITXControlAdapter.Sections => base.Sections;
        void ITXControlAdapter.Load(string report, StringStreamType stringStreamType)
        {
            base.Load(report, stringStreamType);
        }        
        Point ITXControlAdapter.ScrollLocation { get => base.ScrollLocation; set => base.ScrollLocation = value; }
        InputPosition ITXControlAdapter.InputPosition { get => base.InputPosition; set => base.InputPosition = value; }
        void ITXControlAdapter.Select(int startCell, int p)
        {
            base.Select(startCell, p);
        }
      
        PageCollection ITXControlAdapter.GetPages()
        {
            return base.GetPages();
        } 
        void ITXControlAdapter.ClearUndo()
        {
            base.ClearUndo();
        }
        bool ITXControlAdapter.CanUndo => base.CanUndo;
        void ITXControlAdapter.Undo()
        {
            base.Undo();
        }        
        System.Drawing.Graphics ITXControlAdapter.CreateGraphics()
        {
            return base.CreateGraphics();
        }
        void ITXControlAdapter.ResetContents()
        {
            base.ResetContents();
        }        
        event HypertextLinkEventHandler ITXControlAdapter.HypertextLinkClicked
        {
            add
            {
                base.HypertextLinkClicked += value;
            }

            remove
            {
                base.HypertextLinkClicked -= value;
            }
        }
        int ITXControlAdapter.Pages => base.Pages;
        void ITXControlAdapter.Save(out string rtfData, StringStreamType stringStreamType)
        {
            base.Save(out rtfData, stringStreamType);
        }

        void ITXControlAdapter.ResumeLayout()
        {
            base.ResumeLayout();
        }

        void ITXControlAdapter.SuspendLayout()
        {
            base.SuspendLayout();
        }

        void ITXControlAdapter.ResumeLayout(bool performLayout)
        {
            base.ResumeLayout(performLayout);
        }
        void ITXControlAdapter.CreateControl()
        {
            base.CreateControl();
        }



        void ITXControlAdapter.Update()
        {
            base.Update();
        }        

        void ITXControlAdapter.Clear()
        {
            base.Clear();
        }        

        bool ITXControlAdapter.Focus()
        {
            return base.Focus();
        }
    }


    /// <summary>
    /// Identifies a cell by table id, row and column, for use as a key in hashed collections.
    /// </summary>
    public class HiddenField
    {
        public int TabId;
        public int RowNum;
        public int ColNum;

        public HiddenField(int tab, int row, int col)
        {
            TabId = tab;
            RowNum = row;
            ColNum = col;
        }

        public override bool Equals(object obj)
        {
            HiddenField other = obj as HiddenField;
            if (other == null)
                return false;
            return (TabId == other.TabId) && (RowNum == other.RowNum) && (ColNum == other.ColNum);
        }
        public override int GetHashCode()
        {
            // An XOR hash puts permuted triples such as (1,2,3) and (3,2,1) in the same bucket.
            // Equals still tells them apart.
            return (TabId ^ RowNum ^ ColNum);
        }
    }

    /// <summary>
    /// A wrapper over an existing TX Text Control, for hosts that do not use the derived desktop
    /// control. Controller hooks do nothing here.
    /// </summary>
    public class TXTextControlAdapterCommon : ITXControlAdapter
    {
        private TXTextControl.TextControl _TextControl;

        /// <summary>
        /// Stored only. This wrapper never calls the controller.
        /// </summary>
        public ITXController Controller { get; set; }

        // constructor that wraps the underlying Windows Forms control
        public TXTextControlAdapterCommon(TXTextControl.TextControl textControl)
        {
            _TextControl = textControl;
        }

        /// <summary>
        /// Gets or sets the zoom factor of the text control.
        /// </summary>
        public int ZoomFactor
        {
            get { return _TextControl.ZoomFactor; }
            set { _TextControl.ZoomFactor = value; }
        }

        /// <summary>
        /// Gets or sets the edit mode of the text control.
        /// </summary>
        public EditMode EditMode
        {
            get { return _TextControl.EditMode; }
            set { _TextControl.EditMode = value; }
        }

        /// <summary>
        /// Gets or sets the view mode of the text control.
        /// </summary>
        public ViewMode ViewMode
        {
            get { return _TextControl.ViewMode; }
            set { _TextControl.ViewMode = value; }
        }

        /// <summary>
        /// Gets or sets the background color of the text window.
        /// </summary>
        public System.Drawing.Color TextBackColor
        {
            get { return _TextControl.TextBackColor; }
            set { _TextControl.TextBackColor = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates the colors displayed in the text control.
        /// </summary>
        public TXTextControl.TextControl.Colors DisplayColors
        {
            get { return _TextControl.DisplayColors; }
            set { _TextControl.DisplayColors = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates the scroll bars for the text control.
        /// </summary>
        public System.Windows.Forms.ScrollBars ScrollBars
        {
            get { return _TextControl.ScrollBars; }
            set { _TextControl.ScrollBars = value; }
        }

        /// <summary>
        /// Gets or sets the cursor that is displayed when the mouse pointer is over a text field.
        /// </summary>
        public System.Windows.Forms.Cursor FieldCursor
        {
            get { return _TextControl.FieldCursor; }
            set { _TextControl.FieldCursor = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the text control allows drag and drop operations.
        /// </summary>
        public bool AllowDrag
        {
            get { return _TextControl.AllowDrag; }
            set { _TextControl.AllowDrag = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates if pressing the [Tab] key processes the key within the text control or passes it to the parent
        /// control.
        /// </summary>
        public bool AcceptsTab
        {
            get { return _TextControl.AcceptsTab; }
            set { _TextControl.AcceptsTab = value; }
        }

        /// <summary>
        /// Occurs when a hypertext link is clicked.
        /// </summary>
        public event HypertextLinkEventHandler HypertextLinkClicked
        {
            add
            {
                _TextControl.HypertextLinkClicked += value;
            }
            remove
            {
                _TextControl.HypertextLinkClicked -= value;
            }
        }

        /// <summary>
        /// Gets or sets the wrapped text control.
        /// </summary>
        public TXTextControl.TextControl TextControl
        {
            get { return _TextControl; }
            set { _TextControl = value; }
        }

        /// <summary>
        /// Gets the Selection object associated with the text control.
        /// </summary>
        public TXTextControl.Selection Selection
        {
            get { return _TextControl.Selection; }
        }

        /// <summary>
        /// Gets the TextFieldCollection object.
        /// </summary>
        public TextFieldCollection TextFields
        {
            get { return _TextControl.TextFields; }
        }

        /// <summary>
        /// Gets the TextFrameCollection object, which resides within the body area.
        /// </summary>
        public TXTextControl.TextFrameCollection TextFrames
        {
            get { return _TextControl.TextFrames; }
        }


        /// <summary>
        /// Gets the SectionCollection object, which holds the content of the text control.
        /// </summary>
        public TXTextControl.SectionCollection Sections
        {
            get { return _TextControl.Sections; }
        }

        /// <summary>
        /// Gets the TableCollection object, which belongs to the body area
        /// </summary>
        public TXTextControl.TableCollection Tables
        {
            get { return _TextControl.Tables; }
        }
       
    
        /// <summary>
        /// Loads text into the control.
        /// </summary>
        /// <param name="report">A string that contains the RTF to render.</param>
        /// <param name="stringStreamType">The StringStreamType.</param>
        public void Load(
            string report,
            TXTextControl.StringStreamType stringStreamType)
        {
            _TextControl.Load(report, stringStreamType);
        }

        /// <summary>
        /// Saves the contents of the text control to a string.
        /// </summary>
        /// <param name="rtfData">A string where the rendered data is stored in.</param>
        /// <param name="stringStreamType">The StringStreamType.</param>
        public void Save(
            out string rtfData,
            TXTextControl.StringStreamType stringStreamType)
        {
            _TextControl.Save(out rtfData, stringStreamType);
        }


        /// <summary>
        /// Gets or sets the scroll amount from the top-left corner of the text control.
        /// </summary>
        public System.Drawing.Point ScrollLocation
        {
            get { return _TextControl.ScrollLocation; }
            set { _TextControl.ScrollLocation = value; }
        }

        /// <summary>
        /// Gets or sets values for the current input position of TextControl. The InputPosition object is the current cursor position (input mark).
        /// </summary>
        public InputPosition InputPosition
        {
            get { return _TextControl.InputPosition; }
            set { _TextControl.InputPosition = value; }
        }

        /// <summary>
        /// Selects text within the text control from position to position plus length.
        ///</summary>
        ///<param name="position">The position where to start the selection.</param>
        ///<param name="length">The number of characters to be selected.</param>
        public void Select(int position, int length)
        {
            _TextControl.Select(position, length);
        }

        /// <summary>
        /// Gets an ImageCollection object that represents the collection of Image objects loaded into the control.
        /// </summary>
        public TXTextControl.ImageCollection Images
        {
            get { return _TextControl.Images; }
        }


        /// <summary>
        /// Gets the PageCollection object.
        /// </summary>
        public PageCollection GetPages()
        {
            return _TextControl.GetPages();
        }


        /// <summary>
        /// Clears all elements in the undo stack.
        /// </summary>
        public void ClearUndo()
        {
            _TextControl.ClearUndo();
        }

        /// <summary>
        /// Represents the Lines collection of the document.
        /// </summary>
        public LineCollection Lines
        {
            get { return _TextControl.Lines; }
        }

        /// <summary>
        /// Gets a value indicating whether there are actions that can be undone.
        /// </summary>
        public bool CanUndo
        {
            get { return _TextControl.CanUndo; }
        }

        /// <summary>
        /// Restores the text control to its previous state.
        /// </summary>
        public void Undo()
        {
            _TextControl.Undo();
        }

        /// <summary>
        /// Does nothing: this wrapper does not intercept events, so there is no deferred base call
        /// to run.
        /// </summary>
        public void OnInputPositionChangedBase(EventArgs e)
        {
        }

        public void WndProcBase(ref Message message)
        {
        }

        /// <summary>
        /// Represents the DocumentTargets property of the document.
        /// </summary>
        public DocumentTargetCollection DocumentTargets
        {
            get { return _TextControl.DocumentTargets; }
        }

        /// <summary>
        /// Creates a Graphics for the TextControl.
        /// </summary>
        public System.Drawing.Graphics CreateGraphics()
        {
            return _TextControl.CreateGraphics();
        }

        /// <summary>
        /// Reinitializes the texts control's under-layer structure.
        /// </summary>
        public void ResetContents()
        {
            _TextControl.ResetContents();
        }

        /// <summary>
        /// Gets the number of pages the TextControl displays.
        /// </summary>
        public int Pages
        {
            get { return _TextControl.Pages; }
        }
     
        // Control implementation
        /// <summary>
        /// Gets or sets a value indicating whether the control can accept data that the user drags onto it.
        /// </summary>
        public bool AllowDrop
        {
            get { return _TextControl.AllowDrop; }
            set { _TextControl.AllowDrop = value; }
        }
        /// <summary>
        /// Refreshes the control.
        /// </summary>
        public void Refresh()
        {
            _TextControl.Refresh();
        }

        public string Text
        {
            get
            {
                return _TextControl.Text;
            }
        }

        /// <summary>
        /// A null value is ignored, which matches the desktop adapter's ForeColor.
        /// </summary>
        public Color? ForeColor
        {
            get
            {
                return _TextControl.ForeColor;
            }
            set
            {
                if (value.HasValue)
                    _TextControl.ForeColor = value.Value;
            }
        }

        /// <summary>
        /// Resumes the normal layout logic.
        /// </summary>
        public void ResumeLayout()
        {
            _TextControl.ResumeLayout();
        }

        /// <summary>
        /// Temporarily suspends the layout logic for the control.
        /// </summary>
        public void SuspendLayout()
        {
            _TextControl.SuspendLayout();
        }

        /// <summary>
        /// Resumes usual layout logic, optionally forcing an immediate layout of pending layout requests.
        /// </summary>
        public void ResumeLayout(bool performLayout)
        {
            _TextControl.ResumeLayout(performLayout);
        }

        public void OnParentChangedBase(EventArgs e)
        {
        }

        /// <summary>
        /// Forces the creation of the control.
        /// </summary>
        public void CreateControl()
        {
            _TextControl.CreateControl();
        }

        /// <summary>
        /// Gets or sets a value indicating which control borders are docked to its parent control and determines how a control is resized with its parent.
        /// </summary>
        public DockStyle Dock
        {
            get
            {
                return _TextControl.Dock;
            }
            set
            {
                _TextControl.Dock = value;
            }
        }

       

        /// <summary>
        /// Throws because this wrapper cannot reach the protected base ProcessCmdKey of the wrapped
        /// control.
        /// </summary>
        public bool ProcessCmdKeyBase(ref Message msg, Keys keyData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Forces the control to invalidate its client area and immediately redraw itself and any child controls.
        /// </summary>
        public void Update()
        {
            _TextControl.Update();
        }

        /// <summary>
        /// The text control object is cleared by this method that removes all characters from the internal RTF stream. This makes the text field ready for loading
        /// new files with new data.
        /// </summary>
        public void Clear()
        {
            _TextControl.Clear();
        }

        /// <summary>
        /// Focuses the text control and places the input position displayed to the position where a user clicked into.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Focus()
        {
            return _TextControl.Focus();
        }
    }



    
}
