/*
 * Keeps one row's values, cell formats and merges in dictionaries keyed by property name, ignoring
 * case. Subclasses supply Properties, which decides which names exist. Reads and writes by name go
 * through GetPropertyInfoByName, a linear search of Properties. Every write is converted by its
 * property before it is stored. OnValueChanged is the hook through which the document and its
 * table rows report changes.
 */
using System;
using System.Collections.Generic;
using DMF.Document.MetaInfo;

namespace DMF.Document.Data
{
	/// <summary>
	/// Values of one row kept by property name and typed by the property: the base of the
	/// document and of its table rows.
	/// </summary>
	[Serializable]
	public abstract class AbstractDocumentRow : IDocumentRow
	{
		/// <summary>
		/// A missing key means null: SetValue removes the key instead of storing null, and GetValue
		/// returns null for an absent key.
		/// </summary>
		private readonly Dictionary<string, object> _Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, DocumnetRowCellFormat> _Formats = new Dictionary<string, DocumnetRowCellFormat>(StringComparer.OrdinalIgnoreCase);
		private readonly List<DocumentRowMerge> _Merges = new List<DocumentRowMerge>();

		public abstract PropertyInfo[] Properties { get; }

		/// <summary>The table of a table property of this row; null when there is none.</summary>
		public virtual IDocumentTable GetTable(string name)
		{
			return null;
		}

		public virtual IDocumentTable DocumentTable
		{
			get { return null; }
		}

		public virtual int RowIndex
		{
			get { return -1; }
		}

		public virtual PropertyInfo GetPropertyInfoByName(string name)
		{
			// The search is linear and case-insensitive, and the first matching property wins.
			return Array.Find(Properties, p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public virtual object GetValue(PropertyInfo info)
		{
			object value;
			return info != null && _Values.TryGetValue(info.Name, out value) ? value : null;
		}

		public object GetValue(string name)
		{
			return GetValue(GetPropertyInfoByName(name));
		}

		public virtual void SetValue(PropertyInfo info, object value)
		{
			if (info == null)
			{
				throw new ArgumentException("Unknown document field");
			}
			// Conversion comes first so the comparison uses the stored form. Writing a value equal
			// to the current one after conversion returns without storing or notifying.
			object newValue = info.ConvertValue(value);
			object oldValue = GetValue(info);
			if (Equals(oldValue, newValue))
			{
				return;
			}
			if (newValue == null)
			{
				_Values.Remove(info.Name);
			}
			else
			{
				_Values[info.Name] = newValue;
			}
			// This is reached only when the stored value actually changed, including a removal to
			// null.
			OnValueChanged(info, oldValue, newValue);
		}

		public void SetValue(string name, object value)
		{
			PropertyInfo info = GetPropertyInfoByName(name);
			if (info == null)
			{
				throw new ArgumentException("Field " + name + " is not in the document");
			}
			SetValue(info, value);
		}

		public string GetStringValue(PropertyInfo info)
		{
			// An unknown property gives null rather than an exception.
			return info == null ? null : info.ToStoredString(GetValue(info));
		}

		public string GetStringValue(string name)
		{
			return GetStringValue(GetPropertyInfoByName(name));
		}

		public DateTime? GetDateValue(string name)
		{
			object v = GetValue(name);
			// An absent value gives null; anything else goes through Convert.ToDateTime.
			return v == null ? (DateTime?)null : Convert.ToDateTime(v);
		}

		public long GetLongValue(string name)
		{
			return GetLongValue(GetPropertyInfoByName(name));
		}

		public long GetLongValue(PropertyInfo info)
		{
			object v = GetValue(info);
			// An absent value reads as 0, so a stored 0 and no value cannot be told apart.
			return v == null ? 0 : Convert.ToInt64(v);
		}

		public DocumnetRowCellFormat GetFormat(PropertyInfo info)
		{
			DocumnetRowCellFormat f;
			return info != null && _Formats.TryGetValue(info.Name, out f) ? f : null;
		}

		public void SetFormat(string name, DocumnetRowCellFormat format)
		{
			// The name is stored as given and not checked against Properties. GetFormat looks up
			// by a property's name, so a name matching no property is never read back.
			_Formats[name] = format;
		}

		public DocumentRowMerge[] GetMerges()
		{
			// This returns a copy. Changing the array leaves the row's merges alone, while the
			// internal Merges exposes the live list.
			return _Merges.ToArray();
		}

		internal List<DocumentRowMerge> Merges
		{
			get { return _Merges; }
		}

		/// <summary>Clears every value of the row without change notifications.</summary>
		internal void ClearValues()
		{
			// This bypasses SetValue, so OnValueChanged is not called and no change is reported.
			_Values.Clear();
			_Formats.Clear();
			_Merges.Clear();
		}

		protected virtual void OnValueChanged(PropertyInfo info, object oldValue, object newValue)
		{
		}
	}
}
