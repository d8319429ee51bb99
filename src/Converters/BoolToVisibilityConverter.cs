/*
 * Passes a bool through for IsVisible or IsEnabled bindings.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Jalrarix.Converters;

/// <summary>
/// bool → visible (IsVisible / IsEnabled).
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null, false and any non-bool value all give false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true;

    /// <summary>
    /// ConvertBack uses the same test, so a two-way binding round-trips.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true;
}
