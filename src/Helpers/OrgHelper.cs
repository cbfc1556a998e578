using System.Text.RegularExpressions;

namespace ZvitShared.Helpers
{
	public static class OrgHelper
	{
		private static readonly Regex PassportRegex = new Regex(@"^[А-ЩЬЮЯҐЄІЇ]{2}[0-9]{6}$", RegexOptions.Compiled);

		/// <summary>
		/// Whether the code is a passport (two capital Ukrainian letters and six digits), which a
		/// person without a tax number uses in place of the code.
		/// </summary>
		public static bool IsPassport(string code)
		{
			return !string.IsNullOrEmpty(code) && PassportRegex.IsMatch(code.Trim());
		}
	}
}
