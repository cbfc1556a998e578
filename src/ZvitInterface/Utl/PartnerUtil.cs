namespace ZvitInterface.Utl
{
	using System.Text.RegularExpressions;

	/// <summary>
	/// Partner codes.
	/// </summary>
	public static class PartnerUtil
	{
		/// <summary>A department (branch) number: digits only.</summary>
		public static readonly Regex DEPT_REGEXP = new Regex(@"^\d+$");

		/// <summary>
		/// The EDRPOU code for a tax number: a 10-digit personal number is the code itself; a 12-digit
		/// VAT number of a company starts with the first 7 digits of its EDRPOU, whose check digit is computed.
		/// Returns an empty string for any other value.
		/// </summary>
		public static string GetEDRPOUByINN(string inn)
		{
			string s = (inn ?? string.Empty).Trim();
			if (!Regex.IsMatch(s, @"^\d+$"))
				return string.Empty;
			if (s.Length == 10)
				return s;
			if (s.Length != 12)
				return string.Empty;
			string code = s.Substring(0, 7);
			return code + EdrpouCheckDigit(code);
		}

		static int EdrpouCheckDigit(string code)
		{
			long n = long.Parse(code);
			bool shifted = n >= 3000000 && n <= 6000000;
			int sum = Sum(code, shifted, 0) % 11;
			if (sum == 10)
				sum = Sum(code, shifted, 2) % 11;
			return sum == 10 ? 0 : sum;
		}

		static int Sum(string code, bool shifted, int add)
		{
			int sum = 0;
			for (int i = 0; i < code.Length; i++)
				sum += (code[i] - '0') * ((shifted ? (i == 0 ? 7 : i) : i + 1) + add);
			return sum;
		}
	}
}
