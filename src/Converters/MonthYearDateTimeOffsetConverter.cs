/*
 * Maps a picker's DateTime to a DateTimeOffset and back, dropping day and time so both directions
 * land on the first of the month.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Jalrarix.Converters;

/// <summary>
/// DateTime ↔ DateTimeOffset ramené au premier jour du mois (sélection mois/année).
/// </summary>
public class MonthYearDateTimeOffsetConverter : IValueConverter
{
    /// <summary>
    /// The DateTime built here has Unspecified kind, so the offset is the local zone's offset on
    /// that date.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTime date ? new DateTimeOffset(new DateTime(date.Year, date.Month, 1)) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTimeOffset offset ? new DateTime(offset.Year, offset.Month, 1) : null;
}
