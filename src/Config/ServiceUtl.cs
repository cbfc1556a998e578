using System;
using System.Collections.Generic;

namespace ZvitShared.Config
{
	/// <summary>
	/// Helpers for the command lines of the service programs.
	/// </summary>
	public static class ServiceUtl
	{
		/// <summary>
		/// Reads "value -key value -key ..." into a dictionary: a token that starts with '-' or '/' names a key
		/// (case-insensitive, without the sign) and the token after it, unless it is a key too, is its value
		/// (otherwise the value is empty). Values standing before any key go under "default"; the first one wins.
		/// </summary>
		public static Dictionary<string, string> ParseParams(string[] prms)
		{
			var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (prms == null)
				return res;

			for (int i = 0; i < prms.Length; i++)
			{
				string token = prms[i];
				if (IsKey(token))
				{
					string value = string.Empty;
					if (i + 1 < prms.Length && !IsKey(prms[i + 1]))
						value = prms[++i].Trim('"');
					res[token.Substring(1)] = value;
				}
				else if (!res.ContainsKey("default"))
				{
					res["default"] = token.Trim('"');
				}
			}
			return res;
		}

		private static bool IsKey(string token)
		{
			return token.Length > 1 && (token[0] == '-' || token[0] == '/');
		}
	}
}
