using DMF.Document;
using DMF.Document.MetaInfo;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TXTextControl;
using static ZvitData.PctDS;
using static ZvitInterface.ObjHelper;
using ZvitInterface.RTFDoc;
using ZvitInterface.Utl;
using ZvitShared.AutomaticProcessing.Settings;

namespace ZvitShared.TextControl
{
    /// <summary>
    /// Helper class for text control and foraration library functionality
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// String numerical formatted
        /// </summary>
        public const string IS_NUMSTR = "isnumsrt";

        /// <summary>
        /// HighPrecision - fractional part of string numerical
        /// </summary>
        public const string HIGHTP_RECISION = "hightprec";

        /// <summary>
        /// Enable triads - integer part of string numerical
        /// </summary>
        public const string ENABLE_TRIADS = "triads";

        /// <summary>
        /// Enable negative format
        /// </summary>
        public const string ENABLE_NEGATIVE_FRMT = "negfrmt";

        /// <summary>
        /// Floating types format
        /// </summary>
        public const string FLOAT_FRMT = "floatfrmt";

        /// <summary>
        /// Indicates the document is from the electronic form
        /// </summary>
        public const string IN_EFORM = "ineform";

        /// <summary>
        /// Table identificator attribute
        /// </summary>
        public const string TABLE_ID = "tableid";

        /// <summary>
        /// Hidden attribute
        /// </summary>
        public const string HIDDEN = "hidden";

        /// <summary>
        /// Element type attribute
        /// </summary>
        public const string ETYPE = "etype";

        /// <summary>
        /// Tag for visible/unvisible value text for double click event
        /// </summary>
        public const string VISIBLE = "visible";
        
        /// <summary>
        /// Digit and fractional part separator
        /// </summary>
        public const string CFG_SPLITTER = "splitter";

        /// <summary>
        /// Value of previous RowIndex
        /// </summary>
        public const string PREV_GRP_INDX = "prevgrpindx";

        /// <summary>
        /// Field list attr for oppLink fields
        /// </summary>
        public const string OP_LINKS_FIELD_LIST = "oplfieldsl";

        /// <summary>
        /// Droped option of DDL
        /// </summary>
        public const string DROP_DOWN_LIST = "dropdownlist";

        /// <summary>
        /// Digit separator
        /// </summary>
        public const string DIGITS_SEP = "digitseparator";

        /// <summary>
        /// Floating separator
        /// </summary>
        public const string FLOAT_SEP = "floatSprType";

        /// <summary>
        /// Typre of decimal string
        /// </summary>
        public const string NUMSTR_TYPE = "decimalStrType";

        /// <summary>
        /// The integer string descriptor
        /// </summary>
        public const string INTSTR_DESCRIPTOR = "intstr";

        /// <summary>
        /// Tooltip descriptor for properties table
        /// </summary>
        public const string TOOLTIP_DESCRIPTOR = "tooltip";

        /// <summary>
        /// OddView name for TXTextControl.Tables
        /// </summary>
        public const string TABLE_ODD_VIEW = "OddView";

        /// <summary>
        /// USC regulation char code
        /// </summary>
        public const string USCREGULATIONCHARCODE = "Reg_15";

        /// <summary>
        /// UKR regulation char code
        /// </summary>
        public const string UKRREGULATIONCHARCODE = "Reg_16";

        /// <summary>
        /// Empty paragraph
        /// </summary>
        public const string EMPTY_PARAGRAPH = "   ";

        /// <summary>
        /// Formatted SPRNAME
        /// </summary>
        public const string FORMAT_SPRNAME = "{0} ({1})";

        /// <summary>
        /// Splitter
        /// </summary>
        public const char SEP = ';';

        /// <summary>
        /// Numerical string language
        /// </summary>
        public const string NUMSTR_LANG = "decimalStrLang";

        /// <summary>
        /// _HBPCTypeTable
        /// </summary>
        private static HBPCTTYPDataTable _HBPCTypeTable;

        /// <summary>
        /// _HBOpTypeTable
        /// </summary>
        private static HBOPTYPDataTable _HBOpTypeTable;

        /// <summary>
        /// _HBOpIntervalTypeTable
        /// </summary>
        private static HBOPINTERVALTYPDataTable _HBOpIntervalTypeTable;

        /// <summary>
        /// Return default browser path
        /// </summary>
        /// <returns>Information string about default browser</returns>
        public static string GetDefaultBrowser()
        {
            // получаем из реестра внешние протоколы по умолчанию
            string name;
            // тут имя ключа в HKEY_CLASSES_ROOT
            const string userChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
            // Tries the per-user http choice first, then the per-user and machine-wide
            // StartMenuInternet default clients, and finally falls back to "iexplore".
            using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(userChoice))
            {
                object progId = null;
                if (userChoiceKey != null)
                {
                    progId = userChoiceKey.GetValue("ProgID");
                    if (progId == null)
                    {
                        // The user choice key exists but has no ProgID value, so the IE.HTTP
                        // program id is looked up instead.
                        name = "IE.HTTP";
                    }
                    else
                    {
                        name = progId.ToString();
                    }
                    // прогИд указывает, где храняться остальные параметры протокола 
                    string item = name + @"\shell\open\command";
                    using (RegistryKey cmnd = Registry.ClassesRoot.OpenSubKey(item))
                    {
                        string result;
                        if (cmnd != null && ZvitInterface.Utl.TextUtil.GetExeFullPath(cmnd.GetValue(null, string.Empty).ToString(), out result))
                        {
                            if (!string.IsNullOrEmpty(result))
                                return result;
                        }
                    }
                }
            }

            // при проблемах с HKEY_CLASSES_ROOT внешние протоколы хранятся тут
            const string clients = @"Software\Clients\StartMenuInternet";
            using (RegistryKey cl = Registry.CurrentUser.OpenSubKey(clients))
            {
                if (cl != null)
                {
                    string item = cl.GetValue(null, string.Empty).ToString() + @"\shell\open\command";
                    using (RegistryKey cmnd = Registry.ClassesRoot.OpenSubKey(item))
                    {
                        string result;
                        if (cmnd != null && ZvitInterface.Utl.TextUtil.GetExeFullPath(cmnd.GetValue(null, string.Empty).ToString(), out result))
                        {
                            if (!string.IsNullOrEmpty(result))
                                return result;
                        }
                    }
                }
            }

            // если рассмотренные способы не помогли, считываем ещё из HKEY_LOCAL_MASHINE внешние протоколы
            const string clientsM = @"Software\Clients\StartMenuInternet";
            using (RegistryKey clm = Registry.LocalMachine.OpenSubKey(clientsM))
            {
                if (clm != null)
                {
                    string item = clm.GetValue(null, string.Empty).ToString() + @"\shell\open\command";
                    // Unlike the two earlier lookups, this opens the command key under the
                    // StartMenuInternet key in the machine hive, not under HKEY_CLASSES_ROOT.
                    using (RegistryKey cmnd = clm.OpenSubKey(item))
                    {
                        string result;
                        if (cmnd != null && ZvitInterface.Utl.TextUtil.GetExeFullPath(cmnd.GetValue(null, string.Empty).ToString(), out result))
                        {
                            if (!string.IsNullOrEmpty(result))
                                return result;
                        }
                    }
                }
            }

            return "iexplore";
        }

        /// <summary>
        /// Creates a process that opens the given address in the default browser
        /// </summary>
        /// <param name="urlStr">Href information</param>
        /// <returns>Process object</returns>
        public static Process GetBrowserProcessObject(string urlStr)
        {
            // The process is only configured here; the caller must start and dispose it. The
            // browser path is looked up in the registry on every call.
            return new Process
            {
                StartInfo =
                {
                    FileName = GetDefaultBrowser(),
                    Arguments = urlStr
                }
            };
        }

        /// <summary>
        /// Calculates table ID
        /// </summary>
        /// <param name="adapter">TXTextControl adapter</param>
        /// <param name="rtfDoc">RTF document</param>
        public static void CalcTableID(ITXControlAdapter adapter, RTFDocument rtfDoc)
        {
            foreach (TXTextControl.Table tbl in adapter.Tables)
            {
                foreach (TableCell cell in tbl.Cells)
                {
                    string txtFieldValue = string.Empty;

                    // Reading a cell's text can throw for some cells; such cells are skipped.
                    try
                    {
                        if (cell.Length > -1)
                            txtFieldValue = cell.Text;
                    }
                    catch
                    {
                        // Сдесь экземпляр недоступен
                        continue;
                    }

                    if (!string.IsNullOrEmpty(txtFieldValue) && txtFieldValue.Contains(RtfFieldsHelper.FieldLeftChar) && txtFieldValue.Contains(RtfFieldsHelper.FieldRightChar))
                    {
                        bool found = false;

                        txtFieldValue = RtfFieldsHelper.RemoveLeftAndRightCharField(txtFieldValue);

                        PropertyXInfo dstProp = null;

                        foreach (PropertyXInfo propXInfo in rtfDoc.Class.Properties)
                        {
                            if (propXInfo.Type == TypeProperty.DocumentTableType && FindPropertyInfo(propXInfo.PropertyTable, txtFieldValue) != null)
                            {
                                dstProp = propXInfo;
                                found = true;
                                break;
                            }
                        }

                        if (found)
                        {
                            tbl.ID = Convert.ToInt32(dstProp.ExtendedProperties[Utils.TABLE_ID]);
                            // The first matching cell decides the table id, so the remaining cells
                            // of the table are not checked.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Search propertyInfo by name
        /// </summary>
        /// <param name="pInfoList">List of properties</param>
        /// <param name="name">Name that need to search</param>
        /// <returns>Founded property info if it exists</returns>
        public static PropertyInfo FindPropertyInfo(PropertyInfo[] pInfoList, string name)
        {
            foreach (PropertyInfo pInfo in pInfoList)
            {
                if (pInfo.PropertyTable.Length > 0)
                {
                    PropertyInfo foundProperty = FindPropertyInfo(pInfo.PropertyTable, name);
                    if (foundProperty != null)
                        return foundProperty;
                }

                if (pInfo.Name == name)
                    return pInfo;
            }
            return null;
        }

        /// <summary>
        /// Gets the original culture.
        /// </summary>
        /// <value>
        /// The original culture.
        /// </value>
        public static CultureInfo OriginalCulture { get; set; }

        /// <summary>
        /// Origins the culture separator.
        /// </summary>
        /// <returns>Original culture separater</returns>
        public static char OriginalCultureSeparator()
        {
            if (OriginalCulture != null)
            {
                if (OriginalCulture.NumberFormat.NumberDecimalSeparator == "," ||
                    OriginalCulture.NumberFormat.NumberDecimalSeparator == ".")
                    return char.Parse(OriginalCulture.NumberFormat.NumberDecimalSeparator);
            }
            return char.Parse(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }

        /// <summary>
        /// Gets the text field from location.
        /// </summary>
        /// <param name="adapter">Text control adapter</param>
        /// <param name="Location">Used location</param>
        /// <returns>Text field object</returns>
        public static TextField GetTextFieldFromLocation(ITXControlAdapter adapter, Point Location)
        {
            int twipsPerPixel;
            using (Graphics g = adapter.CreateGraphics())
            {
                twipsPerPixel = (int)(1440 / g.DpiX);
            }

            Point adjustedLocation = new Point(Location.X * twipsPerPixel, Location.Y * twipsPerPixel);
            float zoomFactor = adapter.ZoomFactor / 100f;
            foreach (TextField textField in adapter.TextFields)
            {
                // Fields whose bounds cannot be read are skipped instead of stopping the search.
                try
                {
                    Rectangle bnd = new Rectangle((int)((textField.Bounds.X - adapter.ScrollLocation.X) * zoomFactor), (int)((textField.Bounds.Y - adapter.ScrollLocation.Y) * zoomFactor),
                                                        (int)(textField.Bounds.Width * zoomFactor), (int)(textField.Bounds.Height * zoomFactor));
                    if (bnd.Contains(adjustedLocation))
                        return textField;
                }
                catch
                { }
            }
            return null;
        }

        /// <summary>
        /// Gets the type of the h bp C.
        /// </summary>
        /// <param name="reInit">if set to <c>true</c> [re init].</param>
        /// <returns>Object HBPC types</returns>
        public static HBPCTTYPDataTable GetHBPCType(bool reInit)
        {
            if ((_HBPCTypeTable == null) || reInit)
            {
                if (_HBPCTypeTable != null)
                    _HBPCTypeTable.Dispose();
                _HBPCTypeTable = new HBPCTTYPDataTable();
                _HBPCTypeTable.Merge(GetPct.GetPctTypes(GetGlobalConfig.Law));
            }
            return _HBPCTypeTable;
        }

        /// <summary>
        /// Check HBOpType and reinit if need
        /// </summary>
        /// <param name="reInit">true if need to reinit</param>
        /// <returns>HBOut contract</returns>
        public static HBOPTYPDataTable GetHBOpType(bool reInit)
        {
            if ((_HBOpTypeTable == null) || reInit)
            {
                if (_HBOpTypeTable != null)
                    _HBOpTypeTable.Dispose();
                _HBOpTypeTable = new HBOPTYPDataTable();
                _HBOpTypeTable.Merge(GetPct.GetPctOpTypes(GetGlobalConfig.Law));
            }

            return _HBOpTypeTable;
        }

        /// <summary>
        /// Gets the type of the h bop interval.
        /// </summary>
        /// <param name="reInit">if set to <c>true</c> [re init].</param>
        /// <returns>HBOut contract</returns>
        public static HBOPINTERVALTYPDataTable GetHBOpIntervalType(bool reInit)
        {
            if ((_HBOpIntervalTypeTable == null) || reInit)
            {
                if (_HBOpIntervalTypeTable != null)
                    _HBOpIntervalTypeTable.Dispose();
                _HBOpIntervalTypeTable = new HBOPINTERVALTYPDataTable();
                _HBOpIntervalTypeTable.Merge(GetPct.GetPctOpIntervalTypes(GetGlobalConfig.Law));
            }
            return _HBOpIntervalTypeTable;
        }

        /// <summary>
        /// Gets the name of the h bp SD oc type.
        /// </summary>
        /// <param name="sdocType">Type of the SD oc.</param>
        /// <returns>The contract-name using contract-type</returns>
        public static string GetHBPSDocTypeName(short sdocType)
        {
            string retVal = string.Empty;
            if (sdocType <= 0)
                return retVal;

            // The code is a positive short formatted into the filter, so the Select expression is
            // always numeric; codes of 0 or less return an empty name without a lookup.
            DataRow[] rows = AutoProcHelper.GetHBSDOCType(false).Select(string.Format("CODE = {0}", sdocType));

            if (rows != null && rows.Length > 0)
                retVal = rows[0]["NAME"].ToString();

            return retVal;
        }

        /// <summary>
        /// Gets the name of the h BPC type.
        /// </summary>
        /// <param name="pcType">Type of the pc.</param>
        /// <returns>The contract-name using contract-type</returns>
        public static string GetHBPCTypeName(short pcType)
        {
            string retVal = string.Empty;
            if (pcType <= 0)
                return retVal;
            DataRow[] rows = GetHBPCType(false).Select(string.Format("CODE = {0}", pcType));            

            if (rows != null && rows.Length > 0)
                retVal = rows[0]["NAME"].ToString();

            return retVal;
        }

        /// <summary>
        /// Gets the name of the h bop type.
        /// </summary>
        /// <param name="opType">Type of the op.</param>
        /// <returns>The HBOut contract-name using contract-type</returns>
        public static string GetHBOpTypeName(short opType)
        {
            string retVal = string.Empty;
            if (opType <= 0)
                return retVal;

            DataRow[] rows = GetHBOpType(false).Select(string.Format("CODE = {0}", opType));
            if (rows != null && rows.Length > 0)
                retVal = rows[0]["NAME"].ToString();

            return retVal;
        }

        /// <summary>
        /// Gets the name of the h bop interval.
        /// </summary>
        /// <param name="opPerIntervalType">Type of the op interval.</param>
        /// <returns>The HBInter contract-name using contract-type</returns>
        public static string GetHBPerIntervalName(short opPerIntervalType)
        {
            string retVal = string.Empty;
            if (opPerIntervalType <= 0)
                return retVal;

            DataRow[] rows = GetHBOpIntervalType(false).Select(string.Format("CODE = {0}", opPerIntervalType));
            

            if (rows != null && rows.Length > 0)
                retVal = rows[0]["NAME"].ToString();

            return retVal;
        }

        /// <summary>
        /// Searches and check tableCell on the single value
        /// </summary>
        /// <param name="cell">The TX table cell</param>
        /// <param name="txFld">The TX field</param>
        /// <returns>value True - table cell has only one value and false  </returns>
        public static bool HasTableCellSingleDBData(TableCell cell, TextField txFld)
        {
            bool singleData = false;
            try
            {
                if (string.IsNullOrEmpty(cell.Text.Trim()))
                    return true;
                if (((string.IsNullOrEmpty(txFld.Text)) ? txFld.Start : (txFld.Start - 1)) > cell.Start)
                    return false;

                if (cell.Length > txFld.Length)
                    return false;

                singleData = true;
            }
            catch
            { }
            return singleData;
        }
    }
}
