/*
 * Declares the contracts between a TX Text Control editor and the logic that drives it.
 * ITXControlAdapter wraps the editor surface (text, fields, tables, sections, undo, load and save,
 * layout and input hooks), and ITXController receives an adapter through Init and exposes it again
 * through Adapter, so each side reaches the other only through these interfaces. ISectionView
 * reports its work through the Action event with SectionOperKind values, and the controller raises
 * SelectedTxtEdChanged. The remaining enums give fixed integer codes for field edit modes and tree
 * node kinds.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TXTextControl;
using DMF.Document;
using DMF.Client;
using System.Drawing;
using DMF.Document.MetaInfo;

namespace ZvitShared.TextControl {
    /// <summary>
    /// Tables are added by name and integer id, but GetTable returns only an int, so callers work
    /// with the id; properties go in and out as a string-keyed dictionary.
    /// </summary>
    public interface ISectionView {
        event SectionOperHandler Action;

        void AddTable(string name, int id);
        int GetTable();

        Dictionary<string, TypeProperty> GetProperties();
        void SetProperties(Dictionary<string, TypeProperty> props);

        void SetSummariesContent(Dictionary<int, DocumentSummariesContent> summTabContent);
    }

    /// <summary>
    /// Carries only the operation kind, with no sender or data, so a handler has to fetch anything
    /// else itself, for example through GetTable or GetProperties.
    /// </summary>
    public delegate void SectionOperHandler(SectionOperKind operKind);

    /// <summary>
    /// Numbered from 1, so default(SectionOperKind), which is 0, matches none of the named members.
    /// </summary>
    public enum SectionOperKind : int {
        InitTables = 1,
        SetTable = 2,
        PostChanges = 3
    }

    /// <summary>
    /// Для доступа к контроллеру, без привязки к
    /// конкретной реализации
    /// </summary>
    public interface ITXControlAdapter
    {
        /// <summary>
        /// Points at the controller, while the controller's Adapter points back here;
        /// ITXController.Init is where the controller is given its adapter.
        /// </summary>
        ITXController Controller { get; set; }
        int ZoomFactor { get; set; }
        EditMode EditMode { get; set; }
        ViewMode ViewMode { get; set; }
        Color TextBackColor { get; set; }
        TXTextControl.TextControl.Colors DisplayColors { get; set; }
        bool AllowDrag { get; set; }
        bool AcceptsTab { get; set; }
        TXTextControl.TextControl TextControl { get; set; }
        Selection Selection { get; }
        TextFieldCollection TextFields { get; }
        TextFrameCollection TextFrames { get; }
        SectionCollection Sections { get; }
        TableCollection Tables { get; }
        void Load(string report, StringStreamType stringStreamType);
        System.Drawing.Point ScrollLocation { get; set; }
        InputPosition InputPosition { get; set; }
        void Select(int startCell, int p);
        ImageCollection Images { get; }
        PageCollection GetPages();
        void ClearUndo();
        LineCollection Lines { get; }
        bool CanUndo { get; }
        void Undo();
        /// <summary>
        /// The Base-suffixed members take the same parameters as OnInputPositionChanged,
        /// FromWndProc, OnParentChanged and ProcessCmdKey on ITXController.
        /// </summary>
        void OnInputPositionChangedBase(EventArgs e);
        void WndProcBase(ref Message message);
        DocumentTargetCollection DocumentTargets { get; }
        void ResetContents();
        System.Drawing.Graphics CreateGraphics();
        event HypertextLinkEventHandler HypertextLinkClicked;
        int Pages { get; }
        /// <summary>
        /// Returns the document through an out string in the format chosen by StringStreamType, the
        /// counterpart of Load.
        /// </summary>
        void Save(out string rtfData, StringStreamType stringStreamType);
        bool AllowDrop { get; set; }
        void Refresh();
        string Text { get; }
        /// <summary>
        /// Nullable, so null is a valid value that is distinct from every Color.
        /// </summary>
        Color? ForeColor { get; set; }
        void ResumeLayout();
        void SuspendLayout();
        void ResumeLayout(bool performLayout);
        void OnParentChangedBase(EventArgs e);
        void CreateControl();
        DockStyle Dock { get; set; }
        bool ProcessCmdKeyBase(ref Message msg, Keys keyData);
        void Update();
        void Clear();
        bool Focus();
    }

    public interface ITXController {
        void Init(ZvitInterface.CtxBase context, ITXControlAdapter adapter, ZvitInterface.ZDocumentImplData docImplData);
        void OnZoomed(EventArgs e);
        bool OnTableFormatChanged(TXTextControl.TableEventArgs e);
        bool TxTextFieldChanged { get; set; }
        bool OnTextFieldChanged(TXTextControl.TextFieldEventArgs e);
        void OnInputPositionChanged(EventArgs e);
        void FromWndProc(ref Message message);
        SortedDictionary<string, TxFieldMapInfo> TxtFieldMapping { get; }
        bool CheckShowToolTip(MouseEventArgs e);
        void OnParentChanged(EventArgs e);
        bool ProcessCmdKey(ref Message msg, Keys keyData);
        void InitializeComponent();
        void BuildReport();
        void SetInputFocus();
        int PrDpi { get; }
        int Zoom { get; set; }
        bool ImagesUpdated { get; set; }
        RTFDocument DocImpl { get; }
        bool StoreData();
        void SetForPrint(bool isSet);
        void SetHiddenOnPrintCellsState(bool hide);
        void SetVisibleFields(bool visible);
        RTFDocSignImageClient SignImageMan { get; }
        void InsertNewDocTableRow();
        void DeleteDocTableRow();
        bool FillHiddenFieldsMapping { get; set; }
        void TempBreakSigns(bool p);
        void UpdateGraphStamps();
        bool ReadOnly { get; set; }
        void BuildedReportPostproc();
        Dictionary<TXTextControl.TextField, PropertyXInfo> GetPropDictionary { get; }
        void ResetActiveDocTarget();
        Dictionary<int, string> HiddenFieldsMapping { get; }
        event SelectedTxtEdChangedEventHandler SelectedTxtEdChanged;
        void SetActiveDocTarget(TXTextControl.DocumentTarget docTarget);
        bool SetTxTextFocus(string tableName, string fieldName, int line);
        bool Export { get; set; }
        ITXControlAdapter Adapter { get; }
    }

    public delegate void SelectedTxtEdChangedEventHandler(object sender, SelectedTxtEdEventArgs args);

    /// <summary>
    /// TextFieldReadOnly is 0 and the rest follow implicitly: TextFieldEdit 1, Disable 2, None 3.
    /// </summary>
    public enum TextFieldEditMode : int { TextFieldReadOnly = 0, TextFieldEdit, Disable, None };

    /// <summary>
    /// Members come in Group and Field pairs with implicit values 0 to 11, so each group kind is
    /// even and the field kind after it is one higher; for example SprGroup is 2 and SprField is 3.
    /// </summary>
    public enum RTFTreeNodeKind {
        SimpleGroup, SimpleField, SprGroup, SprField, TableGroup, TableField,
        ModuleGroup, ModuleField, SysGroup, SysField, ImgGroup, ImgField
    }

}
