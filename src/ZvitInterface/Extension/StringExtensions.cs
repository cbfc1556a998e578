namespace ZvitInterface.Extension
{
	using System;
	using System.Globalization;
	using DMF.Config;

	public static class StringExtensions
	{
		static readonly string[] DateFormats = { "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "ddMMyyyy", "yyyyMMdd" };

		/// <summary>
		/// Reads a date (or a date and time) written in the program's culture, in the invariant culture
		/// or in one of the usual exchange formats; DateTime.MinValue when the text is no date.
		/// </summary>
		public static DateTime ToDate(this string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return DateTime.MinValue;
			string s = value.Trim();
			if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt)
				|| DateTime.TryParse(s, DMFEnvironment.AppCulture, DateTimeStyles.None, out dt)
				|| DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				return dt;
			return DateTime.MinValue;
		}
	}
}
