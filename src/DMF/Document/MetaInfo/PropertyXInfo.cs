/*
 * Adds template presentation settings to a property and stores them as extra attributes on the
 * same PROP element, calling the base first in both directions. Default values (EDITABLE Yes,
 * CHKPRINT "X", MULTIPLY 1, no DIGITS) are omitted when writing and restored when missing.
 * Free-form extended properties are packed into a single EXT attribute.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using DMF.Report.Info;

namespace DMF.Document.MetaInfo
{
	/// <summary>
	/// Property with the presentation settings of the template: digits, dictionary field, check
	/// box mark, editability and free extended properties ("hidden", "floatfrmt", ...).
	/// </summary>
	[Serializable]
	public class PropertyXInfo : PropertyInfo
	{
		/// <summary>
		/// The true argument makes the keys case-insensitive, so "Hidden" and "hidden" are the same
		/// entry.
		/// </summary>
		private readonly HybridDictionary _ExtendedProperties = new HybridDictionary(true);

		public HybridDictionary ExtendedProperties
		{
			get { return _ExtendedProperties; }
		}

		public int? Digits { get; set; }
		public string DicFieldName { get; set; }
		public EEditableValue IsEditable { get; set; }
		/// <summary>Text printed for a checked check box.</summary>
		public string ChkPrint { get; set; } = "X";
		public int MultiplyValue { get; set; } = 1;

		internal override void ReadXml(XmlElement el)
		{
			base.ReadXml(el);
			if (el.HasAttribute("DIGITS"))
			{
				Digits = ParseInt(el.GetAttribute("DIGITS"));
			}
			DicFieldName = Attr(el, "DICFIELD");
			EEditableValue ed;
			// A missing or unrecognized EDITABLE value gives Yes; this parse is case-sensitive.
			IsEditable = Enum.TryParse(el.GetAttribute("EDITABLE"), out ed) ? ed : EEditableValue.Yes;
			if (el.HasAttribute("CHKPRINT"))
			{
				ChkPrint = el.GetAttribute("CHKPRINT");
			}
			if (el.HasAttribute("MULTIPLY"))
			{
				// Values below 1, including unparsable text (read as 0), become 1.
				MultiplyValue = Math.Max(1, ParseInt(el.GetAttribute("MULTIPLY")));
			}
			// EXT holds "key=value;" or bare "key;" items; "hidden;floatfrmt=N2" gives hidden→null
			// and floatfrmt→"N2". The split is at the first '=', so a value may itself contain
			// '='.
			foreach (string pair in el.GetAttribute("EXT").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				if (eq < 0)
				{
					_ExtendedProperties[pair] = null;
				}
				else
				{
					_ExtendedProperties[pair.Substring(0, eq)] = pair.Substring(eq + 1);
				}
			}
		}

		internal override void WriteXml(XmlElement el)
		{
			base.WriteXml(el);
			if (Digits.HasValue)
			{
				el.SetAttribute("DIGITS", Digits.Value.ToString(CultureInfo.InvariantCulture));
			}
			Set(el, "DICFIELD", DicFieldName);
			if (IsEditable != EEditableValue.Yes)
			{
				el.SetAttribute("EDITABLE", IsEditable.ToString());
			}
			if (ChkPrint != "X")
			{
				Set(el, "CHKPRINT", ChkPrint);
			}
			if (MultiplyValue != 1)
			{
				el.SetAttribute("MULTIPLY", MultiplyValue.ToString(CultureInfo.InvariantCulture));
			}
			var ext = new System.Text.StringBuilder();
			foreach (DictionaryEntry e in _ExtendedProperties)
			{
				// The reverse of the read format: a null value is written as a bare key, and every
				// item ends with ';'.
				ext.Append(e.Key).Append(e.Value == null ? "" : "=" + e.Value).Append(';');
			}
			if (ext.Length > 0)
			{
				el.SetAttribute("EXT", ext.ToString());
			}
		}
	}
}
