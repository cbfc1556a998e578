/*
 * Drives a TX Text Control editor for a template-based document through an ITXControlAdapter. Init
 * binds the adapter to this controller and creates the field and table mappings and the value
 * formatter. It also creates, hidden, the dictionary and add/delete-row buttons, creates the
 * signature-image client, and picks the edit mode from the document's read-only flag.
 * CheckShowToolTip turns a field's "tooltip" extended property into a wrapped tip, remembering the
 * field name in tpField.Tag. The adapter's ZoomFactor and the tbZoom trackbar are kept in step,
 * and OnParentChanged enables the trackbar only under a "UCDoc" ancestor. Most members read
 * collections that only Init creates, so Init must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Printing;
using System.ComponentModel;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Serialization;

using ZvitInterface;
using ZvitInterface.RTFDoc;

using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.Config;
using DMF.DocEngine;
using ZvitShared.Resource;
using ZvitShared.Helpers;

using TXTextControl;
using ZvitShared.TextControl;

namespace ZvitShared.TextControl
{
    internal partial class InputTxTextControl : ChangesProcessingLockControl, ITXController
    {
        #region Constants  
        private long _FieldIndexCounter;

        internal int MAX_TAB_ROWS = 32765;

        /// <summary>
        /// Standard Win32 message codes for mouse double click, button down and up, horizontal and
        /// vertical scrolling, the mouse wheel and redraw toggling.
        /// </summary>
        internal const int WM_LBUTTONDBLCLK = 0x0203;
        internal const int WM_LBUTTONDOWN = 0x0201;
        internal const int WM_LBUTTONUP = 0x0202;
        internal const int WM_HSCROLL = 0x0114;
        internal const int WM_VSCROLL = 0x0115;
        internal const int WM_MOUSEWHEEL = 0x20A;
        internal const uint WM_SETREDRAW = 0x0B;
        internal const char FLOAT_SEP = '\'';
        /// <summary>
        /// Empty input masks in which each underscore is a position still to fill, for date,
        /// date-time and time entry.
        /// </summary>
        internal const string DATE_MASK_INPUT = "__.__.____";
        internal const string DATETIME_MASK_INPUT = "__.__.____ __:__:__";
        internal const string TIME_MASK_INPUT = "__:__:__";
        internal const string IMAGEFIELD = "IMAGEFIELD";
        internal const string POSNAME = "POSNAME";
        internal const string SIGNERINFO = "SIGNERINFO";
        /// <summary>
        /// The same character LoadProperties writes, as a literal, between field tokens it appends
        /// to one cell.
        /// </summary>
        private const char ZERO_WIDTH_SPACE = '\u200B';
        public const char LEFT_SQUARE_BRACE = '[';
        public const char RIGHT_SQUARE_BRACE = ']';
        public const string HIDDEN_ATTRIBUTE = "hidden";
        #endregion
        #region Private fields

        private Dictionary<int, string> _HiddenFieldsMapping = new Dictionary<int, string>();
        private Dictionary<HiddenField, string> _HiddenCellDescription = new Dictionary<HiddenField, string>();
        private int PARTNER_SPR_ID = 47;

        int _EditorFieldIndex = -1;
        DocEditorInfo _EditorInfo = new DocEditorInfo();
        List<TextField> _Editors = new List<TextField>();
        #endregion

        #region protected fields
        /// <summary>
        /// Set once in Init: read-only documents get TextFieldReadOnly with the adapter in
        /// ReadAndSelect mode, all others TextFieldEdit with the adapter in Edit mode.
        /// </summary>
        protected TextFieldEditMode _TextFieldEditMode;
        protected bool _AllowNegativeValue = true;
        protected TextField _ActiveTxtField;
        protected ZDocumentImplData _DocImplData;        
        /// <summary>
        /// Init sets edit cells to PapayaWhip and input-edit cells to Honeydew, and gives read-only
        /// cells the adapter's own text back color.
        /// </summary>
        protected System.Drawing.Color _DBCellEditBackColor;
        protected System.Drawing.Color _DBCellInputEditBackColor;
        protected System.Drawing.Color _DBCellReadOnlyBackColor;
        protected System.Drawing.Color CurrentCellBackColor;

        /// <summary>
        /// Keyed by text field name and created in Init; CheckShowToolTip looks fields up here, and
        /// Init hands this instance to the signature-image client.
        /// </summary>
        private SortedDictionary<string, TxFieldMapInfo> _TxtFieldMapping;
        //здесь хранится информация о сопоставление форм объекта и шаблона
        //ключом является имя поля со спецификой: форма_имя поля
        //а так же маппинг колонек таблиц
        //ключом маппинга является имя таблицы,
        //именем параметра - имя для столбцов
        //значением - фактическое имя колонки из таблицы
        private Dictionary<string, string> _DocFieldsMapping;
        //Здесь хранится ссылка на отсортированный список полей по их местоположенью
        private List<String> _TxtFieldSortedListByPos;

        protected Dictionary<TextField, TxFieldMapInfo> _ChangedTxtFieldByScript;


        protected int _TableFieldsChanged = 0;
        protected string _TrackingTableName;
        /// <summary>
        /// Маппинг строк шаблона с информацией о построенных динамических таблицах
        /// ключом являеться имя таблицы создаваемой динамиески с учетом префикса
        /// </summary>
        protected Dictionary<string, DynTableBuildParams> _DynBuildTableMapping;
        protected Dictionary<string, DynamicCellTemplateInfoList> _DynCellTemplateInfoListMapping;

        private Dictionary<int, TmplSrcCache> _TablesInfo = new Dictionary<int, TmplSrcCache>();

		//Данные по предыдущей сессии ввода

        protected InputPosition _PrevInputLocation;
        protected InputPosition _PrevInputTextPosition;

        private Keys _ProcessedKey = Keys.None;

        /// <summary>
        /// Filled once by SetFirmFldsCorr; several keys share a target, so FIRM_INN, FIRM_RS and
        /// FIRM_ADR each appear twice as values.
        /// </summary>
        private Dictionary<string, string> _FirmFieldsCorr = new Dictionary<string, string>();

        private bool _IsRebuilded = false;
        //Флаг блокируем перерисовку окна что бы избежать мерцания при развороте и сворачивании шаблона
        private bool _IsRepainting = false;

        /// <summary>
        /// Флаг указывает на необходимость перезаполнения скрытого маппинга
        /// </summary>
        bool _IsHiddenFieldsProcessing = false;

        private bool _IsSetDocTargetBackColor = false;

        private bool _TxTextFieldChanged = false;
        private bool _IsTextFrameActivated = false;
        /// <summary>
        /// Nesting depth for ProcDynRowsLock and ProcDynRowsUnlock; any positive value means
        /// locked.
        /// </summary>
        private int _ProcessWithDynamicRowsLock = 0;

        /// <summary>
        /// These three buttons are created only when the adapter exposes a TextControl, so without
        /// one they stay null.
        /// </summary>
        private System.Windows.Forms.Button _BtDic;
        private System.Windows.Forms.Button _BtAddRow;
        private System.Windows.Forms.Button _BtDelRow;
        private Dictionary<int, string> _DynDocTableIds = new Dictionary<int,string>();
       
        private DocumentTarget _ActiveDocTarget;

        private Dictionary<string, TmplParseResults> _Cache = new Dictionary<string, TmplParseResults>();
        #endregion

        #region protected
        #region Events
        protected SelectedTxtEdChangedEventHandler _SelectedTxtEdChanged; 

        #endregion Events
        #endregion  protected
        protected int _LayoutLock = 0;
        private bool _ImagesUpdated = false;
        //флаг определяет нужно залить значения в скрытые поля или пока нам доступна только схема
        bool _FillHiddenFiledsMapping = false;
        private Infragistics.Win.UltraWinToolTip.UltraToolTipManager tpMgr;
        private ToolTip tpField;
        private System.ComponentModel.IContainer components;
        private Infragistics.Win.UltraWinEditors.UltraTrackBar tbZoom;

        private ITXControlAdapter _Adapter;

        private RTFDocSignImageClient _ImageSetter;

        /// <summary>
        /// Lazy caches filled by CharCode and DocName on first read; null means not read yet, empty
        /// string means read but absent.
        /// </summary>
        private string _CharCode;
        private string _DocName;
        private CtxBase _Ctx;

        /// <summary>
        /// Set in OnParentChanged once a "UCDoc" ancestor is found; OnZoomed only syncs the
        /// trackbar when it is true.
        /// </summary>
        bool _ZoomControlEnabled;
        /// <summary>
        /// True between MouseDown and MouseUp on the trackbar, so dragging does not rescale the
        /// document until the button is released.
        /// </summary>
        bool _ZoomMouseDown = false;

        //признак экспорта документа 1 - экспорт в пдф
        private bool _Export;

        /// <summary>
        /// Cached result of PrDpi; null until the first read.
        /// </summary>
        private int? prDpi;

        private ZvitShared.Helpers.DocValueFormatter _Formatter;
        #region Public Fileds

        public bool ToPrint { get; set; }

        public ITXControlAdapter Adapter { get { return _Adapter; } }
        /// <summary>
        /// Карта соответствующая лейбел текст контролам и выполняющая роль nameFolder.
        /// </summary>
        public SortedDictionary<string, TxFieldMapInfo> TxtFieldMapping { get { return _TxtFieldMapping; } }
        
        /// <summary>
        /// The setter forwards to the formatter when one exists; Init builds the formatter from the
        /// current Export value, so setting Export before or after Init leaves both in step.
        /// </summary>
        public bool Export
        {
            get
            {
                return _Export;
            }
            set
            {
                _Export = value;
                if (_Formatter != null)
                {
                    _Formatter.Export = value;
                }
            }
        }
        /// <summary>
        /// Returns true whenever the mouse is over any text field, whether the tip is shown, kept
        /// or hidden, and false only when no field is under the cursor.
        /// </summary>
        public bool  CheckShowToolTip(MouseEventArgs e)
        {

            TextField field = Utils.GetTextFieldFromLocation(_Adapter, e.Location);
            if (field != null)
            {
                string fieldName = field.Name;
                if (_TxtFieldMapping.ContainsKey(fieldName))
                {
                    // Only PropertyXInfo metadata carrying a "tooltip" extended property produces
                    // a tip; any other field falls through to HideTPField.
                    DMF.Document.MetaInfo.PropertyXInfo propinfo = _TxtFieldMapping[fieldName].RefPropInfo as DMF.Document.MetaInfo.PropertyXInfo;
                    if ((propinfo != null)&&(propinfo.ExtendedProperties.Contains("tooltip")))
                    {
                        string tiptxt = propinfo.ExtendedProperties["tooltip"].ToString();
                        tiptxt = CutToolTip(tiptxt);
                        if (!string.IsNullOrEmpty(tiptxt))
                        {
                            // A new tip is shown when none is recorded or the recorded one belongs
                            // to another field, so moving within the same field does not re-show
                            // it.
                            if ((tpField.Tag == null) || (tpField.Tag.ToString() != fieldName))
                            {
                                ShowTPField(fieldName, tiptxt, _Adapter.TextControl.PointToScreen(e.Location));
                                return true;
                            }
                        }
                        // Same field as before but the manager's tip is no longer visible, so it
                        // is shown again at the current mouse position.
                        if ((tpField.Tag.ToString() == fieldName) && (!tpMgr.IsToolTipVisible()))
                        {
                            ShowTPField(fieldName, tiptxt, _Adapter.TextControl.PointToScreen(e.Location));
                        }

                        return true;
                    }
                }
                // Over a field without a tip: hide and disable the manager and clear the recorded
                // name, so the next field with a tip is shown fresh.
                HideTPField();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Splits the text on Environment.NewLine and cuts each line into chunks of at most 100
        /// characters, one per output line. A 250-character line runs i = 0..2, giving 100, 100 and
        /// 50 characters. A line of exactly 200 also runs i = 0..2 and adds an empty third line,
        /// and an empty line yields one empty line; the result always ends with a newline.
        /// </summary>
        public string CutToolTip(string tiptxt)
        {            
            int k = 100;        
            System.Text.StringBuilder sb=new StringBuilder();
            var lines= tiptxt.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None);
            int t = 0;
            foreach(string line in lines)
                for (int i = 0; i < line.Length / k + 1; i++)
                {
                    t = line.Length - i * k;                    
                    sb.AppendLine(line.Substring(i * k, (t > k) ? k : t));
                }                                    
            return sb.ToString();            
        }
        private void ShowTPField(string fieldname, string tiptxt, Point location)
        {
            // tpField.Tag records which field the tip belongs to; CheckShowToolTip compares
            // against it, while the visible tip itself comes from tpMgr.
            tpField.Tag = fieldname;            
            Infragistics.Win.UltraWinToolTip.UltraToolTipInfo ti = new Infragistics.Win.UltraWinToolTip.UltraToolTipInfo(tiptxt, Infragistics.Win.ToolTipImage.Info, string.Empty, Infragistics.Win.DefaultableBoolean.True);
            tpMgr.SetUltraToolTip(_Adapter.TextControl, ti);
            tpMgr.ShowToolTip(_Adapter.TextControl, location);
        }

        private void HideTPField()
        {
            tpMgr.HideToolTip();
            // The manager is also disabled here, not just hidden.
            tpMgr.Enabled = false;
            tpField.Tag = null;
        }

        /// <summary>
        /// Внутренняя обработка события измения масштаба
        /// </summary>
        /// <param name="e"></param>
        public void OnZoomed(EventArgs e)
        {            
            // Clamps the adapter's zoom into the trackbar range before assigning it. With the
            // 10..200 range set in OnParentChanged, a zoom of 250 shows as 200 and a zoom of 5 as
            // 10.
            if (_ZoomControlEnabled)
            {                
                tbZoom.Value = Math.Max(tbZoom.MinValue, Math.Min(tbZoom.MaxValue, (int)_Adapter.ZoomFactor));                                
            }
            // Runs on every zoom change, whether or not the trackbar is enabled, re-applying input
            // setup for the active field.
            SetInputForTextField(_ActiveTxtField, false);
        }
        /// <summary>
        /// Флаг указывает что произошли изменения по соостоянию
        /// запрос идет из вне
        /// </summary>
        public bool TxTextFieldChanged
        {
            get
            {
                return _TxTextFieldChanged;
            }
            set
            {
                _TxTextFieldChanged = value;
            }
        }
        /// <summary>
        /// Устанавливаем текущий масштаб
        /// </summary>
        public int Zoom
        {
            get { return (int)_Adapter.ZoomFactor; }
            set
            {
                // The adapter gets the raw value and the trackbar the clamped one. If
                // tbZoom_ValueChanged is attached and fires, an out-of-range request is applied
                // again at the clamped value, e.g. 300 becomes 200.
                _Adapter.ZoomFactor = value;                
                tbZoom.Value = Math.Max(tbZoom.MinValue, Math.Min(tbZoom.MaxValue, value));
            }
        }


        /// <summary>
        /// Внутрення обработка события присоединения к родителю
        /// В ней производим поиск требуемых элементов
        /// </summary>
        /// <param name="e"></param>
        public void OnParentChanged(EventArgs e)
        {
            // Walks up the parent chain. The first ancestor whose type name contains "UCDoc"
            // enables the trackbar, gives it to a Ctx context, sets the range 10..200 and hooks
            // its mouse and value events.
            if (_Adapter.TextControl.Parent != null)
            {
                Control cp = _Adapter.TextControl.Parent;
                do
                {
                    if (cp.GetType().Name.Contains("UCDoc"))
                    {
                        _ZoomControlEnabled = true;
                        if (_Ctx is ZvitShared.Helpers.Ctx)
                        {
                            (_Ctx as ZvitShared.Helpers.Ctx).SetZoomCtrl(tbZoom);
                            (_Ctx as ZvitShared.Helpers.Ctx).SetZoomVisible(true);
                        }

                        tbZoom.MinValue = 10;
                        tbZoom.MaxValue = 200;
                        tbZoom.ValueChanged += new EventHandler(tbZoom_ValueChanged);
                        tbZoom.MouseUp += new MouseEventHandler(tbZoom_MouseUp);
                        tbZoom.MouseDown += new MouseEventHandler(tbZoom_MouseDown);

                        // Base parent-change handling runs exactly once on every path: here on
                        // early return, or at the end of the method.
                        _Adapter.OnParentChangedBase(e);
                        return;
                    }
                    cp = cp.Parent;

                } while (cp != null);
                // No "UCDoc" ancestor: the trackbar is pushed back and hidden and
                // _ZoomControlEnabled stays as it was.
                tbZoom.SendToBack();
                tbZoom.Hide();
            }
            _Adapter.OnParentChangedBase(e);
        }
		
		private void tbZoom_MouseUp(object sender, MouseEventArgs e)
        {
            _ZoomMouseDown = false;
            // Value changes during the drag were ignored, so the final trackbar value is applied
            // here by calling the handler directly.
            tbZoom_ValueChanged(null, null);
        }
		
		private void tbZoom_MouseDown(object sender, MouseEventArgs e)
        {
            _ZoomMouseDown = true;
        }

        private void tbZoom_ValueChanged(object sender, EventArgs e)
        {
            if (!_ZoomMouseDown)
                _Adapter.ZoomFactor = tbZoom.Value;
        }

        public bool AllowNegativeValue
        {
            get { return _AllowNegativeValue; }
            set { _AllowNegativeValue = value; }
        }

        public event SelectedTxtEdChangedEventHandler SelectedTxtEdChanged
        {
            add { _SelectedTxtEdChanged += value; }
            remove { if (_SelectedTxtEdChanged != null) { _SelectedTxtEdChanged -= value; } }
        }

        #endregion Public Fileds

        #region Constructor - destructor

        public InputTxTextControl(CtxBase context, ITXControlAdapter adapter, ZDocumentImplData docImplData)

        {
            if (docImplData == null)
            {
                return;
            }
            Init(context, adapter, docImplData);
        }
        #endregion

        #region Public methods
        #region Flags
        public bool IsHiddenFieldsProcessing
        {
            get { return _IsHiddenFieldsProcessing; }
            set { _IsHiddenFieldsProcessing = value; }
        }

        public bool FillHiddenFieldsMapping
        {
            get { return _FillHiddenFiledsMapping; }
            set { _FillHiddenFiledsMapping = value; }
        }

        public Dictionary<int, string> HiddenFieldsMapping { get { return _HiddenFieldsMapping; } }
        #endregion
        public RTFDocSignImageClient SignImageMan { get { return _ImageSetter; } }

        /// <summary>
        /// With inc true, increments and reports whether the lock was already held; otherwise only
        /// queries it. From 0, calling with true returns false and leaves 1; a second such call
        /// returns true and leaves 2.
        /// </summary>
        public bool ProcDynRowsLock(bool inc = false)
        {
            if (inc)
                return _ProcessWithDynamicRowsLock++ > 0;
            return _ProcessWithDynamicRowsLock > 0;
        }

        private void ProcDynRowsUnlock()
        {
            // Clamped at zero so surplus unlocks cannot leave a negative count that would make the
            // next locking call report false after several increments.
            _ProcessWithDynamicRowsLock--;
            if (_ProcessWithDynamicRowsLock < 0)
                _ProcessWithDynamicRowsLock = 0;
        }

        public int PrDpi
        {
            get
            {
                // Measured once as the horizontal DPI of a Graphics over a new 1x1 bitmap, then
                // reused from prDpi.
                if (!prDpi.HasValue)
                {
                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(new System.Drawing.Bitmap(1, 1));
                    prDpi = (int)g.DpiX;
                    g.Dispose();
                }
                return prDpi.Value;
            }
        }

        public DMF.Document.RTFDocument DocImpl
        {
            get
            {
                if (_DocImplData != null)
                    return _DocImplData.GetDocumentInstance() as DMF.Document.RTFDocument;
                return null;
            }
        }

        public bool ImagesUpdated
        {
            get { return _ImagesUpdated; }
            set { _ImagesUpdated = value; }
        }

        private void SetFirmFldsCorr()
        {
            // Without this guard a second call would throw, because Dictionary.Add rejects keys
            // that are already present.
            if (_FirmFieldsCorr.Count > 0)
                return;
            _FirmFieldsCorr.Add("SIDE_CDADR_K", "FIRM_ADR");
            _FirmFieldsCorr.Add("SIDE_MFO_K", "FIRM_CDBANK");
            _FirmFieldsCorr.Add("SIDE_BANK_K", "FIRM_NMBANK");
            _FirmFieldsCorr.Add("SIDE_CDSHR_K", "FIRM_RS");
            _FirmFieldsCorr.Add("SIDE_CD_K", "FIRM_NAME");
            _FirmFieldsCorr.Add("SIDE_EDRPOU_K", "FIRM_EDRPOU");
            _FirmFieldsCorr.Add("SIDE_CDINDTAXNUM_K", "FIRM_INN");
            _FirmFieldsCorr.Add("SIDE_CODENDS_K", "FIRM_SPRNDS");
            _FirmFieldsCorr.Add("SIDE_TEL_K", "FIRM_TELEFON");
            _FirmFieldsCorr.Add("SIDE_EMAILORG_K", "FIRM_EMAILORG");
            _FirmFieldsCorr.Add("SIDE_DEPT_K", "DEPT");
            _FirmFieldsCorr.Add("SPR1_INDTAXNUM", "FIRM_INN");
            _FirmFieldsCorr.Add("SPR1_ACCNUM", "FIRM_RS");
            _FirmFieldsCorr.Add("SPR1_ADR", "FIRM_ADR");
        }

		public void Init(CtxBase context, ITXControlAdapter adapter, ZDocumentImplData docImplData)
        {
           
            _Adapter = adapter;
            // The adapter gets its controller before anything else in Init touches it.
            _Adapter.Controller = this;
            
            // InitializeComponent runs only when Export is false; from the constructor Export
            // still holds its default false.
            if (!Export)
            {
                InitializeComponent();
            }
            _Ctx = context;
            _TxtFieldMapping = new SortedDictionary<string, TxFieldMapInfo>();
            _DocFieldsMapping = new Dictionary<string, string>();
            //Здесь хранится ссылка на отсортированный список полей по их местоположенью
            _TxtFieldSortedListByPos = new List<String>();
            _ChangedTxtFieldByScript = new Dictionary<TextField, TxFieldMapInfo>();
            _DynBuildTableMapping = new Dictionary<string, DynTableBuildParams>();
            _DynCellTemplateInfoListMapping = new Dictionary<string, DynamicCellTemplateInfoList>();

            _DocImplData = docImplData;

            // Built from the current Export flag, the template's null-format settings and the
            // document's "um_digit" attribute; the explicit cast throws if the instance is not a
            // Document.
            _Formatter = new ZvitShared.Helpers.DocValueFormatter(Export,_DocImplData.FTmpl.AllNullFormatedValue, _DocImplData.FTmpl.NullFormatedValue, 
                ((DMF.Document.Document)_DocImplData.GetDocumentInstance()).GetAttribute("um_digit"));
            _Adapter.CreateControl();

            _Adapter.Dock = DockStyle.Fill;
            if (docImplData.ReadOnly)
            {
                _TextFieldEditMode = TextFieldEditMode.TextFieldReadOnly;
                _Adapter.EditMode = EditMode.ReadAndSelect;
            }
            else
            {
                _TextFieldEditMode = TextFieldEditMode.TextFieldEdit;
                _Adapter.EditMode = EditMode.Edit;
            }
            _DBCellEditBackColor = System.Drawing.Color.PapayaWhip;
            _DBCellReadOnlyBackColor = _Adapter.TextBackColor;
            _DBCellInputEditBackColor = System.Drawing.Color.Honeydew;
            _Adapter.ViewMode = ViewMode.NormalOufOfMargins;
            if (_Adapter.TextControl != null)
            {
                _Adapter.TextControl.ScrollBars = ScrollBars.None;
                _Adapter.TextControl.FieldCursor = System.Windows.Forms.Cursors.Hand;
                _Adapter.TextControl.Cursor = System.Windows.Forms.Cursors.Default;
                // The text control starts hidden and its scroll bars are turned off.
                _Adapter.TextControl.Visible = false;
                _Adapter.DisplayColors.DesktopColor = System.Drawing.Color.FromArgb(227, 233, 239);
            }

            _Adapter.AllowDrag = false;
            _Adapter.AllowDrop = false;
            _Adapter.AcceptsTab = false;
            if (_Adapter.TextControl != null)
            {
                // A 16x16 "..." button placed on the text control and created hidden; clicks go to
                // BtDic_Click.
                _BtDic = new System.Windows.Forms.Button();
                _BtDic.AutoEllipsis = true;
                _BtDic.FlatStyle = System.Windows.Forms.FlatStyle.System;
                _BtDic.Font = new System.Drawing.Font("Arial", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                _BtDic.Margin = new System.Windows.Forms.Padding(0);
                _BtDic.Name = "btDic";
                _BtDic.Size = new Size(16, 16);
                _BtDic.Text = "...";
                _BtDic.UseVisualStyleBackColor = true;
                _BtDic.Width = _BtDic.Height;
                _BtDic.Click += new System.EventHandler(BtDic_Click);
                _BtDic.Parent = _Adapter.TextControl;
                _BtDic.Hide();

                // Add and delete row buttons share one Paint and one Click handler;
                // _BtAddDelRow_Paint tells them apart by Name.
                _BtAddRow = new Button();
                _BtAddRow.BackColor = this._DBCellEditBackColor;

                _BtAddRow.Cursor = Cursors.Hand;
                _BtAddRow.Margin = new System.Windows.Forms.Padding(0);
                _BtAddRow.Name = "btAddRow";
                _BtAddRow.Size = new Size(16, 16);
                _BtAddRow.Width = _BtAddRow.Height;
                _BtAddRow.Paint += new PaintEventHandler(_BtAddDelRow_Paint);
                _BtAddRow.Click += new System.EventHandler(BtAddDel_Click);
                _BtAddRow.Parent = _Adapter.TextControl;
                _BtAddRow.Hide();


                _BtDelRow = new Button();
                _BtDelRow.BackColor = this._DBCellEditBackColor;

                _BtDelRow.Cursor = Cursors.Hand;
                _BtDelRow.Margin = new System.Windows.Forms.Padding(0);
                _BtDelRow.Name = "btDelRow";
                _BtDelRow.Size = new Size(16, 16);
                _BtDelRow.Width = _BtDelRow.Height;
                _BtDelRow.Paint += new PaintEventHandler(_BtAddDelRow_Paint);
                _BtDelRow.Click += new System.EventHandler(BtAddDel_Click);
                _BtDelRow.Parent = _Adapter.TextControl;
                _BtDelRow.Hide();


                // Button tooltips and their hover handlers are wired only when the tooltip manager
                // exists.
                if (tpMgr != null)
                {
                    tpMgr.GetUltraToolTip(this._BtAddRow).ToolTipText = RTFDocRes.ToolTipAddRow;
                    tpMgr.GetUltraToolTip(this._BtDelRow).ToolTipText = RTFDocRes.ToolTipDelRow;
                    _BtAddRow.MouseEnter += new EventHandler(Bt_MouseEnter);
                    _BtAddRow.MouseLeave += new EventHandler(Bt_MouseLeave);
                    _BtDelRow.MouseEnter += new EventHandler(Bt_MouseEnter);
                    _BtDelRow.MouseLeave += new EventHandler(Bt_MouseLeave);
                }
            }

            _Adapter.HypertextLinkClicked +=new HypertextLinkEventHandler(InputTxTextControl_HypertextLinkClicked);
            if (_Adapter.TextControl != null)
                _Adapter.TextControl.BringToFront();

            // Created last, after the mapping and adapter are set, and given the DPI from PrDpi.
            _ImageSetter = new RTFDocSignImageClient(_Ctx, _TxtFieldMapping, _Adapter, _DocImplData, false,0);
            _ImageSetter.SetDpi(PrDpi);
            SetFirmFldsCorr();
        }
        void InputTxTextControl_HypertextLinkClicked(object sender, HypertextLinkEventArgs e)
        {
            string target = e.HypertextLink.Target;
            if (target == "") return;
            if (!target.StartsWith("http")
                && !target.StartsWith("ftp")
                && !target.StartsWith("mailto"))
            {
                target = "http://" + target;
            }
            Utils.GetBrowserProcessObject(target).Start();
           
        }

        private void Bt_MouseEnter(object sender, EventArgs e)
        {
            tpMgr.ShowToolTip((Control)sender);
        }

        private void Bt_MouseLeave(object sender, EventArgs e)
        {
            tpMgr.HideToolTip();
        }
        void _BtAddDelRow_Paint(object sender, PaintEventArgs e)
        {
            // Both buttons draw a horizontal stroke, and the add button adds a vertical one to
            // make a plus. The inset is 3 below zoom 90, else 6, and the pen is 2 wide above zoom
            // 120, else 0.5. For a 16x16 clip at zoom 100 the rectangle shrinks to 4x4 at (6,6):
            // the stroke runs from (6,8) to (10,8) and the vertical from (8,6) to (8,10).
            int zoom = _Adapter.ZoomFactor;
            Rectangle r = e.ClipRectangle;
            r.Inflate(zoom < 90 ? -3 : -6, zoom < 90 ? -3 : -6);
            using (System.Drawing.Pen p = new Pen(Color.Black, (zoom > 120) ? 2 : 0.5F))
            {
                e.Graphics.DrawLine(p, r.Left, r.Top + r.Height / 2, r.Right, r.Top + r.Height / 2);
                if ((sender as Button).Name == _BtAddRow.Name)
                    e.Graphics.DrawLine(p, r.Left + r.Height / 2, r.Top, r.Left + r.Height / 2, r.Bottom);
            }
        }


        string CharCode
        {
            get
            {
                // Read once from the first RDCARD row; an empty table, a null CHARCODE or a
                // template that is not ZRTFTemplateImplData all cache an empty string.
                if (_CharCode == null)
                {
                    ZRTFTemplateImplData localTmplData = _DocImplData.FTmpl as ZRTFTemplateImplData;
                    if (localTmplData != null)
                    {
                        if (localTmplData.TmplDS.RDCARD.Count > 0)
                            _CharCode = localTmplData.TmplDS.RDCARD[0].IsCHARCODENull() ? "" : localTmplData.TmplDS.RDCARD[0].CHARCODE;
                        if (_CharCode == null)
                            _CharCode = string.Empty;
                    }
                    else
                        _CharCode = string.Empty;

                }
                return _CharCode;
            }
        }
        string DocName
        {
            get
            {
                // Same lazy pattern over the first RDTEMPLATE row's NAME, caching an empty string
                // when it is unavailable.
                if (_DocName == null)
                {
                    ZRTFTemplateImplData localTmplData = _DocImplData.FTmpl as ZRTFTemplateImplData;
                    if (localTmplData != null)
                    {
                        if (localTmplData.TmplDS.RDTEMPLATE.Count > 0)
                            _DocName = localTmplData.TmplDS.RDTEMPLATE[0].IsNAMENull() ? "" : localTmplData.TmplDS.RDTEMPLATE[0].NAME;
                        if (_DocName == null)
                            _DocName = string.Empty;
                    }
                    else
                        _DocName = string.Empty;
                }
                return _DocName;
            }
        }
        #endregion

        #region private methods
                
        /// <summary>
        /// Rewrites cells in rows startRow to startRow + destRows - 1 and every column, 1-based,
        /// skipping cells whose Length is -1. Each [name] is resolved through
        /// table.GetPropertyByName. A known name adds a "|{MCK}@{index}|" token, with a zero-width
        /// space before each token after the first, and the tokens replace the cell text. When
        /// enableOdd is set and the text both starts and ends with "/", the original text is kept
        /// and the tokens are appended after it.
        /// </summary>
        private void LoadProperties(int startRow, int destRows, TXTextControl.Table tab, IDocumentTable table,bool enableOdd)
        {
            for (int i = startRow; i < startRow + destRows; i++)
            {
                for (int j = 1; j <= tab.Columns.Count; j++)
                {
                    // cs and ce restart at zero for every cell.
                    int cs = 0, ce = 0;
                    TableCell cel = tab.Cells.GetItem(i, j);
                    if (cel.Length != -1)
                    {
                        String txt = cel.Text;
                        string oddTxt = null;
                        // The selection is moved to the cell so that whatever TextFields.GetItem()
                        // returns for it can be removed before the cell text is replaced.
                        _Adapter.Selection.Start = cel.Start - 1;
                        bool odd = enableOdd && txt.StartsWith("/") && txt.EndsWith("/");
                        if (odd)
                        {
                            oddTxt = txt;
                        }
                        while (true)
                        {
                            // Both searches start from ce, the position after the last closing
                            // bracket. For "[A] [B]" the first pass finds 0 and 2, giving "A". ce
                            // then becomes 3, and the next pass finds 4 and 6, giving "B".
                            cs = txt.IndexOf('[', ce);
                            ce = txt.IndexOf(']', ce);
                            if ((cs >= 0) && (ce >= 0))
                            {
                                _Adapter.Selection.Length = ce;
                                TextField tf = _Adapter.TextFields.GetItem();
                                if (tf != null) _Adapter.TextFields.Remove(tf);
                                #region Ищем параметр в таблице
                                string colName = txt.Substring(cs + 1, ce - cs - 1);
                                DMF.Document.MetaInfo.PropertyInfo prop = table.GetPropertyByName(colName);
                                // A bracketed name with no matching column adds no token; ce moves
                                // past its bracket and the scan continues.
                                if (prop == null) { ce++; continue; }
                                #endregion
                                if (oddTxt == null)
                                {
                                    oddTxt = string.Format("|{0}@{1}|", MCK, prop.Index);
                                }
                                else
                                {
                                    oddTxt += "\u200B"+ string.Format("|{0}@{1}|", MCK, prop.Index);
                                }
                            }
                            // Stepping past the closing bracket moves the scan on. Once no ']'
                            // remains, ce is -1 and the loop ends, even if a '[' was still found.
                            if (ce >= 0) ce++;
                            if (ce < 0) break;
                        }
                        cel.Text = oddTxt;
                    }
                }
            }
        }

        #endregion
        
    }
}
