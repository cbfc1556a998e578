/*
 * Keeps an ordered list of property descriptions and reads or writes it as PROP child elements of
 * an XML element. Table properties nest their columns as PROP elements inside their own PROP,
 * handled recursively through ReadProperties and WriteProperties. Name lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DMF.Document.MetaInfo
{
	/// <summary>
	/// The property list of a document class or of a table's columns.
	/// </summary>
	[Serializable]
	public class ClassInfo
	{
		private readonly List<PropertyInfo> _Properties = new List<PropertyInfo>();

		public string Name { get; set; }

		public PropertyInfo[] Properties
		{
			// Returns a new array each time, so adding to or removing from it does not change the
			// class; the PropertyInfo objects themselves are shared.
			get { return _Properties.ToArray(); }
		}

		public PropertyInfo GetPropertyByName(string name)
		{
			return _Properties.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		internal void Add(PropertyInfo info)
		{
			_Properties.Add(info);
		}

		internal void Remove(PropertyInfo info)
		{
			// Drops the given object and also any other entry whose name matches it, ignoring
			// case.
			_Properties.RemoveAll(p => p == info || string.Equals(p.Name, info.Name, StringComparison.OrdinalIgnoreCase));
		}

		internal static PropertyInfo[] ReadProperties(XmlElement parent)
		{
			var info = new ClassInfo();
			info.ReadXml(parent);
			return info.Properties;
		}

		internal static void WriteProperties(XmlElement parent, PropertyInfo[] properties)
		{
			var info = new ClassInfo();
			info._Properties.AddRange(properties);
			info.WriteXml(parent);
		}

		internal void ReadXml(XmlElement parent)
		{
			foreach (XmlNode n in parent.ChildNodes)
			{
				XmlElement el = n as XmlElement;
				if (el == null || el.Name != "PROP")
				{
					continue;
				}
				// Every element is read as a PropertyXInfo, so the presentation settings are read
				// along with the base ones.
				var p = new PropertyXInfo();
				p.ReadXml(el);
				if (p.IsTable)
				{
					p.PropertyTable = ReadProperties(el);
				}
				_Properties.Add(p);
			}
		}

		internal void WriteXml(XmlElement parent)
		{
			foreach (PropertyInfo p in _Properties)
			{
				XmlElement el = parent.OwnerDocument.CreateElement("PROP");
				p.WriteXml(el);
				// For a plain field PropertyTable is empty, so no nested PROP elements are
				// written.
				WriteProperties(el, p.PropertyTable);
				parent.AppendChild(el);
			}
		}
	}
}
