/*
 * Labels an invoice status for one-way display.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Jalrarix.Core;

namespace Jalrarix.Converters;

/// <summary>
/// FactureStatus → "Acquittée" / "En attente" (mêmes libellés que FactureRowViewModel.StatusLabel).
/// </summary>
public class FactureStatusToStringConverter : IValueConverter
{
    /// <summary>
    /// Only Paid is tested, so null and undefined values also read "En attente".
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is FactureStatus.Paid ? "Acquittée" : "En attente";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
