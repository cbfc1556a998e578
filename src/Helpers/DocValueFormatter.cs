/*
 * Turns stored field values into display or export text, driven by each field's metadata.
 * GetFormattedValue is the entry point. It drops hidden fields during export, unwraps
 * reference-book markup and resolves dictionary fields to their underlying type. It then
 * dispatches on that type: checkboxes, doubles rendered as words or as grouped numbers, integers
 * and dates. Numbers go through GetFloatFormatedValue, which chains rounding, TrimFloatValue,
 * PadFloatValue and GetNumWithSeparator. Empty or zero values fall back to placeholder text from
 * GetNullFormatedValue or GetAllNullFormatedValue, which use strings given to the constructor.
 */
namespace ZvitShared.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using DMF.Document.MetaInfo;
    using System.Windows.Forms;
    using DMF.Config;
    using System.Globalization;
    using DMF.DocEngine;
    using DMF.Document.VD.BuiltInScripts;
    using DMF.Report.Control;
    using ZvitInterface.RTFDoc;
    using ZvitInterface;

    /// <summary>
    /// Each instance holds an export flag, two placeholder strings and a default decimal count, all
    /// fixed by the constructor and read by every formatting call.
    /// </summary>
    public class DocValueFormatter : IDocValueFormatter
    {
        /// <summary>
        /// These three are name prefixes: a field whose name starts with one of them and has no own
        /// null format gets an empty string instead of the padded placeholder.
        /// </summary>
        internal const string IMAGEFIELD = "IMAGEFIELD";
        internal const string POSNAME = "POSNAME";
        internal const string SIGNERINFO = "SIGNERINFO";
        /// <summary>
        /// This is the default digit-group separator for fractional numbers when a field gives no
        /// "digitseparator"; integers default to a space instead.
        /// </summary>
        internal const char FLOAT_SEP = '\'';
        #region ПОЛЯ И СВОЙСТВА
        /// <summary>
        /// When true, fields carrying the "hidden" extended property are formatted as an empty
        /// string.
        /// </summary>
        private bool _Export;

        public bool Export
        {
            get { return _Export; }
            set { _Export = value; }
        }

        /// <summary>
        /// Base placeholder for empty values of fields without their own null format;
        /// GetAllNullFormatedValue pads it with spaces according to the field name length.
        /// </summary>
        private string _AllNullFormatted;

        /// <summary>
        /// Returned by GetNullFormatedValue when a field has no NullFormatVal; numeric formatting
        /// uses it for empty, zero and unparsable-as-zero values.
        /// </summary>
        private string _NullFormatted;

        /// <summary>
        /// Text holding the default number of decimals; the Double case converts it on every call,
        /// and Convert.ToInt32 yields 0 for null and throws on non-numeric text.
        /// </summary>
        private string _UmDigit;
        #endregion

        #region МЕТОДЫ
        //------------------------------------------------
        //КОНСТРУКТОРЫ
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="export">файл экспорта</param>
        /// <param name="allNullFormatted">Full NULL-Formatted value строка-значение для всех значений null</param>
        /// <param name="nullFormatted"> NULL-Formatted value</param>
        public DocValueFormatter(bool export, string allNullFormatted, string nullFormatted, string umDigit)
        {
            _Export = export;
            _AllNullFormatted = allNullFormatted;
            _NullFormatted = nullFormatted;
            _UmDigit = umDigit;
        }
        //------------------------------------------------

        //------------------------------------------------
        //Метод FormatCheckbox форматирует содержимое checkbox-а
        public string FormatCheckBox(string val)
        {
            // Empty text, or text starting with a space, '-' or '0', counts as unchecked, so "0"
            // and "-1" give "0  " while "1" or "true" give "1  ". Both results have the same
            // three-character width as the checkbox placeholder in GetAllNullFormatedValue.
            if (string.IsNullOrEmpty(val) || val[0] == ' ' || val[0] == '-' || val[0] == '0')
            {
                return "0  ";
            }
            else
            {
                return "1  ";
            }
        }

        /// <summary>
        /// Currency unit words used only when decimalStrType is "New". The first main-unit word
        /// found is replaced by a comma, and the first fraction-unit word found is removed. Replace
        /// removes every occurrence of that one word.
        /// </summary>
        static List<string> upperCurr = new List<string> { "грн.", "гривня", "гривні", "гривень", "гривна", "гривны", "гривен" };
        static List<string> lowerCurr = new List<string> { "коп.", "копійка", "копійки", "копійок", "копейка", "копейки", "копеек" };

        //------------------------------------------------
        //Метод GetFormattedValue форматирует значение val в соответствии с описанием поля pInfo
        public string GetFormattedValue(PropertyXInfo pInfo, string val)
        {
            // The hidden check applies only in export mode; on screen hidden fields are still
            // formatted.
            if (_Export && pInfo.ExtendedProperties.Contains("hidden"))
            {
                return string.Empty;
            }
            // A record picked from a reference book is kept as <dictionary-value name="..." value="...">; its name is shown.
            if (val != null && val.StartsWith("<dictionary-value"))
            {
                // XElement.Parse throws on malformed markup. A missing name attribute leaves val
                // null, so the field ends up with the null placeholder of its type.
                val = System.Xml.Linq.XElement.Parse(val).Attribute("name")?.Value;
            }
            TypeProperty type = pInfo.Type;
            // Dictionary fields are formatted according to the type of their values, given by
            // DicType.
            if (type == TypeProperty.Dictionary)
            {
                type = pInfo.DicType;
            }

            // The checkbox flag takes effect only for Bool or Integer types; any other type marked
            // as a checkbox is formatted normally below.
            if (pInfo.IsCheckBoxType != null && pInfo.IsCheckBoxType.Value && (type == TypeProperty.Bool || type == TypeProperty.Integer))
            {
                return FormatCheckBox(val);
            }
            switch (type)
            {
                case TypeProperty.Double:
                    {
                        // Used when the field itself sets no positive Digits.
                        int glob_digit = Convert.ToInt32(_UmDigit);

                        // With "isnumsrt" true the number is rendered in words through
                        // UkrCurrency.Str. Otherwise the non-word numeric path at the end of this
                        // case is taken.
                        if (pInfo.ExtendedProperties.Contains("isnumsrt") && Convert.ToBoolean(pInfo.ExtendedProperties["isnumsrt"]))
                        {
                            if (String.IsNullOrEmpty(val))
                            {
                                val = GetNullFormatedValue(pInfo.NullFormatVal);
                            }
                            else
                            {
                                double d_val;
                                // Commas become points so that both "12,5" and "12.5" parse as
                                // 12.5 under the invariant culture. Text that fails to parse is
                                // returned unchanged.
                                if (Double.TryParse(val.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d_val))
                                {
                                    // Zero is shown as the field's null text rather than spelled
                                    // out.
                                    if (d_val == 0)
                                    {
                                        val = GetNullFormatedValue(pInfo.NullFormatVal);
                                    }
                                    else
                                    {
                                        // The language passed to UkrCurrency.Str defaults to "ua"
                                        // unless "decimalStrLang" overrides it.
                                        string lang = "ua";
                                        if (pInfo.ExtendedProperties.Contains("decimalStrLang"))
                                        {
                                            lang = pInfo.ExtendedProperties["decimalStrLang"].ToString();
                                        }
                                        // "floatfrmt" selects what is produced. UAN uses Str with
                                        // false and 0 and trims the result. KOPACK yields only the
                                        // digits after the decimal separator, via
                                        // GetFloatFormatedValue. Any other defined value uses the
                                        // same call as the default branch. A value not defined in
                                        // RtfFloatFormat leaves val as the raw input text.
                                        if (pInfo.ExtendedProperties.Contains("floatfrmt") && !String.IsNullOrEmpty(pInfo.ExtendedProperties["floatfrmt"].ToString()) && !String.IsNullOrEmpty(val))
                                        {
                                            if (Enum.IsDefined(typeof(RtfFloatFormat), pInfo.ExtendedProperties["floatfrmt"]))
                                            {
                                                RtfFloatFormat flFrmt = (RtfFloatFormat)Enum.Parse(typeof(RtfFloatFormat), pInfo.ExtendedProperties["floatfrmt"].ToString());
                                                if (flFrmt == RtfFloatFormat.UAN)
                                                {
                                                    val = UkrCurrency.Str(d_val, false, 0, lang).Trim();
                                                }
                                                else if (flFrmt == RtfFloatFormat.KOPACK)
                                                {
                                                    val = GetFloatFormatedValue(GetNullFormatedValue(pInfo.NullFormatVal), glob_digit, pInfo, val, true);
                                                }
                                                else
                                                {
                                                    val = UkrCurrency.Str(d_val, true, glob_digit, lang);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Only this default call is guarded. An
                                            // ArithmeticException from Str shows an error box and
                                            // leaves the field empty.
                                            try
                                            {
                                                val = UkrCurrency.Str(d_val, true, glob_digit, lang);
                                            }
                                            catch (ArithmeticException)
                                            {
                                                MessageBox.Show("Неправильний формат значення", "Помилка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                val = String.Empty;
                                            }
                                        }

                                        // Post-processing for the "New" style. It runs on whatever
                                        // text the branches above produced.
                                        if (pInfo.ExtendedProperties.Contains("decimalStrType") && pInfo.ExtendedProperties["decimalStrType"].ToString() == "New")
                                        {
                                            foreach (var curr in upperCurr)
                                            {
                                                if (val.Contains(curr))
                                                {
                                                    val = val.Replace(curr, ",");
                                                    break;
                                                }
                                            }

                                            foreach (var curr in lowerCurr)
                                            {
                                                if (val.Contains(curr))
                                                {
                                                    val = val.Replace(curr, "");
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            return val;
                        }
                        else
                        {
                            // The numeric path passes true so that UAN and KOPACK can split the
                            // integer and fractional parts inside GetFloatFormatedValue.
                            return GetFloatFormatedValue(GetNullFormatedValue(pInfo.NullFormatVal), glob_digit, pInfo, val, true);
                        }
                    }
                case TypeProperty.Integer:
                    {
                        long lval;
                        // Integers are spelled in words only when "intstr" is true and the text
                        // parses as a long; otherwise they fall through to digit formatting.
                        if (pInfo.ExtendedProperties.Contains("intstr") && Convert.ToBoolean(pInfo.ExtendedProperties["intstr"]) && long.TryParse(val, out lval))
                        {
                            return val = UkrCurrency.Str(lval, false, 0, "ua");
                        }

                        // Empty integers break out of the switch, so they end with the all-null
                        // placeholder at the bottom of the method.
                        if (!string.IsNullOrEmpty(val))
                        {
                            // The separator defaults to a space, and only the first character of
                            // "digitseparator" is used.
                            char _sep = ' ';
                            if (pInfo.ExtendedProperties.Contains("digitseparator") && pInfo.ExtendedProperties["digitseparator"].ToString().Length > 0)
                            {
                                _sep = pInfo.ExtendedProperties["digitseparator"].ToString()[0];
                            }
                            // With triads, "1234567" becomes "1 234 567" under the default
                            // separator. Without triads, any commas are removed.
                            if (pInfo.ExtendedProperties.Contains("triads") && Convert.ToBoolean(pInfo.ExtendedProperties["triads"]))
                            {
                                val = GetNumWithSeparator(val, _sep);
                            }
                            else
                            {
                                val = val.Replace(",", "");
                            }
                            return val;
                        }
                        break;
                    }
                case TypeProperty.Date:
                case TypeProperty.Time:
                case TypeProperty.DateTime:
                    {
                        
                        DateTime d_val;
                        // Three attempts are made: the application culture, then "dd.MM.yyyy",
                        // then "dd.MM.yyyy HH:mm:ss". A failed TryParse leaves d_val at
                        // DateTime.MinValue.
                        if (!DateTime.TryParse(val, DMFEnvironment.AppCulture, DateTimeStyles.None, out d_val))
                        {
                            if (!DateTime.TryParseExact(val, "dd.MM.yyyy", DMFEnvironment.AppCulture, DateTimeStyles.None, out d_val))
                            {
                                DateTime.TryParseExact(val, "dd.MM.yyyy HH:mm:ss", DMFEnvironment.AppCulture, DateTimeStyles.None, out d_val);
                            }
                        }
                        // MinValue means every attempt failed, or the value really was the minimum
                        // date. Either way the placeholder is shown.
                        if (d_val == DateTime.MinValue)
                        {
                            return GetAllNullFormatedValue(pInfo);
                        }
                        else
                        {
                            string customFormat = pInfo.CustomDateFormat;
                            if (String.IsNullOrEmpty(customFormat))
                            {
                                // The default format gives the day, the full month name in the
                                // application culture, and the year.
                                customFormat = "dd MMMM yyyy";
                            }
                            val = d_val.ToString(customFormat, DMFEnvironment.AppCulture);
                            // Parentheses in the formatted text become double quotes, so a custom
                            // format such as "(dd) MMMM yyyy" prints the day between quotes.
                            val = val.Replace('(', '"').Replace(')', '"');
                            return val;
                        }
                    }
            }
            // Reached by types the switch does not handle and by empty integers. Non-empty text of
            // those types is returned as is.
            if (string.IsNullOrEmpty(val))
            {
                return GetAllNullFormatedValue(pInfo);
            }
            return val;
        }

        /// <summary>
        /// Produces the text shown for a value that is absent altogether. Its priority order is:
        /// the checkbox placeholder first, then the field's own NullFormatVal, then the shared
        /// placeholder.
        /// </summary>
        public string GetAllNullFormatedValue(PropertyInfo pInfo)
        {
            if (pInfo.IsCheckBoxType != null && pInfo.IsCheckBoxType.Value)
            {
                return "0  ";
            }
            if (pInfo.NullFormatVal == null)
            {
                // Fields whose names start with the image, position-name or signer-info prefixes
                // print nothing when empty.
                if (!String.IsNullOrEmpty(pInfo.Name))
                {
                    if (pInfo.Name.StartsWith(IMAGEFIELD) || pInfo.Name.StartsWith(POSNAME) || pInfo.Name.StartsWith(SIGNERINFO))
                    {
                        return string.Empty;
                    }
                }
                string _val = this._AllNullFormatted;
                // Each loop pass both appends a space and advances i against a target that shrinks
                // with the string, so only about half the gap plus one is filled. An empty
                // placeholder with an 8-character name (target 10) receives 6 spaces.
                if (_val.Length < pInfo.Name.Length + 2)
                {
                    for (int i = 0; i <= pInfo.Name.Length + 2 - _val.Length; _val += " ", i++) ;
                }
                return _val;
            }
            else
            {
                string allNullVal;
                // A NullFormatVal made only of whitespace is replaced by a fixed run of eight
                // spaces; any other value is returned unchanged.
                if (string.IsNullOrEmpty(pInfo.NullFormatVal.Trim()))
                {
                    allNullVal = "        ";
                }
                else
                {
                    allNullVal = pInfo.NullFormatVal;
                }
                return allNullVal;
            }
        }

        /// <summary>
        /// Converts numeric text to display form in this order: round, normalise the decimals,
        /// apply the minimum decimals, group digits, swap separators, wrap negatives and optionally
        /// split off one part. For example, "1234567,891" with 2 digits, MultiplyValue 1 and triads
        /// gives "1'234'567,89". UAN then gives "1'234'567", and KOPACK gives "89". Text that does
        /// not parse returns null.
        /// </summary>
        public string GetFloatFormatedValue(string null_formated_value, int global_um_digit, PropertyXInfo pXInfo, string fieldValue, bool enableFloatFrmt)
        {
            string val = null;
            if (string.IsNullOrEmpty(fieldValue))
            {
                // Empty input yields the null text passed in by the caller.
                val = null_formated_value;
            }
            else
            {
                fieldValue = fieldValue.Replace(',', '.');
                decimal d_val;
                if (decimal.TryParse(fieldValue, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d_val))
                {
                    // Zero shows the null text unless the "IgnoreZeroValues" key is present; only
                    // its presence is checked, not its value.
                    if (d_val == decimal.Zero && !pXInfo.ExtendedProperties.Contains("IgnoreZeroValues"))
                    {
                        val = null_formated_value;
                    }
                    else
                    {
                        // The stored value is divided by the field's MultiplyValue before display.
                        d_val /= pXInfo.MultiplyValue;

                        int um_digit;
                        // A field's own Digits is used only when it is set and positive; otherwise
                        // the global count applies.
                        if (!pXInfo.Digits.HasValue || pXInfo.Digits.Value <= 0)
                        {
                            um_digit = global_um_digit;
                        }
                        else
                        {
                            um_digit = pXInfo.Digits.Value;
                        }

                        int minDigit;
                        int? minDigitD;
                        int digit = um_digit;
                        if (pXInfo.ExtendedProperties.Contains("hightprec") && Convert.ToBoolean(pXInfo.ExtendedProperties["hightprec"]))
                        {
                            // With hightprec, six decimals are used without group separators.
                            val = d_val.ToString(String.Format("F{0}", 6), CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Rounds half away from zero, so 2.345 becomes 2.35. Trim then pad
                            // resets the decimal scale: "7" with 2 digits becomes "7.00", and
                            // "3.10000" becomes "3.10".
                            val = Math.Round(d_val, digit, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
                            val = TrimFloatValue(val, '.');
                            val = PadFloatValue(val, '.', '0', digit);
                        }

                        // The minimum decimal count comes from "minDigit" when present; unparsable
                        // text gives 0. Without it, more than 2 digits implies a minimum of 2;
                        // otherwise no adjustment is made.
                        if (pXInfo.ExtendedProperties.Contains("minDigit") && pXInfo.ExtendedProperties["minDigit"] != DBNull.Value)
                        {
                            int.TryParse(pXInfo.ExtendedProperties["minDigit"].ToString(), out minDigit);
                            minDigitD = minDigit;
                        }
                        else if (digit > 2)
                        {
                            minDigitD = 2;
                        }
                        else { minDigitD = null; }

                        if (minDigitD != null)
                        {
                            int idx = val.IndexOf('.');
                            if (idx < 0)
                            {
                                val += ".";
                                idx = val.Length - 1;
                            }
                            minDigit = (int)minDigitD;
                            // A minimum of 0 cuts the text at the point without rounding, so
                            // "5.75" becomes "5".
                            if (minDigit == 0)
                            {
                                val = val.Substring(0, idx);
                            }
                            else
                            {
                                // diff is the minimum count minus the present decimal count. A
                                // positive diff pads with zeros. A negative one strips only
                                // trailing zeros, so with 4 digits and minimum 2, "5.1000" becomes
                                // "5.10", while "5.1234" stays as is.
                                int diff = minDigit - (val.Length - idx - 1);
                                if (diff > 0)
                                {
                                    val = val + new string('0', diff);
                                }
                                else if (diff < 0)
                                {
                                    int rm = 0;
                                    for (int i = val.Length - 1; i >= 0 && diff != 0 && val[i] == '0'; i--, diff++)
                                    {
                                        rm++;
                                    }
                                    val = val.Substring(0, val.Length - rm);
                                }
                            }
                        }

                        // Read before grouping, as a comma digit separator looks like the decimal
                        // comma.
                        bool hasFraction = val.IndexOf('.') != -1;
                        // Defaults to an apostrophe unless "digitseparator" gives another first
                        // character.
                        char _sep = FLOAT_SEP;

                        if (pXInfo.ExtendedProperties.Contains("digitseparator") && pXInfo.ExtendedProperties["digitseparator"].ToString().Length > 0)
                        {
                            _sep = pXInfo.ExtendedProperties["digitseparator"].ToString()[0];
                        }
                        if (pXInfo.ExtendedProperties.Contains("triads") && Convert.ToBoolean(pXInfo.ExtendedProperties["triads"]))
                        {
                            // Grouping happens while the decimal separator is still a point; the
                            // point becomes a comma afterwards.
                            val = GetNumWithSeparator(val, _sep).Replace('.', ',');
                        }
                        else
                        {
                            val = val.Replace(",", "").Replace('.', ','); //"12000,03"
                        }

                        // Records which character ends up as the decimal separator, so the UAN and
                        // KOPACK split below finds it.
                        char decSep = ',';
                        if (pXInfo.ExtendedProperties.Contains("floatSprType"))
                        {
                            string sprType = pXInfo.ExtendedProperties["floatSprType"].ToString();
                            switch (sprType)
                            {
                                case ".":
                                    // The last comma is taken as the decimal one, because group
                                    // separators before it may also be commas.
                                    int pos = val.LastIndexOf(',');
                                    if (pos != -1)
                                    {
                                        val = val.Remove(pos, 1).Insert(pos, ".");
                                    }
                                    decSep = '.';
                                    break;
                                case "Reg":
                                    // Every comma is replaced here, including any comma used as
                                    // the digit separator.
                                    val = val.Replace(',', TextControl.Utils.OriginalCultureSeparator());
                                    decSep = TextControl.Utils.OriginalCultureSeparator();
                                    break;
                            }
                        }

                        // The six-decimal text is trimmed and padded to the field's digits. For
                        // example, 1.5 becomes "1,500000", then "1,5", then "1,50" with 2 digits.
                        // Padding never shortens, so up to six decimals can remain.
                        if (pXInfo.ExtendedProperties.Contains("hightprec") && Convert.ToBoolean(pXInfo.ExtendedProperties["hightprec"]) && !String.IsNullOrEmpty(val))
                        {
                            val = TrimFloatValue(val, ',');
                            val = PadFloatValue(val, ',', '0', digit);
                        }

                        // With "negfrmt", the minus sign becomes an opening parenthesis and a
                        // closing one is appended, so "-1'234,50" becomes "(1'234,50)".
                        if (pXInfo.ExtendedProperties.Contains("negfrmt") && Convert.ToBoolean(pXInfo.ExtendedProperties["negfrmt"]) && !String.IsNullOrEmpty(val) && val.IndexOf('-') != -1)
                        {
                            val = val.Replace('-', '(') + ")";
                        }

                        if (enableFloatFrmt && pXInfo.ExtendedProperties.Contains("floatfrmt") && !String.IsNullOrEmpty(pXInfo.ExtendedProperties["floatfrmt"].ToString()) && !String.IsNullOrEmpty(val) &&
                            Enum.IsDefined(typeof(RtfFloatFormat), pXInfo.ExtendedProperties["floatfrmt"]))
                        {
                            RtfFloatFormat flFrmt = (RtfFloatFormat)Enum.Parse(typeof(RtfFloatFormat), pXInfo.ExtendedProperties["floatfrmt"].ToString());
                            // hasFraction stops a comma group separator from being taken as the
                            // decimal one when the number has no fraction.
                            int separator_index = hasFraction ? val.LastIndexOf(decSep) : -1;
                            if (flFrmt == RtfFloatFormat.UAN && separator_index != -1)
                            {
                                val = val.Substring(0, separator_index);
                            }
                            else if (flFrmt == RtfFloatFormat.KOPACK)
                            {
                                if (separator_index != -1)
                                {
                                    // KOPACK keeps only the text after the decimal separator, and
                                    // an empty string when there is no fractional part.
                                    val = val.Substring(separator_index + 1, val.Length - separator_index - 1);
                                }
                                else
                                {
                                    val = string.Empty;
                                }
                            }
                        }
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Strips trailing zeros and a dangling separator from the fractional part, but never
        /// reaches into the integer part: "12.000" becomes "12", "10.00" becomes "10" and "12.50"
        /// becomes "12.5". Text with no c_sep is returned unchanged. The scan also skips ',' and
        /// '.' whichever separator is passed.
        /// </summary>
        public string TrimFloatValue(string value, char c_sep = '.')
        {
            string ret = value;
            int min = value.Length - 1;
            int minNonZero = value.IndexOf(c_sep);
            if (minNonZero != -1)
            {
                for (int i = min; i >= 0; i--)
                {
                    if (value[i] != '0' && value[i] != ',' && value[i] != '.') {
                        min = i;
                        break;
                    }
                    else if (i < minNonZero) {
                        min = i;
                        break;
                    }
                            
                }
                ret = value.Substring(0, min + 1);
            }
            return ret;
        }

        /// <summary>
        /// Makes sure at least digit characters follow c_sep, adding the separator when absent; it
        /// never shortens. With digit 2, "7" becomes "7.00" and "1.5" becomes "1.50". A digit of
        /// zero or less returns the input unchanged.
        /// </summary>
        internal static string PadFloatValue(string value, char c_sep, char c_padval, int digit)
        {
            if (digit <= 0) return value;
            string ret = value;
            int idx = ret.IndexOf(c_sep);
            if (idx == -1)
            {
                // After appending the separator and one pad character, idx is set back to the
                // separator's position so that the loop counts from it.
                ret = ret + c_sep.ToString() + c_padval.ToString();
                idx = ret.Length - 2;
            }
            for (int i = idx; i <= idx + digit; i++)
            {
                if (i >= ret.Length)
                {
                    ret += c_padval.ToString();
                }
            }
            return ret;
        }

        /// <summary>
        /// A field-level null text takes priority over the constructor's default. An empty but
        /// non-null field text is returned as is.
        /// </summary>
        public string GetNullFormatedValue(string fldFormatedValue)
        {
            if (fldFormatedValue == null)
            {
                return this._NullFormatted;
            }
            else
            {
                return fldFormatedValue;
            }
        }

        /// <summary>
        /// Inserts sep every three digits of the part before '.', counting from the right, and
        /// leaves the fraction untouched. Tracing "1234567": an insert at index 4 gives "1234 567",
        /// then one at index 1 gives "1 234 567". Integer parts of up to three characters are
        /// returned unchanged.
        /// </summary>
        public string GetNumWithSeparator(string s, char sep)
        {
            string t = string.Empty;
            StringBuilder sb = new StringBuilder();
            bool _hasFraction = s.Contains(".");
            string[] parts = null;
            if (_hasFraction)
            {
                parts = s.Split('.');
                sb.Append(parts[0]);
            }
            else
            {
                sb.Append(s);
            }
            int _count = 0;
            if (sb.Length > 3)
            {
                // Inserting at i shifts only characters at or after i, and the loop keeps moving
                // left, so later insert positions are unaffected.
                for (int i = sb.Length - 1; i > 0; i--)
                {
                    _count++;
                    if (_count == 3)
                    {
                        sb.Insert(i, sep);
                        _count = 0;
                    }
                }
            }
            if (_hasFraction)
            {
                t = sb.ToString() + "." + parts[1];
            }
            else
            {
                t = sb.ToString();
            }
            return t;
        }

        #endregion
    }
    //================================================
}
