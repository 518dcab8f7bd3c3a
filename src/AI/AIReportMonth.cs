using System;

namespace Belveza.Development.AI
{
    /// <summary>
    /// A year+month bucket for monthly work reports. Output folder naming is
    /// MMyyyy (e.g. April 2026 -> "042026"); accessed directly from the month or year of an
    /// existing .NET DateTimeOffset value via <see cref="FromDate"/>.
    /// </summary>
    public readonly struct AIReportMonth : IEquatable<AIReportMonth>, IComparable<AIReportMonth>
    {
        public AIReportMonth(int year, int month)
        {
            Year = year;
            Month = month;
        }

        public int Year { get; }
        public int Month { get; }

        /// <summary>
        /// Throws if Month is outside 1..12, so an invalid instance fails in AddMonths and the date
        /// properties.
        /// </summary>
        public DateTime FirstDayUtc => new DateTime(Year, Month, 1, 0, 0, 0, DateTimeKind.Utc);
        public DateTime FirstDayOfNextMonthUtc => FirstDayUtc.AddMonths(1);

        /// <summary>"042026" for April 2026.</summary>
        public string FolderName => Month.ToString("00") + Year.ToString("0000");

        /// <summary>
        /// Uses the date's own offset, not UTC, to pick the year and month.
        /// </summary>
        public static AIReportMonth FromDate(DateTimeOffset date) => new AIReportMonth(date.Year, date.Month);

        public AIReportMonth AddMonths(int months)
        {
            var shifted = FirstDayUtc.AddMonths(months);
            return new AIReportMonth(shifted.Year, shifted.Month);
        }

        public int CompareTo(AIReportMonth other)
        {
            var yearComparison = Year.CompareTo(other.Year);
            return yearComparison != 0 ? yearComparison : Month.CompareTo(other.Month);
        }

        public bool Equals(AIReportMonth other) => Year == other.Year && Month == other.Month;
        public override bool Equals(object obj) => obj is AIReportMonth other && Equals(other);
        /// <summary>
        /// This stays collision-free for months 1..12 because each month has a distinct remainder
        /// per year.
        /// </summary>
        public override int GetHashCode() => (Year * 100) + Month;
        public override string ToString() => $"{Month:00}/{Year:0000}";
    }
}
