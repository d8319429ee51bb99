/*
 * Makes a control visible only while the bound text is non-empty, one way.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Jalrarix.Converters;

/// <summary>
/// Texte non vide → visible (IsVisible).
/// </summary>
public class StringNotNullOrEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The as cast turns a non-string value into null, so it counts as empty and gives false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrEmpty(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
