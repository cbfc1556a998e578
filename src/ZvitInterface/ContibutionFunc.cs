namespace ZvitInterface
{
	using System.Collections.Concurrent;
	using System.Linq;

	/// <summary>
	/// Predicates over the forms of the report on the unified social contribution: the tax
	/// calculation of incomes and contributions (group "05001") and its contribution appendix ("05101").
	/// </summary>
	public static class ContibutionFunc
	{
		static readonly string[] ContributionGroups = { "05001", "05101" };

		static readonly ConcurrentDictionary<long, string> _CharCodes = new ConcurrentDictionary<long, string>();

		public static bool IsContributionForm(string charCode)
		{
			string c = (charCode ?? string.Empty).Trim().ToUpperInvariant();
			return c.Length >= 6 && (c[0] == 'J' || c[0] == 'F') && ContributionGroups.Contains(c.Substring(1, 5));
		}

		public static bool IsContributionForm(long formCode) =>
			formCode > 0 && IsContributionForm(_CharCodes.GetOrAdd(formCode, c => ObjHelper.GetReps.GetCHARCODEByFormCode(c) ?? string.Empty));
	}
}
