/*
 * Carries the state of the current selection in a text editor to event handlers. It holds whether
 * a row may be added or deleted, whether a dictionary can be shown, the names of the field and
 * table, and optionally a DocumentTarget. Values are fixed at construction and exposed through
 * read-only properties.
 */
using System;
using TXTextControl;

namespace ZvitShared.TextControl
{
    public class SelectedTxtEdEventArgs : EventArgs
    {
        private bool _EnableAddRow;
        private bool _EnableDeleteRow;
        private bool _EnableShowSpr;
        private string _FieldName;
        private string _TableName;
        private DocumentTarget _DocTarget;

        public SelectedTxtEdEventArgs(bool enableAddRow, bool enableDeleteRow, bool enableShowSpr, string fieldName, string tableName)
        {
            _EnableAddRow = enableAddRow;
            _EnableDeleteRow = enableDeleteRow;
            _EnableShowSpr = enableShowSpr;
            _FieldName = fieldName;
            _TableName = tableName;
        }

        /// <summary>
        /// Delegates the shared fields to the five-argument constructor and then sets only the
        /// target.
        /// </summary>
        public SelectedTxtEdEventArgs(bool enableAddRow, bool enableDeleteRow, bool enableShowSpr, string fieldName, string tableName, DocumentTarget docTarget) 
            : this(enableAddRow, enableDeleteRow, enableShowSpr, fieldName, tableName)
        {
            _DocTarget = docTarget;
        }

        public bool EnableAddRow
        {
            get { return _EnableAddRow; }
        }

        public bool EnableDeleteRow
        {
            get { return _EnableDeleteRow; }
        }

        public bool EnableShowSpr
        {
            get { return _EnableShowSpr; }
        }

        public string FieldName
        {
            get { return _FieldName; }
        }

        public string TableName
        {
            get { return _TableName; }
        }

        /// <summary>
        /// Stays at its default value when the five-argument constructor was used.
        /// </summary>
        public DocumentTarget DocTarget
        {
            get { return _DocTarget; }
        }
    }
}
