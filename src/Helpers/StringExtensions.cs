namespace ZvitShared.Helpers
{
    /// <summary>
    /// Treats null and "" as the same value; any other pair is compared ordinally and
    /// case-sensitively.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>Строки эквивалентные по значению, пустые и нулевые, но не равные по = или == default оператору Equals</summary>
        public static bool CompareEmptyAndNullTheSame(this string s1, string s2)
        {
            bool null1 = string.IsNullOrEmpty(s1);
            bool null2 = string.IsNullOrEmpty(s2);
            // Both empty gives true without comparing. One empty and one not gives false. Two
            // non-empty strings give true only on an exact ordinal match.
            return null1 == null2 && (null2 || string.Compare(s1, s2, System.StringComparison.Ordinal) == 0);
        }
    }
}
