/*
 * Links one document field value, given by its row, property and index, to a TX text field and
 * optional text frame, and derives a table name, row index and string key from that link.
 */
using DMF.Document.MetaInfo;
using TXTextControl;
using DMF.Document.Data;

namespace ZvitShared.TextControl
{
    public class TxFieldMapInfo
    {
        private long _FieldIndex;
        private AbstractDocumentRow _RefRow;
        private PropertyInfo _RefPropInfo;
        private int _TxtTextFieldID = -1;
        private int _TxtFrameID = -1;
        private TextFrame _TxtFrame;
        private TextField _TxtTextField;
        public int PosInSortedList;

        /// <summary>
        /// A null frame id leaves TxtFrameID at -1.
        /// </summary>
        public TxFieldMapInfo(AbstractDocumentRow refRow, PropertyInfo refPropInfo, long index, int txtTextFieldID, int? txtFrameID)
        {
            _RefRow = refRow;
            _RefPropInfo = refPropInfo;
            _FieldIndex = index;
            _TxtTextFieldID = txtTextFieldID;
            if (txtFrameID.HasValue)
                _TxtFrameID = txtFrameID.Value;
        }

        /// <summary>
        /// Passes the ids to the shorter constructor, then attaches the frame and field objects.
        /// </summary>
        public TxFieldMapInfo(AbstractDocumentRow refRow, PropertyInfo refPropInfo, long index, int txtTextFieldID, int? txtFrameID, TextFrame txtFrame, TextField txtField)
            : this(refRow, refPropInfo, index, txtTextFieldID, txtFrameID)
        {
            TxtFrame = txtFrame;
            _TxtTextField = txtField;
        }

        public AbstractDocumentRow RefRow { get { return _RefRow; } }
        public PropertyInfo RefPropInfo { get { return _RefPropInfo; } }
        public int TxtTextFieldID { get { return _TxtTextFieldID; } }
        public int TxtFrameID { get { return _TxtFrameID; } }
        public TextFrame TxtFrame { get { return _TxtFrame; } set { _TxtFrame = value; } }
        public TextField TxtTextField { get { return _TxtTextField; } set { _TxtTextField = value; } }
        /// <summary>
        /// Joins table name, field name and index, so a field Sum at index 3 in a row with no table
        /// gives "MAINSum_3".
        /// </summary>
        public string GetUniqueStrKey()
        {
            return TableName + FieldName + "_" + _FieldIndex.ToString();
        }

        /// <summary>
        /// A row with no document table is named MAIN.
        /// </summary>
        public string TableName
        {
            get
            {
                string tableName = "MAIN";
                if (_RefRow.DocumentTable != null)
                    tableName = _RefRow.DocumentTable.Name;
                return tableName;
            }
        }

        /// <summary>
        /// Rows outside any document table report 0, matching the MAIN table name.
        /// </summary>
        public int RowIndex
        {
            get
            {
                if (_RefRow.DocumentTable != null)
                    return _RefRow.RowIndex;
                return 0;
            }
        }

        public string FieldName { get { return _RefPropInfo.Name; } }
    }
}
