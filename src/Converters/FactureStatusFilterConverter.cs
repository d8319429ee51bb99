using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Jalrarix.Core;

namespace Jalrarix.Converters;

/// <summary>
/// RadioButton.IsChecked ↔ FactureStatusFilter ; le paramètre est le nom de la valeur ("All", "PendingOnly", "PaidOnly").
/// Décocher un bouton ne change rien (DoNothing), seul le bouton coché écrit le filtre.
/// </summary>
public class FactureStatusFilterConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value?.ToString() == parameter as string;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && parameter is string name
            ? Enum.Parse<FactureStatusFilter>(name)
            : BindingOperations.DoNothing;
}
