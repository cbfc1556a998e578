/*
 * Describes one field or table of a document class and stores its settings as attributes of a PROP
 * element. It also converts values between entered or stored text and typed values. ConvertValue
 * and ToStoredString both resolve a Dictionary property to its DicType first. Missing optional
 * attributes read as null or 0, and WriteXml omits nulls and zero GROUP/MAXLEN, so a read and
 * write round trip keeps them missing.
 */
using System;
using System.Globalization;
using System.Xml;

namespace DMF.Document.MetaInfo
{
	/// <summary>
	/// Describes one document property (a field, or a table with its columns in PropertyTable).
	/// </summary>
	[Serializable]
	public class PropertyInfo
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public string Note { get; set; }
		public TypeProperty Type { get; set; }
		public TypeProperty DicType { get; set; }
		public string Dictionary { get; set; }
		public int Index { get; set; }
		public int GroupIdx { get; set; }
		public int MaxLength { get; set; }
		public string CustomDateFormat { get; set; }
		public bool? IsCheckBoxType { get; set; }
		public bool? IsAutoIncType { get; set; }
		public string NullFormatVal { get; set; }
		private PropertyInfo[] _PropertyTable = new PropertyInfo[0];

		/// <summary>Columns of a table property; empty for plain fields.</summary>
		public PropertyInfo[] PropertyTable
		{
			get { return _PropertyTable; }
			// Assigning null stores an empty array, so callers can enumerate the columns without a
			// null check.
			set { _PropertyTable = value ?? new PropertyInfo[0]; }
		}

		public PropertyInfo GetPropertyByName(string name)
		{
			return Array.Find(_PropertyTable, p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public bool IsTable
		{
			get { return Type == TypeProperty.DocumentTableType; }
		}

		/// <summary>Converts a stored or entered value to this property's type; empty text gives null.</summary>
		public object ConvertValue(object value)
		{
			if (value == null || value is DBNull)
			{
				return null;
			}
			string s = value as string;
			// Text that is only whitespace counts as empty, like null or DBNull.
			if (s != null && s.Trim().Length == 0)
			{
				return null;
			}
			// For a dictionary property, the key type held in DicType decides the conversion.
			TypeProperty type = Type == TypeProperty.Dictionary ? DicType : Type;
			switch (type)
			{
				case TypeProperty.Integer:
				case TypeProperty.Объектная:
					// Text goes through ParseDouble, then to Int64, which rounds to the nearest
					// integer with halves going to even: "1 234,7" gives 1235 and "2,5" gives 2.
					return s == null ? Convert.ToInt64(value) : (object)Convert.ToInt64(ParseDouble(s));
				case TypeProperty.Double:
					return s == null ? Convert.ToDouble(value) : ParseDouble(s);
				case TypeProperty.Bool:
					if (s == null)
					{
						return Convert.ToBoolean(value);
					}
					s = s.Trim();
					// Only "1", "true" and "X" (case-insensitive) give true; any other text, such
					// as "0", gives false.
					return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("X", StringComparison.OrdinalIgnoreCase);
				case TypeProperty.Date:
				case TypeProperty.Time:
				case TypeProperty.DateTime:
				case TypeProperty.Timestamp:
					if (s == null)
					{
						return Convert.ToDateTime(value);
					}
					DateTime dt;
					// The exact formats are tried first in the invariant culture, then a looser
					// parse in the current culture; if neither matches, the result is null rather
					// than an exception.
					if (DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
						|| DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
					{
						return dt;
					}
					return null;
				default:
					// String and the other non-numeric, non-date types keep text; non-string
					// values are turned into invariant text.
					return s ?? Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		private static readonly string[] DateFormats = { "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy H:mm:ss", "HH:mm:ss", "HH:mm", "ddMMyyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss" };

		private static double ParseDouble(string s)
		{
			// Removes spaces, no-break spaces and apostrophes used as group separators and turns a
			// comma into the decimal point: "1'234,5" becomes "1234.5", which is 1234.5. Text that
			// still isn't a number makes double.Parse throw a FormatException.
			return double.Parse(s.Trim().Replace(" ", "").Replace("\u00A0", "").Replace("'", "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		/// <summary>Invariant text of a value of this property, as stored in the document XML.</summary>
		public string ToStoredString(object value)
		{
			if (value == null)
			{
				return null;
			}
			if (value is DateTime)
			{
				DateTime dt = (DateTime)value;
				TypeProperty type = Type == TypeProperty.Dictionary ? DicType : Type;
				// Date keeps only the day and Time only the clock part; every other type gets
				// both. These patterns are among DateFormats, so ConvertValue can read them back.
				return type == TypeProperty.Date ? dt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
					: type == TypeProperty.Time ? dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
					: dt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
			}
			if (value is bool)
			{
				// Booleans are stored as "1"/"0", which ConvertValue reads back as true/false.
				return (bool)value ? "1" : "0";
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		internal virtual void ReadXml(XmlElement el)
		{
			Name = el.GetAttribute("NAME");
			Description = Attr(el, "DESCR");
			Note = Attr(el, "NOTE");
			// A missing or unknown type name becomes String (see ParseType).
			Type = ParseType(el.GetAttribute("TYPE"));
			DicType = ParseType(el.GetAttribute("DICTYPE"));
			Dictionary = Attr(el, "DIC");
			// ParseInt gives 0 for a missing or non-numeric attribute.
			Index = ParseInt(el.GetAttribute("INDEX"));
			GroupIdx = ParseInt(el.GetAttribute("GROUP"));
			MaxLength = ParseInt(el.GetAttribute("MAXLEN"));
			CustomDateFormat = Attr(el, "DATEFMT");
			IsCheckBoxType = ParseBool(el, "CHECKBOX");
			IsAutoIncType = ParseBool(el, "AUTOINC");
			NullFormatVal = Attr(el, "NULLFMT");
		}

		internal virtual void WriteXml(XmlElement el)
		{
			el.SetAttribute("NAME", Name);
			el.SetAttribute("TYPE", Type.ToString());
			Set(el, "DESCR", Description);
			Set(el, "NOTE", Note);
			// DICTYPE is written only for Dictionary properties, so reading any other element
			// gives DicType String.
			if (Type == TypeProperty.Dictionary)
			{
				el.SetAttribute("DICTYPE", DicType.ToString());
			}
			Set(el, "DIC", Dictionary);
			// INDEX is always written; GROUP and MAXLEN are written only when non-zero, since
			// reading them back when missing gives 0 anyway.
			el.SetAttribute("INDEX", Index.ToString(CultureInfo.InvariantCulture));
			if (GroupIdx != 0)
			{
				el.SetAttribute("GROUP", GroupIdx.ToString(CultureInfo.InvariantCulture));
			}
			if (MaxLength != 0)
			{
				el.SetAttribute("MAXLEN", MaxLength.ToString(CultureInfo.InvariantCulture));
			}
			Set(el, "DATEFMT", CustomDateFormat);
			Set(el, "CHECKBOX", IsCheckBoxType.HasValue ? (IsCheckBoxType.Value ? "1" : "0") : null);
			Set(el, "AUTOINC", IsAutoIncType.HasValue ? (IsAutoIncType.Value ? "1" : "0") : null);
			Set(el, "NULLFMT", NullFormatVal);
		}

		protected static string Attr(XmlElement el, string name)
		{
			return el.HasAttribute(name) ? el.GetAttribute(name) : null;
		}

		protected static void Set(XmlElement el, string name, string value)
		{
			if (value != null)
			{
				el.SetAttribute(name, value);
			}
		}

		protected static int ParseInt(string s)
		{
			int i;
			return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : 0;
		}

		private static bool? ParseBool(XmlElement el, string name)
		{
			// Any value other than "1" reads as false; a missing attribute gives null, which
			// WriteXml omits again.
			return el.HasAttribute(name) ? el.GetAttribute(name) == "1" : (bool?)null;
		}

		private static TypeProperty ParseType(string s)
		{
			TypeProperty t;
			return Enum.TryParse(s, true, out t) ? t : TypeProperty.String;
		}
	}
}
