/*
 * Changes property settings by parameter name: type, name and description go to the base fields,
 * and any other name becomes an extended property of a PropertyXInfo. AddPropertyInfo appends a
 * table column unless a column with that name already exists.
 */
using System;
using System.Collections.Generic;
using DMF.Document.MetaInfo;

namespace DMF.Document.Setter
{
	/// <summary>
	/// Sets template parameters of a property by their template names.
	/// </summary>
	public static class SetterPropertyInfo
	{
		public static void SetParam(PropertyInfo info, string param, object value)
		{
			// Names ignore case; a value of the wrong type for type, name or description throws
			// InvalidCastException.
			switch (param.ToLowerInvariant())
			{
				case "type":
					info.Type = (TypeProperty)value;
					break;
				case "name":
					info.Name = (string)value;
					break;
				case "description":
					info.Description = (string)value;
					break;
				default:
					PropertyXInfo x = info as PropertyXInfo;
					if (x == null)
					{
						throw new ArgumentException("Unknown property parameter: " + param);
					}
					// Stored as invariant text: 2.5 becomes "2.5".
					x.ExtendedProperties[param] = value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
					break;
			}
		}

		public static void AddPropertyInfo(PropertyInfo tableInfo, PropertyInfo column)
		{
			if (tableInfo.GetPropertyByName(column.Name) == null)
			{
				// The columns are an array, so a new one is built with the column appended and
				// assigned back.
				var columns = new List<PropertyInfo>(tableInfo.PropertyTable) { column };
				tableInfo.PropertyTable = columns.ToArray();
			}
		}
	}
}
