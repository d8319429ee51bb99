using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace Jalrarix.Converters;

/// <summary>
/// Statut de licence du tableau de bord → pinceau : "Active" vert, "Période de grâce" orange, sinon rouge.
/// </summary>
public class LicenseStatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = (value as string) switch
        {
            "Active" => "SuccessBrush",
            "Période de grâce" => "WarningBrush",
            _ => "DangerBrush"
        };
        return Application.Current!.TryGetResource(key, null, out var brush) ? brush : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
