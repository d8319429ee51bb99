using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace Jalrarix.Converters;

/// <summary>
/// bool → pinceau ; le paramètre "Vrai|Faux" nomme les pinceaux de AppStyles sans le suffixe Brush (ex. "Success|Danger").
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var names = (parameter as string ?? "Success|Danger").Split('|');
        var key = (value is true ? names[0] : names[^1]) + "Brush";
        return Application.Current!.TryGetResource(key, null, out var brush) ? brush : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
