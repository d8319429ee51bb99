/*
 * One choice in a month filter: either the shared All option with no bounds, or a specific month
 * and year.
 */
using System;

namespace Jalrarix.ViewModels.Facturation;

public sealed class MonthFilterOption
{
    public static readonly MonthFilterOption All = new("Toutes les factures");

    public string Label { get; }
    public int? Month { get; }
    public int? Year { get; }

    public MonthFilterOption(string label, int? month = null, int? year = null)
    {
        Label = label;
        Month = month;
        Year = year;
    }

    public DateTime? StartUtc
        => Month is null || Year is null
            ? null
            : new DateTime(Year.Value, Month.Value, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The range is half-open, ending at the first instant of the next month. For December 2024,
    /// AddMonths rolls over to 1 January 2025. Both bounds are null unless both month and year are
    /// set.
    /// </summary>
    public DateTime? EndUtc
        => Month is null || Year is null
            ? null
            : new DateTime(Year.Value, Month.Value, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
}
