/*
 * Holds a settings object's values in a dictionary keyed by property name, loads and saves them
 * through the context's per-user configuration, and gives typed access to them. A subclass passes
 * an enum type whose member names are the keys it owns, and its typed properties go through the
 * protected Get*Value and SetPropValue helpers. A ReaderWriterLock guards every read and write of
 * the dictionary. LoadSettings fills the dictionary from the stored strings and SaveSettings
 * writes it back under the same key. Three activation properties shared by all subclasses are
 * stored with a "cmn-" prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Drawing;
using System.Data.SqlClient;

using ZvitShared.Helpers;

using ZvitInterface;
using ZvitInterface.Adm;
using ZvitData;

namespace ZvitShared.AutomaticProcessing.Settings
{
	/// <summary>
	/// Base for automatic-processing item settings. Values are kept as objects: strings after
	/// LoadSettings or SetStringProps, typed values after a setter. The typed getters convert
	/// either form with the invariant culture.
	/// </summary>
	public abstract class AutoProcItemSettBase
	{
        /// <summary>
        /// Keys shared by every subclass, on top of the subclass enum. In memory they use the bare
        /// name. In the stored configuration they carry the "cmn-" prefix, e.g.
        /// "cmn-ActivationDays".
        /// </summary>
        private enum CommonProps
        {
            ActivationDays,
            ActivationStartTime,
            ActivationEndTime
        }
        /// <summary>
        /// ReaderWriterLock throws ApplicationException when a lock is not granted within this many
        /// milliseconds.
        /// </summary>
        private const int READER_LOCK_TIMEOUT = 100; //in millisecond
        private const int WRITER_LOCK_TIMEOUT = 100; //in millisecond

        /// <summary>
        /// Current values by property name. A null value means the key is removed from storage on
        /// save.
        /// </summary>
        protected Dictionary<string, Object> _PropValues;
        /// <summary>
        /// Enum whose member names list the keys LoadSettings and SaveSettings copy to and from the
        /// configuration.
        /// </summary>
        protected Type _PropEnumType;
        protected Color? _Color;
        protected Image _Image;
        protected string _SettingsUserControlTypeName;
        private Ctx _Ctx;

        public AutoProcItemSettBase(Type propEnumType, Ctx context):
            this(propEnumType, context, null)
        {
        }

        /// <summary>
        /// Guards _PropValues. Reads take the reader lock and every mutation takes the writer lock.
        /// </summary>
        private ReaderWriterLock _RWLock = new ReaderWriterLock();
        /// <summary>
        /// Set to false only by the Properties setter. Loading or setting single values leaves it
        /// as it is.
        /// </summary>
        private bool _IsInInitialState = true;
        /// <summary>
        /// A non-null props dictionary is kept by reference, not copied, so the caller's later
        /// changes to it show here.
        /// </summary>
        public AutoProcItemSettBase(Type propEnumType, Ctx context, Dictionary<string, Object> props)
        {
            if (props == null)
                _PropValues = new Dictionary<string, Object>();
            else
                _PropValues = props;
            _PropEnumType = propEnumType;
            _Ctx = context;
        }

        public bool IsInInitialState
        {
            get { return _IsInInitialState; }
            set { _IsInInitialState = value; }
        }

        /// <summary>
        /// The getter returns a shallow copy taken under the reader lock, so the caller can
        /// enumerate it while other threads write.
        /// </summary>
        public Dictionary<string, Object> Properties
        {
            get
            {
                try
                {
                    BeginGetValue();
                    Dictionary<string, Object> res = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, Object> keyVal in _PropValues)
                    {
                        res.Add(keyVal.Key, keyVal.Value);
                    }
                    return res;
                }
                finally
                {
                    EndGetValue();
                }
            }
            set
            {
                try
                {
                    BeginSetValue();
                    // The setter takes the given dictionary by reference. A null value would make
                    // later reads throw.
                    _PropValues = value;
                    _IsInInitialState = false;
                }
                finally
                {
                    EndSetValue();
                }
            }
        }

        /// <summary>
        /// Replaces every value with the given strings under one writer lock, so readers never see
        /// a half-filled dictionary. A duplicate key cannot occur because the source is itself a
        /// dictionary.
        /// </summary>
        public void SetStringProps(Dictionary<string,string> propVals)
        {
            try
            {
                BeginSetValue();
                _PropValues.Clear();
                foreach(KeyValuePair<string,string> keyVal in propVals)
                    _PropValues.Add(keyVal.Key, keyVal.Value);
            }
            finally
            {
                EndSetValue();
            }
        }

        /// <summary>
        /// Not reentrant. Calling it while this thread already holds the writer lock throws, so a
        /// locked method must never call another locked method. The typed setters only call
        /// SetPropValue once for this reason.
        /// </summary>
        protected virtual void BeginSetValue()
        {
            if (_RWLock.IsWriterLockHeld)
                throw new Exception(string.Format("AcquireWriterLock method in {0} already invoked for current thread",
                    this.GetType().Name));
            _RWLock.AcquireWriterLock(WRITER_LOCK_TIMEOUT);
        }
        protected void EndSetValue()
        {
            _RWLock.ReleaseWriterLock();
        }
        /// <summary>
        /// Same rule for readers: a nested read on the same thread throws instead of taking the
        /// reader lock twice.
        /// </summary>
        protected void BeginGetValue()
        {
            if (_RWLock.IsReaderLockHeld)
                throw new Exception(string.Format("AcquireReaderLock method in {0} already invoked for current thread",
                    this.GetType().Name));
            _RWLock.AcquireReaderLock(READER_LOCK_TIMEOUT);
        }
        protected void EndGetValue()
        {
            _RWLock.ReleaseReaderLock();
        }

		/// <summary>
		/// Stores the display data, then copies the stored values for every subclass enum name and
		/// every common key into the dictionary. Keys absent from the configuration keep their
		/// current values.
		/// </summary>
		public virtual void LoadSettings(Color? c, Image img, string settingsUserControlTypeName)
		{
            // Without a configuration handler nothing is loaded, and color, image and control type
            // name stay unset.
            if (_Ctx.GetUserConfigHandler == null)
                return;
            try
            {
                BeginSetValue();
                _Color = c;
                _Image = img;
                _SettingsUserControlTypeName = settingsUserControlTypeName;
                string[] propName = Enum.GetNames(_PropEnumType);
                // The configuration key is the runtime type name plus "@" plus the firm code, e.g.
                // "AutoSendToContSett@12". Each subclass and each firm therefore has its own set.
                Dictionary<string, string> vals = _Ctx.GetUserConfig(GetType().Name + "@" + _Ctx.FirmCode.ToString());
                foreach (string key in propName)
                {
                    // A failure on one key is swallowed so the remaining keys still load.
                    try
                    {
                        if (vals.ContainsKey(key))
                            _PropValues[key] = vals[key];
                    }
                    catch { }
                }
                // Common keys are read by their "cmn-" name and stored under the bare name that
                // the activation properties use.
                foreach (CommonProps key in Enum.GetValues(typeof(CommonProps)))
                {
                    string cmnKey = "cmn-" + key.ToString();
                    if (vals.TryGetValue(cmnKey, out var v))
                    {
                        _PropValues[key.ToString()] = v;
                    }
                }

            }
            finally
            {
                EndSetValue();
            }
        }

        #region Properties

        /// <summary>
        /// Stored as a comma-separated string, so it survives a save and load round trip as text.
        /// </summary>
        public List<int> ActivationDays
        {
            get { return ReadListInt(CommonProps.ActivationDays.ToString()); }
            set { WriteListInt(CommonProps.ActivationDays.ToString(), value); }
        }

        /// <summary>
        /// An empty string reads back as null, because GetDateTimeValue treats it as missing.
        /// </summary>
        public DateTime? ActivationStart
        {
            get { return GetDateTimeValue(CommonProps.ActivationStartTime); }
            set { SetPropValue(CommonProps.ActivationStartTime, value); }
        }

        public DateTime? ActivationEnd
        {
            get { return GetDateTimeValue(CommonProps.ActivationEndTime); }
            set { SetPropValue(CommonProps.ActivationEndTime, value); }
        }
        #endregion

        #region Read/Write methods
        /// <summary>
        /// Parses a comma-separated list, e.g. "1,3,5" gives [1, 3, 5]. A missing or empty value
        /// gives null, not an empty list, and a non-numeric entry makes Convert.ToInt32 throw.
        /// </summary>
        protected List<int> ReadListInt(string propName)
        {
            string strVal = GetStringValue(propName);
            if (string.IsNullOrEmpty(strVal))
                return null;
            string[] vals = strVal.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> res = new List<int>();
            foreach (string val in vals)
                res.Add(Convert.ToInt32(val));
            return res;
        }
        /// <summary>
        /// Inverse of ReadListInt. A null or empty list is written as an empty string, which
        /// ReadListInt turns back into null.
        /// </summary>
        protected void WriteListInt(string propName, List<int> vals)
        {
            if (vals == null || vals.Count == 0)
            {
                SetPropValue(propName, string.Empty);
                return;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < vals.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                sb.Append(vals[i]);
            }
            SetPropValue(propName, sb.ToString());
        }
        #endregion

        /// <summary>
        /// Merges the current values into the stored configuration and writes it back. Stored keys
        /// that belong to no enum are left untouched.
        /// </summary>
        public virtual void SaveSettings()
		{
            if (_Ctx.GetUserConfigHandler == null)
                return;
            CultureInfo prevCurCuilture = null;
            try
            {
                BeginSetValue();
                // Invariant culture makes ToString on dates and numbers produce text that the
                // invariant-culture Convert calls in the getters can parse after a later load. The
                // previous culture is restored in finally.
                prevCurCuilture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                // The existing set is read first so that the merge keeps entries this object does
                // not manage.
                Dictionary<string, string> vals = _Ctx.GetUserConfig(GetType().Name + "@" + _Ctx.FirmCode.ToString());
                string[] propName = Enum.GetNames(_PropEnumType);
                foreach (string key in propName)
                {
                    try
                    {
                        if (_PropValues.ContainsKey(key))
                        {
                            // A key missing from the dictionary keeps its stored value. A key
                            // present with a null value is deleted from storage.
                            if (_PropValues[key] == null)
                                vals.Remove(key);
                            else
                                vals[key] = _PropValues[key].ToString();
                        }
                    }
                    catch { }
                }
                // Common keys go out under their "cmn-" name. A missing or null value deletes the
                // stored entry.
                foreach (CommonProps key in Enum.GetValues(typeof(CommonProps)))
                {
                    try
                    {
                        var cmnKey = "cmn-" + key.ToString();
                        _PropValues.TryGetValue(key.ToString(), out var v);
                        if (v == null)
                            vals.Remove(cmnKey);
                        else
                            vals[cmnKey] = v.ToString();
                    }
                    catch { }
                }
                // Saved under the same type-and-firm key that LoadSettings reads.
                _Ctx.SaveUserConfig(GetType().Name + "@" + _Ctx.FirmCode.ToString(), vals);
            }
            finally
            {
                // Null only if an exception occurred before the culture was read. In that case
                // there is nothing to restore.
                if (prevCurCuilture != null)
                    Thread.CurrentThread.CurrentCulture = prevCurCuilture;
                EndSetValue();
            }
		}


        /// <summary>
        /// Returns null both for a missing key and for a key holding null.
        /// </summary>
        public virtual object GetPropValue(string propName)
        {
            try
            {
                BeginGetValue();
                if (!_PropValues.ContainsKey(propName))
                    return null;
                return _PropValues[propName];
            }
            finally
            {
                EndGetValue();
            }
        }

        /// <summary>
        /// Adds the key or overwrites its value, under the writer lock.
        /// </summary>
        public virtual void SetPropValue(string propName, object value)
        {
            try
            {
                BeginSetValue();
                _PropValues[propName] = value;
            }
            finally
            {
                EndSetValue();
            }

        }
        #region Get and set value using enumeration
        /// <summary>
        /// Enum overloads use the member name as the key, so enum names must match the stored keys
        /// exactly.
        /// </summary>
        protected virtual object GetPropValue(Enum propEnumName)
        {
            return GetPropValue(propEnumName.ToString());
        }

        protected virtual void SetPropValue(Enum propEnumName, object value)
        {
            SetPropValue(propEnumName.ToString(), value);
        }
        #endregion

        protected string GetStringValue(Enum propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null)
                return val.ToString();
            else
                return null;
        }

        protected string GetStringValue(string propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null)
                return val.ToString();
            else
                return null;
        }

        /// <summary>
        /// Null and the empty string both read as missing. Any other text must parse as an
        /// invariant-culture date.
        /// </summary>
        protected DateTime? GetDateTimeValue(Enum propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null && val.ToString() != "")
                return Convert.ToDateTime(val, CultureInfo.InvariantCulture);
            else
                return null;
        }
        /// <summary>
        /// String-key twin of the overload above, with the same empty-string rule.
        /// </summary>
        protected DateTime? GetDateTimeValue(string propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null && val.ToString() != "")
                return Convert.ToDateTime(val, CultureInfo.InvariantCulture);
            else
                return null;
        }


        /// <summary>
        /// Only null counts as missing here. Stored text such as "True" or "False" is parsed by
        /// Convert.ToBoolean.
        /// </summary>
        protected Boolean? GetBoolValue(Enum propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null)
                return Convert.ToBoolean(val, CultureInfo.InvariantCulture);
            else
                return null;
        }

        /// <summary>
        /// Stored text or a boxed number is converted with the invariant culture.
        /// </summary>
        protected int? GetIntValue(Enum propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null)
                return Convert.ToInt32(val, CultureInfo.InvariantCulture);
            else
                return null;
        }

        protected long? GetLongValue(Enum propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null)
                return Convert.ToInt64(val, CultureInfo.InvariantCulture);
            else
                return null;
        }

        protected decimal? GetDecimalValue(Enum propEnumName)
        {
            Object val = GetPropValue(propEnumName);
            if (val != null)
                return Convert.ToDecimal(val, CultureInfo.InvariantCulture);
            else
                return null;
        }

        /// <summary>
        /// Hook for subclasses to fill values from application-level sources. The base does
        /// nothing.
        /// </summary>
        public virtual void LoadAppSettings(bool throwIfError)
        {
        }

		/// <summary>
		/// Builds the settings editor by resolving the stored type name. No return path exists
		/// other than a created instance, so an empty name, an unresolvable type or a failing
		/// constructor all end in the exception below.
		/// </summary>
		public virtual object CreateControl(SubSystemSettingsCollection accessSettColl)
		{
            Exception userContrException = null;
            try
            {
                if (!string.IsNullOrEmpty(_SettingsUserControlTypeName))
                {
                    Type type = Type.GetType(_SettingsUserControlTypeName);
                    if (type != null)
                    {
                        // The control type must have a constructor that accepts this settings
                        // object as its single argument.
                        return Activator.CreateInstance(type, this);
                    }
                }
            }
            catch (Exception exc)
            {
                userContrException = exc;
            }

            // When construction threw, the original exception text is appended after a line break.
            throw new Exception("User settings control can not be created" + (userContrException == null ? string.Empty :
                Environment.NewLine + userContrException.ToString()));
		}

        public Image Image
        {
            get { return _Image; }
        }

        public Color? DisplayColor
        {
            get { return _Color; }
        }
		
	}

    /// <summary>
    /// Settings for automatic sending of reports. Each property maps one AutoSendComRepPropEnum
    /// member onto the base storage.
    /// </summary>
    public class AutoSendComRepSett : AutoProcItemSettBase
    {
        public AutoSendComRepSett(Ctx context)
            : base(typeof(AutoSendComRepPropEnum), context) { }

        /// <summary>
        /// A missing value reads as null, and a null write is removed from storage on save.
        /// </summary>
        public long? GovAddrDPA
        {
            get
            {
                return GetLongValue(AutoSendComRepPropEnum.GovAddrDPA);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.GovAddrDPA, value);
            }
        }

        public long? GovAddrStat
        {
            get
            {
                return GetLongValue(AutoSendComRepPropEnum.GovAddrStat);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.GovAddrStat, value);
            }
        }

        public long? GovAddrPFU
        {
            get
            {
                return GetLongValue(AutoSendComRepPropEnum.GovAddrPFU);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.GovAddrPFU, value);
            }
        }

        public long? GovAddrDCZ
        {
            get
            {
                return GetLongValue(AutoSendComRepPropEnum.GovAddrDCZ);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.GovAddrDCZ, value);
            }
        }

        public long? GovAddrFSS
        {
            get
            {
                return GetLongValue(AutoSendComRepPropEnum.GovAddrFSS);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.GovAddrFSS, value);
            }
        }

        public long? GovAddrMERTU
        {
            get
            {
                return GetLongValue(AutoSendComRepPropEnum.GovAddrMERTU);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.GovAddrMERTU, value);
            }
        }

        public long? GovAddrKMDA
        {
            get
            {
                return GetLongValue(AutoSendComRepPropEnum.GovAddrKMDA);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.GovAddrKMDA, value);
            }
        }

        public DateTime? DateStart
        {
            get
            {
                return GetDateTimeValue(AutoSendComRepPropEnum.DateStart);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.DateStart, value);
            }
        }

        public DateTime? DateEnd
        {
            get
            {
                return GetDateTimeValue(AutoSendComRepPropEnum.DateEnd);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.DateEnd, value);
            }
        }

        public string Notation
        {
            get
            {
                return GetStringValue(AutoSendComRepPropEnum.Notation);
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.Notation, value);
            }
        }

        public bool CheckNotation
        {
            get
            {
                // A missing value reads as false.
                return GetBoolValue(AutoSendComRepPropEnum.CheckNotation) ?? false;
            }
            set
            {
                SetPropValue(AutoSendComRepPropEnum.CheckNotation, value);
            }
        }
    }
}
