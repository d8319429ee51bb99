/*
 * Adapts a DateTime to the DateTimeOffset that DatePicker.SelectedDate uses, in both directions.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Jalrarix.Converters;

/// <summary>
/// DateTime ↔ DateTimeOffset (DatePicker.SelectedDate). Null reste null.
/// </summary>
public class DateTimeToDateTimeOffsetConverter : IValueConverter
{
    /// <summary>
    /// The offset comes from the DateTime's Kind: Utc gets +00:00, while Local or Unspecified gets
    /// the machine's local offset.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTime date ? new DateTimeOffset(date) : null;

    /// <summary>
    /// DateTime keeps the clock time, drops the offset and returns Kind Unspecified.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTimeOffset offset ? offset.DateTime : null;
}
