/*
 * Labels a patient's sex for one-way display.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Jalrarix.Core;

namespace Jalrarix.Converters;

/// <summary>
/// Gender → libellé (mêmes textes que le ComboBox de PatientIdentitySection).
/// </summary>
public class GenderToStringConverter : IValueConverter
{
    /// <summary>
    /// The bare Gender type pattern catches every other Gender value, including the shared 0 of
    /// NotSpecified, Unknown and Child and any undefined number. Only non-Gender input, such as
    /// null, reaches the last arm.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        Gender.Male => "Garçon",
        Gender.Female => "Fille",
        Gender => "Pas d'information",
        _ => value?.ToString()
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
