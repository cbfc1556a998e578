namespace ZvitInterface.Utl
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Text conversions.
	/// </summary>
	public static class TextUtil
	{
		/// <summary>
		/// Restores the characters a file name can't hold in a document number taken from it:
		/// each "%XX" (two hexadecimal digits) becomes the character with that code, e.g. "12%2F3" gives "12/3".
		/// </summary>
		public static string ConvertDocNumForRTF(string docNum)
		{
			if (string.IsNullOrEmpty(docNum))
				return docNum;
			return Regex.Replace(docNum, "%([0-9A-Fa-f]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
		}

		/// <summary>
		/// Takes the program path from a shell command line such as "\"C:\\Program Files\\a.exe\" \"%1\"" or
		/// "C:\\a.exe %1", with environment variables expanded. Returns false when no path can be taken.
		/// </summary>
		public static bool GetExeFullPath(string command, out string path)
		{
			path = null;
			string cmd = (command ?? string.Empty).Trim();
			if (cmd.Length == 0)
				return false;
			if (cmd[0] == '"')
			{
				int end = cmd.IndexOf('"', 1);
				path = end < 0 ? cmd.Substring(1) : cmd.Substring(1, end - 1);
			}
			else
			{
				int exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
				int space = cmd.IndexOf(' ');
				path = exe >= 0 ? cmd.Substring(0, exe + 4) : space >= 0 ? cmd.Substring(0, space) : cmd;
			}
			path = Environment.ExpandEnvironmentVariables(path.Trim());
			return path.Length > 0;
		}
	}
}
