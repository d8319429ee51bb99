using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Jalrarix.Core;

namespace Jalrarix.Converters;

/// <summary>
/// FactureStatus → pastille : vert si acquittée, orange sinon (couleurs de FactureRowViewModel.StatusBrush).
/// </summary>
public class FactureStatusToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Brush.Parse(value is FactureStatus.Paid ? "#27AE60" : "#F39C12");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
