using System;

namespace ZvitInterface
{
    /// <summary>
    /// Names of reporting periods for journals and messages.
    /// </summary>
    public static class PeriodInfo
    {
        private static readonly string[] _MonthNames =
        {
            "січень", "лютий", "березень", "квітень", "травень", "червень",
            "липень", "серпень", "вересень", "жовтень", "листопад", "грудень"
        };

        /// <summary>
        /// The period that starts at <paramref name="perDate"/>, e.g. "березень 2024" or "I квартал 2024";
        /// a date when the type is None. With <paramref name="withYearSuffix"/> the year is followed by " р.".
        /// </summary>
        public static string GetPeriodAnsiName(DateTime perDate, EPeriodType perType, bool withYearSuffix = false)
        {
            if (perType == EPeriodType.None)
                return perDate.ToString("dd.MM.yyyy");

            string year = perDate.Year + (withYearSuffix ? " р." : string.Empty);
            switch (perType)
            {
                case EPeriodType.Month:
                    return _MonthNames[perDate.Month - 1] + " " + year;
                case EPeriodType.Quarter:
                    return new[] { "I", "II", "III", "IV" }[(perDate.Month - 1) / 3] + " квартал " + year;
                case EPeriodType.HalfYear:
                    return "півріччя " + year;
                case EPeriodType.NineMonths:
                    return "9 місяців " + year;
                case EPeriodType.Year:
                    return "рік " + year;
                default:
                    return perDate.ToString("MM.yyyy");
            }
        }
    }
}
