namespace Tally.Domain.Reports;

/// <summary>Year bounds and valuation instants of the reports, read in one time zone.</summary>
public sealed class ReportCalendar(TimeZoneInfo zone)
{
    public TimeZoneInfo Zone { get; } = zone;

    /// <summary>Local midnight of 1 January, in UTC.</summary>
    public DateTime YearStartUtc(int year) => StartOfDayUtc(new DateOnly(year, 1, 1));

    /// <summary>The last second of the local year, in UTC: where the year's closing is valued.</summary>
    public DateTime YearEndUtc(int year) => YearStartUtc(year + 1).AddSeconds(-1);

    /// <summary>
    /// The year end once it has passed; before that, the start of the current local day, so the
    /// instant stays the same all day and prices stored for it are found again.
    /// </summary>
    public DateTime ClosingValuationUtc(int year, DateTime nowUtc)
    {
        var end = YearEndUtc(year);
        return nowUtc >= end ? end : StartOfDayUtc(LocalDate(nowUtc));
    }

    public DateOnly LocalDate(DateTime utc) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone));

    public int LocalYear(DateTime utc) => LocalDate(utc).Year;

    private DateTime StartOfDayUtc(DateOnly day) =>
        TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(TimeOnly.MinValue), Zone);
}
