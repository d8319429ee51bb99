/*
 * Turns an appointment type into the label shown in the appointment form's type list, for one-way
 * display.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Jalrarix.Core;

namespace Jalrarix.Converters;

/// <summary>
/// AppointmentType → libellé affiché dans la liste des types du formulaire RDV.
/// </summary>
public class AppointmentTypeToStringConverter : IValueConverter
{
    /// <summary>
    /// Autre is shown as "Prestation", not under its own name. An undefined numeric value falls to
    /// ToString and shows the number, while null gives null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        AppointmentType.Bilan => "Bilan ergothérapique",
        AppointmentType.Suivi => "Séance de suivi",
        AppointmentType.Consultation => "Consultation",
        AppointmentType.Autre => "Prestation",
        _ => value?.ToString()
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
