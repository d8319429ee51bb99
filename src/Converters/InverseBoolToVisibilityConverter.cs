/*
 * Negates a bool for IsVisible or IsEnabled bindings.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Jalrarix.Converters;

/// <summary>
/// bool inversé (IsVisible / IsEnabled) : true → false.
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null and non-bool values count as not true, so they yield true.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;

    /// <summary>
    /// ConvertBack applies the same negation, so a two-way binding round-trips.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;
}
