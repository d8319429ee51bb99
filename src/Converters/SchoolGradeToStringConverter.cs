/*
 * Labels a school grade for one-way display.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Jalrarix.Core;

namespace Jalrarix.Converters;

/// <summary>
/// SchoolGrade → libellé (mêmes textes que le ComboBox de PatientSchoolingSection).
/// </summary>
public class SchoolGradeToStringConverter : IValueConverter
{
    /// <summary>
    /// Arms are tested in order: the named grades first, then the bare SchoolGrade type pattern.
    /// That pattern takes the shared value 0 (NotSpecified, Unknown, None) and any undefined
    /// number, and shows "Pas d'information". GrandeSection keeps its own label even though it is
    /// numbered after Terminale. Null or a non-grade object reaches the last arm, and null gives
    /// null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        SchoolGrade.GrandeSection => "Grande Section",
        SchoolGrade.CP => "CP",
        SchoolGrade.CE1 => "CE1",
        SchoolGrade.CE2 => "CE2",
        SchoolGrade.CM1 => "CM1",
        SchoolGrade.CM2 => "CM2",
        SchoolGrade.Sixieme => "Sixième",
        SchoolGrade.Cinquieme => "Cinquième",
        SchoolGrade.Quatrieme => "Quatrième",
        SchoolGrade.Troisieme => "Troisième",
        SchoolGrade.Seconde => "Seconde",
        SchoolGrade.Premiere => "Première",
        SchoolGrade.Terminale => "Terminale",
        SchoolGrade => "Pas d'information",
        _ => value?.ToString()
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
