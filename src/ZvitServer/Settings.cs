/*
 * Reads, parses and writes named settings in the SETTINGS table. The string Get finds the raw
 * value, the generic Get converts it to the asked type, and Set writes the value that later Get
 * calls read back.
 */
using System;
using DMF.Config;

namespace ZvitServer
{
	/// <summary>
	/// Named settings: an organisation's row of SETTINGS, else the common row (IDORG 0), else the
	/// environment section of the interfaces configuration, else the default.
	/// </summary>
	internal static class Settings
	{
		public static string Get(string name, long firmCode = 0)
		{
			// ORDER BY IDORG DESC lets an organisation's row win over the common one: for firm 7
			// with rows for 0 and 7, row 7 is returned. With firmCode 0 only the common row can
			// match.
			string value = StartupConnect.Db.Scalar<string>("SELECT VAL FROM SETTINGS WHERE NAME = @p0 AND IDORG IN (0, @p1) ORDER BY IDORG DESC LIMIT 1", name, firmCode);
			object env;
			if (value == null && DMFEnvironment.CurrEnvironment.TryGetValue(name, out env) && env != null)
				value = env.ToString();
			return value;
		}

		public static T Get<T>(string name, T defaultValue, long firmCode = 0)
		{
			string value = Get(name, firmCode);
			// An empty stored value also gives the default, not only a missing one.
			if (string.IsNullOrEmpty(value))
				return defaultValue;
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type.IsEnum)
				return (T)Enum.Parse(type, value, true);
			// Only "1" or "true" in any case count as true, so "yes" reads as false.
			if (type == typeof(bool))
				return (T)(object)(value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
			// The invariant culture makes "1.5" parse the same whatever the server's locale.
			return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
		}

		public static void Set(string name, object value, long firmCode = 0)
		{
			// Upserts on (IDORG, NAME), so a repeated Set overwrites. A null value is stored as
			// null, and Get then falls back to the environment.
			StartupConnect.Db.Execute("INSERT INTO SETTINGS (IDORG, NAME, VAL) VALUES (@p0, @p1, @p2) ON CONFLICT (IDORG, NAME) DO UPDATE SET VAL = EXCLUDED.VAL",
				firmCode, name, value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
