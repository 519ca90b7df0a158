/*
 * Extension helpers that cut DateTimeOffset values down to a coarser unit while keeping their
 * offset. They also turn DateOnly values into midnight and find the first and last day of the
 * month, quarter or year that holds a date.
 */
namespace Valsadex;

/// <summary>
///     in==out!
/// </summary>
public static class DateExtensions
{
    /// <summary>
    ///     06/01/2023:
    ///     Because we use timestamp ticks with millisecond precision.
    /// </summary>
    public static DateTimeOffset TruncateToMilliseconds(this DateTimeOffset dt)
        => new(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond, dt.Offset);

    /// <summary>
    ///     06/01/2023:
    ///     Because we use timestamp ticks with millisecond precision.
    /// </summary>
    public static DateTimeOffset TruncateToSeconds(this DateTimeOffset dt)
        => new(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Offset);

    /// <summary>
    ///     06/01/2023:
    ///     Only included for stylistic complementarity.
    /// </summary>
    public static DateTimeOffset TruncateToMinutes(this DateTimeOffset dt)
        => new(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, dt.Offset);

    /// <summary>
    ///     06/01/2023:
    ///     Only included for stylistic complementarity.
    /// </summary>
    public static DateTimeOffset TruncateToHours(this DateTimeOffset dt)
        => new(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0, dt.Offset);

    /// <summary>
    /// The DateTime at midnight has unspecified kind, and its implicit conversion to DateTimeOffset
    /// treats it as local time.
    /// </summary>
    public static DateTimeOffset ToDateTime(this DateOnly d)
        => d.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// Marking midnight as local makes the DateTimeOffset take the local offset for that date.
    /// </summary>
    public static DateTimeOffset ToDateTimeOffset(this DateOnly d)
        => new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local));

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    public static DateOnly GetMonthStart(this DateOnly d)
        => new DateOnly(d.Year, d.Month, 1);

    /// <summary>
    /// The last day is the next month's first day minus one, so for a February in a leap year this
    /// gives the 29th.
    /// </summary>
    public static DateOnly GetMonthEnd(this DateOnly d)
        => d.GetMonthStart().AddMonths(1).AddDays(-1);

    /// <summary>
    /// Maps a month to the first month of its quarter: 5 gives 4 and 12 gives 10, while values
    /// below 1 give 1 and values above 12 give 10.
    /// </summary>
    public static int GetQuarterMonth(this int month)
        => month switch { < 4 => 1, < 7 => 4, < 10 => 7, _ => 10 };

    public static int GetQuarterMonth(this DateOnly d)
        => d.Month.GetQuarterMonth();

    public static DateOnly GetQuarterStart(this DateOnly d)
        => new DateOnly(d.Year, d.GetQuarterMonth(), 1);

    /// <summary>
    /// The last month and its day count are chosen per quarter, so a date in August gives September
    /// 30.
    /// </summary>
    public static DateOnly GetQuarterEnd(this DateOnly d)
        => new DateOnly(d.Year, d.Month switch { < 4 => 3, < 7 => 6, < 10 => 9, _=> 12 },
            d.Month switch { < 4 => 31, < 7 => 30, < 10 => 30, _=> 31 });

    public static DateOnly GetYearStart(this DateOnly d)
        => new DateOnly(d.Year, 1, 1);

    public static DateOnly GetYearEnd(this DateOnly d)
        => new DateOnly(d.Year, 12, 31);
}
