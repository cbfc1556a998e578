/*
 * Builds a map from each value of an enum type to its display text, read by reflection from the
 * public static fields that hold the enum's members.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Reflection;

	/// <summary>Display texts of enum values: the value's Description attribute, or else its name.</summary>
	public static class EnumLocalization
	{
		public static Dictionary<Enum, string> ToDictonary(Type enumType)
		{
			var result = new Dictionary<Enum, string>();
			foreach (FieldInfo field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				// Each public static field of an enum is one of its members, so this cast holds
				// for an enum type.
				var value = (Enum) field.GetValue(null);
				// Aliases share one value, so the field met first keeps the entry.
				if (result.ContainsKey(value))
					continue;
				var description = field.GetCustomAttribute<DescriptionAttribute>();
				result[value] = description != null ? description.Description : field.Name;
			}
			return result;
		}
	}
}
