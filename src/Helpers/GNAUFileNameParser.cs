using System;
using System.IO;

namespace ZvitShared.Helpers
{
	/// <summary>
	/// Parses a tax-service form file name (43 characters and the extension): region and district
	/// (4), payer code (10), form code (8), state (1), type (2), number (7), period type, month
	/// and year (7), tax office (4).
	/// </summary>
	public static class GNAUFileNameParser
	{
		private const int NameLength = 43;

		public static GNAUFileNameInfo Parse(string fileName)
		{
			if (fileName == null)
				throw new ArgumentNullException(nameof(fileName));
			string name = Path.GetFileNameWithoutExtension(fileName).ToUpperInvariant();
			if (name.Length != NameLength)
				throw new FormatException("Wrong tax-service file name length: " + fileName);
			foreach (char c in name)
			{
				if (!char.IsLetterOrDigit(c))
					throw new FormatException("Wrong character in tax-service file name: " + fileName);
			}
			for (int i = 0; i < 4; i++)
			{
				if (!char.IsDigit(name[i]))
					throw new FormatException("Wrong region code in tax-service file name: " + fileName);
			}
			return new GNAUFileNameInfo
			{
				EDRPOU = name.Substring(4, 10),
				CharCode = name.Substring(14, 8)
			};
		}
	}
}
